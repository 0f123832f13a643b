using So.Sim.Combat;
using So.Sim.Flight;

namespace So.Sim.Fleet;

/// <summary>
/// The state of a 1v1 fight at one tick.
/// </summary>
public readonly record struct EncounterFrame(
    int Ticks,
    ShipState Worker,
    Defenses WorkerDefences,
    bool WorkerDocked,
    ShipState Pirate,
    Defenses PirateDefences);

/// <summary>
/// A pirate encounter as recorded: who attacked, when, from which seed and setup, and how
/// EncounterModel resolved it.
///
/// A fight that reaches MaxTicks (9 000 ticks, 300 seconds) ends with neither ship broken
/// and keeps the outcome it started with, Escaped.
/// </summary>
public sealed class Encounter
{
    // -- decided at spawn ---------------------------------------------------------------

    /// <summary>Which pirate attacked.</summary>
    public required uint Pirate { get; init; }

    /// <summary>The tick the fight began.</summary>
    public required long Start { get; init; }

    /// <summary>The seed the fight was spawned from.</summary>
    public required ulong Seed { get; init; }

    /// <summary>What EncounterModel was given.</summary>
    public required EncounterSetup Setup { get; init; }

    // -- decided by the model -----------------------------------------------------------

    public required EncounterOutcome Outcome { get; init; }

    /// <summary>The state the fight ended in. Ticks is how long it ran, capped at MaxTicks.</summary>
    public required EncounterFrame Final { get; init; }

    // -- derived ------------------------------------------------------------------------

    public long End => Start + Final.Ticks;

    /// <summary>The EncounterModel version that resolved it.</summary>
    public int Version { get; init; } = EncounterModel.Version;
}
