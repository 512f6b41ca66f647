using System.Buffers.Binary;
using Iced.Intel;
using Win16_Runtime;
using Translator.Binary;
using Translator.Analysis;

namespace Translator.Linker;

/// <summary>
/// The RFLAGS effects of one form as Iced reports them (RflagsBits names), e.g. Written "OF, SF, ZF, AF, CF, PF".
/// </summary>
public sealed record NeInstructionFlagEffects(string Read, string Written, string Cleared, string Set, string Undefined);

/// <summary>
/// One memory access of a form as Iced's UsedMemory reports it; Width counts bits, like the form's operand widths.
/// </summary>
public sealed record NeInstructionMemoryEffect(string Access, string SegmentRegister, string Addressing, int Width);

/// <summary>
/// One row per instruction form. Record equality compares the list members by reference, so two
/// rows built from equal but separate lists are not equal.
/// </summary>
public sealed record NeInstructionFormCoverage(
    string Form,
    string Opcode,
    IReadOnlyList<string> OperandWidths,
    string AddressingMode,
    string SegmentOverride,
    string PrefixesHex,
    NeInstructionFlagEffects Flags,
    int StackPointerIncrement,
    string StackEffects,
    IReadOnlyList<NeInstructionMemoryEffect> MemoryEffects,
    int Instances,
    IReadOnlyList<NeBinaryAddress> Sites,
    string IrStatus,
    string NativeLoweringStatus,
    IReadOnlyList<string> LinkageRequirements,
    IReadOnlyList<string> NativeHelpers,
    IReadOnlyList<string> Tests,
    IReadOnlyList<string> Diagnostics);

/// <summary>
/// Report for one executable. Forms and AmbiguousInstructions are also compared by reference when
/// two reports are compared.
/// </summary>
public sealed record NeInstructionCoverageReport(
    string Format,
    string ExecutableSha256,
    int ExecutableSize,
    string Policy,
    string SymbolVerification,
    bool DiscoveryWorklistExhausted,
    int AuditedInstructions,
    int ExcludedAmbiguousInstructions,
    int ObservedForms,
    int UnsupportedForms,
    bool AllAuditedInstructionsLowered,
    bool WholeProgramExecutionSupported,
    IReadOnlyList<NeInstructionFormCoverage> Forms,
    IReadOnlyList<NeInstructionInventory> AmbiguousInstructions);
