using System.Buffers.Binary;
using Iced.Intel;
using Translator.Delivery;
using Translator.Linker;
using Xunit;

namespace ChipShift64.Tests;

public sealed class PeWriterTests
{
    private const ulong ImageBase = 0x1_4000_0000UL;

    /// <summary>
    /// Laid out as the packager does: an entry that takes the address of a read-only blob and
    /// calls a worker, a worker that tail-jumps to an import stub, the blob, one import and an
    /// unwind range for the worker.
    /// </summary>
    private static PeWholeProgramImage Write() => new Pe32PlusWriter().WriteWholeProgram(
        new PeFunctionBody("entry", [0x48, 0x8D, 0x0D, 0, 0, 0, 0, 0xE8, 0, 0, 0, 0, 0xC3],
            [new(3, "blob", PeRelativeReferenceKind.RipRelativeAddress), new(8, "worker")]),
        [new PeFunctionBody("worker", [0xE9, 0, 0, 0, 0], [new(1, "box")])],
        [new PeFunctionBody("blob", [1, 2, 3, 4])],
        [new PeNativeImport("USER32.dll", "MessageBoxW", "box")],
        [new PeUnwindRange("worker", 0, 5, [1, 0, 0, 0])]);

    private static int FileOffset(PeWholeProgramImage image, int rva)
    {
        var section = image.Sections.Single(s => rva >= s.Rva && rva < s.Rva + s.VirtualSize);
        return section.FileOffset + rva - section.Rva;
    }

    private static Instruction Decode(PeWholeProgramImage image, int rva)
    {
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(image.Bytes, FileOffset(image, rva), 16));
        decoder.IP = ImageBase + (ulong)rva;
        return decoder.Decode();
    }

    [Fact]
    public void WholeProgramImageResolvesReferencesAndPassesDeliveryValidation()
    {
        var image = Write();
        TranslationService.ValidateExecutable(image.Bytes);

        var symbols = image.Symbols;
        // The launcher at the start of .text calls the entry; the entry's lea and call, the
        // worker's jump and the stub's indirect jump all land on their targets.
        Assert.Equal(ImageBase + (ulong)symbols["entry"], Decode(image, 0x1004).NearBranchTarget);
        Assert.Equal(ImageBase + (ulong)symbols["blob"], Decode(image, symbols["entry"]).IPRelativeMemoryAddress);
        Assert.Equal(ImageBase + (ulong)symbols["worker"], Decode(image, symbols["entry"] + 7).NearBranchTarget);
        Assert.Equal(ImageBase + (ulong)symbols["box"], Decode(image, symbols["worker"]).NearBranchTarget);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.Bytes.Skip(FileOffset(image, symbols["blob"])).Take(4));
        var slot = (int)(Decode(image, symbols["box"]).IPRelativeMemoryAddress - ImageBase);
        var name = BinaryPrimitives.ReadInt32LittleEndian(image.Bytes.AsSpan(FileOffset(image, slot)));
        Assert.Equal("MessageBoxW\0", System.Text.Encoding.ASCII.GetString(image.Bytes, FileOffset(image, name) + 2, 12));
    }

    [Fact]
    public void DeliveryRefusesWritableCodeSections()
    {
        // The same image with MEM_WRITE added to the .text section header (the first of six, after
        // the 240-byte optional header).
        var patched = Write().Bytes;
        const int characteristics = 0x84 + 20 + 240 + 36;
        patched[characteristics + 3] |= 0x80;
        Assert.Contains("writable", Assert.Throws<InvalidDataException>(() => TranslationService.ValidateExecutable(patched)).Message);

        // The single-section writer puts code, IAT and status words in one writable, executable
        // section and writes no exception or relocation directory.
        var program = new Pe32PlusWriter().WriteGuiProgram(new PeFunctionBody("main", [0x31, 0xC0, 0xC3]), [], []);
        Assert.Equal(0xE0000060u, BinaryPrimitives.ReadUInt32LittleEndian(program.AsSpan(characteristics)));
        Assert.Throws<InvalidDataException>(() => TranslationService.ValidateExecutable(program));
    }
}
