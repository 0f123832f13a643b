/*
 * Builds the asteroid fields a star system renders by blending metal ores into its authored belts,
 * then adding seeded rich lodes and trojan swarms. Fields picks an OreRow from the system's region
 * placement (band, danger, rim depth), or falls back to a frontier-band M1 share when the system
 * has no placement. It enriches each belt, derives lodes from the enriched belts, then enriches
 * the trojans. Every random draw comes from SplitMix seeded by a system or field seed mixed with a
 * salt, so repeated calls for one system give the same fields.
 */
using System.Runtime.CompilerServices;
using So.Sim;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Mining;

/// Per-stratum belt ore, rich lodes, and trojan swarms.
public static class BeltOres
{
    /// <summary>
    /// One outcome row: the M1 and stray M2 shares blended into belts, the base lode chance, and
    /// the belt respawn time. For row 4, M0 = 1 - 0.55 - 0.002 = 0.448.
    /// </summary>
    public readonly record struct OreRow(int Row, double M1, double StrayM2, double LodeChance, int RespawnSeconds)
    {
        /// The remainder after both columns.
        public double M0 => 1.0 - M1 - StrayM2;
    }

    /// <summary>
    /// Equals row 0's M1, so the band-0 fallback and row 0 blend the same share.
    /// </summary>
    public const double CoreM1Share = 0.03;

    /// The shared worked-out allowance: 40/31.
    public const double WorkedOutAllowance = 40.0 / 31.0;

    /// Asteroid count at and above which a field counts as dense.
    public const int DenseCount = 300;

    /// Domain separator for the mix-driven landmarks below.
    const ulong LodeSalt = 0x4C_4F_44_45_53_21UL;

    /// <summary>
    /// Mixed with the system id so trojan seeds differ from lode seeds for the same system.
    /// </summary>
    const ulong TrojanSalt = 0x54_52_4F_4A_41_4E_53_21UL;

    /// <summary>
    /// Indexed directly by RowOf, so entry i must have Row i; RowOf yields 0 to 6, matching the
    /// seven entries.
    /// </summary>
    public static readonly OreRow[] Rows =
    {
        new(0, 0.03, 0, 0, 300),
        new(1, 0.20, 0, 0.0125, 300),
        new(2, 0.30, 0.0002, 0.025, 300),
        new(3, 0.40, 0.0005, 1.0 / 27.0, 300),
        new(4, 0.55, 0.0020, 0.0485, 255),
        new(5, 0.60, 0.0040, 0.05388888888888889, 210),
        new(6, 0.65, 0.0080, 0.05388888888888889, 180),
    };

    /// <summary>
    /// Holds one array of per-band-group means for each plan, filled on first use by LodeLean; the
    /// cache does not keep a plan alive.
    /// </summary>
    static readonly ConditionalWeakTable<GalaxyPlan, double[]> BandMeans = new();

    /// Every field `system` renders: the core system keeps its own belts;
    /// all others are enriched, then joined by lodes and trojan swarms.
    public static IReadOnlyList<AsteroidFieldSpec> Fields(StarSystem system)
    {
        if (system.Id == 0) return system.Belts;
        var trojans = Trojans(system);
        // A system with neither belts nor trojans has nothing to enrich and never gains lodes,
        // because lodes need a host belt.
        if (system.Belts.Count == 0 && trojans.Count == 0) return system.Belts;
        var row = RowFor(system);
        // The share is used only when the system has no row.
        double share = row?.M1 ?? M1Share(system);
        var fields = new List<AsteroidFieldSpec>(system.Belts.Count + 4);
        foreach (var belt in system.Belts)
            fields.Add(row is { } r ? EnrichRow(belt, r) : Enrich(belt, share));
        // Lodes draw from the enriched belts before the trojans are added, so trojans never host a
        // lode and a lode's Hot flag follows its enriched host.
        fields.AddRange(Lodes(system, fields));
        foreach (var trojan in trojans)
            fields.Add(row is { } r ? EnrichRow(trojan, r) : Enrich(trojan, share));
        return fields;
    }

