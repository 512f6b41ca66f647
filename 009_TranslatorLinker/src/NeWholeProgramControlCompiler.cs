using System.Globalization;
using Translator.Analysis;
using Translator.Binary;
using Translator.CodeGen;
using Translator.IR;
using Translator.Transform;
using Win16_Runtime;

namespace Translator.Linker;

public static class NeWholeProgramControlCompiler
{
    /// <summary>
    /// Offset only, so labels are unique only within one segment.
    /// </summary>
    private static string Label(NeBinaryAddress a) => $"L_{a.Offset:X4}";
    private static string Symbol(NeBinaryAddress a) => $"flow_{a.SegmentIndex:X4}_{a.Offset:X4}";
    /// <summary>
    /// Segment fills the high 16 bits: segment 2, offset 0x10 packs to 0x00020010.
    /// </summary>
    private static uint Pack(Win16CodeAddress a) => ((uint)a.Segment << 16) | a.Offset;
    private static readonly SourceLocation _synthetic = new("NE:control-link", 0);
    internal static IrOperand ix(uint value) => new("Immediate", value.ToString(CultureInfo.InvariantCulture),RegisterWidth.Dword, null,null, value);
    /// <summary>
    /// Keeps source fields but clears prefix, condition, cleanup and indirect target, making the
    /// transfer unconditional.
    /// </summary>
    internal static IrInstruction iy(ushort form, IrOperand operand, IrInstruction? source=null,
        CallDistance distance = CallDistance.Unspecified) =>(source??new IrInstruction("FLOW",[operand],_synthetic,
        "Native original-address transfer")) with
            { Operation = "FLOW", Operands=[operand], ReturnCleanup=null, ControlEffect=(NativeControlEffect)form,CallDistance=distance, IndirectTransfer=null,
            Prefix = RepeatPrefix.None, Condition = BranchCondition.None };
    internal static IrInstruction iz(NeBinaryAddress target)=>
        iy(0,ix(target.Offset) with{Width=RegisterWidth.Word},distance:CallDistance.Near);
}
