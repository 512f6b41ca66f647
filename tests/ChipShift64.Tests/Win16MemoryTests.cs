/*
 * Covers the memory layers a Win16 task relies on. The native allocator enforces a byte limit and
 * a block-count limit, and gets both back when a segment is disposed. The local heap places blocks
 * by first fit inside one segment and moves a block only when asked. Global memory services are
 * reached through dispatcher imports with Pascal stack frames. Every failure surfaces as a zero
 * result, not an exception, except at the native allocator, which throws OutOfMemoryException.
 */
using Translator.IR;
using Win16_Runtime;
using Xunit;

namespace ChipShift64.Tests;

public sealed class Win16MemoryTests
{
    [Fact]
    public void NativeAllocatorBacksSegmentsWithinItsLimits()
    {
        // Limits of 0x180 bytes and 2 blocks.
        using var allocator = new Win16NativeMemoryAllocator(new Win16NativeMemoryLimits(0x180, 2));
        var memory = new SegmentMemory(allocator);
        // Only the first byte is given; the rest of the 0x100 bytes read as zero.
        var first = memory.CreateSegment(0x1000, 0x100, initialized: new byte[] { 7 });
        memory.Map(first);
        Assert.Equal(7, memory.ReadByte(0x1000, 0));
        Assert.Equal(0, memory.ReadByte(0x1000, 0xFF));
        // 0x100 more bytes pass the byte limit; a third block passes the count limit.
        Assert.Throws<OutOfMemoryException>(() => memory.CreateSegment(0x1008, 0x100));
        // 0x100 plus 0x80 is exactly 0x180, so this allocation fits.
        var second = memory.CreateSegment(0x1008, 0x80);
        Assert.Throws<OutOfMemoryException>(() => memory.CreateSegment(0x1010, 1));
        Assert.Equal(new Win16MemoryStatistics("Native", 0x180, 2, 2), allocator.Statistics);
        second.Dispose();
        // Disposing the second segment gave back its bytes and its count, so another 0x80 fits.
        memory.CreateSegment(0x1010, 0x80);
        allocator.Dispose();
        // Disposing the allocator itself releases every block still held.
        Assert.Equal(0, allocator.Statistics.Allocations);
    }

