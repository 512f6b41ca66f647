namespace Win16_Runtime;

/// <summary>
/// Deterministically bounded model of a fixed-size Win16 local heap. The owner
/// supplies a registered RAM selector and initial first-free offset; failures
/// return 0 and do not change allocation state.
/// </summary>
public sealed class Win16LocalHeap
{
    private readonly SegmentMemory _memory;
    private readonly ushort _selector;
    private readonly int _start;
    private int _end;
    private readonly System.Collections.Generic.SortedDictionary<int, int> _blocks = [];

    /// <summary>Backing data selector for the heap.</summary>
    public ushort Selector => _selector;

    /// <summary>Number of currently live blocks.</summary>
    public int AllocationCount => _blocks.Count;

    /// <summary>
    /// Creates a fixed-capacity heap beginning at the caller's current LocalInit
    /// first-free value.
    /// </summary>
    /// <param name="memory">Registered backing memory.</param>
    /// <param name="selector">Writable data selector.</param>
    /// <param name="start">Even first-free data offset.</param>
    /// <param name="bytes">Usable byte count after that offset.</param>
    public Win16LocalHeap(SegmentMemory memory, ushort selector, int start, int bytes)
    {
        var segment = memory.GetSegment(selector);
        // Requiring start >= 2 keeps offset 0 free as the failure and no-gap result. An even start
        // keeps every block offset even.
        if (!segment.CanWrite || start < 2 || (start & 1) != 0 || bytes < 0
            || start + (long)bytes > segment.Size) throw new ArgumentOutOfRangeException(nameof(start));
        _memory = memory; _selector = selector; _start = start; _end = start + bytes;
    }

    /// <summary>
    /// Extends or retains the current heap limit. Existing allocations remain
    /// at their addresses. The limit must stay within the backing selector.
    /// </summary>
    public void ExtendTo(int limit)
    {
        // The limit can only grow. Shrinking could strand blocks past the end.
        if (limit < _end || limit > _memory.GetSegment(_selector).Size) throw new ArgumentOutOfRangeException(nameof(limit));
        _end = limit;
    }
    private static int Rounded(uint bytes)
    {
        // Requests above 0xFFFE bytes return 0; a zero-size request rounds up
        // to the smallest even block.
        return bytes > 0xFFFE ? 0 : (int)Math.Max(bytes, 1) + 1 & ~1;
    }
    private int Gap(int size)
    {
        // This is a first-fit scan of gaps in ascending offset order. A result of 0 means no gap,
        // which works because start is at least 2.
        int previousEnd = _start;
        foreach (var block in _blocks)
        {
            if (block.Key - previousEnd >= size) return previousEnd;
            previousEnd = block.Key + block.Value;
        }
        return _end - previousEnd >= size ? previousEnd : 0;
    }
    /// <summary>
    /// Allocates from the deterministic first-fit block list. Only the 0x0020
    /// and LMEM_ZEROINIT flags are accepted; LMEM_ZEROINIT requests a
    /// zero-filled payload.
    /// </summary>
    public ushort Allocate(uint bytes, ushort flags = 0)
    {
        // Only 0x0020 and 0x0040 may be set.
        if ((flags & unchecked((ushort)~0x0060)) != 0) return 0;
        int size = Rounded(bytes);
        int ptr = size == 0 ? 0 : Gap(size);
        var segment = _memory.GetSegment(_selector);
        if (ptr == 0 || !segment.CanWrite || ptr + (long)size > segment.Size) return 0;
        _blocks.Add(ptr, size);
        if ((flags & 0x0040) != 0) _memory.WriteBytes(_selector, (ushort)ptr, new byte[size]);
        return (ushort)ptr;
    }
    /// <summary>Returns the payload capacity for a live handle, else zero.</summary>
    public int Size(ushort pointer) => _blocks.TryGetValue(pointer, out var size) ? size : 0;
    /// <summary>Frees a live handle; unknown handles return false.</summary>
    public bool Free(ushort pointer) => _blocks.Remove(pointer);
    /// <summary>
    /// Resizes in place when the successor gap is large enough; otherwise a
    /// moveable request allocates, copies and frees the old block. Failure
    /// leaves the original allocation and limit intact.
    /// </summary>
    public ushort Reallocate(ushort pointer, uint bytes, ushort flags = 0)
    {
        if ((flags & unchecked((ushort)~0x0062)) != 0 || !_blocks.TryGetValue(pointer, out int old)) return 0;
        // A zero-byte request frees the block and returns 0.
        if (bytes == 0) { _blocks.Remove(pointer); return 0; }
        int newSize = Rounded(bytes);
        if (newSize == 0 || pointer + (long)old > _memory.GetSegment(_selector).Size) return 0;
        // The free room runs to the next block's offset, or to the heap end when no block follows.
        int next = _blocks.Keys.FirstOrDefault(k => k > pointer, _end);
        if (newSize <= next - pointer && pointer + (long)newSize <= _memory.GetSegment(_selector).Size)
        {
            // Only the grown tail is zero-filled. The old payload is kept.
            if (newSize > old && (flags & 0x0040) != 0) _memory.WriteBytes(_selector, (ushort)(pointer + old), new byte[newSize - old]);
            _blocks[pointer] = newSize;
            return pointer;
        }
        // Without 0x0002 the block may not move, so there is no fallback.
        if ((flags & 0x0002) == 0) return 0;
        // The old block stays live during Allocate, so the new block cannot overlap it. 0x0002 is
        // masked off because Allocate rejects it.
        ushort replacement = Allocate(bytes, (ushort)(flags & 0x0040));
        if (replacement == 0) return 0;
        _memory.WriteBytes(_selector, replacement, _memory.ReadBytes(_selector, pointer, Math.Min(old, newSize)));
        _blocks.Remove(pointer);
        return replacement;
    }
}
