/*
 * Holds a location in an NE image as a segment index plus a 16-bit offset. It prints as four-digit
 * hex "segment:offset", and Parse reads that text back. Addresses sort by segment first, then by
 * offset.
 */
using System;
using System.Globalization;

namespace Translator.Binary;

/// <summary>
/// A NE image-relative location. Offsets are segment relative; no virtual base is stored.
/// </summary>
public readonly record struct NeBinaryAddress(int SegmentIndex, ushort Offset) : IComparable<NeBinaryAddress>
{
    public string Identity => $"{SegmentIndex:X4}:{Offset:X4}";
    public override string ToString() => Identity;
    public int CompareTo(NeBinaryAddress other) => SegmentIndex == other.SegmentIndex ? Offset.CompareTo(other.Offset) : SegmentIndex.CompareTo(other.SegmentIndex);
    public static NeBinaryAddress Parse(string text)
    {
        var parts = text.Split(':');
        // Both parts are read as bare hexadecimal. For example, "0002:01A0" gives segment 2,
        // offset 0x1A0. A segment of 0, a wrong colon count or a part above FFFF throws.
        if (parts.Length != 2 || !ushort.TryParse(parts[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var segment) || segment == 0 || !ushort.TryParse(parts[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var offset)) throw new ArgumentException($"Invalid NE address '{text}'; use hexadecimal segment:offset.");
        return new(segment, offset);
    }
}
