/*
 * Converts four Win16 GDI calls into GDI32 calls through the backend, translating 16-bit
 * structures in segment memory to and from their 32-bit forms. Invoke reads arguments through the
 * export contract and resolves 16-bit ids to native handles through the shared handle table. It
 * uses a per-call buffer set for native scratch memory and writes the result into AX. Fonts
 * created here are registered as owned GDI objects.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Win16_Runtime;

/// <summary>
/// Serves the Win16 task graphics calls: font creation, object and text metric queries, and DIB transfer to a device.
/// </summary>
public sealed class Win16TaskGraphics(SegmentMemory memory, IWin16GuiBackend backend, Win16GuiHandles handles) : IDisposable
{
    public static ISet<string> Implemented { get; } = new HashSet<string>(StringComparer.Ordinal) { "GDI.#57", "GDI.#82", "GDI.#93", "GDI.#443" };
    private SegmentMemory _memory = memory; private IWin16GuiBackend _backend = backend; private Win16GuiHandles _handles = handles; private bool _disposed;
    private nint Call(string name, params nint[] args) => _backend.Call("GDI32", name, args);
    /// <summary>
    /// Ids above 65535, unknown ids and ids of another kind all resolve to 0, which the branches
    /// treat as no object.
    /// </summary>
    private nint Handle(uint id, Win16GuiHandleKind kind) => id <= ushort.MaxValue && _handles.TryGet((ushort)id, kind, out var e) ? e!.Native : 0;
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this); if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        // The state is copied because a lambda cannot capture a ref parameter.
        var contract = Win16ExportContracts.Get(identity); var snapshot = state; var args = Enumerable.Range(0, contract.Arguments.Count).Select(i => contract.Argument(i, _memory, snapshot)).ToArray();
        using var native = new Win16NativeBuffers(_memory); uint result = 0;
        if (identity == "GDI.#57")
        {
            // The 50-byte Win16 LOGFONT (five 16-bit fields, eight byte fields, a 32-byte face
            // name) becomes the 92-byte LOGFONTW, whose five leading fields are 32-bit and whose
            // UTF-16 face name starts at offset 28.
            var logical = native.Read(args[0], 50); var ptr = native.Alloc(92);
            for (var i = 0; i < 5; i++) Win16NativeBuffers.W32(ptr, i*4, BinaryPrimitives.ReadInt16LittleEndian(logical.AsSpan(i*2)));
            for (var i = 0; i < 8; i++) Marshal.WriteByte(ptr, 20+i, logical[10+i]);
            var nameEnd = Array.IndexOf(logical, (byte)0, 18, 32); if (nameEnd < 0) nameEnd = 50;
            var name = Win16NativeBuffers.Ansi.GetString(logical, 18, nameEnd-18);
            // Only the first 31 characters of the name are copied; longer names are cut.
            for (var i = 0; i < Math.Min(name.Length, 31); i++) Win16NativeBuffers.W16(ptr, 28+i*2, name[i]);
            // A font the table cannot register is deleted at once, so no unregistered native
            // object remains.
            var font = Call("CreateFontIndirectW", ptr); result = _handles.Add(font, Win16GuiHandleKind.GdiObject, owned: true); if (result == 0 && font != 0) Call("DeleteObject", font);
        }
        else if (identity == "GDI.#82")
        {
            // The length is signed 16-bit, and the destination is checked only when the length is
            // positive.
            var length = (short)args[1]; if (length > 0) native.ValidateWrite(args[2], length);
            var obj = Handle(args[0], Win16GuiHandleKind.GdiObject);
            if (obj != 0 && length >= 14 && Call("GetObjectType", obj) == 7)
            {
                var ptr = native.Alloc(32);
                if (Call("GetObjectW", obj, 32, ptr) != 0)
                {
                    // The type, width, height and width-bytes fields are narrowed to 16 bits,
                    // throwing rather than truncating. The planes and bits-per-pixel words at
                    // offsets 16 and 18 become single bytes.
                    var bitmap = new byte[14]; for (var i = 0; i < 4; i++) { var v = Win16NativeBuffers.I32(ptr, i*4); if (v is < short.MinValue or > short.MaxValue) throw new NotSupportedException("BITMAP dimension exceeds Win16."); BinaryPrimitives.WriteInt16LittleEndian(bitmap.AsSpan(i*2), (short)v); }
                    bitmap[8]=(byte)Win16NativeBuffers.U16(ptr,16); bitmap[9]=(byte)Win16NativeBuffers.U16(ptr,18); native.Write(args[2], bitmap); result = 14;
                }
            }
            else if (obj != 0 && length >= 50 && Call("GetObjectType", obj) == 6)
            {
                // For a font, LOGFONTW is converted back to the 50-byte layout; checked narrowing
                // throws on values outside 16 bits, and the face name is cut to 31 ANSI bytes.
                var ptr = native.Alloc(92); if (Call("GetObjectW", obj, 92, ptr) != 0)
                {
                    var logical = new byte[50]; for (var i = 0; i < 5; i++) BinaryPrimitives.WriteInt16LittleEndian(logical.AsSpan(i*2), checked((short)Win16NativeBuffers.I32(ptr, i*4)));
                    for (var i = 0; i < 8; i++) logical[10+i] = Marshal.ReadByte(ptr, 20+i);
                    var name = Marshal.PtrToStringUni(ptr+28, 32)!.Split('\0')[0]; var bytes = Win16NativeBuffers.Ansi.GetBytes(name); bytes.AsSpan(0, Math.Min(31, bytes.Length)).CopyTo(logical.AsSpan(18));
                    native.Write(args[2], logical); result = 50;
                }
            }
        }
        else if (identity == "GDI.#93")
        {
            native.ValidateWrite(args[1], 31); var dc = Handle(args[0], Win16GuiHandleKind.Dc);
            if (dc != 0)
            {
                var ptr = native.Alloc(56); if (Call("GetTextMetricsA", dc, ptr) != 0)
                {
                    var logical = new byte[31]; for (var i = 0; i < 8; i++) BinaryPrimitives.WriteInt16LittleEndian(logical.AsSpan(i*2), checked((short)Win16NativeBuffers.I32(ptr,i*4)));
                    // The Win16 order differs from TEXTMETRICA: the three style bytes come before
                    // the four character bytes, and overhang and the two digitized aspect values
                    // are placed last, at offset 25.
                    for (var i=0;i<3;i++) logical[16+i]=Marshal.ReadByte(ptr,48+i); for (var i=0;i<4;i++) logical[19+i]=Marshal.ReadByte(ptr,44+i); logical[23]=Marshal.ReadByte(ptr,51); logical[24]=Marshal.ReadByte(ptr,52);
                    for (var i=0;i<3;i++) BinaryPrimitives.WriteInt16LittleEndian(logical.AsSpan(25+i*2), checked((short)Win16NativeBuffers.I32(ptr, 32 + i*4))); native.Write(args[1], logical); result = 1;
                }
            }
        }
        else
        {
            var dc = Handle(args[0], Win16GuiHandleKind.Dc); ushort lines = (ushort)args[8];
            if (dc != 0)
            {
                var header=native.Read(args[10],40); var size=BinaryPrimitives.ReadInt32LittleEndian(header); if (size != 40) throw new NotSupportedException("SetDIBitsToDevice requires a BITMAPINFOHEADER.");
                var width=BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)); var planes=BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(12)); var depth=BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14)); var compression=BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16)); var colorsUsed=BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(32));
                if (width <= 0 || planes != 1 || depth is not (1 or 4 or 8 or 16 or 24 or 32) || compression > 3) throw new NotSupportedException("Unsupported DIB format.");
                if (compression is not (0 or 3)) throw new NotSupportedException("Compressed DIB scan transfer is not a supported original path.");
                // An explicit colour count is used as given; otherwise the count is 2 to the power
                // of the depth for depths up to 8, and 0 above that. For example, depth 4 with a
                // zero count gives 16 entries.
                var colors=(int)checked((uint)(colorsUsed != 0 ? unchecked((int)colorsUsed) : (depth<=8 ? 1<<depth : 0))); if (colors > 256) throw new InvalidDataException("Invalid DIB palette.");
                // Compression 3 adds three 32-bit masks, and argument 11 equal to 1 selects 2-byte
                // palette indices instead of 4-byte RGBQUAD entries.
                var infoSize=checked(40 + (compression==3 ? 12 : 0) + colors*(args[11]==1 ? 2 : 4));
                // Rows are padded to 32 bits. For example, width 10 at depth 24 gives
                // (240+31)/32*4 = 32 bytes per row, which is then multiplied by the scan count.
                var rowBytes=checked((int)((((long)width*depth+31)/32)*4) * lines);
                var info=native.Bytes(native.Read(args[10], infoSize)); var bits=native.Bytes(native.Read(args[9], rowBytes));
                // Coordinates are sign-extended from 16 bits, while sizes and scan numbers are
                // zero-extended.
                result=(uint)Call("SetDIBitsToDevice", dc, (short)args[1], (short)args[2], (nint)(ushort)args[3], (nint)(ushort)args[4], (short)args[5], (short)args[6], (nint)(ushort)args[7], (nint)(ushort)args[8], bits, info, (nint)(ushort)args[11]);
            }
        }
        // AX gets the low 16 bits of the result, which stays 0 when no branch set it, and the
        // contract's cleanup byte count is returned.
        state.AX=(ushort)result; return contract.CleanupBytes;
    }
    public void Dispose() => _disposed = true;
}
