using System.Collections.Generic;

namespace Win16_Runtime;

/// <summary>
/// One allocation handle and the backing selector.
/// </summary>
/// <param name="Handle">Global memory handle.</param>
/// <param name="Selector">Win16 selector backing the allocation.</param>
/// <param name="Size">Allocation size in bytes.</param>
/// <param name="LockCount">Current lock count.</param>
public sealed record Win16GlobalAllocation(ushort Handle, ushort Selector, int Size, ushort LockCount);

/// <summary>
/// Synchronous GlobalAlloc/GlobalReAlloc/GlobalLock/GlobalUnlock registry. It
/// owns memory-backed allocations and releases any allocation left from a
/// finite terminal invocation, including lock count referenced selector aliases.
/// </summary>
public sealed class Win16GlobalMemoryServices : IDisposable
{
    private readonly SegmentMemory _memory;
    private readonly Win16GlobalMemoryLimits _limits;
    private readonly Dictionary<ushort, Win16GlobalAllocation> _allocations = [];
    private readonly Dictionary<ushort, Win16Segment> _ownedSegments = [];
    private int _nextHandle = 1;
    private readonly Stack<ushort> _freedHandles = [];
    private readonly HashSet<ushort> _fixedHandles = [];
    private bool _disposed;
    private readonly bool _wholeProgram;

