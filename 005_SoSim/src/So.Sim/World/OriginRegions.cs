/*
 * Builds two origin regions, each from a 31 by 31 lattice of jittered cells around a fixed centre.
 * BuildOne keeps up to 301 stars nearest the centre, lays lanes between them with Lanes, and uses
 * Bfs to measure hop counts from the hub and from the core. It then names the systems, places
 * anchor systems, spreads later phenomena over the outer systems and turns each star into a
 * StarSystem; the hub and one anchor are built by hand. Build runs the Calcine region first
 * because the second region's ids start right after the first region's last id. Every random
 * choice made here comes from the seed, a per-region salt and a cell or system index.
 */
using So.Sim.Logistics;
using So.Sim.Mining;

namespace So.Sim.World;

/// <summary>Names and builds the two origin regions: a jittered lattice of
/// stars around a fixed centre, joined by non-crossing lanes, with a hand-built
/// hub system and a few named anchor systems.</summary>
public static class OriginRegions
{
    /// <summary>
    /// Holder passed into every system of the first region built by Build.
    /// </summary>
    public const string CalcineHolder = "Calcine";

    public const string OssariHolder = "Ossari";

    /// <summary>Systems with an index below this are the region's core.</summary>
    public const int CoreCount = 101;

    public const int HeldCount = 200;

    /// <summary>Spacing of the region's lattice cells.</summary>
    public const double CellLy = 4.5;

    /// <summary>The longest lane the greedy lane pass will lay.</summary>
    public const double MaxLaneLy = 7.0;

    /// <summary>The most lanes the greedy lane pass gives one system.</summary>
    public const int MaxDegree = 5;

    /// <summary>Per-world noise salt, mixed per lattice cell.</summary>
    private const ulong CalcineSalt = 0x43414C43494E4521UL;
    /// <summary>
    /// Differs from CalcineSalt, so the two lattices get different jitter, gaps and names from the
    /// same seed.
    /// </summary>
    private const ulong OssariSalt = 0x4F53534152492121UL;

    /// <summary>
    /// Lattice offsets are added to this point to give map positions.
    /// </summary>
    public static readonly Vec2 CalcineCentre = new(-5400.0, 2600.0);

    public static readonly Vec2 OssariCentre = new(4900.0, -3800.0);

    /// <summary>
    /// Calcine names pair one of these codes with a zero-padded three-digit number, such as
    /// "LOG·007".
    /// </summary>
    internal static readonly string[] CalcineCodes =
    [
        "CNT", "LOG", "TLY", "ORD", "MRG", "FRK", "ATT", "BAL", "CAL",
        "IDX", "QUE", "RCP", "SPC", "DPR", "CEN", "ALN", "SUM", "MOD", "INT", "VER"
    ];

    /// <summary>
    /// Ossari names join one word from each of three lists inside brackets, such as
    /// "[salt·rib·sleeping]".
    /// </summary>
    internal static readonly string[] BrineFirst =
        ["salt", "warm", "still", "deep", "bitter", "old", "slack", "sour", "rich", "low", "dark", "wet", "cold", "sweet", "raw"];

    /// <summary>
    /// Used by NextName. It differs from BrineSecondPlan only at index 13.
    /// </summary>
    internal static readonly string[] BrineSecond =
    [
        "rib", "shell", "brood", "marrow", "kin", "tide", "root", "gut", "spine",
        "graze", "silt", "bone", "rind", "maw", "amber"
    ];

    /// <summary>Second pieces for <see cref="PlaceName"/>.</summary>
    internal static readonly string[] BrineSecondPlan =
    [
        "rib", "shell", "brood", "marrow", "kin", "tide", "root", "gut", "spine",
        "graze", "silt", "bone", "rind", "gill", "amber"
    ];

    internal static readonly string[] BrineThird =
    [
        "sleeping", "waiting", "eaten", "shared", "passing", "budding", "buried", "hungry",
        "turning", "kept", "given", "sunk", "rising", "grown", "dissolved"
    ];

