/*
 * Checks how guest data crosses to and from native form. ANSI strings become UTF-16 native
 * buffers, and 16-bit RECTs become sign-extended 32-bit fields and are truncated on the way back.
 * Out-of-range reads and writes are refused, and a dword result is split across DX:AX.
 * Win16NativeBuffers owns the native memory it hands out and is disposed by using. Guest pointers
 * are packed as selector in the high word and offset in the low word.
 */
using System.Runtime.InteropServices;
using Win16_Runtime;
using Xunit;

namespace ChipShift64.Tests;

public sealed class Win16MarshallingTests
{
    /// <summary>
    /// Maps one 0x3000 segment of size bytes; the default 0x40 sets the limit that the out-of-range
    /// checks run up against.
    /// </summary>
    private static SegmentMemory Guest(int size = 0x40)
    {
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(0x3000, size));
        return memory;
    }

    [Fact]
    public void GuestStringsBecomeNativeUtf16()
    {
        var memory = Guest();
        // 0xE9 comes back as U+00E9, so the guest bytes are decoded as Latin-1 characters, not as
        // UTF-8.
        memory.WriteBytes(0x3000, 0x10, new byte[] { (byte)'H', 0xE9, (byte)'!', 0 });
        using var buffers = new Win16NativeBuffers(memory);
        Assert.Equal("H\u00E9!", Marshal.PtrToStringUni(buffers.String(0x3000_0010)));
        // A zero far pointer becomes a zero native pointer, with no buffer made.
        Assert.Equal(0, buffers.String(0));
        // A resource id or atom has a zero high word and passes through as an integer.
        Assert.Equal(0x7B, buffers.String(0x7B, resource: true));
        // Without the resource flag, a value with a zero high word is not taken as a plain integer
        // and throws.
        Assert.Throws<InvalidOperationException>(() => buffers.String(0x7B));
        Assert.Equal("H\u00E9!", new Win16Marshaller(memory).ReadAnsi(new FarPointer(0x10, 0x3000), 3));
        // The string and its terminator span four bytes. A limit of 3 reaches the terminator,
        // while a limit of 2 stops short of it and throws instead of truncating.
        Assert.Throws<InvalidDataException>(() => new Win16Marshaller(memory).ReadAnsi(new FarPointer(0x10, 0x3000), 2));
        // No terminator before the segment limit.
        memory.WriteBytes(0x3000, 0x3E, new byte[] { 1, 1 });
        // Bytes 0x3E and 0x3F are nonzero, and 0x40 is the segment limit, so the scan would run
        // off the end.
        Assert.Throws<InvalidDataException>(() => buffers.String(0x3000_003E));
    }

    [Fact]
    public void RectanglesRoundTripSignExtended()
    {
        var memory = Guest();
        // Little-endian words: FFFF is -1, 0002 is 2, 012C is 300 and FE70 is -400.
        memory.WriteBytes(0x3000, 8, new byte[] { 0xFF, 0xFF, 2, 0, 0x2C, 1, 0x70, 0xFE });
        Assert.Equal(new Win16Rect(-1, 2, 300, -400), new Win16Marshaller(memory).ReadRect(new FarPointer(8, 0x3000)));
        using var buffers = new Win16NativeBuffers(memory);
        nint rect = buffers.Rect(0x3000_0008);
        // The native RECT has four 32-bit fields at offsets 0, 4, 8 and 12, each sign-extended
        // from its 16-bit guest word.
        Assert.Equal(new[] { -1, 2, 300, -400 }, Enumerable.Range(0, 4).Select(i => Win16NativeBuffers.I32(rect, i * 4)));
        Assert.Equal(0, buffers.Rect(0));
        Win16NativeBuffers.W32(rect, 0, -5);
        Win16NativeBuffers.W32(rect, 12, 7);
        buffers.WriteRect(0x3000_0008, rect);
        // Writing back keeps the low 16 bits of each field: -5 becomes FB FF and 7 becomes 07 00,
        // while the untouched top and right stay 2 and 300.
        Assert.Equal(new byte[] { 0xFB, 0xFF, 2, 0, 0x2C, 1, 7, 0 }, memory.ReadBytes(0x3000, 8, 8));
        // A RECT that would cross the segment limit is refused before any byte is written.
        Assert.Throws<InvalidDataException>(() => buffers.WriteRect(0x3000_003C, rect));
        Assert.Throws<InvalidDataException>(() => buffers.ValidateWrite(0x3000_003C, 8));
        // The bytes still read as zero, which shows the refused write left nothing behind.
        Assert.Equal(new byte[4], memory.ReadBytes(0x3000, 0x3C, 4));
    }

    [Fact]
    public void DwordResultsReturnInDxAx()
    {
        var state = new MachineState();
        // The low word 0x0001 goes to AX and the high word 0xFFFE goes to DX.
        Win16Marshaller.WriteDwordReturn(ref state, 0xFFFE_0001);
        Assert.Equal(0x0001, state.AX);
        Assert.Equal(0xFFFE, state.DX);
        // Only the low word 0xFFFE counts, read as signed, so the 1 above it is dropped and the
        // result is -2.
        Assert.Equal(-2, Win16Marshaller.SignedWord(0x1_FFFE));
    }
}
