/*
 * Binds native window handles to 16-bit ids in both directions. Register rejects 0 and -1 and
 * returns the existing id when a handle is registered again. GetId fails for unknown handles, and
 * GetNative resolves an id through the table.
 */
using System.Collections.Generic;

namespace Win16_Runtime
{
    /// <summary>Stable Win16 handles bound to native pointers with no double-free authority.</summary>
    public sealed class Win16WindowHandles : System.IDisposable
    {
        private readonly Win16HandleTable<nint> _table = new();
        private readonly Dictionary<nint,ushort> _reverse = new();
        public ushort Register(nint hwnd)
        {
            if (hwnd == 0 || hwnd == -1) throw new System.ArgumentException("Invalid HWND.");
            if (_reverse.TryGetValue(hwnd, out ushort existing)) return existing;
            // Both maps are updated together, so a handle always maps back to the id it was given.
            ushort id=_table.Add(hwnd); _reverse.Add(hwnd,id); return id;
        }
        public ushort GetId(nint hwnd) { if(!_reverse.TryGetValue(hwnd,out ushort id)) throw new KeyNotFoundException("Native HWND has no Win16 binding."); return id; }
        public nint GetNative(ushort id)=>_table.Get(id);
        public void Dispose(){_reverse.Clear();_table.Dispose();}
    }
}
