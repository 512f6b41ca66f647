/*
 * Immutable records describe x86 code: operands that may carry a register, an immediate or a
 * parsed memory reference, basic blocks with their successor edges, and per-instruction semantics
 * listing the flags read, written or left undefined.
 */
using System.Collections.Generic;

namespace Translator.IR;

/// <summary>
/// Only Expression and Width must be given; every parsed part defaults to null, zero or false.
/// </summary>
public sealed record MemoryReference(
    string Expression,
    RegisterWidth? Width,
    string? Segment = null,
    X86Register? Base = null,
    X86Register? Index = null,
    int Displacement = 0,
    string? Symbol = null,
    bool HasExplicitSegment = false);

public sealed record ControlFlowEdge(string From, string To, string Kind);

public sealed record BasicBlock(
    string Label,
    IReadOnlyList<IrInstruction> Instructions,
    IReadOnlyList<ControlFlowEdge> Successors);

public sealed record SourceLocation(string File, int Line = 0);

public sealed record IrOperand(
    string Kind,
    string Text,
    RegisterWidth? Width = null,
    MemoryReference? Memory = null,
    X86Register? Register = null,
    long? ImmediateValue = null);

public sealed record InstructionSemantics(
    RegisterWidth? OperandWidth,
    IReadOnlyList<CpuFlag> FlagsRead,
    IReadOnlyList<CpuFlag> FlagsWritten)
{
    /// <summary>
    /// Defaults to an empty list, so it is never null when the initializer omits it.
    /// </summary>
    public IReadOnlyList<CpuFlag> UndefinedFlags { get; init; } = [];
    public string? ConditionalEffects { get; init; }
}
