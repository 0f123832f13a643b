using So.Sim;

namespace So.Sim.World;

/// <summary>
/// Galaxy v2 prototype, hard-SF flavor: the seeable polish that sits
/// on the v1 generator without disturbing its determinism.
/// N7: double what each biome is *known* for (Rookery x2 O/B/A, Furnace x4
/// O/B, Graveyard x2.5 white dwarfs and neutron stars, Lantern Country x4
/// neutron stars). Everything here is derived from the seed.
/// </summary>
public static partial class PlanSketch
{
    /// <summary>Pulsars / magnetars / microquasars per hundred thousand
    /// systems, plotted as remnants kept at least RemnantSpacingLy apart.</summary>
    public const int PulsarsPer100k = 600;
    public const int MagnetarsPer100k = 40;
    public const int MicroquasarsPer100k = 30;
    public const double RemnantSpacingLy = 15.0;
    /// <summary>Where the Strange Rim starts, and the multiplier it applies.</summary>
    public const int StrangeRimFrom = 800;
    public const double StrangeRimMul = 1.5;

    /// <summary>Science Worlds per hundred thousand systems.</summary>
    public const int ScienceWorldsPer100k = 800;

    /// <summary>Band range of the native sinkholes.</summary>
    public const int SinkholeMinBand = 20;
    public const int SinkholeMaxBand = 40;
    /// <summary>Band range of the wild sinkholes at 100k systems.</summary>
    public const int SecondSinkholeMinBand = 61;
    public const int SecondSinkholeMaxBand = 190;

    /// <summary>Sinkhole anchors: per origin, the ring-0, unpinned system in
    /// bands 20-40 with the lowest mixed key.</summary>
    public static System.Collections.Generic.IReadOnlyList<uint> SinkholeSystems(
        ulong seed, GalaxyPlan plan)
    {
        // Pinned systems are never anchors. The cast to int matches the id loop.
        var anchors = System.Linq.Enumerable.ToHashSet(
            System.Linq.Enumerable.Select(plan.Pins, p => (int)p.System));
        var output = new System.Collections.Generic.List<uint>();
        for (var origin = 0; origin < plan.Origins.Length; ++origin)
        {
            var o = plan.Origins[origin];
            var first = (int)o.FirstId;
            // Each origin owns the contiguous ids [FirstId, FirstId + Systems).
            var end = first + o.Systems;
            var best = uint.MaxValue;
            // Lowest key wins, whatever the scan order. With strict <, an exact tie keeps the
            // lower id. An origin with no eligible system adds nothing, so the output can be
            // shorter than Origins.
            var bestKey = ulong.MaxValue;
            for (var id = first; id < end; ++id)
            {
                if (plan.Band[id] < SinkholeMinBand || plan.Band[id] > SinkholeMaxBand)
                    continue;
                if (plan.Ring[id] != PlanRing.Open) continue;
                if (anchors.Contains(id)) continue;
                var key = SplitMix.Mix(seed ^ 0x5349_4e4b_484f_4c45UL,
                    (ulong)origin, (ulong)id);
                if (key < bestKey) { bestKey = key; best = (uint)id; }
            }
            if (best != uint.MaxValue) output.Add(best);
        }
        return output;
    }

    /// <summary>Wild sinkholes, one per origin, outside any anchor and outside
    /// the native sinkholes: bands 61-190 at 100k systems, scaled by
    /// sqrt(N/100k) and always beyond band 40. Lowest mixed key wins.</summary>
    public static System.Collections.Generic.IReadOnlyList<uint> WildSinkholeSystems(
        ulong seed, GalaxyPlan plan)
    {
        var anchors = System.Linq.Enumerable.ToHashSet(
            System.Linq.Enumerable.Select(plan.Pins, p => (int)p.System));
        var output = new System.Collections.Generic.List<uint>();
        // Band limits scale with sqrt(N/100k). At 400k systems the range is 122 to 380. At 25k, lo
        // is floored to 41 and hi is 95.
        var scale = System.Math.Sqrt(plan.AskedSystems / 100_000.0);
        var lo = System.Math.Max(SinkholeMaxBand + 1, (int)System.Math.Round(SecondSinkholeMinBand * scale));
        // Keeps hi >= lo so the range is never empty by inversion.
        var hi = System.Math.Max(lo, (int)System.Math.Round(SecondSinkholeMaxBand * scale));
        // A different salt from the native pick, and native picks are excluded, so the two lists
        // never share a system.
        var native = System.Linq.Enumerable.ToHashSet(SinkholeSystems(seed, plan));
        for (var origin = 0; origin < plan.Origins.Length; ++origin)
        {
            var o = plan.Origins[origin];
            var best = uint.MaxValue;
            var bestKey = ulong.MaxValue;
            for (var id = (int)o.FirstId; id < (int)o.FirstId + o.Systems; ++id)
            {
                if (plan.Band[id] < lo || plan.Band[id] > hi) continue;
                if (plan.Ring[id] != PlanRing.Open) continue;
                if (anchors.Contains(id)) continue;
                if (native.Contains((uint)id)) continue;
                var key = SplitMix.Mix(seed ^ 0x5349_4e4b_3248_4f4cUL,
                    (ulong)origin, (ulong)id);
                if (key < bestKey) { bestKey = key; best = (uint)id; }
            }
            if (best != uint.MaxValue) output.Add(best);
        }
        return output;
    }

