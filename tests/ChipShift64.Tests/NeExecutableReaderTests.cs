/*
 * Builds one NE image with NeImageBuilder, containing a code segment with far call and segment
 * relocations, a data segment, fixed and movable exports, ordinal and name imports, and string,
 * menu, dialog and bitmap resources. It then checks that NeExecutableReader gives back each table
 * as built. The theory corrupts one field of that image per case and expects the reader to refuse
 * it with InvalidDataException. The resource payloads are kept as fields so the extracted bytes
 * can be compared to them.
 */
using System.Buffers.Binary;
using Iced.Intel;
using Translator.Binary;
using Xunit;
using static Iced.Intel.AssemblerRegisters;

namespace ChipShift64.Tests;

public sealed class NeExecutableReaderTests
{
    private static readonly byte[] Strings = NeImageBuilder.StringTable("Hello", "World");
    private static readonly byte[] Menu = NeImageBuilder.Menu(new NeImageBuilder.MenuItem("&Game", Items: [new("&New", 100), new("E&xit", 101)]));
    private static readonly byte[] Dialog = NeImageBuilder.Dialog("About", 10, 10, 120, 60, 0x80C800C0, new NeImageBuilder.DialogItem(1, 0x80, "OK", 40, 40, 40, 14));
    private static readonly byte[] Picture = NeImageBuilder.Bitmap(2, 2, 4, [0x000000, 0xFF0000], [1, 0, 0, 1]);

    // Code: far calls at 0, 5, 10 and 15 (pointer sites 1, 6, 11, 16), retf at 20, mov ax at 21
    // (site 22), retf at 24.
    private static byte[] Image()
    {
        var b = new NeImageBuilder { StartSegment = 1, AutoDataSegment = 2 };
        var code = b.Code(NeImageBuilder.Assemble(a =>
        {
            for (var i = 0; i < 4; i++) a.call(0, 0);
            // One-byte retf at 20, three-byte mov at 21 and retf at 24, so the code is 25 bytes
            // long.
            a.retf(); a.mov(ax, 0); a.retf();
        }));
        // Six bytes stored in the file but 0x100 reserved in memory, as the data segment assertion
        // checks.
        var data = b.Data("hello\0"u8.ToArray(), 0x100);
        b.Export(code, 0, residentName: "ENTRY");
        // The movable export becomes ordinal 2, after ENTRY's ordinal 1.
        var helper = b.Export(code, 20, nonResidentName: "HELPER", movable: true);
        // Both sites of KERNEL ordinal 91 end up in one relocation record, reported as offsets
        // "1,16".
        b.ImportOrdinal(code, [1, 16], "KERNEL", 91)
            .ImportName(code, [6], "USER", "MESSAGEBOX")
            .InternalEntry(code, [11], (ushort)helper)
            .Internal(code, [22], data, 0, type: 2)
            .Resource(NeImageBuilder.RtString, 1, Strings).Resource(NeImageBuilder.RtMenu, "MAINMENU", Menu)
            .Resource(NeImageBuilder.RtDialog, 100, Dialog).Resource(NeImageBuilder.RtBitmap, 200, Picture);
        return b.Build();
    }

