using System.Runtime.InteropServices;
namespace Win16_Runtime;

/// <summary>Windows GDI interop.</summary>
internal static class WindowsGdi
{
   /// <summary>Creates a compatible device context.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern nint CreateCompatibleDC(nint dc);

   /// <summary>Creates a device-independent DIB section.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern nint CreateDIBSection(nint dc, ref BitmapInfo info,
      uint usage, out nint bits, nint section, uint offset);

   /// <summary>Selects a GDI object.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern nint SelectObject(nint dc, nint obj);

   /// <summary>Deletes a GDI object.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern int DeleteObject(nint obj);

   /// <summary>Deletes a device context.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern int DeleteDC(nint dc);

   /// <summary>Waits for batched GDI operations affecting the object to finish.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern int GdiFlush();

   /// <summary>Sets the device-context viewport origin.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern int SetViewportOrgEx(nint dc, int x, int y,
      nint previous);

   /// <summary>Paints a rectangle using a raster operation.</summary>
   [DllImport("gdi32.dll", ExactSpelling = true)]
   internal static extern int PatBlt(nint dc, int x, int y, int width, int height,
      uint rop);

   /// <summary>Minimal native BITMAPINFO header.</summary>
   internal struct BitmapInfo
   {
      /// <summary>Header size.</summary>
      public uint Size;
      /// <summary>Signed bitmap width.</summary>
      public int Width;
      /// <summary>Signed bitmap height.</summary>
      public int Height;
      /// <summary>Color plane count.</summary>
      public ushort Planes;
      /// <summary>Bits per pixel.</summary>
      public ushort BitCount;
      /// <summary>Compression mode.</summary>
      public uint Compression;
      /// <summary>Image byte size.</summary>
      public uint SizeImage;
      /// <summary>Horizontal device resolution.</summary>
      public int XPels;
      /// <summary>Vertical device resolution.</summary>
      public int YPels;
      /// <summary>Palette entry count.</summary>
      public uint ColorsUsed;
      /// <summary>Important palette entry count.</summary>
      public uint ColorsImportant;
      /// <summary>First color table entry.</summary>
      public uint Color;
   }
}