    /// <summary>
    /// Creates the handler and validates the bounded 1..16383 allocation limit.
    /// </summary>
    public Win16GlobalMemoryServices(
        SegmentMemory memory, Win16CallDispatcher dispatcher,
        ushort serviceSegment = 0xF000,
        Win16GlobalMemoryLimits? limits = null,
        bool wholeProgram = false)
    {
        _wholeProgram = wholeProgram;
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        ArgumentNullException.ThrowIfNull(dispatcher);
        // Defaults allow 4096 handles and 67108864 bytes, which is 64 MiB.
        _limits = limits ?? new Win16GlobalMemoryLimits();
        // The 0x3FFF ceiling matches the handle-counter limit checked in Allocate, so the count
        // limit can never exceed the handles the counter can issue.
        if (_limits.MaxAllocations is < 1 or > 0x3FFF || _limits.MaxBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limits));
        }

        _memory.ReserveSelector(serviceSegment);
        foreach (Win16ApiMetadata metadata in Win16ApiRegistry.All
            .Where(a => a.Module == "KERNEL" && a.Name is "GlobalAlloc"
                     or "GlobalReAlloc" or "GlobalLock" or "GlobalUnlock"))
        {
            dispatcher.RegisterApi(
                metadata, serviceSegment, Dispatch);
        }
    }

    /// <summary>Deterministically fails the next allocation call once.</summary>
    public bool FailNextAllocation { get; set; }

    /// <summary>Deterministically fails the next reallocation call once.</summary>
    public bool FailNextReallocation { get; set; }

    /// <summary>Number of outstanding handles.</summary>
    public int AllocationCount => _allocations.Count;

    /// <summary>Total bytes accounted by outstanding handles.</summary>
    public long AllocatedBytes { get; private set; }

    /// <summary>Gets a defensive copy of one allocation record.</summary>
    public bool TryGetAllocation(ushort handle, out Win16GlobalAllocation allocation)
        => _allocations.TryGetValue(handle, out allocation!);

    /// <summary>
    /// Reads the invocation ABI metadata and updates AX/DX:AX on the
    /// supplied machine state. Cleanup is returned to the dispatcher.
    /// </summary>
    private ushort Dispatch(
        ref MachineState state, SegmentMemory memory,
        Win16CallDispatcher _, Win16CallContext call)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Win16ApiMetadata api = Win16ApiRegistry.Find(call.FunctionName);
        // A local function cannot capture a ref parameter, so arguments are read from this copy.
        // The copy is the state on entry, before AX or DX is written.
        MachineState stateCopy = state;
        uint Arg(string name) => api.ReadArgument(name, memory, stateCopy, call);
        switch (api.Name)
        {
            case "GlobalAlloc":
                state.AX = Allocate(Arg("bytes"), (ushort)Arg("flags"));
                break;
            case "GlobalReAlloc":
                state.AX = Reallocate(
                    (ushort)Arg("handle"), Arg("bytes"), (ushort)Arg("flags"));
                break;
            case "GlobalLock":
                FarPointer lockedPointer = Lock((ushort)Arg("handle"));
                state.AX = lockedPointer.Offset;
                state.DX = lockedPointer.Segment;
                break;
            case "GlobalUnlock":
                state.AX = Unlock((ushort)Arg("handle")) ? (ushort)1 : (ushort)0;
                break;
        }
        // The dispatcher pops this many argument bytes for the caller.
        return api.CleanupBytes;
    }

    /// <summary>
    /// Allocates zero-filled memory and maps its selector read-write. Flags are
    /// limited to moveable (2) or fixed (0).
    /// </summary>
    public ushort Allocate(uint bytes, ushort flags = 0x0042)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A fixed block in whole-program mode uses its selector as its handle. A zero-byte request
        // is bumped to 1 byte so it gets a nonzero selector.
        if (_wholeProgram && (flags & 2) == 0 && bytes == 0)
        {
            bytes = 1;
        }
        // The one-shot flag is cleared before any check, so a forced failure is used up even if
        // another check would also have failed.
        bool failRequest = FailNextAllocation;
        FailNextAllocation = false;
        // A block may not exceed one 64 KiB segment. The 0x3FFF handle limit applies only to
        // counter-issued handles, not to selector-based fixed handles; freed ones are issued again.
        if (failRequest || !SupportedFlags(flags) || bytes > 0x10000
            || _allocations.Count >= _limits.MaxAllocations
            || AllocatedBytes + bytes > _limits.MaxBytes
            || (!_wholeProgram || (flags & 2) != 0) && _nextHandle > 0x3FFF && _freedHandles.Count == 0) return 0;

        // Empty blocks get no selector. They are recorded with selector 0, and Lock refuses them.
        ushort selector = bytes == 0 ? (ushort)0 : NextSelector();
        if (bytes != 0 && selector == 0) return 0;
        ushort handle = _wholeProgram && (flags & 2) == 0 ? selector
            : _freedHandles.Count != 0 ? _freedHandles.Peek() : (ushort)_nextHandle;
        if (handle == 0) return 0;
        Win16Segment? segment = null;
        try
        {
            // Capacity is reserved before the segment is created, so the Add calls after mapping
            // do not need to grow. A growth failure here leaves nothing mapped.
            _allocations.EnsureCapacity(_allocations.Count + 1);
            _ownedSegments.EnsureCapacity(_ownedSegments.Count + 1);
            if (bytes != 0)
            {
                segment = _memory.CreateSegment(
                    selector, (int)bytes, canRead: true, canWrite: true);
                _memory.Map(segment);
                _ownedSegments.Add(handle, segment);
            }
            _allocations.Add(handle, new(handle, selector, (int)bytes, 0));
        }
        catch (OutOfMemoryException)
        {
            // On rollback, unmap the selector only if the mapped segment is the one created here.
            if (segment is not null)
            {
                if (_memory.TryGetSegment(selector, out Win16Segment instance)
                    && ReferenceEquals(instance, segment))
                {
                    _memory.Unmap(selector);
                }
                segment.Dispose();
            }
            // Undoes the owned-segment entry in case its Add succeeded before the failure.
            _ownedSegments.Remove(handle);
            return 0;
        }
        if (_wholeProgram && (flags & 2) == 0)
        {
            _fixedHandles.Add(handle);
        }
        else
        {
            // The counter advances only after success, so failed requests do not use up handles.
            if (_freedHandles.Count != 0) _freedHandles.Pop();
            else _nextHandle++;
        }
        AllocatedBytes += bytes;
        return handle;
    }

    /// <summary>
    /// Grows or shrinks an allocation. Idle moveable blocks get a fresh selector;
    /// locked or fixed blocks keep theirs. Old bytes are copied before remap.
    /// </summary>
    public ushort Reallocate(ushort handle, uint bytes, ushort flags = 0x0002)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A fixed handle is its selector, so it is never shrunk to an empty, selector-less block.
        if (_fixedHandles.Contains(handle) && bytes == 0) bytes = 1;
        bool failRequest = FailNextReallocation;
        FailNextReallocation = false;
        if (failRequest || !SupportedFlags(flags) || bytes > 0x10000
            || !_allocations.TryGetValue(handle, out Win16GlobalAllocation old)
            || AllocatedBytes - old.Size + bytes > _limits.MaxBytes) return 0;

        // A shrink to empty cannot preserve an active lock.
        if (bytes == 0 && old.LockCount != 0) return 0;
        // A non-empty block whose selector no longer maps this service's segment is refused.
        if (old.Size != 0 && !OwnsMapping(handle)) return 0;
        // Locked blocks keep their selector so far pointers returned by Lock stay valid. Fixed
        // blocks keep theirs because it is their handle. Idle moveable blocks move to a fresh
        // selector.
        ushort selector = bytes == 0 ? (ushort)0
            : old.LockCount != 0 || _fixedHandles.Contains(handle)
            ? old.Selector : NextSelector();
        if (bytes != 0 && selector == 0) return 0;
        _ownedSegments.TryGetValue(handle, out Win16Segment? oldSegment);
        Win16Segment? replacement = null;
        Win16GlobalAllocation updated;
        try
        {
            updated = old with { Selector = selector, Size = (int)bytes };
            _ownedSegments.EnsureCapacity(_ownedSegments.Count + 1);
            if (bytes != 0)
            {
                replacement = _memory.CreateSegment(
                    selector, (int)bytes, canRead: true, canWrite: true);
                // Only the overlap is copied. For example, shrinking 100 bytes to 40 copies 40
                // bytes, and growing 40 to 100 copies 40 bytes.
                if (old.Size != 0)
                {
                    _memory.GetSegment(old.Selector).Memory.Span[
                            ..Math.Min(old.Size, (int)bytes)]
                        .CopyTo(replacement.Buffer);
                }
            }
            if (replacement is not null)
            {
                // When the selector is kept, the existing segment object stays registered and
                // takes the new backing. The temporary segment is disposed, and oldSegment is
                // cleared so the live segment is not disposed below.
                if (selector == old.Selector)
                {
                    _memory.ReplaceBacking(_ownedSegments[handle], replacement);
                    replacement.Dispose();
                    replacement = _ownedSegments[handle];
                    oldSegment = null;
                }
                else
                {
                    _memory.Map(replacement);
                }
            }
        }
        catch (OutOfMemoryException)
        {
            replacement?.Dispose();
            return 0;
        }
        // The old selector is unmapped only after the new one is mapped, so an out-of-memory
        // failure above leaves the original block usable.
        if (old.Selector != 0 && old.Selector != selector)
        {
            if (oldSegment is not null)
            {
                _memory.InvalidateAliases(oldSegment);
            }
            _memory.Unmap(old.Selector);
        }
        oldSegment?.Dispose();
        if (replacement is not null)
        {
            _ownedSegments[handle] = replacement;
        }
        else
        {
            _ownedSegments.Remove(handle);
        }
        _allocations[handle] = updated;
        // This is signed long arithmetic, so a shrink from 300 to 100 bytes subtracts 200.
        AllocatedBytes += bytes - old.Size;
        return handle;
    }

    /// <summary>
    /// Increments the lock count and returns the first selector byte only for a
    /// successfully locked non-empty block.
    /// </summary>
    public FarPointer Lock(ushort handle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_allocations.TryGetValue(handle, out Win16GlobalAllocation allocation)
            || allocation.Size == 0 || allocation.LockCount == 0xFFFF
            || !OwnsMapping(handle)) return default;
        // The count saturates at 0xFFFF instead of wrapping to zero.
        _allocations[handle] = allocation with { LockCount = (ushort)(allocation.LockCount + 1) };
        // The block starts at offset 0 of its selector. Failure returns the default 0:0 pointer.
        return new(0, allocation.Selector);
    }

    /// <summary>
    /// Decrements the lock count. False reports no match or excessive unlock.
    /// </summary>
    public bool Unlock(ushort handle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_allocations.TryGetValue(handle, out Win16GlobalAllocation allocation)
            || allocation.LockCount == 0) return false;
        ushort next = (ushort)(allocation.LockCount - 1);
        _allocations[handle] = allocation with { LockCount = next };
        // Returns true while the block is still locked and false once the count reaches zero.
        return next != 0;
    }

    /// <summary>
    /// Releases an unlocked allocation, unmaps its selector, and disposes memory.
    /// A locked block is not freed (Windows' GlobalFree returns NULL).
    /// </summary>
    public bool Free(ushort handle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_allocations.TryGetValue(handle, out Win16GlobalAllocation allocation)
            || allocation.LockCount != 0) return false;
        Release(allocation);
        return true;
    }

    internal bool FreeForWin16Api(ushort handle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // KERNEL's GlobalFree behavior for lock count errors is not a promise we
        // can freely synthesize from an unmatched handle. Keep that explicit
        // single-handle API conservative, while the legacy process-lifetime
        // helper remains a best-effort no-op for an unknown handle.
        if (!_allocations.TryGetValue(handle, out Win16GlobalAllocation allocation))
        {
            // Unknown handles report success, and known handles are released even while locked.
            return true;
        }
        Release(allocation);
        return true;
    }

    private void Release(Win16GlobalAllocation block)
    {
        // Aliases are invalidated before the selector is unmapped, and only when the mapping is
        // still this service's segment.
        if (block.Selector != 0 && OwnsMapping(block.Handle))
        {
            _memory.InvalidateAliases(_ownedSegments[block.Handle]);
            _memory.Unmap(block.Selector);
        }
        if (_ownedSegments.Remove(block.Handle, out Win16Segment? segment))
        {
            segment.Dispose();
        }
        _allocations.Remove(block.Handle);
        if (!_fixedHandles.Remove(block.Handle)) _freedHandles.Push(block.Handle);
        AllocatedBytes -= block.Size;
    }
    private bool OwnsMapping(ushort handle) =>
        _ownedSegments.TryGetValue(handle, out Win16Segment? segment)
        && _memory.TryGetSegment(segment.Selector, out Win16Segment instance)
        && ReferenceEquals(instance, segment);

    /// <summary>
    /// Releases all finite process lifetime global allocations synchronously.
    /// Calling it at translated-program termination mirrors the Win16
    /// resource rule that objects remain owned by the process/task.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // All selectors are unmapped before any segment is disposed.
        foreach (Win16GlobalAllocation allocation in _allocations.Values)
        {
            if (allocation.Selector != 0 && OwnsMapping(allocation.Handle))
            {
                _memory.InvalidateAliases(_ownedSegments[allocation.Handle]);
                _memory.Unmap(allocation.Selector);
            }
        }
        foreach (Win16Segment segment in _ownedSegments.Values)
        {
            segment.Dispose();
        }
        _allocations.Clear();
        _ownedSegments.Clear();
        _fixedHandles.Clear();
        AllocatedBytes = 0;
        _disposed = true;
    }

    /// <summary>
    /// Whole-program mode accepts moveable, zero-init and 0x0020 flags; otherwise
    /// the request must be moveable with at most zero-init added.
    /// </summary>
    private bool SupportedFlags(ushort flags) => _wholeProgram ? (flags & ~0x0062) == 0 : (flags & 0x0002) != 0 && (flags & ~0x0042) == 0;
    private ushort NextSelector()
    {
        return _memory.AllocateSelector();
    }
}
