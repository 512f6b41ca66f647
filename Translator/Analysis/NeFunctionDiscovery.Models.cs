/*
 * Immutable record types that carry function-discovery results: each discovered function bundles
 * its instruction inventory, its dependencies and its diagnostics, all keyed by NeBinaryAddress.
 */
using Translator.Binary;

namespace Translator.Analysis;

public sealed record NeFunctionEntry(
    NeBinaryAddress Address,
    IReadOnlyList<string> Names,
    IReadOnlyList<string> Evidence);

public sealed record NeInstructionInventory(
    NeBinaryAddress Address,
    int Size,
    string BytesHex,
    string Mnemonic,
    string FlowControl,
    string Text);

public sealed record NeDiscoveryDiagnostic(
    string Code,
    NeBinaryAddress Address,
    string Message);

/// <summary>
/// Target and Import are both nullable, so a dependency can name an address, an import, or neither;
/// Resolved is a separate flag and is not derived from them.
/// </summary>
public sealed record NeDependency(
    NeBinaryAddress Function,
    NeBinaryAddress Site,
    string Kind,
    NeBinaryAddress? Target,
    NeImportReference? Import,
    string Classification,
    bool Resolved,
    string Detail);

public sealed record NeDiscoveredFunction(
    NeBinaryAddress Address,
    string Name,
    IReadOnlyList<string> Aliases,
    string BoundaryStatus,
    string TranslationStatus,
    IReadOnlyList<NeInstructionInventory> Instructions,
    IReadOnlyList<NeDependency> Dependencies,
    IReadOnlyList<NeDiscoveryDiagnostic> Diagnostics);
