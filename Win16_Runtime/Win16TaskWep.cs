/*
 * Emulates a handful of exports of a 16-bit utility DLL for one guest task, forwarding the work to
 * native Win32 calls through the GUI backend. Invoke reads the guest arguments through the export
 * contract and dispatches on the ordinal: a version check, WinHelp or HTML Help requests, an About
 * dialog built from resources in both the utility and the application images, window centering,
 * and gray-border painting. Guest handles are mapped to native ones through the shared handle
 * table, and native strings and structures live in per-call buffers. Exceptions raised inside the
 * dialog callback are stored and rethrown after the dialog returns. Dispose closes HTML Help if it
 * was opened and then disposes both resource catalogs.
 */
namespace Win16_Runtime;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Translator.Binary;
using Translator.Core;

public sealed class Win16TaskWep : IDisposable
{
    /// <summary>
    /// Invoke throws NotSupportedException for any identity outside this set, before reading
    /// arguments.
    /// </summary>
    public static ISet<string> Implemented { get; } = new HashSet<string>
    {
        "WEP4UTIL.#2", "WEP4UTIL.#4", "WEP4UTIL.#5", "WEP4UTIL.#103", "WEP4UTIL.#1202",
    };

    private readonly NeResourceCatalog _utility;
    private readonly NeResourceCatalog _application;
    private readonly SegmentMemory _memory;
    private readonly IWin16GuiBackend _backend;
    private readonly Win16GuiHandles _handles;
    private readonly ushort _instance;
    private readonly string _modulePath;
    private bool _disposed;
    /// <summary>
    /// Set once an HTML Help request succeeds and cleared by the quit command, so Dispose sends
    /// HH_CLOSE_ALL only when a help window may still be open.
    /// </summary>
    private bool _usesHtmlHelp;
    /// <summary>
    /// Holds the first exception thrown in the About dialog procedure, because it cannot cross the
    /// native callback; Invoke rethrows it after the dialog ends.
    /// </summary>
    private Exception? _callbackFailure;

    public Win16TaskWep(byte[] dll, byte[] exe, SegmentMemory memory, IWin16GuiBackend backend,
        Win16GuiHandles handles, ushort instance, string modulePath)
    {
        Win16ExportContracts.VerifyWepImage(dll);
        _utility = new(dll);
        _application = new(exe);
        _memory = memory;
        _backend = backend;
        _handles = handles;
        _instance = instance;
        _modulePath = modulePath;
    }

    /// <summary>
    /// Routes the listed GDI functions to GDI32 and GetModuleHandleW to KERNEL32, and everything
    /// else to USER32, so any new GDI or kernel call must be added here.
    /// </summary>
    private nint Call(string name, params nint[] a) =>
        _backend.Call(name is "GetStockObject" or "SetBkColor" or "SetBkMode" or "SelectObject" or "PatBlt" or "DeleteObject" ? "GDI32" :
            name is "GetModuleHandleW" ? "KERNEL32" : "USER32", name, a);

    /// <summary>
    /// Guest id 0 maps to a null native handle; ids wider than 16 bits, or not registered under the
    /// requested kind, throw.
    /// </summary>
    private nint Handle(uint id, Win16GuiHandleKind kind = Win16GuiHandleKind.Window) =>
        id == 0 ? 0 : id <= ushort.MaxValue && _handles.TryGet((ushort)id, kind, out Win16GuiHandle h)
            ? h.Native : throw new InvalidDataException("Invalid utility handle.");

    /// <summary>
    /// Matches on numeric type and id only and takes the first hit; Extract is called with index +
    /// 1 because it uses 1-based positions, and null means absent.
    /// </summary>
    private static byte[]? Resource(NeResourceCatalog catalog, int type, int id)
    {
        int index = catalog.Resources.ToList().FindIndex(r => r.Type.Id == type && r.Identity.Id == id);
        return index < 0 ? null : catalog.Extract(index + 1).Bytes;
    }

