using Iced.Intel;
using Translator.Analysis;
using Translator.Binary;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace ChipShift64.Tests;

public sealed class NeAnalysisTests
{
    /// <summary>
    /// Segment 1: the startup code with a near call, a far call into segment 2 and an import call
    /// (both through relocations), a bounded jump table and a second export whose bytes don't
    /// decode. Segment 2: a far procedure. Segment 3: the automatic data segment; segment 4 the data
    /// segment the near procedure selects.
    /// </summary>
    private static byte[] Program(out ushort farCallSite, out ushort importSite, out ushort badEntry, Func<int, byte[]>? second = null)
    {
        ushort far = 0, import = 0;
        var code = NeImageBuilder.Assemble(a =>
        {
            var near = a.CreateLabel(); var table = a.CreateLabel(); var fallback = a.CreateLabel();
            var first = a.CreateLabel(); var second = a.CreateLabel(); var bad = a.CreateLabel();
            a.call(near);
            a.db(0x9A, 0, 0, 0, 0); // call far 2:0000 (type 3 relocation)
            a.db(0x9A, 0, 0, 0, 0); // call far KERNEL.#1 (type 3 import relocation)
            a.mov(ax, 1);
            a.cmp(ax, 1);
            a.ja(fallback);
            a.shl(ax, 1);
            a.xchg(ax, bx);
            a.jmp(__word_ptr.cs[bx + 0x60]);
            a.Label(ref fallback); a.retf();
            a.Label(ref first); a.retf();
            a.Label(ref second); a.retf();
            a.Label(ref near); a.mov(ax, 0); a.mov(ds, ax); a.mov(__word_ptr[0x10], ax); a.ret();
            a.Label(ref bad); a.db(0xFF, 0xFF);
        });
        far = 3; import = 8;
        // The jump table at 0x60 holds the offsets of "first" and "second", one RETF after fallback.
        var fallbackOffset = Array.IndexOf(code, (byte)0xCB);
        var segment = new byte[0x64];
        code.CopyTo(segment, 0);
        BitConverter.GetBytes((ushort)(fallbackOffset + 1)).CopyTo(segment, 0x60);
        BitConverter.GetBytes((ushort)(fallbackOffset + 2)).CopyTo(segment, 0x62);
        var builder = new NeImageBuilder();
        int one = builder.Code(segment);
        int two = builder.Code(second?.Invoke(fallbackOffset) ?? NeImageBuilder.Assemble(a => a.retf()));
        int data = builder.Data(new byte[0x20]);
        int other = builder.Data(new byte[0x20]);
        // The near procedure loads DS from a selector relocation to segment 4 (MOV AX, seg; MOV DS, AX).
        builder.Internal(one, [(ushort)(3 + BitConverter.ToUInt16(code, 1) + 1)], other, 0, type: 2);
        builder.AutoDataSegment = (ushort)data; builder.StartSegment = (ushort)one; builder.StartOffset = 0;
        builder.Internal(one, [(ushort)(far + 1)], two, 0);
        builder.ImportOrdinal(one, [(ushort)(import + 1)], "KERNEL", 1);
        badEntry = (ushort)(code.Length - 2);
        builder.Export(one, badEntry, "BROKEN");
        farCallSite = far; importSite = import;
        return builder.Build();
    }

