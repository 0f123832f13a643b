using System.Linq;

namespace So.Sim.World;

public static partial class PlanSketch
{
    /// <summary>N10: age, metallicity and a late stage per star — derived, not
    /// stored. Ages lean to the zone — nucleus, bar and clusters are old, the
    /// arm and Rookery space young.</summary>
    public readonly record struct Sketch(Age Age, Metal Metallicity, bool LateStage);

    public enum Age : byte { Young, Middle, Old }
    public enum Metal : byte { Poor, Normal, Rich }

    public static Sketch SketchOf(ulong seed, uint id, StarClass star,
        PlanZone zone, PlanTheme theme)
    {
        // One stream per star, keyed by seed and id, so a sketch never depends on generation
        // order. The three draws are taken in a fixed order; reordering them changes every star's
        // sketch.
        var rng = new SplitMix(SplitMix.Mix(seed ^ 0x534b_4554_4348_3031UL, id));
        var au = rng.NextDouble();
        var metalRoll = rng.NextDouble();
        var lateRoll = rng.NextDouble();

        var youngRate = star switch
        {
            StarClass.O or StarClass.B => 0.95,
            StarClass.A => 0.40,
            StarClass.BrownDwarf or StarClass.WhiteDwarf or StarClass.NeutronStar or StarClass.Giant => 0.02,
            _ => 0.18,
        };
        var oldRate = star switch
        {
            StarClass.O or StarClass.B => 0.0,
            StarClass.A => 0.1,
            StarClass.WhiteDwarf or StarClass.NeutronStar or StarClass.Giant => 0.8,
            _ => 0.35,
        };
        // Old zones lift the old band and cut the young one. For O/B this gives young 0.95 × 0.2 =
        // 0.19 and old 0.4.
        if (zone is PlanZone.Nucleus or PlanZone.Bar or PlanZone.Cluster)
        {
            oldRate = System.Math.Min(0.95, oldRate + 0.4);
            youngRate *= 0.2;
        }
        // The Arm reuses the Strange Rim multiplier. For an A star, 0.40 becomes 0.60. In Rookery
        // space that is then multiplied by 2.5 and capped at 0.98.
        if (zone == PlanZone.Arm)
            youngRate = System.Math.Min(0.98, youngRate * StrangeRimMul);
        if (theme == PlanTheme.Rookery) youngRate = System.Math.Min(0.98, youngRate * 2.5);

        // Young takes the first slice of the roll, Old the next, Middle the rest. When youngRate +
        // oldRate passes 1, Middle vanishes and Old is cut short.
        var age = au < youngRate ? Age.Young
            : au < youngRate + oldRate ? Age.Old
            : Age.Middle;

        // Poor then Rich slices, Normal the remainder. The largest sum is 0.55 + 0.08 or 0.12 +
        // 0.35, so Normal always keeps a share.
        var metalPoor = zone is PlanZone.Fringe or PlanZone.Cluster ? 0.55
            : zone == PlanZone.Hollow ? 0.30 : 0.12;
        var metalRich = zone is PlanZone.Nucleus or PlanZone.Bar ? 0.35
            : zone == PlanZone.Arm ? 0.20 : 0.08;
        var metallicity = metalRoll < metalPoor ? Metal.Poor
            : metalRoll < metalPoor + metalRich ? Metal.Rich
            : Metal.Normal;

        // Only young O and B stars can be late-stage.
        var lateStage = star is StarClass.O or StarClass.B
            && age == Age.Young
            && lateRoll < (star == StarClass.O ? 0.80 : 0.34);

        return new Sketch(age, metallicity, lateStage);
    }

    /// <summary>Rare sites scale with the requested catalogue: the count keeps
    /// the same per-100k density and a one-site floor.</summary>
    public static int Scaled(int per100k, int systems) =>
        System.Math.Max(1, (int)System.Math.Round(per100k * (systems / 100_000.0),
            System.MidpointRounding.AwayFromZero));

