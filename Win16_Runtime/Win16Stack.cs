/*
 * Keeps the guest stack at SS:SP as 16-bit words: Push lowers SP by two before writing and Pop
 * reads before raising SP by two, so SP points at the last pushed word. Calls and returns are
 * built on these two, each return popping in reverse order of its call.
 */
namespace Win16_Runtime;

/// <summary>16-bit little-endian stack helper for CALL/RET dispatch.</summary>
public static class Win16Stack
{
    public static void Push(ref MachineState state, SegmentMemory memory, ushort value)
    {
        state.SP = (ushort)(state.SP - 2);
        memory.WriteWord(state.SS, state.SP, value);
    }

    public static ushort Pop(ref MachineState state, SegmentMemory memory)
    {
        var value = memory.ReadWord(state.SS, state.SP);
        state.SP = (ushort)(state.SP + 2);
        return value;
    }

    public static void PushFarPointer(ref MachineState state, SegmentMemory memory,
        FarPointer pointer)
    {
        // Segment is pushed first so the offset lies at the lower address, the layout
        // PopFarPointer reads back offset first.
        Push(ref state, memory, pointer.Segment);
        Push(ref state, memory, pointer.Offset);
    }

    public static FarPointer PopFarPointer(ref MachineState state, SegmentMemory memory)
    {
        var offset = Pop(ref state, memory);
        var segment = Pop(ref state, memory);
        return new FarPointer(offset, segment);
    }

    public static void CallNear(ref MachineState state, SegmentMemory memory,
        ushort targetIp)
    {
        Push(ref state, memory, state.IP);
        state.IP = targetIp;
    }

    public static void ReturnNear(ref MachineState state, SegmentMemory memory,
        ushort cleanup = 0)
    {
        state.IP = Pop(ref state, memory);
        // Skips argument bytes the callee removes, so a callee with two word arguments passes 4
        // and SP ends above them.
        state.SP = (ushort)(state.SP + cleanup);
    }

    public static void CallFar(ref MachineState state, SegmentMemory memory,
        ushort targetCs, ushort targetIp)
    {
        // CS goes before IP so IP sits at the lower address, which ReturnFar pops first.
        Push(ref state, memory, state.CS);
        Push(ref state, memory, state.IP);
        state.CS = targetCs;
        state.IP = targetIp;
    }

    public static void ReturnFar(ref MachineState state, SegmentMemory memory,
        ushort cleanup = 0)
    {
        state.IP = Pop(ref state, memory);
        state.CS = Pop(ref state, memory);
        state.SP = (ushort)(state.SP + cleanup);
    }
}
