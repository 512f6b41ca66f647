using System.Buffers.Binary;
using System.Text;
using Translator.IR;
using Win16_Runtime;
using Xunit;

namespace ChipShift64.Tests;

public sealed class NeProgramLoaderTests
{
    // Code: far calls at 0 and 5 (pointer sites 1 and 6), mov ax at 10 (site 11), mov bx at 13 (site 14), retf at 16.
    private static byte[] Image(string secondImport = "GLOBALLOCK")
    {
        var b = new NeImageBuilder { StartSegment = 1, AutoDataSegment = 2 };
        var code = b.Code(NeImageBuilder.Assemble(a => { a.call(0, 0); a.call(0, 0); a.mov(Iced.Intel.AssemblerRegisters.ax, 0); a.mov(Iced.Intel.AssemblerRegisters.bx, 0); a.retf(); }));
        var data = b.Data(Encoding.ASCII.GetBytes("hello\0"), 0x100);
        b.ImportOrdinal(code, [1], "KERNEL", 15).ImportName(code, [6], "KERNEL", secondImport).ImportOrdinal(code, [14], "KERNEL", 178, type: 5)
            .Internal(code, [11], data, 0, type: 2)
            .Resource(NeImageBuilder.RtString, 7, NeImageBuilder.StringTable("Hi"))
            .Resource(NeImageBuilder.RtMenu, "MAIN", NeImageBuilder.Menu(new NeImageBuilder.MenuItem("&Go", 100)));
        return b.Build();
    }

    [Fact]
    public void RuntimeLoadsSegmentsIntoNativeMemoryAndBindsImports()
    {
        using var program = NeRuntimeProgram.Load(Image());
        var memory = program.Image.Memory;
        var state = program.Image.InitialState;
        Assert.Equal((0x1000, 0x1008), (state.CS, state.DS));
        Assert.Equal("hello", Win16TaskKernelServices.ReadString(memory, (uint)state.DS << 16));
        Assert.True(program.Image.Report.FullyRelocated);
        Assert.Equal(new Win16MemoryStatistics("Native", program.Image.Report.AllocatedBytes, 2, 0), program.StorageStatistics);
        byte[] code = memory.ReadBytes(0x1000, 0, 16);
        Assert.Equal(0x1008, BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(11)));
        // The constant export __WINFLAGS is bound from its export contract into the offset site.
        Assert.Equal(1043, BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(14)));
        // Both imports point at the dispatcher's GlobalAlloc and GlobalLock, which serve them.
        var alloc = new Win16CodeAddress(BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(3)), BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(1)));
        var lockAt = new Win16CodeAddress(BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(8)), BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(6)));
        Assert.True(program.Dispatcher.TryResolveApi(Win16ApiRegistry.Find("KERNEL.GlobalLock")!, out var expected));
        Assert.Equal(expected, lockAt);
        foreach (ushort word in new ushort[] { 0x42, 0, 0x10 }) Win16Stack.Push(ref state, memory, word);
        program.Dispatcher.Call(ref state, memory, alloc, CallDistance.Far);
        Assert.Equal(1, program.GlobalMemory.AllocationCount);
        Assert.Throws<InvalidOperationException>(() => memory.WriteByte(0x1000, 0, 0x90));
    }

    [Fact]
    public void LoaderRefusesTruncatedImagesAndUnboundImports()
    {
        byte[] image = Image("NOSUCHNAME");
        Assert.Throws<InvalidDataException>(() => new NeProgramLoader().Load(image.AsSpan(0, image.Length - 40)));
        var memory = new SegmentMemory();
        var import = new Win16CodeAddress(0x9000, 0x10);
        // GlobalAlloc gets a binding; the unknown name gets none, so the load is refused and maps nothing.
        Win16CodeAddress? Resolve(Translator.Binary.NeImportReference r) => r.Ordinal == 15 ? import : null;
        Assert.Throws<InvalidDataException>(() => new NeProgramLoader().Load(image, null, Resolve, memory));
        Assert.Empty(memory.Segments);
        Assert.Throws<InvalidDataException>(() => new NeProgramLoader().Load(image, null, _ => new Win16CodeAddress(0x1008, 0), memory));
        using var partial = new NeProgramLoader().Load(image, new NeLoadOptions(AllowIncompleteRelocations: true), Resolve, memory);
        Assert.False(partial.Report.FullyRelocated);
        byte[] code = memory.ReadBytes(0x1000, 0, 10);
        Assert.Equal(new byte[] { 0x10, 0, 0, 0x90 }, code.AsSpan(1, 4).ToArray());
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0, 0 }, code.AsSpan(6, 4).ToArray()); // as in the file: the chain end
    }

    [Fact]
    public void TaskResourcesFindLoadLockAndFree()
    {
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(0x2000));
        using var globals = new Win16GlobalMemoryServices(memory, new Win16CallDispatcher());
        using var resources = new Win16TaskResources(Image(), memory, globals, 0x2000);
        memory.WriteBytes(0x2000, 0x10, Encoding.ASCII.GetBytes("main\0#7\0"));
        ushort Call(string identity, params ushort[] words)
        {
            var state = new MachineState { SS = 0x2000, SP = 0x8000 };
            foreach (var word in words) Win16Stack.Push(ref state, memory, word);
            state.SP -= 4;
            resources.Invoke(identity, ref state);
            return state.AX;
        }
        // Names match regardless of case; "#7" is the numeric id 7.
        ushort menu = Call("KERNEL.#60", 0x2000, 0x2000, 0x10, 0, NeImageBuilder.RtMenu);
        ushort strings = Call("KERNEL.#60", 0, 0x2000, 0x15, 0, NeImageBuilder.RtString);
        Assert.NotEqual(0, menu);
        Assert.NotEqual(menu, strings);
        Assert.Equal(0, Call("KERNEL.#60", 0x2000, 0, 8, 0, NeImageBuilder.RtString));
        Assert.Equal(0, Call("KERNEL.#60", 0x3000, 0x2000, 0x10, 0, NeImageBuilder.RtMenu));
        ushort handle = Call("KERNEL.#61", 0, strings);
        Assert.Equal(handle, Call("KERNEL.#61", 0, strings));
        var locked = new MachineState { SS = 0x2000, SP = 0x8000 };
        Win16Stack.Push(ref locked, memory, handle); locked.SP -= 4;
        resources.Invoke("KERNEL.#62", ref locked);
        Assert.Equal(new byte[] { 2, (byte)'H', (byte)'i', 0 }, memory.ReadBytes(locked.DX, locked.AX, 4));
        Assert.Equal(0, Call("KERNEL.#63", handle));
        Assert.Equal(1, globals.AllocationCount);
        Assert.Equal(0, Call("KERNEL.#63", handle));
        Assert.Equal(0, globals.AllocationCount);
    }
}