    /// The system's hinterland band: 0 for Sol and for held systems of
    /// high security, the frontier node's own band where one matches, and
    /// otherwise a band derived from security and the holder's bonus.
    public static int FrontierBand(StarSystem system)
    {
        // Sol is checked first and is band 0 whatever its security.
        if (system.Faction == "Sol") return 0;
        if (Origins.Holding(system) is not null && system.Security >= 0.7) return 0;
        var galaxy = Galaxy.LaunchIfBuilt;
        if (galaxy is not null && galaxy.Frontier.Node(system.Id) is { } node && node.Name == system.Name)
            return node.Band;
        double holderBonus = Holders.FrontierBonus(system.Faction);
        // Security at or below zero goes straight to band 15, the first band past 14.
        if (system.Security <= 0) return 15;
        // Each 0.04 of security below 0.65 plus the holder's bonus adds one band, with a floor of
        // 1. Security 0.45 with no bonus: (0.65 - 0.45) / 0.04 = 5, plus 1 gives band 6; security
        // 0.7 rounds to 0 and is lifted to 1.
        return Math.Max(1, (int)Math.Round(1 + (0.65 + holderBonus - system.Security) / 0.04));
    }

    /// M₁ share by frontier band, for systems without an outcome row.
    public static double M1Share(StarSystem system)
    {
        if (system.Id == 0) return 0;
        int band = FrontierBand(system);
        // Bands 1 to 6 give 0.20, 7 to 14 give 0.30, and 15 up give 0.40, matching M1 in rows 1 to
        // 3.
        return band switch
        {
            0 => CoreM1Share,
            <= 6 => 0.20,
            <= 14 => 0.30,
            _ => 0.40,
        };
    }

    /// The outcome row for a band, danger and rim depth.
    public static int RowOf(int band, int danger, int rimDepth)
    {
        var row = band switch
        {
            <= 0 => 0,
            <= 6 => 1,
            <= 14 => 2,
            <= 60 => 3,
            <= 250 => 4,
            _ => 5,
        };
        // Rows 0 to 2 ignore danger and rim depth. From row 3 up, danger of 400 or more and rim
        // depth of 350 or less each add one, capped at 6: band 100, danger 500, rim depth 200
        // gives 4 + 1 + 1 = 6.
        return row <= 2 ? row : Math.Min(6, row + (danger >= 400 ? 1 : 0) + (rimDepth <= 350 ? 1 : 0));
    }

    public static OreRow? RowFor(StarSystem system)
    {
        // Returns null for the core system and for systems with no region placement, which sends
        // Fields to the band-share fallback.
        if (system.Id is 0 || RegionTag.PlaceOf(system) is not (var band, var danger, var rimDepth))
            return null;
        return Rows[RowOf(band, danger, rimDepth)];
    }

    public static OreRow? RowOf(uint systemId)
    {
        var plan = RegionTag.Plan;
        // Null when there is no plan, the id is past the plan's arrays, or it is the core system.
        if (plan is null || systemId >= plan.Count || systemId == 0) return null;
        return Rows[RowOf((int)plan.Band[(int)systemId], (int)plan.Danger[(int)systemId], plan.RimDepth((int)systemId))];
    }

    /// <summary>
    /// Row 4 reads "M0 44.8%, M1 55%, M2 0.2%".
    /// </summary>
    public static string OddsText(OreRow row) => $"M0 {row.M0 * 100.0:0.##}%, M1 {row.M1 * 100.0:0.##}%, M2 {row.StrayM2 * 100.0:0.##}%";

