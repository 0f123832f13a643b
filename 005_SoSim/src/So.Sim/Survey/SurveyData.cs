using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>The survey specializations' server-side answers (SPEC §14.15): the neutral,
/// fog-obeying readings a surveyor's scan carries. One reading each, every surveyor sees
/// the same number — a skilled read is never a richer one.</summary>
public static class SurveyData
{
    /// <summary>
    /// Skill ids that SurveyRanks.From reads live ranks for.
    /// </summary>
    public const string AtmosphereId = "survey.atmosphere_survey";
    public const string IsotopeId = "survey.isotope_survey";
    public const string CometId = "survey.comet_tracking";
    public const string ExoticId = "survey.exotic_deposit_survey";

    /// <summary>The arrival read's horizon, in jumps (SPEC §14.15): no arrival is named at
    /// a system further away than this.</summary>
    public const int ArrivalJumps = 5;

    /// <summary>The arrival read's look-ahead, in ticks.</summary>
    public static readonly long ArrivalAheadTicks = 2592000L;

    /// <summary>Whether a pool is the isotope survey's: a radiation belt or a glowing
    /// nebula.</summary>
    public static bool IsIsotopePool(PoolSite p) => p.Material.Phenomenon is "radiation_belt" or "glowing_nebula";

    /// <summary>Whether a pool is the comet tracking survey's: a comet tail.</summary>
    public static bool IsCometPool(PoolSite p) => p.Material.Phenomenon == "comet_tail";

    /// <summary>A body is a skimming substrate (SPEC §14.6) only if it is a gas or ice giant
    /// planet — never a ring, a station, or a belt boulder.</summary>
    public static bool IsGiant(SystemBody b) =>
        b.Kind == BodyKind.Planet && (Skimming.IsGasGiant(b.Class) || Skimming.IsIceGiant(b.Class));

    /// <summary>The survey's reading for a giant's skim band (SPEC §14.6): the altitude band
    /// from the surface up to 0.6 of the body's radius, and the scoop rate the surveyor's
    /// own fit would get there — zero without a fit. Null for anything that is not a
    /// giant.</summary>
    public static GiantBandReading? Band(SystemBody b, Fit? fit, SkillSet skills)
    {
        if (!IsGiant(b)) return null;
        // The band tops out at 0.6 radii. The scoop is whatever fuel rate this fit and these
        // skills give for a band over this giant's own source type, or 0 with no fit.
        double altitude = b.Radius * 0.6000000000000001, scoop = fit is null ? 0 : Skimming.FuelRate(fit, skills, new SkimBand(Skimming.IsGasGiant(b.Class) ? SkimSource.GasGiant : SkimSource.IceGiant, 1, b.Id, SudarskyClass.None));
        return new GiantBandReading(0, altitude, scoop);
    }

    /// <summary>The storm forecast's projection horizon, in ticks.</summary>
    public static readonly long StormAheadTicks = 216000L;

    /// <summary>The storm projection's step, in ticks.</summary>
    public static readonly long StormStepTicks = 900L;