    /// <summary>
    /// Ids are contiguous across both regions. If Calcine keeps 301 systems, they take firstId to
    /// firstId+300 and Ossari starts at firstId+301. The result lists Calcine first.
    /// </summary>
    internal static IReadOnlyList<OriginRegion> Build(ulong seed, uint firstId)
    {
        OriginRegion calcineRegion = BuildOne(seed, firstId, "ai", CalcineHolder, CalcineCentre, CalcineSalt);
        OriginRegion organicRegion = BuildOne(seed, firstId + (uint)calcineRegion.Systems.Count, "organic", OssariHolder, OssariCentre, OssariSalt);
        return [calcineRegion, organicRegion];
    }

    /// <summary>
    /// The value of origin picks the naming style, the anchors and the hand-built hub: "ai" gives
    /// the Calcine set and any other value gives the Ossari set.
    /// </summary>
    private static OriginRegion BuildOne(ulong seed, uint firstId, string origin, string holder, Vec2 centre, ulong salt)
    {
        var stars = new List<(Vec2 P, double R, StarClass Star, string[] Notes, int I)>();
        int cell = 0;
        for (int y = -15; y <= 15; y++)
        {
            for (int x = -15; x <= 15; x++)
            {
                bool hub = x == 0 && y == 0;
                // Each cell gets its own generator. Its coordinates are shifted by 32768 so they
                // are not negative, then packed as x high and y low. Multiplication binds tighter
                // than ^, so only the packed value is multiplied before the XOR with seed and
                // salt. Because of this, a cell's draws do not depend on the order in which cells
                // are visited.
                var rng = new SplitMix(seed ^ salt ^ (((ulong)(uint)(x + 32768) << 16) | (uint)(y + 32768)) * 0x9E3779B97F4A7C15UL);
                // Each coordinate lands within 0.35 cell of the cell centre. For x = 2 the range
                // is 7.425 to 10.575 ly. The hub sits exactly on the centre.
                Vec2 offset = hub
                    ? Vec2.Zero
                    : new Vec2((x - 0.35 + 0.7 * rng.NextDouble()) * CellLy, (y - 0.35 + 0.7 * rng.NextDouble()) * CellLy);
                // About one cell in ten stays empty. The jitter draws are used up first, so this
                // is the cell's third draw. The hub is never dropped.
                if (hub || !(rng.NextDouble() < 0.1))
                {
                    StarClass star = hub ? StarClass.G : PickStar(ref rng);
                    var notes = new List<string>();
                    if (!hub)
                    {
                        // The order of these draws matters: adding or moving one changes every
                        // later result for the cell.
                        if (rng.NextDouble() < 0.08)
                        {
                            notes.Add("binary");
                        }
                        if (star == StarClass.M && rng.NextDouble() < 0.25)
                        {
                            notes.Add("flare");
                        }
                    }
                    stars.Add((new Vec2(Math.Round(centre.X + offset.X, 3), Math.Round(centre.Y + offset.Y, 3)), offset.Length, star, notes.ToArray(), cell));
                }
                cell++;
            }
        }

        // Only the hub has R = 0, because jitter keeps every other offset off the origin, so the
        // hub is always index 0. The 101 nearest stars, indices 0 to 100, form the core.
        stars = stars.OrderBy(s => s.R).ThenBy(s => s.I).Take(301).ToList();
        Vec2[] at = stars.Select(s => s.P).ToArray();
        int count = at.Length;

        List<(int, int)> lanes = Lanes(at);
        var adjacency = new List<int>[count];
        for (int i = 0; i < count; i++)
        {
            adjacency[i] = new List<int>();
        }
        foreach (var (from, to) in lanes)
        {
            adjacency[from].Add(to);
            adjacency[to].Add(from);
        }
        // depth counts hops from the hub. band counts hops from the nearest core system, so core
        // systems get 0 and the first outer ring gets 1. Lanes joins every system to the hub, so
        // neither array keeps a -1 entry.
        int[] depth = Bfs(adjacency, [0]);
        int[] band = Bfs(adjacency, Enumerable.Range(0, CoreCount).ToArray());

        var names = new string[count];
        // Names are compared case-insensitively, so two names that differ only in case count as
        // duplicates.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Naming uses its own generator, so the lattice draws are unaffected by how many names are
        // drawn.
        var nameRng = new SplitMix(seed ^ salt ^ 0x4E414D455321UL);
        bool calcine = origin == "ai";
        var named = new Dictionary<int, string>();

        // Draws until it finds an unused name. There are 20000 Calcine codes and 3375 Ossari
        // triples, both well above 301 systems.
        string NextName()
        {
            string s;
            do
            {
                s = calcine
                    ? $"{CalcineCodes[(int)(nameRng.Next() % (ulong)CalcineCodes.Length)]}·{nameRng.Next() % 1000:000}"
                    : $"[{BrineFirst[(int)(nameRng.Next() % (ulong)BrineFirst.Length)]}·{BrineSecond[(int)(nameRng.Next() % (ulong)BrineSecond.Length)]}·{BrineThird[(int)(nameRng.Next() % (ulong)BrineThird.Length)]}]";
            }
            while (!used.Add(s));
            return s;
        }

        // Scans from index 1, so the hub is never picked, and skips systems that are already
        // named. It returns the matching system with the smallest key, the lower index winning
        // ties, or -1 if nothing matches.
        int PickAnchor(Func<int, bool> @where, Func<int, double> key)
        {
            int b = -1;
            for (int i = 1; i < count; i++)
            {
                if (!named.ContainsKey(i) && @where(i))
                {
                    if (b < 0 || key(i) < key(b) || (key(i) == key(b) && i < b))
                    {
                        b = i;
                    }
                }
            }
            return b;
        }

        named[0] = calcine ? "Clockface" : "Tidepool";
        if (calcine)
        {
            // Coldstore takes the core system one hop from the hub that lies nearest the centre.
            // Metronome uses the same test and gets the next nearest, because Coldstore is now
            // named.
            named[PickAnchor(i => i < CoreCount && depth[i] == 1, i => stars[i].R)] = "Coldstore";
            named[PickAnchor(i => i < CoreCount && depth[i] == 1, i => stars[i].R)] = "Metronome";
            // Because the key weights depth by 1000, one hop outweighs any distance: core R stays
            // under about 100 ly. For example, depth 4 at R 30 gives -4030, which beats depth 3 at
            // R 40 (-3040). This picks the deepest core system and, among equals, the farthest.
            named[PickAnchor(i => i < CoreCount, i => -depth[i] * 1000 - stars[i].R)] = "Rounding Error";
            // Zipper is the nearest outer system touching the core. Splitrock is the nearest one
            // two hops out.
            named[PickAnchor(i => i >= CoreCount && band[i] == 1, i => stars[i].R)] = "Zipper";
            named[PickAnchor(i => i >= CoreCount && band[i] == 2, i => stars[i].R)] = "Splitrock";
        }
        else
        {
            named[PickAnchor(i => i < CoreCount, i => -depth[i] * 1000 - stars[i].R)] = "[sour·sealed·silent]";
            named[PickAnchor(i => i >= CoreCount && band[i] == 1, i => stars[i].R)] = "Lees";
            // Picks the outer system with the highest band and, among equals, the one farthest
            // from the centre.
            named[PickAnchor(i => i >= CoreCount, i => -band[i] * 1000 - stars[i].R)] = "Bonfire";
        }
        // Anchor names go into the used set before any name is drawn, so no drawn name can repeat
        // them.
        foreach (string name in named.Values)
        {
            used.Add(name);
        }
        for (int i = 0; i < count; i++)
        {
            // Names are drawn in index order, so each one depends on how many unanchored systems
            // come before it.
            names[i] = named.TryGetValue(i, out var name) ? name : NextName();
        }

        var phenomena = new string[count];
        // A system takes at most one phenomenon, so phenomena earlier in LaterOnes claim systems
        // first.
        foreach (Phenomenon phenomenon in Phenomena.LaterOnes)
        {
            var candidates = new List<(int I, double Weight)>();
            for (int i = CoreCount; i < count; i++)
            {
                if (phenomena[i] == null && !named.ContainsKey(i)
                    && FrontierPlan.LaterFits(phenomenon.Id, stars[i].Star, stars[i].Notes, band[i], null))
                {
                    // The roll is a hash of seed, salt, phenomenon and system id, so it does not
                    // depend on candidate order. The shift and constant turn the hash into a
                    // fraction.
                    double roll = (SplitMix.Mix(seed ^ salt ^ 0x4C4154455250484EUL, StoryVerbs.Seed(phenomenon.Id), firstId + (ulong)i) >> 11) * 1.1102230246251565e-16;
                    // Outer systems have band of at least 1, so the exponent is below 1 and lifts
                    // the weight more the farther out the system is. For a roll of 0.25, band 1
                    // gives about 0.33 and band 4 gives 0.5. The floor of 1e-12 keeps a zero roll
                    // rankable.
                    candidates.Add((i, Math.Pow(Math.Max(roll, 1e-12), 1.0 / (1.0 + band[i] / 4.0))));
                }
            }
            if (candidates.Count == 0)
            {
                continue;
            }
            // The phenomenon's share of the outer systems, rounded away from zero, with at least 1
            // and at most the number of candidates. With 301 systems and Share 0.0125, 200 ×
            // 0.0125 = 2.5, which gives 3.
            int take = Math.Min(candidates.Count, Math.Max(1, (int)Math.Round(phenomenon.Share * (count - CoreCount), MidpointRounding.AwayFromZero)));
            foreach (var (i, _) in candidates.OrderByDescending(k => k.Weight).ThenBy(k => k.I).Take(take))
            {
                phenomena[i] = phenomenon.Id;
            }
        }

        var systems = new List<StarSystem>(count);
        for (int i = 0; i < count; i++)
        {
            uint id = firstId + (uint)i;
            bool core = i < CoreCount;
            // Core systems lose 0.05 per hop, capped at six hops, so they run from 1.0 down to
            // 0.70. Outer systems start at 0.65 at band 1 and lose 0.04 per band, clamped to
            // 0–0.69. For example, band 5 gives 0.49 and band 18 gives 0.
            double security = core
                ? Math.Round(1.0 - 0.05 * Math.Min(depth[i], 6), 2)
                : Math.Round(Math.Clamp(0.65 - 0.04 * (band[i] - 1), 0.0, 0.69), 2);
            string name = names[i];
            if (i == 0)
            {
                systems.Add(calcine ? Clockface(id, at[i], holder) : Tidepool(id, at[i], holder));
            }
            else if (name == "Coldstore")
            {
                // Matching by name is unambiguous because every drawn name contains "·".
                systems.Add(Coldstore(id, at[i], depth[i], security, holder));
            }
            else
            {
                // The Metronome anchor becomes a neutron star with a pulsar feature, whatever star
                // the lattice rolled.
                StarClass star = name == "Metronome" ? StarClass.NeutronStar : stars[i].Star;
                string feature = name == "Metronome" ? "pulsar" : null;
                var rules = new GalaxyGenerator.FrontierRules(security, holder, core ? 1.0 : 0.5, feature, core, salt, phenomena[i], false);
                systems.Add(GalaxyGenerator.Region(id, new SolData.CoreStar(name, star, (at[i] - centre).Length, stars[i].Notes, null, null, null, null), at[i], depth[i], seed, rules));
            }
        }

        // Each lane is stored with its lower id first, and the list is sorted so the lane order
        // does not depend on the order Lanes laid them.
        List<JumpLane> jumpLanes = lanes
            .Select(l => new JumpLane(firstId + (uint)Math.Min(l.Item1, l.Item2), firstId + (uint)Math.Max(l.Item1, l.Item2)))
            .OrderBy(l => l.A)
            .ThenBy(l => l.B)
            .ToList();
        return new OriginRegion(origin, holder, firstId, systems, jumpLanes, CoreCount, band);
    }

