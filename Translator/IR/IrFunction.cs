/*
 * Immutable record for one translated function; only the name and instruction list are required,
 * and other positional values default to null or fixed settings.
 */
using System.Collections.Generic;

namespace Translator.IR;

public enum FunctionVariant
{
    Default,
    NoDataSegment,
    Crt,
    Near,
    Far
}

public sealed record IrFunction(
    string Name,
    IReadOnlyList<IrInstruction> Instructions,
    IReadOnlyList<BasicBlock>? BasicBlocks = null,
    FunctionVariant Variant = FunctionVariant.Default,
    SourceLocation? Start = null,
    SourceLocation? End = null,
    IReadOnlyList<IrArgument>? Arguments = null,
    string? Segment = null,
    CallDistance EntryDistance = CallDistance.Far,
    bool SavesDataSegment = true,
    ushort? CleanupBytes = null)
{
    /// <summary>
    /// These are init-only, so they are set through an object initializer or a with expression
    /// rather than the constructor.
    /// </summary>
    public bool ExplicitFrame { get; init; }

    public int? OriginalSegmentIndex { get; init; }
    public ushort? OriginalOffset { get; init; }

    public bool CaptureNativeLabels { get; init; }
}
