using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace Win16_Runtime;

/// <summary>
/// Native copies of guest strings and structures for one API call. Every block handed out is
/// zeroed and freed on Dispose. Guest pointers are far pointers, selector in the high word.
/// </summary>
public sealed class Win16NativeBuffers(SegmentMemory memory) : IDisposable
{
    /// <summary>The guest's 8-bit character set, as the rest of the runtime reads it.</summary>
    public static Encoding Ansi => Encoding.Latin1;
    private readonly List<nint> _blocks = [];

    public nint Alloc(int bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        nint block = Marshal.AllocHGlobal(Math.Max(1, bytes));
        _blocks.Add(block);
        for (int i = 0; i < bytes; i++) Marshal.WriteByte(block, i, 0);
        return block;
    }

    public nint Bytes(byte[] data)
    {
        nint block = Alloc(data.Length);
        Marshal.Copy(data, 0, block, data.Length);
        return block;
    }

    /// <summary>NUL-terminated UTF-16 copy of text.</summary>
    public nint Wide(string text)
    {
        nint block = Alloc((text.Length + 1) * 2);
        Marshal.Copy(text.ToCharArray(), 0, block, text.Length);
        return block;
    }

    /// <summary>
    /// The guest ANSI string at pointer as native UTF-16; a null pointer gives 0. With resource, a
    /// value whose high word is 0 is an integer id or atom and passes through as it is.
    /// </summary>
    public nint String(uint pointer, bool resource = false)
    {
        if (pointer == 0) return 0;
        if (resource && pointer >> 16 == 0) return (nint)pointer;
        return Wide(Win16TaskKernelServices.ReadString(memory, pointer));
    }

    /// <summary>The guest 8-byte RECT at pointer as a native 16-byte RECT; a null pointer gives 0.</summary>
    public nint Rect(uint pointer)
    {
        if (pointer == 0) return 0;
        byte[] guest = Read(pointer, 8);
        nint rect = Alloc(16);
        for (int i = 0; i < 4; i++) W32(rect, i * 4, BinaryPrimitives.ReadInt16LittleEndian(guest.AsSpan(i * 2)));
        return rect;
    }

    /// <summary>Stores a native RECT back into the guest RECT at pointer, each field cut to 16 bits.</summary>
    public void WriteRect(uint pointer, nint rect)
    {
        var guest = new byte[8];
        for (int i = 0; i < 4; i++) BinaryPrimitives.WriteInt16LittleEndian(guest.AsSpan(i * 2), unchecked((short)I32(rect, i * 4)));
        Write(pointer, guest);
    }

    public byte[] Read(uint pointer, int count) => memory.ReadBytes((ushort)(pointer >> 16), (ushort)pointer, count);
    public void Write(uint pointer, byte[] bytes) => Win16TaskKernelServices.WriteBuffer(memory, pointer, bytes);
    public void ValidateWrite(uint pointer, int bytes) => memory.ValidateBufferWrite((ushort)(pointer >> 16), (ushort)pointer, bytes);

    public static int I32(nint block, int offset) => Marshal.ReadInt32(block, offset);
    public static uint U32(nint block, int offset) => unchecked((uint)Marshal.ReadInt32(block, offset));
    public static ushort U16(nint block, int offset) => unchecked((ushort)Marshal.ReadInt16(block, offset));
    public static nint Ptr(nint block, int offset) => Marshal.ReadIntPtr(block, offset);
    public static void W16(nint block, int offset, int value) => Marshal.WriteInt16(block, offset, unchecked((short)value));
    public static void W32(nint block, int offset, long value) => Marshal.WriteInt32(block, offset, unchecked((int)value));
    public static void WP(nint block, int offset, nint value) => Marshal.WriteIntPtr(block, offset, value);

    public void Dispose()
    {
        foreach (nint block in _blocks) Marshal.FreeHGlobal(block);
        _blocks.Clear();
    }
}
