using System.Runtime.InteropServices;
namespace Win16_Runtime;

/// <summary>Retained native callbacks passed through Windows API boundaries.</summary>
public static class WindowsCallbackHost
{
   /// <summary>Calls the native enumeration API while retaining the delegate.</summary>
   /// <param name="parent">Native parent window.</param>
   /// <param name="callback">Non-null enumeration binding.</param>
   /// <param name="user">LPARAM value.</param>
   public static void EnumerateChildren(nint parent, Win16CallbackBinding callback,
      int user)
   {
      // The pointer is called as an enumeration callback, so a binding of any other signature is
      // rejected before native code runs.
      if (callback.Reference.Signature != Win16CallbackSignature.EnumWindows)
         throw new ArgumentException("Enumeration callback required.");
      try
      {
         EnumChildWindows(parent, callback.NativePointer, user);
      }
      finally
      {
         // This keeps the binding reachable until EnumChildWindows returns, so it cannot be
         // collected while native code may still call through NativePointer.
         GC.KeepAlive(callback);
      }
   }

   /// <summary>Invokes a native window procedure through its raw top-level pointer.</summary>
   /// <param name="callback">Retained procedure binding.</param>
   /// <param name="hwnd">Target native window handle.</param>
   /// <param name="message">Win32 message.</param>
   /// <param name="wParam">WPARAM.</param>
   /// <param name="lParam">LPARAM.</param>
   /// <returns>LRESULT returned by the documented native procedure.</returns>
   public static nint CallWindowProcedure(Win16CallbackBinding callback, nint hwnd,
      uint message, nuint wParam, nint lParam)
   {
      // Only window-procedure bindings match the shape CallWindowProcW calls through.
      if (callback.Reference.Signature != Win16CallbackSignature.WindowProcedure)
         throw new ArgumentException("Window procedure callback required.");
      try
      {
         return CallWindowProcW(callback.NativePointer, hwnd, message, wParam, lParam);
      }
      finally
      {
         // This keeps the binding reachable for the whole native call, as in EnumerateChildren.
         GC.KeepAlive(callback);
      }
   }

   /// <summary>Default window procedure.</summary>
   public static nint DefaultWindowProcedure(nint hwnd, uint message, nuint wParam,
      nint lParam)
   {
      if (!OperatingSystem.IsWindows())
         throw new PlatformNotSupportedException();
      return DefWindowProcW(hwnd, message, wParam, lParam);
   }

   /// <summary>Enumerates immediate child windows.</summary>
   [DllImport("user32.dll", ExactSpelling = true)]
   private static extern int EnumChildWindows(nint parent, nint callback, nint user);

   /// <summary>Default native window procedure.</summary>
   [DllImport("user32.dll", ExactSpelling = true)]
   internal static extern nint DefWindowProcW(nint hwnd, uint message, nuint wParam,
      nint lParam);

   /// <summary>Invokes a window procedure.</summary>
   [DllImport("user32.dll", ExactSpelling = true)]
   private static extern nint CallWindowProcW(nint callback, nint hwnd, uint message,
      nuint wParam, nint lParam);
}

/// <summary>Creates a disposable hidden window for callback acceptance tests.</summary>
public sealed class WindowsCallbackTestWindow : IDisposable
{
   /// <summary>Native window handle.</summary>
   public nint Handle
   {
      get
      {
         // A zero handle means the window was disposed, because a failed creation throws in the
         // constructor.
         ObjectDisposedException.ThrowIf(_hwnd == 0, this);
         return _hwnd;
      }
   }
   private nint _hwnd;

   /// <summary>Creates a hidden Unicode window.</summary>
   /// <param name="parent">Optional parent window.</param>
   public WindowsCallbackTestWindow(nint parent = 0)
   {
      if (!OperatingSystem.IsWindows())
         throw new PlatformNotSupportedException(
            "Windows callback fixtures require Windows.");
      // The style flag is set only when a parent is given. No visible style is ever set, so the
      // 8x8 window stays hidden.
      _hwnd = CreateWindowExW(0, "STATIC", "Win16 callback acceptance", parent == 0 ? 0
         : unchecked((uint)0x40000000), 0, 0, 8, 8, parent, 0, 0, 0);
      if (_hwnd == 0)
         throw new InvalidOperationException("Cannot create hidden callback fixture window.");
   }

   /// <summary>Destroys the temporary window.</summary>
   public void Dispose()
   {
      if (_hwnd == 0)
         return;
      var h = _hwnd;
      // The field is cleared before DestroyWindow, so a failed destroy is not retried and Handle
      // still reports disposal.
      _hwnd = 0;
      if (DestroyWindow(h) == 0)
         throw new InvalidOperationException("Callback window cleanup failed.");
   }

   /// <summary>Creates a native window.</summary>
   [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
   private static extern nint CreateWindowExW(uint extendedStyle, string className,
      string name, uint style, int x, int y, int width, int height, nint parent,
      nint menu, nint instance, nint parameters);

   /// <summary>Destroys a native window.</summary>
   [DllImport("user32.dll", ExactSpelling = true)]
   private static extern int DestroyWindow(nint hwnd);
}