    /// <summary>One giant's storm crossing, projected (SPEC §14.6): stepping the giant's
    /// orbit by <see cref="StormStepTicks"/> out to <see cref="StormAheadTicks"/>, the ticks
    /// until the giant or a probe 1.6 radii off it meets an ion storm, and how long that
    /// crossing lasts. Null when there is no storm, the body is no giant, or no crossing
    /// falls inside the horizon.</summary>
    public static StormCrossing? StormForecast(StarSystem s, SystemBody giant, long tick, long orbitOffset)
    {
        // Only ion storm fields are tested; other field kinds never produce a crossing.
        var rings = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(s.Fields, f => f.Kind == FieldKind.IonStorm));
        if (rings.Length == 0 || !IsGiant(giant)) return null;
        int gi = -1;
        // The body's index in s.Bodies is also used to pick its entry from PositionsAt. A giant
        // not found in this system gives null.
        for (int i = 0; i < s.Bodies.Count; i++) if (s.Bodies[i].Id == giant.Id) { gi = i; break; }
        if (gi < 0) return null;
        var orbits = Orbits.For(s);
        // Example: a giant of radius 70 000 is also probed 112 000 out along each axis.
        double reach = giant.Radius * 1.6;
        long? start = null;
        // 216 000 / 900 gives 240 steps, so 241 samples including now. Start and length are only
        // as fine as one 900-tick step.
        for (long dt = 0; dt <= StormAheadTicks; dt += StormStepTicks)
        {
            var at = tick + dt;
            // The orbit clock is shifted by orbitOffset, while the storm's depth is read at the
            // unshifted tick.
            var probe = orbits.PositionsAt(at + orbitOffset)[gi];
            bool inStorm = false;
            foreach (var r in rings)
            {
                var samples = new[] { probe, probe + new Vec2(reach, 0), probe - new Vec2(reach, 0), probe + new Vec2(0, reach), probe - new Vec2(0, reach) };
                foreach (var sample in samples)
                {
                    // A sample counts once its zone is Inside or deeper; shallower zones do not.
                    if (r.DepthAt(sample, at, out _) is { Zone: >= FieldZone.Inside })
                    {
                        inStorm = true; break;
                    }
                }
                if (inStorm) break;
            }
            // The first stormy step fixes the start, and the first clear step after it closes the
            // crossing. A giant already in a storm reads 0 ticks.
            if (inStorm) start ??= dt;
            else if (start is long s0) return new StormCrossing(s0, dt - s0);
        }
        // A crossing still under way at the horizon is cut off there. Example: a start at 210 000
        // gives 6000 ticks.
        return start is long s1 ? new StormCrossing(s1, StormAheadTicks - s1) : null;
    }

    /// <summary>The isotope survey's richest band: a radiation belt's own radius and damage,
    /// or for a glowing nebula a centre of 0 at the fixed 2.5. Null for anything that is
    /// not an isotope pool with a field.</summary>
    public static (double Center, double Thickness)? RichestBand(StarSystem s, PoolSite p)
    {
        // A negative or out-of-range field index means no field, so null.
        if (!IsIsotopePool(p) || p.Field < 0 || p.Field >= s.Fields.Count) return null;
        var field = s.Fields[p.Field];
        // Any isotope pool whose field is not a radiation belt reads the fixed (0, 2.5); a belt
        // reports its damage as the thickness.
        return field.Kind == FieldKind.RadiationBelt
            ? (field.Radius, field.Dps)
            : (0, 2.5);
    }

    /// <summary>A pool's regrow clock (SPEC §14.15): days to topping off from
    /// <paramref name="stock"/> at its own rate and cap, 0 at or past the cap — null for a
    /// glitch field or a pool with no rate at all.</summary>
    public static double? FullInDays(PoolSite p, double stock) => p.Material.Glitches || p.RegrowPerDay <= 0
        ? null
        : Math.Max(0, p.Cap - stock) / p.RegrowPerDay;

    /// <summary>A stranger line's crossing as a two-way path (SPEC §14.15): where it enters,
    /// where it leaves, its speed, and the ticks until it leaves.</summary>
    public static (Vec2 From, Vec2 To, double Speed, long InTicks) Path(Stranger v, long orbitTick)
        => (v.Entry, v.Exit, v.Speed, Math.Max(0, v.Leaves - orbitTick));

    /// <summary>Arrivals near a system (SPEC §14.15): every stranger line's arrival within
    /// <see cref="ArrivalAheadTicks"/> at a system at most <see cref="ArrivalJumps"/> jumps
    /// away, ordered by arrival time then system.</summary>
    public static System.Collections.Generic.IReadOnlyList<(uint From, int Jumps, long InTicks)> ArrivalsNear(Galaxy g, uint from, long orbitTick)
    {
        var hops = g.JumpHops(from);
        var found = new System.Collections.Generic.List<(uint, int, long)>();
        // Both the current cycle and the next one: a line's stored crossing is the first
        // at or after its cycle start, so the next in-window arrival may sit in either.
        long first = Math.Max(0, orbitTick / global::So.Sim.World.Strangers.CycleTicks);
        for (var i = 0; i < global::So.Sim.World.Strangers.LineCount(g); i++)
            for (long c = first; c <= first + 1; c++)
            {
                var s = global::So.Sim.World.Strangers.Of(g, i, c);
                if (s is null) continue;
                // A system past the hop table reads as unreachable (−1) and is dropped.
                int j = s.System >= hops.Length ? -1 : hops[(int)s.System];
                // Strictly after now and up to the horizon inclusive, so an arrival exactly at
                // orbitTick is left out.
                if (s.Arrives > orbitTick && s.Arrives <= orbitTick + ArrivalAheadTicks && j is >= 0 and <= ArrivalJumps)
                    found.Add((s.System, j, s.Arrives - orbitTick));
            }
        // Ties on arrival time are broken by system id, so the order is stable between calls.
        return found.OrderBy(x => x.Item3).ThenBy(x => x.Item1).ToList();
    }

    /// <summary>The slack, both ways, around a glitch pool's next event in
    /// <see cref="GlitchWindow"/>.</summary>
    public static readonly long GlitchSlackTicks = 2592000L;

    /// <summary>The glitch note's window (SPEC §14.15): <see cref="GlitchSlackTicks"/> both
    /// ways around a glitch pool's next event, plus the regrow range it can open at. Null
    /// for anything glitch-free.</summary>
    public static (long From, long Through, double RegrowMin, double RegrowMax)? GlitchWindow(PoolSite p, long orbitTick)
    {
        // long.MaxValue doubles as "no event", both for glitch-free pools and when NextGlitch
        // finds none.
        var next = p.Material.Glitches ? p.NextGlitch(orbitTick) : long.MaxValue;
        if (next == long.MaxValue) return null;
        long soon = next - orbitTick;
        // Relative to now, with From floored at 0. Example: an event 1 000 000 ticks away gives
        // From 0, Through 3 592 000.
        return (Math.Max(0, soon - GlitchSlackTicks), soon + GlitchSlackTicks, p.Material.RegrowMin, p.Material.RegrowMax);
    }

    /// <summary>The supermassive note's disk lane (SPEC §14.15): the disk's midpoint and an
    /// inner/outer pair inset from its edges; null when nothing accretes.</summary>
    public static (double Mid, double Inner, double Outer)? DiskLane(GravityWell w)
    {
        // No pull or an empty or inverted disk has no lane.
        if (w.CurrentAccel <= 0 || w.DiskOuter <= w.DiskInner) return null;
        // Each edge is inset by (1 − √0.95) / 2 ≈ 1.27% of the span. Example: a disk from 100 to
        // 1100 gives mid 600, inner ≈112.7, outer ≈1087.3.
        double span = w.DiskOuter - w.DiskInner, d = (1 - Math.Sqrt(.95)) / 2;
        return (w.DiskInner + span / 2, w.DiskInner + span * d, w.DiskOuter - span * d);
    }

    /// <summary>The microquasar note's ash band (SPEC §14.15): the ring's own inner and outer
    /// edges. Null for any pool that does not read as one.</summary>
    public static (double Inner, double Outer)? AshBand(PoolSite p) => p.Material.Phenomenon == "microquasar" && p.Shape == PoolShape.Ring
        ? (p.Inner, p.Outer) : null;
}

/// <summary>
/// The skim band's altitude range above the surface, and the scoop rate for the surveyor's fit
/// there.
/// </summary>
public readonly record struct GiantBandReading(double FromAltitude, double ToAltitude, double ScoopRate);

/// <summary>One giant's projected storm crossing: the ticks until it starts, and how long it
/// lasts.</summary>
public readonly record struct StormCrossing(long InTicks, long ForTicks);
