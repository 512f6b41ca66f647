using System.Text.Json.Serialization;

namespace Translator.Binary;

/// <summary>
/// Decoded bitmap with stable 32-bit top-down RGBA pixels.
/// </summary>
public sealed record NeDecodedBitmap(int Width, int Height, int BitCount, uint Compression, bool TopDown, int RowStride, int PixelDataOffset, string RgbaSha256, [property: JsonIgnore] byte[] Rgba32);