    [Fact]
    public void DiscoveryFollowsCallsImportsAndJumpTableAndReportsUndecodableCode()
    {
        var image = Program(out var farSite, out var importSite, out var badEntry);
        var discovery = NeWholeProgramDiscoveryBuilder.Build(image);

        Assert.Equal(new NeBinaryAddress(1, 0), discovery.Startup);
        var edges = discovery.ControlFlow;
        Assert.Contains(edges, e => e.Kind == "DirectNearCall" && e.Site == new NeBinaryAddress(1, 0) && e.TargetStatus == "DiscoveredInstructionBoundary");
        Assert.Contains(edges, e => e.Kind == "DirectFarCall" && e.Site == new NeBinaryAddress(1, farSite) && e.Target == new NeBinaryAddress(2, 0));
        Assert.Contains(edges, e => e.Kind == "DirectFarCall" && e.Site == new NeBinaryAddress(1, importSite) && e.Import is { Module: "KERNEL", Ordinal: 1 } && e.TargetStatus == "IdentifiedImport");
        var table = Assert.Single(discovery.IndirectTransfers);
        Assert.True(table.Resolved);
        Assert.Equal(2, table.Entries.Count);
        Assert.All(table.Entries, e => Assert.Contains(discovery.Instructions, i => i.Original.Address == e.Target));
        Assert.Contains(discovery.CodeRegions, r => r.SegmentIndex == 1 && r.Offset == 0x60 && r.Classification == "VerifiedEmbeddedData");
        // Segment 2's procedure is reached from startup through the far call.
        Assert.Contains(discovery.BasicBlocks, b => b.Address == new NeBinaryAddress(2, 0));
        Assert.Contains(discovery.Roots, r => r.Address == new NeBinaryAddress(1, 0) && r.StartupReachability == "ReachedByResolvedStartupControlFlow");
        Assert.Contains(discovery.Graph.Diagnostics, d => d.Code == "InvalidInstruction" && d.Address == new NeBinaryAddress(1, badEntry));
        Assert.DoesNotContain(discovery.Instructions, i => i.Original.Address == new NeBinaryAddress(1, badEntry));

        // Over the whole program's inventory, segment 2's code at the same offsets neither owns the
        // table, nor holds its targets, nor branches past the guard: a JNE to the SHL's offset, a
        // MOV spanning both targets, a RETF at 0x60.
        image = Program(out _, out _, out _, fallback =>
        {
            var bytes = Enumerable.Repeat((byte)0x90, 0x61).ToArray();
            (bytes[0], bytes[1], bytes[fallback], bytes[0x60]) = (0x75, (byte)(fallback - 8 - 2), 0xB8, 0xCB);
            return bytes;
        });
        discovery = NeWholeProgramDiscoveryBuilder.Build(image);
        var inventory = discovery.Instructions.Select(i => i.Original).ToArray();
        Assert.Contains(inventory, i => i.Address == new NeBinaryAddress(2, 0x60));
        Assert.True(NeJumpTableAnalyzer.Analyze(image, new NeExecutableReader().Read(image), inventory, table.Site).Resolved);
    }

