/*
 * Maps native GUI and GDI handles to 16-bit ids that Win16 code can hold, recording each handle's
 * kind, whether the runtime owns it, and an optional parent id. Add reuses the id of any entry
 * with the same native handle and kind. TryGet resolves an id only when the kind also matches.
 * Forget drops an entry together with every descendant.
 */
namespace Win16_Runtime;

/// <summary>
/// Ownership and lifetime bookkeeping for converted GUI/GDI handles.
/// </summary>
public sealed record Win16GuiHandle(ushort Id, nint Native, Win16GuiHandleKind Kind, bool Owned, ushort Parent = 0);

public sealed class Win16GuiHandles
{
    private readonly Dictionary<ushort, Win16GuiHandle> _entries = [];
    private int _next = 1;

    public IReadOnlyCollection<Win16GuiHandle> Entries => _entries.Values;

    public ushort Add(nint native, Win16GuiHandleKind kind, bool owned = false, ushort parent = 0)
    {
        // Zero and -1 are never registered, and 0 is also what a full table returns, so callers
        // cannot tell these cases apart.
        if (native is 0 or -1) return 0;
        var existing = _entries.Values.FirstOrDefault(e => e.Native == native && e.Kind == kind);
        if (existing is not null)
        {
            if (owned && !existing.Owned) throw new InvalidOperationException("Borrowed GUI object cannot silently acquire ownership.");
            return existing.Id;
        }
        // Ids run from 1 to 65534; once _next reaches 65535 every new handle yields 0.
        if (_next >= ushort.MaxValue) return 0;
        var id = (ushort)_next++;
        _entries.Add(id, new(id, native, kind, owned, parent));
        return id;
    }
    public bool TryGet(ushort id, Win16GuiHandleKind kind, out Win16GuiHandle? entry)
    {
        if (_entries.TryGetValue(id, out entry) && entry.Kind == kind) return true;
        entry = null; return false;
    }
    public void TakeOwnership(ushort id) => _entries[id] = _entries.TryGetValue(id, out var e) ? e with { Owned = true } : throw new InvalidOperationException("Unknown GUI object.");
    public void SetParent(ushort id, ushort parent)
    {
        if (_entries.TryGetValue(id, out var entry)) _entries[id] = entry with { Parent = parent };
    }
    public void Forget(ushort id)
    {
        // Children are removed before the entry itself, depth first, using a snapshot of ids so
        // the dictionary is not changed while it is being enumerated.
        foreach (var child in _entries.Values.Where(e => e.Parent == id).Select(e => e.Id).ToArray()) Forget(child);
        _entries.Remove(id);
    }
}