    /// Enriches a belt with its row's M1 share, respawn time and stray M2 ore.
    public static AsteroidFieldSpec EnrichRow(AsteroidFieldSpec belt, OreRow row)
    {
        var enriched = Enrich(belt, row.M1);
        // Tailings and lodes keep the plain enrichment, which leaves their mix unchanged.
        if (belt.Tailings || belt.Lode) return enriched;
        enriched = enriched with { RespawnSeconds = row.RespawnSeconds };
        if (row.StrayM2 <= 0) return enriched;
        // Seeded from the belt's own seed, so each belt always picks the same stray ore.
        var rng = new SplitMix(SplitMix.Mix(belt.Seed, LodeSalt, 0x53_54_52_41_59UL));
        var ore = PickOre(belt, ref rng);
        // Scaling every entry by (1 - StrayM2) and adding StrayM2 to one ore keeps the total
        // unchanged.
        var mix = enriched.Mix.Select(v => v * (1 - row.StrayM2)).ToArray();
        mix[(int)ore] += row.StrayM2;
        return enriched with { Mix = mix };
    }

    /// Blends `share` of metal ores into the belt's host mix; Sulphur marks it hot.
    public static AsteroidFieldSpec Enrich(AsteroidFieldSpec belt, double share)
    {
        bool hasSulphur = At(belt.Mix, OreType.Sulphur) > 0;
        if (belt.Tailings || belt.Lode || share <= 0)
            return hasSulphur && !belt.Hot ? belt with { Hot = true } : belt;
        bool hostOxygen = At(belt.Mix, OreType.Bauxite) > 0;
        bool dense = belt.Count >= DenseCount;
        // Copper favours sulphur hosts, then dense fields; Platinum appears only with Bauxite in
        // the host. With share 0.2, no Sulphur, not dense and no Bauxite, the weights total 8.5
        // and Iron gains 0.2 * 4 / 8.5 ≈ 0.094.
        var weights = new (OreType Ore, double Weight)[]
        {
            (OreType.Iron, 4),
            (OreType.Titanium, 3),
            (OreType.Copper, hasSulphur ? 3 : dense ? 2 : 0.5),
            (OreType.RareEarth, dense ? 2 : 1),
            (OreType.Platinum, hostOxygen ? 3 : 0),
        };
        var mix = new double[22];
        double hostTotal = belt.Mix.Sum();
        // Normalises the host mix to sum 1, then scales it by (1 - share); entries past the 22
        // slots are dropped.
        for (int i = 0; i < belt.Mix.Length && i < mix.Length; i++)
            mix[i] = belt.Mix[i] / hostTotal * (1 - share);
        double weightTotal = weights.Sum(w => w.Weight);
        foreach (var (ore, w) in weights)
            mix[(int)ore] += share * w / weightTotal;
        return belt with { Mix = mix, Hot = hasSulphur };
    }

