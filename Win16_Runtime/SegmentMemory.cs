/*
 * Keeps 8086-style segments in a dictionary keyed by 16-bit selector and routes every byte read
 * and write through permission and bounds checks. CreateSegment only builds a segment; it becomes
 * addressable after Map, which also records the selector as issued so that AllocateSelector never
 * hands it out. Aliases share the storage of an existing segment, and InvalidateAliases removes
 * them again. Word, dword and far-pointer accessors are built on the byte accessors in
 * little-endian order. Any write to an executable segment is logged and then rejected.
 */
using System.Buffers.Binary;
using System.IO;
using Translator.IR;

namespace Win16_Runtime;

/// <summary>Selector-addressed 8086 segment memory. MemoryReferences, string operations, Win16 translation and loading all address through SegmentMemory.</summary>
public sealed class SegmentMemory
{
    private readonly Dictionary<ushort, Win16Segment> _segments = [];
    /// <summary>
    /// Selectors stay in this set after Unmap or alias invalidation, so they are never issued a
    /// second time.
    /// </summary>
    private readonly HashSet<ushort> _issuedSelectors = [];
    private readonly IWin16MemoryAllocator? _allocator;
    /// <summary>
    /// The log is capped at 1024 entries. Writes beyond the cap still throw but are no longer
    /// recorded.
    /// </summary>
    private readonly List<Win16ExecutableWriteFault> _executableWriteFaults = [];
    /// <summary>
    /// The dynamic counter starts at 0x5000 and only ever increases.
    /// </summary>
    private int _nextDynamicSelector = 0x5000;
    public IReadOnlyList<Win16ExecutableWriteFault> ExecutableWriteFaults => _executableWriteFaults.AsReadOnly();
    public string Backend => _allocator?.Name ?? "Managed";

    /// <param name="allocator">Owns the lifetime and C ABI of selector buffers. Null uses the pure .NET fallback allocator.</param>
    public SegmentMemory(IWin16MemoryAllocator? allocator = null) => _allocator = allocator;

    /// <summary>Creates a zero-filled segment, optionally seeded with initialized bytes.</summary>
    public Win16Segment CreateSegment(ushort selector, int size = 0x10000, bool canRead = true, bool canWrite = true, ReadOnlySpan<byte> initialized = default, bool executable = false)
    {
        // Sizes run from 1 to 0x10000, and seed data may not be longer than the segment.
        if (size is < 1 or > 0x10000 || initialized.Length > size) throw new ArgumentOutOfRangeException(nameof(size));
        Win16Segment segment;
        if (_allocator is null)
            segment = new Win16Segment(selector, size, canRead, canWrite, executable: executable);
        else
        {
            var owner = _allocator.Allocate(size);
            // If building the segment fails, the buffer just allocated is released so it is not
            // left orphaned.
            try { segment = new Win16Segment(selector, size, canRead, canWrite, owner, executable); }
            catch { owner.Dispose(); throw; }
        }
        try
        {
            // The buffer is cleared first, and the seed bytes then fill its prefix. With size
            // 0x100 and 16 seed bytes, bytes 0..15 are seeded and the rest are zero.
            segment.Buffer.Clear();
            initialized.CopyTo(segment.Buffer);
            return segment;
        }
        catch { segment.Dispose(); throw; }
    }

    public IReadOnlyCollection<Win16Segment> Segments => _segments.Values;

    /// <summary>Publishes an active segment or alias under its selector.</summary>
    public void Map(Win16Segment segment)
    {
        ArgumentNullException.ThrowIfNull(segment); ObjectDisposedException.ThrowIf(segment.IsDisposed, segment);
        // The selector is marked as issued before the duplicate check, so it stays reserved even
        // when Map throws.
        _issuedSelectors.Add(segment.Selector);
        if (!_segments.TryAdd(segment.Selector, segment)) throw new InvalidOperationException($"Segment 0x{segment.Selector:X4} is already mapped.");
    }

    internal void ReserveSelector(ushort selector) => _issuedSelectors.Add(selector);

    public ushort AllocateSelector()
    {
        // Each candidate uses up the counter, including skipped ones. When the counter passes
        // 0xFFFF, this call and every later call return 0.
        while (_nextDynamicSelector <= 0xFFFF)
        {
            var selector = (ushort)_nextDynamicSelector++;
            if (selector is not (0xF000 or 0xFFF8) && _issuedSelectors.Add(selector)) return selector;
        }
        return 0;
    }