    /// <summary>
    /// Internal wrappers that expose the private system builders and star picker to other code in
    /// the assembly.
    /// </summary>
    internal static StarSystem ClockfaceAt(uint id, Vec2 at, string holder)
        => Clockface(id, at, holder);

    internal static StarSystem TidepoolAt(uint id, Vec2 at, string holder)
        => Tidepool(id, at, holder);

    internal static StarSystem ColdstoreAt(uint id, Vec2 at, int depth, double security, string holder)
        => Coldstore(id, at, depth, security, holder);

    internal static StarClass PickStarOf(ref SplitMix rng)
        => PickStar(ref rng);

    /// <summary>
    /// Builds a name in the same formats as NextName, but from the caller's generator, with
    /// BrineSecondPlan and with no uniqueness check.
    /// </summary>
    internal static string PlaceName(ref SplitMix rng, bool calcine)
    {
        if (!calcine)
        {
            return $"[{BrineFirst[(int)(rng.Next() % (ulong)BrineFirst.Length)]}·{BrineSecondPlan[(int)(rng.Next() % (ulong)BrineSecondPlan.Length)]}·{BrineThird[(int)(rng.Next() % (ulong)BrineThird.Length)]}]";
        }
        return $"{CalcineCodes[(int)(rng.Next() % (ulong)CalcineCodes.Length)]}·{rng.Next() % 1000:000}";
    }

