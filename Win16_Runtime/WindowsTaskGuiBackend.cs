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
         FreeLibrary(library);
      _libraries.Clear();
      _disposed = true;
   }

   /// <summary>
   /// Loads module once, finds the export (a decimal function is an ordinal) and calls it. On x64 the
   /// caller owns the stack and the first four arguments travel in registers, so passing twelve
   /// values to an export that takes fewer is harmless.
   /// </summary>
   public unsafe nint Call(string module, string function, params ReadOnlySpan<nint> arguments)
   {
      ObjectDisposedException.ThrowIf(_disposed, this);
      if (arguments.Length > 12)
         throw new ArgumentOutOfRangeException(nameof(arguments), "At most 12 native arguments are supported.");
      if (!_libraries.TryGetValue(module, out nint library))
      {
         library = LoadLibraryW(module);
         if (library == 0)
            throw new DllNotFoundException($"{module}: error {Marshal.GetLastWin32Error()}.");
         _libraries.Add(module, library);
      }
      nint export = ushort.TryParse(function, out ushort ordinal)
         ? GetProcAddress(library, (nint)ordinal)
         : GetProcAddress(library, function);
      if (export == 0)
         throw new EntryPointNotFoundException($"{module}.{function} is not exported.");
      Span<nint> a = stackalloc nint[12];
      arguments.CopyTo(a);
      return ((delegate* unmanaged[Stdcall]<nint, nint, nint, nint, nint, nint, nint, nint, nint, nint, nint, nint, nint>)export)(
         a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11]);
   }

   [DllImport("kernel32", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
   internal static extern nint LoadLibraryW(string name);
   [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
   internal static extern nint GetProcAddress(nint module, string name);
   [DllImport("kernel32", ExactSpelling = true)]
   private static extern nint GetProcAddress(nint module, nint ordinal);
   [DllImport("kernel32")]
   internal static extern bool FreeLibrary(nint module);
}
