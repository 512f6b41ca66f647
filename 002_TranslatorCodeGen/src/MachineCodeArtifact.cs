using System.Collections.Generic;

namespace Translator.CodeGen;

/// <summary>AMD64 ABIs supported by relocatable code bodies.</summary>
public enum X64Abi { Windows, SystemV }

/// <summary>Relocation kinds supported by the AMD64 artifact relocator.</summary>
public enum MachineCodeRelocationKind { Relative32Call, Absolute64 }

/// <summary>
/// One fixup in a machine code body: rel32 patches the displacement of a CALL/JMP,
/// absolute64 writes a full 64-bit address.
/// </summary>
public sealed record MachineCodeRelocation(
    int Offset,
    string Symbol,
    MachineCodeRelocationKind Kind,
    int Addend = 0);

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