    private static StarSystem Clockface(uint id, Vec2 mapAt, string holder)
    {
        var bodies = new List<SystemBody>();
        for (int i = 0; i < 12; i++)
        {
            // Integer division gives steps of 5461 from an offset of 16384; for example, i = 1
            // gives 21845.
            int angle = i * 65536 / 12 + 16384;
            bodies.Add(new SystemBody((uint)(i + 1), $"Clockface {i + 1}", BodyKind.Station, PlanetClass.None, Snap(Dir(angle) * 9000.0), 150.0, true, 0u, false, false));
        }
        bodies.Add(new SystemBody(13u, "Clockface Inner", BodyKind.Planet, PlanetClass.Barren, Snap(Dir(FixedAngle.FromDegrees(210.0)) * 5600.0), 420.0, true, 0u, false, false));
        bodies.Add(new SystemBody(14u, "Clockface Even", BodyKind.Planet, PlanetClass.Desert, Snap(Dir(FixedAngle.FromDegrees(330.0)) * 14000.0), 560.0, true, 0u, false, false));
        bodies.Add(new SystemBody(15u, "Clockface Outer", BodyKind.Planet, PlanetClass.Giant, Snap(Dir(FixedAngle.FromDegrees(150.0)) * 22400.0), 1500.0, true, 0u, false, false));
        // The belt arc's radius of 11800 matches the distance of the field's position from the
        // star.
        var field = new AsteroidFieldSpec(
            0x434C4F434B464143UL,
            Snap(Dir(FixedAngle.FromDegrees(90.0)) * 11800.0),
            1100.0, 600.0, 0, 260, 20.0, 300.0,
            [0.35, 0.35, 0.1, 0.0, 0.0, 0.0, 0.2],
            300,
            new BeltArc(Vec2.Zero, 11800.0, FixedAngle.FromDegrees(65.0), FixedAngle.FromDegrees(50.0), 600.0, 0.0),
            false);
        // Runs once all bodies are added, using G-class luminosity.
        Classification.Classify(bodies, StarLight.Luminosity(StarClass.G));
        return new StarSystem(id, "Clockface", mapAt, StarClass.G, Archetype.Core, 31000.0, 4000.0, 0, 1.0, holder, bodies, [field], [], "twelve even stations", true)
        {
            Spectral = Classification.Parse("G8V")
        };
    }

