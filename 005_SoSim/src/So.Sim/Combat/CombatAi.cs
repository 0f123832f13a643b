#nullable enable
using System;
using System.Runtime.CompilerServices;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Combat;

/// <summary>
/// An NPC's combat AI: the standoff it keeps from a target, whether it fires, how it
/// steers toward its goal, and how it breaks off a chase that has stalled.
/// </summary>
public static class CombatAi
{
    /// <summary>The share of the main weapon's range a fighter stands off at, clamped
    /// between <see cref="MinStandoff"/> and <see cref="MaxStandoff"/>.</summary>
    public const double StandoffShare = 0.9;
    /// <summary>
    /// The nearest standoff an armed fighter keeps.
    /// </summary>
    public const double MinStandoff = 150;
    /// <summary>The farthest standoff an armed fighter keeps.</summary>
    public const double MaxStandoff = 4000;
    /// <summary>The standoff of a fighter with no weapon reach.</summary>
    public const double UnarmedStandoff = 450;
    /// <summary>The speed the approach toward the goal is planned at.</summary>
    public const double CloseSpeed = 300;
    /// <summary>The narrowest aim cone fixed guns are allowed when deciding to fire.</summary>
    public const double MinAimConeDegrees = 5;
    /// <summary>The dwell at one range, in seconds, after which a chase counts as stalled.</summary>
    public const double StallSeconds = 8;
    /// <summary>The share of the standoff the gap may change by before the watch restarts,
    /// never less than <see cref="StallMarginMin"/>.</summary>
    public const double StallMarginShare = 0.1;
    /// <summary>
    /// The smallest gap change, in distance, that restarts the watch.
    /// </summary>
    public const double StallMarginMin = 100;
    /// <summary>The share of top speed a fighter must be moving at for the chase to count
    /// as stalling.</summary>
    public const double StallSpeedShare = 0.5;
    /// <summary>The share of the fighter's speed the enemy must keep up for the chase to
    /// count as stalling.</summary>
    public const double StallKeepUpShare = 0.8;

    /// <summary>
    /// ConditionalWeakTable needs a reference value, hence the StrongBox. Entries are keyed by the
    /// Fit instance and dropped when that Fit is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Fit, StrongBox<Gunnery>> Cache = new();

    /// <summary>What a fitting carries for a fight, derived once per fitting and cached.</summary>
    public static Gunnery GunsOf(Fit fit) => Cache.GetValue(fit, static f => new StrongBox<Gunnery>(Gunnery.Of(f))).Value;

    /// <summary>The distance a fighter stands off its target at.</summary>
    public static double Standoff(in Gunnery g) => g.Reach <= 0
        ? UnarmedStandoff
        : Math.Clamp(g.Main * StandoffShare, MinStandoff, MaxStandoff);

    /// <summary>Whether a fighter fires at a target at this offset: always within beam or
    /// EMP reach, never past its weapon reach, and with fixed guns only when the target
    /// lies within the aim cone of the ship's heading.</summary>
    public static bool Trigger(in Gunnery g, ShipState s, Vec2 offset, double distance)
    {
        // Beam and EMP reach are checked first, so within them a fighter fires even past its
        // weapon reach and whatever its heading.
        if (distance <= Math.Max(g.BeamReach, g.EmpReach)) return true;
        if (distance > g.Reach) return false;
        // With no fixed guns, anything within reach is fired on.
        if (!g.HasFixed) return true;
        // The cone is never narrower than five degrees, compared in FixedAngle units.
        return Math.Abs(FixedAngle.Delta(s.Heading, FixedAngle.HeadingOf(offset.X, offset.Y)))
            <= Math.Max(g.AimCone, (double)FixedAngle.FromDegrees(MinAimConeDegrees));
    }

    /// <inheritdoc cref="Engage(in Gunnery, ShipState, ShipState)"/>
    public static (Vec2 Goal, double Standoff, bool Fire) Engage(Fit fit, ShipState me, ShipState enemy)
    {
        var g = GunsOf(fit);
        return Engage(in g, me, enemy);
    }

    /// <summary>The point to close toward, the standoff it keeps from the enemy, and whether
    /// this fighter fires.</summary>
    public static (Vec2 Goal, double Standoff, bool Fire) Engage(in Gunnery g, ShipState me, ShipState enemy)
    {
        var offset = enemy.Position - me.Position;
        var standoff = Standoff(in g);
        var goal = enemy.Position - NpcSteering.Unit(offset, new Vec2(0, 1)) * standoff;
        return (goal, standoff, Trigger(in g, me, offset, offset.Length));
    }

