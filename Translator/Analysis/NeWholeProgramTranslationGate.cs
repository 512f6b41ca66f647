/*
 * Immutable records hold the result of a whole-program code discovery pass, with an aggregate
 * summary nested inside a record that also carries the per-item lists and a graph.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Iced.Intel;
using Translator.Binary;

namespace Translator.Analysis;

/// <summary>
/// Counts use int and byte totals use long, and two flags report whether the worklist was exhausted
/// and whether the result is ready for native translation.
/// </summary>
public sealed record NeWholeProgramSummary(
    int Roots,
    int VisitedRoots,
    int Regions,
    int UniqueInstructions,
    int BasicBlocks,
    int SharedBlocks,
    int IndirectSites,
    int UnresolvedControlFlowSites,
    long InstructionBytes,
    long EmbeddedDataBytes,
    long AmbiguousBytes,
    long UnresolvedBytes,
    bool WorklistExhausted,
    bool ReadyForNativeTranslation);

/// <summary>
/// Startup is nullable, so a result can have no startup address.
/// </summary>
public sealed record NeWholeProgramDiscovery(
    string Format,
    string ExecutableSha256,
    int ExecutableSize,
    string Policy,
    NeBinaryAddress? Startup,
    NeWholeProgramSummary Summary,
    IReadOnlyList<NeWholeProgramRoot> Roots,
    IReadOnlyList<NeWholeProgramInstruction> Instructions,
    IReadOnlyList<NeControlFlowEdge> ControlFlow,
    IReadOnlyList<NeWholeProgramBlock> BasicBlocks,
    IReadOnlyList<NeCodeRegion> CodeRegions,
    IReadOnlyList<NeJumpTableAudit> IndirectTransfers,
    IReadOnlyList<NeResourceCodeReferenceAudit> ResourceReferences,
    NeProgramGraph Graph);
