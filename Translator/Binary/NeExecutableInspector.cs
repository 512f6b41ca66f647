/*
 * Immutable records describe an executable's segments, entry-table records, names and module
 * references, and each one keeps the file offset it was read from.
 */
namespace Translator.Binary
{
    public sealed record NeSegment(
        int Index,
        int SourceFileOffset,
        ushort RawSector,
        ushort RawLength,
        ushort Flags,
        ushort RawMinimumAllocation,
        int FileOffset,
        int FileLength,
        int MinimumAllocation,
        int MemoryLength,
        int AlignmentShift)
    {
        public bool IsData => (Flags & 0x0001) != 0;
        /// <summary>
        /// Bit 0x0080 means different things for each kind of segment: on a data segment it only
        /// removes writability, while on a code segment it removes readability, so data is always
        /// readable.
        /// </summary>
        public bool IsReadable => IsData || (Flags & 0x0080) == 0;
        public bool IsWritable => IsData && (Flags & 0x0080) == 0;
        public bool HasRelocations => (Flags & 0x0100) != 0;
    }

    public sealed record NeEntry(
        int Ordinal,
        int SourceFileOffset,
        string Kind,
        byte Flags,
        int? SegmentIndex,
        ushort? Offset,
        ushort? MovableSignature)
    {
        public bool Exported => (Flags & 0x0001) != 0;
        /// <summary>
        /// A fixed or movable entry, which names a segment and an offset; unused (type 0) and
        /// constant (254) bundle records name none.
        /// </summary>
        public bool Bundled => SegmentIndex is not null && Offset is not null;
    }

    public sealed record NeName(int SourceFileOffset, string Name, ushort Ordinal);
    public sealed record NeImportedName(int SourceFileOffset, int TableOffset, string Name);

    public sealed record NeModuleReference(int Index, int SourceFileOffset, ushort NameOffset, string Name)
    {
        /// <summary>
        /// Upper-casing uses the invariant culture, so the result does not change with the current
        /// locale.
        /// </summary>
        public string NormalizedName => Name.ToUpperInvariant();
    }
}
