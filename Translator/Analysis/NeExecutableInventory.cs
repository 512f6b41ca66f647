using System.Text.Json;
using System.Text.Json.Serialization;
using Iced.Intel;
using Translator.Binary;
using Translator.IR;

namespace Translator.Analysis;

/// <summary>
/// Typed JSON-ready inventory for one NE executable in its original file coordinates.
/// </summary>
public sealed record NeExecutableInventory(
    string Format,
    string ExecutableSha256,
    int FileSize,
    string ClassificationPolicy,
    NeExecutable OriginalImageMetadata,
    IReadOnlyList<NeInstructionInventory> InstructionEvidence,
    IReadOnlyList<NeInventoryRange> FileRanges,
    IReadOnlyList<NeSegmentInventory> Segments,
    NeInventoryCoverage Coverage,
    IReadOnlyList<NeDiscoveryDiagnostic> Diagnostics);
