namespace So.ClientCore;

/// <summary>What the Blast panel warns of, at most three lines: a ship in the
/// line of fire, a friendly in range, and a ship near the rock with its
/// distance. Every string is raw English: the client wraps and localises.</summary>
public readonly record struct BlastWarnings(
    string? InLine, string? FriendlyInRange, string? NearName, double NearMetres)
{
    /// <summary>No warnings</summary>
    public static BlastWarnings None { get; } = default;

    /// <summary>The one alarm tone the panel's row shows</summary>
    public BlastAlarm Alarm => InLine != null ? BlastAlarm.Red
        : FriendlyInRange != null || NearName != null ? BlastAlarm.Amber
        : BlastAlarm.None;
}
