/*
 * Immutable records holding whole-program analysis results for an NE binary: roots with names and
 * evidence, instructions with the region entries that reached them, control-flow edges, blocks
 * with successors, code regions and resource audits.
 */
using System.Collections.Generic;
using Translator.Binary;

namespace Translator.Analysis;

public sealed record NeWholeProgramRoot(NeBinaryAddress Address, IReadOnlyList<string> Names, IReadOnlyList<string> Evidence, bool Visited, string StartupReachability);

/// <summary>
/// RegionEntries can list several entries for one instruction, and OverlapsAnotherInterpretation
/// flags bytes also decoded differently.
/// </summary>
public sealed record NeWholeProgramInstruction(
    NeInstructionInventory Original,
    IReadOnlyList<NeBinaryAddress> RegionEntries,
    bool OverlapsAnotherInterpretation);

/// <summary>
/// Target is nullable, so an edge may carry only an import reference or no resolved address.
/// </summary>
public sealed record NeControlFlowEdge(
    NeBinaryAddress Site,
    string Kind,
    NeBinaryAddress? Target,
    Translator.Binary.NeImportReference? Import,
    string TargetStatus);

public sealed record NeWholeProgramBlock(
    NeBinaryAddress Address,
    IReadOnlyList<NeBinaryAddress> Instructions,
    IReadOnlyList<NeBinaryAddress> RegionEntries,
    IReadOnlyList<NeControlFlowEdge> Successors);

public sealed record NeCodeRegion(
    int SegmentIndex,
    int Offset,
    int Length,
    string BytesHex,
    string Classification,
    IReadOnlyList<string> Evidence);

public sealed record NeResourceCodeReferenceAudit(int ResourceIndex, string Status, string Evidence);