    /// Two trojan swarms, ahead of and behind the largest outer planet
    /// (giants first), for systems carrying the trojan phenomenon.
    public static IReadOnlyList<AsteroidFieldSpec> Trojans(StarSystem system)
    {
        if (!system.Phenomena.Contains("trojan_swarm")) return Array.Empty<AsteroidFieldSpec>();
        var giants = system.Bodies.Where(b => b.Kind == BodyKind.Planet && b.Parent is 0).ToList();
        // Picks the largest top-level giant, breaking radius ties by lowest Id, and falls back to
        // the largest top-level planet of any class.
        var host = giants.Where(b => IsGiant(b.Class)).OrderByDescending(b => b.Radius).ThenBy(b => b.Id).FirstOrDefault()
            ?? giants.OrderByDescending(b => b.Radius).ThenBy(b => b.Id).FirstOrDefault();
        // A host within 1.0 of the origin gives no swarms.
        if (host is null || host.Position.Length < 1.0) return Array.Empty<AsteroidFieldSpec>();
        bool ice = host.Class is PlanetClass.IceGiant or PlanetClass.Iceteroid or PlanetClass.ShiveringWorld;
        var mix = new double[22];
        mix[(int)OreType.SilicaSand] = ice ? 0.4 : 0.5;
        mix[(int)OreType.CarbonRock] = 0.2;
        mix[(int)OreType.ShiverRock] = ice ? 0.1 : 0.2;
        mix[(int)OreType.NickelIron] = 0.1;
        if (ice) mix[(int)OreType.Cobalt] = 0.2;
        double radius = host.Position.Length;
        int bearing = GravityWell.BearingOf(host.Position);
        var fields = new List<AsteroidFieldSpec>(2);
        // The two swarms sit at equal and opposite angular offsets from the host's bearing on the
        // host's orbit radius; side + 1 gives seed keys 2 and 0.
        foreach (int side in new[] { 1, -1 })
        {
            int angle = FixedAngle.Normalize(bearing + side * 65536 / 6);
            var centre = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * radius;
            const int annulus = 4369;
            // Folded into [0, 360) by the expression below.
            int degrees = (int)Math.Round(FixedAngle.ToDegrees(angle)) + 90;
            fields.Add(new AsteroidFieldSpec(
                SplitMix.Mix(system.Id, TrojanSalt, (ulong)(side + 1)),
                new Vec2(Asteroid.Snap(centre.X), Asteroid.Snap(centre.Y)),
                radius * Math.PI / 15.0, 650, (degrees % 360 + 360) % 360, 150, 15, 200,
                (double[])mix.Clone(), 300, new BeltArc(Vec2.Zero, radius, FixedAngle.Normalize(angle - annulus / 2), annulus, 650, system.StarKeepOut)
            ) { Trojan = true });
        }
        return fields;
    }

    static bool IsGiant(PlanetClass c) =>
        c is PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.MiniNeptune or PlanetClass.WarmGiant
            or PlanetClass.Giant or PlanetClass.ColdGiant or PlanetClass.IceGiant;

    /// The share of a lode that remains: whole unless the system has
    /// worked-out belts, else one seeded draw in [0.1, 0.4).
    public static double LodeRemains(StarSystem system, IReadOnlyList<AsteroidFieldSpec> belts)
    {
        // Lodes are whole unless some belt in the system is worked out (tailings).
        if (!belts.Any(b => b.Tailings)) return 1.0;
        return 0.1 + 0.3 * new SplitMix(SplitMix.Mix(system.Id, LodeSalt, 0x57_4F_52_4BUL)).NextDouble();
    }

    public static IEnumerable<AsteroidFieldSpec> Lodes(StarSystem system, IReadOnlyList<AsteroidFieldSpec> belts)
    {
        // Uses the placement band when present, else the frontier band.
        int band = RegionTag.PlaceOf(system) is (var placeBand, _, _) ? placeBand : FrontierBand(system);
        var hosts = belts.Where(b => !b.Tailings && !b.Lode).ToList();
        if (band == 0 || hosts.Count == 0) yield break;
        double remains = LodeRemains(system, belts);
        var rng = new SplitMix(SplitMix.Mix(system.Id, LodeSalt, 0));
        // Base chance by band, raised by the worked-out allowance; band 7 gives 0.025 * 40/31 ≈
        // 0.032.
        double chance = (band <= 6 ? 0.0125 : band <= 14 ? 0.025 : 1.0 / 27.0) * WorkedOutAllowance;
        // With a row, a plan and a placement, the chance instead comes from the row, scaled by how
        // rich this system is against its band group's mean.
        if (RowFor(system) is { } row
            && RegionTag.Plan is { } plan
            && RegionTag.PlaceOf(system) is (var bandP, _, _))
            chance = row.LodeChance * WorkedOutAllowance * LodeLean(plan, system.Id, bandP);
        if (rng.NextDouble() >= chance) yield break;
        // Bands up to 6 get one lode, up to 14 one or two, and higher bands two to four.
        int count = band switch { <= 6 => 1, <= 14 => 1 + (int)(rng.Next() % 2), _ => 2 + (int)(rng.Next() % 3) };
        for (int n = 0; n < count; n++)
        {
            var host = hosts[(int)(rng.Next() % (ulong)hosts.Count)];
            // Keeps lodes within the middle 70% of the host's length.
            double u = 0.15 + 0.7 * rng.NextDouble();
            var centre = host.Arc is { } a ? a.At(u, 0)
                : host.Centre + new Vec2((u - 0.5) * host.RadiusAlong, (rng.NextDouble() - 0.5) * host.RadiusAcross);
            var grade = PickOre(host, ref rng);
            int size = 8 + (int)(rng.Next() % 33);
            // A size of 20 with 0.25 remaining becomes 5; no lode drops below 1.
            if (remains < 1.0)
                size = Math.Max(1, (int)Math.Round(size * remains));
            yield return new AsteroidFieldSpec(
                SplitMix.Mix(host.Seed, LodeSalt, (ulong)n),
                new Vec2(Asteroid.Snap(centre.X), Asteroid.Snap(centre.Y)),
                320, 200,
                host.AngleDegrees, size,
                40, 250,
                OneOf(grade)
            ) { Lode = true, Hot = host.Hot, WorkedOut = remains < 1.0 };
        }
    }

