/*
 * Derives the flag-dataflow summary of one IR instruction for the normalization pass from its
 * upper-cased operation and any branch condition. It produces three flag sets: flags read, flags
 * written and flags left undefined. It also picks an operand width, keeps any conditional effects
 * the instruction already carried, and returns everything as a new InstructionSemantics.
 * Unrecognised operations read, write and leave undefined nothing.
 */
using Translator.IR;
namespace Translator.Transform;
public sealed partial class FlagSemanticsNormalizationPass
{
    /// <summary>
    /// The flags an instruction reads and writes, from its operation and branch condition. The
    /// width is the first operand width, else the one the instruction already carried.
    /// </summary>
    private static InstructionSemantics Describe(IrInstruction instruction)
    {
        // Upper-casing lets "add" and "ADD" match the same case below.
        var op=instruction.Operation.ToUpperInvariant();
        // A recognised branch condition decides the read set on its own; the operation is
        // consulted only when the condition is absent or is one not listed here. For example, a JE
        // reads only Zero, and a RCL with no condition reads Carry.
        CpuFlag[] read=instruction.Condition switch
        {
            BranchCondition.Equal or BranchCondition.NotEqual=>[CpuFlag.Zero],
            BranchCondition.Below or BranchCondition.AboveOrEqual=>[CpuFlag.Carry],
            BranchCondition.BelowOrEqual or BranchCondition.Above=>[CpuFlag.Carry,CpuFlag.Zero],
            BranchCondition.Less or BranchCondition.GreaterOrEqual=>[CpuFlag.Sign,CpuFlag.Overflow],
            BranchCondition.LessOrEqual or BranchCondition.Greater=>[CpuFlag.Zero,CpuFlag.Sign,CpuFlag.Overflow],
            BranchCondition.Sign or BranchCondition.NotSign=>[CpuFlag.Sign],
            BranchCondition.Overflow or BranchCondition.NotOverflow=>[CpuFlag.Overflow],
            _=>op switch
            {
                "ADC" or "SBB" or "RCL" or "RCR" or "CMC"=>[CpuFlag.Carry],
                "MOVSB" or "MOVSW" or "LODSB" or "LODSW" or "STOSB" or "STOSW" or "SCASB" or "CMPSB" or "CMPSW"=>[CpuFlag.Direction],
                _=>[]
            }
        };
        // INC and DEC leave Carry out, and CMC both reads and writes Carry. Only the ADD and SUB
        // family adds AuxiliaryCarry to _arithmeticFlags; the logic and shift group instead lists
        // it as undefined.
        CpuFlag[] written=op switch
        {
            "ADD" or "ADC" or "SUB" or "SBB" or "CMP" or "NEG" or "SCASB" or "CMPSB" or "CMPSW"=>[.._arithmeticFlags,CpuFlag.AuxiliaryCarry],
            "AND" or "OR" or "XOR" or "TEST" or "SHL" or "SHR" or "SAR"=>_arithmeticFlags,
            "INC" or "DEC"=>[CpuFlag.Zero,CpuFlag.Sign,CpuFlag.Overflow,CpuFlag.Parity,CpuFlag.AuxiliaryCarry],
            "RCL" or "RCR" or "MUL" or "IMUL"=>[CpuFlag.Carry,CpuFlag.Overflow],
            "CLC" or "STC" or "CMC"=>[CpuFlag.Carry],
            "CLD" or "STD"=>[CpuFlag.Direction],
            _=>[]
        };
        // DIV and IDIV write nothing here but leave every arithmetic flag, plus AuxiliaryCarry,
        // undefined.
        CpuFlag[] undefined=op switch
        {
            "AND" or "OR" or "XOR" or "TEST" or "SHL" or "SHR" or "SAR"=>[CpuFlag.AuxiliaryCarry],
            "MUL" or "IMUL"=>[CpuFlag.Zero,CpuFlag.Sign,CpuFlag.Parity,CpuFlag.AuxiliaryCarry],
            "DIV" or "IDIV"=>[.._arithmeticFlags,CpuFlag.AuxiliaryCarry],
            _=>[]
        };
        // For a Word register with an Immediate whose width is null, the width is Word. If no
        // operand has a width, the earlier semantics' width is used, or null when there is none.
        var width=instruction.Operands.Select(o=>o.Width).FirstOrDefault(w=>w.HasValue)??instruction.Semantics?.OperandWidth;
        // ConditionalEffects is copied over rather than recomputed, so a second call keeps what an
        // earlier pass attached.
        return new InstructionSemantics(width,read,written){UndefinedFlags=undefined,ConditionalEffects=instruction.Semantics?.ConditionalEffects};
    }
}
