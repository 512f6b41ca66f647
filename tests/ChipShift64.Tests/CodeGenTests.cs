/*
 * Builds small IR functions with the R, I, M, L, Op and J helpers and generates x86-64 code from
 * them. The code is run in this process against a SegmentMemory and a MachineState, with calls
 * routed through a Win16CallDispatcher. The tests check the results in memory, registers, SP and
 * the carry flag. They cover a generated procedure with branches, memory and a near call, far
 * argument cleanup, a call thunk, and two specialised generators. A last test checks that an
 * instruction with no lowering is refused before anything runs.
 */
using System.Runtime.InteropServices;
using Translator.CodeGen;
using Translator.IR;
using Win16_Runtime;
using Xunit;

namespace ChipShift64.Tests;

/// <summary>A test that runs generated x86-64 machine code in this process.</summary>
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        // Skip is set when the attribute is built, so xUnit reports these tests as skipped on Arm
        // rather than running them.
        if (RuntimeInformation.ProcessArchitecture is Architecture.Arm or Architecture.Arm64)
            Skip = "Runs generated x86-64 code in-process, which an Arm machine cannot execute.";
    }
}

public sealed class CodeGenTests
{
    /// <summary>
    /// Only Data and Stack are mapped as segments in Machine; Code serves only as the selector in
    /// the dispatcher's code addresses.
    /// </summary>
    private const ushort Code = 0x10, Data = 0x20, Stack = 0x30;
    /// <summary>
    /// Every instruction shares this one location, so the refusal test can compare it by value.
    /// </summary>
    private static readonly SourceLocation Src = new("test.asm", 1);

    /// <summary>
    /// Any register in the AL to DH range is treated as Byte and every other one as Word, so a
    /// 32-bit operand has to be built by hand, as EDX is in the first test.
    /// </summary>
    internal static IrOperand R(X86Register r) =>
        new("Register", r.ToString(), r >= X86Register.AL && r <= X86Register.DH ? RegisterWidth.Byte : RegisterWidth.Word, null, r);
    internal static IrOperand I(long value) => new("Immediate", value.ToString(), null, null, null, value);
    /// <summary>
    /// Memory operands are always Word. The base register, displacement and symbol are each
    /// optional.
    /// </summary>
    internal static IrOperand M(X86Register? b, int disp = 0, string? symbol = null) =>
        new("Memory", "[mem]", RegisterWidth.Word, new MemoryReference("mem", RegisterWidth.Word, null, b, null, disp, symbol));
    internal static IrOperand L(string label) => new("Label", label);
    internal static IrInstruction Op(string op, params IrOperand[] operands) => new(op, operands, Src, op);
    /// <summary>
    /// The label operand is the only operand, and the condition is carried separately for the
    /// generator to lower.
    /// </summary>
    internal static IrInstruction J(string op, BranchCondition c, string label) => new(op, [L(label)], Src, op, Condition: c);

    private static (SegmentMemory Memory, MachineState State) Machine()
    {
        var memory = new SegmentMemory();
        foreach (var selector in new[] { Data, Stack }) memory.Map(memory.CreateSegment(selector));
        // BX starts at 0x100, so [BX+2], [BX+4] and [BX+6] address Data:0x102 to 0x106, and SP
        // 0x1000 is the value each test expects back.
        return (memory, new MachineState { CS = Code, DS = Data, SS = Stack, SP = 0x1000, BX = 0x100 });
    }

    /// <summary>
    /// Generated bodies always use the Windows ABI. The targets map resolves a Symbol CALL to a
    /// code address.
    /// </summary>
    private static MachineCodeArtifact Generate(IrFunction function, IReadOnlyDictionary<string, Win16CodeAddress>? targets = null) =>
        new Win16BodyCodeGenerator().Generate(function, X64Abi.Windows, null, null, targets);

