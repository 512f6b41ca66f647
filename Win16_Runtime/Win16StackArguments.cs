/*
 * Locates arguments from the SP captured at entry, where SP points at the return address; the
 * first argument word lies just past it, two bytes for a near return and four for a far one. Far
 * pointers take two consecutive words, offset then segment.
 */
using Translator.IR;

namespace Win16_Runtime;

/// <summary>
/// Reads/writes callable arguments relative to the entry SP. Return distance
/// is part of the metadata so NEAR and FAR calls are never inferred from
/// instruction opcodes.
/// </summary>
public static class Win16StackArguments
{
    public static ushort ReadWord(SegmentMemory memory, ushort ss, ushort entryStackPointer,
        CallDistance returnDistance, int wordIndex)
    {
        var address = ArgumentAddress(entryStackPointer, returnDistance, wordIndex);
        return memory.ReadWord(ss, address);
    }

    public static void WriteWord(SegmentMemory memory, ushort ss, ushort entryStackPointer,
        CallDistance returnDistance, int wordIndex, ushort value)
    {
        var address = ArgumentAddress(entryStackPointer, returnDistance, wordIndex);
        memory.WriteWord(ss, address, value);
    }

    public static FarPointer ReadFarPointer(SegmentMemory memory, ushort ss,
        ushort entryStackPointer, CallDistance returnDistance, int firstWordIndex = 0)
    {
        var offset = ReadWord(memory, ss, entryStackPointer, returnDistance, firstWordIndex);
        // checked makes an index of int.MaxValue throw rather than wrap to a negative index.
        var segment = ReadWord(memory, ss, entryStackPointer, returnDistance, checked(firstWordIndex + 1));
        return new FarPointer(offset, segment);
    }

    public static void WriteFarPointer(SegmentMemory memory, ushort ss,
        ushort entryStackPointer, CallDistance returnDistance, FarPointer pointer,
        int firstWordIndex = 0)
    {
        WriteWord(memory, ss, entryStackPointer, returnDistance, firstWordIndex, pointer.Offset);
        WriteWord(memory, ss, entryStackPointer, returnDistance, checked(firstWordIndex + 1), pointer.Segment);
    }

    private static ushort ArgumentAddress(ushort entryStackPointer, CallDistance returnDistance,
        int wordIndex)
    {
        // Only near and far returns have a known return-address size, so other distances throw.
        if (wordIndex < 0) throw new ArgumentOutOfRangeException(nameof(wordIndex));
        var returnBytes = returnDistance switch
        {
            CallDistance.Near => 2,
            CallDistance.Far => 4,
            _ => throw new ArgumentException("Return distance must be near or far.", nameof(returnDistance))
        };
        // Entry SP plus return bytes plus two per word, wrapping in the segment: entry SP 0xFFF8,
        // far return, index 2 gives 0xFFF8 + 4 + 4 = 0x0000.
        return unchecked((ushort)(entryStackPointer + returnBytes + checked(wordIndex * sizeof(ushort))));
    }
}
