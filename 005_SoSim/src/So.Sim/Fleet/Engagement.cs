namespace So.Sim.Fleet;

using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.World;

/// <summary>Initial arrangements and cut identity for one two-fleet melee.</summary>
public sealed record EncounterSetup
{
    /// <summary>Encounter nominal origin; ``Direction`` supplies the side's tactical orientation.</summary>
    public required Vec2 Origin { get; init; }

    /// <summary>Side orientation.</summary>
    public required Vec2 Direction { get; init; }

    /// <summary>Closing gap between nominal side origins.</summary>
    public required double Gap { get; init; }

    /// <summary>Worker/pirate parade movement before and near the clash.</summary>
    public required double WorkerSpeed { get; init; }
    /// <summary>
    /// Pirate counterpart of WorkerSpeed, covered by the summary above.
    /// </summary>
    public required double PirateSpeed { get; init; }

    /// <summary>The worker fleet's derived 1 or 1:N inputs.</summary>
    public required Fit WorkerFit { get; init; }
    public required DefenseStats WorkerStats { get; init; }
    public required Defenses WorkerStart { get; init; }
    /// <summary>
    /// Optional and defaults to 0. The pirate side has no matching cargo value.
    /// </summary>
    public double WorkerCargo { get; init; }

    /// <summary>The pirate fleet's derived 1 or 1:N inputs.</summary>
    public required Fit PirateFit { get; init; }
    public required DefenseStats PirateStats { get; init; }
    public required Defenses PirateStart { get; init; }

    /// <summary>Body the retreat runs to.</summary>
    public required Body Safe { get; init; }

    /// <summary>Consent policy when attacked; unset by default.</summary>
    public IfAttacked Mode { get; init; }
    /// <summary>
    /// Optional, unlike the required fleet inputs. A setup that omits it gets 1 rather than 0.
    /// </summary>
    public double WorkerFirepower { get; init; } = 1;
    /// <summary>
    /// Optional. A setup that omits it gets 0.25.
    /// </summary>
    public double WorkerBreakOff { get; init; } = 0.25;

    /// <summary>The pirates' own retreat. 0 or negative = the pirates never break and chase to the finish.
    /// Otherwise the defense floor (shields+armor+hull) at or below which a still-fighting pirate ship breaks
    /// and runs, one way, at its own max speed; PirateNerve is the straggle fraction (a broken ship never counts
    /// as standing).</summary>
    public double PirateFleeAt { get; init; }
    /// <summary>
    /// Defaults to positive infinity, so any finite straggle fraction compares below it. It only
    /// matters when PirateFleeAt is above 0, because otherwise pirates never break.
    /// </summary>
    public double PirateNerve { get; init; } = double.PositiveInfinity;

    /// <summary>Cooperative starting-roll spread for identical pirate hulls, in [0,1].
    /// One tick's Combat Assignment spreads each just-started weapon's first D20 by its
    /// snapshotted slot position so stock no-crit officers use 12 + position rather than
    /// sharing 12; the weapon seed and sequence remain the unspread identity, and later
    /// hostile rolls stay independent.</summary>
    public double PirateSpread { get; init; } = 1;

    /// <summary>Setup format version.</summary>
    public int Version { get; init; } = 3;
}
