using System.Text.Json;
using System.Text.Json.Serialization;
using Translator.Binary;
using Translator.CodeGen;

namespace Translator.Linker;

/// <summary>Stable JSON report for whole-program static NE control-flow discovery.</summary>
public sealed record NeControlFlowSummary(
    int DirectTransferSites,
    int IndirectTransferSites,
    int ReturnSites,
    int ResolvedTargets,
    int VerifiedTargetSets,
    int UnresolvedTargetSets,
    int DynamicAddressResolutionSites,
    int UnsupportedTransfers,
    int InterruptServiceSites,
    int NativeEntries,
    int NativeBlocks,
    int NativeCodeBytes,
    bool AllStaticTargetsResolved,
    bool WholeProgramExecutionSupported);

/// <summary>Complete, content-addressed evidence for the resolved whole-program callable-only
/// control-flow boundary.  This report deliberately documents the reachable boundary; it is NOT a
/// program-fit report.</summary>
public sealed record NeControlFlowReport(
    string Format,
    string ExecutableSha256,
    string NativeCodeSha256,
    string SymbolVerification,
    string Policy,
    NeControlFlowSummary Summary,
    IReadOnlyList<NeControlEntry> Entries,
    IReadOnlyList<NeControlImport> Imports,
    IReadOnlyList<NeControlSite> Sites,
    IReadOnlyList<MachineCodeRelocation> NativeHelperFixups,
    IReadOnlyList<NeNativeDispatchTable> NativeDispatchTables,
    IReadOnlyList<NeControlRejection> RejectedContinuations);

/// <summary>Lossless whole-program artifact for the new resolved NE control-flow boundary.  It is
/// entirely separate from MachineCodeLinker.TryLink; no whole-program fit or execution is inferred.</summary>
public sealed record NeWholeProgramControlArtifact(
    NeControlFlowReport Report,
    MachineCodeArtifact Code,
    IReadOnlyDictionary<string, int> NativeEntries,
    IReadOnlyDictionary<int, ushort> Selectors);
