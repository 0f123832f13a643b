namespace So.Sim.Territory;

/// <summary>
/// Tunable conquest windows, in battle seconds. Conquest clocks advance only
/// under battle/assault throttle, and are also backed by a real-time safety cap.
/// </summary>
public sealed record ConquestRules
{
    /// <summary>Design: a 2-hour battle window.</summary>
    public static ConquestRules Design { get; } = new();

    /// <summary>Dev: a 2-minute window with a 4-minute safety cap.</summary>
    public static ConquestRules Dev { get; } = new()
    {
        WindowBattleSeconds = 120,
        WindowRealCapSeconds = 240,
        OccupySeconds = 10,
    };

    /// <summary>Battle-sim seconds before a window can settle.</summary>
    public double WindowBattleSeconds { get; init; } = 7200;

    /// <summary>Real-time seconds after which a window settles even during stasis.</summary>
    public double WindowRealCapSeconds { get; init; } = 14400;

    /// <summary>Seconds of uncontested presence that takes control.</summary>
    public double OccupySeconds { get; init; } = 60;

    /// <summary>Fraction of base built out on a captured body.</summary>
    public double LockShare { get; init; } = 0.2;

    /// <summary>Siege platforms per holder per system.</summary>
    public int MaxPlatforms { get; init; } = 4;
}
