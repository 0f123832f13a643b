using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Skills;

namespace So.Sim.World;

/// <summary>
/// The wreck / salvage loot, pure helpers: a damaged or destroyed hull strews `ScrapPiece`s from the
/// pilot's own seeded stream (deterministic, and a recorded replay re-drops the same pieces). Jettisoned
/// cargo and a destroyed hull's fit module take the same shape.
/// </summary>
public static class Salvage
{
    /// <summary>Pieces strewn per stage, and when the hull is destroyed.</summary>
    public const int PiecesPerStage = 2, PiecesOnDestruction = 5;
    /// <summary>A strewn piece's mass range in tonnes, before the hull factor.</summary>
    public const double MinTonnes = 0.4, MaxTonnes = 0.8;
    /// <summary>The pickup reach.</summary>
    public const double PickupReach = 6;
    /// <summary>A piece's life in ticks, the owner's pickup grace, and the field's cap.</summary>
    public const int LifeTicks = 5400, OwnerGraceTicks = 60, MaxPieces = 256;
    /// <summary>
    /// Velocity keeps 0.995 of itself each tick, so about 0.86 of it after one second of 30 ticks.
    /// </summary>
    public const double DriftFactor = 0.995;
    /// <summary>The base chance that a destroyed hull drops one of its fit modules, scaled by the hull factor.</summary>
    public const double SystemDropChance = 0.25;
    /// <summary>The salvage scoop rate and range.</summary>
    public const double ScoopTonnesPerMinute = 0.6, ScoopRange = 300;
    /// <summary>The tractor module's pull, range, and reel speed cap.</summary>
    public const double TractorPullKn = 600, TractorRange = 1500, ReelAccel = 20;
    /// <summary>The reel speed: pull / 15, so 600 kN = 40 m/s.</summary>
    public static double ReelSpeed(double pullKn) => pullKn / 15.0;

    /// <summary>A hull's damage stage: one step past each of <see cref="StageShares"/>, and 3 when destroyed.</summary>
    public static byte StageOf(Defenses d, DefenseStats s)
    {
        // Destroyed always reads as stage 3, whatever hull is left; Shed treats any stage of 3 or
        // more as destruction.
        if (d.IsDestroyed) return 3;
        byte stage = 0;                            // past 50%, past 25% — the deliberate thresholds
        // The test is strictly below, so a hull at exactly 50% is still stage 0. At 30% of max it
        // is stage 1, and at 20% it is stage 2.
        foreach (double share in StageShares) if (d.Hull < s.HullMax * share) stage++;
        return stage;
    }
    /// <summary>A dying hull's thresholds, in share of max hull.</summary>
    public static readonly double[] StageShares = [0.5, 0.25];

    /// <summary>Strews a hull's RepairScrap pieces at a stage: <see cref="PiecesPerStage"/>, or
    /// <see cref="PiecesOnDestruction"/> when destroyed, faster when destroyed, their mass scaled by the hull's class.</summary>
    public static void Shed(List<ScrapPiece> into, ref uint nextId, uint shipId, ShipState ship,
        DefenseStats stats, long tick, byte stage)
    {
        // The pilot's own (shipId, tick, stage)-keyed stream: three rng steps per piece.
        var rng = new SplitMix(SplitMix.Mix(shipId, (ulong)tick, stage));
        // A destruction strews 5 pieces, and any other stage strews 2.
        int count = stage >= 3 ? PiecesOnDestruction : PiecesPerStage;
        // The drop scales with the hull's class.
        double hullFactor = Math.Clamp(stats.HullMax / DefenseStats.Starter.HullMax, 0.5, 20.0);
        // Destruction flings pieces at 24–40 m/s, and lesser stages at 6–18 m/s.
        double speedMax = stage >= 3 ? 40 : 18;
        double speedMin = stage >= 3 ? 24 : 6;
        for (int i = 0; i < count; i++)
        {
            // Each piece draws angle, then speed, then mass. Reordering these draws changes every
            // piece a replay re-drops.
            int dir = rng.NextAngle();
            var unit = new Vec2(FixedAngle.Cos(dir), FixedAngle.Sin(dir));
            double speed = speedMin + (speedMax - speedMin) * rng.NextDouble();
            // The mass spans MinTonnes to twice MinTonnes, which is 0.4–0.8 t. It is then scaled
            // by the hull factor, so a draw of 0.5 on a factor-2 hull gives 0.6 × 2 = 1.2 t.
            double tonnes = Math.Round((MinTonnes + MinTonnes * rng.NextDouble()) * hullFactor, 2);
            // Pieces start at 0.6 of the hit radius from the hull's centre, moving with the ship
            // plus their own outward speed.
            Vec2 at = ship.Position + unit * (stats.HitRadius * 0.6);
            into.Add(new ScrapPiece(nextId++, at, ship.Velocity + unit * speed, tonnes, LifeTicks,
                shipId, Mining.OreType.RepairScrap, null));
        }
    }

    /// <summary>A piece's one-tick drift: position advances by v·dt (1/30 s), velocity bleeds by
    /// <see cref="DriftFactor"/>, life ticks down.</summary>
    public static ScrapPiece Drift(ScrapPiece p) =>
        p with
        {
            Position = p.Position + p.Velocity * 0.03333333333333333,
            Velocity = p.Velocity * DriftFactor,
            TicksLeft = p.TicksLeft - 1,
        };

