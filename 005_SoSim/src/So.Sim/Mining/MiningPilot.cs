using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>The two automations GDD 04 and 06 ask of every mining class: choosing a rock, and keeping
/// a station near it that is clear of every other rock.</summary>
/// <remarks>
/// GRADE ORDER (GDD 04 / 06). Rocks are scored by their distance from the ship, plus a cost for
/// crowding and for a grade the fit cannot cut fully. With grade order on, lode rocks earn a bonus
/// that grows with their grade, so rich lodes are taken before ordinary rocks. Off, lodes score like
/// any other rock.
/// </remarks>
/// <remarks>
/// STATION-KEEPING (GDD 06). The station is a point on a ring round the rock at the fit's standoff
/// distance, within laser reach. Every point is checked against the footprint of every other rock in
/// the sector, so a ship never holds inside another rock's shape.
/// </remarks>
public static partial class MiningPilot
{
    /// <summary>Margin kept between a ship's hull and a rock, and the upper bound of the speed-scaled
    /// clearance.</summary>
    public const double Clearance = 20.0;
    /// <summary>The least clearance a ship at rest keeps from a rock.</summary>
    public const double SqueezeClearance = 5.0;
    /// <summary>Within this distance of its station a slow ship holds; also the step, in degrees, between
    /// station slots round a rock.</summary>
    public const double HoldRadius = 30.0;
    /// <summary>Below this much ore a rock is not worth choosing.</summary>
    public const double MinTonnes = 5.0;
    /// <summary>Most ships that may work one rock; further ships pick another.</summary>
    public const int MaxPerRock = 2;
    /// <summary>The top approach speed to a station, per second, further capped by the hull's top speed.</summary>
    public const double ApproachSpeed = 160.0;
    /// <summary>Score added to a rock whose ore no mounted laser cuts at full grade.</summary>
    public const double UnderGradePenalty = 4000.0;
    /// <summary>How far beyond the last rock the next target may be found.</summary>
    public const double NextRockRange = 900.0;
    /// <summary>Score bonus for a rock the caller prefers (GDD 04), such as a surveyed one.</summary>
    public const double PreferScore = 50000.0;

    // Per-thread scratch for the rocks near a ship.
    [ThreadStatic] private static Asteroid[]? _near;

    /// <summary>Directions tried when avoidance leaves a ship stalled far from its goal.</summary>
    private const int EscapeDirections = 16;

    /// <summary>The clearance kept from rocks at a given speed: grows with speed, between
    /// <see cref="SqueezeClearance"/> and <see cref="Clearance"/>.</summary>
    public static double ClearanceAt(double speed)
        => Math.Clamp(SqueezeClearance + speed * 0.5, SqueezeClearance, Clearance);

    /// <summary>Whether some mounted laser's mineral filter accepts this mineral at all (non-zero grade).</summary>
    public static bool CanCut(Fit fit, OreType ore) => ore != OreType.RepairScrap && BestGrade(fit, ore) > 0.0;

    /// <summary>The highest grade any mounted laser gives this mineral.</summary>
    public static double BestGrade(Fit fit, OreType ore)
    {
        double best = 0;
        foreach (var m in fit.MiningLasers)
            best = Math.Max(best, m.Module.Mining.GradeFactor(ore));
        return best;
    }

    /// <summary>The shortest beam among the mounted lasers — the reach a station must keep inside; 0 when
    /// none is mounted.</summary>
    public static double LaserReach(Fit fit)
    {
        // MaxValue marks that no laser was seen, so an empty fit returns 0 instead of a huge
        // reach.
        double reach = double.MaxValue;
        foreach (var m in fit.MiningLasers) reach = Math.Min(reach, m.Module.Mining.Range);
        return reach == double.MaxValue ? 0 : reach;
    }

