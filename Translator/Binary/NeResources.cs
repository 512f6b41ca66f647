/*
 * Copies an NE executable image, parses its resource table once, and serves resources by one-based
 * table index. Extract checks a resource against the image bounds and returns a copy of its bytes
 * with a SHA-256. Inspect builds on Extract to decode bitmaps, ANSI string tables and group icons,
 * and reports unsupported or malformed payloads as status entries instead of throwing. InspectAll
 * runs Inspect for every index, and Dispose zeroes the held image, after which Extract and Inspect
 * throw.
 */
using System.Buffers.Binary;
using System.Text;
using System.Security.Cryptography;

namespace Translator.Binary;

/// <summary>Read-only parsed NE resource image plus extraction/decoding helpers.</summary>
public sealed class NeResourceCatalog : IDisposable
{
    /// <summary>
    /// Private copy of the input, so later changes to the caller's buffer cannot shift offsets;
    /// Dispose clears it.
    /// </summary>
    private readonly byte[] _image;
    private readonly NeExecutable _executable;
    private readonly IReadOnlyList<NeResource> _resources;
    private bool _disposed;
    public string ExecutableSha256 => _executable.Sha256;
    public IReadOnlyList<NeResource> Resources => _resources;

    public NeResourceCatalog(ReadOnlySpan<byte> bytes)
    {
        _image = bytes.ToArray();
        _executable = new NeExecutableReader().Read(_image);
        _resources = Array.AsReadOnly(_executable.Resources.ToArray());
    }

    public NeExtractedResource Extract(int index)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (index < 1 || index > Resources.Count)
            throw new ArgumentOutOfRangeException(nameof(index), "Resource indices are one-based table order.");
        var r = Resources[index - 1];
        // Resources over 64 MiB are refused before anything is copied.
        if (r.Length > 64 * 1024 * 1024) throw new InvalidDataException("Resource exceeds extraction limit.");
        // A truncated payload throws InvalidDataException here, which Inspect reports as
        // "Invalid".
        ResourceBounds(_image.Length, r.FileOffset, r.Length);
        var b = _image.AsSpan(r.FileOffset, r.Length).ToArray();
        return new NeExtractedResource(_executable.Sha256, index, r, Hash(b), b);
    }

    public NeResourceInspection Inspect(int index)
    {
        var r = Extract(index);
        try
        {
            // Any type other than 2, 6 or 14 reaches the default arm and is reported as
            // "Unsupported".
            object value = r.Metadata.Type.Id switch
            {
                2 => NeBitmapDecoder.Decode(r.Bytes, 16 * 1024 * 1024),
                6 => Strings(r.Bytes, r.Metadata.Identity.Id),
                14 => IconGroup(r.Bytes),
                _ => throw new NotSupportedException("Raw extraction is supported; decoding this resource type is deferred.")
            };
            // Only NotSupportedException and InvalidDataException become report entries; an
            // out-of-range index or a disposed catalog still throws.
            return new(index, TypeName(r.Metadata.Type), r.Metadata, r.PayloadSha256, "Decoded", value, null);
        }
        catch (NotSupportedException e) { return new(index, TypeName(r.Metadata.Type), r.Metadata, r.PayloadSha256, "Unsupported", null, e.Message); }
        catch (InvalidDataException e) { return new(index, TypeName(r.Metadata.Type), r.Metadata, r.PayloadSha256, "Invalid", null, e.Message); }
    }

    public NeResourceReport InspectAll() => new(ExecutableSha256, Enumerable.Range(1, Resources.Count).Select(Inspect).ToArray());

    private static NeStringTable Strings(byte[] data, int? blockId)
    {
        // Block IDs start at 1 because the first string ID of a block is (blockId - 1) * 16.
        if (blockId is null or < 1) throw new InvalidDataException("ANSI string tables require a positive ordinal block ID.");
        // The code-pages provider must be registered before Encoding.GetEncoding(1252) is called
        // on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Exception fallbacks make undecodable bytes throw instead of being silently replaced.
        var enc = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        var entries = new List<NeStringEntry>(); int p = 0;
        for (int i = 0; i < 16; i++)
        {
            ResourceBounds(data.Length, p, 1);
            // Each of the 16 entries is a length byte followed by that many bytes, so a zero
            // length yields an empty string.
            int n = data[p++]; ResourceBounds(data.Length, p, n);
            // For block 3 and i = 5, the string ID is (3 - 1) * 16 + 5 = 37.
            entries.Add(new((blockId.Value - 1) * 16 + i, enc.GetString(data, p, n)));
            p += n;
        }
        return new(blockId.Value, "Windows-1252, Win16 byte-length entries", entries.AsReadOnly());
    }

    private NeIconGroup IconGroup(byte[] data)
    {
        ushort W(int p) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p));
        ResourceBounds(data.Length, 0, 6);
        // The header has a reserved word of 0 followed by a resource type of 1.
        if (W(0) != 0 || W(2) != 1) throw new InvalidDataException("Invalid group-icon header.");
        int count = W(4); if (count is < 1 or > 1024) throw new InvalidDataException("Invalid group-icon count.");
        // Because count is at most 1024, the entries need at most 14336 bytes after the 6-byte
        // header.
        ResourceBounds(data.Length, 6, checked(count * 14));
        var list = new List<NeIconGroupEntry>();
        for (int i = 0; i < count; i++)
        {
            // Entry 2 starts at 6 + 2 * 14 = 34, with the size at +8 and the image ordinal at +12.
            int q = 6 + i * 14;
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(q + 8));
            ushort id = W(q + 12);
            // The entry must name an Icon (type 3) resource, and its size must be between 1 and
            // that resource's length.
            var img = Resources.FirstOrDefault(r => r.Type.Id == 3 && r.Identity.Id == id);
            if (img is null || size == 0 || size > img.Length)
                throw new InvalidDataException($"Group icon references invalid image resource #{id}.");
            // A width or height byte of 0 stands for 256.
            list.Add(new(data[q] == 0 ? 256 : data[q], data[q + 1] == 0 ? 256 : data[q + 1],
                data[q + 2], W(q + 4), W(q + 6), size, id));
        }
        return new(list.AsReadOnly());
    }

    public static string TypeName(NeResourceIdentity type) => type.Id switch
    {
        1 => "Cursor", 2 => "Bitmap", 3 => "Icon", 4 => "Menu", 5 => "Dialog", 6 => "StringTable",
        9 => "Accelerator", 10 => "RawData", 12 => "GroupCursor", 14 => "GroupIcon", 16 => "Version",
        _ => type.Name ?? $"Type#{type.Id}"
    };

    internal static void ResourceBounds(int limit, int offset, long size)
    {
        // Comparing size with limit - offset avoids overflow; with limit 100, offset 90 and size
        // 20, 20 > 10 throws.
        if (offset < 0 || size < 0 || offset > limit || size > limit - offset)
            throw new InvalidDataException($"Truncated or out-of-range resource payload at 0x{offset:X}, size {size}.");
    }
    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only the image bytes are cleared; the parsed resource list stays readable.
        Array.Clear(_image, 0, _image.Length);
    }
}

/// <summary>Target kind of an NE relocation fixup.</summary>
public enum NeRelocationTargetKind
{
    InternalSegment,
    InternalEntry,
    ImportOrdinal,
    ImportName,
    OsFixup
}
