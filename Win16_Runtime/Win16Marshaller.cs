namespace Win16_Runtime;

/// <summary>Reads guest strings and structures and shapes Win16 return values.</summary>
public sealed class Win16Marshaller(SegmentMemory memory)
{
    /// <summary>The NUL-terminated guest string at pointer, at most max bytes before the terminator.</summary>
    public string ReadAnsi(FarPointer pointer, int max)
    {
        byte[] bytes = Win16TaskKernelServices.ReadStringBytes(memory, (uint)pointer.Segment << 16 | pointer.Offset);
        if (bytes.Length - 1 > max) throw new InvalidDataException("Win16 string exceeds its length limit.");
        return Win16NativeBuffers.Ansi.GetString(bytes, 0, bytes.Length - 1);
    }

    public Win16Rect ReadRect(FarPointer pointer)
    {
        short Field(int index) => unchecked((short)memory.ReadWord(pointer.Segment, (ushort)(pointer.Offset + index * 2)));
        return new(Field(0), Field(1), Field(2), Field(3));
    }

    public static ushort Bool(bool value) => value ? (ushort)1 : (ushort)0;

    /// <summary>The low word of value, sign-extended.</summary>
    public static int SignedWord(uint value) => unchecked((short)value);

    /// <summary>A 32-bit result in DX:AX.</summary>
    public static void WriteDwordReturn(ref MachineState state, uint value)
    {
        state.AX = (ushort)value;
        state.DX = (ushort)(value >> 16);
    }
}
