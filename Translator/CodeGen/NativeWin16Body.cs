/*
 * Loads a machine-code artifact into executable memory behind entry stubs and helper adapters,
 * then runs it against a MachineState and SegmentMemory. The constructor builds one image:
 * 16-byte-aligned entry stubs, then the artifact, then one adapter per helper symbol. It relocates
 * the artifact against those adapter offsets and patches each stub's 32-bit displacement to its
 * target. Invoke wraps a per-call Route in a GCHandle and passes the handle as the first native
 * argument, which every helper turns back into the Route. Helpers record the first exception in
 * the Route instead of throwing through native frames, and Invoke rethrows it after native code
 * returns.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Linq;
using System.Runtime.CompilerServices;
using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>Executes a whole-program machine-code artifact that calls the managed helpers.</summary>
public sealed class NativeWin16Body : IDisposable
{
    /// <summary>
    /// Base of the executable image; entry delegates point into it at their stub offsets, and
    /// Dispose and the finalizer free it together with _size.
    /// </summary>
    private readonly nint _address;
    private readonly int _size;
    private readonly Entry _entry;
    private bool _disposed;

    /// <summary>
    /// Copies the MachineState out of native memory, runs the action on the copy, and writes the
    /// copy back in the finally block, so changes made before an exception still reach native code.
    /// When an earlier helper has already failed, nothing is read or written.
    /// </summary>
    static unsafe void StateOperation(
        nint context,
        nint address,
        StateAction action)
    {
        var route = Get(context);
        if (route.Error is not null) return;
        var state = Marshal.PtrToStructure<MachineState>(address);
        try
        {
            action(ref state);
        }
        catch (Exception exception)
        {
            // The exception is stored rather than rethrown so it never unwinds through native
            // frames; Invoke raises it later.
            route.Error = exception;
        }
        finally
        {
            Marshal.StructureToPtr(state, address, false);
        }
    }

    /// <summary>
    /// Shared wrapper for the value-returning helpers: 0 is returned both after an earlier failure
    /// and when the read throws, so native code gets a defined value and the Route keeps the cause.
    /// </summary>
    static uint GuardRead(nint context, Func<uint> read)
    {
        var route = Get(context);
        if (route.Error is not null) return 0;
        try
        {
            return read();
        }
        catch (Exception exception)
        {
            route.Error = exception;
            return 0;
        }
    }

    /// <summary>
    /// Same pattern as GuardRead for helpers that return nothing.
    /// </summary>
    static void Guard(nint context, Action write)
    {
        var route = Get(context);
        if (route.Error is not null) return;
        try
        {
            write();
        }
        catch (Exception exception)
        {
            route.Error = exception;
        }
    }

    private readonly Dictionary<string, Entry> _namedEntries = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    public unsafe NativeWin16Body(
        MachineCodeArtifact artifact,
        IReadOnlyDictionary<string, int>? entryPoints = null)
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64) throw new PlatformNotSupportedException("Native Win16 bodies require an AMD64 process.");
        if (artifact.Abi != X64Abi.Windows || artifact.Architecture != "AMD64") throw new ArgumentException("Expected an AMD64 Windows ABI artifact.", nameof(artifact));
        var bytes = new List<byte>();
        var namedEntries = new List<(string Name, int Offset, int Call, int Target)>();
        // With no map, one entry named "entry" starts at artifact offset 0.
        entryPoints ??= new Dictionary<string, int> { ["entry"] = 0 };
        if (entryPoints.Count == 0) throw new ArgumentException("At least one native entry is required.");
        foreach (var entryPoint in entryPoints)
        {
            // Each target must lie in [0, artifact length); an empty artifact therefore rejects
            // every entry.
            if (entryPoint.Value < 0 || entryPoint.Value >= artifact.Bytes.Length) throw new ArgumentException("Native entry is outside the linked artifact.");
            while (bytes.Count % 16 != 0) bytes.Add(0x90);
            var entryOffset = bytes.Count;
            if (OperatingSystem.IsWindows())
                bytes.AddRange([0xE9, 0, 0, 0, 0]);
            else
                bytes.AddRange([0x48, 0x83, 0xEC, 0x28, 0x48, 0x89, 0xF9, 0x48, 0x89, 0xF2, 0xE8, 0, 0, 0, 0, 0x48, 0x83, 0xC4, 0x28, 0xC3]);
            // Call is the image offset of the stub's 4-byte displacement field: 1 byte into the
            // short Windows stub, 11 bytes into the longer stub used elsewhere.
            namedEntries.Add((entryPoint.Key, entryOffset, entryOffset + (OperatingSystem.IsWindows() ? 1 : 11), entryPoint.Value));
        }
        while (bytes.Count % 16 != 0) bytes.Add(0x90);
        // Example: one entry on Windows gives a 5-byte stub padded to 16, so the artifact starts
        // at 16; the 20-byte stub elsewhere pads to 32.
        var artifactOffset = bytes.Count;
        bytes.AddRange(artifact.Bytes);
        var helperOffsets = new Dictionary<string, ulong>();
        // The helper delegates live in static readonly fields, which keeps them reachable for as
        // long as native code may call the function pointers taken from them.
        foreach (var (name, helper) in new (string Name, Delegate Helper)[]
        {
            ("__win16_read_word", _read),
            ("__win16_write_word", _write),
            ("__win16_call_service", _service),
            ("__win16_read_byte", _readByte),
            ("__win16_read_dword", _readDword),
            ("__win16_write_byte", _writeByte),
            ("__win16_write_dword", _writeDword),
            ("__win16_string", _stringOperation),
            ("__win16_divide", _divide),
            ("__win16_interrupt", _interrupt),
            ("__win16_flow_transfer", _flow),
            ("__win16_call_target", _target),
            ("__win16_dispatch_fault", _dispatchFault),
            ("__win16_tail_target", _tail),
        })
        {
            // Records each adapter's offset inside the image under its symbol name; the relocator
            // receives these together with artifactOffset.
            helperOffsets.Add(name, (ulong)bytes.Count);
            bytes.AddRange(HelperAdapter(Marshal.GetFunctionPointerForDelegate(helper)));
        }
        var relocated = MachineCodeArtifactRelocator.Relocate(
            artifact,
            (ulong)artifactOffset,
            helperOffsets);
        var image = CollectionsMarshal.AsSpan(bytes);
        // The relocated bytes overwrite the raw artifact bytes copied in earlier, at the same
        // offset.
        relocated.CopyTo(image[artifactOffset..]);
        // The displacement is measured from the end of the 4-byte field. Example on Windows with
        // artifactOffset 16, Call 1 and Target 40: 16 + 40 - 1 - 4 = 51.
        foreach (var descriptor in namedEntries)
            BinaryPrimitives.WriteInt32LittleEndian(
                CollectionsMarshal.AsSpan(bytes)[descriptor.Call..(descriptor.Call + 4)],
                artifactOffset + descriptor.Target - descriptor.Call - 4);
        _size = bytes.Count;
        _address = ExecutableMemory.Allocate(CollectionsMarshal.AsSpan(bytes));
        try
        {
            foreach (var descriptor in namedEntries)
                _namedEntries.Add(descriptor.Name, Marshal.GetDelegateForFunctionPointer<Entry>(_address + descriptor.Offset));
            // The default entry is the first pair enumerated from entryPoints; a named Invoke can
            // reach any other entry.
            _entry = _namedEntries[namedEntries[0].Name];
        }
        catch
        {
            // If building the delegates fails, the allocation is released here, because the object
            // never finishes construction and Dispose cannot run.
            ExecutableMemory.Free(_address, _size);
            throw;
        }
    }

    public unsafe ushort Invoke(
        ref MachineState state,
        SegmentMemory memory,
        Win16CallDispatcher dispatcher,
        string? nativeEntryName = null)
    {
        // The lock serializes calls on one instance. Monitor is reentrant, so a helper on the same
        // thread that calls back into Invoke does not deadlock, and that nested call gets its own
        // Route.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A fresh Route per call keeps errors from one invocation from silencing the helpers
            // of the next.
            var route = new Route { Memory = memory, Dispatcher = dispatcher };
            var handle = GCHandle.Alloc(route);
            try
            {
                // An unknown nativeEntryName throws KeyNotFoundException before native code runs.
                var result = (nativeEntryName is null ? _entry : _namedEntries[nativeEntryName])(GCHandle.ToIntPtr(handle), ref state);
                // Native code may have returned normally after a helper failed, so the stored
                // error is checked before the result is trusted.
                if (route.Error is not null)
                    throw new InvalidOperationException("Native Win16 runtime helper failed.", route.Error);
                return result;
            }
            finally
            {
                // Freed only after native code returns, because every helper dereferences this
                // handle.
                handle.Free();
            }
        }
    }

    public void Register(
        Win16CallDispatcher dispatcher,
        SegmentMemory memory,
        string name,
        Win16CodeAddress target,
        Translator.IR.CallDistance distance,
        string? nativeEntryName = null)
    {
        // Each dispatcher call for this name re-enters Invoke with the caller's state and memory;
        // the fourth callback argument is ignored.
        dispatcher.Register(name, target, distance, (ref state, callMemory, calls, _) =>
            Invoke(ref state, callMemory, calls, nativeEntryName));
    }

    /// <summary>
    /// Valid only while Invoke holds the handle; a helper called after it is freed would
    /// dereference a stale handle.
    /// </summary>
    static Route Get(nint context) => (Route)GCHandle.FromIntPtr(context).Target!;

    /// <summary>
    /// Emits a stub that loads the callback address as a 64-bit immediate and transfers to it. On
    /// Windows that transfer is the whole stub; elsewhere it is a call wrapped in extra prologue
    /// and epilogue bytes, which save and restore registers 6 through 15 around the callback.
    /// </summary>
    static byte[] HelperAdapter(nint callback)
    {
        var bytes = new List<byte>();
        // Emits a store (load false) or a load of register reg to or from a stack slot at (reg -
        // 6) * 16, so registers 6 to 15 use offsets 0, 16, up to 144; registers 8 and above get an
        // extra prefix byte.
        void MoveXmm(bool load, int reg)
        {
            bytes.Add(0xF3);
            if (reg >= 8) bytes.Add(0x44);
            bytes.AddRange([0x0F, load ? (byte)0x6F : (byte)0x7F, (byte)(0x84 | ((reg & 7) << 3)), 0x24]);
            bytes.AddRange(BitConverter.GetBytes((reg - 6) * 16));
        }
        if (!OperatingSystem.IsWindows())
        {
            bytes.AddRange([0x57, 0x56, 0x48, 0x81, 0xEC, 0xA8, 0x00, 0x00, 0x00]);
            for (int reg = 6; reg < 16; reg++) MoveXmm(false, reg);
            bytes.AddRange([0x48, 0x89, 0xCF, 0x48, 0x89, 0xD6, 0x4C, 0x89, 0xC2, 0x4C, 0x89, 0xC9]);
        }
        bytes.AddRange([0x48, 0xB8]);
        bytes.AddRange(BitConverter.GetBytes((long)callback));
        if (OperatingSystem.IsWindows()) bytes.AddRange([0xFF, 0xE0]);
        else
        {
            bytes.AddRange([0xFF, 0xD0]);
            // Restores the registers in the same slots the prologue stored them, after the
            // callback returns.
            for (int reg = 6; reg < 16; reg++) MoveXmm(true, reg);
            bytes.AddRange([0x48, 0x81, 0xC4, 0xA8, 0x00, 0x00, 0x00, 0x5E, 0x5F, 0xC3]);
        }
        return bytes.ToArray();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            ExecutableMemory.Free(_address, _size);
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Frees the image when Dispose was never called; the flag stops a second free after Dispose.
    /// </summary>
    ~NativeWin16Body()
    {
        if (!_disposed)
            ExecutableMemory.Free(_address, _size);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate ushort Entry(nint context, ref MachineState state);
    /// <summary>
    /// Per-invocation context behind the GCHandle: the memory and dispatcher helpers act on, plus
    /// the first recorded failure.
    /// </summary>
    private sealed class Route
    {
        public required SegmentMemory Memory;
        public required Win16CallDispatcher Dispatcher;
        public Exception? Error;
    }
    private delegate void StateAction(ref MachineState state);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ushort ReadHelper(nint context, ushort segment, ushort offset);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WriteHelper(nint context, ushort segment, ushort offset, ushort value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ServiceHelper(nint context, nint state, ushort service);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint ReadValue(nint context, ushort segment, ushort offset);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WriteValue(nint context, ushort segment, ushort offset, uint value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void OperationHelper(nint context, nint state, uint value, ushort form);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ushort InterruptHelper(nint context, nint state, uint vector, ushort form);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FaultHelper(nint context, nint state);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ushort TailHelper(nint context, nint state, uint pointer, ushort farJump);

    private static readonly ReadHelper _read = (context, segment, offset) =>
    {
        var route = Get(context);
        if (route.Error is not null) return 0;
        // Same first-error rule as GuardRead: after a failure every read yields 0.
        try { return route.Memory.ReadWord(segment, offset); }
        catch (Exception exception) { route.Error = exception; return 0; }
    };
    private static readonly WriteHelper _write = (context, segment, offset, value) =>
    {
        var route = Get(context);
        if (route.Error is not null) return;
        try { route.Memory.WriteWord(segment, offset, value); }
        catch (Exception exception) { route.Error = exception; }
    };
    /// <summary>
    /// Maps the service number to a canonical API name through Win16ApiRegistry and dispatches it
    /// as a far call, writing the state back in the finally block as StateOperation does.
    /// </summary>
    private static readonly ServiceHelper _service = (context, stateAddress, service) =>
    {
        var route = Get(context);
        if (route.Error is not null) return;
        var state = Marshal.PtrToStructure<MachineState>(stateAddress);
        try
        {
            var identity = Win16ApiRegistry.Get(service).Identity.CanonicalName;
            route.Dispatcher.Call(ref state, route.Memory, identity, Translator.IR.CallDistance.Far);
        }
        catch (Exception exception)
        {
            route.Error = exception;
        }
        finally
        {
            Marshal.StructureToPtr(state, stateAddress, false);
        }
    };
    private static readonly ReadValue _readByte = (context, segment, offset) =>
        GuardRead(context, () => Get(context).Memory.ReadByte(segment, offset));
    private static readonly ReadValue _readDword = (context, segment, offset) =>
        GuardRead(context, () => Get(context).Memory.ReadDword(segment, offset));
    private static readonly WriteValue _writeByte = (context, segment, offset, value) =>
        Guard(context, () => Get(context).Memory.WriteByte(segment, offset, (byte)value));
    private static readonly WriteValue _writeDword = (context, segment, offset, value) =>
        Guard(context, () => Get(context).Memory.WriteDword(segment, offset, value));
    private static readonly OperationHelper _stringOperation = (context, state, value, form) =>
        StateOperation(context, state, (ref MachineState item) =>
            Win16InstructionServices.String(
                ref item,
                Get(context).Memory,
                (ushort)value,
                (Translator.IR.RepeatPrefix)form));
    private static readonly InterruptHelper _interrupt = (context, state, vector, form) =>
    {
        StateOperation(context, state, (ref MachineState item) =>
            Get(context).Dispatcher.Interrupt(
                ref item,
                Get(context).Memory,
                checked((byte)vector)));
        // Returns 1 when no error is recorded and 0 otherwise. A vector above 255 makes the
        // checked cast throw OverflowException, which StateOperation stores, so the result becomes
        // 0.
        return (ushort)(Get(context).Error is null ? 1 : 0);
    };
    private static readonly OperationHelper _flow = (context, state, value, form) =>
        StateOperation(context, state, (ref MachineState item) =>
        {
            var route = Get(context);
            // Without a ControlTransfer on the dispatcher the helper fails with this error, stored
            // like any other.
            var transfer = route.Dispatcher.ControlTransfer
                ?? throw new InvalidOperationException("No whole-program control context.");
            transfer(ref item, route.Memory, value, form);
        });
    private static readonly OperationHelper _divide = (context, state, value, form) =>
        StateOperation(context, state, (ref MachineState item) =>
            Win16InstructionServices.Divide(ref item, value, form));
    private static readonly OperationHelper _target = (context, state, value, form) =>
        StateOperation(context, state, (ref MachineState item) =>
        {
            // The 32-bit value packs segment in the high half and offset in the low half:
            // 0x12340010 becomes segment 0x1234, offset 0x0010. Form 1 selects a far call and any
            // other value a near call.
            Get(context).Dispatcher.Call(
                ref item,
                Get(context).Memory,
                new Win16CodeAddress((ushort)(value >> 16), (ushort)value),
                form == 1 ? Translator.IR.CallDistance.Far : Translator.IR.CallDistance.Near);
        });
    private static readonly FaultHelper _dispatchFault = (context, state) =>
    {
        var route = Get(context);
        // Keeps an earlier error if one exists, so the first cause is the one Invoke reports.
        route.Error ??= new InvalidOperationException("Unapproved original indirect target or table index.");
    };
    private static readonly TailHelper _tail = (context, address, pointer, farJump) =>
    {
        var route = Get(context);
        if (route.Error is not null) return 0;
        var state = Marshal.PtrToStructure<MachineState>(address);
        try
        {
            // Unpacks the pointer like _target. Any nonzero farJump means far, and the
            // dispatcher's ushort result goes back to native code, with 0 after a failure.
            return route.Dispatcher.Tail(
                ref state,
                route.Memory,
                new Win16CodeAddress((ushort)(pointer >> 16), (ushort)pointer),
                farJump != 0);
        }
        catch (Exception exception)
        {
            route.Error = exception;
            return 0;
        }
        finally
        {
            Marshal.StructureToPtr(state, address, false);
        }
    };
}
