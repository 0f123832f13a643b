namespace So.Client;

/// <summary>Copy-on-write edits of the order cards' arrays: the card is a record, so a change
/// makes a new array rather than writing into the one the old card still holds.</summary>
internal static class ArrayWith
{
    /// <summary>A copy of the array with the element at <paramref name="index"/> replaced.</summary>
    public static T[] With<T>(this T[] items, int index, T value)
    {
        // The copy is shallow: elements are shared, but the slot written below is new, so the old
        // array keeps its value.
        var copy = (T[])items.Clone();
        copy[index] = value;
        return copy;
    }
}
