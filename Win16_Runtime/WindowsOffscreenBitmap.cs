/*
 * Creates an offscreen 32-bit drawing surface: a memory DC with a DIB section selected into it.
 * Callers draw through DeviceContext and move pixels in and out of the section's memory as ints,
 * one per pixel. Pending GDI work is flushed before each copy, so the copies see finished drawing.
 * Dispose undoes construction in reverse and throws if any GDI release call fails.
 */
using System.Runtime.InteropServices;

namespace Win16_Runtime;

public sealed class WindowsOffscreenBitmap : IDisposable
{
    private nint _dc, _bitmap, _previous, _bits;

    public nint DeviceContext => _dc;
    public int Width { get; }
    public int Height { get; }

    public WindowsOffscreenBitmap(int width, int height)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Offscreen GDI requires Windows.");
        // The pixel count must stay below 2^29, so the byte size, four bytes per pixel, still fits
        // in an int.
        if (width < 1 || height < 1 || checked((long)width * height) >= (1L << 29))
            throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        try
        {
            _dc = WindowsGdi.CreateCompatibleDC(0);
            if (_dc == 0) throw new InvalidOperationException(
                "CreateCompatibleDC failed.");
            // 40 is the size of BITMAPINFOHEADER, and the negative height makes the bitmap
            // top-down, so row 0 comes first in memory.
            var info = new WindowsGdi.BitmapInfo
            {
                Size = 40,
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
            };
            _bitmap = WindowsGdi.CreateDIBSection(
                _dc, ref info, 0, out _bits, 0, 0);
            if (_bitmap == 0 || _bits == 0)
                throw new InvalidOperationException("CreateDIBSection failed.");
            // The replaced object is kept so that Dispose can select it back before deleting the
            // DC.
            _previous = WindowsGdi.SelectObject(_dc, _bitmap);
            if (_previous is 0 or -1)
                throw new InvalidOperationException("SelectObject failed.");
        }
        catch
        {
            // Releases whatever was created before the failure; fields for steps not yet reached
            // are still zero and are skipped.
            Dispose();
            throw;
        }
    }

    public void SetOrigin(int x, int y)
    {
        Check();
        if (WindowsGdi.SetViewportOrgEx(_dc, x, y, 0) == 0)
            throw new InvalidOperationException("SetViewportOrgEx failed.");
    }

    public void SetPixels(int[] pixels)
    {
        Check();
        if (pixels.Length != Width * Height)
            throw new ArgumentException("Pixel count mismatch.");
        // Flushing first keeps queued drawing from landing after the new pixels are written.
        Flush();
        Marshal.Copy(pixels, 0, _bits, pixels.Length);
    }

    public int[] GetPixels()
    {
        Check();
        Flush();
        var result = new int[Width * Height];
        Marshal.Copy(_bits, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// A zero DC marks the object as disposed, or as never fully constructed.
    /// </summary>
    private void Check() => ObjectDisposedException.ThrowIf(_dc == 0, this);

    private static void Flush()
    {
        if (WindowsGdi.GdiFlush() == 0)
            throw new InvalidOperationException("GdiFlush failed.");
    }

    public void Dispose()
    {
        var failed = false;
        if (_dc != 0)
        {
            // Putting back the original object deselects the bitmap, so that DeleteObject below
            // can free it.
            if (_previous is not 0 and not -1)
            {
                var restored = WindowsGdi.SelectObject(_dc, _previous);
                failed |= restored == 0 || restored == -1;
            }
            failed |= WindowsGdi.DeleteDC(_dc) == 0;
            _dc = 0;
        }
        if (_bitmap != 0)
        {
            failed |= WindowsGdi.DeleteObject(_bitmap) == 0;
            _bitmap = 0;
        }
        // Every handle is cleared before throwing, so a second Dispose does nothing.
        _bits = _previous = 0;
        if (failed)
            throw new InvalidOperationException(
                "GDI offscreen resource cleanup failed.");
    }
}
