/*
 * Defines a case-normalized import name and the handle that owns a loaded NE program's segments in
 * a SegmentMemory. NeLoadedProgram answers selector and segment-index lookups from its report and
 * releases its segments once on Dispose.
 */
using Translator.Binary;

namespace Win16_Runtime;

/// <summary>Stable Windows 16-bit import name, independent of parser strings or raw fixup bytes.</summary>
public sealed record Win16ImportIdentity(string Module, string? Name, ushort? Ordinal, string OriginalIdentity)
{
    /// <summary>
    /// Only the module is upper-cased: module "user" with ordinal 5 and no name gives USER.#5,
    /// while a name is kept as written.
    /// </summary>
    public string CanonicalName => Module.ToUpperInvariant() + "." + (Name ?? $"#{Ordinal}");
}

public sealed class NeLoadedProgram : IDisposable
{
    private readonly SegmentMemory _memory;
    private readonly List<Win16Segment> _owned;
    private bool _disposed;

    public NeLoadedImageReport Report { get; }
    public MachineState InitialState { get; }
    public SegmentMemory Memory { get { ObjectDisposedException.ThrowIf(_disposed, this); return _memory; } }

    internal NeLoadedProgram(SegmentMemory memory, List<Win16Segment> owned, NeLoadedImageReport report, MachineState state)
    { _memory=memory; _owned=owned; Report=report; InitialState=state; }
    /// <summary>
    /// Lookups scan the report's segment list and throw ArgumentOutOfRangeException for an unknown
    /// index or selector.
    /// </summary>
    public ushort SelectorFor(int segmentIndex)
    { ObjectDisposedException.ThrowIf(_disposed, this); return Report.Segments.FirstOrDefault(s => s.SegmentIndex == segmentIndex)?.Selector ?? throw new ArgumentOutOfRangeException(nameof(segmentIndex)); }
    public int SegmentIndexFor(ushort selector)
    { ObjectDisposedException.ThrowIf(_disposed, this); return Report.Segments.FirstOrDefault(s => s.Selector == selector)?.SegmentIndex ?? throw new ArgumentOutOfRangeException(nameof(selector)); }
    public Win16CodeAddress Resolve(int segmentIndex, ushort offset)
    {
        ushort selector = SelectorFor(segmentIndex);
        // Offsets are checked against the live segment size, so an offset equal to the size is
        // rejected.
        if (offset >= _memory.GetSegment(selector).Size) throw new ArgumentOutOfRangeException(nameof(offset));
        return new(selector, offset);
    }
    public void Dispose()
    {
        // Repeat calls do nothing; Report and InitialState stay readable after disposal, but
        // Memory and the lookups throw.
        if (_disposed) return;
        _disposed = true;
        // Invalidate only mappings this program still owns; a mapping already replaced or removed is never
        // clobbered, while every owned segment is still released.
        foreach (Win16Segment segment in _owned)
        {
            if (_memory.TryGetSegment(segment.Selector, out Win16Segment? live) && ReferenceEquals(live, segment))
            {
                _memory.InvalidateAliases(segment);
                _memory.Unmap(segment.Selector);
            }
            segment.Dispose();
        }
        _owned.Clear();
    }
}
