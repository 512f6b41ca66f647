namespace Translator.CodeGen;

/// <summary>
/// Describes one fixup to apply after machine code has final placement: rel32 patches the
/// displacement of a CALL/JMP, absolute64 writes a full 64-bit address.
/// </summary>
/// <param name="Offset">Byte offset of the relocation field.</param>
/// <param name="Symbol">Runtime helper or target symbol referenced by this relocation.</param>
/// <param name="Kind">Relocation encoding.</param>
/// <param name="Addend">Relocation addend.</param>
public sealed record MachineCodeRelocation(int Offset,string Symbol,MachineCodeRelocationKind Kind,long Addend=0);

/// <summary>Supported relocation encodings.</summary>
public enum MachineCodeRelocationKind
{
    /// <summary>
    /// NativeWin16Body resolves either kind against its helper adapters before the code runs.
    /// </summary>
    Relative32Call,
    Absolute64
}
