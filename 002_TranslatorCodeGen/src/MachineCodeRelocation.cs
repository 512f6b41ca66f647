namespace Translator.CodeGen;

/// <summary>Describes one fixup to apply after machine code has final placement.</summary>
/// <param name="Offset">Byte offset of the relocation field.</param>
/// <param name="Kind">Relocation encoding.</param>
/// <param name="Symbol">Runtime helper or target symbol referenced by this relocation.</param>
/// <param name="Addend">Relocation addend.</param>
public readonly record struct MachineCodeRelocation(int Offset,MachineCodeRelocationKind Kind,string Symbol,long Addend);

/// <summary>Supported relocation encodings.</summary>
public enum MachineCodeRelocationKind
{
    /// <summary>
    /// An artifact carrying either kind is rejected by ExecutableWin16Function until its
    /// relocations are resolved.
    /// </summary>
    Relative32Call,
    Absolute64
}