    /// <summary>Steer for the goal, skirting the stars and avoiding other ships but the
    /// enemy; when asked to face the enemy, an idle ship turns its nose toward it.</summary>
    public static ShipInput Steer(
        SectorWorld world, int self, uint enemyId, ShipState enemy, Vec2 goal, bool faceEnemy)
    {
        var mine = world.StateAt(self);
        var stats = world.HullAt(self);
        var skirt = StarBody.Skirt(world.Stars, mine.Position,
            enemy.Velocity + NpcSteering.Wanted(mine, stats, goal, CloseSpeed, 0));
        // The enemy is ignored so avoidance does not steer the fighter off its own target.
        var input = Avoidance.Toward(world, self, skirt, goal, new Avoidance.Ignore(enemyId, 0, false));
        return faceEnemy
            ? NpcSteering.FaceIfIdle(input, mine, stats, enemy.Position)
            : input;
    }

    /// <summary>
    /// Whether a chase has stalled: the fighter has held inside its standoff, moving fast
    /// with the enemy keeping up, without the gap changing by more than the margin, for
    /// <see cref="StallSeconds"/>. Once stalled it stays so until the gap widens past the
    /// margin or the enemy changes.
    /// </summary>
    public static bool Stalled(
        ref StandoffWatch w, uint enemyId, ShipState me, ShipState enemy,
        double standoff, double topSpeed, long tick)
    {
        double gap = (enemy.Position - me.Position).Length;
        // Example: standoff 800 gives max(100, 80) = 100; standoff 2000 gives 200.
        double leash = Math.Max(StallMarginMin, StallMarginShare * standoff);
        // Once stalled only a widening gap ends it; before, a change either way restarts the watch.
        bool moved = w.Turned ? gap - w.Gap > leash : Math.Abs(gap - w.Gap) > leash;
        // A new enemy or a moved gap starts a fresh watch, clearing Turned and taking the current
        // gap as the new baseline.
        if (w.Enemy != enemyId || moved)
        {
            w = new StandoffWatch { Enemy = enemyId, Gap = gap, Since = tick };
            return false;
        }
        double speed = me.Velocity.Length;
        bool stalling = gap < standoff && speed >= StallSpeedShare * topSpeed
            && enemy.Velocity.Length >= StallKeepUpShare * speed;
        // Before it is found stalled, any tick that is not stalling restarts the clock.
        if (!w.Turned && !stalling) { w.Since = tick; return false; }
        // Stalled once 240 ticks of unbroken stalling have passed. After that it stays stalled
        // without re-testing, until the gap widens or the enemy changes.
        if (!w.Turned && tick - w.Since >= 240) w.Turned = true;
        return w.Turned;
    }

    /// <summary>A turn in place toward the target, no translation.</summary>
    public static ShipInput TurnToFire(ShipState s, HullStats hull, Vec2 enemy)
    {
        var to = enemy - s.Position;
        // Only the turn input is set; every other control is off, so the ship rotates without
        // translating.
        return new ShipInput(false,
            FlightModel.TurnToward(s, hull, FixedAngle.HeadingOf(to.X, to.Y)), false, false, false, false, false, false, false);
    }

    /// <summary>
    /// Steer an engagement; a fighter that faces its enemy and whose chase has stalled
    /// (<see cref="Stalled"/>) turns in place toward the target instead of
    /// <see cref="Steer"/>ing.
    /// </summary>
    public static ShipInput Fly(
        SectorWorld world, int self, uint enemyId, ShipState enemy, Vec2 goal, double standoff,
        bool faceEnemy, ref StandoffWatch watch)
    {
        var mine = world.StateAt(self);
        var stats = world.HullAt(self);
        // The watch is only advanced while facing the enemy; otherwise it is left untouched.
        if (faceEnemy && Stalled(ref watch, enemyId, mine, enemy, standoff, stats.MaxSpeed, world.Tick))
            return TurnToFire(mine, stats, enemy.Position);
        return Steer(world, self, enemyId, enemy, goal, faceEnemy);
    }

    /// <summary>A fighter's engagement reach: its fitting's weapon reach, or a default
    /// when the fitting has none.</summary>
    public static double Reach(Fit fit)
    {
        var r = GunsOf(fit).Reach;
        // Falls back to 900 when the fitting has no weapon reach.
        return r > 0 ? r : 900;
    }

    /// <summary>
    /// The watch on a chase: the enemy, the gap when the watch began, the tick since which
    /// the chase has been stalling, and whether it has been found stalled.
    /// </summary>
    public struct StandoffWatch
    {
        public uint Enemy;
        public double Gap;
        public long Since;
        public bool Turned;
    }
}
