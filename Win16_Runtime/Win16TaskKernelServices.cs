/*
 * Runs the kernel-level services of one emulated Win16 task against segmented memory, and also
 * supplies a host multimedia backend. Win16TaskMemory owns the task's local heap in its automatic
 * data segment and its global memory service, and runs far callbacks on a chosen stack.
 * Win16TaskKernelServices dispatches export identity strings to that memory, to string helpers and
 * to a lazily created environment segment, and writes results into AX and DX. Win16TaskLifecycle
 * handles task start-up, event waits, exit through Win16TaskExitException, and an INT 21h handler;
 * its start-up calls the kernel services to obtain the environment selector.
 * WindowsTaskMultimediaBackend loads the system winmm.dll and forwards named calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Translator.IR;

namespace Win16_Runtime;

/// <summary>
/// Answers kernel and user exports for one task. It reads arguments through each export's contract
/// and sets AX, plus DX for 4-byte returns, except where an early return leaves them alone. It
/// returns the contract's cleanup byte count to the caller.
/// </summary>
public sealed class Win16TaskKernelServices : IDisposable
{
    /// <summary>
    /// Identities accepted by Invoke; anything else is rejected before any argument is read or any
    /// call is counted.
    /// </summary>
    public static ISet<string> Implemented { get; } = new HashSet<string>(new[] { "KERNEL.#5", "KERNEL.#6", "KERNEL.#7", "KERNEL.#10", "KERNEL.#15", "KERNEL.#16", "KERNEL.#17", "KERNEL.#18", "KERNEL.#19", "KERNEL.#20", "KERNEL.#23", "KERNEL.#24", "KERNEL.#88", "KERNEL.#90", "KERNEL.#107", "KERNEL.#131", "USER.#471" }, StringComparer.Ordinal);
    private readonly Win16TaskMemory _task; private readonly SegmentMemory _memory; private readonly ushort _dataSelector;
    /// <summary>
    /// _owned holds segments this instance created and must unmap and dispose; _segmentLocks counts
    /// locks on mapped segments that are not global allocations.
    /// </summary>
    private readonly List<Win16Segment> _owned = []; private readonly Dictionary<ushort, int> _segmentLocks = [];
    /// <summary>
    /// Per-identity call counts, raised only after the identity and DS checks pass; Calls exposes a
    /// read-only wrapper over this live dictionary.
    /// </summary>
    private readonly Dictionary<string, long> _calls = new(StringComparer.Ordinal);
    private ushort _errorMode; private bool _disposed;
    public IReadOnlyDictionary<string, long> Calls => new ReadOnlyDictionary<string, long>(_calls);
    public Win16TaskKernelServices(Win16TaskMemory task, SegmentMemory memory, ushort dataSelector) { (_task, _memory, _dataSelector) = (task, memory, dataSelector); }
    /// <summary>
    /// Grows the data segment to the full 65536 bytes at most once; once it is that size, later
    /// calls do nothing, so a second failure stays a failure.
    /// </summary>
    private void GrowLocalHeap() { if (_memory.GetSegment(_dataSelector).Size < 65536) _task.GrowDataSegment(65536); }
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException("No whole-task implementation for " + identity + ".");
        // Arguments are decoded from a copy of the incoming state, so changes made to state later
        // in the call cannot alter them.
        var contract = Win16ExportContracts.Get(identity); var snapshot = state;
        var arguments = Enumerable.Range(0, contract.Arguments.Count).Select(index => contract.Argument(index, _memory, snapshot)).ToArray();
        // The local-heap exports work on the heap in _dataSelector, so DS must view the same
        // storage at the same size; otherwise the call is refused before it is counted.
        if (identity is "KERNEL.#5" or "KERNEL.#6" or "KERNEL.#7" or "KERNEL.#10" && (!_memory.SharesOrigin(state.DS, _dataSelector) || _memory.GetSegment(state.DS).Size != _memory.GetSegment(_dataSelector).Size)) throw new NotSupportedException("Local memory requires the current module's full DS heap view.");
        _calls[identity] = _calls.GetValueOrDefault(identity) + 1;
        uint result;
        switch (identity)
        {
            case "KERNEL.#5":
                result = _task.Local.Allocate(arguments[1], (ushort)arguments[0]);
                // On failure, retries once after growing the heap, but only for sizes up to 65534
                // and when the flags have no bits outside the 0x60 pair.
                if (result == 0 && arguments[1] <= 65534 && (arguments[0] & 0xFFFF_FF9F) == 0) { GrowLocalHeap(); result = _task.Local.Allocate(arguments[1], (ushort)arguments[0]); }
                break;
            case "KERNEL.#6":
                result = _task.Local.Reallocate((ushort)arguments[0], arguments[1], (ushort)arguments[2]);
                // Same retry as allocation, but skipped for a zero new size or for a handle whose
                // size reads as zero.
                if (result == 0 && arguments[1] != 0 && arguments[1] <= 65534 && (arguments[2] & 0xFFFF_FF9D) == 0 && _task.Local.Size((ushort)arguments[0]) != 0) { GrowLocalHeap(); result = _task.Local.Reallocate((ushort)arguments[0], arguments[1], (ushort)arguments[2]); }
                break;
            // Zero is returned both for a null handle and for a successful free; a failed free
            // returns the handle itself.
            case "KERNEL.#7": result = arguments[0] == 0 || _task.Local.Free((ushort)arguments[0]) ? 0u : arguments[0]; break;
            case "KERNEL.#10": result = (uint)_task.Local.Size((ushort)arguments[0]); break;
            case "KERNEL.#15": result = _task.Global.Allocate(arguments[1], (ushort)arguments[0]); break;
            case "KERNEL.#16": result = _task.Global.Reallocate((ushort)arguments[0], arguments[1], (ushort)arguments[2]); break;
            case "KERNEL.#17": result = _task.Global.FreeForWin16Api((ushort)arguments[0]) ? 0u : arguments[0]; break;
            // Packs the far pointer as segment:offset, e.g. 0x1234:0x0010 becomes 0x12340010, so
            // AX holds the offset and DX the segment when the contract returns 4 bytes.
            case "KERNEL.#18": { var pointer = _task.Global.Lock((ushort)arguments[0]); result = ((uint)pointer.Segment << 16) | pointer.Offset; break; }
            case "KERNEL.#19": result = _task.Global.Unlock((ushort)arguments[0]) ? 1u : 0u; break;
            case "KERNEL.#20": result = _task.Global.TryGetAllocation((ushort)arguments[0], out var selectorAllocation) ? (uint)selectorAllocation.Size : 0u; break;
            case "KERNEL.#23": case "KERNEL.#24":
                // A handle of 0xFFFF stands for the caller's DS. Global allocations use the global
                // lock count; any other mapped segment uses the local _segmentLocks counter, and
                // an unmapped handle yields 0.
                var handle = (ushort)arguments[0]; if (handle == 0xFFFF) handle = state.DS;
                if (_task.Global.TryGetAllocation(handle, out _))
                {
                    if (identity == "KERNEL.#23") result = _task.Global.Lock(handle).IsNull ? 0u : handle;
                    else { _task.Global.Unlock(handle); return contract.CleanupBytes; }
                    break;
                }
                if (!_memory.TryGetSegment(handle, out _)) { result = 0; break; }
                // Lock raises the counter and refuses at ushort.MaxValue. Unlock never goes below
                // zero and returns straight away, leaving AX and DX as they were.
                _segmentLocks.TryGetValue(handle, out var lockCount);
                if (identity == "KERNEL.#23")
                {
                    if (lockCount == ushort.MaxValue) { result = 0; break; }
                    _segmentLocks[handle] = lockCount + 1; result = handle;
                }
                else { if (lockCount > 0) _segmentLocks[handle] = lockCount - 1; return contract.CleanupBytes; }
                break;
            // Copies the source bytes including their terminator, and the write is checked against
            // the destination segment limit before anything is stored; the result is the
            // destination pointer.
            case "KERNEL.#88": { var value = ReadStringBytes(_memory, arguments[1]); WriteBuffer(_memory, arguments[0], value); result = arguments[0]; break; }
            // The length leaves out the terminator: "ABC" reads as 4 bytes and yields 3.
            case "KERNEL.#90": result = (uint)(ReadStringBytes(_memory, arguments[0]).Length - 1); break;
            // Compares case-insensitively by ordinal value and refuses any byte of 128 or more.
            // The sign is widened through short, so -1 becomes 0xFFFF, and 0 or 1 pass through
            // unchanged.
            case "USER.#471": { var left = ReadString(_memory, arguments[0]); var right = ReadString(_memory, arguments[1]); if (left.Any(c => c >= 128) || right.Any(c => c >= 128)) throw new NotSupportedException("Whole-task string comparison currently supports observed ASCII operands only."); result = (ushort)(short)Math.Sign(string.Compare(left, right, StringComparison.OrdinalIgnoreCase)); break; }
            // Returns the previous mode and stores the new one; the first call returns zero.
            case "KERNEL.#107": result = _errorMode; _errorMode = (ushort)arguments[0]; break;
            case "KERNEL.#131":
                // The environment segment is created once and reused by every later call. Its 8
                // bytes are fixed content, mapped read-write.
                var environment = _owned.FirstOrDefault();
                if (environment is null)
                {
                    var selector = _memory.AllocateSelector();
                    if (selector == 0) { result = 0; break; }
                    // EnsureCapacity runs before the segment exists, so the later Add cannot fail
                    // on growth after mapping. An out-of-memory failure unmaps the selector only
                    // if it still maps this very segment, then yields 0.
                    try { _owned.EnsureCapacity(_owned.Count + 1); environment = _memory.CreateSegment(selector, 8, true, false, stackalloc byte[] { 0, 0, 1, 0, 0, 0, 0, 0 }); _memory.Map(environment); _owned.Add(environment); }
                    catch (OutOfMemoryException) { if (environment != null) { if (_memory.TryGetSegment(selector, out var entered) && ReferenceEquals(entered, environment)) _memory.Unmap(selector); environment.Dispose(); } result = 0; break; }
                }
                // Offset zero: the selector occupies the high word, so DX carries it and AX is 0.
                result = ((uint)environment.Selector) << 16; break;
            default: throw new NotSupportedException(identity);
        }
        // AX always receives the low 16 bits; DX is written only for 4-byte returns and otherwise
        // keeps its prior value.
        state.AX = (ushort)result; if (contract.ReturnBytes == 4) state.DX = (ushort)(result >> 16);
        return contract.CleanupBytes;
    }
    /// <summary>
    /// Decodes a far pointer and returns the bytes up to and including the first zero, which must
    /// lie within the segment.
    /// </summary>
    public static byte[] ReadStringBytes(SegmentMemory memory, uint pointer)
    {
        var selector = (ushort)(pointer >> 16); var offset = (ushort)pointer; var segment = memory.GetSegment(selector);
        if (!segment.CanRead || offset >= segment.Size) throw new InvalidDataException("Invalid Win16 string view.");
        var view = segment.Memory.Span[offset..]; var index = view.IndexOf((byte)0); if (index < 0) throw new InvalidDataException("Win16 ANSI string has no terminator before the segment limit.");
        return view[..(index + 1)].ToArray();
    }
    /// <summary>
    /// Drops the terminator and maps each byte to the character with the same code, so no byte
    /// sequence fails to decode.
    /// </summary>
    public static string ReadString(SegmentMemory memory, uint pointer) { var bytes = ReadStringBytes(memory, pointer); return Encoding.Latin1.GetString(bytes, 0, bytes.Length - 1); }
    public static void WriteBuffer(SegmentMemory memory, uint pointer, ReadOnlySpan<byte> bytes)
    {
        // The first test keeps the subtraction in the second from going negative; a buffer ending
        // exactly at the segment size is allowed.
        var selector = (ushort)(pointer >> 16); var offset = (ushort)pointer; var segment = memory.GetSegment(selector); if (bytes.Length > segment.Size || offset > segment.Size - bytes.Length) throw new InvalidDataException("Win16 API buffer crosses a segment limit.");
        memory.WriteBytes(selector, offset, bytes);
    }
    public void Dispose()
    {
        if (_disposed) return;
        foreach (var segment in _owned)
        {
            // Unmaps only when the selector still maps this same segment object, so a segment
            // mapped later under that selector stays in place.
            if (_memory.TryGetSegment(segment.Selector, out var entered) && ReferenceEquals(entered, segment)) { _memory.InvalidateAliases(segment); _memory.Unmap(segment.Selector); }
            segment.Dispose();
        }
        _owned.Clear(); _segmentLocks.Clear(); _disposed = true;
    }
}

/// <summary>
/// Carries a task's exit code out of emulated execution; without a diagnostic, the message states
/// the code.
/// </summary>
public sealed class Win16TaskExitException(ushort exitCode, string? diagnostic = null) : Exception(diagnostic ?? "Win16 task exited with code " + exitCode + ".")
{ public ushort ExitCode { get; } = exitCode; public string? Diagnostic { get; } = diagnostic; }

/// <summary>
/// Runs task start-up, event waits, termination and the INT 21h functions used by the program. Exit
/// paths throw Win16TaskExitException after marking the task terminated.
/// </summary>
public sealed class Win16TaskLifecycle : IDisposable
{
    public static ISet<string> Implemented { get; } = new HashSet<string> { "KERNEL.#1", "KERNEL.#30", "KERNEL.#91", "KERNEL.#102", "KERNEL.#137" };
    private readonly NeLoadedProgram _image; private readonly Win16ProgramControl _control; private readonly Win16TaskKernelServices _kernel; private readonly SegmentMemory _memory; private readonly Func<bool>? _waitEvent; private readonly string _commandLine; private readonly ushort _show;
    /// <summary>
    /// _events starts at 1, so the first wait returns at once without the host provider.
    /// </summary>
    private Win16Segment? _psp; private int _events = 1; private bool _initialized, _disposed;
    private readonly Dictionary<byte, Win16CodeAddress> _vectors = new();
    public bool Initialized => _initialized;
    public ushort PspSelector => _psp?.Selector ?? 0;
    public bool Terminated { get; private set; }
    public ushort? ExitCode { get; private set; }
    private Win16TaskExitException Exit(ushort code, string? diagnostic = null) { Terminated = true; ExitCode = code; return new(code, diagnostic); }
    /// <summary>
    /// Registers the INT 21h handler, which clears bit 0 (carry) in the flags word stored at
    /// SS:SP+4 after Dos returns.
    /// </summary>
    public Win16TaskLifecycle(NeLoadedProgram image, Win16ProgramControl control, Win16CallDispatcher dispatcher, Win16TaskKernelServices kernel, Func<bool>? waitEvent = null, string commandLine = "", ushort show = 1)
        { _image = image; _control = control; _kernel = kernel; _memory = image.Memory; _waitEvent = waitEvent; _commandLine = commandLine; _show = show; dispatcher.RegisterInterrupt(0x21, (ref MachineState s, SegmentMemory m, byte _) => { Dos(ref s); var flags = m.ReadWord(s.SS, (ushort)(s.SP + 4)); m.WriteWord(s.SS, (ushort)(s.SP + 4), (ushort)(flags & ~1)); }); }
    /// <summary>
    /// Saturates at int.MaxValue instead of overflowing.
    /// </summary>
    public void PostEvent() { ObjectDisposedException.ThrowIf(_disposed, this); if (_events < int.MaxValue) _events++; }
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        var contract = Win16ExportContracts.Get(identity);
        // Ordinal 1 exits with its first argument; ordinal 137 exits with 255 and the string at
        // its second argument as diagnostic.
        if (contract.Ordinal == 1) throw Exit((ushort)contract.Argument(0, _memory, state));
        if (contract.Ordinal == 137) throw Exit(255, Win16TaskKernelServices.ReadString(_memory, contract.Argument(1, _memory, state)));
        // The wait accepts task 0 or the image's DS. A pending event is consumed and gives AX=0;
        // otherwise the host provider blocks, and its success gives AX=1.
        if (contract.Ordinal == 102) Dos(ref state);
        else if (contract.Ordinal == 30) { var task = (ushort)contract.Argument(0, _memory, state); if (task != 0 && task != _image.InitialState.DS) throw new NotSupportedException("WaitEvent supports the current task only."); if (_events > 0) { _events--; state.AX = 0; } else { if (_waitEvent == null) throw new PlatformNotSupportedException("Task has no event wait provider."); if (!_waitEvent()) throw new InvalidOperationException("Host task event wait failed."); state.AX = 1; } }
        else if (contract.Ordinal == 91) Init(ref state);
        return contract.CleanupBytes;
    }
    private void Init(ref MachineState state)
    {
        // A second call returns AX=0 without touching memory.
        if (_initialized) { state.AX = 0; return; }
        var dataSelector = _image.InitialState.DS; if (state.DS != dataSelector || state.SS != dataSelector) throw new NotSupportedException("InitTask requires the current automatic data/stack segment.");
        // The command line must fit in 126 bytes together with its length byte and 0x0D
        // terminator.
        var command = Win16NativeBuffers.Ansi.GetBytes(_commandLine); if (command.Length > 126) throw new ArgumentOutOfRangeException("commandLine");
        var pspSelector = _memory.AllocateSelector(); if (pspSelector == 0) { state.AX = 0; return; }
        _psp = _memory.CreateSegment(pspSelector, 256, true, true); _memory.Map(_psp);
        // The kernel call runs on a copy of the state, so only its DX, the environment selector,
        // is used and the caller's registers stay intact.
        var selectorState = state; _kernel.Invoke("KERNEL.#131", ref selectorState); _memory.WriteWord(pspSelector, 0x2C, selectorState.DX);
        _memory.WriteByte(pspSelector, 0x80, (byte)command.Length); _memory.WriteBytes(pspSelector, 0x81, command); _memory.WriteByte(pspSelector, (ushort)(0x81 + command.Length), 0x0D);
        // With SP=0x1FFC, entrySp is 0x2000; a stack size of 0x1000 from BX or the image gives
        // heapTop 0x1000 and a limit of 0x1096. A stack larger than entrySp clamps heapTop to 0.
        var entrySp = (ushort)(state.SP + 4); var stack = state.BX != 0 ? state.BX : _image.Report.InitialRegisters.StackSize; var heapTop = (ushort)(entrySp > stack ? entrySp - stack : 0);
        // The addition is checked, so a limit past 0xFFFF throws; the three header words at
        // DS:0x0A are validated before any is written.
        var heapLimit = checked((ushort)(heapTop + 0x96)); _memory.ValidateBufferWrite(dataSelector, 0x0A, 6);
        _memory.WriteWord(dataSelector, 0x0A, heapLimit); _memory.WriteWord(dataSelector, 0x0C, entrySp); _memory.WriteWord(dataSelector, 0x0E, entrySp);
        // Moves the far return address down one word and stores zero in the word after it, then
        // lowers SP to match.
        var returnSp = state.SP; var returnAddress = _memory.ReadDword(state.SS, returnSp); _memory.WriteDword(state.SS, (ushort)(returnSp - 2), returnAddress); _memory.WriteWord(state.SS, (ushort)(returnSp + 2), 0); state.SP = (ushort)(returnSp - 2);
        // BX points at the command bytes, or at the length byte when the command line is empty.
        state.AX = 1; state.CX = heapLimit; state.DX = _show; state.SI = 0; state.DI = dataSelector; state.ES = pspSelector; state.BX = command.Length == 0 ? (ushort)0x80 : (ushort)0x81; _initialized = true;
    }
    private void Dos(ref MachineState state)
    {
        // AH selects the function and AL is its operand, the vector number for the two vector
        // functions.
        var function = (byte)(state.AX >> 8); var value = (byte)state.AX;
        // Returns fixed register values for AH=0x30. AH=0x35 returns a stored vector, or a zero
        // address if none was set. AH=0x25 stores DS:DX and resolves non-null targets. AH=0x4C
        // exits with AL.
        if (function == 0x30) { state.AX = 0x0005; state.BX = 0xFF00; state.CX = 0; }
        else if (function == 0x35) { var vector = _vectors.GetValueOrDefault(value); state.ES = vector.Segment; state.BX = vector.Offset; }
        else if (function == 0x25) { var vector = new Win16CodeAddress(state.DS, state.DX); if (vector != default) _control.Resolve(vector, true); _vectors[value] = vector; }
        else if (function == 0x4C) throw Exit(unchecked((byte)state.AX));
        else throw new NotSupportedException($"Unobserved DOS INT21 function AH={function:X2}.");
        // Clears carry in the live state as well as in the saved flags written by the handler.
        state.Flags &= unchecked((ushort)~1);
    }
    /// <summary>
    /// Yields a zero address for a vector never set.
    /// </summary>
    public Win16CodeAddress InterruptVector(byte number) => _vectors.GetValueOrDefault(number);
    /// <summary>
    /// Only the start-up segment is released here; the kernel services dispose separately.
    /// </summary>
    public void Dispose() { if (_disposed) return; if (_psp != null) { _memory.Unmap(_psp.Selector); _psp.Dispose(); } _disposed = true; }
}

/// <summary>
/// Ties the local heap of the automatic data segment and the global memory service to one image.
/// </summary>
public sealed class Win16TaskMemory : IDisposable
{
    private readonly SegmentMemory _memory;
    private readonly ushort _dataSelector;
    private bool _disposed;
    public Win16LocalHeap Local { get; }
    public Win16GlobalMemoryServices Global { get; }
    public Win16TaskMemory(NeLoadedProgram image, Win16CallDispatcher dispatcher)
    {
        _memory = image.Memory;
        _dataSelector = image.InitialState.DS;
        var registers = image.Report.InitialRegisters;
        // A task without a data selector or a declared heap offset cannot host the local heap.
        if (_dataSelector == 0 || registers.HeapOffset is not { } heapOffset)
            throw new NotSupportedException("Task has no automatic data/local heap segment.");
        Local = new Win16LocalHeap(_memory, _dataSelector, heapOffset, registers.HeapSize);
        Global = new Win16GlobalMemoryServices(_memory, dispatcher, 0xF000, wholeProgram: true);
    }
    public void GrowDataSegment(int bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Shrinking is refused; the segment is resized before the heap is told to extend into the
        // new bytes.
        if (bytes < _memory.GetSegment(_dataSelector).Size) throw new ArgumentOutOfRangeException(nameof(bytes));
        _memory.ResizeDataSegment(_dataSelector, bytes);
        Local.ExtendTo(bytes);
    }
    /// <summary>
    /// Makes a far call into emulated code and returns its result in the requested width. The
    /// caller's state is restored afterwards even if the call throws.
    /// </summary>
    public uint Callback(Win16ProgramControl control, ref MachineState suspended, Win16CodeAddress target, ReadOnlySpan<ushort> arguments = default, Win16CallbackStack stack = Win16CallbackStack.Caller, int stackBytes = 1024, ushort separateSelector = 0, ushort separateTop = 0, Win16CallbackReturn returnKind = Win16CallbackReturn.Eax)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var restore = suspended;
        var callback = suspended;
        ushort localMarker = 0;
        try
        {
            switch (stack)
            {
                case Win16CallbackStack.DataSegment:
                    // Stack size must be even and between 32 and 65530 bytes.
                    if (stackBytes < 32 || stackBytes > 65530 || (stackBytes & 1) != 0)
                        throw new ArgumentOutOfRangeException(nameof(stackBytes));
                    // Four extra bytes hold a guard word at each end. For 1024 bytes, the block
                    // spans marker to marker+1027 and SP starts at the top guard, marker+1026.
                    localMarker = Local.Allocate((uint)(stackBytes + 4), 0x40);
                    if (localMarker == 0) throw new InvalidOperationException("Local heap has no callback stack space.");
                    _memory.WriteWord(_dataSelector, localMarker, 0xA55A);
                    _memory.WriteWord(_dataSelector, (ushort)(localMarker + stackBytes + 2), 0x5AA5);
                    callback.DS = callback.SS = _dataSelector;
                    callback.SP = (ushort)(localMarker + stackBytes + 2);
                    break;
                case Win16CallbackStack.SeparateSegment:
                    // A separate stack must not share storage with the data segment, or it could
                    // overwrite the local heap.
                    if (separateSelector == 0 || _memory.SharesOrigin(_dataSelector, separateSelector))
                        throw new ArgumentException("A separate callback stack requires distinct storage.");
                    callback.SS = separateSelector;
                    callback.SP = separateTop;
                    break;
                case Win16CallbackStack.Caller:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(stack));
            }

            var stackSelector = callback.SS; var stackPointer = callback.SP;
            control.Invoke(ref callback, target, CallDistance.Far, arguments);
            // Callbacks other than Vacuous must pop their own arguments, leaving SS:SP exactly as
            // it was before the call.
            if (returnKind != Win16CallbackReturn.Vacuous && (callback.SS != stackSelector || callback.SP != stackPointer))
                throw new InvalidOperationException("Callback did not clean its declared Pascal arguments.");
            // A changed guard word means the callback wrote outside its reserved block.
            if (localMarker != 0 && (_memory.ReadWord(_dataSelector, localMarker) != 0xA55A ||
                                     _memory.ReadWord(_dataSelector, (ushort)(localMarker + stackBytes + 2)) != 0x5AA5))
                throw new InvalidOperationException("Callback exceeded its local stack reservation.");
            // Word kinds return AX; DxAx and FarPointer combine DX:AX; Vacuous returns 0; any
            // other kind returns EAX.
            return returnKind switch
            {
                Win16CallbackReturn.Word or Win16CallbackReturn.WordAndDataSegment => callback.AX,
                Win16CallbackReturn.DxAx or Win16CallbackReturn.FarPointer => ((uint)callback.DX << 16) | callback.AX,
                Win16CallbackReturn.Vacuous => 0,
                _ => callback.EAX,
            };
        }
        finally
        {
            // The block is freed only after the state is restored, on success and on failure
            // alike.
            suspended = restore;
            if (localMarker != 0) Local.Free(localMarker);
        }
    }
    public void Dispose()
    {
        if (_disposed) return;
        Global.Dispose();
        _disposed = true;
    }
}

/// <summary>
/// Loads winmm.dll from the system directory and forwards named calls through a GUI backend
/// instance.
/// </summary>
public sealed class WindowsTaskMultimediaBackend : IWin16MultimediaBackend, IDisposable
{
    private nint _library;
    private readonly WindowsTaskGuiBackend _calls = new();
    /// <summary>
    /// Loads at most once; a later call after a failed load tries again.
    /// </summary>
    public bool Load() => _library != 0 || (_library = WindowsTaskGuiBackend.LoadLibraryW(Path.Combine(Environment.SystemDirectory, "winmm.dll"))) != 0;
    public bool HasExport(string name) => _library != 0 && WindowsTaskGuiBackend.GetProcAddress(_library, name) != 0;
    public nint Call(string name, ReadOnlySpan<nint> arguments)
    {
        if (_library == 0) throw new InvalidOperationException("Multimedia module is unloaded.");
        // Refuses calls while unloaded; the call itself is routed by module name through the
        // shared backend.
        return _calls.Call("WINMM", name, arguments);
    }
    public void Unload()
    {
        if (_library != 0) { WindowsTaskGuiBackend.FreeLibrary(_library); _library = 0; }
    }
    public void Dispose() { Unload(); _calls.Dispose(); }
}
