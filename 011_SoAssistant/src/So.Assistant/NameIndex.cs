using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Assistant;

/// One item, ship, system or faction: a stable id, its display name, and any aliases.
/// Aliases are matched like names.
public sealed record NameEntry(string Id, string Name, params string[] Aliases);

/// The verdict on a typed word or phrase.
public sealed record NameMatch(IReadOnlyList<NameEntry> Best)
{
    /// <summary>
    /// Exactly one entry means the text can be acted on; two or more call for a "which one?"
    /// question.
    /// </summary>
    public bool Unique => Best.Count == 1;
    /// <summary>
    /// Nothing matched, including text made only of filler words.
    /// </summary>
    public bool None => Best.Count == 0;
    /// <summary>
    /// Throws on an empty list, so check None or Unique first.
    /// </summary>
    public NameEntry One => Best[0];
}

/// <summary>
/// Resolves what the player typed against a catalog's names. Typed words are compared one at
/// a time against the words of each name and alias: an exact phrase wins, then names where
/// every typed word starts one of their words, then names within a small typo budget.
/// </summary>
/// <remarks>
/// Pure (no catalog, no server state). More than one result means "which one did you mean?"
/// instead of a guess.
/// </remarks>
public static class NameIndex
{
    /// Words the player adds around a name; they never change which entry a word resolves to.
    private static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "the", "my", "a", "an", "of", "some", "tonnes", "tonne", "tons", "ton", "t",
        "units", "unit", "x", "please", "pls",
    };

    public static NameMatch Resolve(string typed, IEnumerable<NameEntry> entries)
    {
        // Filler is dropped before stemming and only from the typed text. A name that contains
        // "the" keeps that word, so a typed "the" could never match it anyway.
        var words = TextNorm.Tokens(typed).Where(w => !Filler.Contains(w))
            .Select(TextNorm.Stem).ToArray();
        // Filler alone resolves to nothing. It must not turn into a phrase that prefix-matches
        // every entry.
        if (words.Length == 0) return new NameMatch([]);
        var phrase = string.Join(' ', words);
        List<NameEntry> full = [], prefix = [], fuzzy = [];
        // One thing listed twice (a market line and its variant line) is still one thing to pick.
        foreach (var entry in entries.DistinctBy(e => e.Id))
        {
            // Slot 0 holds the display name and the rest hold aliases; each becomes its own
            // stemmed word list.
            var tokens = new[] { entry.Name }.Concat(entry.Aliases)
                .Select(f => TextNorm.Tokens(f).Select(TextNorm.Stem).ToArray()).ToArray();
            // each name and alias is tried on its own; a match on any of them counts
            if (tokens.Any(f => string.Join(' ', f) == phrase)) full.Add(entry);
            else if (tokens.Any(f => words.All(w => f.Any(t => t.StartsWith(w, StringComparison.Ordinal))))) prefix.Add(entry);
            else
            {
                // a word is near a name's word, or near its start when the typed word has
                // at least five letters
                static bool fair(string w, string t) => TextNorm.Distance(w, t) <= TextNorm.Budget(w)
                    || (t.Length > w.Length && TextNorm.Distance(w, t[..w.Length]) <= TextNorm.Budget(w)
                        && w.Length >= 5);
                // This runs only when this entry had no exact or prefix hit. Every typed word must
                // be near some word of a single name or alias.
                if (tokens.Any(f => words.All(w => f.Any(t => fair(w, t))))) fuzzy.Add(entry);
            }
        }
        // Tiers never mix. One exact hit hides all prefix and fuzzy hits, and one prefix hit hides
        // all fuzzy ones.
        return new NameMatch(full.Count > 0 ? full : prefix.Count > 0 ? prefix : fuzzy);
    }
}
