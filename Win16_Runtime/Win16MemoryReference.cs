/*
 * Binds a SegmentMemory to one segment:offset address so translated code can read or write that
 * cell without repeating the address. The fixed-width methods forward straight to the memory.
 * ReadValue and WriteValue pick the width from Width and throw when none was resolved.
 */
using Translator.IR;

namespace Win16_Runtime;

/// <summary>A resolved segment:offset memory cell and, when known, its operand width.</summary>
public readonly record struct Win16MemoryReference(SegmentMemory Memory, ushort Segment, ushort Offset, RegisterWidth? Width = null)
{
    public byte ReadByte() => Memory.ReadByte(Segment, Offset);
    public ushort ReadWord() => Memory.ReadWord(Segment, Offset);
    public uint ReadDword() => Memory.ReadDword(Segment, Offset);
    public void WriteByte(byte value) => Memory.WriteByte(Segment, Offset, value);
    public void WriteWord(ushort value) => Memory.WriteWord(Segment, Offset, value);
    public void WriteDword(uint value) => Memory.WriteDword(Segment, Offset, value);

    public uint ReadValue() => Width switch
    {
        RegisterWidth.Byte => ReadByte(),
        RegisterWidth.Word => ReadWord(),
        RegisterWidth.Dword => ReadDword(),
        _ => throw new InvalidOperationException("This memory reference has no resolved operand width."),
    };

    public void WriteValue(uint value)
    {
        switch (Width)
        {
            // Values too wide for the operand are rejected rather than truncated: a byte reference
            // given 0x100 fails this guard and reaches the throwing byte case below.
            case RegisterWidth.Byte when value <= byte.MaxValue: WriteByte((byte)value); break;
            case RegisterWidth.Word when value <= ushort.MaxValue: WriteWord((ushort)value); break;
            case RegisterWidth.Dword: WriteDword(value); break;
            case RegisterWidth.Byte: throw new ArgumentOutOfRangeException(nameof(value), "Value does not fit in a byte operand.");
            case RegisterWidth.Word: throw new ArgumentOutOfRangeException(nameof(value), "Value does not fit in a word operand.");
            default: throw new InvalidOperationException("This memory reference has no resolved operand width.");
        }
    }
}
