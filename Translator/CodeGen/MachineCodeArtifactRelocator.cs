/*
 * Produces a loadable copy of an artifact's bytes with each fixup patched for a given load address
 * and symbol table. Each relocation is checked before it is written. A missing symbol, an
 * out-of-range offset or an unreachable target throws, and the caller gets no partly patched copy.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Translator.CodeGen;

/// <summary>
/// Binds the rel32 and absolute64 fixups of an AMD64 artifact to the supplied symbol addresses.
/// </summary>
public static class MachineCodeArtifactRelocator
{
    public static byte[] Relocate(
        MachineCodeArtifact artifact,
        ulong loadAddress,
        IReadOnlyDictionary<string, ulong> symbols)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(symbols);
        if (artifact.Architecture != "AMD64") throw new ArgumentException(
            "Only AMD64 artifacts can be relocated.", nameof(artifact));
        // Patches a copy, so the artifact stays reusable at other load addresses. With no
        // relocations the copy comes back unchanged.
        byte[] output = artifact.Bytes.ToArray();
        foreach (MachineCodeRelocation relocation in artifact.Relocations ?? Array.Empty<MachineCodeRelocation>())
        {
            if (!symbols.TryGetValue(relocation.Symbol, out ulong target))
                throw new KeyNotFoundException(
                    $"No address was supplied for relocation symbol '{relocation.Symbol}'.");
            if (relocation.Offset < 0) throw new InvalidDataException(
                $"Relocation for '{relocation.Symbol}' has a negative offset.");
            // The addend is added with wraparound, so a negative addend subtracts from the symbol
            // address.
            target += unchecked((ulong)relocation.Addend);
            switch (relocation.Kind)
            {
                case MachineCodeRelocationKind.Relative32Call:
                    // The four displacement bytes must lie inside the body and follow an E8 (CALL
                    // rel32) or E9 (JMP rel32) opcode byte.
                    if (relocation.Offset < 1 || relocation.Offset > output.Length - 4 ||
                        output[relocation.Offset - 1] is not (0xe8 or 0xe9)) throw new InvalidDataException(
                            $"rel32 relocation for '{relocation.Symbol}' does not identify a CALL/JMP displacement within the code body.");
                    // rel32 is measured from the end of the displacement. Loading at 0x1000 with
                    // offset 0x10 gives next 0x1014, so target 0x2000 stores 0xfec.
                    long next = checked((long)(loadAddress + (ulong)relocation.Offset + 4));
                    long displacement = checked((long)target - next);
                    if (displacement is < int.MinValue or > int.MaxValue) throw new InvalidDataException(
                        $"rel32 target '{relocation.Symbol}' is outside the AMD64 call range.");
                    BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(relocation.Offset), checked((int)displacement));
                    break;
                case MachineCodeRelocationKind.Absolute64:
                    // Eight bytes must fit from the offset, so a body shorter than eight bytes
                    // rejects every absolute64 fixup.
                    if (relocation.Offset > output.Length - 8) throw new InvalidDataException(
                        $"absolute64 relocation for '{relocation.Symbol}' exceeds the code body.");
                    BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(relocation.Offset), target);
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(relocation.Kind), relocation.Kind,
                    "Unknown AMD64 relocation kind.");
            }
        }
        return output;
    }
}
