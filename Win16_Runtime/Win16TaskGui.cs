/*
 * Bridges Win16 GUI exports to native USER32, GDI32 and KERNEL32 calls made through an
 * IWin16GuiBackend, translating 16-bit arguments and handles both ways. Win16TaskGui looks up a
 * JSON plan for each export identity, reads the arguments through its export contract, and
 * converts each one by a role code: signed, unsigned, text, or a tracked handle. It then makes the
 * call and writes the mapped result into AX, and into DX for long results. Win16TaskGuiResources
 * reads the module's NE resources to build native menus, bitmaps, accelerator tables, icons and
 * cursors, and it can convert dialog templates. Objects from both classes go into a
 * Win16GuiHandles table, which maps native handles to 16-bit ids, and disposal releases the owned
 * objects.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Runtime.InteropServices;
using Translator.Binary;

namespace Win16_Runtime;

public sealed class Win16TaskGui : IDisposable
{
    private readonly SegmentMemory _memory;
    private readonly IWin16GuiBackend _backend;
    private bool _disposed;

    /// <summary>
    /// The caller may supply this table, which lets other components share it; otherwise an empty
    /// one is created.
    /// </summary>
    public Win16GuiHandles Handles { get; }

    public Win16TaskGui(SegmentMemory memory, IWin16GuiBackend backend, Win16GuiHandles? handles = null)
    {
        _memory = memory;
        _backend = backend;
        Handles = handles ?? new();
    }

    /// <summary>
    /// Runs once, while the static Plans property is initialised, so any exception thrown here
    /// surfaces as a type initialisation error on first use of the class.
    /// </summary>
    static IReadOnlyList<Win16GuiPlan> Load()
    {
        using Stream stream = typeof(Win16TaskGui).Assembly.GetManifestResourceStream("Win16.Runtime.Win16GuiPlans.json")!;
        return Array.AsReadOnly(JsonSerializer.Deserialize<Win16GuiPlan[]>(stream)!);
    }

    public static IReadOnlyList<Win16GuiPlan> Plans { get; } = Load();

    /// <summary>
    /// Holds the identities of all loaded plans, compared ordinally, which matches the == lookup in
    /// Invoke.
    /// </summary>
    public static ISet<string> Implemented { get; } = Plans.Select(p => p.Identity).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Maps the type letter of a role code to a handle kind; only these five letters are accepted,
    /// so Icon and Accelerator never come from a plan.
    /// </summary>
    static Win16GuiHandleKind Kind(char type) => type switch
    {
        'h' => Win16GuiHandleKind.Window,
        'd' => Win16GuiHandleKind.Dc,
        'g' => Win16GuiHandleKind.GdiObject,
        'm' => Win16GuiHandleKind.Menu,
        'c' => Win16GuiHandleKind.Cursor,
        _ => throw new InvalidDataException("Unknown GUI handle type.")
    };

    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // SingleOrDefault also throws if two plans share an identity.
        Win16GuiPlan plan = Plans.SingleOrDefault(p => p.Identity == identity) ?? throw new NotSupportedException(identity);
        Win16ExportContract contract = Win16ExportContracts.Get(identity);
        // Lambdas cannot capture a ref parameter, so the arguments are read from a copy of the
        // state.
        MachineState snapshot = state;
        // Reads every argument before any conversion or native call; plan.Arguments needs at least
        // as many roles as the contract has arguments.
        uint[] values = Enumerable.Range(0, contract.Arguments.Count).Select(i => contract.Argument(i, _memory, snapshot)).ToArray();
        nint[] native = new nint[values.Length];
        var text = new List<nint>();
        // Stays the failure value when a handle argument cannot be resolved, because the native
        // call is then skipped.
        uint result = plan.Failure;
        try
        {
            bool complete = true;
            for (int i = 0; i < native.Length; i++)
            {
                string role = plan.Arguments[i]; uint value = values[i];
                // The "s" role sign-extends the low 16 bits, so 0xFFFE becomes -2; "u" and "l"
                // zero-extend the full value.
                if (role == "s") native[i] = unchecked((short)value);
                else if (role is "u" or "l") native[i] = (nint)value;
                else if (role == "text")
                {
                    // The low word is the offset and the high word the segment, so 0x12340010
                    // reads the ANSI string at 1234:0010, scanning at most 0x10000 bytes; the
                    // UTF-16 copy is freed in the finally block.
                    nint pointer = Marshal.StringToHGlobalUni(new Win16Marshaller(_memory).ReadAnsi(unchecked(new FarPointer((ushort)(value & 0xffff), (ushort)(value >> 16))), 0x10000));
                    text.Add(pointer); native[i] = pointer;
                }
                else
                {
                    // A handle role is an optional "owned-" prefix, a type letter, and an optional
                    // trailing '?' that lets 0 pass as a null handle; "owned-d", for example,
                    // accepts only a DC the table marks as owned.
                    bool owned = role.StartsWith("owned-", StringComparison.Ordinal);
                    char type = owned ? role[6] : role[0];
                    // A value above 0xFFFF, an unknown id, the wrong kind, or a missing ownership
                    // flag stops conversion, and AX gets plan.Failure.
                    if (value == 0 && role.EndsWith('?')) native[i] = 0;
                    else if (value <= ushort.MaxValue && Handles.TryGet((ushort)value, Kind(type), out Win16GuiHandle handle) && (!owned || handle.Owned)) native[i] = handle.Native;
                    else { complete = false; break; }
                }
            }
            if (complete)
            {
                // GDI ordinal 128 goes to KERNEL32, every other GDI plan to GDI32, and every
                // non-GDI plan to USER32.
                string module = plan.Module == "GDI" && plan.Ordinal == 128 ? "KERNEL32" : plan.Module == "GDI" ? "GDI32" : "USER32";
                nint raw = _backend.Call(module, plan.NativeName, native);
                if (plan.Identity == "GDI.#80" && native[1] == 24 && (int)raw == -1) raw = 32767;
                if (plan.Result is "h" or "d" or "g" or "m" or "c" or "owned-d")
                {
                    bool owned = plan.Result.StartsWith("owned-", StringComparison.Ordinal);
                    // For GetDlgItem and GetSubMenu, the 16-bit id in the first argument is
                    // recorded as the new handle's parent; for all other calls the parent is 0.
                    char type = owned ? plan.Result[6] : plan.Result[0]; ushort parent = plan.NativeName is "GetDlgItem" or "GetSubMenu" ? (ushort)values[0] : (ushort)0;
                    result = Handles.Add(raw, Kind(type), owned, parent);
                    // If the table returns 0 for the new entry, the owned DC would never be
                    // released. "owned-d" is the only owned result role, so DeleteDC is the
                    // matching release.
                    if (owned && raw != 0 && result == 0) _ = _backend.Call("GDI32", "DeleteDC", raw);
                }
                else if (plan.Result == "muldiv")
                {
                    int quotient = (int)raw;
                    // Results outside the 16-bit signed range become -1. For example, 40000 gives
                    // 0xFFFF and -5 gives 0xFFFB.
                    result = unchecked((ushort)(quotient < short.MinValue || quotient > short.MaxValue ? -1 : (short)quotient));
                }
                else result = unchecked((uint)raw);
                // After a nonzero native result, the id passed in the release argument is removed
                // from the table only; no native release is made here.
                if (plan.ReleaseArgument >= 0 && raw != 0) Handles.Forget(unchecked((ushort)values[plan.ReleaseArgument]));
            }
            // "void" leaves AX untouched, and "long" also puts the high word in DX, so 0x00012345
            // gives AX 0x2345 and DX 0x0001.
            if (plan.Result != "void") { state.AX = unchecked((ushort)result); if (plan.Result == "long") state.DX = unchecked((ushort)(result >>> 16)); }
            return contract.CleanupBytes;
        }
        finally { foreach (nint pointer in text) Marshal.FreeHGlobal(pointer); }
    }

    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        // Menus are destroyed first, then DCs, then everything else. The list is copied before the
        // loop, so the Forget calls do not change what is being enumerated.
        foreach (Win16GuiHandle handle in Handles.Entries.Where(e => e.Owned).OrderBy(e => e.Kind == Win16GuiHandleKind.Menu ? 0 : e.Kind == Win16GuiHandleKind.Dc ? 1 : 2).ToArray())
        {
            // DCs and GDI objects are released through GDI32, and all other kinds through USER32.
            string module = handle.Kind is Win16GuiHandleKind.Dc or Win16GuiHandleKind.GdiObject ? "GDI32" : "USER32";
            string? function = handle.Kind switch { Win16GuiHandleKind.Window => "DestroyWindow", Win16GuiHandleKind.Dc => "DeleteDC", Win16GuiHandleKind.GdiObject => "DeleteObject", Win16GuiHandleKind.Menu => "DestroyMenu", Win16GuiHandleKind.Icon => "DestroyIcon", Win16GuiHandleKind.Cursor => "DestroyCursor", Win16GuiHandleKind.Accelerator => "DestroyAcceleratorTable", _ => null };
            // Kinds with no release function are only dropped from the table.
            if (function is not null) { _ = _backend.Call(module, function, handle.Native); } Handles.Forget(handle.Id);
        }
    }
}

/// <summary>Implements the user.exe resource-loading exports over the module's NE resources.</summary>
public sealed class Win16TaskGuiResources : IDisposable
{
    public static ISet<string> Implemented { get; } = new HashSet<string> { "USER.#150", "USER.#173", "USER.#174", "USER.#175", "USER.#177" };
    /// <summary>
    /// _instance is the module's own instance handle; a request naming any other nonzero instance
    /// produces no object.
    /// </summary>
    private readonly NeResourceCatalog _catalog; private readonly SegmentMemory _memory; private readonly IWin16GuiBackend _backend; private readonly Win16GuiHandles _handles; private readonly ushort _instance; private bool _disposed;
    public Win16TaskGuiResources(byte[] source, SegmentMemory memory, IWin16GuiBackend backend, Win16GuiHandles handles, ushort instance) { _catalog = new(source); _memory = memory; _backend = backend; _handles = handles; _instance = instance; }
    /// <summary>
    /// A name with a nonzero high word is a far pointer to a string name, matched
    /// case-insensitively; otherwise its low word is a numeric id, so 0x00000065 finds id 101. The
    /// first matching resource wins.
    /// </summary>
    public byte[]? Find(int type, uint name)
    {
        string? text = name >> 16 != 0 ? new Win16Marshaller(_memory).ReadAnsi(unchecked(new FarPointer((ushort)name, (ushort)(name >> 16))), 0x10000) : null;
        (NeResource resource, int index) = _catalog.Resources.Select((r, i) => (r, i)).FirstOrDefault(x => x.r.Type.Id == type && (text is not null ? string.Equals(x.r.Identity.Name, text, StringComparison.OrdinalIgnoreCase) : x.r.Identity.Id == unchecked((ushort)name)));
        // A match in the resource list at index i is extracted as entry i + 1. No match leaves the
        // tuple's resource null and returns null.
        return resource is null ? null : _catalog.Extract(index + 1).Bytes;
    }
    /// <summary>Opens native GDI/USER objects from resources and tracks each result.</summary>
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this); if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        // The first argument is the requested instance and the second the resource name or id.
        Win16ExportContract contract = Win16ExportContracts.Get(identity); uint instance = contract.Argument(0, _memory, state), name = contract.Argument(1, _memory, state); ushort result = 0;
        // The native buffers are disposed when Invoke returns, so they last only for the duration
        // of the native calls.
        using var buffers = new Win16NativeBuffers(_memory);
        // These defaults, an owned GDI object, are what the bitmap branch uses.
        nint raw = 0; Win16GuiHandleKind kind = Win16GuiHandleKind.GdiObject; bool owned = true;
        // With instance 0, ordinals 173 and 174 load shared system cursors and icons; these are
        // marked unowned so that Dispose does not destroy them.
        if (instance == 0 && contract.Ordinal is 173 or 174)
        { kind = contract.Ordinal == 173 ? Win16GuiHandleKind.Cursor : Win16GuiHandleKind.Icon; raw = CallNative("USER32", contract.Ordinal == 173 ? "LoadCursorW" : "LoadIconW", 0, buffers.String(name, true)); owned = false; }
        else if (instance == 0 || instance == _instance)
        {
            // The first header word must be 0, and the second gives the number of extra header
            // bytes, so the items start at 4 + that value; a value of 0 starts them at offset 4.
            if (contract.Ordinal == 150) { kind = Win16GuiHandleKind.Menu; if (Find(4, name) is byte[] menuBytes) { if (menuBytes.Length < 4 || BinaryPrimitives.ReadUInt16LittleEndian(menuBytes) != 0) throw new InvalidDataException("Unsupported menu template version."); int offset = 4 + BinaryPrimitives.ReadUInt16LittleEndian(menuBytes.AsSpan(2)); raw = BuildMenu(menuBytes, ref offset, false, buffers, 0); } }
            else if (contract.Ordinal == 175)
            {
                if (Find(2, name) is byte[] bytes)
                {
                    // The bitmap is decoded here only to find where its pixel data starts within
                    // the resource.
                    NeDecodedBitmap image = NeBitmapDecoder.Decode(bytes, 16777216);
                    // The start of the copied resource is passed as both the header and the info
                    // block, and the pixel bits follow at file + data.
                    nint file = buffers.Bytes(bytes);
                    int data = image.PixelDataOffset;
                    // The screen DC is released in the finally block even if bitmap creation
                    // throws, but only if one was obtained.
                    nint screen = CallNative("USER32", "GetDC", 0);
                    try { raw = CallNative("GDI32", "CreateDIBitmap", screen, file, 4, file + data, file, 0); }
                    finally { if (screen != 0) CallNative("USER32", "ReleaseDC", 0, screen); }
                }
            }
            else if (contract.Ordinal == 177)
            {
                // Each 5-byte Win16 entry (flags, key word, command word) becomes a 6-byte entry:
                // the flags without bit 0x80, a zero pad byte, the key, and the command. Bit 0x80
                // marks the last entry, which is still copied. A trailing run shorter than 5 bytes
                // is ignored.
                kind = Win16GuiHandleKind.Accelerator;
                if (Find(9, name) is byte[] table)
                {
                    var converted = new List<byte>();
                    for (int offset = 0; offset + 5 <= table.Length; offset += 5)
                    {
                        byte flags = table[offset];
                        converted.Add((byte)(flags & 0x7f)); converted.Add(0);
                        converted.AddRange(table.AsSpan(offset + 1, 2).ToArray()); converted.AddRange(table.AsSpan(offset + 3, 2).ToArray());
                        if ((flags & 0x80) != 0) break;
                    }
                    // A 10-byte table whose second flags byte is 0x81 gives 12 bytes, and
                    // therefore 2 entries; an empty result makes no call and leaves raw as 0.
                    if (converted.Count != 0) raw = CallNative("USER32", "CreateAcceleratorTableW", buffers.Bytes(converted.ToArray()), converted.Count / 6);
                }
            }
            else
            {
                bool icon = contract.Ordinal == 174; kind = icon ? Win16GuiHandleKind.Icon : Win16GuiHandleKind.Cursor;
                 // The group resource must be at least 20 bytes so that the first directory
                 // entry's image id at offset 18 can be read; only that first image is used.
                 if (Find(icon ? 14 : 12, name) is byte[] group && group.Length >= 20)
                 {
                     ushort member = BinaryPrimitives.ReadUInt16LittleEndian(group.AsSpan(18)); // ID of the first directory entry.
                     if (Find(icon ? 3 : 1, member) is byte[] image) raw = CallNative("USER32", "CreateIconFromResourceEx", buffers.Bytes(image), image.Length, icon ? 1 : 0, 0x00030000, 0, 0, 0);
                 }
             }
         }
        // A raw value of 0 leaves AX at 0. If the table rejects an owned object, the object is
        // released with the function that matches its kind; unowned system objects are left alone.
        if (raw != 0) { result = _handles.Add(raw, kind, owned, 0); if (result == 0 && owned) _ = CallNative(kind == Win16GuiHandleKind.GdiObject ? "GDI32" : "USER32", kind switch { Win16GuiHandleKind.Menu => "DestroyMenu", Win16GuiHandleKind.Accelerator => "DestroyAcceleratorTable", Win16GuiHandleKind.Icon => "DestroyIcon", Win16GuiHandleKind.Cursor => "DestroyCursor", _ => "DeleteObject" }, raw); }
        state.AX = result; return contract.CleanupBytes;
    }

    nint CallNative(string module, string function, params nint[] args) => _backend.Call(module, function, args);
    static byte ReadByte(ref DialogReader reader) { if (reader.at >= reader.source.Length) throw new InvalidDataException("Truncated Win16 dialog."); return reader.source[reader.at++]; }
    /// <summary>
    /// The bytes are read little-endian, so 0x34 followed by 0x12 gives 0x1234; reading past the
    /// end of the source throws.
    /// </summary>
    static ushort ReadWord(ref DialogReader reader) => (ushort)(ReadByte(ref reader) | (ReadByte(ref reader) << 8));
    static uint ReadDword(ref DialogReader reader) => (uint)(ReadWord(ref reader) | (ReadWord(ref reader) << 16));
    static void WriteWide(string text, ref DialogReader reader) { foreach (char c in text) reader.output.Write((ushort)c); reader.output.Write((ushort)0); }
    static string ReadAnsi(ref DialogReader reader) { var bytes = new System.Collections.Generic.List<byte>(); byte b; while ((b = ReadByte(ref reader)) != 0) bytes.Add(b); return Win16NativeBuffers.Ansi.GetString(bytes.ToArray()); }
    /// <summary>
    /// The name takes one of three forms. 0xFF followed by a word becomes 0xFFFF and that word.
    /// When classByte is set, a byte with the high bit set becomes 0xFFFF and that byte. Anything
    /// else is a zero-terminated ANSI string, written as a zero-terminated UTF-16 string.
    /// </summary>
    static void CopyName(bool classByte, ref DialogReader reader) { if (reader.at >= reader.source.Length) throw new InvalidDataException("Truncated dialog name."); if (reader.source[reader.at] == 0xff) { reader.at++; reader.output.Write((ushort)0xffff); reader.output.Write(ReadWord(ref reader)); } else if (classByte && (reader.source[reader.at] & 0x80) != 0) { reader.output.Write((ushort)0xffff); reader.output.Write((ushort)ReadByte(ref reader)); } else WriteWide(ReadAnsi(ref reader), ref reader); }
    /// <summary>
    /// Pads the output with zero bytes to the next 4-byte boundary, so a position of 18 gets 2
    /// bytes.
    /// </summary>
    static void AlignDword(ref DialogReader reader) { while ((reader.stream.Position & 3) != 0) reader.output.Write((byte)0); }
    /// <summary>
    /// The reader is passed by ref so that every helper advances the same read offset.
    /// </summary>
    private struct DialogReader { public int at; public byte[] source; public BinaryWriter output; public System.IO.MemoryStream stream; }
    /// <summary>
    /// The header style dword and item-count byte are written as the style, a zero dword, and a
    /// count word; then four words and three names are copied, plus a word and a name when style
    /// bit 0x40 is set. Each item is read as five words and a style dword, then written aligned as
    /// the style, a zero dword, the five words, a class name, a text name, and an extra-byte count
    /// (n + 2 when n is nonzero) followed by n bytes.
    /// </summary>
    public static byte[] ConvertDialogTemplate(byte[] source) { using var stream = new System.IO.MemoryStream(); using var output = new BinaryWriter(stream); DialogReader reader = new() { source = source, at = 0, stream = stream, output = output }; uint style = ReadDword(ref reader); byte items = ReadByte(ref reader); reader.output.Write(style); reader.output.Write(0u); reader.output.Write((ushort)items); for (int i = 0; i < 4; i++) reader.output.Write(ReadWord(ref reader)); CopyName(false, ref reader); CopyName(false, ref reader); CopyName(false, ref reader); if ((style & 0x40) != 0) { reader.output.Write(ReadWord(ref reader)); WriteWide(ReadAnsi(ref reader), ref reader); } for (int i = 0; i < items; i++) { ushort x = ReadWord(ref reader), y = ReadWord(ref reader), cx = ReadWord(ref reader), cy = ReadWord(ref reader), id = ReadWord(ref reader); uint itemStyle = ReadDword(ref reader); AlignDword(ref reader); reader.output.Write(itemStyle); reader.output.Write(0u); reader.output.Write(x); reader.output.Write(y); reader.output.Write(cx); reader.output.Write(cy); reader.output.Write(id); CopyName(true, ref reader); CopyName(false, ref reader); int extra = ReadByte(ref reader); reader.output.Write((ushort)(extra == 0 ? 0 : extra + 2)); for (int j = 0; j < extra; j++) reader.output.Write(ReadByte(ref reader)); } return reader.stream.ToArray(); }

    /// <summary>
    /// Builds one menu level and recurses for popups, to a depth of at most 16 and at most 4096
    /// items per level. Each item is a flags word, an id word unless flag 0x0010 marks a popup, and
    /// a zero-terminated ANSI text; a popup's own items follow its text directly. Returns 0 only if
    /// the native menu cannot be created.
    /// </summary>
    nint BuildMenu(byte[] data, ref int at, bool popup, Win16NativeBuffers buffers, int depth)
    {
        if (depth > 16) throw new InvalidDataException("Menu nesting exceeds its bound.");
        nint menu = _backend.Call("USER32", popup ? "CreatePopupMenu" : "CreateMenu");
        if (menu == 0) return 0;
        try
        {
            for (int count = 0; count < 4096; count++)
            {
                if (at > data.Length - 2) throw new InvalidDataException("Truncated Win16 menu.");
                ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)); at += 2; bool child = (flags & 0x0010) != 0;
                ushort id = 0; if (!child) { if (at > data.Length - 2) throw new InvalidDataException("Truncated menu ID."); id = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at)); at += 2; }
                int end = Array.IndexOf(data, (byte)0, at); if (end < 0) throw new InvalidDataException("Unterminated menu text.");
                string text = Win16NativeBuffers.Ansi.GetString(data, at, end - at); at = end + 1;
                nint item = child ? BuildMenu(data, ref at, true, buffers, depth + 1) : id;
                if (child && item == 0) throw new InvalidOperationException("Native popup allocation failed.");
                // An item with id 0 and empty text gets flag 0x0800 added before it is appended.
                if (!child && id == 0 && text.Length == 0) flags |= 0x0800;
                // Bit 0x80 marks the template's last item and is not passed on.
                if (_backend.Call("USER32", "AppendMenuW", menu, flags & ~0x80, item, buffers.Wide(text)) == 0) { if (child) _ = _backend.Call("USER32", "DestroyMenu", item); throw new InvalidOperationException("Native menu insertion failed."); }
                if ((flags & 0x0080) != 0) return menu;
            }
            throw new InvalidDataException("Menu item count exceeds its bound.");
        }
        catch { _ = _backend.Call("USER32", "DestroyMenu", menu); throw; }
    }

    /// <summary>
    /// Does the same as the ordinal 150 path in Invoke, but returns the new id directly and returns
    /// 0 when the resource is missing.
    /// </summary>
    public ushort LoadMenu(uint name)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        byte[]? bytes = Find(4, name); if (bytes is null) return 0;
        if (bytes.Length < 4 || BinaryPrimitives.ReadUInt16LittleEndian(bytes) != 0) throw new InvalidDataException("Unsupported menu template version.");
        int offset = 4 + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2));
        using var buffers = new Win16NativeBuffers(_memory);
        nint raw = BuildMenu(bytes, ref offset, false, buffers, 0);
        ushort result = _handles.Add(raw, Win16GuiHandleKind.Menu, true, 0);
        if (result == 0 && raw != 0) _ = _backend.Call("USER32", "DestroyMenu", raw);
        return result;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Only the catalog is released; the objects this class created stay in the handle table.
        _catalog.Dispose();
        _disposed = true;
    }
}