    private static StarSystem Coldstore(uint id, Vec2 mapAt, int depth, double security, string holder)
    {
        // The station and moon are placed relative to this planet and name body 1 as their parent.
        Vec2 planet = Snap(Dir(FixedAngle.FromDegrees(100.0)) * 8000.0);
        SystemBody[] bodies =
        [
            new SystemBody(1u, "Coldstore", BodyKind.Planet, PlanetClass.Frozen, planet, 640.0, true, 0u, false, false),
            new SystemBody(2u, "Coldstore Vaults", BodyKind.Station, PlanetClass.None, planet + new Vec2(0.0, 1500.0), 150.0, true, 1u, false, false),
            new SystemBody(3u, "Coldstore Lid", BodyKind.Moon, PlanetClass.Frozen, planet + new Vec2(-1600.0, -700.0), 160.0, true, 1u, false, false)
        ];
        Classification.Classify(bodies, StarLight.Luminosity(StarClass.M));
        // Must run after Classify. Every body that was given a non-default thermal class is
        // overwritten with HypoPsychro; bodies left at the default are not changed.
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i].Thermal != default)
            {
                bodies[i] = bodies[i] with { Thermal = ThermalClass.HypoPsychro };
            }
        }
        return new StarSystem(id, "Coldstore", mapAt, StarClass.M, Archetype.Frontier, 24000.0, 3200.0, depth, security, holder, bodies, [], [], "the vault world", true)
        {
            Spectral = Classification.Parse("M6V")
        };
    }

    private static StarSystem Tidepool(uint id, Vec2 mapAt, string holder)
    {
        // The moon and both stations are offset from this point and name body 1 as their parent.
        var home = new Vec2(0.0, 7200.0);
        SystemBody[] bodies =
        [
            new SystemBody(1u, "Tidepool", BodyKind.Planet, PlanetClass.Ocean, home, 760.0, true, 0u, false, false),
            new SystemBody(2u, "Amberlight", BodyKind.Moon, PlanetClass.Barren, home + new Vec2(1900.0, -900.0), 340.0, true, 1u, false, false),
            new SystemBody(3u, "Wetdock", BodyKind.Station, PlanetClass.None, home + new Vec2(-1300.0, -900.0), 150.0, true, 1u, false, false),
            new SystemBody(4u, "Wetdock Deep Bladder", BodyKind.Station, PlanetClass.None, home + new Vec2(-1700.0, 400.0), 150.0, true, 1u, false, false),
            new SystemBody(5u, "Tidepool Shallows", BodyKind.Planet, PlanetClass.Barren, Snap(Dir(FixedAngle.FromDegrees(220.0)) * 5200.0), 380.0, true, 0u, false, false),
            new SystemBody(6u, "Tidepool Brine", BodyKind.Planet, PlanetClass.IceGiant, Snap(Dir(FixedAngle.FromDegrees(340.0)) * 19000.0), 1600.0, true, 0u, false, false)
        ];
        var field = new AsteroidFieldSpec(
            0x54494445504F4F4CUL,
            Snap(Dir(FixedAngle.FromDegrees(70.0)) * 11500.0),
            1100.0, 600.0, 0, 260, 20.0, 300.0,
            [0.25, 0.25, 0.1, 0.1, 0.0, 0.0, 0.0, 0.15, 0.0, 0.0, 0.15],
            300,
            new BeltArc(Vec2.Zero, 11500.0, FixedAngle.FromDegrees(45.0), FixedAngle.FromDegrees(50.0), 600.0, 0.0),
            false);
        Classification.Classify(bodies, StarLight.Luminosity(StarClass.G));
        return new StarSystem(id, "Tidepool", mapAt, StarClass.G, Archetype.Core, 31000.0, 4000.0, 0, 1.0, holder, bodies, [field], [], "where all tastes began", true)
        {
            Spectral = Classification.Parse("G5V")
        };
    }

    /// <summary>Lays lanes shortest-first up to <see cref="MaxLaneLy"/>, skipping
    /// any that would cross an earlier lane or exceed <see cref="MaxDegree"/>,
    /// then joins any unreached systems to the hub's component by their
    /// nearest pair.</summary>
    private static List<(int, int)> Lanes(Vec2[] at)
    {
        int count = at.Length;
        var degree = new int[count];
        var lanes = new List<(int, int)>();
        // Tuples sort by distance, then by index, so equal distances resolve the same way every
        // run.
        var pairs = new List<(double, int, int)>();
        for (int i = 0; i < count; i++)
        {
            for (int j = i + 1; j < count; j++)
            {
                double distance = (at[i] - at[j]).Length;
                if (distance <= MaxLaneLy)
                {
                    pairs.Add((distance, i, j));
                }
            }
        }
        pairs.Sort();
        foreach (var (_, a, b) in pairs)
        {
            // Each candidate is tested against every lane laid so far.
            if (degree[a] < MaxDegree && degree[b] < MaxDegree && !lanes.Any(l => Crosses(at, a, b, l.Item1, l.Item2)))
            {
                lanes.Add((a, b));
                degree[a]++;
                degree[b]++;
            }
        }

        // Each pass finds the shortest pair between the hub's component and any unreached system
        // and joins them. These joining lanes ignore MaxLaneLy, MaxDegree and crossings. The loop
        // ends when nothing is left unreached.
        while (true)
        {
            var adjacency = new List<int>[count];
            for (int i = 0; i < count; i++)
            {
                adjacency[i] = new List<int>();
            }
            foreach (var (from, to) in lanes)
            {
                adjacency[from].Add(to);
                adjacency[to].Add(from);
            }
            int[] reach = Bfs(adjacency, [0]);
            (double Distance, int From, int To)? best = null;
            for (int i = 0; i < count; i++)
            {
                if (reach[i] < 0)
                {
                    continue;
                }
                for (int j = 0; j < count; j++)
                {
                    if (reach[j] < 0)
                    {
                        double distance = (at[i] - at[j]).Length;
                        if (best is null || distance < best.Value.Distance)
                        {
                            best = (distance, i, j);
                        }
                    }
                }
            }
            if (best is not { } link)
            {
                break;
            }
            lanes.Add((link.From, link.To));
        }
        return lanes;
    }

    /// <summary>
    /// Multi-source breadth-first search: every start gets 0, each other system gets its hop count
    /// to the nearest start, and any unreached system gets -1.
    /// </summary>
    private static int[] Bfs(List<int>[] adjacency, int[] from)
    {
        var distance = new int[adjacency.Length];
        Array.Fill(distance, -1);
        var queue = new Queue<int>();
        foreach (int start in from)
        {
            distance[start] = 0;
            queue.Enqueue(start);
        }
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (int next in adjacency[current])
            {
                if (distance[next] < 0)
                {
                    distance[next] = distance[current] + 1;
                    queue.Enqueue(next);
                }
            }
        }
        return distance;
    }

    private static bool Crosses(Vec2[] at, int a, int b, int c, int d)
    {
        static double Cross(Vec2 o, Vec2 p, Vec2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);

        // Lanes that share an endpoint never count as crossing.
        if (a == c || a == d || b == c || b == d)
        {
            return false;
        }
        // A crossing needs each segment's endpoints strictly on opposite sides of the other
        // segment's line. Any zero, meaning touching or collinear, is not a crossing.
        double d1 = Cross(at[c], at[d], at[a]);
        double d2 = Cross(at[c], at[d], at[b]);
        double d3 = Cross(at[a], at[b], at[c]);
        double d4 = Cross(at[a], at[b], at[d]);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// The weights sum to 100. A roll of 60 passes M (56) and leaves 4, which is below 16, so it
    /// returns K.
    /// </summary>
    private static StarClass PickStar(ref SplitMix rng)
    {
        (StarClass Star, double Weight)[] table =
        [
            (StarClass.M, 56.0),
            (StarClass.K, 16.0),
            (StarClass.G, 9.0),
            (StarClass.F, 4.0),
            (StarClass.A, 2.0),
            (StarClass.BrownDwarf, 6.0),
            (StarClass.WhiteDwarf, 5.0),
            (StarClass.Giant, 2.0)
        ];
        double roll = rng.NextDouble() * table.Sum(t => t.Weight);
        foreach (var (star, weight) in table)
        {
            if (roll < weight)
            {
                return star;
            }
            roll -= weight;
        }
        // Reached only if rounding lets the roll exceed every weight.
        return StarClass.M;
    }

    private static Vec2 Dir(int angle) => new(FixedAngle.Cos(angle), FixedAngle.Sin(angle));

    /// <summary>
    /// Rounds to the nearest whole unit, using Math.Round's default rule of rounding midpoints to
    /// even.
    /// </summary>
    private static Vec2 Snap(Vec2 p) => new(Math.Round(p.X), Math.Round(p.Y));
}
