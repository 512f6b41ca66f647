/*
 * Registers a native handler for USER.DefWindowProc with the dispatcher, on Windows hosts only. On
 * each guest call it reads the Win16 arguments, accepts only messages 0 and 0x0087, maps the
 * 16-bit hwnd to a native handle through the shared registry, and calls the native default
 * procedure.
 */
namespace Win16_Runtime;

/// <summary>The USER functions a handler may invoke through its import table.</summary>
public sealed class Win16UserServices
{
   /// <summary>Registers the pass-through default window procedure.</summary>
   /// <param name="dispatcher">Dispatcher receiving the entry.</param>
   /// <param name="handles">Window-handle registry shared with LoadLibrary.</param>
   public Win16UserServices(Win16CallDispatcher dispatcher, Win16WindowHandles handles)
   {
      if (!OperatingSystem.IsWindows())
         throw new PlatformNotSupportedException("USER services require Windows.");
      // The lambda captures this entry and uses it to read arguments and to report cleanup bytes.
      var api = Win16ApiRegistry.Find("USER.DefWindowProc");
      dispatcher.RegisterApi(api, 0xF000, (ref MachineState state, SegmentMemory memory,
         Win16CallDispatcher _, Win16CallContext call) =>
      {
         uint message = api.ReadArgument("message", memory, in state, call);
         if (message != 0 && message != 0x0087)
            throw new NotSupportedException(
               "DefWindowProc supports only WM_NULL and WM_GETDLGCODE.");
         // lParam must be zero here, since only a null pointer can pass without structure
         // marshalling.
         if (message == 0x0087 && api.ReadArgument("lParam", memory, in state,
            call) != 0)
            throw new NotSupportedException(
               "WM_GETDLGCODE supports only a null MSG pointer; structure " +
               "pointer marshalling is not implemented.");
         var result = WindowsCallbackHost.DefaultWindowProcedure(
            handles.GetNative((ushort)api.ReadArgument("hwnd", memory, in state,
               call)), message, api.ReadArgument("wParam", memory, in state, call),
            (int)api.ReadArgument("lParam", memory, in state, call));
         // Widening to long lets the check reject a 64-bit LRESULT outside the signed 32-bit range
         // instead of truncating it.
         long value = result;
         if (value is < int.MinValue or > int.MaxValue)
            throw new NotSupportedException("Native LRESULT does not fit Win16 LONG.");
         // The value already fits int, so the unchecked cast keeps its bits; for example, -1
         // becomes 0xFFFFFFFF.
         Win16Marshaller.WriteDwordReturn(ref state, unchecked((uint)value));
         // These are the stack bytes released before RETF.
         return api.CleanupBytes;
      });
   }
}