    static int BandGroup(int d) => d switch
    {
        <= 0 => 0, <= 6 => 1, <= 14 => 2, <= 60 => 3, <= 250 => 4, _ => 5,
    };

    /// A system's lode richness relative to its band group's mean.
    public static double LodeLean(GalaxyPlan plan, uint id, int band)
    {
        // Each group's mean is the LodeChance-weighted average of RichAt over the plan's systems;
        // a group with no weight gets 1.
        double[] bandMean = BandMeans.GetValue(plan, p =>
        {
            var sums = new double[6]; var counts = new double[6];
            for (int i = 0; i < p.Count; i++)
            {
                int b = BandGroup(p.Band[i]);
                double row = Rows[RowOf((int)p.Band[i], (int)p.Danger[i], p.RimDepth(i))].LodeChance;
                sums[b] += row * RadialWeights.RichAt(p.RimDepth(i) / 1000.0);
                counts[b] += row;
            }
            return Enumerable.Range(0, 6).Select(b => counts[b] <= 0 ? 1.0 : sums[b] / counts[b]).ToArray();
        });
        double mean = bandMean[BandGroup(band)];
        // Passes this system's richness as a ratio to its group mean, so a system at the mean
        // sends 1.
        return RadialWeights.Lean(RadialWeights.RichAt(plan.RimDepth((int)id) / 1000.0) / mean, plan.Seed, 0x4D_32_4C_4F_44_45UL, id);
    }

    /// Picks a lode ore that follows the host's mix.
    public static OreType PickOre(AsteroidFieldSpec host, ref SplitMix rng)
    {
        // Host ores are tested in order: Sulphur, then WaterIce, then Bauxite or CarbonRock. A
        // repeated entry doubles its odds, so a water-ice host picks ShiverRock about twice as
        // often as Platinum.
        var pool = At(host.Mix, OreType.Sulphur) > 0d
            ? new[] { OreType.EmberSalt, OreType.Iridium }
            : At(host.Mix, OreType.WaterIce) > 0d
                ? new[] { OreType.ShiverRock, OreType.ShiverRock, OreType.Platinum }
            : At(host.Mix, OreType.Bauxite) > 0d || At(host.Mix, OreType.CarbonRock) > 0d
                ? new[] { OreType.RareEarth, OreType.RareEarth, OreType.SingingQuartz }
                : new[] { OreType.Platinum, OreType.Iridium, OreType.SingingQuartz };
        return pool[(int)(rng.Next() % (ulong)pool.Length)];
    }

    static double[] OneOf(OreType ore)
    {
        var mix = new double[22];
        mix[(int)ore] = 1;
        return mix;
    }

    /// <summary>
    /// Ores past the end of a short mix read as 0.
    /// </summary>
    static double At(double[] mix, OreType ore) => (ushort)ore < mix.Length ? mix[(int)ore] : 0;
}
