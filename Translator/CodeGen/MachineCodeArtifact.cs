using System.Collections.Generic;

namespace Translator.CodeGen;

/// <summary>
/// Position-independent machine code emitted by a native lowerer.  The byte array is the body only;
/// the caller supplies its load address.
/// </summary>
public sealed record MachineCodeArtifact(
    byte[] Bytes,
    string Architecture,
    X64Abi Abi,
    string CallingConvention,
    IReadOnlyList<MachineCodeRelocation>? Relocations = null)
{
    /// <summary>
    /// Null when the lowerer recorded no labels.
    /// </summary>
    public IReadOnlyDictionary<string, int>? NativeLabels { get; init; }
}
