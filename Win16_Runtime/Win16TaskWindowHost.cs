/*
 * Connects a 16-bit guest task's USER window calls to native Windows. Invoke takes a USER ordinal
 * and the guest machine state, reads the arguments through the export contract, calls the native
 * USER32 or KERNEL32 function through the backend, and writes the result to AX and DX. Native
 * window and dialog procedures registered for the guest send every message through Procedure.
 * Procedure converts handles and structures to guest form, leases copies in the task's local heap,
 * and re-enters guest code through Reverse. FromGuest and NativeMessage convert in the other
 * direction for messages the guest sends, posts or dispatches. An exception raised inside a native
 * callback is parked and rethrown when the outer Invoke finishes.
 */
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Translator.Binary;

namespace Win16_Runtime;

/// <summary>Runs one task's original 16-bit callback stack on a real native Windows window.</summary>
public sealed class Win16TaskWindowHost(
    SegmentMemory memory,
    Win16TaskMemory task,
    Win16ProgramControl control,
    IWin16GuiBackend backend,
    Win16GuiHandles handles,
    Win16TaskGuiResources resources,
    MachineState initial) : IDisposable {
    private readonly SegmentMemory _memory = memory;
    private readonly Win16TaskMemory _task = task;
    private readonly Win16ProgramControl _control = control;
    private readonly IWin16GuiBackend _backend = backend;
    private readonly Win16GuiHandles _handles = handles;
    private readonly Win16TaskGuiResources _resources = resources;
    /// <summary>
    /// The initial data segment serves as the task instance. RegisterClass, CreateWindow and
    /// DialogBoxIndirectParam compare their instance argument with it, and every callback structure
    /// is leased in this segment.
    /// </summary>
    private readonly ushort _instance = initial.DS;
    /// <summary>
    /// Names are matched case-insensitively, both when RegisterClass checks for duplicates and when
    /// CreateWindow looks a class up.
    /// </summary>
    private readonly Dictionary<string, ClassInfo> _classes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by native window handle. An entry is added on a window's first callback or after
    /// CreateWindow, and removed on WM_NCDESTROY or in Dispose.
    /// </summary>
    private readonly Dictionary<nint, WindowInfo> _windows = [];
    private readonly Stack<ClassInfo> _creating = [];
    /// <summary>
    /// Messages currently inside a guest procedure, innermost on top. DefWindowProc compares its
    /// arguments with the top entry to detect a pass-through of the message being handled.
    /// </summary>
    private readonly Stack<MessageContext> _messages = [];
    /// <summary>
    /// Keyed by the guest PAINTSTRUCT far pointer, so one guest buffer can hold only one active
    /// BeginPaint at a time.
    /// </summary>
    private readonly Dictionary<uint, PaintLease> _paints = [];
    /// <summary>
    /// Holds each timer delegate, keyed by guest window id and timer id, so the delegate stays
    /// reachable while the native timer can call it.
    /// </summary>
    private readonly Dictionary<(ushort Window, ushort Timer), TimerProcedure> _timers = [];
    /// <summary>
    /// Maps the hex text of an 18-byte guest MSG to the 48-byte native MSG it came from.
    /// NativeMessage can then hand the native message back unchanged.
    /// </summary>
    private readonly Dictionary<string, byte[]> _queued = [];
    /// <summary>
    /// Argument arrays of CreateWindow calls in progress. WM_CREATE and WM_NCCREATE build the guest
    /// creation structure from the top entry.
    /// </summary>
    private readonly Stack<uint[]> _createFrames = [];
    /// <summary>
    /// Each guest DC id from GetDC, mapped to its native window and DC, for ReleaseDC and Dispose.
    /// </summary>
    private readonly Dictionary<ushort, (nint Window, nint Native)> _dcLeases = [];
    /// <summary>
    /// The machine state that callbacks run on. Invoke swaps in the caller's state for the duration
    /// of the native call and then restores the previous one.
    /// </summary>
    private MachineState _suspended = initial;
    /// <summary>
    /// Only the first exception is kept (??=), and Invoke clears it after rethrowing.
    /// </summary>
    private Exception? _callbackFailure;
    private bool _disposed;
    private int _depth;

    /// <summary>
    /// GetModuleHandleW is routed to KERNEL32; every other name goes to USER32.
    /// </summary>
    private nint Call(string name, params nint[] args) => _backend.Call(name is "GetModuleHandleW" ? "KERNEL32" : "USER32", name, args);
    /// <summary>
    /// Converts a guest 16-bit id to the native handle of the expected kind. Zero maps to zero. An
    /// id above 0xFFFF, an unknown id or an id of another kind throws.
    /// </summary>
    private nint Handle(uint id, Win16GuiHandleKind kind = Win16GuiHandleKind.Window) {
        if (id is 0) return 0;
        if (id > ushort.MaxValue || !_handles.TryGet((ushort)id, kind, out var owned)) throw new InvalidDataException("Invalid typed GUI handle.");
        return owned.Native;
    }
    /// <summary>
    /// Registers a native window with the handle table and returns the guest id the table gives for
    /// it.
    /// </summary>
    private ushort Window(nint native) => _handles.Add(native, Win16GuiHandleKind.Window);
    /// <summary>
    /// Runs guest code at a far address: segment in the high word, offset in the low word. For
    /// example, 0x12340010 calls 1234:0010. The counter is raised before the check and lowered on
    /// rejection, so nesting stays balanced above 32. word selects a 16-bit return plus data
    /// segment (dialogs, timers) instead of a far pointer.
    /// </summary>
    private uint Reverse(uint target, ReadOnlySpan<ushort> arguments, bool word = false) {
        if (++_depth > 32) { _depth--; throw new InvalidOperationException("Callback nesting exceeds its task bound."); }
        try {
            return _task.Callback(_control, ref _suspended, new Win16CodeAddress((ushort)(target >> 16), (ushort)target), arguments, Win16CallbackStack.DataSegment, 8192, 0, 0, word ? Win16CallbackReturn.WordAndDataSegment : Win16CallbackReturn.FarPointer);
        } finally { _depth--; }
    }
    /// <summary>Reports loss of the loaded guest so future callbacks refuse it without using its defunct machine snapshot.</summary>
    public Func<bool>? IsTerminated { get; set; }
    /// <summary>Converts one native MIDI identity into the retained guest identity without losing the other callback word.</summary>
    public Func<uint, ushort>? MultimediaDeviceToGuest { get; set; }

    /// <summary>
    /// The message is narrowed with a checked cast, so a value above 0xFFFF throws. By default
    /// wParam keeps its low 16 bits and lParam its low 32 bits.
    /// </summary>
    private (ushort Message, ushort WParam, uint LParam) ToGuest(nint window, uint message, nuint wParam, nint lParam) {
        ushort guestMessage = checked((ushort)message); ushort guestWParam = (ushort)wParam; uint guestLParam = (uint)lParam;
        switch (message) {
            // The high word of native wParam moves to the high word of guest lParam, and the
            // control window id goes in the low word. For example, wParam 0x00010005 gives guest
            // wParam 5 and lParam id | 0x00010000.
            case 0x111 /*WM_COMMAND*/: guestLParam = Window(lParam) | ((uint)(wParam >> 16) & 0xffff) << 16; break;
            // All seven messages become guest message 25. wParam becomes a DC id, and lParam holds
            // the control id low and message minus 306 high, so 308 gives a high word of 2.
            case >= 306 and <= 312 /*controls and menus*/: guestMessage = 25; guestWParam = _handles.Add((nint)wParam, Win16GuiHandleKind.Dc); guestLParam = Window(lParam) | (message - 306u & 0xffff) << 16; break;
            case 0x110 /*WM_INITDIALOG*/: guestWParam = Window((nint)wParam); break;
            // The menu flags from the high word of wParam go to the low word of lParam, and the
            // menu handle goes to the high word.
            case 0x11f /*WM_MENUSELECT*/: guestLParam = (ushort)(wParam >> 16) | (uint)_handles.Add(lParam, Win16GuiHandleKind.Menu) << 16; break;
            // The high word of wParam goes to the low word of lParam, and the scroll bar window id
            // goes to the high word.
            case 0x114 or 0x115 /*scroll*/: guestLParam = (ushort)(wParam >> 16) | (uint)Window(lParam) << 16; break;
            // Without a mapping delegate, only the low 16 bits of lParam are passed.
            case 0x3b9 /*MM_MCINOTIFY*/: guestLParam = MultimediaDeviceToGuest?.Invoke(guestLParam) ?? (ushort)guestLParam; break;
            case 0x006 /*WM_ACTIVATE*/: guestLParam = Window(lParam) | ((uint)(wParam >> 16) & 0xffff) << 16; break;
            case 0x007 or 0x008 or 0x020 or 0x021 /*focus, cursor or mouse activation*/: guestWParam = Window((nint)wParam); break;
            case 0x116 or 0x117 /*WM_INITMENU/WM_INITMENUPOPUP*/: guestWParam = _handles.Add((nint)wParam, Win16GuiHandleKind.Menu); break;
            case 0x030 /*WM_SETFONT*/: guestWParam = _handles.Add((nint)wParam, Win16GuiHandleKind.GdiObject); break;
        }
        return (guestMessage, guestWParam, guestLParam);
    }

    /// <summary>
    /// The native entry point for every guest class and dialog. Once the guest is terminated,
    /// dialogs return 0 and windows fall back to native default handling. A window not yet known
    /// but arriving with a class is registered here on its first message, and created records that.
    /// </summary>
    private nint Procedure(ClassInfo? selected, nint window, uint message, nuint wParam, nint lParam, bool dialog) {
        if (IsTerminated?.Invoke() is true) return dialog ? 0 : Call("DefWindowProcW", window, (nint)message, (nint)wParam, lParam);
        var created = false; uint target = 0; ushort lease = 0;
        // Reads a 16-bit field of the leased guest structure after the guest procedure has
        // returned.
        ushort S(int offset) => _memory.ReadWord(_instance, (ushort)(lease + offset));
        try {
            // Without a class, only windows already in _windows reach guest code; every other
            // window gets native default handling.
            if (selected is null && !_windows.TryGetValue(window, out var owner)) return Call("DefWindowProcW", window, (nint)message, (nint)wParam, lParam);
            if (!_windows.TryGetValue(window, out var info)) {
                var id = Window(window); info = new WindowInfo(selected!, id, []); _windows.Add(window, info); created = true;
            }
            selected ??= info.Class;
            var (guestMessage, guestWParam, guestLParam) = ToGuest(window, message, wParam, lParam);
            // Builds a 34-byte guest creation structure from the CreateWindow arguments, last
            // argument first: argument 10 at offset 0, argument 9 at 4, the style (argument 2) at
            // 18, the class name pointer (argument 0) at 26 and a zero dword at 30. Creation
            // messages that arrive outside CreateWindow have no frame and throw.
            if (message is 0x0001 or 0x0081 /*WM_CREATE/WM_NCCREATE*/) {
                if (_createFrames.Count == 0) throw new InvalidDataException("Creation callback has no matching guest frame.");
                var values = _createFrames.Peek();
                // The lease is freed in the finally block, whichever branch allocated it.
                lease = _task.Local.Allocate(34, 64); if (lease == 0) throw new InvalidOperationException("No callback structure space.");
                target = (uint)_instance << 16 | lease;
                var data = new byte[34];
                void W(int o, uint v) => BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o), (ushort)v);
                void D(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o), v);
                D(0, values[10]); W(4, values[9]); W(6, values[8]); W(8, values[7]); W(10, values[6]); W(12, values[5]);
                W(14, values[4]); W(16, values[3]); D(18, values[2]); D(22, values[1]); D(26, values[0]); D(30, 0);
                Win16TaskKernelServices.WriteBuffer(_memory, target, data);
                guestLParam = target;
            }
            // The native UTF-16 text is converted to ANSI with a trailing NUL, limited to 4096
            // bytes, and the guest receives a pointer to the local-heap copy.
            if (message is 0x000c or 0x001a && lParam != 0) {
                var text = Marshal.PtrToStringUni(lParam) ?? ""; var bytes = Win16NativeBuffers.Ansi.GetBytes(text + '\0');
                if (bytes.Length > 4096) throw new NotSupportedException("Callback string exceeds its bounded reservation.");
                lease = _task.Local.Allocate((uint)bytes.Length, 64); if (lease == 0) throw new InvalidOperationException("No callback text space.");
                target = (uint)_instance << 16 | lease; Win16TaskKernelServices.WriteBuffer(_memory, target, bytes); guestLParam = target;
            }
            // Guest structure sizes: 0x024 takes ten 16-bit fields (20 bytes) and 0x46/0x47 take
            // 14 bytes. 0x083 takes four fields (8 bytes) when wParam is zero, otherwise twelve
            // fields plus a dword (28 bytes). 0x07c/0x07d take an 8-byte raw copy. Any other
            // message gets no structure.
            int structSize = message == 0x024 ? 20 : message is 0x46 or 0x47 ? 14 : message == 0x083 ? (nint)wParam == 0 ? 8 : 28 : message is 0x07c or 0x07d ? 8 : 0;
            if (structSize != 0 && lParam != 0) {
                lease = _task.Local.Allocate((uint)structSize, 64); if (lease == 0) throw new InvalidOperationException("No callback structure space.");
                target = (uint)_instance << 16 | lease; var bytes = new byte[structSize];
                // Each native 32-bit field is truncated to 16 bits.
                if (message == 0x024 /*MINMAXINFO*/) for (var field = 0; field < 10; field++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(field * 2), (short)Win16NativeBuffers.I32(lParam, field * 4));
                else if (message is 0x46 or 0x47 /*WINDOWPOSCHANGING/CHANGED*/) {
                    // Native offsets 0 and 8 hold pointer-sized window handles. The insert-after
                    // values -2, -1 and 0 are kept as their 16-bit forms rather than registered.
                    BinaryPrimitives.WriteUInt16LittleEndian(bytes, Window(Win16NativeBuffers.Ptr(lParam, 0)));
                    var after = Win16NativeBuffers.Ptr(lParam, 8);
                    BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2), after is -2 or -1 or 0 ? (ushort)after : Window(after));
                    // The four coordinates at native offsets 16 to 28 go to guest offsets 4 to 10,
                    // and the flags at native offset 32 go to guest offset 12.
                    for (var field = 0; field < 4; field++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(4 + field * 2), (short)Win16NativeBuffers.I32(lParam, 16 + field * 4));
                    BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(12), (ushort)Win16NativeBuffers.U32(lParam, 32));
                }
                else if (message == 0x083 /*WM_NCCALCSIZE*/) {
                    var fields = (nint)wParam == 0 ? 4 : 12;
                    for (var field = 0; field < fields; field++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(field * 2), (short)Win16NativeBuffers.I32(lParam, field * 4));
                    // The trailing dword of the 28-byte guest layout is cleared.
                    if ((nint)wParam != 0) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(24), 0);
                }
                else Marshal.Copy(lParam, bytes, 0, 8);
                Win16TaskKernelServices.WriteBuffer(_memory, target, bytes);
                guestLParam = target;
            }
            // The context is popped even when the guest throws, so the stack always matches the
            // nesting of live callbacks.
            var context = new MessageContext(window, message, wParam, lParam, guestMessage, guestWParam, guestLParam); _messages.Push(context);
            uint result;
            // Guest procedure arguments in order: lParam low word, lParam high word, wParam,
            // message, window id. Dialog procedures use the word return.
            try { result = Reverse(selected.Procedure, [(ushort)guestLParam, (ushort)(guestLParam >> 16), guestWParam, guestMessage, info.Id], dialog); }
            finally { _messages.Pop(); }
            // Guest edits are copied back unless the guest passed this message to DefWindowProc.
            // In that case the native structure already holds the default result, which the guest
            // copy would overwrite.
            if (structSize != 0 && target != 0 && !context.NativeDefaultCalled) {
                // Each 16-bit guest value is sign-extended back to 32 bits.
                if (message == 0x024) for (var field = 0; field < 10; field++) Win16NativeBuffers.W32(lParam, field * 4, (short)S(field * 2));
                else if (message is 0x46 or 0x47) {
                    for (var field = 0; field < 4; field++) Win16NativeBuffers.W32(lParam, 16 + field * 4, (short)S(4 + field * 2));
                    Win16NativeBuffers.W32(lParam, 32, S(12));
                }
                else if (message == 0x083) {
                    var fields = (nint)wParam == 0 ? 4 : 12;
                    for (var field = 0; field < fields; field++) Win16NativeBuffers.W32(lParam, field * 4, (short)S(field * 2));
                }
                else for (var offset = 0; offset < 8; offset++) Marshal.WriteByte(lParam, offset, _memory.ReadByte(_instance, (ushort)(lease + offset)));
            }
            // The guest returns a brush id, which must be a known GDI object id or zero, since
            // Handle throws on any other value.
            if (message is 0x019 or (>= 306 and <= 312) /*WM_CTLCOLOR*/) return Handle((ushort)result, Win16GuiHandleKind.GdiObject);
            // The window entry and its id are dropped only after the guest has seen the last
            // message.
            if (message == 0x082 /*WM_NCDESTROY*/) { _windows.Remove(window); _handles.Forget(info.Id); }
            // Dialog results are zero-extended from 16 bits; window results are sign-extended from
            // 32 bits.
            return dialog ? (nint)(ushort)result : (int)result;
        } catch (Exception exception) {
            // The exception is stored for Invoke to rethrow once the native call has returned to
            // it.
            _callbackFailure ??= exception;
            if (exception is Win16TaskExitException exit) {
                // A guest exit ends the dialog with -1 or posts a quit message carrying the exit
                // code.
                if (dialog) Call("EndDialog", window, -1); else Call("PostQuitMessage", (nint)(uint)exit.ExitCode);
            }
            // A failed WM_NCCREATE removes the entry added for this message, because returning 0
            // refuses creation.
            if (created && message == 0x0081) _windows.Remove(window);
            // WM_CREATE returns -1 to refuse creation; every other failure returns 0.
            return dialog ? 0 : message == 0x0081 ? 0 : message == 0x0001 ? -1 : 0;
        } finally { if (lease != 0) _task.Local.Free(lease); }
    }
    /// <summary>Executes one original-built ordinal and maps only native presentation under its task identity.</summary>
    public ushort Invoke(string identity, ref MachineState state) {
        // Arguments are read from a copy because a ref parameter cannot be captured by the lambda.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        var c = Win16ExportContracts.Get(identity);
        var snapshot = state;
        var args = Enumerable.Range(0, c.Arguments.Count).Select(i => c.Argument(i, _memory, snapshot)).ToArray();
        // Callbacks raised during the native call run on the caller's current guest state; the
        // finally block restores the previous state.
        var suspended = _suspended; _suspended = state;
        uint result = 0;
        try {
        using var values = new Win16NativeBuffers(_memory);
        switch (c.Ordinal) {
            // Guest class structure offsets used: style at 0, procedure far pointer at 2, extra
            // counts at 6 and 8, instance at 10, icon at 12, cursor at 14, brush at 16, menu at
            // 18, class name far pointer at 22.
            case 57 /*RegisterClass*/: {
                var cls = values.Read(args[0], 26);
                ushort U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(cls.AsSpan(o));
                uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(cls.AsSpan(o));
                var procedure = U32(2); _control.Resolve(new Win16CodeAddress((ushort)(procedure >> 16), (ushort)procedure), true);
                // The name pointer is read with offset U16(22) and segment from the high word of
                // U32(22).
                var name = new Win16Marshaller(_memory).ReadAnsi(new(U16(22), (ushort)(U32(22) >> 16)), 0x10000);
                // Registration happens only for a new name, this task's instance and non-negative
                // extra counts; otherwise the result stays 0.
                if (!_classes.ContainsKey(name) && U16(10) == _instance && (short)U16(6) >= 0 && (short)U16(8) >= 0) {
                    // The lambda captures entry before it is assigned, so every callback sees the
                    // finished record. The record also holds the delegate, keeping it reachable
                    // while the class is registered.
                    ClassInfo? entry = null; var callback = new WindowProcedure((w, m, wp, lp) => Procedure(entry!, w, m, wp, lp, false));
                    entry = new ClassInfo(name, procedure, (int)U16(8), U16(10), callback, U32(18));
                    // 72-byte native class structure: style at 0, procedure at 8, class extra at
                    // 16 (zero), window extra at 20, module at 24, icon 32, cursor 40, brush 48,
                    // menu name 56 (zero), class name 64. The guest menu is kept in ClassInfo and
                    // loaded in CreateWindow.
                    var wc = values.Alloc(72);
                    Win16NativeBuffers.W32(wc, 0, U16(0)); Win16NativeBuffers.WP(wc, 8, Marshal.GetFunctionPointerForDelegate(callback));
                    Win16NativeBuffers.W32(wc, 16, 0); Win16NativeBuffers.W32(wc, 20, U16(8)); Win16NativeBuffers.WP(wc, 24, Call("GetModuleHandleW", 0));
                    Win16NativeBuffers.WP(wc, 32, Handle(U16(12), Win16GuiHandleKind.Icon)); Win16NativeBuffers.WP(wc, 40, Handle(U16(14), Win16GuiHandleKind.Cursor));
                    // A registered GDI object id is used directly. Other values from 0 to 32 pass
                    // through as plain numbers, and anything else goes through Handle, which
                    // throws.
                    Win16NativeBuffers.WP(wc, 48, _handles.TryGet(U16(16), Win16GuiHandleKind.GdiObject, out var brush) ? brush.Native : (nint)U16(16) is 0 or <=32 ? (nint)U16(16) : Handle(U16(16), Win16GuiHandleKind.GdiObject));
                    Win16NativeBuffers.WP(wc, 56, 0); Win16NativeBuffers.WP(wc, 64, values.Wide(name));
                    // The class is recorded only when native registration succeeds.
                    result = (uint)Call("RegisterClassW", wc); if (result != 0) _classes.Add(name, entry);
                }
                break;
            }
            case 41 /*CreateWindow*/: {
                // Windows for another instance are not created, and the result stays 0.
                if (args[9] != _instance) break;
                // A class pointer whose high word is zero is not read as text, so the lookup finds
                // no guest class.
                var className = args[0] >> 16 == 0 ? null : new Win16Marshaller(_memory).ReadAnsi(new((ushort)args[0], (ushort)(args[0] >> 16)), 0x10000);
                _classes.TryGetValue(className ?? "", out var selected);
                var parent = Handle(args[7]);
                var child = (args[2] & 0x40000000) != 0;
                // Top-level windows without a menu get the class menu from the task resources.
                if (!child && args[8] == 0 && selected is not null && selected.Menu != 0) args[8] = _resources.LoadMenu(selected.Menu);
                // For child windows argument 8 is an id, passed as a number rather than a handle.
                var menu = child ? (nint)(ushort)args[8] : Handle(args[8], Win16GuiHandleKind.Menu);
                if (selected is not null) _creating.Push(selected);
                _createFrames.Push(args);
                nint native;
                try {
                    // The 16-bit coordinate 0x8000 is widened to int.MinValue instead of being
                    // sign-extended to -32768; other values are sign-extended.
                    native = Call("CreateWindowExW", 0, values.String(args[0], true), values.String(args[1]), (nint)args[2],
                        args[3] is 0x8000 ? int.MinValue : (short)args[3], args[4] is 0x8000 ? int.MinValue : (short)args[4],
                        args[5] is 0x8000 ? int.MinValue : (short)args[5], args[6] is 0x8000 ? int.MinValue : (short)args[6], 
                        parent, menu, Call("GetModuleHandleW", 0), 0);
                } finally { _createFrames.Pop(); if (selected is not null) _creating.Pop(); }
                result = Window(native);
                if (native is not 0) {
                    // Callbacks during creation may already have added the window entry, so it is
                    // added here only if missing.
                    _handles.TakeOwnership((ushort)result);
                    if (selected is not null && !_windows.ContainsKey(native)) _windows.Add(native, new(selected, (ushort)result, []));
                    _handles.SetParent((ushort)result, (ushort)args[7]);
                    // A top-level window's menu id is parented to the new window id.
                    if (!child && args[8] != 0) _handles.SetParent((ushort)args[8], (ushort)result);
                }
                break;
            }
            case 133 or 134 /*GetWindowWord/SetWindowWord*/: {
                // Positive indexes address the class's window extra bytes. For example, with 4
                // extra bytes, indexes 0 and 2 are valid and 3 is rejected. Unset words read 0,
                // and SetWindowWord returns the previous value.
                var window = Handle(args[0]); int index = (short)args[1];
                if (!_windows.TryGetValue(window, out var info)) break;
                if (index >= 0) {
                    if (index + 2 <= info.Class.Extra) {
                        result = info.Words.GetValueOrDefault(index);
                        if (c.Ordinal == 134) info.Words[index] = (ushort)args[2];
                    }
                }
                else if (index == -6) result = info.Class.Instance;
                else if (index == -8) {
                    result = Window(Call("GetParent", window));
                    if (c.Ordinal == 134) result = Window(Call("SetParent", window, Handle(args[2])));
                }
                else if (index == -12) {
                    result = (ushort)Call("GetWindowLongW", window, -12);
                    if (c.Ordinal == 134) result = (ushort)Call("SetWindowLongW", window, -12, (ushort)args[2]);
                }
                break;
            }
            // The DC id is registered with its owning guest window, and the lease lets ReleaseDC
            // and Dispose find the native pair.
            case 66: var owner = Handle(args[0]); var device = Call("GetDC", owner); result = _handles.Add(device, Win16GuiHandleKind.Dc, false, (ushort)args[0]); _dcLeases[(ushort)result] = (owner, device); break;
            case 68: {
                var lease = (ushort)args[1]; owner = Handle(args[0]);
                // Releasing succeeds only when the lease exists and belongs to the same window;
                // otherwise the result is 0 and nothing is released.
                result = _dcLeases.TryGetValue(lease, out var borrowed) && borrowed.Window == owner ? (uint)Call("ReleaseDC", owner, borrowed.Native) : 0;
                if (result != 0) { _dcLeases.Remove(lease); _handles.Forget(lease); }
                break;
            }
            case 39: {
                // The guest PAINTSTRUCT (32 bytes) must be writable before painting starts.
                values.ValidateWrite(args[1], 32);
                if (_paints.ContainsKey(args[1])) throw new InvalidOperationException("Paint buffer already has an active lease.");
                owner = Handle(args[0]);
                // The zeroed native structure stays allocated until EndPaint succeeds or Dispose
                // runs. Every failure path frees it.
                var structure = Marshal.AllocHGlobal(72); for (var i = 0; i < 72; i++) Marshal.WriteByte(structure, i, 0);
                var dc = Call("BeginPaint", owner, structure);
                if (dc == 0) { Marshal.FreeHGlobal(structure); break; }
                var wrapper = _handles.Add(dc, Win16GuiHandleKind.Dc, false, (ushort)args[0]);
                if (wrapper == 0) { Call("EndPaint", owner, structure); Marshal.FreeHGlobal(structure); break; }
                // Guest layout: DC id at 0, erase flag at 2 (from native offset 8), rectangle at 4
                // to 10 (from native 12 to 24), and two flags at 12 and 14 (from native 28 and
                // 32). Each flag is normalised to 0 or 1.
                var paint = new byte[32]; BinaryPrimitives.WriteUInt16LittleEndian(paint, wrapper);
                BinaryPrimitives.WriteUInt16LittleEndian(paint.AsSpan(2), (ushort)(Win16NativeBuffers.I32(structure, 8) != 0 ? 1 : 0));
                for (var i = 0; i < 4; i++) BinaryPrimitives.WriteInt16LittleEndian(paint.AsSpan(4 + i * 2), (short)Win16NativeBuffers.I32(structure, 12 + i * 4));
                BinaryPrimitives.WriteUInt16LittleEndian(paint.AsSpan(12), (ushort)(Win16NativeBuffers.I32(structure, 28) != 0 ? 1 : 0));
                BinaryPrimitives.WriteUInt16LittleEndian(paint.AsSpan(14), (ushort)(Win16NativeBuffers.I32(structure, 32) != 0 ? 1 : 0));
                values.Write(args[1], paint); _paints.Add(args[1], new(owner, structure, wrapper)); result = wrapper;
                break;
            }
            case 40: {
                // Reading the guest buffer checks that the pointer is valid before the lease is
                // looked up.
                values.Read(args[1], 32);
                owner = Handle(args[0]);
                if (_paints.TryGetValue(args[1], out var paint) && paint.Window == owner) {
                    result = (uint)Call("EndPaint", owner, paint.Structure);
                    if (result != 0) { _paints.Remove(args[1]); _handles.Forget(paint.Dc); Marshal.FreeHGlobal(paint.Structure); }
                }
                break;
            }
            case 107 /*DefWindowProc*/: {
                var window = Handle(args[0]);
                // A pass-through of the message being handled uses the original native arguments,
                // so structure pointers stay native. The flag also stops Procedure from copying
                // the guest structure back.
                if (_messages.TryPeek(out var context) && context.Window == window && context.GuestMessage == args[1] && context.GuestWParam == args[2] && context.GuestLParam == args[3]) {
                    context.NativeDefaultCalled = true;
                    var nativeResult = Call("DefWindowProcW", window, (nint)context.Message, (nint)context.WParam, context.LParam);
                    // Message 0x0019 returns a native brush, which is registered as a guest GDI
                    // object id.
                    result = context.GuestMessage is 0x0019 ? _handles.Add(nativeResult, Win16GuiHandleKind.GdiObject) : (uint)nativeResult;
                    break;
                }
                // Any other call is converted with FromGuest, and returned text is copied back to
                // the guest.
                var native = FromGuest(window, (ushort)args[1], (ushort)args[2], args[3], values);
                result = (uint)Call("DefWindowProcW", window, (nint)native.Message, native.WParam, native.LParam);
                GuestText(native, args[3], (nint)result, values); break;
            }
            case 101 or 110 or 111 /*SendDlgItemMessage/PostMessage/SendMessage*/: {
                // SendDlgItemMessage carries a control id in argument 1, so its message arguments
                // start at index 2.
                var window = Handle(args[0]); int first = c.Ordinal == 101 ? 2 : 1;
                if (c.Ordinal == 101) window = Call("GetDlgItem", window, (short)args[1]);
                var native = FromGuest(window, (ushort)args[first], (ushort)args[first + 1], args[first + 2], values);
                // The converted pointer belongs to this call's buffers, while posting returns
                // before the target window reads it.
                if (c.Ordinal == 110 && native.Message is 12 or 13) throw new NotSupportedException("Asynchronous guest-pointer message requires an owned lifetime.");
                var nativeResult = Call(c.Ordinal == 110 ? "PostMessageW" : "SendMessageW", window, (nint)native.Message, native.WParam, native.LParam);
                result = (uint)nativeResult;
                if (c.Ordinal != 110) GuestText(native, args[first + 2], nativeResult, values);
                if (native.Message == 0x0031 /*WM_GETFONT*/) result = _handles.Add(nativeResult, Win16GuiHandleKind.GdiObject);
                break;
            }
            // Guest MSG (18 bytes): window id at 0, message 2, wParam 4, lParam 6, time 10, point
            // 14 and 16. Native MSG (48 bytes): window 0, message 8, wParam 16, lParam 24, time
            // 32, point 36 and 40.
            case 109 /*PeekMessage*/: {
                values.ValidateWrite(args[0], 18);
                var msg = values.Alloc(48);
                result = (uint)Call("PeekMessageW", msg, Handle(args[1]), (ushort)args[2], (ushort)args[3], (ushort)args[4]);
                if (result != 0) {
                    var hwnd = Win16NativeBuffers.Ptr(msg, 0);
                    var guest = ToGuest(hwnd, Win16NativeBuffers.U32(msg, 8), (nuint)Win16NativeBuffers.Ptr(msg, 16), Win16NativeBuffers.Ptr(msg, 24));
                    var output = new byte[18];
                    void W(int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(o), v);
                    void D(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(o), v);
                    W(0, Window(hwnd)); W(2, guest.Message); W(4, guest.WParam); D(6, guest.LParam); D(10, Win16NativeBuffers.U32(msg, 32));
                    W(14, (ushort)Win16NativeBuffers.I32(msg, 36)); W(16, (ushort)Win16NativeBuffers.I32(msg, 40));
                    values.Write(args[0], output);
                    var native = new byte[48]; Marshal.Copy(msg, native, 0, 48);
                    // The table is emptied at 256 entries to bound its size. Messages that drop
                    // out are rebuilt from their guest form by NativeMessage.
                    if (_queued.Count >= 256) _queued.Clear();
                    _queued[Convert.ToHexString(output)] = native;
                }
                break;
            }
            case 113 or 114 or 178 /*TranslateMessage/DispatchMessage/TranslateAccelerator*/: {
                // TranslateAccelerator takes the MSG pointer as its third argument; the other two
                // take it as their first.
                var message = c.Ordinal == 178 ? args[2] : args[0];
                var pointer = NativeMessage(message, values);
                result = (uint)(c.Ordinal == 178 ? Call("TranslateAcceleratorW", Handle(args[0]), Handle(args[1], Win16GuiHandleKind.Accelerator), pointer) : Call(c.Ordinal == 113 ? "TranslateMessage" : "DispatchMessageW", pointer));
                break;
            }
            case 10 /*SetTimer*/: {
                var window = Handle(args[0]); var target = args[3]; TimerProcedure? timerProcedure = null; nint callback = 0;
                // The guest timer procedure receives the tick count low and high words, timer id,
                // message and window id. Its exceptions are stored, not thrown into the native
                // timer.
                if (target != 0) { _control.Resolve(new((ushort)(target >> 16), (ushort)target), true); timerProcedure = (hwnd, msg, id, time) => { try { _ = Reverse(target, [(ushort)time, (ushort)(time >> 16), (ushort)id, (ushort)msg, Window(hwnd)], true); } catch (Exception exception) { _callbackFailure ??= exception; } }; callback = Marshal.GetFunctionPointerForDelegate(timerProcedure); }
                var timer = (nuint)Call("SetTimer", window, (ushort)args[1], (ushort)args[2], callback);
                // A native timer id above 0xFFFF cannot be returned to the guest, so it is killed
                // and 0 is returned.
                if (timer <= ushort.MaxValue) { result = (ushort)timer; if (result != 0 && timerProcedure is not null) _timers[((ushort)args[0], (ushort)result)] = timerProcedure; }
                else { Call("KillTimer", window, (nint)timer); result = 0; }
                break;
            }
            case 12 /*KillTimer*/:
                // On success the timer delegate is released.
                result = (uint)Call("KillTimer", Handle(args[0]), (ushort)args[1]); if (result != 0) _timers.Remove(((ushort)args[0], (ushort)args[1])); break;
            case 87 /*DialogBoxIndirectParam*/: {
                if (args[0] != _instance) break;
                // Looks up the resource of kind 5 named by argument 1; when it is absent the call
                // returns 0xFFFF.
                var bytes = _resources.Find(5, args[1]);
                if (bytes is null) { result = 0xFFFF; break; }
                var target = args[3]; _control.Resolve(new((ushort)(target >> 16), (ushort)target), true);
                ClassInfo? entry = null; var dialogProcedure = new WindowProcedure((w, m, wp, lp) => Procedure(entry!, w, m, wp, lp, true));
                // The dialog uses class name #32770 and 30 extra bytes for its window words.
                entry = new ClassInfo("#32770", target, 30, _instance, dialogProcedure);
                var native = Call("DialogBoxIndirectParamW", Call("GetModuleHandleW", 0), values.Bytes(Win16TaskGuiResources.ConvertDialogTemplate(bytes)), Handle(args[2]), Marshal.GetFunctionPointerForDelegate(dialogProcedure), 0);
                // Keeps the delegate alive until the modal call has returned.
                GC.KeepAlive(dialogProcedure);
                result = (ushort)native; break;
            }
        }
        // The stored failure is cleared before rethrowing, so the next Invoke starts clean. Exit
        // exceptions keep their original stack; others are wrapped.
        var failure = _callbackFailure;
        if (failure is not null) {
            _callbackFailure = null;
            if (failure is Win16TaskExitException) ExceptionDispatchInfo.Capture(failure).Throw();
            throw new InvalidOperationException("Original task callback failed.", failure);
        }
        // Four-byte results put their high word in DX.
        if (c.ReturnBytes != 0) { state.AX = (ushort)result; if (c.ReturnBytes == 4) state.DX = (ushort)(result >> 16); }
        return c.CleanupBytes;
        } finally { _suspended = suspended; }
    }

    /// <summary>
    /// Converts a guest message for native delivery, reversing ToGuest's packing. Window ids pass
    /// through Handle, so unknown ids throw.
    /// </summary>
    private (uint Message, nint WParam, nint LParam) FromGuest(nint window, ushort message, ushort wParam, uint lParam, Win16NativeBuffers buffer) {
        switch (message) {
            // The high word of guest lParam returns to the high word of wParam.
            case 0x111 /*WM_COMMAND*/: return (message, (nint)(wParam | (lParam & 0xffff0000u)), Handle((ushort)lParam, Win16GuiHandleKind.Window));
            case 0x030 /*WM_SETFONT*/: return (message, Handle(wParam, Win16GuiHandleKind.GdiObject), (nint)lParam);
            case 0x007 or 0x008 or 0x020 or 0x021: return (message, Handle(wParam, Win16GuiHandleKind.Window), (nint)lParam);
            case 0x00c /*WM_SETTEXT*/: return (message, (nint)(uint)wParam, buffer.String(lParam));
            // The native window writes into a native buffer of wParam characters; GuestText copies
            // it back.
            case 0x00d /*WM_GETTEXT*/: return (message, (nint)(uint)wParam, buffer.Alloc(wParam * 2));
        }
        // Other messages depend on the target's class name, read into a 128-byte buffer of 64
        // characters.
        var name = buffer.Alloc(128); Call("GetClassNameW", window, name, 64);
        var cls = Marshal.PtrToStringUni(name) ?? ""; var list = cls.Equals("LISTBOX", StringComparison.OrdinalIgnoreCase);
        // On EDIT controls, 0x0401 becomes EM_SETSEL, with start and end taken from the
        // sign-extended low and high words of lParam.
        if (message == 0x0401 && cls.Equals("EDIT", StringComparison.OrdinalIgnoreCase)) return (0xb1 /*EM_SETSEL*/, (short)lParam, (short)(lParam >> 16));
        if (!list) return (message, wParam, (int)lParam);
        // List box messages are mapped from the 0x04xx range, for example 0x0405 to 0x184.
        // Unlisted values pass through unchanged.
        uint native = message switch {
            0x0401 => 0x180, 0x0402 => 0x181, 0x0403 => 0x182, 0x0405 => 0x184,
            0x0407 => 0x186, 0x0408 => 0x187, 0x0409 => 0x188, 0x040a => 0x189, 0x040b => 0x18a, 0x040c => 0x18b, 0x040d => 0x18c, 0x040e => 0x18d, 0x040f => 0x18e, 0x0410 => 0x18f, _ => message
        };
        // LB_GETTEXT writes into a native buffer sized by LB_GETTEXTLEN; GuestText copies it back.
        if (native == 0x189) return (native, wParam, buffer.Alloc(((int)Call("SendMessageW", window, 0x18a, wParam, 0) + 1) * 2));
        // These five native list box messages take a string in lParam, which is marshalled. wParam
        // is sign-extended so -1 stays -1.
        return native is 0x180 or 0x181 or 0x18c or 0x18d or 0x18f ? (native, (nint)(short)wParam, buffer.String(lParam)) : (native, wParam, (nint)(int)lParam);
    }

    /// <summary>
    /// After WM_GETTEXT or LB_GETTEXT, the count characters the native window wrote into FromGuest's
    /// buffer go to the guest pointer as ANSI with a NUL; an error count or a zero capacity writes nothing.
    /// </summary>
    private static void GuestText((uint Message, nint WParam, nint LParam) native, uint pointer, nint count, Win16NativeBuffers buffer) {
        if (native.Message is 0x00d or 0x189 && (int)count >= 0 && (native.Message == 0x189 || native.WParam != 0))
            buffer.Write(pointer, Win16NativeBuffers.Ansi.GetBytes(Marshal.PtrToStringUni(native.LParam, (int)count) + "\0"));
    }

    /// <summary>
    /// An 18-byte guest MSG that matches a saved PeekMessage entry is handed back as a copy of the
    /// native original. Otherwise it is rebuilt through FromGuest with the point coordinates
    /// sign-extended.
    /// </summary>
    private nint NativeMessage(uint pointer, Win16NativeBuffers buffer) {
        var source = buffer.Read(pointer, 18); ushort W(int p) => BinaryPrimitives.ReadUInt16LittleEndian(source.AsSpan(p)); uint D(int p) => BinaryPrimitives.ReadUInt32LittleEndian(source.AsSpan(p));
        string key = Convert.ToHexString(source); if (_queued.TryGetValue(key, out var native)) return buffer.Bytes(native);
        var mapped = FromGuest(Handle(W(0)), W(2), W(4), D(6), buffer); var msg = buffer.Alloc(48);
        Win16NativeBuffers.WP(msg, 0, Handle(W(0))); Win16NativeBuffers.W32(msg, 8, mapped.Message); Win16NativeBuffers.WP(msg, 16, mapped.WParam); Win16NativeBuffers.WP(msg, 24, mapped.LParam);
        Win16NativeBuffers.W32(msg, 32, D(10)); Win16NativeBuffers.W32(msg, 36, unchecked((short)W(14))); Win16NativeBuffers.W32(msg, 40, unchecked((short)W(16))); return msg;
    }

    /// <summary>
    /// Repeated calls do nothing. Resources are released in this order: timers, paints, DCs,
    /// windows, and classes last, after their windows are gone.
    /// </summary>
    public void Dispose() {
        if (_disposed) return; _disposed = true;
        foreach (var timer in _timers.Keys.ToArray()) Call("KillTimer", Handle(timer.Window), timer.Timer); _timers.Clear();
        foreach (var paint in _paints.Values) { Call("EndPaint", paint.Window, paint.Structure); Marshal.FreeHGlobal(paint.Structure); _handles.Forget(paint.Dc); }
        _paints.Clear();
        foreach (var (guest, owned) in _dcLeases) { Call("ReleaseDC", owned.Window, owned.Native); _handles.Forget(guest); } _dcLeases.Clear();
        // DestroyWindow can run WM_NCDESTROY, which removes entries itself. The keys are therefore
        // copied first, and an id is forgotten only if the entry was still present.
        foreach (var native in _windows.Keys.ToArray()) { Call("DestroyWindow", native); if (_windows.Remove(native, out var removed)) _handles.Forget(removed.Id); }
        _windows.Clear(); using var values = new Win16NativeBuffers(_memory);
        foreach (var c in _classes.Values) Call("UnregisterClassW", values.Wide(c.Name), Call("GetModuleHandleW", 0));
        _classes.Clear();
    }

    /// <summary>USER ordinals this host executes natively.</summary>
    public static ISet<string> Implemented { get; } = new HashSet<string> { "USER.#10", "USER.#12", "USER.#39", "USER.#40", "USER.#41", "USER.#57", "USER.#66", "USER.#68", "USER.#87", "USER.#101", "USER.#107", "USER.#109", "USER.#110", "USER.#111", "USER.#113", "USER.#114", "USER.#133", "USER.#134", "USER.#178" };
    /// <summary>Synchronous callback ABI for the native timer service.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] public delegate void TimerProcedure(nint window, uint message, nuint timer, uint ticks);
    /// <summary>Unmanaged callback ABI required by independently-located native control libraries.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] public delegate nint WindowProcedure(nint window, uint message, nuint wParam, nint lParam);
    /// <summary>
    /// Extra is the window extra byte count bounding positive window-word indexes. Callback keeps
    /// the native procedure delegate reachable.
    /// </summary>
    private sealed record ClassInfo(string Name, uint Procedure, int Extra, ushort Instance, WindowProcedure Callback, uint Menu = 0);
    /// <summary>
    /// Words holds the window words set by SetWindowWord, keyed by byte index.
    /// </summary>
    private sealed record WindowInfo(ClassInfo Class, ushort Id, Dictionary<int, ushort> Words);
    /// <summary>
    /// NativeDefaultCalled is set when DefWindowProc forwards this exact message natively.
    /// </summary>
    private sealed record MessageContext(nint Window, uint Message, nuint WParam, nint LParam, ushort GuestMessage, ushort GuestWParam, uint GuestLParam) { public bool NativeDefaultCalled { get; set; } }
    /// <summary>
    /// Ties a guest paint buffer to its native window, native structure and guest DC id.
    /// </summary>
    private sealed record PaintLease(nint Window, nint Structure, ushort Dc);
}
