namespace So.Sim.Languages;

/// <summary>
/// The name parts: the 500–599 subcode family (one IdTranslator value per gloss; contents
/// glosses, unfrozen in the content set). Obtained through factions like Words.
/// </summary>
public static class NameParts
{
    /// <summary>Part glosses for ids 500+i. Frozen once any world has enrolled — ids are
    /// permanent (append-only; reorder and the ids change meaning).</summary>
    public static readonly IReadOnlyList<string> Glosses =
    [
        "Red", "White", "Blue", "Gold", "Pale", "Old", "First", "Home", "Fire", "Stone",
        "Deep", "Quiet", "Guest", "River", "Mother", "Gate", "Watch", "Ring", "Eye", "Song",
        "Salt", "Cold", "Bright", "Far", "Hollow", "Twin", "Ember", "Veil", "Hearth", "Shore",
        "Crown", "Thorn", "Rest", "Tide", "Bloom", "Ash", "Lantern", "Whisper", "People"
    ];

    public const ushort Base = 500;

    /// <summary>The id of a part by gloss (for content tables).</summary>
    public static ushort Of(string gloss)
    {
        // The id is Base plus the list index, so "Blue" gives 502.
        for (var i = 0; i < Glosses.Count; i++)
            if (Glosses[i] == gloss) return (ushort)(Base + i);
        // Unlike GlossOf, an unknown gloss throws instead of falling back.
        throw new KeyNotFoundException($"No name part '{gloss}'.");
    }

    /// <summary>
    /// Ids outside 500 to 538 return "?" rather than throwing; 538 is "People", the last entry.
    /// </summary>
    public static string GlossOf(ushort id) =>
        id >= Base && (id - Base) < Glosses.Count ? Glosses[id - Base] : "?";
}
