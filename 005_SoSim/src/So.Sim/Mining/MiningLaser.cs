using System;
using System.Collections.Generic;
using So.Catalog;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>Mining laser operations: extraction from asteroids into the cargo hold.</summary>
public static class MiningLaser
{
    /// <summary>Default extraction rate, in tonnes per minute.</summary>
    public const double TonnesPerMinute = 5;

    /// <summary>Default mining laser range, in metres.</summary>
    public const double Range = 600;

    /// <summary>Epsilon for approaching zero: within it a rock counts as empty and a hold
    /// as full.</summary>
    public const double Epsilon = 1e-6;

    /// <summary>Tonnes extracted in one 30 Hz tick.</summary>
    /// <remarks>The rate is the laser's tonnes per minute divided by a 30 Hz tick, scaled by
    /// the ore's hardness. Below full grade the hardness is the harmonic blend
    /// <c>1 / (grade / hardness + (1 - grade) / matrixHardness)</c>. The laser's grade factor
    /// and soft-rock factor scale the result.</remarks>
    public static double TonnesPerTick(OreType ore, MiningStats laser, double grade = 1)
    {
        double hardness = Ores.Hardness(ore);
        // Worked example: Platinum at grade 0.5 has hardness 0.2 and matrix Titanium 0.45, so 1 /
        // (0.5 / 0.2 + 0.5 / 0.45) = 1 / 3.61 ≈ 0.28. The slower matrix pulls the blend well below
        // the simple average.
        if (grade < 1) // grade → 0: hardness degenerates to the matrix's
        {
            var matrix = Ores.Matrix(ore);
            hardness = 1 / (grade / hardness + (1 - grade) / Ores.Hardness(matrix));
        }
        // The per-ore factor applies only when the laser carries OreFactors. At 5 t/min, hardness
        // 1 and a 30 Hz tick, this gives 5 / 60 / 30 ≈ 0.0028 t per tick.
        double tons = laser.OreFactors is not null ? laser.TonnesPerMinute * laser.FactorFor(ore) * hardness / 60 / SimConstants.SimulationTickHz
            : laser.TonnesPerMinute * hardness / 60 / SimConstants.SimulationTickHz;
        double factor = laser.GradeFactor(ore);
        // A grade factor of 0 or below never reaches a cut, because Check reports ToolTooWeak
        // first.
        if (factor != 1) tons *= factor;
        // The soft-rock factor scales only ores the laser counts as soft.
        if (laser.SoftRock != 1 && laser.IsSoft(ore)) tons *= laser.SoftRock;
        return tons;
    }

    /// <summary>The per-tick yield factor while a laser's heat is at maximum; 1 while it is cool.</summary>
    public static double HeatFactor(MiningStats laser, OreType ore, bool hot)
        => hot && !(ore == OreType.Sulphur && laser.SulphurCool) ? laser.HeatKeep : 1;

    /// <summary>A rock's outline distance from the ship: distance centre - ship - radius.</summary>
    public static double SurfaceDistance(Vec2 ship, Asteroid rock)
        => (rock.Position - ship).Length - rock.Radius;

    /// <summary>True when the rock's outline lies within the laser's range (<c>SurfaceDistance &lt;= laser.Range</c>).</summary>
    public static bool InRange(Vec2 from, Asteroid rock, MiningStats laser)
        => SurfaceDistance(from, rock) <= laser.Range;

