using Iced.Intel;
using Translator.Binary;
using Translator.IR;
using Translator.Linker;
using Win16_Runtime;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace ChipShift64.Tests;

public sealed class NeWholeProgramControlTests
{
    // Data segment words the program writes.
    private const ushort GlobalHandle = 0x10, GlobalSelector = 0x12, LocalHandle = 0x14, FileHandle = 0x16, BytesRead = 0x18,
        FarResult = 0x1A, TableSum = 0x1C, WinFlags = 0x1E, FileName = 0x40, OfStruct = 0x80, Buffer = 0x120;

    /// <summary>Assembles at offset 0 and returns the bytes with the offset of each label.</summary>
    private static (byte[] Bytes, Func<Label, ushort> At) Assemble(Action<Assembler> emit)
    {
        var assembler = new Assembler(16);
        emit(assembler);
        var stream = new MemoryStream();
        var result = assembler.Assemble(new StreamCodeWriter(stream), 0, BlockEncoderOptions.ReturnNewInstructionOffsets);
        return (stream.ToArray(), label => (ushort)result.GetLabelRIP(label));
    }

    private sealed record Program(byte[] Image, ushort Run, ushort CallSite, ushort Return, ushort Table, ushort Dynamic, ushort Bad);

    /// <summary>
    /// Segment 1: startup (InitTask, then an import no service implements) and RUN, a far procedure
    /// that allocates global and local memory, reads a file, calls a far procedure in segment 3,
    /// loops over a jump table and stores a constant import. Segment 2 is the automatic data segment.
    /// </summary>
    private static Program Build()
    {
        var table = 0x7F00;
        (byte[] Bytes, Func<Label, ushort> At) code = default;
        Label[] calls = [];
        Label run = default, afterFar = default, dynamic = default, constant = default, jump = default, bad = default;
        Label[] caseLabels = [];
        for (var pass = 0; pass < 2; pass++)
        {
            code = Assemble(a =>
            {
                bad = a.CreateLabel();
                Label Here() { var l = a.CreateLabel(); a.Label(ref l); return l; }
                calls = new Label[10];
                void Far(int index) { calls[index] = Here(); a.db(0x9A, 0, 0, 0, 0); }
                Far(0); Far(1); // InitTask, then USER.#1
                // Not executed: a register call resolved at run time, and a call into undecodable bytes.
                dynamic = Here(); a.call(ax);
                a.call(bad);
                a.retf();
                run = Here();
                a.push(0x40); a.push(0); a.push(0x100); Far(2); // GlobalAlloc(GMEM_FIXED | GMEM_ZEROINIT, 0x100)
                a.mov(__word_ptr[GlobalHandle], ax); a.push(ax); Far(3); // GlobalLock
                a.mov(es, dx); a.mov(bx, ax); a.mov(__word_ptr.es[bx], 0x1234); a.mov(__word_ptr[GlobalSelector], dx);
                a.mov(di, 2); a.mov(cx, 2); a.mov(ax, 0x4321); a.rep.stosw(); // fills words 1 and 2 of the block
                a.push(0); a.push(0x20); Far(4); // LocalAlloc(LMEM_FIXED, 0x20)
                a.mov(__word_ptr[LocalHandle], ax); a.mov(bx, ax); a.mov(__word_ptr[bx], 0x5678);
                a.push(ds); a.push(FileName); a.push(ds); a.push(OfStruct); a.push(0); Far(5); // OpenFile(name, &of, OF_READ)
                a.mov(__word_ptr[FileHandle], ax);
                a.push(ax); a.push(ds); a.push(Buffer); a.push(4); Far(6); // _lread(handle, buffer, 4)
                a.mov(__word_ptr[BytesRead], ax);
                a.push(__word_ptr[FileHandle]); Far(7); // _lclose
                a.push(7); Far(8); // segment 3: AX = argument * 3
                afterFar = Here();
                a.mov(__word_ptr[FarResult], ax);
                a.xor(cx, cx);
                var loop = Here(); var next = a.CreateLabel();
                a.mov(ax, cx); a.cmp(ax, 2); a.ja(next); a.shl(ax, 1); a.xchg(ax, bx);
                jump = Here(); a.jmp(__word_ptr.cs[bx + table]);
                caseLabels = new Label[3];
                for (var i = 0; i < 3; i++) { caseLabels[i] = Here(); a.add(__word_ptr[TableSum], 1 << i); a.jmp(next); }
                a.Label(ref next); a.inc(cx); a.cmp(cx, 3); a.jb(loop);
                constant = Here(); a.mov(ax, 0x7777); a.mov(__word_ptr[WinFlags], ax); // __WINFLAGS
                a.retf();
                a.Label(ref bad); a.db(0xFE, 0xF8); // FE /7 is no x86 instruction
            });
            table = code.Bytes.Length;
        }
        var bytes = code.Bytes.Concat(caseLabels.SelectMany(l => BitConverter.GetBytes(code.At(l)))).ToArray();
        var segment3 = Assemble(a => { a.push(bp); a.mov(bp, sp); a.mov(ax, __word_ptr[bp + 6]); a.add(ax, ax); a.add(ax, __word_ptr[bp + 6]); a.pop(bp); a.retf(2); }).Bytes;
        var data = new byte[0x180];
        "DATA.TXT\0"u8.ToArray().CopyTo(data, FileName);
        var ne = new NeImageBuilder { AutoDataSegment = 2, StartSegment = 1, StartOffset = 0 };
        ne.Code(bytes); ne.Data(data); ne.Code(segment3);
        var at = code.At;
        ne.ImportOrdinal(1, [(ushort)(at(calls[0]) + 1)], "KERNEL", 91).ImportOrdinal(1, [(ushort)(at(calls[1]) + 1)], "USER", 1)
            .ImportOrdinal(1, [(ushort)(at(calls[2]) + 1)], "KERNEL", 15).ImportOrdinal(1, [(ushort)(at(calls[3]) + 1)], "KERNEL", 18)
            .ImportOrdinal(1, [(ushort)(at(calls[4]) + 1)], "KERNEL", 5).ImportOrdinal(1, [(ushort)(at(calls[5]) + 1)], "KERNEL", 74)
            .ImportOrdinal(1, [(ushort)(at(calls[6]) + 1)], "KERNEL", 82).ImportOrdinal(1, [(ushort)(at(calls[7]) + 1)], "KERNEL", 81)
            .Internal(1, [(ushort)(at(calls[8]) + 1)], 3, 0)
            .ImportOrdinal(1, [(ushort)(at(constant) + 1)], "KERNEL", 178, type: 5);
        ne.Export(1, at(run), "RUN");
        return new Program(ne.Build(), at(run), at(calls[8]), at(afterFar), at(jump), at(dynamic), at(bad));
    }

