/*
 * Immutable records that hold a program graph of an executable: its hash and size, root address,
 * entries, functions, dependencies and diagnostics, plus callback sites and discovery limits.
 */
using System.Text.Json.Serialization;
using Translator.Binary;

namespace Translator.Analysis;

public sealed record NeRegisterApiCallback(NeBinaryAddress Site, NeBinaryAddress Target, string Evidence);
public sealed record NeProgramGraph(string ExecutableSha256, int ExecutableSize, NeBinaryAddress Root, string SymbolVerification,
    IReadOnlyList<NeFunctionEntry> Entries, IReadOnlyList<NeDiscoveredFunction> Functions, IReadOnlyList<NeDependency> Dependencies,
    bool ClosureComplete, IReadOnlyList<NeDiscoveryDiagnostic> Diagnostics)
{
    /// <summary>
    /// JSON names this "discoveryMode", and it defaults to "Selective". It is not a positional
    /// parameter, so constructor calls leave it at that default unless an initializer sets it.
    /// </summary>
    [JsonPropertyName("discoveryMode")]
    public string DiscoveryMode { get; init; } = "Selective";
}
/// <summary>
/// Defaults cap discovery at 1024 functions, 100,000 instructions in total, and 10,000 instructions
/// per function.
/// </summary>
public sealed record NeDiscoveryLimits(int MaximumFunctions = 1024, int MaximumInstructions = 100_000, int MaximumInstructionsPerFunction = 10_000);
