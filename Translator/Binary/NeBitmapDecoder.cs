/*
 * Decodes a BITMAPINFOHEADER bitmap resource into RGBA pixels. Decode checks the header fields and
 * checks the palette and pixel extents against the buffer length. Bitmaps of 8 bits or fewer are
 * unpacked, or RLE4-decoded by Rle4, into a shared index array, which is then resolved through the
 * colour table. 24- and 32-bit pixels go straight to RGBA. The result keeps the layout fields and
 * a hash of the RGBA bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Translator.Binary;

/// <summary>
/// Bounded decoder for observed BITMAPINFOHEADER resources.
/// </summary>
public static class NeBitmapDecoder
{
    /// <summary>
    /// Decodes and expands all supported palette, direct-color and BI_RLE4 pixels into 32-bit RGBA rows.
    /// </summary>
    public static NeDecodedBitmap Decode(ReadOnlySpan<byte> bytes, int maximumPixels = 16_777_216)
    {
        if (maximumPixels < 1 || maximumPixels > 16_777_216) throw new ArgumentOutOfRangeException(nameof(maximumPixels));
        // The span is copied to an array because local functions cannot capture a ReadOnlySpan.
        var data = bytes.ToArray();
        void Bounds(int offset, long length) => NeResourceCatalog.ResourceBounds(data.Length, offset, length);
        uint U32(int p) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p));
        int I32(int p) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p));
        ushort W(int p) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p));
        Bounds(0, 4);
        var header = U32(0);
        Bounds(0, header);
        if (header != 40) throw new NotSupportedException($"DIB header size {header} is unsupported; expected BITMAPINFOHEADER (40).");
        var width = I32(4);
        var signedHeight = I32(8);
        var bit = W(14);
        var comp = U32(16);
        var imageSize = U32(20);
        var declaredPalette = U32(32);
        // int.MinValue is rejected so that Math.Abs below cannot overflow. Planes must be 1.
        if (width < 1 || signedHeight == 0 || signedHeight == int.MinValue || W(12) != 1) throw new InvalidDataException("Invalid DIB dimensions or planes.");
        var height = Math.Abs(signedHeight);
        var topDown = signedHeight < 0;
        // The product is computed in long to avoid overflow. The default cap is exactly 4096 ×
        // 4096 pixels.
        long pixels = (long)width * height;
        if (pixels > maximumPixels) throw new InvalidDataException("DIB decoded pixel budget exceeded.");
        // Only bit depths 1, 4, 8, 24 and 32 are accepted. They must be uncompressed, except that
        // 4-bit may also use compression 2 (BI_RLE4).
        if (bit is not 1 and not 4 and not 8 and not 24 and not 32 || (comp != 0 && !(bit == 4 && comp == 2))) throw new NotSupportedException($"DIB bit depth {bit}, compression {comp} is unsupported.");
        if (topDown && comp != 0) throw new InvalidDataException("Compressed DIB cannot use top-down rows.");
        // A zero palette count means 2^bit entries up to 8 bits, and none above. For example,
        // 8-bit with 0 declared gives 256 entries, so pixels start at 40 + 1024 = 1064.
        long paletteEntries = declaredPalette != 0 ? declaredPalette : bit <= 8 ? 1L << bit : 0;
        if (paletteEntries > 256 || (bit <= 8 && paletteEntries > (1L << bit))) throw new InvalidDataException("Invalid DIB palette size.");
        Bounds(40, paletteEntries * 4);
        var pixelOffset = 40 + (int)paletteEntries * 4;
        // Rows are padded to 32-bit boundaries. For example, width 10 at 4 bits is 40 bits, which
        // rounds up to 2 dwords, giving 8 bytes.
        var rowStride = checked((int)((((long)width * bit) + 31) / 32 * 4));
        if (imageSize != 0) Bounds(pixelOffset, imageSize);
        var rgba = new byte[(int)pixels * 4]; var indices = bit <= 8 ? new byte[(int)pixels] : Array.Empty<byte>();
        if (comp == 2)
        {
            if (imageSize == 0) throw new InvalidDataException("RLE4 image requires a bounded declared image size.");
            // RLE4 input is limited to the declared imageSize bytes.
            Rle4(data.AsSpan(pixelOffset, (int)imageSize).ToArray(), indices, width, height);
        } else {
            long required = (long)rowStride * height; Bounds(pixelOffset, required); if (imageSize != 0 && imageSize < required) throw new InvalidDataException("DIB declared image size is smaller than its rows.");
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
            {
                var src = pixelOffset + y * rowStride; var index = y * width + x;
                // Index rows stay in file order, and the flip is applied when the palette is
                // resolved. Direct-color pixels are flipped here instead: stored B,G,R becomes
                // R,G,B, alpha is 255, and the fourth 32-bit byte is ignored.
                if (bit == 1) indices[index] = (byte)((data[src + x / 8] >> (7 - x % 8)) & 1);
                else if (bit == 4) indices[index] = (byte)((data[src + x / 2] >> (x % 2 == 0 ? 4 : 0)) & 0x0F);
                else if (bit == 8) indices[index] = data[src + x];
                else { var p = src + x * (bit / 8); var o = ((topDown ? y : height - y - 1) * width + x) * 4; rgba[o] = data[p + 2]; rgba[o+1] = data[p+1]; rgba[o+2] = data[p]; rgba[o+3] = 255; }
            }
        }
        if (bit <= 8) for (var y=0;y<height;y++) for(var x=0;x<width;x++)
        {
            // Each colour-table entry is four bytes, B,G,R,reserved, after the 40-byte header. An
            // index at or beyond the entry count throws.
            var i = indices[y * width + x]; if (i >= paletteEntries) throw new InvalidDataException("DIB pixel references a missing palette entry."); var p = 40 + i * 4; var o = ((topDown ? y : height - y - 1) * width + x) * 4;
            rgba[o] = data[p+2]; rgba[o+1] = data[p+1]; rgba[o+2] = data[p]; rgba[o+3] = 255;
        }
        return new(width, height, bit, comp, topDown, rowStride, pixelOffset, NeResourceCatalog.Hash(rgba), rgba);
    }

    /// <summary>
    /// Reads count/value pairs. A nonzero count repeats the high then low nibble alternately.
    /// Escape 0 ends the line, 1 ends the bitmap, 2 reads an x,y delta, and 3 or more starts a
    /// literal of that many nibbles.
    /// </summary>
    static void Rle4(byte[] data, byte[] pixels, int width, int height)
    {
        var p = 0; var x = 0; var y = 0;
        byte Read() { NeResourceCatalog.ResourceBounds(data.Length, p, 1); return data[p++]; }
        void Pixel(int value) { if (x >= width || y >= height) throw new InvalidDataException("RLE4 run exceeds bitmap bounds."); pixels[y * width + x++] = (byte)value; }
        while (p < data.Length)
        {
            var count = Read(); var value = Read();
            if (count != 0) { for (var i=0;i<count;i++) Pixel((value >> (i % 2 == 0 ? 4 : 0)) & 15); continue; }
            // y may reach height here. Only a later pixel write or delta fails.
            if (value == 0) { x = 0; if (++y > height) throw new InvalidDataException("RLE4 row exceeds height."); continue; }
            if (value == 1) return;
            // x may equal width, so a following pixel throws.
            if (value == 2) { x += Read(); y += Read(); if (x > width || y >= height) throw new InvalidDataException("RLE4 delta exceeds bitmap bounds."); continue; }
            var literal = (value + 1) / 2;
            for (var i=0;i<literal;i++) { var b = Read(); Pixel(b >> 4); if (i * 2 + 1 < value) Pixel(b & 15); }
            // Literals are padded to a 16-bit boundary. For example, value 5 takes 3 bytes plus 1
            // pad byte.
            if ((literal & 1) != 0) Read();
        }
        // Input that runs out before escape 1 is rejected.
        throw new InvalidDataException("Unterminated RLE4 stream.");
    }
}
