using System.Collections;

namespace So.Sim.Fitting;

/// <summary>A list of items in first-seen order, each one kept once: later duplicates of an
/// item (the same hull reached through two purchase routes) collapse into the first.</summary>
public sealed class Uniq<T> : IReadOnlyList<T>
{
    private readonly List<T> _items = [];

    public Uniq(IEnumerable<T> items)
    {
        var seen = new HashSet<T>();
        foreach (var item in items)
            if (seen.Add(item)) _items.Add(item);
    }

    public int Count => _items.Count;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
