/*
 * Carries out two x86 instruction helpers directly on a MachineState passed by ref: the string
 * operations LODS, MOVS, STOS, SCAS and CMPS over SegmentMemory, with or without a repeat prefix,
 * and DIV/IDIV at 8, 16 or 32 bits. String reads and writes memory at DS:SI and ES:DI and advances
 * those registers. Divide reads and writes only AX/DX or EAX/EDX. Both throw before touching any
 * state when they get an unknown operation, prefix or width, and Divide also throws on a zero
 * divisor or an oversized quotient.
 */
namespace Win16_Runtime;
using Translator.IR;

/// <summary>
/// Optional, dependency-free semantics for translator-owned helper
/// operations that intentionally stop at a general runtime service boundary.
/// </summary>
public static class Win16InstructionServices
{
    /// <summary>
    /// Executes the x86 string operation against the flat segment-backed
    /// memory model. CX is interpreted as the active address-size count and
    /// is decremented once for every emitted repeat iteration.
    /// </summary>
    public static void String(
        ref MachineState state, SegmentMemory memory, ushort operation,
        RepeatPrefix prefix)
    {
        // These codes are ordered so later range tests can pick the index registers: codes 0..3
        // and 7..8 advance SI, and codes 2..8 advance DI. Only the byte form of SCAS exists.
        const ushort lodsb = 0, lodsw = 1, movsb = 2, movsw = 3, stosb = 4,
            stosw = 5, scasb = 6, cmpsb = 7, cmpsw = 8;
        // ZF and DF bit positions within Flags.
        const ushort flagZero = 0x0040, flagDirection = 0x0400;
        if (operation > cmpsw || !Enum.IsDefined(prefix))
        {
            throw new NotSupportedException(
                "Unknown string helper operation/prefix.");
        }
        bool repeat = prefix != RepeatPrefix.None;
        int width = operation is lodsw or movsw or stosw or cmpsw ? 2 : 1;
        // Without a prefix the body runs exactly once; with a prefix and CX already zero it never
        // runs.
        while (!repeat || state.CX != 0)
        {
            // With DF set the registers walk downward, so MOVSW moves SI and DI by -2 per step.
            int stride = (state.Flags & flagDirection) != 0 ? -width : width;
            switch (operation)
            {
                case lodsb:
                    // LODSB replaces only AL and keeps AH.
                    state.AX = (ushort)((state.AX & 0xFF00)
                        | memory.ReadByte(state.DS, state.SI));
                    break;
                case lodsw:
                    state.AX = memory.ReadWord(state.DS, state.SI);
                    break;
                case movsb:
                    memory.WriteByte(state.ES, state.DI,
                        memory.ReadByte(state.DS, state.SI));
                    break;
                case movsw:
                    memory.WriteWord(state.ES, state.DI,
                        memory.ReadWord(state.DS, state.SI));
                    break;
                case stosb:
                    memory.WriteByte(state.ES, state.DI, (byte)state.AX);
                    break;
                case stosw:
                    memory.WriteWord(state.ES, state.DI, state.AX);
                    break;
                case scasb:
                case cmpsb:
                case cmpsw:
                    // SCASB compares AL against ES:DI, while CMPS compares DS:SI against ES:DI;
                    // both set flags as for left minus right.
                    ushort first = operation != scasb
                        ? (width == 1
                            ? memory.ReadByte(state.DS, state.SI)
                            : memory.ReadWord(state.DS, state.SI))
                        : (ushort)(byte)state.AX;
                    uint left = first;
                    uint right = width == 1
                        ? memory.ReadByte(state.ES, state.DI)
                        : memory.ReadWord(state.ES, state.DI);
                    uint mask = (uint)(width == 1 ? 0xFF : 0xFFFF);
                    uint sign = (uint)(width == 1 ? 0x80 : 0x8000);
                    uint result = (left - right) & mask;
                    // Sets CF on borrow, PF from the parity of the low byte only, plus AF, ZF, SF
                    // and OF. For example, bytes 0x01 - 0x02 give 0xFF: CF, PF, AF and SF are set,
                    // while ZF and OF are clear.
                    ushort flags = (ushort)(
                        (left < right ? 1 : 0)
                        | (((0x6996 >> (int)((result ^ result >> 4) & 0xF)) & 1) == 0 ? 4 : 0)
                        | (((left ^ right ^ result) & 0x10) != 0 ? 0x10 : 0)
                        | (result == 0 ? 0x40 : 0)
                        | ((result & sign) != 0 ? 0x80 : 0)
                        | (((left ^ right) & (left ^ result) & sign) != 0 ? 0x800 : 0));
                    // Only the six arithmetic flags are replaced; DF and every other bit are kept.
                    state.Flags = (ushort)(state.Flags & ~(1 | 4 | 0x10 | 0x40 | 0x80 | 0x800) | flags);
                    break;
            }
            if (operation < stosb || operation >= cmpsb)
            {
                state.SI = (ushort)(state.SI + stride);
            }
            if (operation >= movsb)
            {
                state.DI = (ushort)(state.DI + stride);
            }
            if (!repeat)
            {
                break;
            }
            // CX is decremented before the ZF test, so a match found on the last element still
            // leaves CX at zero.
            state.CX--;
            // REPNE stops once ZF is set; any other repeat prefix stops once ZF is clear.
            if (operation >= scasb && (prefix == RepeatPrefix.Repne)
                == ((state.Flags & flagZero) != 0))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Applies the reusable unsigned/signed DIV and IDIV rule. <paramref name="form"/>
    /// contains the operand width in bits 0..7 and the signed-form flag in bit 8.
    /// </summary>
    public static void Divide(ref MachineState state, uint divisor, ushort form)
    {
        const int width8 = 8, width16 = 16, width32 = 32;
        // For example, form 0x0110 means a signed 16-bit divide.
        int bits = form & 0xFF;
        if (bits is not (width8 or width16 or width32))
        {
            throw new NotSupportedException("Unsupported division width.");
        }
        ulong widthMask = (ulong)(bits == width32 ? uint.MaxValue
            : (1UL << bits) - 1);
        divisor &= (uint)widthMask;
        // The dividend is twice the operand width: AX for 8 bits, DX:AX for 16 bits, EDX:EAX for
        // 32 bits. For example, DX=1 and AX=0 give 0x10000.
        ulong unsigned = bits switch
        {
            width8 => state.AX,
            width16 => (uint)(state.AX | (state.DX << 16)),
            _ => state.EAX | ((ulong)state.EDX << 32),
        };
        ulong quotient;
        ulong remainder;
        if ((form & (1 << 8)) == 0)
        {
            if (divisor == 0) throw new DivideByZeroException();
            quotient = unsigned / divisor;
            remainder = unsigned % divisor;
            // The quotient must fit the operand width: 0x10000 / 1 at 16 bits exceeds 0xFFFF and
            // faults.
            if (quotient > widthMask) throw new OverflowException(
                "Win16 divide quotient overflow.");
        }
        else
        {
            // Sign-extends the dividend from its double width and the divisor from the operand
            // width.
            long signedDividend = bits switch
            {
                width8 => (short)unsigned,
                width16 => (int)unsigned,
                _ => (long)unsigned,
            };
            long signedDivisor = bits switch
            {
                width8 => (sbyte)divisor,
                width16 => (short)divisor,
                _ => (int)divisor,
            };
            if (signedDivisor == 0) throw new DivideByZeroException();
            // Only the 32-bit form can reach this, and there the host division itself would
            // overflow.
            if (signedDividend == long.MinValue && signedDivisor == -1)
            {
                throw new OverflowException("Win16 divide quotient overflow.");
            }
            long rawQuotient = signedDividend / signedDivisor;
            long rawRemainder = signedDividend % signedDivisor;
            // C# division truncates toward zero and gives the remainder the dividend's sign, as
            // IDIV does. At 8 bits the quotient must lie in -128..127, so 256 / 2 faults.
            long bound = 1L << (bits - 1);
            if (rawQuotient < -bound || rawQuotient >= bound)
            {
                throw new OverflowException("Win16 divide quotient overflow.");
            }
            quotient = unchecked((ulong)rawQuotient);
            remainder = unchecked((ulong)rawRemainder);
        }
        if (bits == width8)
        {
            // AL receives the quotient and AH the remainder, so AX=7 divided by 2 leaves
            // AX=0x0103.
            state.AX = (ushort)(((remainder & 0xFF) << 8) | (quotient & 0xFF));
        }
        else if (bits == width16)
        {
            state.AX = (ushort)quotient;
            state.DX = (ushort)remainder;
        }
        else
        {
            state.EAX = (uint)quotient;
            state.EDX = (uint)remainder;
        }
    }
}
