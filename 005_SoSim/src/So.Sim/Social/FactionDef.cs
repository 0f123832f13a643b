namespace So.Sim.Social;

/// <summary>
/// A faction's kind: one of the war states, or one raised through Law.
/// </summary>
public enum FactionKind { War = 0, Raised = 1, Major, League, Minor, Pirate, MinorPower, Civ, Empire }

/// <summary>
/// What defines a faction: its id and name, its kind, its wars, its gain and loss
/// multipliers, whether Law applies, and the words for its levels.
/// </summary>
public sealed record FactionDef(
    string Id,
    string Name,
    FactionKind Kind,
    string[] Wars,
    double GainMult,
    double LossMult,
    bool Law,
    string[] LevelWords)
{
    /// <summary>The name without a leading "the ".</summary>
    public string ShortName => Name.StartsWith("the ", StringComparison.Ordinal) ? Name[4..] : Name;
}