    public Win16Segment CreateAlias(ushort selector, ushort sourceSelector, int offset = 0, int? length = null, bool? canRead = null, bool? canWrite = null)
    {
        var source = GetSegment(sourceSelector);
        // The source must already be mapped, and the alias selector must be free and must not be
        // 0, 0xF000 or 0xFFF8.
        if (_segments.ContainsKey(selector) || selector is 0 or 0xF000 or 0xFFF8)
            throw new InvalidOperationException("Alias selector is reserved or already mapped.");
        // Permissions left unspecified are inherited from the source segment.
        Win16Segment alias = new(selector, source, offset, length, canRead ?? source.CanRead, canWrite ?? source.CanWrite);
        try { Map(alias); return alias; }
        catch { alias.Dispose(); throw; }
    }

    public bool SharesOrigin(ushort first, ushort second)
    {
        var left = GetSegment(first); var right = GetSegment(second);
        return left.StorageIdentity == right.StorageIdentity && left.Origin == right.Origin;
    }

    /// <summary>Grows or shrinks an owned data segment, preserving the retained prefix.</summary>
    public void ResizeDataSegment(ushort selector, int bytes)
    {
        var old = GetSegment(selector);
        // Aliases, executable segments and read-only segments are refused. The new size is checked
        // by CreateSegment.
        if (!old.CanWrite || old.IsExecutable || old.IsAlias) throw new InvalidOperationException("Only owned writable data segments can resize.");
        Win16Segment replacement = CreateSegment(selector, bytes);
        // The shorter of the two sizes is copied, and the payload is moved into the existing
        // object so the mapped instance stays the same. Shrinking 0x200 to 0x100 keeps the first
        // 0x100 bytes, while growing zero-fills the new tail.
        try { old.Memory.Span[..Math.Min(old.Size, bytes)].CopyTo(replacement.Buffer); old.ReplacePayload(replacement); }
        finally { replacement?.Dispose(); }
    }

    /// <summary>Replaces the backing payload of a mapped segment with a replacement for the same selector.</summary>
    internal void ReplaceBacking(Win16Segment expected, Win16Segment replacement)
    {
        // The replacement is accepted only when the caller holds the instance currently mapped at
        // that selector and both share one selector.
        if (!ReferenceEquals(GetSegment(expected.Selector), expected) || expected.Selector != replacement.Selector)
            throw new InvalidOperationException("Backing replacement belongs to another mapping.");
        expected.ReplacePayload(replacement);
    }

    /// <summary>Unmaps and disposes every alias that shares the owner's storage.</summary>
    internal void InvalidateAliases(Win16Segment owner)
    {
        // ToArray takes a snapshot first because the dictionary is changed inside the loop.
        foreach (Win16Segment alias in _segments.Values.Where(s => s.IsAlias && s.StorageIdentity == owner.StorageIdentity).ToArray())
        { _segments.Remove(alias.Selector); alias.Dispose(); }
    }

    private void RejectExecutableWrite(Win16Segment segment, ushort offset, int bytes)
    {
        if (!segment.IsExecutable) return;
        // The fault is recorded before the exception is thrown.
        if (_executableWriteFaults.Count < 1024)
            _executableWriteFaults.Add(new(segment.Selector, offset, bytes, segment.IsAlias));
        throw new InvalidOperationException($"Executable-memory write rejected at {segment.Selector:X4}:{offset:X4}, length {bytes}; static code may not be silently modified.");
    }

    public void ValidateBufferWrite(ushort selector, ushort offset, int bytes)
    {
        if (bytes is < 0 or > 0x10000) throw new ArgumentOutOfRangeException(nameof(bytes));
        // A zero-length write returns before any lookup, so it succeeds even for an unmapped
        // selector.
        if (bytes == 0) return;
        var segment = GetSegment(selector);
        RejectExecutableWrite(segment, offset, bytes);
        // The comparison is written as offset > Size - bytes so that offset + bytes cannot
        // overflow. With size 0x100, offset 0xF0 and 0x20 bytes, 0xF0 > 0xE0 and the call throws.
        if (!segment.CanWrite || bytes > segment.Size || offset > segment.Size - bytes)
            throw new InvalidDataException("Win16 API output exceeds its writable segment view.");
    }

    public bool Unmap(ushort selector) => _segments.Remove(selector);

    public bool TryGetSegment(ushort selector, out Win16Segment segment) => _segments.TryGetValue(selector, out segment!);
    public Win16Segment GetSegment(ushort selector) => _segments.TryGetValue(selector, out var segment)
        ? segment
        : throw new InvalidOperationException($"Win16 segment 0x{selector:X4} is not mapped.");

