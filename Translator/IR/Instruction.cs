/*
 * Immutable records hold one intermediate-form instruction, optionally tied to its raw binary
 * source and to the candidate targets of an indirect transfer.
 */
namespace Translator.IR;

public sealed record BinaryInstructionSource(
    int SegmentIndex,
    ushort Offset,
    string BytesHex,
    string Opcode,
    string PrefixesHex,
    IReadOnlyList<string> OperandKinds);

public sealed record IrInstruction(
    string Operation,
    IReadOnlyList<IrOperand> Operands,
    SourceLocation Source,
    string OriginalText,
    uint? Address = null,
    int? Size = null,
    InstructionSemantics? Semantics = null,
    string? OriginalMnemonic = null,
    CallDistance CallDistance = CallDistance.Unspecified,
    ushort? ReturnCleanup = null,
    RepeatPrefix Prefix = RepeatPrefix.None,
    BranchCondition Condition = BranchCondition.None)
{
    /// <summary>
    /// These three are init-only and outside the positional constructor, so they are set with an
    /// object initializer or a with expression and stay null otherwise.
    /// </summary>
    public NativeControlEffect? ControlEffect { get; init; }
    public BinaryInstructionSource? BinarySource { get; init; }
    public IrIndirectTransfer? IndirectTransfer { get; init; }
}

/// <summary>
/// TableOffset and TableEntries stay null unless they are passed in.
/// </summary>
public sealed record IrIndirectTransfer(
    CallDistance Distance,
    IReadOnlyList<IrIndirectTarget> Targets,
    string Evidence,
    ushort? TableOffset = null,
    int? TableEntries = null);

public sealed record IrIndirectTarget(
    int SegmentIndex,
    ushort Offset,
    string Label,
    string? Function);
