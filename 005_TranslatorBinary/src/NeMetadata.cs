namespace Translator.Binary;

/// <summary>
/// NE-specific load-time metadata captured during parsing.
/// </summary>
public sealed record NeMetadata(
    int FileOffset,
    ushort LinkerVersion,
    uint Checksum,
    ushort Flags,
    ushort AutoDataSegment,
    ushort HeapSize,
    ushort StackSize,
    ushort InitialCs,
    ushort InitialIp,
    ushort InitialSs,
    ushort InitialSp,
    ushort SegmentCount,
    ushort ModuleReferenceCount,
    ushort EntryTableOffset,
    ushort EntryTableLength,
    ushort SegmentTableOffset,
    ushort ResourceTableOffset,
    ushort ResidentNameTableOffset,
    ushort ModuleReferenceTableOffset,
    ushort ImportedNameTableOffset,
    uint NonResidentNameTableOffset,
    ushort NonResidentNameTableLength,
    ushort MovableEntryCount,
    ushort AlignmentShift,
    ushort ResourceSegmentCount,
    byte TargetOs,
    byte OtherFlags,
    ushort ReturnThunkOffset,
    ushort SegmentReferenceOffset,
    ushort MinimumSwapSize,
    ushort ExpectedWindowsVersion);
