using System.Collections;

namespace So.ClientCore;

/// <summary>A read-only list over an array the caller hands over and no longer writes.</summary>
public sealed class CollectionView<T>(T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
