using Translator.Binary;

namespace Win16_Runtime;

/// <summary>
/// Describes one file-backed NE segment with its allocated runtime window.
/// </summary>
/// <param name="SegmentIndex">One-based NE segment-table index.</param>
/// <param name="Selector">Synthetic protected-mode selector.</param>
/// <param name="FileOffset">Byte offset of the initialized payload in the NE file.</param>
/// <param name="InitializedLength">Number of initialized bytes copied from the file.</param>
/// <param name="AllocatedLength">Allocation length including zero fill.</param>
/// <param name="Flags">Raw segment flags.</param>
/// <param name="IsData">True when the segment is a data segment.</param>
/// <param name="CanRead">True when the segment flags permit reads.</param>
/// <param name="CanWrite">True when the segment flags permit runtime stores.</param>
public sealed record NeSegmentMapping(
    int SegmentIndex,
    ushort Selector,
    int FileOffset,
    int InitializedLength,
    int AllocatedLength,
    ushort Flags,
    bool IsData,
    bool CanRead,
    bool CanWrite);

/// <summary>
/// Initial register values and allocation sizes taken from the NE header.
/// </summary>
/// <param name="CS">Initial code selector from the NE header.</param>
/// <param name="IP">Initial instruction offset from the NE header.</param>
/// <param name="SS">Initial stack selector from the NE header.</param>
/// <param name="SP">Initial stack pointer from the NE header.</param>
/// <param name="DS">Initial data selector from the NE header.</param>
/// <param name="HeapSize">Local heap allocation size from the NE header.</param>
/// <param name="StackSize">Stack allocation size from the NE header.</param>
/// <param name="StackBottom">Synthetic stack-bottom offset in SS, when known.</param>
/// <param name="HeapOffset">Synthetic DGROUP-contained local-heap offset, when present.</param>
/// <param name="DataSegmentPolicy">Diagnostic policy used when the DGROUP initial data segment is absent.</param>
public sealed record NeStartupRegisters(
    ushort CS,
    ushort IP,
    ushort SS,
    ushort SP,
    ushort DS,
    ushort HeapSize,
    ushort StackSize,
    int? StackBottom,
    int? HeapOffset,
    string DataSegmentPolicy);

/// <summary>
/// Execution-relevant result of one NE relocation record.
/// </summary>
/// <param name="Relocation">Original decoded NE relocation record.</param>
/// <param name="Status">Patched, deferred, or invalid status label.</param>
/// <param name="Target">Recovered 16:16 target for internal references.</param>
/// <param name="Diagnostic">Reason for a deferred or invalid record.</param>
/// <param name="Patches">Code patches written for this record.</param>
public sealed record NeAppliedRelocation(
    NeRelocation Relocation,
    string Status,
    Win16CodeAddress? Target,
    string Diagnostic,
    IReadOnlyList<NeRelocationPatch> Patches)
{
    /// <summary>
    /// Resolved value for imported constants, or null when unavailable.
    /// </summary>
    public ushort? ConstantValue { get; init; }
}

/// <summary>
/// One two-byte code patch written from a relocation record.
/// </summary>
/// <param name="SourceOffset">Offset of the first patched byte in the unrelocated code segment image.</param>
/// <param name="OriginalBytesHex">Two original bytes before relocation as a hexadecimal word.</param>
/// <param name="ResultBytesHex">Two replacement bytes as a hexadecimal word.</param>
public sealed record NeRelocationPatch(
    ushort SourceOffset,
    string OriginalBytesHex,
    string ResultBytesHex);
