/*
 * Register names and widths; each width's numeric value equals its size in bits.
 */
namespace Translator.IR;

public enum RegisterWidth
{
    Byte = 8,
    Word = 16,
    Dword = 32
}

public enum X86Register
{
    AX, BX, CX, DX, SI, DI, BP, SP,
    CS, DS, ES, SS,
    AL, AH, BL, BH, CL, CH, DL, DH,
    EAX, EBX, ECX, EDX, ESI, EDI, EBP, ESP
}

public enum CallDistance
{
    Unspecified,
    Near,
    Far
}