    [Fact]
    public void MemoryAuditFindsDataWritesAndRefusesAnotherImagesDiscovery()
    {
        var image = Program(out _, out _, out _);
        var discovery = NeWholeProgramDiscoveryBuilder.Build(image);
        var audit = NeMemoryAuditBuilder.Build(image, discovery);

        // Calls push return addresses through SS; the one DS store reaches segment 4, which the near
        // procedure loaded into DS through a relocated selector.
        Assert.All(audit.Writes.Where(w => w.SegmentRegister == "SS"), w => Assert.True(w.RuntimeSelectorOrOffset));
        Assert.Contains(discovery.Graph.Dependencies, d => d.Kind == "DataReference" && d.Target == new NeBinaryAddress(4, 0x10));
        var write = Assert.Single(audit.Writes, w => w.SegmentRegister == "DS");
        Assert.Equal(new NeBinaryAddress(4, 0x10), Assert.Single(write.ProvenTargets));
        Assert.False(write.ExecutableTarget);
        Assert.Equal(0, audit.ProvenExecutableWriteAccesses);
        // The jump table dispatch reads its target from CS-relative code storage.
        var pointer = Assert.Single(audit.ProcedurePointerSources);
        Assert.Equal("CS", pointer.SegmentRegister);

        var other = (byte[])image.Clone();
        other[^1] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => NeMemoryAuditBuilder.Build(other, discovery));
    }

    [Fact]
    public void InventoryPartitionsTheFileAndCountsStartupInstructions()
    {
        var image = Program(out _, out _, out _);
        var inventory = NeExecutableInventoryBuilder.Build(image);
        Assert.Equal(image.Length, inventory.FileRanges.Sum(r => r.Length));
        Assert.Contains(inventory.FileRanges, r => r.Classification == "Segment:1");
        Assert.Equal(inventory.InstructionEvidence.Sum(i => (long)i.Size), inventory.Coverage.InstructionBytes);
        Assert.True(inventory.Coverage.InstructionBytes > 0);

        var builder = new NeImageBuilder();
        builder.Data(new byte[4]);
        var noCode = NeExecutableInventoryBuilder.Build(builder.Build());
        Assert.Equal("NoExecutableStartup", Assert.Single(noCode.Diagnostics).Code);
        Assert.Empty(noCode.InstructionEvidence);

        Assert.Throws<InvalidDataException>(() => NeExecutableInventoryBuilder.Build(image.Take(image.Length - 1).ToArray()));
    }

    [Fact]
    public void SymbolProfileNamesVerifiedBytesAndRefusesOtherBytes()
    {
        var image = Program(out var farSite, out _, out _);
        var exe = new NeExecutableReader().Read(image);
        string Hash(ReadOnlySpan<byte> b) => BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(b.ToArray())).Replace("-", "").ToLowerInvariant();
        var code = image.AsSpan(exe.Segments[0].FileOffset);
        var profile = new NeSymbolProfile(1, image.Length, Hash(image), [new NeProfileSymbol("Dispatch", new(1, farSite), 5, Hash(code.Slice(farSite, 5)))]);
        var symbols = NeSymbolProfileReader.VerifyPackagedEntries(profile, image);
        var graph = new NeProgramAnalyzer().Analyze(image, "Dispatch", symbols);
        Assert.Equal(new NeBinaryAddress(1, farSite), graph.Root);

        var wrong = profile with { Symbols = [profile.Symbols[0] with { VerifiedRangeLength = 4 }] };
        Assert.Throws<InvalidDataException>(() => NeSymbolProfileReader.VerifyPackagedEntries(wrong, image));
        Assert.Throws<InvalidDataException>(() => NeSymbolProfileReader.VerifyPackagedEntries(profile with { ExecutableSize = 1 }, image));
    }

    [Fact]
    public void ImportContractAuditClassifiesEachImportAndFindsDynamicProcedures()
    {
        // A far call to KERNEL.#5 (LocalAlloc), an offset fixup of the constant KERNEL.#178, a far
        // call to a module with no contracts; the data holds two multimedia procedure names, one
        // of them only as a prefix.
        var builder = new NeImageBuilder();
        int code = builder.Code(NeImageBuilder.Assemble(a =>
        {
            a.db(0x9A, 0, 0, 0, 0);
            a.mov(ax, 0);
            a.db(0x9A, 0, 0, 0, 0);
            a.retf();
        }));
        int data = builder.Data(System.Text.Encoding.ASCII.GetBytes("sndPlaySound\0mciSendCommandX\0"));
        builder.ImportOrdinal(code, [1], "KERNEL", 5).ImportOrdinal(code, [6], "KERNEL", 178, type: 5).ImportOrdinal(code, [9], "FOOLIB", 1);
        builder.AutoDataSegment = (ushort)data; builder.StartSegment = (ushort)code;
        var image = builder.Build();
        var utility = new NeImageBuilder();
        utility.ImportOrdinal(utility.Code(new byte[] { 0x9A, 0, 0, 0, 0, 0xCB }), [1], "USER", 1);
        var audit = NeImportContractAuditBuilder.Build(image, utility.Build());

        Assert.Equal(["FOOLIB.#1", "KERNEL.#178", "KERNEL.#5"], audit.Imports.Select(i => i.Original.Identity));
        Assert.Equal([Win16ServiceCoverage.UnknownIdentity, Win16ServiceCoverage.ConstantExport, Win16ServiceCoverage.ImplementedButNotExercised],
            audit.Imports.Select(i => i.Status));
        Assert.Equal((3, 2, 1, 1, 1, 1), (audit.TotalImports, audit.VerifiedContracts, audit.CallableImports, audit.ConstantExports, audit.UnknownIdentities, audit.ImplementedButNotExercised));
        Assert.Equal("constant", audit.Imports[1].ImplementationStatus);
        var dynamic = Assert.Single(audit.DynamicServices);
        Assert.Equal(("MMSYSTEM.sndPlaySound", (ushort)2), (dynamic.Identity, dynamic.Ordinal));
        Assert.Equal(["USER.#1"], audit.UtilityDependency!.OriginalTransitiveImports);

        Assert.Throws<InvalidDataException>(() => NeImportContractAuditBuilder.Build(image, new byte[0x40]));
    }
}
