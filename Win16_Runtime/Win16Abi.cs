/*
 * Defines the packed register state handed to generated translators, the segments they address,
 * and seg:off code pointers. The 32-bit register views in MachineState are computed from a low and
 * a high ushort field. Each Win16Segment wraps a storage block that alias segments can share.
 * Every alias adds a reference to that block, and the block is cleared or handed back to its owner
 * only when the last sharer is disposed. ReplacePayload lets an owning segment swap in new bytes
 * that its aliases then see.
 */
using System.Runtime.InteropServices;

namespace Win16_Runtime;

/// <summary>The fixed 16-bit execution state exchanged with generated translators.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MachineState
{
    /// <summary>Version of the generated-code ABI.</summary>
    public const int AbiVersion = 2;

    /// <summary>Expected size of the unmanaged state structure.</summary>
    public const int AbiSize = 44;

    /// <summary>
    /// Twenty-two ushort fields at Pack = 1 give exactly the 44 bytes of AbiSize, so adding,
    /// removing or reordering fields changes the layout that generated code depends on.
    /// </summary>
    public ushort AX, BX, CX, DX, SI, DI, BP, SP, IP;
    public ushort CS, DS, ES, SS, Flags;
    public ushort AXHigh, BXHigh, CXHigh, DXHigh;
    public ushort SIHigh, DIHigh, BPHigh, SPHigh;

    /// <summary>
    /// Each 32-bit view is split across two fields: setting EAX to 0x12345678 stores AX = 0x5678
    /// and AXHigh = 0x1234, and reading joins them back together.
    /// </summary>
    public uint EAX { readonly get => AX | ((uint)AXHigh << 16); set { AX = (ushort)value; AXHigh = (ushort)(value >> 16); } }
    public uint EBX { readonly get => BX | ((uint)BXHigh << 16); set { BX = (ushort)value; BXHigh = (ushort)(value >> 16); } }
    public uint ECX { readonly get => CX | ((uint)CXHigh << 16); set { CX = (ushort)value; CXHigh = (ushort)(value >> 16); } }
    public uint EDX { readonly get => DX | ((uint)DXHigh << 16); set { DX = (ushort)value; DXHigh = (ushort)(value >> 16); } }
    public uint ESI { readonly get => SI | ((uint)SIHigh << 16); set { SI = (ushort)value; SIHigh = (ushort)(value >> 16); } }
    public uint EDI { readonly get => DI | ((uint)DIHigh << 16); set { DI = (ushort)value; DIHigh = (ushort)(value >> 16); } }
    public uint EBP { readonly get => BP | ((uint)BPHigh << 16); set { BP = (ushort)value; BPHigh = (ushort)(value >> 16); } }
    public uint ESP { readonly get => SP | ((uint)SPHigh << 16); set { SP = (ushort)value; SPHigh = (ushort)(value >> 16); } }
}

/// <summary>A bounded Win16 segment (optionally an alias sharing another segment's storage).</summary>
public sealed class Win16Segment : IDisposable
{
    private sealed class Storage(Memory<byte> bytes, System.Buffers.IMemoryOwner<byte>? owner, bool executable)
    {
        public Memory<byte> Bytes = bytes;
        public System.Buffers.IMemoryOwner<byte>? Owner = owner;
        public readonly bool Executable = executable;
        public int References = 1;

        public void Release()
        {
            // Only the last release frees anything: storage without an owner has its bytes zeroed,
            // while pooled storage is handed back by disposing its owner.
            if (--References != 0) return;
            if (Owner is null) Bytes.Span.Clear(); else Owner.Dispose();
        }
    }

