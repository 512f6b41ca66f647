using System.Collections.Generic;
using Translator.CodeGen;

namespace Translator.Linker;

/// <summary>
/// Record equality compares the list and dictionary members by reference, not by contents, so
/// artifacts built from equal but separate collections compare unequal.
/// </summary>
public sealed record NeNativeArtifact(
    string ExecutableSha256,
    Analysis.NeProgramGraph Graph,
    IR.IrModule Module,
    IReadOnlyList<NeCompiledFunction> Functions,
    MachineCodeArtifact LinkedCode,
    IReadOnlyDictionary<string, int> EntryPoints,
    IReadOnlyList<Win16_Runtime.NeSegmentMapping> SegmentMappings)
{
    // Backend ownership-boundary diagnostics. Defaulted so positional
    // constructions do not need to spell them out.
    public IReadOnlyList<string> FatalBoundaries { get; init; } = System.Array.Empty<string>();

    // Reconstruction comparisons (decoded vs relocated) supplied to the
    // linker.
    public IReadOnlyList<Analysis.NeAssemblyComparison> ReconstructionComparisons { get; init; }
        = System.Array.Empty<Analysis.NeAssemblyComparison>();
}