    /// <summary>
    /// The rock's standoff distance for <paramref name="fit"/>: 40% of the shortest mounted beam, at
    /// least hit radius + clearance + clearance and at most the beam less 80. Without a laser, 200.
    /// </summary>
    public static double Standoff(Fit fit, double hitRadius)
    {
        double reach = LaserReach(fit);
        double need = hitRadius + Clearance + Clearance; // GDD 04 extra clearance
        // The upper bound is raised to at least need so Math.Clamp never gets a max below its min,
        // which would throw. Example: beam 500 and hit radius 10 give need 50 and bounds 50..420,
        // so the result is 200. Beam 100 gives bounds 50..50, so the result is 50.
        return reach <= 0 ? 200 : Math.Clamp(reach * 0.4, need,
            Math.Max(need, reach - 80));
    }
    /// <summary>Which rock to take among this sector's rocks that suit the fit, carry ore, are in range
    /// and are still under the worker cap; 0 when none does.</summary>
    /// <remarks>
    /// The lowest score wins: distance to the rock's surface, plus 600 per ship already on it, plus the
    /// under-grade penalty, less the grade-order and preference bonuses, plus 2000 when no station on it
    /// can be reached directly. Ties go to the lower id, so the choice is deterministic.
    /// </remarks>
    public static uint Choose(Vec2 from, IReadOnlyList<Asteroid> rocks, Fit fit,
        Func<uint, int>? crowd = null, double maxDistance = double.MaxValue, Func<uint, bool>? skip = null,
        double hitRadius = 0, bool gradeOrder = false, Func<uint, bool>? prefer = null)
    {
        uint best = 0;
        double bestScore = double.MaxValue;
        // A rock whose standoff point can be reached directly outranks one whose every approach is
        // blocked by another rock.
        foreach (var a in rocks)
        {
            if (a.Tonnes < MinTonnes || !CanCut(fit, a.Ore)) continue;
            if (skip != null && skip(a.Id)) continue;
            // Range is measured to the rock's surface, not its centre, so a large rock counts as
            // nearer than its centre.
            if ((a.Position - from).Length - a.Radius > maxDistance) continue;
            int crowdHere = crowd is null ? 0 : crowd(a.Id);
            // A rock already worked by MaxPerRock ships is never chosen, however close it is.
            if (crowdHere >= MaxPerRock) continue;
            // Fewest already-claimed workers first; a poor-grade rock is penalised; grade order and
            // preference lower the score. The station probe runs only for a rock that would otherwise
            // win, and only when a hit radius is given.
            double score = (a.Position - from).Length - a.Radius + 600 * crowdHere
                + (BestGrade(fit, a.Ore) < 1.0 ? UnderGradePenalty : 0.0)
                - (gradeOrder ? GradeOrderScore(a) : 0.0)                       // GDD 04 grade order
                - (prefer != null && prefer(a.Id) ? PreferScore : 0.0);         // GDD 04 survey bias
            // The probe can only add to a score, so a rock that already scores no better than the
            // leader is not probed.
            if (score < bestScore && hitRadius > 0)
            {
                Station(from, a, fit, hitRadius, rocks, 0, out bool practicable); // the exact approach the action flies
                if (!practicable) score += 2000;
            }

            // Ties go to the lower id. A result of 0 means no rock passed the filters.
            if (score < bestScore || (score == bestScore && a.Id.CompareTo(best) < 0))
            {
                bestScore = score;
                best = a.Id;
            }
        }

        return best;
    }

    /// <summary>GDD 04 grade-order score: lode rocks rank by grade with a guaranteed margin over an
    /// ordinary rock; ordinary rocks score 0.</summary>
    public static double GradeOrderScore(Asteroid a)
        => Lodes.IsLodeRock(a.Ore) ? 10000 + 20000 * a.Grade : 0;

    /// <summary>The NEXT target after a break (GDD 06): best suitable rock within <see cref="NextRockRange"/>.</summary>
    public static uint ChooseNext(Vec2 last, IReadOnlyList<Asteroid> rocks, Fit fit, Func<uint, int>? crowd = null, double hitRadius = 0,
        bool gradeOrder = false, Func<uint, bool>? prefer = null)
        => Choose(last, rocks, fit, crowd, NextRockRange, hitRadius: hitRadius, gradeOrder: gradeOrder, prefer: prefer);

    /// <summary>
    /// The standoff point from which to mine <paramref name="rock"/>: slots round the rock, alternating
    /// either side of the line from the rock to the ship, at the tiered standoff distances. The first
    /// slot clear of every other rock, reachable on a clear straight leg and with a clear beam wins;
    /// later passes drop the leg check, then the beam check. When nothing is clear, the radial point.
    /// </summary>
    public static Vec2 Station(Vec2 from, Asteroid rock, Fit fit, double hitRadius, IReadOnlyList<Asteroid> rocks, int turn = 0)
        => Station(from, rock, fit, hitRadius, rocks, turn, out _);

