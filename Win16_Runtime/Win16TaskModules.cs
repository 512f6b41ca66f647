/*
 * Emulates a small module loader for the 16-bit guest. A load call hands out the fixed handle
 * 0x600 for MMSYSTEM, a lookup call turns procedure names or ordinals into synthetic F100:code
 * addresses, and a free call drops a reference. The constructor registers every Procedures entry
 * with the program control, so a guest far call to F100:code lands in InvokeProcedure.
 * InvokeProcedure reads the guest stack, marshals arguments into native buffers and forwards them
 * to the named backend export. MCI device IDs are translated through _devices, which Mci fills on
 * open and empties on close; CloseDevices releases what is left when the last reference goes or on
 * Dispose.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Win16_Runtime;

public sealed class Win16TaskModules : IDisposable
{
    /// <summary>
    /// Identities Invoke accepts; any other identity is rejected with NotSupportedException before
    /// arguments are read.
    /// </summary>
    public static ISet<string> Implemented { get; } = new HashSet<string>
    {
        "KERNEL.#50", "KERNEL.#95", "KERNEL.#96",
    };
    /// <summary>
    /// Each entry ties a guest procedure name and its synthetic code to a native export and to the
    /// guest stack bytes the procedure pops; mciSendCommand pops 12 bytes for two words and two
    /// dwords.
    /// </summary>
    public static IReadOnlyList<(string Proc, ushort Code, string Native, ushort CleanupBytes)> Procedures { get; } = Array.AsReadOnly(
        new (string, ushort, string, ushort)[]
        {
            ("sndPlaySound", 2, "sndPlaySoundW", 6),
            ("midiOutGetNumDevs", 201, "midiOutGetNumDevs", 0),
            ("waveOutGetNumDevs", 401, "waveOutGetNumDevs", 0),
            ("mciSendCommand", 701, "mciSendCommandW", 12),
            ("mciGetErrorString", 706, "mciGetErrorStringW", 10),
        });
    private readonly SegmentMemory _memory;
    private readonly IWin16MultimediaBackend _backend;
    private readonly Win16GuiHandles _handles;
    private readonly string _directory;
    private bool _disposed;
    /// <summary>
    /// Successful MMSYSTEM loads not yet matched by a free; procedures may run only while this is
    /// above zero.
    /// </summary>
    private int _references;
    /// <summary>
    /// Maps guest MCI device IDs to native IDs; guest IDs come from _nextDevice and are not reused
    /// within one instance.
    /// </summary>
    private readonly Dictionary<ushort, uint> _devices = [];
    private int _nextDevice = 1;
    public Win16TaskModules(SegmentMemory memory, Win16ProgramControl control,
        IWin16MultimediaBackend backend, Win16GuiHandles handles, string directory)
    {
        _memory = memory; _backend = backend; _handles = handles;
        // Resolved once so relative sound and media names from the guest are combined with a fixed
        // absolute directory.
        _directory = Path.GetFullPath(directory);
        foreach (var (name, code, _, _) in Procedures)
            control.RegisterModuleProcedure(new(0xF100, code), "MMSYSTEM." + name,
                (ref MachineState state, SegmentMemory segment) =>
                    InvokeProcedure(name, ref state));
    }
    /// <summary>
    /// Linear reverse lookup; an unknown native ID yields 0 because FirstOrDefault returns the
    /// default pair.
    /// </summary>
    public ushort GuestDevice(uint native) => _devices.FirstOrDefault(p => p.Value == native).Key;
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        // Arguments are read from the copy taken on entry, while results go into the caller's
        // state.
        var c = Win16ExportContracts.Get(identity); var saved = state;
        uint A(int i) => c.Argument(i, _memory, in saved);
        uint result = 0;
        if (c.Ordinal == 95)
        {
            // Only the last path component counts once backslashes become slashes, so
            // SYSTEM\MMSYSTEM.DLL matches.
            string module = Path.GetFileName(Win16TaskKernelServices.ReadString(_memory, A(0)).Replace('\\', '/'));
            if (module.Equals("MMSYSTEM.DLL", StringComparison.OrdinalIgnoreCase)
                || module.Equals("MMSYSTEM", StringComparison.OrdinalIgnoreCase))
            {
                // Each load the backend accepts adds one reference and returns 0x600; a failed
                // backend load returns 0, and any other module name returns 2.
                if (_backend.Load()) { _references++; result = 0x600; }
            }
            else result = 2;
        }
        else if (c.Ordinal == 96)
        { if (A(0) == 0x600 && _references > 0 && --_references == 0) { CloseDevices(); _backend.Unload(); } }
        // GetProcAddress is valid only for module 0x600.  Procedures, looked up by
        // name or by ordinal, map to synthetic F100:code callbacks.
        else if (A(0) == 0x600 && _references > 0)
        {
            // A value whose high word is zero is an ordinal matched against Code; otherwise it is
            // a far pointer to a case-sensitive name.
            uint name = A(1);
            var procedure = name >> 16 == 0 ? Procedures.FirstOrDefault(p => p.Code == name)
                : Procedures.FirstOrDefault(p => p.Proc.Equals(
                    Win16TaskKernelServices.ReadString(_memory, name), StringComparison.Ordinal));
            // An address is returned only if the backend has the export; mciSendCommand, code 701,
            // gives 0xF10002BD, split into DX 0xF100 and AX 0x02BD.
            if (procedure.Proc is not null && _backend.HasExport(procedure.Native))
                result = 0xF100_0000u | procedure.Code;
        }
        if (c.ReturnBytes != 0) { state.AX=(ushort)result; if(c.ReturnBytes==4)state.DX=(ushort)(result>>16); }
        return c.CleanupBytes;
    }
    public ushort InvokeProcedure(string name, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_references == 0) throw new InvalidOperationException("Call through an unloaded module procedure.");
        // Single cannot miss here because the constructor registers only names taken from
        // Procedures.
        var p = Procedures.Single(x => x.Proc == name);
        using var buffers = new Win16NativeBuffers(_memory);
        var frame = state;
        // Arguments start 4 bytes above SP, past the far return address, and argument n sits 2n
        // bytes further, so D(1) reads the dword at SP+6.
        ushort W(int n) => _memory.ReadWord(frame.SS, (ushort)(frame.SP + 4 + n * 2));
        uint D(int n) => _memory.ReadDword(frame.SS, (ushort)(frame.SP + 4 + n * 2));
        nint Call(params nint[] args) => _backend.Call(p.Native, args);
        uint result = 0;
        if (name is "midiOutGetNumDevs" or "waveOutGetNumDevs") result = (ushort)Call();
        else if (name == "sndPlaySound")
        {
            // Flags word at SP+4 and sound pointer at SP+6, matching the 6 cleanup bytes; a null
            // pointer passes a null native pointer.
            uint sound = D(1); ushort flags = W(0);
            nint soundPointer = 0;
            if (sound is not 0)
            {
                string soundFile = Win16TaskKernelServices.ReadString(_memory, sound);
                if (!Path.IsPathRooted(soundFile))
                    soundFile = Path.Combine(_directory, soundFile.Replace('\\', Path.DirectorySeparatorChar));
                soundPointer = buffers.Wide(soundFile);
            }
            // Flag 4 is refused with NotSupportedException before the native call.
            if ((flags & 4) != 0) throw new NotSupportedException(
                "SND_MEMORY requires an owned WAVE resource lifetime.");
            result = (uint)Call(soundPointer, flags);
        }
        else if (name == "mciGetErrorString")
        {
            // Length word at SP+4, destination pointer at SP+6, error code dword at SP+10; a
            // length of zero skips the call and returns 0.
            int length = W(0); uint destination = D(1); uint id = D(3);
            if (length > 0)
            {
                buffers.ValidateWrite(destination, length);
                // Two bytes per UTF-16 character, so the native buffer holds length characters.
                nint native = buffers.Alloc(length * 2);
                result = (uint)Call((nint)id, native, length);
                if (result != 0)
                {
                    string text = Marshal.PtrToStringUni(native) ?? "";
                    byte[] ansi = Win16NativeBuffers.Ansi.GetBytes(text);
                    // One byte is kept for the terminator: with length 8 and a 20-character
                    // message, 7 bytes are copied and 8 bytes ending in zero are written.
                    int copied = Math.Min(ansi.Length, length - 1);
                    var final = new byte[copied + 1];
                    ansi.AsSpan(0, copied).CopyTo(final); buffers.Write(destination, final);
                }
            }
        }
        else result = Mci(W(5), W(4), D(2), D(0), buffers);
        // mciSendCommand returns a dword in DX:AX; the other procedures set only AX.
        state.AX = (ushort)result; if (name == "mciSendCommand") state.DX = (ushort)(result >> 16);
        return p.CleanupBytes;
    }
    /// <summary>
    /// Used by Mci, so every MCI command goes to the mciSendCommandW export.
    /// </summary>
    private nint Call(params nint[] args) => _backend.Call("mciSendCommandW", args);
    private uint Mci(ushort device, ushort command, uint flags, uint pointer, Win16NativeBuffers b)
    {
        if (command is 0x803) // MCI_OPEN_W
        {
            // Guest open block: five dwords for callback, device ID, type, name and alias; the
            // native block places them at offsets 0, 8, 12, 20 and 28.
            byte[] open = b.Read(pointer, 20);
            uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(open.AsSpan(at));
            // Checked before the native call because the new guest device ID is later written at
            // offset 4 of this block.
            b.ValidateWrite(pointer, 20);
            nint native = b.Alloc(36);
            // With flag 1 the low word of the first dword is a guest window ID turned into its
            // native handle.
            nint callback = (flags & 1) != 0 ? Window((ushort)U32(0)) : 0;
            Win16NativeBuffers.WP(native, 0, callback);
            uint deviceType = U32(8), name = U32(12), alias = U32(16);
            // The device type is read only with flag 0x2000. With flag 0x1000 it is a numeric ID
            // passed as is, not a string pointer.
            if ((flags & 0x2000) != 0)
                Win16NativeBuffers.WP(native, 12, (flags & 0x1000) != 0 ? (nint)deviceType : b.String(deviceType, false));
            // Flag 0x200 makes the name a file name, resolved like sound files; flag 0x400 passes
            // the alias as a string.
            if ((flags & 0x200) != 0)
            {
                string fileName = Win16TaskKernelServices.ReadString(_memory, name);
                if (!Path.IsPathRooted(fileName))
                    fileName = Path.Combine(_directory, fileName.Replace('\\', Path.DirectorySeparatorChar));
                Win16NativeBuffers.WP(native, 20, b.Wide(fileName));
            }
            if ((flags & 0x400) != 0) Win16NativeBuffers.WP(native, 28, b.String(alias, false));
            uint result = (uint)Call(device, command, (nint)flags, native);
            // On failure the native error is returned and no guest ID is assigned.
            if (result != 0) return result;
            uint id = Win16NativeBuffers.U32(native, 8);
            // If guest IDs would reach 0xFFFF, the newly opened native device is closed again and
            // 264 returned, leaving no unmapped native device.
            if (_nextDevice >= 0xFFFF) { Call((nint)id, 0x804 /* MCI_CLOSE_W */, 0, 0); return 264; }
            ushort guest = (ushort)_nextDevice++;
            _devices.Add(guest, id);
            _memory.WriteWord((ushort)(pointer >> 16), (ushort)(pointer + 4), guest);
            return 0;
        }
        // Every command except open needs a known guest ID.
        if (!_devices.TryGetValue(device, out uint nativeDevice)) return 257; // invalid device ID
        if (command is 0x804)
        {
            uint result = (uint)Call((nint)nativeDevice, command, (nint)flags, 0);
            // A failed native close keeps the mapping, so the guest ID stays usable.
            if (result == 0) _devices.Remove(device);
            return result;
        }
        if (command is 0x814) // MCI_STATUS_W
        {
            // Guest status block: callback, return, item and track dwords at 0, 4, 8, 12; native:
            // callback 0, return 8, item 16, track 20.
            byte[] status = b.Read(pointer, 16);
            b.ValidateWrite(pointer, 16);
            nint native = b.Alloc(24);
            uint item = BinaryPrimitives.ReadUInt32LittleEndian(status);
            if ((flags & 1) != 0) Win16NativeBuffers.WP(native, 0, Window((ushort)item));
            Win16NativeBuffers.W32(native, 16, BinaryPrimitives.ReadUInt32LittleEndian(status.AsSpan(8)));
            Win16NativeBuffers.W32(native, 20, BinaryPrimitives.ReadUInt32LittleEndian(status.AsSpan(12)));
            uint result = (uint)Call((nint)nativeDevice, command, (nint)flags, native);
            if (result == 0)
            {
                // dwReturn is DWORD_PTR and must fit the original guest DWORD.
                nuint value = (nuint)Win16NativeBuffers.Ptr(native, 8);
                // A pointer-sized native return above 32 bits throws rather than being truncated.
                if (value > uint.MaxValue)
                    throw new NotSupportedException("MCI status result exceeds the original DWORD.");
                _memory.WriteDword((ushort)(pointer >> 16), (ushort)(pointer + 4), (uint)value);
            }
            return result;
        }
        if (command is 0x806)
        {
            // Three guest dwords map to native offsets 0, 8 and 12; nothing is written back, so no
            // write check is made.
            byte[] set = b.Read(pointer, 12);
            nint native = b.Alloc(16);
            uint item = BinaryPrimitives.ReadUInt32LittleEndian(set);
            if ((flags & 1) != 0) Win16NativeBuffers.WP(native, 0, Window((ushort)item));
            Win16NativeBuffers.W32(native, 8, BinaryPrimitives.ReadUInt32LittleEndian(set.AsSpan(4)));
            Win16NativeBuffers.W32(native, 12, BinaryPrimitives.ReadUInt32LittleEndian(set.AsSpan(8)));
            return (uint)Call((nint)nativeDevice, command, (nint)flags, native);
        }
        // Commands other than open, close, status and 0x806 return 261 without calling the
        // backend.
        return 261;
    }
    private nint Window(ushort id)
    {
        if (id == 0) return 0;
        if (!_handles.TryGet(id, Win16GuiHandleKind.Window, out var h)) throw new InvalidDataException("Invalid multimedia callback window.");
        return h.Native;
    }
    private void CloseDevices()
    {
        // Native close results are ignored and the map is cleared regardless.
        foreach (uint id in _devices.Values) _backend.Call("mciSendCommandW", (nint)id, 0x804, 0, 0);
        _devices.Clear();
        // A final sndPlaySoundW call with null arguments is made whenever the backend exports it.
        if (_references >= 0 && _backend.HasExport("sndPlaySoundW")) _backend.Call("sndPlaySoundW", 0, 0);
    }
    public void Dispose()
    {
        if (_disposed) return;
        // One cleanup and unload covers all outstanding references, whatever their count.
        if (_references > 0) { CloseDevices(); _backend.Unload(); }
        _references = 0; _disposed = true;
    }
}
