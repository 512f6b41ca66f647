/*
 * Lays out a 64-bit PE import directory in one byte block: descriptors, lookup tables, address
 * tables, DLL names and hint/name entries. All positions are section-relative offsets starting at
 * offset, and sectionRva turns them into RVAs. Build also returns each import symbol's
 * address-table slot and the span of the address tables. Further records carry unwind ranges,
 * section details and the finished image.
 */
namespace Translator.Linker;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Translator.Binary;
using Translator.CodeGen;
using Translator.IR;
using Iced.Intel;

public sealed record PeNativeImport(string Module, string Name, string Symbol);

internal sealed record PeImportLayout(byte[] Bytes, IReadOnlyDictionary<string, int> Slots, int IatOffset, int IatSize)
{
    private const int _descriptorSize = 20;
    private const int _thunkSize = sizeof(ulong);
    private const int _hintSize = sizeof(ushort);
    public static PeImportLayout Build(IReadOnlyList<PeNativeImport> imports, int offset, int sectionRva)
    {
        // Module and function names must be nonempty and contain only ASCII characters '!' to '~',
        // so spaces and control characters are rejected.
        foreach (PeNativeImport import in imports)
            if (string.IsNullOrWhiteSpace(import.Symbol) || new[] { import.Module, import.Name }.Any(s => string.IsNullOrWhiteSpace(s) || s.Any(c => c < '!' || c > '~')))
                throw new ArgumentException("Native imports require nonempty symbols and ASCII DLL/function names.");
        if (imports.Select(i => i.Symbol).Distinct(StringComparer.Ordinal).Count() != imports.Count)
            throw new ArgumentException("Native import symbols must be unique.");
        // Modules are grouped case-insensitively, so each DLL gets one descriptor named with its
        // first-seen casing.
        var groups = imports.GroupBy(i => i.Module, StringComparer.OrdinalIgnoreCase).ToArray();
        // One descriptor per DLL plus an all-zero terminator, then rounded up to 8; for example,
        // offset 0 with 2 DLLs gives 60, then 64.
        int cursor = checked(offset + (groups.Length + 1) * _descriptorSize); cursor = cursor + 7 & ~7;
        var iltOffset = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Each lookup table has one 8-byte thunk per function plus a zero terminator.
        foreach (var group in groups) { iltOffset.Add(group.Key, cursor); cursor = checked(cursor + (group.Count() + 1) * _thunkSize); }
        int iatStart = cursor; var iatOffset = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Address tables are laid out back to back, so IatOffset and IatSize cover all of them.
        foreach (var group in groups) { iatOffset.Add(group.Key, cursor); cursor = checked(cursor + (group.Count() + 1) * _thunkSize); }
        int iatSize = cursor - iatStart;
        var dllOffset = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); var hintOffset = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            // The DLL name takes its length plus one byte for the NUL terminator.
            dllOffset.Add(group.Key, cursor); cursor = checked(cursor + group.Key.Length + 1);
            // Each hint/name entry starts on a 2-byte boundary and holds a hint left at zero, the
            // name and a NUL.
            foreach (PeNativeImport i in group) { cursor = cursor + 1 & ~1; hintOffset.Add(i.Symbol, cursor); cursor = checked(cursor + _hintSize + i.Name.Length + 1); }
        }
        // Absolute positions are shifted by offset when written, and the zero-filled array
        // supplies the terminators and unused fields.
        var bytes = new byte[cursor - offset];
        void WriteInt32(int position, int value) => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(position - offset), value);
        void WriteInt64(int position, long value) => BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(position - offset), value);
        var iatSlots = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int descriptor = 0; descriptor < groups.Length; descriptor++)
        {
            var group = groups[descriptor]; int entry = offset + descriptor * _descriptorSize;
            // Fills the descriptor's lookup-table RVA at 0, name RVA at 12 and address-table RVA
            // at 16, leaving the timestamp and forwarder chain at zero.
            WriteInt32(entry, sectionRva + iltOffset[group.Key]); WriteInt32(entry + 12, sectionRva + dllOffset[group.Key]); WriteInt32(entry + 16, sectionRva + iatOffset[group.Key]);
            Encoding.ASCII.GetBytes(group.Key).CopyTo(bytes, dllOffset[group.Key] - offset);
            int index = 0;
            foreach (PeNativeImport import in group)
            {
                int iatSlot = iatOffset[group.Key] + index * _thunkSize;
                // Slots are recorded as section-relative offsets, not RVAs.
                iatSlots.Add(import.Symbol, iatSlot);
                WriteInt64(iltOffset[group.Key] + index * _thunkSize, sectionRva + hintOffset[import.Symbol]);
                // Both thunks hold the hint/name RVA with the top bit clear, which means import by
                // name; the loader overwrites the address-table copy.
                WriteInt64(iatSlot, sectionRva + hintOffset[import.Symbol]);
                Encoding.ASCII.GetBytes(import.Name).CopyTo(bytes, hintOffset[import.Symbol] - offset + _hintSize);
                index++;
            }
        }
        return new(bytes, iatSlots, iatStart, iatSize);
    }
}

/// <summary>
/// Pairs a function name with start and end values and its unwind info bytes.
/// </summary>
public sealed record PeUnwindRange(string Function, int Start, int End, byte[] Info);

public sealed record PeSectionEvidence(string Name, int Rva, int VirtualSize, int FileOffset, int RawSize, uint Characteristics);

/// <summary>
/// Holds the image bytes, a symbol-to-integer map and the section records.
/// </summary>
public sealed record PeWholeProgramImage(byte[] Bytes, IReadOnlyDictionary<string, int> Symbols, IReadOnlyList<PeSectionEvidence> Sections);
