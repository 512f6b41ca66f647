namespace Win16_Runtime;

/// <summary>
/// 16-bit ids for native values. Ids run from 1 and are never reused; the table frees nothing it
/// holds.
/// </summary>
public sealed class Win16HandleTable<T> : IDisposable
{
    private readonly Dictionary<ushort, T> _entries = [];
    private int _next = 1;

    public ushort Add(T value)
    {
        if (_next > ushort.MaxValue) throw new InvalidOperationException("Win16 handle ids are exhausted.");
        var id = (ushort)_next++;
        _entries.Add(id, value);
        return id;
    }

    /// <summary>An unknown id throws KeyNotFoundException.</summary>
    public T Get(ushort id) => _entries.TryGetValue(id, out var value)
        ? value
        : throw new KeyNotFoundException($"Win16 handle 0x{id:X4} is not registered.");

    public bool Remove(ushort id) => _entries.Remove(id);

    public void Dispose() => _entries.Clear();
}
