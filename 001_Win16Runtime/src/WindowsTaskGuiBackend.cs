using System.Runtime.InteropServices;
namespace Win16_Runtime;

/// <summary>GUI backend bound to the native Windows runtime hosting this executable.</summary>
public sealed partial class WindowsTaskGuiBackend : IWin16GuiBackend, IDisposable
{
   /// <summary>
   /// Module names are case-sensitive keys.
   /// </summary>
   private readonly Dictionary<string, nint> _libraries =
      new(StringComparer.Ordinal);
   private bool _disposed;

   /// <summary>Creates a native Windows GUI backend.</summary>
   public WindowsTaskGuiBackend()
   {
      // Only 64-bit processes are accepted, because IntPtr must be 8 bytes.
      if (!OperatingSystem.IsWindows() || IntPtr.Size != 8)
         throw new PlatformNotSupportedException("Native GUI services require Windows.");
   }

   /// <summary>Releases native libraries loaded for GUI routing.</summary>
   public void Dispose()
   {
      // Dispose may be called repeatedly. Each loaded library is freed only on the first call.
      if (_disposed)
         return;
      foreach (var library in _libraries.Values)
         NativeLibrary.Free(library);
      _libraries.Clear();
      _disposed = true;
   }
}