    [Fact]
    public void LocalHeapAllocatesFirstFitAndFailsWithZero()
    {
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(0x2000, 0x100));
        memory.WriteBytes(0x2000, 0x10, new byte[] { 1, 2, 3, 4 });
        // The heap spans 0x20 bytes from offset 0x10, ending at 0x30.
        var heap = new Win16LocalHeap(memory, 0x2000, 0x10, 0x20);
        // A request for 3 bytes is rounded to 4. Flag 0x40 clears the block, so the 1, 2, 3, 4
        // written beforehand read back as zeros.
        ushort a = heap.Allocate(3, 0x40);
        Assert.Equal(0x10, a);
        Assert.Equal(4, heap.Size(a));
        Assert.Equal(new byte[4], memory.ReadBytes(0x2000, a, 4));
        ushort b = heap.Allocate(0x1C);
        // 0x14 plus 0x1C is 0x30, so b fills the heap to its end.
        Assert.Equal(0x14, b);
        Assert.Equal(0, heap.Allocate(1));
        Assert.Equal(0, heap.Allocate(1, 0x1000));
        Assert.True(heap.Free(a));
        // A second free of the same offset reports false.
        Assert.False(heap.Free(a));
        // First fit: the freed slot at 0x10 is handed out again.
        Assert.Equal(0x10, heap.Allocate(2));
    }

    [Fact]
    public void LocalHeapReallocationMovesOnlyMoveableBlocks()
    {
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(0x2000, 0x100));
        var heap = new Win16LocalHeap(memory, 0x2000, 0x10, 0x40);
        ushort a = heap.Allocate(4), b = heap.Allocate(4);
        memory.WriteBytes(0x2000, a, new byte[] { 9, 8, 7, 6 });
        // The block after a leaves no room: a fixed request fails and keeps the block.
        Assert.Equal(0, heap.Reallocate(a, 8));
        Assert.Equal(4, heap.Size(a));
        // Flag 0x42 lets the block move. It goes past b, keeps its four bytes and has its new tail
        // zeroed.
        ushort moved = heap.Reallocate(a, 8, 0x42);
        Assert.True(moved > b);
        Assert.Equal(new byte[] { 9, 8, 7, 6, 0, 0, 0, 0 }, memory.ReadBytes(0x2000, moved, 8));
        // The old offset no longer names a block.
        Assert.Equal(0, heap.Size(a));
        // With free space after the moved block, growing to 0x10 keeps its offset.
        Assert.Equal(moved, heap.Reallocate(moved, 0x10));
        // A size of 0 frees b and returns 0, so only the moved block is left.
        Assert.Equal(0, heap.Reallocate(b, 0));
        Assert.Equal(1, heap.AllocationCount);
    }

    /// <summary>Calls a registry API through the dispatcher with Pascal-pushed words, leftmost first.</summary>
    private static MachineState Api(Win16CallDispatcher dispatcher, SegmentMemory memory, string name, params ushort[] words)
    {
        // Words are pushed from SP 0x100 in argument order. The SP check after the call shows the
        // callee popped everything, return address included.
        var state = new MachineState { SS = 0x2000, SP = 0x100, CS = 0x3000 };
        foreach (var word in words) Win16Stack.Push(ref state, memory, word);
        Assert.True(dispatcher.TryResolveApi(Win16ApiRegistry.Find("KERNEL." + name)!, out var address));
        dispatcher.Call(ref state, memory, address, CallDistance.Far);
        Assert.Equal(0x100, state.SP);
        return state;
    }

    [Fact]
    public void GlobalMemoryAllocatesLocksAndReallocatesThroughItsImports()
    {
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(0x2000, 0x100));
        var dispatcher = new Win16CallDispatcher();
        using var globals = new Win16GlobalMemoryServices(memory, dispatcher);
        // GlobalAlloc arguments: flags 0x42, then the dword size 0x20 pushed high word first as 0
        // and 0x20.
        ushort handle = Api(dispatcher, memory, "GlobalAlloc", 0x42, 0, 0x20).AX;
        Assert.NotEqual(0, handle);
        // The locked pointer comes back in DX:AX with offset 0; DX is the block's selector.
        var locked = Api(dispatcher, memory, "GlobalLock", handle);
        Assert.Equal(0, locked.AX);
        // 0x1F is the last byte of the 0x20-byte block.
        memory.WriteBytes(locked.DX, 0x1F, new byte[] { 5 });
        // A locked block keeps its selector when it grows, and keeps its bytes.
        Assert.Equal(handle, Api(dispatcher, memory, "GlobalReAlloc", handle, 0, 0x40, 0x42).AX);
        Assert.Equal(5, memory.ReadByte(locked.DX, 0x1F));
        // The grown half reads zero because of the 0x40 flag.
        Assert.Equal(0, memory.ReadByte(locked.DX, 0x3F));
        // Free refuses a block that is still locked.
        Assert.False(globals.Free(handle));
        Assert.Equal(0, Api(dispatcher, memory, "GlobalUnlock", handle).AX);
        Assert.True(globals.Free(handle));
        // A successful free unmaps the selector, and a later lock yields a null pointer.
        Assert.False(memory.TryGetSegment(locked.DX, out _));
        Assert.True(globals.Lock(handle).IsNull);
        // Freed handles are issued again, so a long run of allocations and frees never runs out.
        for (int i = 0; i < 0x4000; i++) Assert.True(globals.Free(globals.Allocate(0)));
    }

    [Fact]
    public void GlobalMemoryRefusesPastItsLimitsWithZero()
    {
        using var allocator = new Win16NativeMemoryAllocator(new Win16NativeMemoryLimits(0x1000, 2));
        var memory = new SegmentMemory(allocator);
        // The global limits here are 2 blocks and 0x200 bytes, while the native allocator below
        // allows 2 blocks in 0x1000 bytes.
        using var globals = new Win16GlobalMemoryServices(memory, new Win16CallDispatcher(), limits: new Win16GlobalMemoryLimits(2, 0x200));
        // 0x201 is one byte over the 0x200 limit, and 0x10001 is over 64 KB.
        Assert.Equal(0, globals.Allocate(0x201));
        Assert.Equal(0, globals.Allocate(0x10001));
        Assert.Equal(0, globals.Allocate(0x10, 0x0000));
        ushort first = globals.Allocate(0x100);
        // The native allocator's own limit turns into the same 0, with nothing left mapped.
        memory.Map(memory.CreateSegment(0x7000, 0x10));
        Assert.Equal(0, globals.Allocate(0x10));
        Assert.Equal(1, globals.AllocationCount);
        // The larger size is refused, and first keeps its 0x100 bytes.
        Assert.Equal(0, globals.Reallocate(first, 0x201));
        Assert.Equal(0x100, globals.AllocatedBytes);
        // A zero-byte block succeeds, and it fills the global count limit of 2 together with
        // first, so another one returns 0.
        Assert.NotEqual(0, globals.Allocate(0));
        Assert.Equal(0, globals.Allocate(0));
    }
}