    [X64Fact]
    public void GeneratedProcedureRunsWithBranchesMemoryAndNearCall()
    {
        // Helper(value) near: AX = value + value, removes its 2 argument bytes.
        var helper = new IrFunction("Helper", [Op("MOV", R(X86Register.AX), M(null, symbol: "value")), Op("ADD", R(X86Register.AX), R(X86Register.AX))],
            Arguments: [new IrArgument("value", RegisterWidth.Word, 0)], EntryDistance: CallDistance.Near, SavesDataSegment: false);
        // AX = 5 + [0x102], which is 7, giving 12, stored at 0x104. AX is then pushed as Helper's
        // argument, and Helper's result 24 is stored at 0x106.
        var body = new List<IrInstruction>
        {
            Op("MOV", R(X86Register.AX), I(5)), Op("ADD", R(X86Register.AX), M(X86Register.BX, 2)), Op("MOV", M(X86Register.BX, 4), R(X86Register.AX)),
            Op("PUSH", R(X86Register.AX)), new("CALL", [new IrOperand("Symbol", "Helper")], Src, "call Helper", CallDistance: CallDistance.Near),
            Op("MOV", M(X86Register.BX, 6), R(X86Register.AX)),
        };
        // Each branch must be taken; falling through reaches FAULT, which fails the call.
        var n = 0;
        // Each use gets a fresh label ok0, ok1 and so on, so repeated branches never share a
        // target.
        void Taken(string op, BranchCondition c) { var label = "ok" + n++; body.AddRange([J(op, c, label), Op("FAULT"), Op("LABEL", L(label))]); }
        void Compare(long left, long right) => body.AddRange([Op("MOV", R(X86Register.AX), I(left)), Op("CMP", R(X86Register.AX), I(right))]);
        // As 16-bit values, 0xFFFF is -1 when signed, so it is less than 1, but it is 65535 when
        // unsigned, so it is above 1.
        Compare(0xFFFF, 1); Taken("JL", BranchCondition.Less); Taken("JA", BranchCondition.Above); Taken("JNE", BranchCondition.NotEqual);
        // 1 - 2 gives 0xFFFF, which sets Sign as well as Carry, so JS is taken too.
        Compare(1, 2); Taken("JB", BranchCondition.Below); Taken("JBE", BranchCondition.BelowOrEqual); Taken("JLE", BranchCondition.LessOrEqual); Taken("JS", BranchCondition.Sign);
        Compare(3, 3); Taken("JE", BranchCondition.Equal); Taken("JAE", BranchCondition.AboveOrEqual); Taken("JGE", BranchCondition.GreaterOrEqual); Taken("JNS", BranchCondition.NotSign);
        // 4 - 3 gives 1 with no signed overflow, so JNO is taken.
        Compare(4, 3); Taken("JG", BranchCondition.Greater); Taken("JNO", BranchCondition.NotOverflow);
        // 0x7FFF + 1 = 0x8000 crosses the signed limit and sets Overflow. AX keeps 0x8000, which
        // the final assertion checks.
        body.AddRange([Op("MOV", R(X86Register.AX), I(0x7FFF)), Op("ADD", R(X86Register.AX), I(1))]); Taken("JO", BranchCondition.Overflow);
        // LOOP runs the body three times, so DX ends at 3 and CX at 0, which makes the JCXZ that
        // follows taken.
        body.AddRange([Op("MOV", R(X86Register.CX), I(3)), Op("LABEL", L("top")), Op("INC", R(X86Register.DX)), J("LOOP", BranchCondition.Loop, "top")]);
        Taken("JCXZ", BranchCondition.CounterZero);
        // A high byte register and a 32-bit register each reach their own state fields.
        body.AddRange([Op("MOV", R(X86Register.BH), I(2)), Op("ADD", new IrOperand("Register", "EDX", RegisterWidth.Dword, null, X86Register.EDX), I(0x20000))]);
        // STC sets the carry that the Flags & 1 assertion reads back, bit 0 being the x86 carry
        // flag.
        body.AddRange([Op("STC"), Op("RETF")]);
        var main = new IrFunction("Main", body, Arguments: [], EntryDistance: CallDistance.Far) { ExplicitFrame = true };

        var (memory, state) = Machine();
        // This is the word read through [BX+2] in the first instruction of Main.
        memory.WriteWord(Data, 0x102, 7);
        var dispatcher = new Win16CallDispatcher();
        using var helperBody = new NativeWin16Body(Generate(helper));
        // Helper's target address matches its registration on the next line, so the CALL in Main
        // reaches the generated helper.
        using var mainBody = new NativeWin16Body(Generate(main, new Dictionary<string, Win16CodeAddress> { ["Helper"] = new(Code, 0x200) }));
        helperBody.Register(dispatcher, memory, "Helper", new(Code, 0x200), CallDistance.Near);
        mainBody.Register(dispatcher, memory, "Main", new(Code, 0x100), CallDistance.Far);
        dispatcher.Call(ref state, memory, "Main", CallDistance.Far);

        // 5 + 7, stored through [BX+4].
        Assert.Equal(12, memory.ReadWord(Data, 0x104));
        // Helper doubles its 12 argument.
        Assert.Equal(24, memory.ReadWord(Data, 0x106));
        // BH set to 2 replaces the 0x01 high byte of BX 0x100, giving 0x200. EDX is the 3 from the
        // loop plus 0x20000. CX is left at 0 by LOOP.
        Assert.Equal((0x8000, 0, 0x20003u, 0x200), (state.AX, state.CX, state.EDX, state.BX));
        // SP is back at its start, so the pushed argument and both calls were fully unwound.
        Assert.Equal(0x1000, state.SP);
        Assert.Equal(1, state.Flags & 1);
    }