    /// <summary>Base star-class weights; zone and theme multiply them.</summary>
    static readonly (StarClass, double)[] BaseMix =
    {
        (StarClass.M, 58), (StarClass.K, 14), (StarClass.G, 8), (StarClass.F, 4),
        (StarClass.A, 2), (StarClass.B, 0.4), (StarClass.O, 0.1),
        (StarClass.WhiteDwarf, 6), (StarClass.BrownDwarf, 5),
        (StarClass.Giant, 1.5), (StarClass.NeutronStar, 1.5),
    };

    /// <summary>
    /// Zone then theme multiply together. A Furnace Arm O star gets 1.5 × 4 = 6.
    /// </summary>
    public static double StarMul(StarClass c, PlanZone zone, PlanTheme theme)
    {
        double mul = 1.0;
        switch (zone)
        {
        case PlanZone.Arm:
            if (c is StarClass.O or StarClass.B) mul *= StrangeRimMul;
            break;
        case PlanZone.Nucleus or PlanZone.Bar:
            if (c == StarClass.WhiteDwarf) mul *= 1.8;
            break;
        case PlanZone.Hollow or PlanZone.Fringe:
            if (c == StarClass.BrownDwarf) mul *= 1.8;
            break;
        case PlanZone.Cluster:
            if (c == StarClass.NeutronStar) mul *= 3.0;
            else if (c == StarClass.Giant) mul *= 1.8;
            else if (c == StarClass.O) mul = 0.0;
            break;
        }
        switch (theme)
        {
        case PlanTheme.Rookery:
            if (c is StarClass.O or StarClass.B or StarClass.A) mul *= 2.0;
            break;
        case PlanTheme.Furnace:
            if (c is StarClass.O or StarClass.B) mul *= 4.0;
            break;
        case PlanTheme.Graveyard:
            if (c is StarClass.WhiteDwarf or StarClass.NeutronStar) mul *= 2.5;
            break;
        case PlanTheme.LanternCountry:
            if (c == StarClass.NeutronStar) mul *= 4.0;
            break;
        case PlanTheme.Quiet:
            if (c == StarClass.BrownDwarf) mul *= 2.0;
            break;
        }
        return mul;
    }

    /// <summary>
    /// Consumes one draw from the caller's stream. The cumulative walk follows BaseMix order, so
    /// reordering BaseMix remaps every draw. The weights sum to 100.5 and need no normalising.
    /// </summary>
    public static StarClass PickStar(ref SplitMix rng, PlanZone zone, PlanTheme theme)
    {
        double total = 0;
        foreach (var (c, weight) in BaseMix)
            total += weight * StarMul(c, zone, theme);
        var pick = rng.NextDouble() * total;
        foreach (var (c, weight) in BaseMix)
        {
            var w = weight * StarMul(c, zone, theme);
            if (pick < w) return c;
            pick -= w;
        }
        // Reached only if floating-point residue leaves pick at or above the summed weights.
        return StarClass.M;
    }

    /// <summary>Starless systems skew to the edges and Quiet space.</summary>
    public static double StarlessMul(PlanZone zone, PlanTheme theme)
    {
        // Edge zones and Quiet stack: a Quiet Fringe system gets 16x.
        double mul = zone is PlanZone.Fringe or PlanZone.Hollow ? 4.0 : 1.0;
        if (theme == PlanTheme.Quiet) mul *= 4.0;
        return mul;
    }
}