    /// <summary>
    /// The rock whose outline the mining ray strikes first on its way to <paramref name="target"/>:
    /// among non-depleted rocks the one with the earliest entry along the ray (ties lowest id),
    /// or -1 when <paramref name="target"/> is not a valid index.
    /// </summary>
    public static int Struck(Vec2 from, IReadOnlyList<Asteroid> rocks, int target)
    {
        // An index outside the list returns -1, not the target.
        if (target < 0 || target >= rocks.Count) return -1;
        var aim = rocks[target];
        var d = aim.Position - from;
        double best = SectorWorld.SegmentEntry(from, d, aim.Position, aim.Radius);
        // If the aimed rock's own entry is infinite, it is returned as is and no other rock is
        // tested.
        if (double.IsPositiveInfinity(best)) return target;
        int struck = target;
        // This is the box around the ray segment. A rock whose circle's box misses it cannot block
        // the ray, so it is skipped without the entry test.
        double minX = Math.Min(from.X, aim.Position.X), maxX = Math.Max(from.X, aim.Position.X),
               minY = Math.Min(from.Y, aim.Position.Y), maxY = Math.Max(from.Y, aim.Position.Y);
        for (int j = 0; j < rocks.Count; j++)
        {
            // The aimed rock is never re-tested; its entry is the starting best, even when it is
            // depleted.
            if (j == target) continue;
            var r = rocks[j];
            if (r.Depleted || r.Position.X + r.Radius < minX || r.Position.X - r.Radius > maxX
                || r.Position.Y + r.Radius < minY || r.Position.Y - r.Radius > maxY)
                continue;
            double t = SectorWorld.SegmentEntry(from, d, r.Position, r.Radius);
            // Ties go to the lower rock Id, not the lower list index.
            if (t < best || (t == best && r.Id < rocks[struck].Id)) (best, struck) = (t, j);
        }
        return struck;
    }

    /// <summary>The struck rock for a ship fit: the ray is cast from the fit's first laser's mount.</summary>
    public static int Struck(ShipState ship, Fit fit, IReadOnlyList<Asteroid> rocks, int target)
        => fit.MiningLasers.Count == 0 ? target : Struck(fit.MiningLasers[0].Mount.At(ship), rocks, target);

    /// <summary>
    /// The laser's mining status from the ship's position and cargo hold: <c>rock == null</c> → NoTarget;
    /// <c>rock.Tonnes &lt;= Epsilon</c> → RockEmpty; <c>capacity - ship.CargoMass &lt;= Epsilon</c>
    /// → HoldFull; the laser does not open the ore → NeedsSkill; the grade factor <c>&lt;= 0</c>
    /// → ToolTooWeak; <c>SurfaceDistance(mount, rock) &gt; laser.Range</c> → OutOfRange; otherwise Mining.
    /// </summary>
    public static MiningStatus Check(ShipState ship, double capacity, Asteroid? rock, Mounted laser)
    {
        // The order of these checks fixes which reason is reported. An empty rock that is also out
        // of range reports RockEmpty.
        if (rock is not { } target) return MiningStatus.NoTarget;
        if (target.Tonnes <= Epsilon) return MiningStatus.RockEmpty;
        // Room within Epsilon counts as full. This matches Cut, which snaps CargoMass to capacity.
        if (capacity - ship.CargoMass <= Epsilon) return MiningStatus.HoldFull;
        if (!laser.Module.Mining.Opens(target.Ore)) return MiningStatus.NeedsSkill;
        if (laser.Module.Mining.GradeFactor(target.Ore) <= 0) return MiningStatus.ToolTooWeak;
        if (!InRange(laser.Mount.At(ship), target, laser.Module.Mining)) return MiningStatus.OutOfRange;
        return MiningStatus.Mining;
    }

    /// <summary>
    /// What the ship's mining lasers can do to a rock: Mining when any laser can mine it;
    /// otherwise the first laser's reason, or NoLaser without lasers.
    /// </summary>
    public static MiningStatus Check(ShipState ship, double capacity, Asteroid? rock, Fit fit)
    {
        if (fit.MiningLasers.Count == 0) return MiningStatus.NoLaser;
        // Idle is never returned, because the count is above zero and i == 0 always overwrites it.
        var first = MiningStatus.Idle;
        for (int i = 0; i < fit.MiningLasers.Count; i++)
        {
            var reason = Check(ship, capacity, rock, fit.MiningLasers[i]);
            // The first laser able to mine ends the search, so later lasers are not checked.
            if (reason == MiningStatus.Mining) return reason;
            if (i == 0) first = reason;
        }
        return first;
    }

