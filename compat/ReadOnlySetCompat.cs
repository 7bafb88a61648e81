// Compatibility for net48, which lacks IReadOnlySet<T> and whose HashSet<T> implements no
// read-only set type: a read-only view that a HashSet<T> converts to where the client asks for one.
namespace System.Collections.Generic;

internal sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    private readonly HashSet<T> _set;

    private IReadOnlySet(HashSet<T> set) => _set = set;

    public int Count => _set.Count;

    public bool Contains(T item) => _set.Contains(item);

    public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator IReadOnlySet<T>?(HashSet<T>? set) => set is null ? null : new IReadOnlySet<T>(set);
}
