/*
 * Hands out zero-filled unmanaged byte blocks as IMemoryOwner<byte>, counting live bytes and
 * blocks against fixed limits. Each block reports its own disposal back to the allocator, which
 * removes it from the live set and subtracts its length. Disposing the allocator disposes every
 * block still live. Statistics reads the running totals, so it always reflects only blocks not yet
 * disposed.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace Win16_Runtime;

/// <summary>Bounds for native segment storage: total live bytes and live blocks.</summary>
public sealed record Win16NativeMemoryLimits(long MaxBytes, int MaxAllocations);

/// <summary>Storage in use by a backend, with the allocations its limits refused.</summary>
public sealed record Win16MemoryStatistics(string Backend, long Bytes, int Allocations, int Refused);

/// <summary>
/// Zeroed unmanaged blocks within Win16NativeMemoryLimits. A request past a limit throws
/// OutOfMemoryException; Dispose frees every block still live.
/// </summary>
public sealed class Win16NativeMemoryAllocator : IWin16MemoryAllocator, IDisposable
{
    private readonly Win16NativeMemoryLimits _limits;
    /// <summary>
    /// Live blocks are tracked so that Dispose can free them and so that a block is released from
    /// the totals at most once.
    /// </summary>
    private readonly HashSet<Block> _live = [];
    /// <summary>
    /// The sum of Length over _live, kept at or below MaxBytes by the check in Allocate.
    /// </summary>
    private long _bytes;
    /// <summary>
    /// Counts refused requests only; it never decreases.
    /// </summary>
    private int _refused;
    private bool _disposed;

    public Win16NativeMemoryAllocator(Win16NativeMemoryLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        // Zero limits are accepted; MaxAllocations 0 then refuses every request.
        if (limits.MaxBytes < 0 || limits.MaxAllocations < 0) throw new ArgumentOutOfRangeException(nameof(limits));
        _limits = limits;
    }

    public string Name => "Native";

    /// <summary>
    /// A new record is built on each read, so it is a snapshot rather than a live view.
    /// </summary>
    public Win16MemoryStatistics Statistics => new(Name, _bytes, _live.Count, _refused);

    public IMemoryOwner<byte> Allocate(int bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        // Subtracting instead of adding avoids overflow. With MaxBytes 100 and 60 live, a request
        // for 40 passes (40 > 40 is false), while 41 is refused and counted.
        if (_live.Count >= _limits.MaxAllocations || bytes > _limits.MaxBytes - _bytes)
        {
            _refused++;
            throw new OutOfMemoryException($"Native memory limit reached: {_bytes} bytes in {_live.Count} blocks, {bytes} more requested.");
        }
        // A zero-byte request succeeds, still occupies one of the MaxAllocations slots, and adds
        // nothing to _bytes.
        var block = new Block(this, bytes);
        _live.Add(block);
        _bytes += bytes;
        return block;
    }

    private void Release(Block block)
    {
        // Remove returning false keeps a block that is released twice from being subtracted twice.
        if (_live.Remove(block)) _bytes -= block.Length;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // ToArray takes a copy because each Dispose calls Release, which removes from _live while
        // the loop runs. The cast is needed because MemoryManager<T> implements
        // IDisposable.Dispose explicitly.
        foreach (IDisposable block in _live.ToArray()) block.Dispose();
    }

    private sealed unsafe class Block : MemoryManager<byte>
    {
        private readonly Win16NativeMemoryAllocator _owner;
        private nint _pointer;
        public int Length { get; }

        public Block(Win16NativeMemoryAllocator owner, int length)
        {
            _owner = owner; Length = length;
            // At least one byte is requested, so a zero-length block still gets a real pointer to
            // free later.
            _pointer = Marshal.AllocHGlobal(Math.Max(1, length));
            // Only Length bytes are cleared; the extra byte of a zero-length block is never
            // exposed.
            new Span<byte>((void*)_pointer, length).Clear();
        }

        public override Span<byte> GetSpan()
        {
            // A zero pointer marks a freed block, so GetSpan after disposal throws instead of
            // reading freed memory.
            ObjectDisposedException.ThrowIf(_pointer == 0, this);
            return new Span<byte>((void*)_pointer, Length);
        }

        // The block is unmanaged, so it never moves.
        public override MemoryHandle Pin(int elementIndex = 0) => new((byte*)_pointer + elementIndex);
        /// <summary>
        /// Pin takes no handle, so Unpin has nothing to release.
        /// </summary>
        public override void Unpin() { }

        protected override void Dispose(bool disposing)
        {
            // The zero check makes disposal idempotent, whether it comes from the caller or from
            // the allocator's Dispose.
            if (_pointer == 0) return;
            Marshal.FreeHGlobal(_pointer);
            _pointer = 0;
            // Release runs after the pointer is cleared, and the owner's counts drop only here.
            _owner.Release(this);
        }
    }
}