    /// <summary>
    /// If the start conditions (<see cref="Check(ShipState, double, Asteroid?, Mounted)"/>) hold:
    /// the cut <c>h = min(tons, min(rock.Tonnes, (capacity - CargoMass) / loss))</c>
    /// (loss = grade x (1 - Fracture) + (1 - grade): a crystal cracks part of the cut to dust)
    /// is taken from the rock, stowed as (h x grade x (1 - Fracture)) of the ore and
    /// (h x (1 - grade)) of the matrix, and CargoMass grows by h x loss
    /// (CargoMass = capacity within Epsilon). Otherwise ship, hold, and rock are unchanged.
    /// </summary>
    public static MiningStatus Cut(
        ref ShipState ship, ref OreHold hold, ref Asteroid rock,
        double capacity, Mounted laser,
        double power = 1, double rockRate = 1, bool hot = false)
    {
        // Every state change below happens only when Check says Mining.
        var status = Check(ship, capacity, rock, laser);
        if (status != MiningStatus.Mining) return status;
        var stats = laser.Module.Mining;
        var room = capacity - ship.CargoMass;
        double grade = rock.Grade;
        double tons = TonnesPerTick(rock.Ore, stats, grade);
        // Power only reduces the yield; a value above 1 is ignored.
        if (power < 1) tons *= power;
        if (rockRate != 1) tons *= rockRate;
        if (hot) tons *= HeatFactor(stats, rock.Ore, hot);
        double fracture = Ores.IsCrystal(rock.Ore) ? stats.FractureFor(rock.Ore) : 0;
        // Example: grade 0.8 and fracture 0.25 give 0.8 x 0.75 + 0.2 = 0.8 stowed per tonne cut.
        // With 1 t of room, up to 1.25 t can be cut.
        double loss = grade * (1 - fracture) + (1 - grade); // per cut tonne, stowage
        // The cut is bounded by the tick's yield, by what the rock still holds, and by what the
        // hold can take after dust loss.
        double h = Math.Min(tons, Math.Min(rock.Tonnes, room / loss));
        double tonnes = rock.Tonnes - h;
        // A remainder within Epsilon is snapped to 0, so the next Check reports RockEmpty.
        rock = rock.WithTonnes(tonnes <= Epsilon ? 0 : tonnes);
        double stowed = h * loss;          // cargo volume
        double mass = ship.CargoMass + stowed;
        // A leftover room within Epsilon is snapped to full capacity, so the next Check reports
        // HoldFull.
        ship = ship with { CargoMass = room - stowed <= Epsilon ? capacity : mass };
        if (grade >= 1 && fracture == 0) hold = hold.Add(rock.Ore, h);
        else
        {
            hold = hold.Add(rock.Ore, h * grade * (1 - fracture));
            // For ores that are not M2, Matrix returns the ore itself, so the matrix share lands
            // in the same ore.
            if (grade < 1) hold = hold.Add(Ores.Matrix(rock.Ore), h * (1 - grade));
        }
        return MiningStatus.Mining;
    }

    /// <summary>The cut's crystal dust: cut x grade x Fracture; 0 for a non-crystal ore.</summary>
    public static double FractureDust(Asteroid rock, MiningStats laser, double cut)
        => !Ores.IsCrystal(rock.Ore) ? 0 : cut * rock.Grade * laser.FractureFor(rock.Ore);

    /// <summary>
    /// The ship's lasers cutting the rock: each laser cuts in turn; Mining when any laser
    /// mined, otherwise the first laser's reason, or NoLaser without lasers.
    /// <paramref name="hot"/> applies each laser's heat factor.
    /// </summary>
    public static MiningStatus Cut(
        ref ShipState ship, ref OreHold hold, ref Asteroid rock,
        double capacity, Fit fit, double rockRate = 1, bool hot = false)
    {
        if (fit.MiningLasers.Count == 0) return MiningStatus.NoLaser;
        var first = MiningStatus.Idle;
        for (int i = 0; i < fit.MiningLasers.Count; i++)
        {
            // Each laser sees the ship, hold and rock as the previous laser left them. A later
            // laser may therefore stop with HoldFull or RockEmpty.
            var status = Cut(ref ship, ref hold, ref rock, capacity,
                fit.MiningLasers[i], fit.PowerFactor, rockRate, hot);
            // Once any laser mines, Mining sticks. A failure is kept only from laser 0.
            if (status == MiningStatus.Mining) first = status;
            else if (i == 0) first = status;
        }
        return first;
    }
}