    private readonly Storage _storage;
    private readonly int _origin;
    private readonly int? _limit;
    public bool IsDisposed { get; private set; }
    public ushort Selector { get; }
    public bool CanRead { get; }
    public bool CanWrite { get; }
    public bool IsExecutable => _storage.Executable;
    public bool IsAlias { get; }
    /// <summary>
    /// A null limit lets the view run to the end of storage, capped at 64 KiB; an origin past the
    /// end yields zero rather than a negative size.
    /// </summary>
    public int Size => Math.Max(0, Math.Min(_limit ?? 65_536, _storage.Bytes.Length - _origin));
    public ReadOnlyMemory<byte> Memory => _storage.Bytes.Slice(Math.Min(_origin, _storage.Bytes.Length), Size);
    internal Span<byte> Buffer
    {
        get
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            return _storage.Bytes.Span.Slice(Math.Min(_origin, _storage.Bytes.Length), Size);
        }
    }
    internal object StorageIdentity => _storage;
    internal int Origin => _origin;

    public Win16Segment(ushort selector, int size = 65_536, bool canRead = true, bool canWrite = true, byte[]? backing = null, bool executable = false)
    {
        // Caller-supplied backing must match size exactly, and executable storage is always
        // created read-only.
        if (size is < 1 or > 65_536 || (backing is not null && backing.Length != size)) throw new ArgumentOutOfRangeException(nameof(size));
        if (executable && canWrite) throw new ArgumentException("Executable original storage cannot be writable.");
        Selector = selector; CanRead = canRead; CanWrite = canWrite;
        _storage = new(backing ?? new byte[size], null, executable);
    }

    internal Win16Segment(ushort selector, int size, bool canRead, bool canWrite, System.Buffers.IMemoryOwner<byte> owner, bool executable = false)
    {
        if (size is < 1 or > 65_536 || (executable && canWrite)) throw new ArgumentOutOfRangeException(nameof(size));
        Selector = selector; CanRead = canRead; CanWrite = canWrite;
        _storage = new(owner.Memory[..size], owner, executable);
    }

    internal Win16Segment(ushort selector, Win16Segment source, int offset, int? length, bool canRead, bool canWrite)
    {
        ObjectDisposedException.ThrowIf(source.IsDisposed, source);
        // Bounds and permissions are checked against the source's own view, so an alias can only
        // narrow it, and a writable alias of executable storage is refused.
        if (offset < 0 || offset >= source.Size || length is < 1 || (long)offset + (length ?? source.Size - offset) > source.Size
            || (canRead && !source.CanRead) || (canWrite && (!source.CanWrite || source.IsExecutable))) throw new ArgumentException("Alias range or permissions exceed the source view.");
        Selector = selector;
        CanRead = canRead;
        CanWrite = canWrite;
        IsAlias = true;
        _storage = source._storage;
        // Origins accumulate, so an alias of an alias still indexes the shared buffer from its
        // start.
        _origin = source._origin + offset;
        // The limit stays null only for a whole-storage alias of an unlimited source, so that
        // alias follows a later payload swap. Otherwise it is fixed: a source of size 0x1000
        // aliased at offset 0x100 gets 0xF00.
        _limit = length ?? (offset == 0 && source._limit is null ? (int?)null : source.Size - offset);
        _storage.References++;
    }

    internal void ReplacePayload(Win16Segment replacement)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // Buffers and owners are exchanged, so this segment's aliases see the new bytes and
        // disposing the replacement releases the old ones. That only works if nothing else shares
        // the replacement's storage.
        if (IsAlias || _origin != 0 || IsExecutable || replacement.IsExecutable || replacement.IsAlias || replacement._storage.References != 1) throw new InvalidOperationException("Only owned data backing can be resized.");
        (_storage.Bytes, replacement._storage.Bytes) = (replacement._storage.Bytes, _storage.Bytes);
        (_storage.Owner, replacement._storage.Owner) = (replacement._storage.Owner, _storage.Owner);
    }

    public void Dispose()
    {
        // A repeated call returns early, so each segment drops its storage reference exactly once.
        if (IsDisposed) return;
        IsDisposed = true;
        _storage.Release();
    }
}

/// <summary>A seg:off Win16 code pointer embedded in the generated-code ABI.</summary>
public readonly record struct FarPointer(ushort Offset, ushort Segment)
{
    public bool IsNull => Offset == 0 && Segment == 0;
    /// <summary>
    /// The offset wraps modulo 65536 and the segment is unchanged: offset 0xFFFE plus 4 gives
    /// 0x0002.
    /// </summary>
    public FarPointer Add(int amount) => new((ushort)(Offset + amount), Segment);
}