    /// <summary>As <see cref="Station(Vec2, Asteroid, Fit, double, IReadOnlyList{Asteroid}, int)"/>;
    /// <paramref name="direct"/> reports whether the point was found with a clear straight leg.</summary>
    public static Vec2 Station(Vec2 from, Asteroid rock, Fit fit, double hitRadius, IReadOnlyList<Asteroid> rocks, int turn, out bool direct)
    {
        direct = false;
        double standoff = Standoff(fit, hitRadius);
        double reach = LaserReach(fit);
        // The tiers: the wanted standoff first, then halfway to the beam's reach less 80, then the
        // reach less 80 — each never nearer than the wanted standoff.
        double[] standoffs = reach <= 0
            ? new[] { standoff }
            : new[] { standoff, Math.Max(standoff, (standoff + reach - 80) / 2), Math.Max(standoff, reach - 80) };
        // A ship sitting on the rock's centre has no direction, so +X stands in for it.
        Vec2 away = Unit(from - rock.Position, new Vec2(1, 0));
        // Slots alternate left and right of the radial, stepping outward; the turn shifts where the
        // scan starts.
        int stepAngle = FixedAngle.FromDegrees(HoldRadius);
        int awayHeading = FixedAngle.HeadingOf(away.X, away.Y);
        Vec2 wanted = default;
        // There are four passes. Pass 0 checks the leg and the beam, pass 1 the beam only, pass 2
        // the leg only, and pass 3 neither. Bit 0 drops the leg check and bit 1 drops the beam
        // check.
        for (int attempt = 0; attempt < 4; attempt++)
        for (int slot = 0; slot < 12; slot++)
        {
            int slotIdx = turn + slot;
            // Slot indices 0,1,2,3,4… map to offsets 0,-1,+1,-2,+2… steps. With turn 0 the twelve
            // slots at 30° reach from -180° to +150°, covering the full ring.
            int offset = (slotIdx + 1) / 2 * ((slotIdx & 1) == 0 ? 1 : -1) * stepAngle;
            int bearing = FixedAngle.Normalize(awayHeading + offset);
            // This must match the heading convention of HeadingOf, so that offset 0 points along
            // the away radial.
            var toSlot = new Vec2(-FixedAngle.Sin(bearing), FixedAngle.Cos(bearing));
            foreach (var sep in standoffs)
            {
                var p = rock.Position + toSlot * (rock.Radius + sep);
                // This is set on the first slot of pass 0 with the first tier, so it is always
                // assigned before the final fallback.
                if (slot == 0 && sep == standoff) wanted = p; // the radial point, the fallback when no slot is clear
                // Never on top of another rock: each neighbour's footprint plus the ship's hull and a margin.
                if (!Clear(p, hitRadius + Clearance + 10, rocks, rock.Id)) continue;
                // The leg clearance is the hull plus Clearance, 10 less than the station's own
                // margin.
                if ((attempt & 1) == 1 || PathClear(from, p, hitRadius + Clearance, rocks, rock.Id))
                {
                    if (attempt < 2 && !BeamClear(p, rock, rocks)) continue; // a beam that stops on a bystander is no beam

                    // A point found on a pass that skipped the leg check is reported as not
                    // direct. Choose adds its 2000 penalty on that basis.
                    direct = (attempt & 1) == 0; // the straight leg was checked clear
                    return p;
                }
            }
        }
        return wanted;
    }

    /// <summary>Whether the straight line from a standoff point to the rock's own near surface runs
    /// clear of every OTHER rock's footprint — a clear standoff point whose beam passes through a
    /// neighbour is no beam at all.</summary>
    public static bool BeamClear(Vec2 p, Asteroid rock, IReadOnlyList<Asteroid> rocks)
    {
        var d = rock.Position - p;
        double entry = World.SectorWorld.SegmentEntry(p, d, rock.Position, rock.Radius);
        foreach (var y in rocks)
        {
            if (y.Id == rock.Id || y.Depleted) continue;
            double e = World.SectorWorld.SegmentEntry(p, d, y.Position, y.Radius);
            // Positive infinity means the segment misses that rock. A bystander entered at or
            // before the target's own entry point blocks the beam.
            if (!double.IsPositiveInfinity(e) && e <= entry) return false;
        }
        return true;
    }

