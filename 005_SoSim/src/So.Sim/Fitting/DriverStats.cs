using System;
using So.Sim.Combat;

namespace So.Sim.Fitting;

/// <summary>
/// The priming-time view of a weapon driver: the shot it fires, its rhythm, its reach and the
/// three-way ledger it pays against a resistance profile. For a shooter the shot is a beam or
/// a bullet; for a missile rack it is the missile itself and Speed is flight speed. One shape
/// so the armoury, the fit scorer and the fighting evaluator all read the same numbers and
/// none of them reaches back into the live simulation's nodes.
/// </summary>
public sealed record DriverStats(
    double Damage, int CooldownTicks, double Speed, double Range,
    double VsShield, double VsArmour, double VsHull)
{
    /// <summary>
    /// How long a shot it launches survives, in ticks. A mine lives for
    /// <see cref="MineLifeTicks"/>.
    /// </summary>
    public int LifeTicks => Kind == ShotKind.Mine
        ? MineLifeTicks
        : (int)System.Math.Ceiling(Range * FlightRange / Speed * SimConstants.SimulationTickHz);

    /// <summary>
    /// Which family of shot actually flies.
    /// </summary>
    public ShotKind Kind { get; init; }

    /// <summary>
    /// Whether the shot homes on its mark once it has a lock.
    /// </summary>
    public bool Guided { get; init; }

    /// <summary>
    /// How long a guided shot needs on its mark before it turns.
    /// </summary>
    public int LockTicks { get; init; }

    /// <summary>
    /// How hard a guided shot can turn each tick. Not speed.
    /// </summary>
    public int TurnPerTick { get; init; }

    /// <summary>
    /// The multiplier on <see cref="Range"/> a shot's flight target is placed at. One for a
    /// shot that moves (a bullet is gone when it reaches that); well past one for a missile,
    /// which is not gone until it is spent and so can travel beyond where it was aimed.
    /// </summary>
    public double FlightRange { get; init; } = 1.0;

    /// <summary>
    /// How far off the axis a shooter will still fire: a half cone in index space.
    /// </summary>
    public int AimHalfArc { get; init; }

    /// <summary>
    /// Whether a shot the driver spends comes out of the ship's energy bank instead of its
    /// fixed charges.
    /// </summary>
    public bool Energy { get; init; }

    /// <summary>
    /// How long a poison shot's venom keeps draining the mark for, in ticks.
    /// </summary>
    public int VenomTicks { get; init; }

    /// <summary>
    /// How long a mine is armed before it will detonate.
    /// </summary>
    public int MineArmTicks { get; init; }

    /// <summary>
    /// How long a laid mine lives before it expires on its own, in ticks.
    /// </summary>
    public int MineLifeTicks { get; init; }

    /// <summary>
    /// How close to a laid mine a ship has to pass to set it off, in index space.
    /// </summary>
    public double MineReach { get; init; }

    /// <summary>
    /// How many of this driver's shots may be in flight at once.
    /// </summary>
    public int MaxOut { get; init; }

    /// <summary>
    /// How far out a shot keeps its full strength. Zero or below is no falloff at all.
    /// </summary>
    public double FalloffFrom { get; init; }

    /// <summary>
    /// Half the fan a shooter's cone opens into, in index space.
    /// </summary>
    public int Spread { get; init; }

    /// <summary>
    /// The bomb's fuse: how long its detonating sphere waits once something is over it.
    /// </summary>
    public double Fuse { get; init; }

    /// <summary>
    /// How far the bomb's sphere reaches, in index space.
    /// </summary>
    public double Blast { get; init; }

    /// <summary>
    /// The push a hard knock adds.
    /// </summary>
    public double Push { get; init; }

    /// <summary>
    /// Which guidance family a shot this driver releases flies under.
    /// </summary>
    public GuidanceFamily Family { get; init; }

    /// <summary>
    /// Whether a shot the driver spends is decoyed by a mark's flak.
    /// </summary>
    public bool Flak { get; init; }

    /// <summary>
    /// What it adds to a shooter's aim as one salvo clears it; zero gives no formation at
    /// all. The bias it reaches with is <see cref="FormationCap"/>.
    /// </summary>
    public double FormationStep { get; init; }

    /// <summary>
    /// How far ahead a shooter's aim stretches as salvos clear it, in index space.
    /// </summary>
    public double FormationCap { get; init; }

    /// <summary>
    /// How many mines a laid mine bursts into. Zero is the mine staying put.
    /// </summary>
    public int SplitInto { get; init; }

    /// <summary>
    /// How much of a mine's lifetime goes by before it bursts, as a fraction.
    /// </summary>
    public double SplitAt { get; init; }

    /// <summary>
    /// How many ticks a tractor beam keeps pulling a landed catch. Zero is no tether at all.
    /// </summary>
    public int TetherTicks { get; init; }

    /// <summary>
    /// The tractor beam's tether top, in index space.
    /// </summary>
    public double TetherTop { get; init; }

    /// <summary>
    /// The point past which the beam lets a caught target go to its own course, in index
    /// space.
    /// </summary>
    public double TetherBreak { get; init; }

    /// <summary>
    /// How often, in ticks, a tractor beam's pull re-lands while a catch stays on.
    /// </summary>
    public int TetherEveryTicks { get; init; }

    /// <summary>
    /// How long a laid blind mine keeps a ship's sensors off, in ticks.
    /// </summary>
    public int BlindTicks { get; init; }

    /// <summary>
    /// How close a ship has to be to a laid blind mine for its sensors to go out, in index
    /// space.
    /// </summary>
    public double BlindSight { get; init; }

    /// <summary>
    /// How long a mark is spared being blinded after its sensors come back, in ticks.
    /// </summary>
    public int BlindImmuneTicks { get; init; }

    /// <summary>
    /// How many broodlings a shot leaves behind.
    /// </summary>
    public int BroodCount { get; init; }

    /// <summary>
    /// What share a latched cell takes from its mark.
    /// </summary>
    public double LatchShare { get; init; }

    /// <summary>
    /// How long a cell stays pinned before falling off, in ticks.
    /// </summary>
    public int LatchTicks { get; init; }

    /// <summary>
    /// How far beyond its launch point a shot's retarget reach sits, as a multiple of
    /// <see cref="Range"/>.
    /// </summary>
    public double RetargetReach { get; init; }

    /// <summary>
    /// How many projectiles it takes to bring this one down.
    /// </summary>
    public int InterceptsNeeded { get; init; }

    /// <summary>
    /// Whether a shot hits shield, armour and hull alike.
    /// </summary>
    public bool HitsAll { get; init; }

    /// <summary>
    /// The fraction of Damage a ring at Blast pays.
    /// </summary>
    public double BlastEdge { get; init; }

    /// <summary>
    /// How much of its strength a shot still has at the given distance: up to
    /// <see cref="FalloffFrom"/> the shot is 100%, from there it falls to nothing at Range.
    /// What a mark's own armour does with the pay is not here, it is the node's business.
    /// </summary>
    public double Falloff(double metres) =>
        FalloffFrom <= 0.0 || metres <= FalloffFrom ? 1.0
        : Range <= FalloffFrom ? 0.0
        : System.Math.Clamp((Range - metres) / (Range - FalloffFrom), 0.0, 1.0);
}