    public byte ReadByte(ushort segment, ushort offset) => Access(segment, offset, false)[0];
    public void WriteByte(ushort segment, ushort offset, byte value) => Access(segment, offset, true)[0] = value;
    public ushort ReadWord(ushort segment, ushort offset) => BinaryPrimitives.ReadUInt16LittleEndian(ReadBytes(segment, offset, 2));
    public uint ReadDword(ushort segment, ushort offset) => BinaryPrimitives.ReadUInt32LittleEndian(ReadBytes(segment, offset, 4));
    public void WriteWord(ushort segment, ushort offset, ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        WriteBytes(segment, offset, bytes);
    }
    public void WriteDword(ushort segment, ushort offset, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        WriteBytes(segment, offset, bytes);
    }
    public byte[] ReadBytes(ushort segment, ushort offset, int count)
    {
        if (count is < 0 or > 0x10000) throw new ArgumentOutOfRangeException(nameof(count));
        byte[] result = new byte[count];
        // Each byte goes through the full access checks, and the offset wraps at 16 bits. In a
        // 0x10000-byte segment, reading 2 bytes at 0xFFFF returns bytes 0xFFFF and 0x0000.
        for (int i = 0; i < count; i++) result[i] = ReadByte(segment, unchecked((ushort)(offset + i)));
        return result;
    }

    public void WriteBytes(ushort segment, ushort offset, ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > 0x10000) throw new ArgumentOutOfRangeException(nameof(bytes));
        var mapped = GetSegment(segment);
        RejectExecutableWrite(mapped, offset, bytes.Length);
        if (!mapped.CanWrite) throw new InvalidOperationException($"Win16 segment 0x{segment:X4} is read-only.");
        // Every target offset is checked before any byte is written, so a write that fails leaves
        // the segment unchanged.
        for (int i = 0; i < bytes.Length; i++)
        {
            ushort at = unchecked((ushort)(offset + i));
            if (at >= mapped.Size) throw new InvalidOperationException($"Offset 0x{at:X4} is outside segment 0x{segment:X4} (size 0x{mapped.Size:X}).");
        }
        var target = mapped.Buffer;
        for (int i = 0; i < bytes.Length; i++) target[unchecked((ushort)(offset + i))] = bytes[i];
    }

    /// <summary>Far pointers use little-endian storage: offset followed by segment selector.</summary>
    public ushort ReadFarPointerOffset(ushort segment, ushort offset) => ReadWord(segment, offset);
    /// <summary>
    /// The selector word sits 2 bytes after the offset word, and this address also wraps at 16
    /// bits.
    /// </summary>
    public ushort ReadFarPointerSegment(ushort segment, ushort offset) => ReadWord(segment, unchecked((ushort)(offset + 2)));
    public FarPointer ReadFarPointer(ushort segment, ushort offset) => new(ReadFarPointerOffset(segment, offset), ReadFarPointerSegment(segment, offset));
    public void WriteFarPointerOffset(ushort segment, ushort offset, ushort value) => WriteWord(segment, offset, value);
    public void WriteFarPointer(ushort segment, ushort offset, FarPointer pointer)
        => WriteDword(segment, offset, (uint)pointer.Segment << 16 | pointer.Offset); // low word is the 16-bit offset

    /// <summary>
    /// The pointer is only checked for a mapped segment here. Bounds and permissions are checked
    /// later, when it is accessed.
    /// </summary>
    public Win16MemoryReference Resolve(FarPointer pointer) { GetSegment(pointer.Segment); return new(this, pointer.Segment, pointer.Offset); }

    private Span<byte> Access(ushort selector, ushort offset, bool write)
    {
        var segment = GetSegment(selector);
        // The executable check runs before the writability check, so writes to code segments are
        // always logged.
        if (write) RejectExecutableWrite(segment, offset, 1);
        if (write && !segment.CanWrite) throw new InvalidOperationException($"Win16 segment 0x{selector:X4} is read-only.");
        if (!write && !segment.CanRead) throw new InvalidOperationException($"Win16 segment 0x{selector:X4} is not readable.");
        if (offset >= segment.Size) throw new InvalidOperationException($"Offset 0x{offset:X4} is outside segment 0x{selector:X4} (size 0x{segment.Size:X}).");
        // The returned span is one byte long. Callers index [0] to read or write through it.
        return segment.Buffer.Slice(offset, 1);
    }
}
