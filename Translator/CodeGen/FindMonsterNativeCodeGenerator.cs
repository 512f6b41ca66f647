/*
 * Turns the FindMonster IR function into a callable native routine whose data layout comes from a
 * FindMonsterContext instead of fixed constants. Generate checks the host and the function name,
 * then returns a delegate. Each call of that delegate builds a layout table from the context, then
 * generates and loads a fresh code body. It then maps a temporary 64 KiB stack segment on a free
 * selector, pushes the coordinates, dispatches the call and reads the result from AX.
 * GenerateArtifact produces the body without layout or binding, for callers that place and
 * relocate the bytes themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Translator.IR;
using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>Explicit FindMonster selector binding and far-list layout.</summary>
public sealed class FindMonsterContext
{
    /// <summary>
    /// Only memory is required, and a null memory throws here rather than at call time. The other
    /// arguments default to one fixed layout, so a caller overrides only the offsets that differ.
    /// </summary>
    public FindMonsterContext(
        SegmentMemory memory,
        ushort dataSegment,
        ushort gameStatePointerAddress = 0x1680,
        ushort gameStateMonsterListLengthOffset = 0x928,
        ushort gameStateMonsterListPointerOffset = 0x92e,
        ushort monsterSize = 0x0b,
        ushort monsterXOffset = 0x01,
        ushort monsterYOffset = 0x03)
    {
        Memory = memory ?? throw new ArgumentNullException(nameof(memory));
        DataSegment = dataSegment;
        GameStatePointerAddress = gameStatePointerAddress;
        GameStateMonsterListLengthOffset = gameStateMonsterListLengthOffset;
        GameStateMonsterListPointerOffset = gameStateMonsterListPointerOffset;
        MonsterSize = monsterSize;
        MonsterXOffset = monsterXOffset;
        MonsterYOffset = monsterYOffset;
    }

    public SegmentMemory Memory { get; }
    public ushort DataSegment { get; }
    public ushort GameStatePointerAddress { get; }
    public ushort GameStateMonsterListLengthOffset { get; }
    public ushort GameStateMonsterListPointerOffset { get; }
    public ushort MonsterSize { get; }
    public ushort MonsterXOffset { get; }
    public ushort MonsterYOffset { get; }
}

/// <summary>Generates a native FindMonster body that runs with an explicit addressing layout.</summary>
public static class FindMonsterCodeGenerator
{
    public const string RuntimeHelperSymbol = "__win16_read_word";

    public static NativeFindMonster Generate(IrFunction function)
    {
        ArgumentNullException.ThrowIfNull(function);
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException(
                "FindMonster native lowering currently targets AMD64 hosts.");
        if (!function.Name.Equals(nameof(FindMonster), StringComparison.Ordinal))
            throw new ArgumentException("Expected the FindMonster function.", nameof(function));
        GenerateArtifact(function, X64Abi.Windows);

        // Everything below runs on each call, not once in Generate, so a changed context layout
        // takes effect on the next call at the cost of regenerating code every time.
        short FindMonster(FindMonsterContext context, short x, short y)
        {
            // Each key names a field the body generator addresses. The far list pointer is split
            // into its offset word and, two bytes later, its segment word, so with the default
            // 0x92e the offset is read at 0x92e and the segment at 0x930.
            var layout = new Dictionary<string, int>
            {
                ["GameStatePtr"] = context.GameStatePointerAddress,
                ["MonsterListLen"] = context.GameStateMonsterListLengthOffset,
                ["MonsterListPtr+FarPtr.Off"] = context.GameStateMonsterListPointerOffset,
                ["MonsterListPtr+FarPtr.Seg"] = context.GameStateMonsterListPointerOffset + 2,
                ["Monster.x"] = context.MonsterXOffset,
                ["Monster.y"] = context.MonsterYOffset,
                ["Monster_size"] = context.MonsterSize,
            };
            var generatedArtifact = new Win16BodyCodeGenerator().Generate(function, X64Abi.Windows, layout);
            using var body = new NativeWin16Body(generatedArtifact);
            var memory = context.Memory;
            ushort stackSelector = 0xfffe;
            // Searches downward from 0xfffe for a selector that is not yet mapped. For example,
            // with 0xfffe and 0xfffd taken it settles on 0xfffc. Reaching 0 throws, so selector 0
            // is never used.
            while (memory.TryGetSegment(stackSelector, out _))
            {
                stackSelector--;
                if (stackSelector == 0)
                    throw new InvalidOperationException("No free selector for the FindMonster stack.");
            }
            memory.Map(new Win16Segment(stackSelector, 0x10000, true, true));
            try
            {
                // SP starts at 0xff00 inside the fresh stack segment, and CS matches the segment
                // of the code address registered below.
                var state = new MachineState
                {
                    DS = context.DataSegment, SS = stackSelector, SP = 0xff00, CS = 0x3000,
                };
                var dispatcher = new Win16CallDispatcher();
                body.Register(dispatcher, memory, nameof(FindMonster),
                    new Win16CodeAddress(0x3000, 0x100), function.EntryDistance,
                    null);
                // y is pushed before x, so x ends nearest the stack pointer as the first argument.
                Win16Stack.Push(ref state, memory, unchecked((ushort)y));
                Win16Stack.Push(ref state, memory, unchecked((ushort)x));
                dispatcher.Call(ref state, memory, nameof(FindMonster), function.EntryDistance);
                // The 16-bit result in AX is reinterpreted as signed, so 0xffff comes back as -1.
                return unchecked((short)state.AX);
            }
            finally
            {
                // Unmapping in finally frees the selector even when the call throws, so repeated
                // calls don't use up selectors.
                memory.Unmap(stackSelector);
            }
        }

        return FindMonster;
    }

    /// <summary>Returns a position-independent FindMonster code body.</summary>
    public static MachineCodeArtifact GenerateArtifact(IrFunction function, X64Abi abi)
    {
        ArgumentNullException.ThrowIfNull(function);
        if (!function.Name.Equals("FindMonster", StringComparison.Ordinal))
            throw new ArgumentException("Expected the FindMonster function.", nameof(function));
        if (abi != X64Abi.Windows)
            throw new NotSupportedException(
                "Relocatable FindMonster artifacts currently use the Windows AMD64 ABI.");
        return new Win16BodyCodeGenerator().Generate(function, abi);
    }
}
