using So.Sim.Fitting;

namespace So.Sim;

/// <summary>
/// Refits a layout to a hull under the current catalogs, so a fit that stops
/// fitting after a content update loses entries instead of failing: the whole
/// layout when it fits, else a greedy walk in the given order keeping each entry
/// while the layout so far still validates with it on. What is kept is not
/// necessarily maximal.
/// </summary>
public static class FitRebuild
{
    /// <summary>
    /// The hull with the layout refit to it in the order given, and what did not
    /// keep, or null when even the empty layout does not fit the hull.
    /// </summary>
    public static (Fit Fit, IReadOnlyList<LayoutEntry> Removed)? OnCurrent(string hullId,
        IReadOnlyList<LayoutEntry> entries)
    {
        HullDef? hull = Hulls.Find(hullId);
        // An unknown hull gives null, the same as a hull that fits nothing.
        if (hull is null)
        {
            return null;
        }
        // The whole layout is tried first, so a layout that still fits comes back intact with
        // nothing removed.
        if (Fit.TryCreate(hull, entries, out Fit? whole, out string? reason) == FitError.None)
        {
            return (whole!, Array.Empty<LayoutEntry>());
        }
        List<LayoutEntry> kept = [], removed = [];
        Fit? current = null;
        foreach (LayoutEntry entry in entries)
        {
            // Each entry is tried on top of what is already kept. An earlier entry can crowd out
            // later ones, so the order of entries decides what survives.
            kept.Add(entry);
            if (Fit.TryCreate(hull, kept, out Fit? tried, out _) == FitError.None)
            {
                current = tried;
            }
            else
            {
                // A rejected entry is dropped before the next one is tried, so it never blocks
                // anything after it.
                kept.RemoveAt(kept.Count - 1);
                removed.Add(entry);
            }
        }
        // When no entry was kept, the empty layout is tried on its own: the
        // result is always a fit or null.
        if (current is null && Fit.TryCreate(hull, Array.Empty<LayoutEntry>(), out Fit? empty, out _) == FitError.None)
        {
            current = empty;
        }
        return current is null ? null : (current, removed);
    }
}