    /// <summary>Whether the straight leg from <paramref name="a"/> to <paramref name="b"/> keeps
    /// <paramref name="reach"/> clear of every live rock but <paramref name="except"/>.</summary>
    private static bool PathClear(Vec2 a, Vec2 b, double reach, IReadOnlyList<Asteroid> rocks, uint except)
    {
        var leg = b - a;
        double lengthSquared = leg.LengthSquared;
        foreach (var y in rocks)
        {
            if (y.Id == except || y.Depleted) continue;
            var rel = y.Position - a;
            // This projects the rock's centre onto the leg and clamps it to the segment's ends. A
            // zero-length leg reduces to a point test at a.
            double t = lengthSquared > 0 ? Math.Clamp((rel.X * leg.X + rel.Y * leg.Y) / lengthSquared, 0, 1) : 0;
            double limit = y.Radius + reach;
            // Squared distances are compared so no square root is needed.
            if ((a + leg * t - y.Position).LengthSquared < limit * limit) return false;
        }
        return true;
    }

    /// <summary>Whether <paramref name="p"/> keeps <paramref name="reach"/> clear of every live rock but
    /// <paramref name="except"/>.</summary>
    private static bool Clear(Vec2 p, double reach, IReadOnlyList<Asteroid> rocks, uint except)
    {
        foreach (var y in rocks)
        {
            if (y.Id == except || y.Depleted) continue;
            double limit = y.Radius + reach;
            // Points exactly at the limit count as clear.
            if ((y.Position - p).LengthSquared < limit * limit) return false;
        }
        return true;
    }

    /// <summary>Bends a wanted velocity round the rocks near the ship. When that leaves the ship nearly
    /// stalled while still far from its goal, a fan of escape directions is tried and the one that best
    /// keeps speed towards the goal is taken.</summary>
    public static Vec2 Avoid(ShipState s, HullStats hull, double hitRadius, Vec2 wanted, IReadOnlyList<Asteroid> rocks, Vec2 goal)
    {
        double wantedSpeed = wanted.Length;
        var near = Near(s, hitRadius, rocks);
        var result = Caps(Slide(s, hull, hitRadius, wanted, near, goal), s, hull, hitRadius, near);
        var toGoal = goal - s.Position;
        // Escape runs only when the ship wanted real speed, is more than 150 from the goal, and
        // avoidance left it under a quarter of that speed and under Clearance. Example: wanted 100
        // but got 18.
        if (wantedSpeed > 5 && toGoal.Length > 150 && result.Length < wantedSpeed * 0.25 && result.Length < Clearance)
        {
            var dir = Unit(toGoal, new Vec2(1, 0));
            double Score(Vec2 v)
                => v.Length < 1 ? -1 : v.Length * (1.5 + (v.X * dir.X + v.Y * dir.Y) / v.Length);

            double bestScore = Score(result);
            for (int i = 0; i < EscapeDirections; i++)
            {
                double angle = 2 * Math.PI * i / EscapeDirections;
                // Escape candidates are capped at 40 u/s and still pass through the near-rock
                // caps.
                var candidate = Caps(new Vec2(Math.Cos(angle), Math.Sin(angle)) * Math.Min(wantedSpeed, 40), s, hull, hitRadius, near);
                double score = Score(candidate);
                if (score > bestScore)
                {
                    result = candidate;
                    bestScore = score;
                }
            }
        }
        return result;
    }