    [Fact]
    public void CompileReportsEntriesImportsTablesDynamicSitesAndRejections()
    {
        var program = Build();
        var artifact = NeWholeProgramControlCompiler.Compile(program.Image);
        var report = artifact.Report;
        NeBinaryAddress Code(ushort offset) => new(1, offset);
        Assert.Equal(new Dictionary<int, ushort> { [1] = 0x1000, [2] = 0x1008, [3] = 0x1010 }, artifact.Selectors);
        // Each call target and return address is an entry whose native offset holds the prologue.
        foreach (var address in new[] { Code(0), Code(program.Run), new NeBinaryAddress(3, 0), Code(program.Return) })
        {
            var entry = Assert.Single(report.Entries, e => e.Original == address);
            Assert.Equal(new Win16CodeAddress(artifact.Selectors[address.SegmentIndex], address.Offset), entry.RuntimeAddress);
            Assert.Equal(entry.NativeOffset, artifact.NativeEntries[entry.NativeSymbol]);
        }
        Assert.Equal(report.Entries.Count, report.Entries.Select(e => e.RuntimeAddress).Distinct().Count());
        Assert.All(report.Entries, e => Assert.Equal(Translator.CodeGen.Win16BodyCodeGenerator.EntryPrologue,
            artifact.Code.Bytes.Skip(e.NativeOffset).Take(Translator.CodeGen.Win16BodyCodeGenerator.EntryPrologue.Length)));
        var constant = Assert.Single(report.Imports, i => i.Import.Identity == "KERNEL.#178");
        Assert.Equal(("Constant", (ushort?)1043), (constant.Kind, constant.ConstantValue));
        var procedures = report.Imports.Where(i => i.Kind != "Constant").ToArray();
        Assert.Equal(8, procedures.Length);
        Assert.Equal(procedures.Length, procedures.Select(i => i.RuntimeAddress).Distinct().Count());
        Assert.DoesNotContain(procedures, i => artifact.Selectors.Values.Contains(i.RuntimeAddress.Segment) || i.RuntimeAddress.Segment is 0xF000 or 0xF100 or 0xF200 or 0xFFF8);
        Assert.Equal(["KERNEL.#15"], Assert.Single(report.Sites, s => s.ImportTargets.Contains("KERNEL.#15")).ImportTargets);
        // The jump table is a verified target set, with a dispatch table naming each native entry.
        var table = Assert.Single(report.Sites, s => s.Site == Code(program.Table));
        Assert.True(table.VerifiedTargetSet && table.Resolved);
        Assert.Equal(3, table.OriginalTargets.Count);
        var dispatch = Assert.Single(report.NativeDispatchTables);
        Assert.All(dispatch.Slots, s => Assert.Equal(artifact.NativeEntries[report.Entries.Single(e => e.Original == s.Target).NativeSymbol], s.NativeOffset));
        var dynamic = Assert.Single(report.Sites, s => s.Site == Code(program.Dynamic));
        Assert.True(dynamic.DynamicResolver && !dynamic.Resolved);
        // Undecodable bytes at a call target become a fault body, not an exception.
        var rejected = Assert.Single(report.RejectedContinuations);
        Assert.Equal(Code(program.Bad), rejected.Address);
        Assert.StartsWith("FEF8", rejected.BytesHex);
        Assert.Contains(report.Entries, e => e.Original == rejected.Address);
        Assert.True(report.Summary.AllStaticTargetsResolved);
        Assert.Equal(1, report.Summary.DynamicAddressResolutionSites);
        Assert.Equal(report.Entries.Count, report.Summary.NativeEntries);
        Assert.Equal(artifact.Code.Bytes.Length, report.Summary.NativeCodeBytes);
        Assert.All(artifact.Code.Relocations!, r => Assert.StartsWith("__win16_", r.Symbol));
    }