    [X64Fact]
    public void ExecutableFunctionReadsFarArgumentsAndReturnsCleanup()
    {
        // b is at offset 0 and a at 2, so the value pushed last is b. With 10 then 3 pushed, AX =
        // 10 - 3 = 7.
        var function = new IrFunction("Sub", [Op("MOV", R(X86Register.AX), M(null, symbol: "a")), Op("SUB", R(X86Register.AX), M(null, symbol: "b"))],
            Arguments: [new IrArgument("a", RegisterWidth.Word, 2), new IrArgument("b", RegisterWidth.Word, 0)], SavesDataSegment: false);
        var (memory, state) = Machine();
        var dispatcher = new Win16CallDispatcher();
        using var executable = new ExecutableWin16Function(Generate(function));
        executable.Register(dispatcher, "Sub", new(Code, 0x300), CallDistance.Far);
        Win16Stack.Push(ref state, memory, 10);
        Win16Stack.Push(ref state, memory, 3);
        dispatcher.Call(ref state, memory, "Sub", CallDistance.Far);
        Assert.Equal(7, state.AX);
        // The two pushed words were removed on return, so SP comes back from 0xFFC to 0x1000.
        Assert.Equal(0x1000, state.SP);
    }

    [X64Fact]
    public void CallThunkEntersTheDispatcher()
    {
        var (memory, state) = Machine();
        state.CS = Code;
        var dispatcher = new Win16CallDispatcher();
        // The handler sets AX and returns 0.
        dispatcher.Register("Target", new(Code, 0x400), CallDistance.Near, (ref MachineState s, SegmentMemory m, Win16CallDispatcher d, Win16CallContext c) => { s.AX = 42; return 0; });
        var call = new IrInstruction("CALL", [new IrOperand("Symbol", "Target")], Src, "call Target", CallDistance: CallDistance.Near);
        // The thunk uses the host's ABI because it is invoked directly from this process.
        using var thunk = Win16CallThunkGenerator.Generate(call, dispatcher, memory, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? X64Abi.Windows : X64Abi.SystemV);
        thunk.Invoke(ref state);
        Assert.Equal(42, state.AX);
        Assert.Equal(0x1000, state.SP);
    }

    [X64Fact]
    public void GrowArrayBodyDoublesTheCountInMemory()
    {
        var function = new IrFunction("GrowArray", [Op("MOV", R(X86Register.AX), M(X86Register.BX)), Op("SHL", R(X86Register.AX), I(1)), Op("MOV", M(X86Register.BX), R(X86Register.AX))],
            Arguments: [], SavesDataSegment: false);
        var (memory, state) = Machine();
        memory.WriteWord(Data, 0x100, 21);
        var grow = GrowArrayCodeGenerator.Generate(function);
        // The initial [BX] of 21 is shifted left once to give 42. The cleanup is 0 because the
        // function takes no arguments.
        var cleanup = grow(new GrowArrayContext(new Win16CallDispatcher()), ref state, memory);
        Assert.Equal(42, memory.ReadWord(Data, 0x100));
        Assert.Equal((0, 0x1000), (cleanup, state.SP));
    }

