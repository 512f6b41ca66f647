/*
 * Packages named machine code for a PE32+ image by checking a code-generator artifact's target and
 * turning its relocations into branch fixups keyed by offset and symbol.
 */
using Translator.CodeGen;

namespace Translator.Linker;

public sealed record PeFunctionBody(
    string Name,
    byte[] Bytes,
    IReadOnlyList<PeRelativeCallFixup>? RelativeCallFixups = null,
    IReadOnlyDictionary<string, int>? Exports = null)
{
    public static PeFunctionBody FromArtifact(string name, MachineCodeArtifact artifact)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(artifact);
        // Only Windows-ABI AMD64 code passes; any other target throws before relocations are read.
        if (artifact.Architecture != "AMD64" || artifact.Abi != X64Abi.Windows)
        {
            throw new ArgumentException("Only AMD64 artifacts can be added to PE32+ images.", nameof(artifact));
        }

        // A null relocation list becomes an empty, non-null fixup array.
        var fixups = (artifact.Relocations ?? [])
            .Select(relocation =>
            {
                // Each relocation must be a 32-bit relative call with zero addend; any other
                // relocation aborts the whole conversion.
                if (relocation.Kind != MachineCodeRelocationKind.Relative32Call || relocation.Addend != 0)
                {
                    throw new NotSupportedException(
                        $"PE32+ function body relocation kind {relocation.Kind} is not supported.");
                }

                return new PeRelativeCallFixup(relocation.Offset, relocation.Symbol, PeRelativeReferenceKind.Branch);
            })
            .ToArray();

        return new PeFunctionBody(name, artifact.Bytes.ToArray(), fixups);
    }
}
