/*
 * Builds AMD64 PE32+ executable images in memory from native code bodies supplied by the caller.
 * WriteImage puts every body into one writable .text section behind a small launcher at the
 * section start. It resolves rel32 references between bodies and exports, appends the import
 * tables, and emits import thunks that jump through the IAT. WriteWholeProgram instead spreads
 * code, read-only data, imports, unwind tables and a relocation block over six sections, and
 * returns the symbol RVAs and the section layout along with the bytes. Both paths import
 * ExitProcess first and end the launcher by passing an exit code to it. IsAmd64Pe32Plus checks the
 * signature, machine and optional-header magic that these writers emit.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Translator.Linker;

/// <summary>Writes a minimal AMD64 PE32+ executable around native code.</summary>
public sealed class Pe32PlusWriter
{
    /// <summary>
    /// In the single-section path the headers fill the first 0x200 file bytes, which equals the
    /// file alignment, so .text starts at file offset 0x200 and RVA 0x1000. 240 is the PE32+
    /// optional header size with all 16 data directories.
    /// </summary>
    private const int _headerSize = 0x200, _fileAlign = 0x200, _sectionAlign = 0x1000, _optionalHeaderSize = 240;

    /// <summary>
    /// Wraps the raw code as a body named __entry, and passes exitCodeEntry as false, so
    /// BuildLauncher's checking launcher is used instead of the exit-code launcher.
    /// </summary>
    public byte[] WriteExecutable(ReadOnlySpan<byte> x64EntryCode, ulong imageBase = 0x1_4000_0000UL)
        => WriteExecutable(new PeFunctionBody("__entry", x64EntryCode.ToArray()), Array.Empty<PeFunctionBody>(), imageBase);
    /// <summary>
    /// Also takes the BuildLauncher path, so the process exit status comes from the two output
    /// words rather than from the entry's return value.
    /// </summary>
    public byte[] WriteExecutable(PeFunctionBody entryFunction, IReadOnlyList<PeFunctionBody> functions, ulong imageBase = 0x1_4000_0000UL)
        => WriteImage(entryFunction, functions, imageBase, false);

    /// <summary>Writes a console PE32+ program image.</summary>
    public byte[] WriteProgram(PeFunctionBody entryFunction, IReadOnlyList<PeFunctionBody> functions, ulong imageBase = 0x1_4000_0000UL)
        => WriteImage(entryFunction, functions, imageBase, exitCodeEntry: true);
    /// <summary>
    /// Each import's Symbol becomes a 6-byte callable stub that bodies can target like any function
    /// name.
    /// </summary>
    public byte[] WriteProgram(
        PeFunctionBody entryFunction,
        IReadOnlyList<PeFunctionBody> functions,
        IReadOnlyList<PeNativeImport> imports,
        ulong imageBase = 0x1_4000_0000UL) => WriteImage(entryFunction, functions, imageBase, true, imports);

    /// <summary>
    /// Same as the import-taking WriteProgram, except that the optional header's subsystem field is
    /// WindowsGui.
    /// </summary>
    public byte[] WriteGuiProgram(
        PeFunctionBody entryFunction,
        IReadOnlyList<PeFunctionBody> functions,
        IReadOnlyList<PeNativeImport> imports,
        ulong imageBase = 0x1_4000_0000UL)
        => WriteImage(entryFunction, functions, imageBase, true, imports, PeSubsystem.WindowsGui);

    /// <summary>
    /// Layout within .text: the launcher at offset 0, bodies from 0x100 each aligned to 16, a
    /// 4-byte output area, then the import tables aligned to 16. Any offset maps to RVA 0x1000 plus
    /// the offset and to file position 0x200 plus the offset.
    /// </summary>
    private byte[] WriteImage(
        PeFunctionBody entryFunction,
        IReadOnlyList<PeFunctionBody> functions,
        ulong imageBase,
        bool exitCodeEntry,
        IReadOnlyList<PeNativeImport>? imports = null,
        PeSubsystem subsystem = PeSubsystem.WindowsConsole)
    {
        ArgumentNullException.ThrowIfNull(entryFunction);
        ArgumentNullException.ThrowIfNull(functions);
        if (entryFunction.Bytes.Length == 0) throw new ArgumentException("Entry code must not be empty.", nameof(entryFunction));
        imports ??= Array.Empty<PeNativeImport>();
        // ExitProcess is always the first import because both launchers call it through its IAT
        // slot. Its symbol gets no stub; only the caller's imports do.
        var allImports = new[] { new PeNativeImport("KERNEL32.dll", "ExitProcess", "__launcher_exit") }.Concat(imports).ToArray();
        // Each stub is jmp qword [rip+rel32]. The zero displacement is filled in at the end, once
        // the IAT slot offsets are known.
        var importStubs = imports.Select(i => new PeFunctionBody(i.Symbol, new byte[] { 0xFF, 0x25, 0, 0, 0, 0 })).ToArray();
        var all = new[] { entryFunction }.Concat(functions).Concat(importStubs).ToArray();
        // These checks run after the stubs are added, so an import symbol that clashes with a
        // function name fails the uniqueness check below.
        if (all.Any(f => string.IsNullOrWhiteSpace(f.Name) || f.Bytes == null || f.Bytes.Length == 0)) throw new ArgumentException("Every native function must have a name and non-empty body.", nameof(functions));
        if (all.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != all.Length) throw new ArgumentException("Native function names must be unique.", nameof(functions));

        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        // Starting at 0x100 leaves room for the launcher, at most 76 bytes. The entry comes first
        // and Align(0x100, 0x10) keeps it at exactly 256, the offset both launchers call.
        int cursor = 0x100;
        foreach (var function in all)
        {
            cursor = Align(cursor, 0x10);
            offsets.Add(function.Name, cursor);
            // Exports name interior points of a body and resolve like function names. They must
            // lie inside the body and must not repeat any name already registered.
            foreach (var export in function.Exports ?? new Dictionary<string, int>())
                if (export.Value < 0 || export.Value >= function.Bytes.Length || !offsets.TryAdd(export.Key, cursor + export.Value))
                    throw new InvalidDataException($"Invalid or duplicate export '{export.Key}'.");
            cursor = checked(cursor + function.Bytes.Length);
        }
        // Example: a single 0x30-byte entry ends at 0x130. The 4-byte output area (two 16-bit
        // words) is at 0x130, and the import tables start at Align(0x134, 0x10) = 0x140.
        int payloadOffset = Align(cursor, 2), iatOffset = Align(payloadOffset + 4, 0x10);
        // The slots returned here are used below as offsets from the start of .text, the same base
        // as function offsets.
        var layout = PeImportLayout.Build(allImports, iatOffset, _sectionAlign);
        int exitSlot = layout.Slots["__launcher_exit"];
        // The exit-code launcher calls offset 256 and passes eax to ExitProcess. The other
        // launcher receives payloadOffset as its output area and decides the exit code from it.
        var launcher = exitCodeEntry ? BuildProgramLauncher(256, exitSlot) : BuildLauncher(256, payloadOffset, exitSlot);
        int rawText = iatOffset + layout.Bytes.Length;
        // rawSize is the section length rounded up to the file alignment. virtualSize becomes
        // SizeOfImage: the header page plus the section, rounded up to 0x1000.
        int rawSize = Align(rawText, _fileAlign), virtualSize = Align(_sectionAlign + rawText, _sectionAlign);
        var pe = new byte[_headerSize + rawSize];
        // The DOS header holds only the MZ signature, e_lfanew = 0x80 and a message string; no DOS
        // stub code follows.
        pe[0] = 0x4D; pe[1] = 0x5A; WriteInt32(pe, 0x3C, 0x80);
        "This program requires Windows.\r\n$"u8.CopyTo(pe.AsSpan(0x40));
        int nt = 0x80; "PE\0\0"u8.CopyTo(pe.AsSpan(nt));
        int file = nt + 4, opt = file + 20, sections = opt + _optionalHeaderSize;
        // COFF header: AMD64 machine, one section, and characteristics 0x22, meaning executable
        // image and large-address aware.
        WriteUInt16(pe, file + 0, 0x8664); WriteUInt16(pe, file + 2, 1); WriteUInt16(pe, file + 16, _optionalHeaderSize); WriteUInt16(pe, file + 18, 0x22);
        // 0x20B marks PE32+. The entry point and the base of code are both 0x1000, where the
        // launcher sits.
        WriteUInt16(pe, opt, 0x20B); pe[opt + 2] = 1; WriteInt32(pe, opt + 4, rawSize); WriteInt32(pe, opt + 16, _sectionAlign); WriteInt32(pe, opt + 20, _sectionAlign);
        WriteUInt64(pe, opt + 24, imageBase); WriteInt32(pe, opt + 32, _sectionAlign); WriteInt32(pe, opt + 36, _fileAlign); WriteUInt16(pe, opt + 40, 6);
        WriteUInt16(pe, opt + 48, 6); WriteUInt16(pe, opt + 50, 0); WriteInt32(pe, opt + 56, virtualSize); WriteInt32(pe, opt + 60, _headerSize);
        // DllCharacteristics 0x8160 sets high-entropy VA, dynamic base, NX compatible and
        // terminal-server aware. The stack and heap reserve/commit sizes follow.
        WriteUInt16(pe, opt + 68, (int)subsystem); WriteUInt16(pe, opt + 70, 0x8160); WriteUInt64(pe, opt + 72, 0x100000); WriteUInt64(pe, opt + 80, 0x1000);
        WriteUInt64(pe, opt + 88, 0x100000); WriteUInt64(pe, opt + 96, 0x1000);
        // Directory 1 (imports) points at the first byte of the layout's bytes.
        WriteInt32(pe, opt + 108, 16); WriteInt32(pe, opt + 112 + 8, _sectionAlign + iatOffset);
        // One 20-byte descriptor per distinct module, compared case-insensitively, plus a null
        // terminator. With only KERNEL32 that is 40 bytes.
        WriteInt32(pe, opt + 112 + 12, (allImports.Select(i => i.Module).Distinct(StringComparer.OrdinalIgnoreCase).Count() + 1) * 20);
        // Directory 12 is the IAT, which the loader overwrites with resolved addresses.
        WriteInt32(pe, opt + 112 + 96, _sectionAlign + layout.IatOffset); WriteInt32(pe, opt + 112 + 96 + 4, layout.IatSize);
        ".text\0\0\0"u8.CopyTo(pe.AsSpan(sections)); WriteInt32(pe, sections + 8, rawText); WriteInt32(pe, sections + 12, _sectionAlign); WriteInt32(pe, sections + 16, rawSize);
        // 0xE0000060 marks .text as code and initialized data with read, write and execute access.
        // The loader writes the IAT here, and the payload writes the output area.
        WriteInt32(pe, sections + 20, _fileAlign); WriteInt32(pe, sections + 36, unchecked((int)0xE0000060));
        // textOff is the file position of RVA 0x1000, so each entry in offsets locates a body in
        // both the file and memory, shifted by a constant.
        const int textOff = _fileAlign; launcher.CopyTo(pe.AsSpan(textOff));
        foreach (var function in all) function.Bytes.CopyTo(pe.AsSpan(textOff + offsets[function.Name]));
        foreach (var function in all)
        foreach (var fix in function.RelativeCallFixups ?? Array.Empty<PeRelativeCallFixup>())
        {
            // The 4-byte field must lie wholly inside the body.
            int displacement = fix.DisplacementOffset; if (displacement < 0 || displacement > function.Bytes.Length - 4) throw new InvalidDataException($"Relative fixup is outside '{function.Name}'.");
            // Branch needs a call (E8) or jmp (E9) opcode just before the field.
            // RipRelativeAddress needs REX.W 48 or 4C, the lea opcode 8D, and a ModRM with mod 00
            // and rm 101, which is [rip+disp32]. DataRelative32 accepts any bytes.
            bool valid = fix.Kind switch
            {
                PeRelativeReferenceKind.Branch => displacement > 0 && function.Bytes[displacement - 1] is 0xE8 or 0xE9,
                PeRelativeReferenceKind.RipRelativeAddress => displacement >= 3 && function.Bytes[displacement - 3] is 0x48 or 0x4C && function.Bytes[displacement - 2] == 0x8D && (function.Bytes[displacement - 1] & 0xC7) == 0x05,
                PeRelativeReferenceKind.DataRelative32 => true,
                _ => false
            };
            if (!valid) throw new InvalidDataException($"Invalid {fix.Kind} rel32 fixup in '{function.Name}'.");
        // Targets are looked up among function names, import stub symbols and exports alike.
        if (!offsets.TryGetValue(fix.TargetFunction, out int target)) throw new InvalidDataException($"Function '{function.Name}' calls unresolved target '{fix.TargetFunction}'.");
            // The value is relative to the byte after the field. Example: a field at body offset
            // 0x10, in a body at 0x100, targeting offset 0x200 gives 0x1200 - 0x1114 = 0xEC.
            int instructionRva = _sectionAlign + offsets[function.Name] + fix.DisplacementOffset + 4; int targetRva = _sectionAlign + target;
            WriteInt32(pe, textOff + offsets[function.Name] + fix.DisplacementOffset, checked(targetRva - instructionRva));
        }
        // The import tables are copied after patching. No fixup can reach this range, because each
        // displacement is bounded by its body.
        layout.Bytes.CopyTo(pe, textOff + iatOffset);
        foreach (var import in imports)
        {
            int stub = offsets[import.Symbol];
            // The stub displacement is the slot minus the end of the 6-byte jmp. Both are .text
            // offsets, so the shared 0x1000 base cancels out.
            WriteInt32(pe, textOff + stub + 2, layout.Slots[import.Symbol] - (stub + 6));
        }
        return pe;
    }

    /// <summary>
    /// Emits sub rsp,0x28; call payload; mov ecx,eax; call [rip+slot] in 17 bytes, so the entry's
    /// 32-bit return value becomes the exit code. The displacements count from offsets 9 and 17,
    /// which holds because the launcher sits at .text offset 0.
    /// </summary>
    private static byte[] BuildProgramLauncher(int payloadOffset, int iatOffset)
    {
        var code = new byte[] { 0x48, 0x83, 0xEC, 0x28, 0xE8, 0, 0,0,0, 0x89, 0xC1, 0xFF, 0x15, 0,0,0,0 };
        WriteInt32(code, 5, payloadOffset - 9); WriteInt32(code, 13, iatOffset - 17);
        return code;
    }
    /// <summary>
    /// Calls the payload with ecx = -1, edx = 0, r8 pointing at the output word and r9 at the word
    /// after it (the Windows x64 argument registers). Exits with 0 only if word[output] is 0 and
    /// word[output+2] is 1, otherwise with 1. Targets are kept as RVAs and patched once all bytes
    /// exist, since forward targets are unknown until then.
    /// </summary>
    private static byte[] BuildLauncher(int payloadOffset, int outputOffset, int iatOffset)
    {
        var code = new List<byte>(); var callRel = new List<(int Displacement, int Target)>(); var leaRel = new List<(int Displacement, int Target, int Suffix)>();
        code.AddRange(new byte[] { 0x48, 0x83, 0xEC, 0x28 }); // shadow space + alignment
        code.AddRange(new byte[] { 0xB9, 0xFF,0xFF,0xFF,0xFF });
        code.AddRange(new byte[] { 0x31, 0xD2 });
        code.AddRange(new byte[] { 0x4C, 0x8D, 0x05 }); leaRel.Add((code.Count, _sectionAlign + outputOffset, 0)); code.AddRange(new byte[4]); // output pointer
        code.AddRange(new byte[] { 0x4C, 0x8D, 0x0D }); leaRel.Add((code.Count, _sectionAlign + outputOffset + 2, 0)); code.AddRange(new byte[4]);
        code.Add(0xE8); callRel.Add((code.Count, _sectionAlign + payloadOffset)); code.AddRange(new byte[4]);              // call payload
        // This cmp form carries an imm8 after the displacement, so suffix 1 moves the RIP base one
        // byte past the field.
        code.AddRange(new byte[] { 0x66, 0x83, 0x3D }); leaRel.Add((code.Count, _sectionAlign + outputOffset, 1));          // cmp word[output], 0
        // The five zero bytes are the displacement and the immediate 0.
        code.AddRange(new byte[5]); code.AddRange(new byte[] { 0x0F, 0x85 });
        // Both failed checks jump to the block at failBlock, which sets ecx to 1. The success path
        // clears ecx and jumps over that block straight to the ExitProcess call.
        int firstFailJump = code.Count; code.AddRange(new byte[4]);                   // jnz launcher-exit
        code.AddRange(new byte[] { 0x66, 0x83, 0x3D }); leaRel.Add((code.Count, _sectionAlign + outputOffset + 2, 1));
        code.AddRange(new byte[] { 0,0,0,0, 1 });          // cmp word[output+2], 1
        code.AddRange(new byte[] { 0x0F, 0x85 }); int failJump = code.Count; code.AddRange(new byte[4]);
        code.AddRange(new byte[] { 0x31, 0xC9 });
        code.Add(0xE9); int successJump = code.Count; code.AddRange(new byte[4]); int failBlock = code.Count;
        code.AddRange(new byte[] { 0xB9, 1,0,0,0 });
        // Reached with ecx set to 0 or 1 on both paths, and calls ExitProcess through its IAT
        // slot.
        int exitCall = code.Count; code.AddRange(new byte[] { 0xFF, 0x15 }); int exitPatch = code.Count; code.AddRange(new byte[4]);
        PatchRelative(code, callRel); PatchRelative(code, new[] { (firstFailJump, _sectionAlign + failBlock), (failJump, _sectionAlign + failBlock), (successJump, _sectionAlign + exitCall) });
        // The lea fields end their instruction, so their suffix is 0.
        foreach (var (offset, target, suffix) in leaRel) { WriteInt32(code, offset, target - (_sectionAlign + offset + 4 + suffix)); }
        WriteInt32(code, exitPatch, _sectionAlign + iatOffset - (_sectionAlign + exitPatch + 4));
        return code.ToArray();
    }
    /// <summary>
    /// Turns each target RVA into a rel32 measured from the end of its 4-byte field, treating the
    /// buffer as starting at RVA 0x1000.
    /// </summary>
    private static void PatchRelative(List<byte> code, IEnumerable<(int Offset, int Target)> patches)
    {
        foreach (var (offset, target) in patches) WriteInt32(code, offset, target - (_sectionAlign + offset + 4));
    }
    private static void WriteInt32(List<byte> buffer, int offset, int value)
        => BinaryPrimitives.WriteInt32LittleEndian(CollectionsMarshal.AsSpan(buffer).Slice(offset), value);
    /// <summary>
    /// Needs 0x40 bytes for the DOS header, and an e_lfanew that fits in int and leaves 26 bytes
    /// for the PE signature, the machine field and the optional-header magic at nt+24.
    /// </summary>
    public static bool IsAmd64Pe32Plus(ReadOnlySpan<byte> data)
    {
        if (data.Length < 0x40 || data[0] != 0x4D || data[1] != 0x5A) return false;
        uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data[0x3C..]); if (offset > int.MaxValue || offset + 26 > (uint)data.Length) return false;
        int nt = (int)offset;
        return data[nt] == 0x50 && data[nt+1] == 0x45 && data[nt+2] == 0 && data[nt+3] == 0
            && BinaryPrimitives.ReadUInt16LittleEndian(data[(nt+4)..]) == 0x8664
            && BinaryPrimitives.ReadUInt16LittleEndian(data[(nt+24)..]) == 0x20B;
    }
    /// <summary>
    /// Works only for power-of-two alignments. For example, Align(0x134, 0x10) = 0x140 and
    /// Align(0x200, 0x200) = 0x200.
    /// </summary>
    private static int Align(int value, int alignment) => (value + alignment - 1) & ~(alignment - 1);
    private static void WriteUInt16(byte[] buffer, int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)value);
    private static void WriteInt32(byte[] buffer, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset), value);
    private static void WriteUInt64(byte[] buffer, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), value);

    /// <summary>Writes an AMD64 PE32+ image containing the whole native program and launcher.</summary>
    public PeWholeProgramImage WriteWholeProgram(
        PeFunctionBody entry,
        IReadOnlyList<PeFunctionBody> functions,
        IReadOnlyList<PeFunctionBody> readOnlyData,
        IReadOnlyList<PeNativeImport> imports,
        IReadOnlyList<PeUnwindRange> unwind)
    {
        var allImports = new[] { new PeNativeImport("KERNEL32.dll", "ExitProcess", "__launcher_exit") }.Concat(imports).ToArray();
        var stubs = imports.Select(i => new PeFunctionBody(i.Symbol, new byte[]{0xFF,0x25,0,0,0,0})).ToArray();
        var all = new[]{entry}.Concat(functions).Concat(stubs).ToArray();
        var symbols = new Dictionary<string,int>(StringComparer.Ordinal);
        // Code starts at .text offset 0x20, after the 17-byte launcher. symbols records RVAs here,
        // not section offsets.
        int cursor = 0x20;
        foreach (var function in all)
        {
            cursor = Align(cursor, 0x10);
            RegisterPackageBody(function, _sectionAlign + cursor, symbols);
            cursor = checked(cursor + function.Bytes.Length);
        }
        // .text is sized to the exact end of the last body; padding to the file alignment happens
        // only in the file layout.
        var text = new byte[cursor];
        // Each later section starts at the next 0x1000 boundary after the previous section's data.
        int roRva = Align(_sectionAlign + text.Length, _sectionAlign);
        cursor = 0;
        // Read-only blobs share the symbol table, so code can refer to data and data can refer to
        // code.
        foreach (var blob in readOnlyData) { cursor = Align(cursor,16); RegisterPackageBody(blob, roRva + cursor, symbols); cursor = checked(cursor + blob.Bytes.Length); }
        var ro = new byte[cursor]; int dataRva = Align(roRva + ro.Length, _sectionAlign);
        // Slots here are offsets within the import bytes, which form .data, so dataRva is added
        // wherever they are used.
        var layout = PeImportLayout.Build(allImports, 0, dataRva);
        var launcher = new byte[] { 0x48, 0x83, 0xEC, 0x28, 0xE8,0,0,0,0, 0x89, 0xC1, 0xFF, 0x15,0,0,0,0 };
        // Same 17-byte launcher as BuildProgramLauncher, patched with RVAs: the call ends at
        // 0x1009 and the indirect call at 0x1011.
        WriteInt32(launcher, 5, symbols[entry.Name] - (_sectionAlign + 5 + 4));
        WriteInt32(launcher, 13, dataRva + layout.Slots["__launcher_exit"] - (_sectionAlign + 13 + 4));
        launcher.CopyTo(text, 0);
        // Bodies are copied before PatchPackage, so the patch overwrites the placeholder
        // displacements.
        foreach (var function in all) { function.Bytes.CopyTo(text, symbols[function.Name] - _sectionAlign); PatchPackage(function, text, _sectionAlign, symbols); }
        foreach (var blob in readOnlyData) { blob.Bytes.CopyTo(ro, symbols[blob.Name] - roRva); PatchPackage(blob, ro, roRva, symbols); }
        // Stub rel32 is the RVA of the .data IAT slot minus the RVA just past the 6-byte jmp.
        foreach (var import in imports) WriteInt32(text, symbols[import.Symbol] - _sectionAlign + 2, dataRva + layout.Slots[import.Symbol] - (symbols[import.Symbol] + 6));
        int pdataRva = Align(dataRva + layout.Bytes.Length, _sectionAlign);
        // The launcher's unwind info is version 1 with a 4-byte prolog and one code. At offset 4,
        // op 0x42 is a small allocation of 4*8+8 = 40 bytes, matching sub rsp,0x28; the zero bytes
        // pad it to 4 bytes. Function-relative ranges become RVAs and are sorted.
        var runtime = new[]{
            new PeUnwindRange("__launcher", 0, launcher.Length, new byte[]{1,4,1,0,4,0x42,0,0})}.Concat(unwind)
            .Select(u => new { Rva = u.Function=="__launcher" ? _sectionAlign : symbols[u.Function] + u.Start, EndRva = u.Function=="__launcher" ? _sectionAlign+u.End : symbols[u.Function] + u.End, u.Info })
            .OrderBy(u=>u.Rva).ToArray();
        var pdata = new byte[runtime.Length * 12];
        int xdataRva = Align(pdataRva + pdata.Length, _sectionAlign);
        using var xdata = new MemoryStream();
        int previousEnd = _sectionAlign;
        for (int i = 0; i < runtime.Length; i++)
        {
            // Sorted ranges must not overlap or be empty and must end inside .text. Each info's
            // length must be a multiple of 4, and its first byte exactly 1, meaning version 1 with
            // no flag bits.
            var r = runtime[i]; if (r.Rva < previousEnd || r.EndRva <= r.Rva || r.EndRva > _sectionAlign + text.Length || r.Info.Length < 4 || (r.Info.Length & 3)!=0 || r.Info[0] != 1) throw new InvalidDataException("Invalid or overlapping AMD64 unwind range.");
            previousEnd = r.EndRva;
            // Each 12-byte .pdata entry holds the begin RVA, the end RVA and the RVA of its info,
            // which is appended to .xdata in the same order.
            WriteInt32(pdata, i*12, r.Rva); WriteInt32(pdata, i*12+4, r.EndRva); WriteInt32(pdata, i*12+8, xdataRva + (int)xdata.Length);
            xdata.Write(r.Info);
        }
        var xdataBytes = xdata.ToArray(); int relocRva = Align(xdataRva + xdataBytes.Length, _sectionAlign);
        // One block for page 0x1000 with size 12. Its two trailing zero entries are padding-type
        // entries, so the directory exists but relocates nothing.
        var reloc = new byte[12]; WriteInt32(reloc,0,_sectionAlign); WriteInt32(reloc,4,12);
        // Code is read/execute; .rdata, .pdata and .xdata are read-only initialized data; .data,
        // holding the import tables, is read/write; .reloc is also discardable.
        var sections = new[]{
            (".text",_sectionAlign,text,unchecked((uint)0x60000020)),
            (".rdata",roRva,ro,unchecked((uint)0x40000040)),
            (".data",dataRva,layout.Bytes,unchecked((uint)0xC0000040)),
            (".pdata",pdataRva,pdata,unchecked((uint)0x40000040)),
            (".xdata",xdataRva,xdataBytes,unchecked((uint)0x40000040)),
            (".reloc",relocRva,reloc,unchecked((uint)0x42000040))
        };
        // Headers take 0x400 file bytes. Each section's raw data follows at the next 0x200
        // boundary, and evidence records its RVA, sizes, file offset and flags.
        int raw=0x400; var evidence=new List<PeSectionEvidence>();
        foreach (var section in sections){ evidence.Add(new PeSectionEvidence(section.Item1,section.Item2,section.Item3.Length,raw,Align(section.Item3.Length,_fileAlign),section.Item4)); raw+=Align(section.Item3.Length,_fileAlign);}
        var image=new byte[raw];
        // DOS/NT/COFF/optional headers.
        image[0]=0x4D;image[1]=0x5A;WriteInt32(image,0x3C,0x80);"PE\0\0"u8.CopyTo(image.AsSpan(0x80));
        // COFF header with AMD64 machine, six sections and the same 0x22 characteristics.
        int file=0x84,opt=file+20; WriteUInt16(image,file,0x8664);WriteUInt16(image,file+2,sections.Length);WriteUInt16(image,file+16,_optionalHeaderSize);WriteUInt16(image,file+18,0x22);
        // SizeOfCode is the .text raw size; SizeOfInitializedData sums the other five raw sizes.
        WriteUInt16(image,opt,0x20B);WriteInt32(image,opt+4,evidence[0].RawSize);WriteInt32(image,opt+8,evidence.Skip(1).Sum(s=>s.RawSize));
        // The image base is fixed here, and the entry point 0x1000 is the launcher.
        WriteInt32(image,opt+16,_sectionAlign);WriteInt32(image,opt+20,_sectionAlign);WriteUInt64(image,opt+24,0x1_4000_0000);WriteInt32(image,opt+32,_sectionAlign);WriteInt32(image,opt+36,_fileAlign);
        WriteUInt16(image,opt+40,6);WriteUInt16(image,opt+48,6);WriteInt32(image,opt+56,Align(relocRva+reloc.Length,_sectionAlign));WriteInt32(image,opt+60,0x400);
        // Always the GUI subsystem, with a 4 MiB stack reserve and 16 KiB committed.
        WriteUInt16(image,opt+68,(int)PeSubsystem.WindowsGui);WriteUInt16(image,opt+70,0x8160);WriteUInt64(image,opt+72,0x400000);WriteUInt64(image,opt+80,0x4000);WriteUInt64(image,opt+88,0x100000);WriteUInt64(image,opt+96,0x1000);WriteInt32(image,opt+108,16);
        // Writes the RVA and size of data directory i, each directory being 8 bytes.
        void Dir(int i,int rva,int size){WriteInt32(image,opt+112+i*8,rva);WriteInt32(image,opt+116+i*8,size);}
        // The import descriptors start at the first byte of .data.
        Dir(1,dataRva,(allImports.Select(i=>i.Module).Distinct(StringComparer.OrdinalIgnoreCase).Count()+1)*20);
        // Directory 3 is the exception table (.pdata), 5 is base relocations and 12 is the IAT.
        Dir(3,pdataRva,pdata.Length);Dir(5,relocRva,reloc.Length);Dir(12,dataRva+layout.IatOffset,layout.IatSize);
        // Section headers are 40 bytes each, right after the optional header. The index is found
        // by name, and since the names are distinct it equals the position in sections.
        int s1=opt+_optionalHeaderSize; foreach(var s in evidence){System.Text.Encoding.ASCII.GetBytes(s.Name).CopyTo(image,s1+sections.ToList().FindIndex(x=>x.Item1==s.Name)*40);
            WriteInt32(image,s1+sections.ToList().FindIndex(x=>x.Item1==s.Name)*40+8,s.VirtualSize);WriteInt32(image,s1+sections.ToList().FindIndex(x=>x.Item1==s.Name)*40+12,s.Rva);
            WriteInt32(image,s1+sections.ToList().FindIndex(x=>x.Item1==s.Name)*40+16,s.RawSize);WriteInt32(image,s1+sections.ToList().FindIndex(x=>x.Item1==s.Name)*40+20,s.FileOffset);WriteInt32(image,s1+sections.ToList().FindIndex(x=>x.Item1==s.Name)*40+36,(int)s.Characteristics);
            sections.First(x=>x.Item1==s.Name).Item3.CopyTo(image,s.FileOffset);}
        return new(image, symbols, evidence);
    }
    /// <summary>
    /// Records a body's RVA and its exports. Empty bodies, duplicate names and out-of-range exports
    /// throw, so each symbol maps to exactly one RVA.
    /// </summary>
    private static void RegisterPackageBody(PeFunctionBody body, int rva, IDictionary<string,int> symbols)
    {
        if (body.Bytes.Length == 0 || !symbols.TryAdd(body.Name, rva)) throw new InvalidDataException($"Empty or duplicate package symbol: {body.Name}");
        foreach (var export in body.Exports ?? new Dictionary<string,int>())
            if (export.Value < 0 || export.Value >= body.Bytes.Length || !symbols.TryAdd(export.Key, rva + export.Value))
                throw new InvalidDataException($"Invalid package export: {export.Key}");
    }
    /// <summary>
    /// dest is a section buffer that starts at baseRva, so a field lands at the body's RVA minus
    /// baseRva plus d. The lea check here tests the opcode and ModRM, not the prefix byte.
    /// </summary>
    private static void PatchPackage(PeFunctionBody body, byte[] dest, int baseRva, IReadOnlyDictionary<string,int> symbols)
    {
        foreach (var fix in body.RelativeCallFixups ?? Array.Empty<PeRelativeCallFixup>())
        {
            int d=fix.DisplacementOffset; if(d<0||d>body.Bytes.Length-4 || !symbols.TryGetValue(fix.TargetFunction,out int target)) throw new InvalidDataException($"Invalid/unresolved package reference: {fix.TargetFunction}");
            bool valid = fix.Kind switch {
                PeRelativeReferenceKind.Branch => d>0 && body.Bytes[d-1] is 0xE8 or 0xE9,
                PeRelativeReferenceKind.RipRelativeAddress => d>=3 && body.Bytes[d-2]==0x8D && (body.Bytes[d-1]&0xC7)==0x05,
                PeRelativeReferenceKind.DataRelative32 => true,
                _ => false
            };
            if(!valid) throw new InvalidDataException("Invalid package rel32 instruction.");
            // Example: a body at RVA 0x1020, d = 5, target 0x1100 gives 0x1100 - 0x1029 = 0xD7.
            WriteInt32(dest,symbols[body.Name]-baseRva+d,checked(target-(symbols[body.Name]+d+4)));
        }
    }
}
