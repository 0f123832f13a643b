using System.Numerics;

namespace So.Client;

/// <summary>
/// The first ship seen in a group is its head; group-mates close to it on screen are folded into its count.
/// </summary>
internal static class IconGroups
{
    /// <summary>
    /// Icon widths within which two group-mates count as one contact. A few badges wide, so a
    /// formation at an ordinary zoom folds as one mark rather than piling badges on itself.
    /// </summary>
    public const float Reach = 2.5f;

    /// <summary>
    /// Mark the heads among <paramref name="items"/> and fold the rest into theirs.
    /// </summary>
    public static void Fold(Span<Item> items, Dictionary<uint, int> heads, float iconPixels)
    {
        // Maps each group to the index of its current head in items. It is cleared so indices from
        // another call never carry over.
        heads.Clear();
        float reach = iconPixels * Reach;
        for (int i = 0; i < items.Length; i++)
        {
            ref Item it = ref items[i];
            // Group 0 is never made a head and never folded.
            if (it.Group == 0) continue;
            if (!heads.TryGetValue(it.Group, out int head))
            {
                heads[it.Group] = i;
                continue;
            }

            ref Item h = ref items[head];
            // Mates are measured only from the head, and exactly reach still folds. A mate out of
            // reach stays unfolded, but no second head forms.
            if (Vector2.Distance(h.Screen, it.Screen) > reach) continue;

            it.Folded = true;
            h.Count += it.Count;

            // The ship you actually own anchors the cluster, whatever order the list came in: the
            // fleet should read as your ship with the rest of it behind it, not the other way round.
            if (it.Id == it.Group && h.Id != h.Group)
            {
                (it.Count, h.Count) = (h.Count, 0);
                it.Folded = false;
                h.Folded = true;
                // Later mates now measure from this ship, so the fold's centre moves, and the old
                // head keeps a count of 0.
                heads[it.Group] = i;
            }
        }
    }

    public struct Item
    {
        public uint Id;
        public uint Group;
        public Vector2 Screen;
        public int Count;
        public bool Folded;
    }
}
