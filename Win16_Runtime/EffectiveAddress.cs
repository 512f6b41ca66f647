/*
 * Turns an IR memory operand into a concrete selector and 16-bit offset that SegmentMemory can
 * access. IsLegal8086Addressing rejects register pairs that real-mode 8086 encoding cannot
 * express. Calculate adds the register values, displacement and any symbol offset. SelectSegment
 * chooses the selector from an explicit override or, failing that, from whether BP takes part.
 * Resolve runs these steps in that order and checks that the chosen segment is mapped.
 */
using Translator.IR;

namespace Win16_Runtime;

public static class EffectiveAddress
{
    /// <summary>
    /// A missing register counts as zero, and the sum is cut to 16 bits, so offsets wrap around.
    /// For example, base 0xFFF0 plus index 0x20 gives 0x0010, and base 0x10 with displacement -0x20
    /// gives 0xFFF0.
    /// </summary>
    public static ushort Calculate(ushort? @base, ushort? index, int displacement) => (ushort)(@base.GetValueOrDefault() + index.GetValueOrDefault() + displacement);

    /// <summary>
    /// BP-based addressing defaults to the stack segment, and every other form defaults to DS.
    /// </summary>
    public static ushort DefaultSegment(MachineState state, bool usesBp) => usesBp ? state.SS : state.DS;

    public static bool IsLegal8086Addressing(X86Register? @base, X86Register? index)
    {
        // Both slots may hold only BX, SI, DI, BP or nothing. A lone register of these four is
        // always legal.
        if (@base is not (null or X86Register.BX or X86Register.SI or X86Register.DI or X86Register.BP)
            || index is not (null or X86Register.BX or X86Register.SI or X86Register.DI or X86Register.BP))
            return false;
        if (@base is null || index is null) return true;
        // Only BX or BP paired with SI or DI is accepted, in either order. Pairs such as BX+BP,
        // SI+DI or BX+BX return false.
        bool bxSi = @base == X86Register.BX && index == X86Register.SI || @base == X86Register.SI && index == X86Register.BX;
        bool bxDi = @base == X86Register.BX && index == X86Register.DI || @base == X86Register.DI && index == X86Register.BX;
        bool bpSi = @base == X86Register.BP && index == X86Register.SI || @base == X86Register.SI && index == X86Register.BP;
        bool bpDi = @base == X86Register.BP && index == X86Register.DI || @base == X86Register.DI && index == X86Register.BP;
        return bxSi || bxDi || bpSi || bpDi;
    }

    /// <summary>
    /// Only the general and segment 16-bit registers are listed here. Any other register, such as
    /// an 8-bit one, throws.
    /// </summary>
    public static ushort GetRegister16(MachineState state, X86Register register) => register switch
    {
        X86Register.AX => state.AX,
        X86Register.BX => state.BX,
        X86Register.CX => state.CX,
        X86Register.DX => state.DX,
        X86Register.SI => state.SI,
        X86Register.DI => state.DI,
        X86Register.BP => state.BP,
        X86Register.SP => state.SP,
        X86Register.CS => state.CS,
        X86Register.DS => state.DS,
        X86Register.ES => state.ES,
        X86Register.SS => state.SS,
        _ => throw new ArgumentException($"{register} is not a 16-bit register view.", nameof(register))
    };

    /// <summary>
    /// Resolves the shared IR MemoryReference without exposing a runtime pointer.
    /// Symbols require a caller-supplied resolver while a caller may supply the register values.
    /// </summary>
    public static Win16MemoryReference Resolve(SegmentMemory memory, MachineState state, MemoryReference operand, Func<X86Register, ushort>? registerValue = null, Func<string, int>? symbolResolver = null)
    {
        ArgumentNullException.ThrowIfNull(memory); ArgumentNullException.ThrowIfNull(operand);
        if (!IsLegal8086Addressing(operand.Base, operand.Index))
            throw new ArgumentException($"Illegal 8086 effective-address register pair: {operand.Base}+{operand.Index}.", nameof(operand));
        // Without a caller-supplied reader, register values come straight from the machine state.
        registerValue ??= register => GetRegister16(state, register);
        int symbolOffset = 0;
        // A symbol with no resolver throws. A null symbol adds nothing and needs no resolver.
        if (operand.Symbol is not null)
            symbolOffset = symbolResolver?.Invoke(operand.Symbol) ?? throw new InvalidOperationException($"Memory symbol expression '{operand.Symbol}' requires a symbol resolver.");

        ushort effectiveOffset = Calculate(operand.Base is X86Register b ? registerValue(b) : null, operand.Index is X86Register i ? registerValue(i) : null, operand.Displacement + symbolOffset);
        // BP in either slot selects SS, so SI+BP behaves the same as BP+SI.
        bool usesBp = operand.Base == X86Register.BP || operand.Index == X86Register.BP;
        ushort segment = SelectSegment(state, operand.Segment, usesBp);
        memory.GetSegment(segment); // surface a missing mapping at resolution time, not only during access
        return new Win16MemoryReference(memory, segment, effectiveOffset, operand.Width);
    }

    public static ushort SelectSegment(MachineState state, string? segmentOverride, bool usesBp)
    {
        // Override names are matched case-insensitively, so "es" and "ES" both select ES.
        return segmentOverride is null
            ? DefaultSegment(state, usesBp)
            : segmentOverride.ToUpperInvariant() switch
            {
                "CS" => state.CS,
                "DS" => state.DS,
                "ES" => state.ES,
                "SS" => state.SS,
                _ => throw new ArgumentException($"Unknown segment register '{segmentOverride}'.", nameof(segmentOverride))
            };
    }
}
