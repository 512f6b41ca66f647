/*
 * Serves the Win16 GDI.PatBlt call through native GDI, mapping 16-bit DC handles to native DCs
 * that callers register. Only DSTINVERT raster operations reach the native call, and every other
 * path returns zero in AX.
 */
namespace Win16_Runtime;

public sealed class Win16GdiServices : IDisposable
{
    public const uint DstInvert = 0x0055_0009;
    private readonly Win16HandleTable<nint> _dcs = new();
    private bool _disposed;

    public int NativeCallCount { get; private set; }

    public Win16GdiServices(Win16CallDispatcher dispatcher)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("GDI services require Windows.");
        var api = Win16ApiRegistry.Find("GDI.PatBlt")!;
        dispatcher.RegisterApi(api, 0xF000, (ref state, memory, dispatcher, call) =>
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Arguments are read from the unmodified copy, because AX is zeroed first so that
            // early returns report failure.
            var snapshot = state;
            state.AX = 0;
            var rop = api.ReadArgument("rop", memory, snapshot, call);
            // Other raster operations return failure without drawing.
            if (rop != DstInvert)
                return api.CleanupBytes;
            nint dc;
            try
            {
                dc = _dcs.Get((ushort)api.ReadArgument("hdc", memory, snapshot, call));
            }
            catch (KeyNotFoundException)
            {
                // A handle never registered, or already removed, is reported as failure rather
                // than thrown.
                return api.CleanupBytes;
            }
            NativeCallCount++;
            state.AX = Win16Marshaller.Bool(
                WindowsGdi.PatBlt(dc,
                    Win16Marshaller.SignedWord(api.ReadArgument("x", memory, snapshot, call)),
                    Win16Marshaller.SignedWord(api.ReadArgument("y", memory, snapshot, call)),
                    Win16Marshaller.SignedWord(api.ReadArgument("width", memory, snapshot, call)),
                    Win16Marshaller.SignedWord(api.ReadArgument("height", memory, snapshot, call)),
                    rop) != 0);
            return api.CleanupBytes;
        });
    }

    public ushort RegisterDc(nint dc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Zero and -1 are rejected as native DCs.
        if (dc is 0 or -1) throw new ArgumentException("Invalid native DC.");
        return _dcs.Add(dc);
    }

    public bool UnregisterDc(ushort handle) => _dcs.Remove(handle);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _dcs.Dispose();
    }
}
