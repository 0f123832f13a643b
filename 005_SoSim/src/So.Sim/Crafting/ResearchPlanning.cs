using So.Sim.Economy;
using So.Sim.Skills;

namespace So.Sim.Crafting;

/// <summary>One rig row: its code, family, name, kind, Up entries and cost.</summary>
public sealed record RigRow(string Code, string Family, string Name,
    RigKind Kind, IReadOnlyList<string> Up, string Cost);

/// <summary>One pattern: plain text, its row and band, its Up score, its cost,
/// and the seconds left.</summary>
public readonly record struct RigPattern(string Plain, RigRow Row, int Band,
    double Up, double Cost, int SecondsLeft)
{
    /// <summary>Whether the pattern's row is of a wearing kind.</summary>
    public bool Wears => Row.Kind is RigKind.Wave or RigKind.Resonant or RigKind.Continuous;
}
