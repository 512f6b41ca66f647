using System;
using Iced.Intel;
using Translator.Analysis;
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Linker;

public static class NeInstructionCoverageBuilder
{
    /// <summary>
    /// Describes operand n as a string: memory operands give their size in bits, register operands
    /// give bit size and register name (a 2-byte AX gives "Register:16:AX"), and any other kind
    /// gives the operand kind's name.
    /// </summary>
    private static string OperandWidth(Iced.Intel.Instruction ins, int n)
    {
        Iced.Intel.OpKind kind=ins.GetOpKind(n);
        return kind==Iced.Intel.OpKind.Memory ?
            "Memory:"+(Iced.Intel.MemorySizeExtensions.GetSize(ins.MemorySize)*8):
            kind==Iced.Intel.OpKind.Register?"Register:"+(Iced.Intel.RegisterExtensions.GetSize(ins.GetOpRegister(n))*8)+":"+ins.GetOpRegister(n):kind.ToString();
    }

    private static string Prefixes(string bytesHex)
    {
        var bytes=Convert.FromHexString(bytesHex);
        int count=0;
        // Counts leading segment-override, size-override, lock and repeat prefix bytes and stops
        // at the first other byte, so "2E8B07" yields "2E".
        while(count<bytes.Length && bytes[count] is 0x26 or 0x2E or 0x36 or 0x3E or 0x64 or 0x65 or 0x66 or 0x67 or 0xF0 or 0xF2 or 0xF3)
        {
            count++;
        }
        return Convert.ToHexString(bytes.AsSpan(0,count));
    }
}

/// <summary>
/// As a positional record, equality compares all six components, each by its own equality.
/// </summary>
public sealed record NeCompiledFunction(NeBinaryAddress Address,string Name,string NativeSymbol,int NativeOffset,Translator.IR.CallDistance Distance,Translator.CodeGen.MachineCodeArtifact Code);
