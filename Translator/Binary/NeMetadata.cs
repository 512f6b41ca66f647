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

/// <summary>
/// Identifies either an ordinal or named NE resource type or resource.
/// </summary>
/// <param name="RawValue">The raw little-endian 16-bit resource identifier.</param>
/// <param name="Id">The numeric resource ID, if any.</param>
/// <param name="Name">The resource name, if any.</param>
public sealed record NeResourceIdentity(ushort RawValue, int? Id, string? Name);

/// <summary>
/// Preserves one NE resource table and resource descriptor.
/// </summary>
/// <param name="SourceFileOffset">The absolute resource-table descriptor offset.</param>
/// <param name="Type">The resource-type identifier.</param>
/// <param name="Identity">The resource identifier.</param>
/// <param name="RawOffset">The unscaled descriptor data offset.</param>
/// <param name="RawLength">The unscaled descriptor length.</param>
/// <param name="AlignmentShift">The data-offset shift count.</param>
/// <param name="FileOffset">The absolute resource data offset.</param>
/// <param name="Length">The resource length.</param>
/// <param name="Flags">The resource flags.</param>
/// <param name="Handle">The reserved resource handle field.</param>
/// <param name="Usage">The reserved resource usage field.</param>
/// <param name="TypeReserved">The reserved four-byte field stored once per resource type.</param>
public sealed record NeResource(
    int SourceFileOffset,
    NeResourceIdentity Type,
    NeResourceIdentity Identity,
    ushort RawOffset,
    ushort RawLength,
    int AlignmentShift,
    int FileOffset,
    int Length,
    ushort Flags,
    ushort Handle,
    ushort Usage,
    uint TypeReserved);