    [Fact]
    public void ReadsWellFormedImage()
    {
        var image = Image();
        var exe = new NeExecutableReader().Read(image);

        Assert.Equal((2, 1, 0, 2, 2, 2), (exe.NeHeader.SegmentCount, exe.NeHeader.InitialCs, exe.NeHeader.InitialIp,
            exe.NeHeader.AutoDataSegment, exe.NeHeader.ModuleReferenceCount, exe.NeHeader.TargetOs));
        Assert.Equal((ushort)1, new NeExecutableReader().ReadHeader(image).InitialCs);
        var (code, data) = (exe.Segments[0], exe.Segments[1]);
        // Code file and memory lengths are both the 25 assembled bytes.
        Assert.Equal((false, true, 25, 25), (code.IsData, code.HasRelocations, code.FileLength, code.MemoryLength));
        Assert.Equal((true, false, 6, 0x100), (data.IsData, data.HasRelocations, data.FileLength, data.MemoryLength));
        Assert.Equal("hello\0"u8.ToArray(), image.AsSpan(data.FileOffset, 6).ToArray());

        Assert.Equal([(1, "Fixed", 1, (ushort)0, (ushort?)null), (2, "Movable", 1, 20, 0x3FCD)],
            exe.EntryPoints.Select(e => (e.Ordinal, e.Kind, e.SegmentIndex, e.Offset, e.MovableSignature)));
        // Ordinal 0 in each name table carries the module name or description, not an entry.
        Assert.Equal([("TEST", (ushort)0), ("ENTRY", 1)], exe.ResidentNames.Select(n => (n.Name, n.Ordinal)));
        Assert.Equal([("Test image", (ushort)0), ("HELPER", 2)], exe.NonResidentNames.Select(n => (n.Name, n.Ordinal)));
        Assert.Equal(["KERNEL", "USER"], exe.ModuleReferences.Select(m => m.Name));
        // With no module references, the empty table starts where the imported names do.
        var plain = new NeImageBuilder { StartSegment = 1 };
        plain.Code([0xCB]);
        Assert.Empty(new NeExecutableReader().Read(plain.Build()).ModuleReferences);

        // Far pointer targets patch 4 bytes and the internal segment target patches 2.
        Assert.Equal([
            (NeRelocationTargetKind.ImportOrdinal, "KERNEL.#91", (int?)null, (ushort?)null, "1,16", 4),
            (NeRelocationTargetKind.ImportName, "USER.MESSAGEBOX", null, null, "6", 4),
            (NeRelocationTargetKind.InternalEntry, null, 1, 20, "11", 4),
            (NeRelocationTargetKind.InternalSegment, null, 2, 0, "22", 2)],
            exe.Relocations.Select(r => (r.TargetKind, r.Import?.Identity, r.TargetSegmentIndex, r.TargetOffset,
                string.Join(",", r.SourceOffsets), r.PatchWidth)));
        Assert.All(exe.Relocations, r => Assert.True(r.Supported));

        Assert.Equal([("StringTable", 1, null), ("Menu", null, "MAINMENU"), ("Dialog", 100, null), ("Bitmap", 200, (string?)null)],
            exe.Resources.Select(r => (NeResourceCatalog.TypeName(r.Type), r.Identity.Id, r.Identity.Name)));
        using var catalog = new NeResourceCatalog(image);
        var payloads = new[] { Strings, Menu, Dialog, Picture };
        for (var i = 0; i < payloads.Length; i++)
            Assert.Equal(payloads[i], catalog.Extract(i + 1).Bytes.Take(payloads[i].Length));
        var bitmap = NeBitmapDecoder.Decode(catalog.Extract(4).Bytes);
        // Top-left pixel is index 1 (red), the one beside it index 0 (black).
        Assert.Equal((2, 2, 4), (bitmap.Width, bitmap.Height, bitmap.BitCount));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 0, 255 }, bitmap.Rgba32.Take(8));
    }

    [Theory]
    [InlineData("truncated")]
    [InlineData("no NE signature")]
    [InlineData("OS/2 target")]
    [InlineData("segment past end")]
    [InlineData("entry in missing segment")]
    [InlineData("name of missing ordinal")]
    [InlineData("unknown module")]
    [InlineData("cyclic chain")]
    [InlineData("resource past end")]
    public void MalformedImageIsRefused(string fault)
    {
        var image = Image();
        var exe = new NeExecutableReader().Read(image);
        // Offset of the NE header, from which the faults are placed.
        var ne = (int)exe.DosHeader.NewHeaderOffset;
        void Word(int at, int value) => BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(at), (ushort)value);
        switch (fault)
        {
            // Keeps only 40 bytes past the NE header start, too few for the header.
            case "truncated": image = image.AsSpan(0, ne + 40).ToArray(); break;
            case "no NE signature": image[ne] = 0; break;
            case "OS/2 target": image[ne + 54] = 1; break;
            // The data segment's entry word becomes 0xFFFF, placing the segment past the end of
            // the file.
            case "segment past end": Word(exe.Segments[1].SourceFileOffset, 0xFFFF); break;
            // The first entry bundle's segment byte becomes 3, while the image has only two
            // segments.
            case "entry in missing segment": image[ne + exe.NeHeader.EntryTableOffset + 1] = 3; break;
            // ENTRY's length byte and five characters take six bytes, so +6 is its ordinal word,
            // set to 9, which no entry has.
            case "name of missing ordinal": Word(exe.ResidentNames[1].SourceFileOffset + 6, 9); break;
            // The word at +4 of the first relocation record is its module index, set to 9 when
            // only two modules are referenced.
            case "unknown module": Word(exe.Relocations[0].SourceFileOffset + 4, 9); break;
            // The chain for the site 1 and site 16 relocation runs from 1 to 16. Writing 1 at site
            // 16 points it back to 1, forming a loop.
            case "cyclic chain": Word(exe.Segments[0].FileOffset + 16, 1); break;
            // The first resource's offset word becomes 0xFFF0, past the end of the image.
            case "resource past end": Word(exe.Resources[0].SourceFileOffset, 0xFFF0); break;
        }
        // Each fault must surface as InvalidDataException rather than as any other exception.
        Assert.Throws<InvalidDataException>(() => new NeExecutableReader().Read(image));
    }
}