    [X64Fact]
    public void FindMonsterSearchesTheFarMonsterList()
    {
        // BX = game state; ES:SI = monster list; returns the index of the monster at (x, y), or -1.
        var body = new List<IrInstruction>
        {
            Op("MOV", R(X86Register.BX), M(null, symbol: "GameStatePtr")), Op("MOV", R(X86Register.CX), M(X86Register.BX, symbol: "MonsterListLen")),
            Op("LES", R(X86Register.SI), M(X86Register.BX, symbol: "MonsterListPtr+FarPtr.Off")), Op("MOV", R(X86Register.AX), I(0)),
            Op("LABEL", L("next")), J("JCXZ", BranchCondition.CounterZero, "none"),
            Op("MOV", R(X86Register.DX), M(X86Register.SI, symbol: "Monster.x") with { Memory = M(X86Register.SI, symbol: "Monster.x").Memory! with { Segment = "ES" } }),
            Op("CMP", R(X86Register.DX), M(null, symbol: "x")), J("JNE", BranchCondition.NotEqual, "skip"),
            Op("MOV", R(X86Register.DX), M(X86Register.SI, symbol: "Monster.y") with { Memory = M(X86Register.SI, symbol: "Monster.y").Memory! with { Segment = "ES" } }),
            Op("CMP", R(X86Register.DX), M(null, symbol: "y")), J("JE", BranchCondition.Equal, "done"),
            Op("LABEL", L("skip")), Op("ADD", R(X86Register.SI), new IrOperand("Symbol", "Monster_size")), Op("INC", R(X86Register.AX)), Op("DEC", R(X86Register.CX)), Op("JMP", L("next")),
            Op("LABEL", L("none")), Op("MOV", R(X86Register.AX), I(-1)), Op("LABEL", L("done")),
        };
        // x is at offset 0 and y at 2, so find(context, 4, 9) supplies x = 4 and y = 9.
        var function = new IrFunction("FindMonster", body, Arguments: [new IrArgument("x", RegisterWidth.Word, 0), new IrArgument("y", RegisterWidth.Word, 2)]);
        var memory = new SegmentMemory();
        memory.Map(memory.CreateSegment(Data));
        memory.Map(memory.CreateSegment(0x50));
        // GameStatePtr's word at Data:0x1680 gives BX = 0x2000. The list length and the far list
        // pointer sit at fixed offsets from it.
        memory.WriteWord(Data, 0x1680, 0x2000);
        // Two records to search, so CX starts at 2.
        memory.WriteWord(Data, 0x2000 + 0x928, 2);
        // ES:SI becomes 0x50:0x10, the start of the list in the second mapped segment.
        memory.WriteFarPointer(Data, 0x2000 + 0x92E, new FarPointer(0x10, 0x50));
        // These two words, at Monster_size past the list start, are the x and y of the second
        // record, so a match returns index 1.
        memory.WriteWord(0x50, 0x10 + 0x0B + 1, 4);
        memory.WriteWord(0x50, 0x10 + 0x0B + 3, 9);
        var find = FindMonsterCodeGenerator.Generate(function);
        var context = new FindMonsterContext(memory, Data);
        Assert.Equal(1, find(context, 4, 9));
        // No record has y = 8, so CX reaches 0, JCXZ jumps to none, and AX becomes -1.
        Assert.Equal(-1, find(context, 4, 8));
    }

    [Fact]
    public void InstructionWithoutLoweringIsRefused()
    {
        var function = new IrFunction("Halt", [Op("MOV", R(X86Register.AX), I(1)), Op("HLT")], Arguments: []);
        // Generation fails on HLT before any code runs, which is why this is a plain Fact.
        var error = Assert.Throws<UnsupportedInstructionException>(() => Generate(function));
        Assert.Equal(("Halt", "HLT", Src), (error.FunctionName, error.Operation, error.Location));
    }
}