    private static ReadOnlySpan<Asteroid> Span(IReadOnlyList<Asteroid> rocks)
        => rocks is List<Asteroid> list ? System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list)
            : rocks.ToArray();

    /// <summary>RVD-94 loadBasedSpeed: 0.8 of the speed that still stops within the remaining gap;
    /// negative once the gap is used up.</summary>
    private static double ClosingLimit(HullStats hull, double cargoMass, double gap)
        => gap <= 0 ? -8 : NpcSteering.StoppableSpeed(hull, cargoMass, gap) * 0.8;

    /// <summary>One tick's mining controller toward a station point. Within <see cref="HoldRadius"/> of
    /// the station and below 25 u/s the ship holds: it brakes while still moving, then turns to face the
    /// rock. Otherwise it flies to the station at the capped approach speed, steering round rocks.
    /// Mining is on whenever the laser check says the rock can be mined.
    /// </summary>
    public static ShipInput Control(ShipState s, Fit fit, double hitRadius, Asteroid rock, Vec2 station, IReadOnlyList<Asteroid> rocks)
    {
        var hull = fit.Stats;
        var toStation = station - s.Position;
        double gap = toStation.Length;
        // Mining is decided before steering and applies in both branches, so a ship can mine while
        // still approaching.
        bool mining = fit.MiningLasers.Count > 0 && MiningLaser.Check(s, hull.CargoCapacity, rock, fit) == MiningStatus.Mining;
        ShipInput input;
        // This hold test requires both closeness and low speed. A fast ship inside the radius
        // keeps flying the approach branch instead.
        if (gap <= HoldRadius && s.Speed < 25)
            input = s.Speed > 1.5
                ? new ShipInput(false, 0, true, false, false, false, false, false, false)
                : new ShipInput(false, FlightModel.TurnToward(s, hull, FixedAngle.HeadingOf((rock.Position - s.Position).X, (rock.Position - s.Position).Y),
                    FixedAngle.FromDegrees(3)), false, false, false, false, false, false, false);
        else
        {
            // The approach speed is capped by 70% of the hull's own top speed, so a slow hull plans a
            // slow approach.
            var wanted = NpcSteering.Wanted(s, hull, station, Math.Min(ApproachSpeed, hull.MaxSpeed * 0.7), 0);
            wanted = Avoid(s, hull, hitRadius, wanted, rocks, station);
            input = Guard(NpcSteering.Toward(s, hull, wanted), s, hull, hitRadius, rocks);
        }

        input.Mine = mining;
        return input;
    }

    /// <summary>Turns an auto-mine request into a tick's input. Any manual thrust, turn or brake wins.
    /// Otherwise the ship mines the rock when it can cut it and has cargo room, or brakes to a stop;
    /// Fire and Interact are carried over from the request.</summary>
    public static ShipInput Resolve(ShipInput input, ShipState s, Fit fit, double hitRadius, Asteroid? rock, IReadOnlyList<Asteroid> rocks)
    {
        // Input without AutoMine is passed through untouched.
        if (!input.AutoMine) return input;

        var updated = input with { AutoMine = false };
        // Any manual thrust, turn or brake cancels the automation for this tick, and AutoMine is
        // cleared.
        if (updated.Thrust || updated.Turn != 0 || updated.Brake) return updated;

        ShipInput next;
        // The tiny epsilon treats a hold that is full to rounding error as full, so the ship
        // brakes instead of mining.
        if (rock is { } r && !r.Depleted && CanCut(fit, r.Ore) && fit.Stats.CargoCapacity - s.CargoMass > 1e-6)
            next = Control(s, fit, hitRadius, r, Station(s.Position, r, fit, hitRadius, rocks), rocks);
        else
            next = new ShipInput(false, 0, s.Speed > .5, false, false, false, false, false, false);

        // The controller's input replaces everything except Fire and Interact, which come from the
        // request.
        updated = next with { Fire = updated.Fire, Interact = updated.Interact };
        return updated;
    }
    private static Vec2 Unit(Vec2 v, Vec2 fallback)
        => v.Length < 1e-9 ? fallback : v * (1.0 / v.Length);
    /// <summary>The nearest fragment with ore left within <paramref name="reach"/>; null when none is
    /// close enough. Ties go to the lower id.</summary>
    public static ScrapPiece? NearestChunk(Vec2 from, IReadOnlyList<ScrapPiece> pieces, double reach, Func<ScrapPiece, bool>? mayTake = null)
    {
        ScrapPiece? best = null;
        // Starting at reach squared lets a piece exactly at reach still qualify, while farther
        // pieces are skipped.
        double bestDistance = reach * reach;
        foreach (ScrapPiece p in pieces)
        {
            if (!p.Fragment || p.Tonnes <= 1e-6) continue;
            if (mayTake != null && !mayTake(p)) continue;
            double d = (p.Position - from).LengthSquared;
            // On an equal distance the piece already held is kept if its id is lower.
            if (d > bestDistance || (d == bestDistance && best is { } b && b.Id.CompareTo(p.Id) < 0)) continue;
            bestDistance = d; best = p;
        }
        return best;
    }
}
