/*
 * Implements two KERNEL exports that create and free instance thunks for a far procedure address
 * through Win16ProgramControl.
 */
using Translator.Binary;

namespace Win16_Runtime;

public sealed class Win16TaskInstances(Win16ProgramControl control, SegmentMemory memory) : IDisposable
{
    public static ISet<string> Implemented { get; } = new HashSet<string> { "KERNEL.#51", "KERNEL.#52" };
    private Win16ProgramControl _control = control;
    private SegmentMemory _memory = memory;
    private bool _disposed;
    /// <summary>Creates or frees an instance thunk for the given procedure address.</summary>
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        Win16ExportContract contract = Win16ExportContracts.Get(identity);
        uint raw = contract.Argument(0, _memory, state);
        // The high word of the argument is the segment and the low word the offset.
        Win16CodeAddress proc = new((ushort)(raw >> 16), (ushort)raw);
        if (identity == "KERNEL.#51")
        {
            Win16CodeAddress result = default;
            if (raw != 0)
            {
                // An InvalidOperationException, or a null address, returns 0:0 in DX:AX.
                try { result = _control.CreateInstanceThunk(proc, (ushort)contract.Argument(1, _memory, state)); }
                catch (InvalidOperationException) { result = default; }
            }
            state.AX = result.Offset; state.DX = result.Segment;
        }
        else _control.FreeInstanceThunk(proc);
        return contract.CleanupBytes;
    }
    /// <summary>
    /// Only blocks later calls; the control and memory objects are not released.
    /// </summary>
    public void Dispose() => _disposed = true;
}