    /// <summary>Derive the remnants for one survey: neutron stars from band 10
    /// outward, weighted by theme (or a binary tag), spaced RemnantSpacingLy
    /// apart, one flavour each, microquasars first.</summary>
    public static void AssignRemnants(ulong seed, FrontierNode[] nodes,
        System.Func<uint, PlanTheme> themeOf, int systems)
    {
        // Id is the array index, used for writing back. Node.Id feeds theme lookup and keys.
        var candidates = nodes.Select((n, i) => (Node: n, Id: i))
            .Where(x => x.Node.Star == StarClass.NeutronStar && x.Node.Band >= 10).ToList();
        // Shared across kinds, so each node gets at most one flavour. Microquasars run first and
        // get first pick.
        var taken = new System.Collections.Generic.HashSet<int>();
        foreach (var (kind, total) in new[]
        {
            ("microquasar", Scaled(MicroquasarsPer100k, systems)),
            ("magnetar", Scaled(MagnetarsPer100k, systems)),
            ("pulsar", Scaled(PulsarsPer100k, systems)),
        })
        {
            var ordered = candidates
                .Where(x => !taken.Contains(x.Id))
                .Select(x =>
                {
                    var weight = kind switch {
                        "pulsar" when themeOf(x.Node.Id) == PlanTheme.LanternCountry => 4.0,
                        "magnetar" when themeOf(x.Node.Id) == PlanTheme.Furnace => 3.0,
                        "microquasar" when x.Node.Tags.Contains("binary") => 50.0,
                        _ => 1.0 };
                    // Top 53 bits scaled by 2^-53 give a uniform [0, 1) draw. Salting with
                    // kind.Length (6, 8, 11) gives each kind its own order.
                    var keyRng = (SplitMix.Mix(seed ^ 0x5245_4d42_5544_4745UL,
                        (ulong)kind.Length, x.Node.Id) >> 11) * 1.1102230246251565e-16;
                    // Weighted sampling: u^(1/w) pushes heavier nodes toward 1. A 50x binary tag
                    // almost always ranks first. The 1e-12 floor keeps a zero draw off the pow.
                    return (x.Node, x.Id, Weighted: System.Math.Pow(System.Math.Max(keyRng, 1e-12), 1.0 / weight));
                })
                .OrderByDescending(x => x.Weighted).ThenBy(x => x.Node.Id);
            // Reset per kind, so spacing holds only within one kind. Remnants of different kinds
            // may sit close.
            var chosen = new System.Collections.Generic.List<Vec2>();
            foreach (var (n, i, _) in ordered)
            {
                // With too few spaced candidates, fewer than total are assigned and nothing fails.
                if (chosen.Count >= total) break;
                if (chosen.Any(c => (c - n.MapPosition).Length < RemnantSpacingLy)) continue;
                chosen.Add(n.MapPosition);
                taken.Add(i);
                nodes[i] = n with { Remnant = kind };
            }
        }
    }

    /// <summary>Theme lean for later phenomena: Graveyard space favours black
    /// widows and recurrent novae, Furnace and Rookery the Herbig spears, the
    /// Weave shifting gates and tears, the Dusty Reaches sentient nebulae.</summary>
    public static double LaterThemeMul(string phenomenon, PlanTheme theme) => theme switch
    {
        PlanTheme.Graveyard when phenomenon is "black_widow" or "recurrent_nova" => 2.5,
        PlanTheme.Furnace when phenomenon == "herbig_spears" => 2.0,
        PlanTheme.Rookery when phenomenon == "herbig_spears" => 4.0,
        PlanTheme.Weave when phenomenon is "shifting_gate" or "dimensional_tear" => 4.0,
        PlanTheme.DustyReaches when phenomenon == "sentient_nebula" => 2.0,
        _ => 1.0,
    };

    /// <summary>Theme lean for strange sites: Tidewater 2.5x its water sites,
    /// Crowd 3x its crowd sites, Cinderfield and Furnace 2x their burn sites,
    /// Graveyard and Quiet 2.5x their derelict and dark sites.</summary>
    public static double StrangeMul(string theme, StrangeKind kind) => theme switch
    {
        "tidewater" when kind is StrangeKind.OceanPlanet or StrangeKind.WaterWorlds
            or StrangeKind.WaterfallPlanet or StrangeKind.CoastalIsland or StrangeKind.FrozenOcean => 2.5,
        "crowd" when kind is StrangeKind.PeopleSystem or StrangeKind.RefugeeConvoy
            or StrangeKind.GlobularCluster => 3.0,
        "cinderfield" when kind is StrangeKind.ImpactCrater or StrangeKind.LavaFountain
            or StrangeKind.CidStar => 2.0,
        "furnace" when kind is StrangeKind.FacFinger or StrangeKind.FlareStar
            or StrangeKind.Cinder => 2.0,
        "graveyard" when kind is StrangeKind.DerelictCluster or StrangeKind.ShipGraveyard
            or StrangeKind.GraveyardDrift => 2.5,
        "quiet" when kind is StrangeKind.BlackShore or StrangeKind.Boneyard
            or StrangeKind.DarkDrift => 2.5,
        _ => 1.0,
    };

    /// <summary>Shroud lean by theme: the dusty reaches and the Rookery favour
    /// it, the Veilfall triples it, the Weave takes the Strange Rim multiplier,
    /// and Quiet space mostly lacks it.</summary>
    public static double ShroudMul(string theme) => theme switch
    {
        "dusty" => 2.5,
        "rookery" => 4.0,
        "veilfall" => 3.0,
        "weave" => StrangeRimMul,
        "quiet" => 0.3,
        _ => 1.0,
    };
}