    /// <summary>
    /// Jettison: the cargo is flung from the hull as scattered pieces at the ship's own velocity (the Shed
    /// shape) carrying their real ore types. Up to <see cref="MaxTonnes"/> t apiece, the hold scaled down to
    /// the declared amount, at most 64 pieces. Cargo mass the ore hold doesn't account for leaves as RepairScrap.
    /// </summary>
    public static void Jettison(List<ScrapPiece> into, ref uint nextId, uint shipId, ShipState ship,
        DefenseStats stats, long tick, double tonnes, OreHold hold)
    {
        // The salt keeps this stream apart from Shed's, even for the same ship and tick.
        var rng = new SplitMix(SplitMix.Mix(shipId, (ulong)tick, 0x4A45));
        // Taking the larger of the two counts cargo mass the ore hold doesn't tally. When the
        // hold's total is the larger, that extra is zero.
        double holdTonnes = Math.Max(ship.CargoMass, hold.Total);
        // An empty hold or a non-positive request strews nothing and leaves nextId unchanged.
        if (holdTonnes <= 0 || tonnes <= 0) return;
        // Scale caps at 1, so asking for more than the hold throws out everything. With 4 t asked
        // from a 10 t hold, every type sheds 0.4 of its mass.
        double scale = Math.Min(1.0, tonnes / holdTonnes);
        int total = 0;
        // Every ore type, in type order.
        for (int t = 0; t < 22; t++)
        {
            // This covers type values 0 through 21.
            var type = (OreType)(byte)t;
            // RepairScrap also carries the cargo mass the ore hold doesn't account for.
            double left = hold[type] * scale + (type == OreType.RepairScrap ? (holdTonnes - hold.Total) * scale : 0);
            // A type's last 0.05 t or less is not strewn. The 64-piece cap spans all types, so
            // later types get nothing once it is reached.
            while (left > 0.05 && total < 64)
            {
                // The final piece of a type takes whatever remains, when that is less than the
                // draw.
                double piece = Math.Round(Math.Min(left, MinTonnes + MinTonnes * rng.NextDouble()), 2);
                left -= piece;
                int dir = rng.NextAngle();
                var unit = new Vec2(FixedAngle.Cos(dir), FixedAngle.Sin(dir));
                Vec2 at = ship.Position + unit * (stats.HitRadius * 0.6);
                // Jettisoned pieces leave at 24–40 m/s, the same as a destruction shed.
                into.Add(new ScrapPiece(nextId++, at, ship.Velocity + unit * (24 + 16 * rng.NextDouble()),
                    piece, LifeTicks, shipId, type, null));
                total++;
            }
        }
    }

    /// <summary>A destroyed hull's system drop: one fit module (unique modules only when nothing else is
    /// fitted), at <see cref="SystemDropChance"/> scaled by the hull factor, as a RepairScrap piece of the
    /// module's own mass carrying its id. A bare hull drops nothing.</summary>
    public static ScrapPiece? DropSystem(ref uint nextId, uint shipId, ShipState ship, DefenseStats stats,
        long tick, IReadOnlyList<Mounted> modules)
    {
        // Unique modules are dropped from the pool whenever any ordinary module is fitted.
        if (modules.Any(m => m.Module.Unique is not null))
            modules = modules.Where(m => m.Module.Unique is null).ToArray();
        // Nothing to drop returns before the rng is drawn and leaves nextId untouched.
        if (modules.Count == 0) return null;
        var rng = new SplitMix(SplitMix.Mix(shipId, (ulong)tick, 0x5359));
        // The cap is 4 here, not 20, so the chance reaches certainty at factor 4 (0.25 × 4). At
        // factor 2 the chance is 50%.
        double hullFactor = Math.Clamp(stats.HullMax / DefenseStats.Starter.HullMax, 0.5, 4.0);
        if (rng.NextDouble() >= Math.Min(1.0, SystemDropChance * hullFactor)) return null;
        ModuleDef module = modules[(int)(rng.Next() % (ulong)modules.Count)].Module;
        int dir = rng.NextAngle();
        var unit = new Vec2(FixedAngle.Cos(dir), FixedAngle.Sin(dir));
        // The piece has the module's unscaled mass, and its module id marks it as a system drop.
        return new ScrapPiece(nextId++, ship.Position + unit * (stats.HitRadius * 0.6),
            ship.Velocity + unit * (8 + 8 * rng.NextDouble()), module.MassTonnes, LifeTicks, shipId,
            OreType.RepairScrap, module.Id);
    }
}

/// <summary>A pilot's salvage ranks and what each unlocks.</summary>
public sealed record SalvageSkills(int Detection, int Appraisal, int AutoSalvage)
{
    public const int MarkerSeconds = 1800;

    public static SalvageSkills None { get; } = new(0, 0, 0);

    public static SalvageSkills From(SkillSet skills) =>
        new(skills.LiveRank("salvage.wreck_detection"), skills.LiveRank("salvage.wreck_appraisal"),
            skills.LiveRank("salvage.auto_salvage"));

    /// <summary>1 at rank 0, 1.5 at rank 1, 2 from rank 2.</summary>
    public double DetectionRange => Detection >= 2 ? 2.0 : Detection >= 1 ? 1.5 : 1.0;
    /// <summary>
    /// Each skill unlocks its flags in turn at ranks 1, 2 and 3.
    /// </summary>
    public bool KeepsMarkers => Detection >= 3;
    public bool ShowsContents => Appraisal >= 1;
    public bool ShowsValue => Appraisal >= 2;
    public bool ShowsSystems => Appraisal >= 3;
    public bool Auto => AutoSalvage >= 1;
    public bool NextWreck => AutoSalvage >= 2;
    public bool SystemsFirst => AutoSalvage >= 3;
}