    [X64Fact]
    public void ProgramRunsThroughKernelServicesFarCallsAndJumpTable()
    {
        var program = Build();
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        try
        {
            File.WriteAllText(Path.Combine(directory.FullName, "DATA.TXT"), "ABCDEF");
            using var control = new NeWholeProgramControlProgram(program.Image, initializeKernelServices: true, workingDirectory: directory.FullName);
            var state = control.InitialState;
            control.Invoke(ref state, new NeBinaryAddress(1, program.Run));
            var memory = control.Memory;
            var ds = control.InitialState.DS;
            ushort Word(ushort offset) => memory.ReadWord(ds, offset);
            Assert.Equal(new byte[] { 0x34, 0x12, 0x21, 0x43, 0x21, 0x43, 0 }, memory.ReadBytes(Word(GlobalSelector), 0, 7));
            Assert.Equal(0x5678, memory.ReadWord(ds, Word(LocalHandle)));
            Assert.Equal("ABCD", System.Text.Encoding.ASCII.GetString(memory.ReadBytes(ds, Buffer, 4)));
            Assert.Equal(4, Word(BytesRead));
            Assert.Equal(21, Word(FarResult));
            Assert.Equal(7, Word(TableSum));
            Assert.Equal(1043, Word(WinFlags));
            Assert.Equal((1043, control.InitialState.SP), (state.AX, state.SP));
            Assert.Equal(["KERNEL.#15", "KERNEL.#18", "KERNEL.#5", "KERNEL.#74", "KERNEL.#82", "KERNEL.#81"], control.ServiceCalls);
        }
        finally { directory.Delete(true); }
    }

    [X64Fact]
    public void StartupTraceStopsAtTheFirstImportWithoutAService()
    {
        var trace = NeStartupTraceBuilder.Run(Build().Image);
        Assert.Equal("USER.#1", trace.NextUnsupportedImport);
        Assert.True(trace.LifecycleInitialized);
        Assert.Equal(["KERNEL.#91"], trace.LifecycleCalls);
        Assert.Equal(new NeBinaryAddress(1, 0), trace.Startup);
        Assert.False(trace.OriginalStartupComplete);
    }

    [X64Fact]
    public void NativeProgramInvokesOneCompiledProcedure()
    {
        var ne = new NeImageBuilder { AutoDataSegment = 2 };
        // DIFF at 0; CALLER calls DIFF(3, 10) and TAIL jumps to DIFF through a far pointer cell in
        // their own code segment.
        Label caller = default, tail = default, cell = default;
        (byte[] Bytes, Func<Label, ushort> At) code = default;
        for (ushort pass = 0, at = 0; pass < 2; pass++, at = code.At(cell))
            code = Assemble(a =>
            {
                a.push(bp); a.mov(bp, sp); a.mov(ax, __word_ptr[bp + 6]); a.sub(ax, __word_ptr[bp + 8]); a.pop(bp); a.retf(4);
                caller = a.CreateLabel(); a.Label(ref caller); a.push(3); a.push(10); a.call(__dword_ptr.cs[at]); a.retf();
                tail = a.CreateLabel(); a.Label(ref tail); a.jmp(__dword_ptr.cs[at]);
                cell = a.CreateLabel(); a.Label(ref cell); a.db(0, 0, 0, 0);
            });
        ne.Code(code.Bytes);
        ne.Data(new byte[16]);
        ne.Export(1, 0, "DIFF");
        ne.Export(1, code.At(caller), "CALLER");
        ne.Export(1, code.At(tail), "TAIL");
        ne.Internal(1, [code.At(cell)], 1, 0);
        var image = ne.Build();
        using var program = NeNativeProgram.Create(image, "DIFF");
        var state = program.CreateState();
        var stack = state.SP;
        program.Invoke(ref state, [10, 3]);
        Assert.Equal((7, stack), (state.AX, state.SP));
        using var through = NeNativeProgram.Create(image, "CALLER");
        state = through.CreateState();
        through.Invoke(ref state, []);
        Assert.Equal((7, stack), (state.AX, state.SP));
        using var jump = NeNativeProgram.Create(image, "TAIL");
        state = jump.CreateState();
        jump.Invoke(ref state, [10, 3]);
        Assert.Equal((7, stack), (state.AX, state.SP));
    }
}
