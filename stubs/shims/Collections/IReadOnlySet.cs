// Stand-in for System.Collections.Generic.IReadOnlySet<T> (.NET 5+), which net48 lacks.
// A read-only view over a HashSet; the implicit conversion lets `IReadOnlySet<T> x = new HashSet<T>(...)` compile unchanged.
using System.Collections;

namespace System.Collections.Generic;

internal sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    private readonly HashSet<T> _set;

    private IReadOnlySet(HashSet<T> set) => _set = set;

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);

    public int Count => _set.Count;

    public bool Contains(T item) => _set.Contains(item);

    public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
