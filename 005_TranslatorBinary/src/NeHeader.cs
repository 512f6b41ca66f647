namespace Translator.Binary;

/// <summary>
/// Header fields needed to locate segment-relative fixups and to resolve imports.
/// </summary>
public sealed record NeHeader(
    ushort LinkerVersion,
    ushort EntrySegment,
    ushort EntryOffset,
    ushort SegmentCount,
    ushort ModuleReferenceCount,
    uint SegmentTableOffset);
