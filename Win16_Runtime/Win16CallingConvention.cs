namespace Win16_Runtime
{
    /// <summary>Registers a generated far-callable procedure preserves across a call: BP, DS, SI and DI.</summary>
    public static class Win16CallingConvention
    {
        internal readonly record struct Snapshot(ushort BP,ushort DS,ushort SI,ushort DI);
        internal static Snapshot Capture(in MachineState state)=>new(state.BP,state.DS,state.SI,state.DI);
        /// <summary>
        /// Only these four registers are written back; every other field keeps the callee's value.
        /// </summary>
        internal static void Restore(ref MachineState state,Snapshot snapshot)
        { state.BP=snapshot.BP;state.DS=snapshot.DS;state.SI=snapshot.SI;state.DI=snapshot.DI; }
        /// <summary>
        /// Must name the same four registers that Snapshot captures and Restore writes back.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> PreservedRegisters=new[]{"BP","DS","SI","DI"};
    }
}