    /// <summary>
    /// String tables hold 16 counted strings per block, block id (id &gt;&gt; 4) + 1. For id 911
    /// that is block 57, entry 15, reached by skipping 15 length-prefixed entries. A missing block
    /// yields an empty string, while a truncated block throws.
    /// </summary>
    private static string String(NeResourceCatalog catalog, int id)
    {
        byte[]? table = Resource(catalog, 6, (id >> 4) + 1);
        if (table is null) return "";
        int offset = 0;
        for (int i = 0; i <= id % 16; i++)
        {
            if (offset >= table.Length) throw new InvalidDataException("Truncated utility string table.");
            int length = table[offset++];
            if (length > table.Length - offset) throw new InvalidDataException("Truncated utility string.");
            if (i == id % 16) return Win16NativeBuffers.Ansi.GetString(table, offset, length);
            offset += length;
        }
        return "";
    }

    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        var c = Win16ExportContracts.Get(identity);
        // Copied because a ref parameter cannot be captured by the lambda below.
        MachineState frame = state;
        uint[] args = Enumerable.Range(0, c.Arguments.Count).Select(i => c.Argument(i, _memory, in frame)).ToArray();
        // Native buffers are released when Invoke returns, so pointers handed to native calls are
        // valid only during this call.
        using var b = new Win16NativeBuffers(_memory);
        uint ax = 0;
        switch (c.Ordinal)
        {
            case 2:
                // Only the high byte of the requested version counts: 0x0210 masks to 0x0200 and
                // passes, while 0x0310 masks to 0x0300 and fails. On failure a warning box appears
                // unless bit 0 of the argument is set.
                ax = (args[0] & 0xFF00) <= 0x220 ? 1u : 0u;
                if (ax == 0 && (args[0] & 1) == 0) Call("MessageBoxW", 0, b.Wide(String(_utility, 911)), 0, 48);
                break;
            case 5:
                // Requests for another instance leave AX at 0.
                if (args[0] != _instance) break;
                {
                    // A four-character extension is swapped, so FOO.EXE becomes FOO.HLP. A CHM
                    // beside the module takes priority over the HLP file.
                    string file = _modulePath.Length > 4 && _modulePath[^4] == '.' ? _modulePath[..^4] + ".HLP" : _modulePath + ".HLP";
                    string chm = Path.ChangeExtension(_modulePath, ".CHM");
                    if (File.Exists(chm))
                    {
                        nint owner = Handle(args[1]);
                        // In the CHM branch an unlisted command leaves AX at 0 and never falls
                        // back to WinHelp.
                        switch (args[2])
                        {
                            case 2u:
                                // HH_CLOSE_ALL (0x0012) answers the quit command.
                                _backend.Call("HHCTRL.OCX", "HtmlHelpW", 0, 0, 0x0012, 0);
                                _usesHtmlHelp = false;
                                ax = 1;
                                break;
                            case 4u:
                                Call("MessageBoxW", owner,
                                    b.Wide("Use Contents to browse topics, Index to find keywords, and Back to return.\n" +
                                        "Click a link to open its topic. Use Print to print the current topic."),
                                    b.Wide("Using Help"), 0x0040);
                                ax = 1;
                                break;
                            case 0x0101u or 0x0102u or 0x0105u:
                            {
                                // An empty keyword opens the index (HH_DISPLAY_INDEX), "Contents"
                                // opens the default topic, and any other keyword opens its routed
                                // page.
                                string keyword = Marshal.PtrToStringUni(b.String(args[3])) ?? "";
                                if (keyword.Length == 0)
                                    ax = _backend.Call("HHCTRL.OCX", "HtmlHelpW", owner, b.Wide(chm), 0x0002, 0) is not 0 ? 1u : 0u;
                                else if (keyword.Equals("Contents", StringComparison.OrdinalIgnoreCase))
                                    ax = _backend.Call("HHCTRL.OCX", "HtmlHelpW", owner, b.Wide(chm), 0, 0) is not 0 ? 1u : 0u;
                                else
                                    ax = _backend.Call("HHCTRL.OCX", "HtmlHelpW", owner,
                                        b.Wide(chm + "::/keywords/" + HelpKeywordRoute.File(keyword)), 0, 0) is not 0 ? 1u : 0u;
                                break;
                            }
                            case 1u or 0x0008u:
                                // The context number becomes a page name, so 42 opens
                                // "FOO.CHM::/html/topic42.htm".
                                ax = _backend.Call("HHCTRL.OCX", "HtmlHelpW", owner,
                                    b.Wide(chm + "::/html/topic" + args[3].ToString(System.Globalization.CultureInfo.InvariantCulture) + ".htm"), 0, 0) is not 0 ? 1u : 0u;
                                break;
                            case 0u or 3u or 0x000Bu:
                                // Command 0x0B opens the table of contents (HH_DISPLAY_TOC, 1),
                                // while 0 and 3 show the default topic.
                                ax = _backend.Call("HHCTRL.OCX", "HtmlHelpW", owner, b.Wide(chm), args[2] == 0x0B ? 1 : 0, 0) is not 0 ? 1u : 0u;
                                break;
                        }
                        // Quit and help-on-help are excluded so the reset done by quit is not
                        // undone.
                        if (args[2] is not (2u or 4u)) _usesHtmlHelp |= ax != 0;
                        break;
                    }
                    // Only commands 0x0101, 0x0102 and 0x0105 pass a string pointer that needs
                    // translating. All other data is passed through as a number.
                    nint data = (nint)(args[2] is 0x0101u or 0x0102u or 0x0105u ? (nuint)b.String(args[3]) : args[3]);
                    // The command is cut to 16 bits, and AX receives the low word of the WinHelp
                    // result.
                    ax = (uint)Call("WinHelpW", Handle(args[1]), b.Wide(file), (nint)(ushort)args[2], data);
                }
                break;
            case 4:
            {
                if (args[0] != _instance) break;
                string title = String(_application, 257), description = String(_application, 258), copyright = String(_application, 259);
                if (copyright.Length == 0) copyright = String(_utility, 259);
                string caption = String(_utility, 400).Replace("@0", title);
                // Resource type 5 is a dialog template; its absence throws.
                byte[] dialog = Resource(_utility, 5, 100) ?? throw new InvalidDataException("Verified utility has no About dialog.");
                nint icon = 0;
                // The group-icon directory has a 6-byte header, and the first entry's icon id sits
                // 12 bytes into it, at offset 18. The length check ensures both bytes exist before
                // the type 3 image is fetched.
                var groupIcon = Resource(_application, 14, 256);
                if (groupIcon is not null && groupIcon.Length >= 20 &&
                    BinaryPrimitives.ReadUInt16LittleEndian(groupIcon.AsSpan(18)) is { } resourceId &&
                    Resource(_application, 3, resourceId) is { } iconImage)
                    icon = Call("CreateIconFromResourceEx", b.Bytes(iconImage), iconImage.Length, 1, 0x00030000, 0, 0, 0);
                // The delegate stays referenced until after the modal call, so the collector
                // cannot free it while native code holds its function pointer.
                Win16TaskWindowHost.WindowProcedure procedure = Window;
                try
                {
                    Call("DialogBoxIndirectParamW", Call("GetModuleHandleW", 0), b.Bytes(Win16TaskGuiResources.ConvertDialogTemplate(dialog)),
                        Handle(args[1]), Marshal.GetFunctionPointerForDelegate(procedure), 0);
                    GC.KeepAlive(procedure);
                }
                finally
                {
                    // The icon is destroyed even when the dialog call throws.
                    if (icon != 0) Call("DestroyIcon", icon);
                }
                if (_callbackFailure is not null)
                {
                    Exception failure = _callbackFailure; _callbackFailure = null;
                    throw new InvalidOperationException("Utility dialog callback failed.", failure);
                }

                // Returns 1 for handled messages. WM_COMMAND with id 1 or 2 ends the dialog with
                // that id, and control 701 receives the icon through STM_SETICON (0x0170).
                nint Window(nint window, uint message, nuint wp, nint lp)
                {
                    try
                    {
                        // Each message gets its own buffers, freed when the procedure returns.
                        using var buffers = new Win16NativeBuffers(_memory);
                        switch (message)
                        {
                            case 0x0110: // WM_INITDIALOG
                                Call("SetWindowTextW", window, buffers.Wide(caption));
                                Call("SetDlgItemTextW", window, 702, buffers.Wide(title));
                                Call("SetDlgItemTextW", window, 703, buffers.Wide(description));
                                Call("SetDlgItemTextW", window, 704, buffers.Wide(copyright));
                                if (icon != 0) Call("SendDlgItemMessageW", window, 701, 0x0170, icon, 0);
                                Center(window, buffers);
                                return 1;
                            case 0x0111 when ((ushort)wp is 1 or 2):
                                Call("EndDialog", window, (nint)(ushort)wp); return 1;
                            case 0x0010: // WM_CLOSE
                                Call("EndDialog", window, 2); return 1;
                            case >= 0x0132 and <= 0x0138: // WM_CTLCOLOR*
                            {
                                // The native DC is registered so Gray can receive a guest id. The
                                // message offset becomes the Win16 WM_CTLCOLOR (0x19) kind in the
                                // high word, so 0x0138 gives kind 6. A 0 result stays a null
                                // brush.
                                uint dc = _handles.Add((nint)wp, Win16GuiHandleKind.Dc);
                                return Handle(Gray(window, 0x19, dc, (message - 0x0132) << 16, buffers), Win16GuiHandleKind.GdiObject);
                            }
                            case 0x000F:
                                Gray(window, 0x000F, 0, 0, buffers); break;
                        }
                        return 0;
                    }
                    catch (Exception ex) { _callbackFailure ??= ex; Call("EndDialog", window, -1); return 0; }
                }
                break;
            }
            case 103: Center(Handle(args[0]), b); break;
            case 1202: ax = Gray(Handle(args[0]), (ushort)(args[1] & 0xFFFF), args[2], args[3], b); break;
        }
        // Ordinals 4 and 103 leave the guest AX untouched.
        if (c.Ordinal is 2 or 5 or 1202) state.AX = (ushort)ax;
        return c.CleanupBytes;
    }

    /// <summary>
    /// Left becomes (screen width - window width) with bits 1 to 3 cleared, then halved, so it
    /// lands on a multiple of 8: width 300 on 640 gives 340, then 336, then 168. Top is one third
    /// of the spare height. Flags 0x0011 keep the size and activation.
    /// </summary>
    private void Center(nint window, Win16NativeBuffers b)
    {
        nint rect = b.Alloc(16);
        if (Call("GetWindowRect", window, rect) == 0) return;
        short x = (short)((short)Call("GetSystemMetrics", 0) - Win16NativeBuffers.I32(rect, 8) + Win16NativeBuffers.I32(rect, 0));
        x = (short)((ushort)x & 0xFFF1);
        short y = (short)((short)Call("GetSystemMetrics", 1) - Win16NativeBuffers.I32(rect, 12) + Win16NativeBuffers.I32(rect, 4));
        Call("SetWindowPos", window, 0, x >> 1, y / 3, 0, 0, 0x0011);
    }

    /// <summary>
    /// For Win16 WM_CTLCOLOR, edit (1) and static (6) get a gray background in transparent mode.
    /// Kinds 0, 1, 4 and 6 receive the stock light gray brush as a newly registered guest id, and
    /// other kinds return 0.
    /// </summary>
    private uint Gray(nint window, ushort message, uint dcId, uint lParam, Win16NativeBuffers b)
    {
        if (message == 0x19)
        {
            ushort kind = (ushort)(lParam >> 16);
            if (kind is 1 or 6)
            {
                nint dc = Handle(dcId, Win16GuiHandleKind.Dc);
                Call("SetBkColor", dc, 0x00C0C0C0); Call("SetBkMode", dc, 1);
            }
            return kind is 0 or 1 or 4 or 6 ? _handles.Add(Call("GetStockObject", 1), Win16GuiHandleKind.GdiObject) : 0u;
        }
        // For WM_PAINT, draws white and gray PATCOPY strips along the left, bottom and right edges
        // of the client area. It then validates those strips so later painting of the update
        // region skips them, and always returns 0.
        if (message != 0x000F) return 0;
        nint dc2 = Call("GetDC", window);
        if (dc2 == 0) return 0;
        nint oldBrush = 0;
        try
        {
            nint rect = b.Alloc(16);
            if (Call("GetClientRect", window, rect) == 0) return 0;
            int x1 = Win16NativeBuffers.I32(rect, 0), y1 = Win16NativeBuffers.I32(rect, 4);
            int x2 = Win16NativeBuffers.I32(rect, 8), y2 = Win16NativeBuffers.I32(rect, 12);
            oldBrush = Call("SelectObject", dc2, Call("GetStockObject", 0)); // WHITE_BRUSH
            Call("PatBlt", dc2, x1, y1, x1 + 2, y2 - 1, 0x00F00021);        // PATCOPY
            Call("SelectObject", dc2, Call("GetStockObject", 2));           // GRAY_BRUSH
            Call("PatBlt", dc2, x1 + 1, y2 - 2, x2, y2 - 1, 0x00F00021);
            Call("PatBlt", dc2, x1, y2 - 2, x2, y2, 0x00F00021);
            Call("PatBlt", dc2, x2 - 2, y1, x2, y2, 0x00F00021);
            void Validate(int left, int top, int right, int bottom)
            {
                // Reuses the rectangle buffer, which is safe because the client coordinates were
                // already read.
                Win16NativeBuffers.W32(rect, 0, left); Win16NativeBuffers.W32(rect, 4, top);
                Win16NativeBuffers.W32(rect, 8, right); Win16NativeBuffers.W32(rect, 12, bottom);
                Call("ValidateRect", window, rect);
            }
            Validate(x1, y2 - 2, x2, y2); Validate(x2 - 1, 0, x2, y2); Validate(0, 0, 1, y2);
        }
        finally
        {
            // Restores the original brush before ReleaseDC, which runs once GetDC succeeded, even
            // after an early return.
            if (oldBrush != 0) Call("SelectObject", dc2, oldBrush); Call("ReleaseDC", window, dc2);
        }
        return 0;
    }

    /// <summary>
    /// Repeat calls do nothing; after disposal Invoke throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        if (_usesHtmlHelp) _backend.Call("HHCTRL.OCX", "HtmlHelpW", 0, 0, 0x0012, 0);
        _utility.Dispose(); _application.Dispose(); _disposed = true;
    }
}
