/*
 * Builds a six-pass translation pipeline and runs it over modules holding one function, then
 * checks the rewritten module and the diagnostics it returns. A clean run is expected to rewrite
 * register text, fill in a missing memory width, attach flag read and write sets, and build basic
 * blocks with labelled successor edges. A failing run must stop at its first diagnostic, leaving
 * BasicBlocks null. Every run gets a new pipeline with new pass instances.
 */
using Translator.IR;
using Translator.Transform;
using Xunit;
using static ChipShift64.Tests.CodeGenTests;

namespace ChipShift64.Tests;

public sealed class TranslationPipelineTests
{
    /// <summary>
    /// The passes are handed over in this order. The second test relies on the width passes running
    /// before NativeCompatibilityValidationPass: for ADD AX,BL followed by HLT, WidthMismatch is
    /// reported, not the unsupported HLT.
    /// </summary>
    private static TranslationPipeline Pipeline() => new(new RegisterNormalizationPass(), new OperandWidthNormalizationPass(),
        new ArithmeticWidthNormalizationPass(), new FlagSemanticsNormalizationPass(), new ControlFlowNormalizationPass(), new NativeCompatibilityValidationPass());

    /// <summary>
    /// Wraps the instructions in a single function F inside a module named test.asm, so the results
    /// are read back as module.Functions[0].
    /// </summary>
    private static IrModule Module(params IrInstruction[] instructions) => new("test.asm", [new IrFunction("F", instructions)]);

    [Fact]
    public void PassesNormalizeRegistersWidthsFlagsAndBlocks()
    {
        // The width is cleared both on the operand and on its Memory part, so no pass can copy it
        // from there; Word is expected below, matching the 16-bit AX on the other side of the MOV.
        var untyped = M(X86Register.BX) with { Width = null, Memory = M(X86Register.BX).Memory! with { Width = null } };
        // The source register's text is lowercase "ax", so the later check for "AX" shows that the
        // text was rewritten.
        var (module, diagnostics) = Pipeline().Run(Module(
            Op("MOV", untyped, R(X86Register.AX) with { Text = "ax" }), Op("CMP", R(X86Register.AX), R(X86Register.BX)),
            J("JE", BranchCondition.Equal, "L1"), Op("INC", R(X86Register.AX)), Op("LABEL", L("L1")), Op("RET")));
        // An empty list means every pass ran, including the one that builds the blocks.
        Assert.Empty(diagnostics);
        var f = module.Functions[0];
        Assert.Equal("AX", f.Instructions[0].Operands[1].Text);
        Assert.Equal(RegisterWidth.Word, f.Instructions[0].Operands[0].Memory!.Width);
        // CMP writes Carry along with its other flags, JE reads exactly Zero, and INC leaves Carry
        // out of what it writes.
        Assert.Contains(CpuFlag.Carry, f.Instructions[1].Semantics!.FlagsWritten);
        Assert.Equal([CpuFlag.Zero], f.Instructions[2].Semantics!.FlagsRead);
        Assert.DoesNotContain(CpuFlag.Carry, f.Instructions[3].Semantics!.FlagsWritten);
        // Worked edges: block_0 holds MOV, CMP and JE. Its taken edge goes to L1, and its false
        // edge goes to block_3, named after the index of INC. INC then falls through to L1, and
        // the block ending in RET adds no edge.
        Assert.Equal(["block_0:L1:true", "block_0:block_3:false", "block_3:L1:fallthrough"],
            f.BasicBlocks!.SelectMany(b => b.Successors).Select(e => $"{e.From}:{e.To}:{e.Kind}"));
        // Two adjacent target labels: the label-only start gives no block, and its edges reach the next.
        (module, _) = Pipeline().Run(Module(J("JE", BranchCondition.Equal, "L1"), Op("INC", R(X86Register.AX)), Op("LABEL", L("L1")),
            Op("LABEL", L("L2")), Op("INC", R(X86Register.AX)), Op("JMP", L("L2"))));
        // JE at index 0 and INC at index 1 give block_0 and block_1. L1 gets no block of its own,
        // so both edges that aim at it land on L2. JMP L2 gives L2 an unconditional edge to
        // itself.
        Assert.Equal(["block_0:L2:true", "block_0:block_1:false", "block_1:L2:fallthrough", "L2:L2:unconditional"],
            module.Functions[0].BasicBlocks!.SelectMany(b => b.Successors).Select(e => $"{e.From}:{e.To}:{e.Kind}"));
    }

    [Fact]
    public void FirstDiagnosticStopsThePipeline()
    {
        // The width mismatch stops the run before the unsupported HLT is validated or blocks are built.
        var (module, diagnostics) = Pipeline().Run(Module(Op("ADD", R(X86Register.AX), R(X86Register.BL)), Op("HLT")));
        // AX is 16 bits and BL is 8 bits, so exactly one diagnostic comes back, and it is the
        // width one.
        Assert.Equal("WidthMismatch", Assert.Single(diagnostics).Code);
        // BasicBlocks is still null, which shows that the block-building pass never ran.
        Assert.Null(module.Functions[0].BasicBlocks);
        // On its own, HLT gets through the width passes and is rejected by validation.
        var (_, unsupported) = Pipeline().Run(Module(Op("HLT")));
        Assert.Equal("UnsupportedOperation", Assert.Single(unsupported).Code);
        // A memory operand with no width, beside an immediate with none, is ambiguous.
        var untyped = M(X86Register.BX) with { Width = null, Memory = M(X86Register.BX).Memory! with { Width = null } };
        // The earlier MOV took its width from AX; here neither operand supplies one, so the width
        // is left undecided.
        var (_, ambiguous) = Pipeline().Run(Module(Op("MOV", untyped, I(5))));
        Assert.Equal("AmbiguousOperandWidth", Assert.Single(ambiguous).Code);
    }
}
