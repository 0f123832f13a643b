/*
 * Builds a seeded galaxy: Sol sits at the origin, each core star gets a random bearing at its
 * catalogued distance, a lane graph links them, and each system's worlds, stations, belts,
 * phenomena and sites come from a random stream keyed to that system. Generate places coordinates
 * first, has BuildLanes pick lanes, reads hop depths off a placeholder galaxy, and then calls Core
 * once per star, retrying under a changed seed when two systems come out with the same shape.
 * Frontier and Region run the same Core with FrontierRules, which change the stream salt, the
 * station rolls, protection, the strange-star pass and the chance of an empty void. Many later
 * passes open their own SplitMix streams mixed from the system id and a constant, so a change in
 * one pass leaves the draws of the others where they were. Classification runs last, over bodies
 * that are already laid out.
 */
using So.Catalog;
using So.Sim.Mining;

namespace So.Sim.World;

public static class GalaxyGenerator
{
    /// <summary>The deepest hop count from Sol that any system may sit at.</summary>
    public const int CoreDepthMax = 6;

    /// <summary>The farthest a generated core lane reaches, in light-years.</summary>
    public const double MaxLaneLy = 7.0;

    /// <summary>The most lanes a system takes in the nearest-first pass.</summary>
    public const int MaxDegree = 5;

    /// <summary>The tightest spacing the core stars are laid out to.</summary>
    public const double MinSeparationLy = 1.2;

    /// <summary>The owner of Sol and of every system no frontier claims.</summary>
    public const string SolFaction = "Sol";

    /// <summary>The core star that never gets a direct lane from Sol.</summary>
    public const string Barnard = "Barnard's Star";

    /// <summary>The extra clearance kept around a magnetar.</summary>
    public const double MagnetarClearance = 6_000d;

    /// <summary>The chance that a found bare system is left empty.</summary>
    public const double VoidChance = 0.8;

    /// <summary>
    /// Salt for frontier streams whenever FrontierRules.Salt is zero; Core multiplies it by id + 1
    /// and XORs the result into the seed.
    /// </summary>
    private const ulong FrontierSalt = 15111065706836454659UL;

    /// <summary>The ring is the seed and the coordinates, laid out exactly
    /// once. Population changes routes, never a coordinate.</summary>
    public static Galaxy Generate(ulong seed, bool teachingSinkholeAtWolf359 = true)
    {
        // core.Core is indexed by star number minus one, because slot 0 of every array below
        // belongs to Sol.
        var core = SolData.Load();
        // Without the teaching sinkhole, no pinned site holds an accreting
        // black hole.
        if (!teachingSinkholeAtWolf359)
        {
            // Each star with sites is swapped for a copy, made with `with`, that lacks accreting
            // black hole sites; stars whose Sites is null are left as they are.
            for (var i = 0; i < core.Core.Count; i++)
            {
                var sites = core.Core[i].Sites;
                if (sites is not null) core.Core[i] = core.Core[i] with
                {
                    Sites = [.. sites.Where(x => x.Phenomenon != "accreting_black_hole")],
                };
            }
        }
        // One stream lays out every coordinate, in catalogue order, so the bearings depend only on
        // the seed. at[0] keeps its default value, which puts Sol at the origin.
        var rng = new SplitMix(seed);
        var count = core.Core.Count + 1;
        var at = new Vec2[count];
        // Star i sits at exactly its catalogued distance from Sol, and only its bearing is random.
        // A star at 4.2 ly gets a unit direction scaled to length 4.2.
        for (var i = 1; i < count; i++)
        {
            var bound = core.Core[i - 1].Ly;
            var p = default(Vec2);
            // Up to 64 bearings are tried against every star placed before it, Sol included. When
            // none clears MinSeparationLy, the 64th draw is kept anyway, so the spacing is a
            // target that is not always met.
            for (var tries = 0; tries < 64; tries++)
            {
                p = RandomUnit(ref rng) * bound;
                var clear = true;
                for (var j = 0; j < i && clear; j++)
                    clear = (at[j] - p).Length >= MinSeparationLy;
                if (clear)
                    break;
            }
            at[i] = p;
        }

        // FindIndex gives -1 when the star is absent, so barnard becomes 0. IsSolBarnard reads 0
        // as meaning there is no Barnard.
        var barnard = core.Core.FindIndex(s => s.Name == Barnard) + 1;
        var lanes = BuildLanes(at, barnard);
        // The placeholder galaxy exists only so CoreHops can measure the lanes. hops[i] is the
        // jump count from Sol, and Core turns it into depth and security.
        var galaxy = new Galaxy(seed, Placeholders(count), lanes);
        var hops = galaxy.CoreHops(0);

        // Sol goes in first, so each system's list index matches its id.
        var systems = new List<StarSystem>(count) { Sol(core.Sol) };
        var fingerprints = new HashSet<string>();
        for (var i = 1; i < count; i++)
        {
            var star = core.Core[i - 1];
            StarSystem? system = null;
            // Two systems sharing one structure are a wasted row: retry under a
            // salted seed so the ring stays a pure function of it.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                // A higher attempt number changes only the high byte of the seed XOR. If all eight
                // attempts collide, the last one is kept even though its shape is a duplicate.
                system = Core((uint)i, star, at[i], hops[i], seed, attempt);
                if (fingerprints.Add(Fingerprint(system)))
                    break;
            }
            // The retry loop runs at least once, so system is set here.
            systems.Add(system!);
        }

        // The final galaxy keeps the same seed and lanes as the placeholder; only the systems are
        // swapped in.
        return new Galaxy(seed, systems, lanes);
    }

    /// <summary>Bare stand-ins, enough to measure hop depth before any
    /// system is built.</summary>
    static StarSystem[] Placeholders(int count) =>
        [.. Enumerable.Range(0, count).Select(i => new StarSystem(
            (uint)i, "", default, StarClass.G, Archetype.Hub, 0, 0,
            0, 0, "", [], [], [], "", false))];

    /// <summary>The shape of a system apart from its name: star, archetype,
    /// planet classes, belt count and phenomena.</summary>
    static string Fingerprint(StarSystem s) =>
        $"{s.Star}|{s.Archetype}|{string.Join(",", s.Bodies.Where(b => b.Kind == BodyKind.Planet).Select(b => b.Class))}"
        + $"|{s.Belts.Count}|{string.Join(",", s.Phenomena)}";

    /// <summary>The lane graph: nearest non-crossing links first, then links
    /// for every system Sol cannot reach, then links that pull Barnard and
    /// the deepest systems close enough to Sol.</summary>
    static List<JumpLane> BuildLanes(Vec2[] at, int barnard)
    {
        // Index 0 is Sol. Every lane from accept raises the degree count of both of its ends, but
        // only the first pass checks MaxDegree, so later closure links can go past it.
        var n = at.Length;
        var degree = new int[n];
        var accepted = new List<(int, int)>();
        void accept(int a, int b)
        {
            accepted.Add((a, b));
            degree[a]++;
            degree[b]++;
        }

        // Every core neighbour pair within range, nearest first.
        var candidates = new List<(double Len, int A, int B)>();
        // With j > i, each unordered pair is considered once. Only pairs within MaxLaneLy become
        // candidates.
        for (var i = 0; i < n; i++)
        for (var j = i + 1; j < n; j++)
        {
            var d = (at[i] - at[j]).Length;
            if (d <= MaxLaneLy)
                candidates.Add((d, i, j));
        }

        // Tuples sort by length first and then by A and B, so equal lengths break ties by index
        // and the lane set stays a pure function of the coordinates.
        candidates.Sort();
        foreach (var (_, a, b) in candidates)
        {
            // A lane is refused if either end is already full. Because the list runs shortest
            // first, a star's nearest neighbours claim its slots.
            if (degree[a] >= MaxDegree || degree[b] >= MaxDegree)
                continue;
            if (IsSolBarnard(a, b, barnard))
                continue;
            // Exclusion is when the lane is laid, so a later crossing lane never
            // retires one already there.
            if (accepted.Any(l => Crosses(at, a, b, l.Item1, l.Item2)))
                continue;
            // Reached only when the pair is not full, is not Sol–Barnard, and crosses no accepted
            // lane.
            accept(a, b);
        }

        // Join every system Sol cannot reach, shortest link first.
        for (;;)
        {
            // Each round runs a fresh BFS from Sol and joins the closest pair made of one
            // reachable and one unreachable system. Range, degree and crossings are ignored here.
            // Each link reaches at least one new system, so the loop ends once shortest stays
            // null.
            var hops = Hops(n, accepted, 0);
            (double Len, int A, int B)? shortest = null;
            for (var a = 0; a < n; a++)
            {
                if (hops[a] < 0)
                    continue;
                for (var b = 0; b < n; b++)
                {
                    // The strict < keeps the first pair found among equal lengths, which is the
                    // lowest reachable index and then the lowest unreachable index.
                    if (hops[b] >= 0 || IsSolBarnard(a, b, barnard))
                        continue;
                    var d = (at[a] - at[b]).Length;
                    if (shortest is null || d < shortest.Value.Len)
                        shortest = (d, a, b);
                }
            }

            if (shortest is not { } s)
                break;
            accept(s.A, s.B);
        }

        // Barnard must sit within two jumps of Sol.
        if (barnard > 0)
        {
            // If Barnard lies more than two jumps out, it is linked to the nearest system one jump
            // from Sol, which puts it at exactly two.
            var hops = Hops(n, accepted, 0);
            if (hops[barnard] > 2)
                accept(barnard, Nearest(at, barnard, i => hops[i] == 1));
        }

        // Pull every system deeper than the core depth back within it.
        for (;;)
        {
            // Each round finds the deepest system past CoreDepthMax, taking the lowest index on
            // ties, and links it to the nearest system at depth 0 to CoreDepthMax − 1. A system at
            // hop 9 linked to a hop-4 neighbour drops to 5. The BFS is then redone, because the
            // new link can pull others in too.
            var hops = Hops(n, accepted, 0);
            var worst = -1;
            for (var i = 0; i < n; i++)
                if (hops[i] > CoreDepthMax && (worst < 0 || hops[i] > hops[worst]))
                    worst = i;
            if (worst < 0)
                break;

            accept(worst, Nearest(at, worst,
                i => hops[i] is >= 0 and <= (CoreDepthMax - 1) && !IsSolBarnard(i, worst, barnard)));
        }

        // Each lane is stored smaller id first and the list is sorted, so the output does not
        // depend on which pass laid which lane.
        return [.. accepted.Select(l => new JumpLane((uint)Math.Min(l.Item1, l.Item2), (uint)Math.Max(l.Item1, l.Item2)))
            .OrderBy(l => l.A).ThenBy(l => l.B)];
    }

    /// <summary>The one edge that is never laid: Sol to Barnard, neither as a
    /// generated lane nor as a closure.</summary>
    static bool IsSolBarnard(int a, int b, int barnard) =>
        barnard > 0 && ((a == 0 && b == barnard) || (b == 0 && a == barnard));

    /// <summary>
    /// Linear scan for the closest system other than from that the filter allows. It returns -1 if
    /// none passes, and the strict &lt; keeps the lower index on ties.
    /// </summary>
    static int Nearest(Vec2[] at, int from, Func<int, bool> allowed)
    {
        var best = -1;
        for (var i = 0; i < at.Length; i++)
        {
            if (i == from || !allowed(i))
                continue;
            if (best < 0 || (at[i] - at[from]).Length < (at[best] - at[from]).Length)
                best = i;
        }

        return best;
    }

    /// <summary>
    /// Plain breadth-first search over the lanes, taken both ways. hops[k] is the fewest jumps from
    /// `from`, and -1 marks a system it cannot reach.
    /// </summary>
    static int[] Hops(int n, List<(int, int)> lanes, int from)
    {
        var adj = new List<int>[n];
        for (var i = 0; i < n; i++)
            adj[i] = [];
        foreach (var (a, b) in lanes)
        {
            adj[a].Add(b);
            adj[b].Add(a);
        }

        var hops = new int[n];
        Array.Fill(hops, -1);
        hops[from] = 0;
        var queue = new Queue<int>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            foreach (var nb in adj[cur])
            {
                if (hops[nb] >= 0)
                    continue;
                hops[nb] = hops[cur] + 1;
                queue.Enqueue(nb);
            }
        }

        return hops;
    }

    /// <summary>
    /// The cross products give the side of each line that each endpoint lies on, and a crossing
    /// needs both pairs strictly on opposite sides. For a=(0,0), b=(2,2), c=(0,2), d=(2,0): d1=-4,
    /// d2=4, d3=4, d4=-4, so it crosses. Lanes that share a star, or only touch or lie on one line,
    /// do not count.
    /// </summary>
    static bool Crosses(Vec2[] at, int a, int b, int c, int d)
    {
        double cross(Vec2 o, Vec2 p, Vec2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        if (a == c || a == d || b == c || b == d)
            return false;
        var d1 = cross(at[c], at[d], at[a]);
        var d2 = cross(at[c], at[d], at[b]);
        var d3 = cross(at[a], at[b], at[c]);
        var d4 = cross(at[a], at[b], at[d]);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>Sol itself, from its authored bodies and belts, with the
    /// classification pass applied to its worlds.</summary>
    static StarSystem Sol(SolData.SystemData sol)
    {
        // Each authored body becomes a SystemBody with a position vector and then goes through
        // SolClassified, so Sol's worlds carry thermal, size and Sudarsky classes like generated
        // ones.
        var bodies = sol.Bodies.Select(b => SolClassified(new SystemBody(
            b.Id, b.Name, b.Kind, b.Class, new Vec2(b.X, b.Y), b.Radius,
            b.Protected, b.Parent, b.Rings, b.Restricted))).ToArray();
        // Authored belts keep their own seed, tonnage and mix. An authored arc has its degrees
        // converted to FixedAngle, and a belt without one gets a null arc.
        var belts = sol.Belts.Select(f => new AsteroidFieldSpec(f.Seed, new Vec2(f.X, f.Y),
            f.RadiusAlong, f.RadiusAcross, f.AngleDegrees, f.Count, f.MinTonnes,
            f.MaxTonnes, f.Mix, 300, f.Arc is { } a
                ? new BeltArc(new Vec2(a.X, a.Y), a.Radius, FixedAngle.FromDegrees(a.FromDegrees),
                    FixedAngle.FromDegrees(a.SpanDegrees), a.HalfWidth, a.ClearOfStar) : null)).ToArray();
        // Sol is id 0 at the origin with depth 0 and security 1.0, owned by SolFaction, with no
        // phenomena and the "home" signature. Its final flag is true, while placeholders and Core
        // pass false.
        return new StarSystem(0, sol.Name, Vec2.Zero, sol.Star,
            Archetype.Hub, sol.SectorRadius, sol.StarKeepOut, 0, 1.0,
            SolFaction, bodies, belts, [], "home", true) with
        {
            Spectral = Classification.Sun,
        };
    }

    static SystemBody SolClassified(SystemBody b)
    {
        // Stations and classless bodies keep whatever classification they already carry.
        if (b.Kind == BodyKind.Station || b.Class == PlanetClass.None)
            return b;
        // Thermal class goes by name; any world not listed, such as the outer planets, is
        // HypoPsychro.
        var thermal = b.Name switch
        {
            "Mercury" or "Venus" => ThermalClass.HyperThermo,
            "Earth" => ThermalClass.Meso,
            "Luna" => ThermalClass.Psychro,
            _ => ThermalClass.HypoPsychro,
        };
        var size = Classification.SizeOf(b.Class, b.Radius);
        // Only planets can be Sudarsky I, and only when their class is a hydrogen giant, so moons
        // get None.
        return b with
        {
            Thermal = thermal,
            Size = size,
            Sudarsky = b.Kind == BodyKind.Planet && Classification.IsHydrogenGiant(b.Class)
                ? SudarskyClass.I : SudarskyClass.None,
        };
    }

    /// <summary>A system beyond the core ring, generated on first touch from
    /// a frontier-salted stream under the given rules.</summary>
    internal static StarSystem Frontier(
        uint id, SolData.CoreStar star, Vec2 mapAt, int depth, ulong seed,
        FrontierRules rules) => Core(id, star, mapAt, depth, seed, 0, rules);

    /// <summary>One entry-region system on its authored grid slot, generated
    /// from a frontier-salted stream under the given rules.</summary>
    internal static StarSystem Region(
        uint id, SolData.CoreStar star, Vec2 mapAt, int depth, ulong seed,
        FrontierRules rules) => Core(id, star, mapAt, depth, seed, 0, rules);

    /// <summary>One core star. A single stream per system, in a
    /// system-specific order, from a seed no other system shares.</summary>
    static StarSystem Core(uint id, SolData.CoreStar star, Vec2 mapAt, int depth, ulong seed, int attempt,
        FrontierRules? frontier = null)
    {
        // For core stars, the seed is XORed with a per-id product and with attempt in the top
        // byte; attempt 0 leaves the stream as a function of seed and id alone. Frontier streams
        // ignore attempt and use the salt instead. The id + 1 factor keeps id 0 from multiplying
        // the salt to zero and drawing on the bare seed.
        var rng = frontier is null
            ? new SplitMix(seed ^ (0x9E3779B97F4A7C15UL * (id + 1)) ^ ((ulong)attempt << 56))
            : new SplitMix(seed ^ ((frontier.Salt == 0 ? FrontierSalt : frontier.Salt)
                * (id + 1)));
        var cls = star.Star;
        var tags = star.Tags;
        var remnant = frontier?.Remnant;
        // A magnetar's flare clears everything; relaxing the separation rule
        // must not put a world in its exclusion zone.
        var magnetarClear = remnant == "magnetar" ? MagnetarClearance : 0;

        // 25% of sectors are 18,000 and 60% are 27,000. The other 15% spend a second draw to land
        // between 40,000 and 60,000 in steps of 1,000; 0.9 then 0.5 gives 40,000 + 10 × 1,000 =
        // 50,000. Only large sectors use that second draw.
        var typical = rng.NextDouble();
        var sectorRadius = typical < 0.25 ? 18_000d : typical < 0.85 ? 27_000d : 40_000d + Math.Floor(rng.NextDouble() * 21) * 1_000;

        // The star's keep-out grows with its class.
        var keepOut = cls switch
        {
            StarClass.O or StarClass.B or StarClass.A or StarClass.F => 5_000d + Math.Floor(rng.NextDouble() * 11) * 100,
            StarClass.G or StarClass.K => 4_000d + Math.Floor(rng.NextDouble() * 11) * 100,
            StarClass.Giant => 8_000d + Math.Floor(rng.NextDouble() * 41) * 100,
            StarClass.BlackHole => 12_000d + Math.Floor(rng.NextDouble() * 81) * 100,
            _ => 3_000d + Math.Floor(rng.NextDouble() * 11) * 100,
        };

        // The archetype draw happens before the overrides, so forcing ColdDark or TwinSuns does
        // not change the position of any later draw.
        var archetype = ChooseArchetype(ref rng, cls, tags);
        // A starless cell has nothing to light a disk; an eclipsing binary
        // always reads as twin suns.
        if (cls == StarClass.Starless)
            archetype = Archetype.ColdDark;
        if (frontier?.Later == "eclipsing_binary")
            archetype = Archetype.TwinSuns;
        var (bandLow, bandHigh) = PlanetRange(cls);
        // A system's theme settles its population before it is placed; the
        // class still decides what each slot brings.
        int floor, ceil;
        switch (archetype)
        {
            case Archetype.DimStar or Archetype.ColdDark:
                (floor, ceil) = (0, 2);
                break;
            case Archetype.BareSystem:
                (floor, ceil) = (1, 3);
                break;
            case Archetype.LoneGiant:
                (floor, ceil) = (1, 1);
                break;
            case Archetype.WorkingSystem:
                (floor, ceil) = (3, 7);
                break;
            case Archetype.TwinSuns:
                (floor, ceil) = (2, 6);
                break;
            case Archetype.GiantsCourt or Archetype.LivingWorld:
                (floor, ceil) = (Math.Max(2, bandLow), Math.Max(3, bandHigh));
                break;
            default:
                (floor, ceil) = (bandLow, bandHigh);
                break;
        }

        // The count is drawn uniformly from the class band and then clamped into the archetype's
        // range. An M star (0–6) drawing 1 as a WorkingSystem (3–7) gets 3. Math.Max keeps Clamp's
        // minimum from going above its maximum.
        var planetCount = Math.Clamp(bandLow + (int)(rng.NextDouble() * (bandHigh - bandLow + 1)), floor, Math.Max(floor, ceil));
        // Pinned planet orders start at 1. Raising planetCount to the highest pinned order makes
        // sure the loop reaches every pinned slot.
        var pinned = star.Planets ?? [];
        var pinnedCount = pinned.Length == 0 ? 0 : pinned.Max(p => p.Order);
        planetCount = Math.Max(planetCount, pinnedCount);

        // Bodies
        var bodies = new List<SystemBody>();
        var belts = new List<AsteroidFieldSpec>();
        // Id 0 is the star, so bodies are numbered from 1 in the order they are added: planets
        // first, then moons, then stations.
        var nextId = 1u; // .0 is the star
        // The first orbit starts 2,000–2,900 past the keep-out, plus the magnetar clearance when
        // there is one.
        var orbit = keepOut + magnetarClear + 2_000 + Math.Floor(rng.NextDouble() * 10) * 100;
        var luminosity = Luminosity(cls);

        var planets = new List<SystemBody>();
        for (var order = 0; order < planetCount; order++)
        {
            // Planets stop once the orbit passes 90% of the sector radius, unless a pinned slot is
            // still ahead, so fewer than planetCount planets can appear.
            if (orbit > sectorRadius * 0.9 && order >= pinnedCount)
                break;
            var cand = Band(orbit, luminosity);
            // The class draw is always made, even when an archetype or pin then replaces it, so
            // the stream advances by the same amount in every case.
            var drawn = PlanetClassFor(ref rng, cand, cls);
            // A lone giant is hot in bands 0–1 and an ordinary giant farther out.
            if (archetype == Archetype.LoneGiant)
                drawn = cand <= 1 ? PlanetClass.HotGiant : PlanetClass.Giant;
            // On the last slot of a giants' court, a cold giant is forced in if no giant has
            // appeared yet. If the loop breaks early, this slot is never reached.
            if (archetype == Archetype.GiantsCourt && order == planetCount - 1
                && !planets.Any(p => IsGiant(p.Class)))
                drawn = PlanetClass.ColdGiant;

            // Pinned slots override the drawn class.
            foreach (var pin in pinned)
                if (pin.Order == order + 1)
                    drawn = pin.Class;
            // The radius is drawn after any pin has been applied, so it matches the final class.
            var radius = PlanetRadius(ref rng, drawn);

            // The low 16 bits give an angle in FixedAngle units, 65,536 to a turn.
            var angle = (int)(rng.Next() & 0xFFFF);
            var pos = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * orbit;
            // Because of the short-circuit, only giants draw for rings, at 30% for ice giants and
            // 45% for the others; other worlds skip this draw.
            var rings = IsGiant(drawn) && rng.NextDouble() < (drawn == PlanetClass.IceGiant ? 0.30 : 0.45);

            var planet = new SystemBody(nextId++, star.Name + " " + Roman(order + 1), BodyKind.Planet,
                drawn, Snap(pos), radius, true, 0, rings);
            planets.Add(planet);
            // Each orbit grows by a factor of 1.3 to 1.9 in steps of 0.1. A 6,000 orbit with a
            // draw of 0.35 gives floor(2.45)=2, so the factor is 1.5 and the next orbit is 9,000.
            orbit *= 1.3 + Math.Floor(rng.NextDouble() * 7) / 10;
        }

        // If a living world has no garden, the planet whose band is nearest to 2 becomes one,
        // lowest id on ties, with a radius of at least 600. Its position stays as it was.
        if (archetype == Archetype.LivingWorld && planets.Count > 0)
        {
            if (!planets.Any(p => p.Class == PlanetClass.Garden))
            {
                var target = planets.OrderBy(p => Math.Abs(Band(p.Position.Length, luminosity) - 2))
                    .ThenBy(p => p.Id).First();
                var idx = planets.IndexOf(target);
                planets[idx] = target with
                {
                    Class = PlanetClass.Garden,
                    Radius = Math.Max(target.Radius, 600),
                };
            }
        }

        // Giants get 1–3 moons, or 1–4 in a giants' court; other planets have a 30% chance of one
        // moon. Either way the count takes a single draw.
        foreach (var planet in planets)
        {
            bodies.Add(planet);
            var moons = IsGiant(planet.Class) ? 1 + (int)(rng.NextDouble() * (archetype == Archetype.GiantsCourt ? 4 : 3)) : rng.NextDouble() < 0.3 ? 1 : 0;
            for (var m = 0; m < moons; m++)
            {
                var mAngle = (int)(rng.Next() & 0xFFFF);
                // Moon m orbits 900 + 700·m plus 0–400 beyond the planet's surface, so successive
                // moons sit on widening rings.
                var mOrbit = planet.Radius + 900 + m * 700 + Math.Floor(rng.NextDouble() * 5) * 100;
                var mPos = planet.Position + new Vec2(FixedAngle.Cos(mAngle), FixedAngle.Sin(mAngle)) * mOrbit;
                var cc = planet.Position;
                // Moon class depends on the planet's distance divided by luminosity. A planet at
                // 30,000 around a star of luminosity 2 gives 15,000, which is over 14,000, so its
                // moons are ice.
                var mClass = cc.Length / luminosity > 14_000 ? PlanetClass.Ice : PlanetClass.Rock;
                var mRadius = 120 + Math.Floor(rng.NextDouble() * 19) * 10;
                // A moon whose edge falls within 500 of the keep-out is reflected through its
                // planet to the far side.
                mPos = ClearOfStar(mPos, planet.Position, mRadius, keepOut);
                // Moons take the planet's name plus a letter: a, b, c and so on.
                bodies.Add(new SystemBody(nextId++, $"{planet.Name} {(char)('a' + m)}", BodyKind.Moon,
                    mClass, Snap(mPos), mRadius, true, planet.Id));
            }
        }

        // An unsettled frontier system rolls once against its station chance;
        // elsewhere a hub gets two, a dim or dark system a coin flip, and the
        // rest one.
        int stations;
        // An unsettled frontier system makes one draw, with odds equal to the station chance
        // scaled by archetype unless Exact is set. A chance of 0.3 becomes 0.6 for a hub, so at
        // most one outpost appears.
        if (frontier is { Settled: false })
        {
            var f = frontier;
            var dial = rng.NextDouble();
            var want = f.StationChance * (f.Exact ? 1.0
                : archetype == Archetype.Hub ? 2.0
                : archetype == Archetype.DimStar || archetype == Archetype.ColdDark ? 0.5 : 1.0);
            stations = dial < want ? 1 : 0;
        }
        else
        {
            // Exact frontier rules fix the count with no draw. Otherwise a dim or dark system
            // flips a coin, which is the only case here that spends a draw.
            stations = frontier is { Exact: true }
                ? archetype == Archetype.Hub ? 2 : 1
                : archetype == Archetype.Hub
                    ? 2
                    : archetype == Archetype.DimStar || archetype == Archetype.ColdDark
                        ? rng.NextDouble() < 0.5 ? 1 : 0
                        : 1;
        }

        // Pulsars and microquasars end with no stations, but the draws above have already been
        // made, so the stream advances as it would without the remnant.
        if (remnant == "pulsar" || remnant == "microquasar")
            stations = 0;
        // Core systems and settled frontier systems get "Station"; unsettled frontier systems get
        // "Outpost".
        var stationName = frontier is null || frontier.Settled ? "Station" : "Outpost";
        // Stations go to the most habitable planets first.
        var posts = planets.OrderBy(p => Habitability(p.Class)).ThenBy(p => p.Id).ToList();
        // Station s goes to the s-th most habitable planet. A direction is drawn for every
        // station, whether or not it has a host.
        for (var s = 0; s < stations; s++)
        {
            var sAngle = (int)(rng.Next() & 0xFFFF);
            var sDir = new Vec2(FixedAngle.Cos(sAngle), FixedAngle.Sin(sAngle));
            if (s < posts.Count)
            {
                var host = posts[s];
                // The station sits 900 beyond the host's surface, reflected through the host if it
                // would come too near the star.
                var stationPos = ClearOfStar(host.Position + sDir * (host.Radius + 900), host.Position, 150, keepOut);
                bodies.Add(new SystemBody(nextId++, host.Name + " " + stationName, BodyKind.Station,
                    PlanetClass.None, Snap(stationPos), 150, true, host.Id));
            }
            else
            {
                // Stations with no host are spread out on rings at keep-out + 2,500 + 1,500·s. The
                // first takes the plain name and the second, at +4,000, is "… Station II".
                bodies.Add(new SystemBody(nextId++, s == 0 ? star.Name + " " + stationName
                        : $"{star.Name} {stationName} {Roman(s + 1)}",
                    BodyKind.Station, PlanetClass.None, Snap(sDir * (keepOut + magnetarClear + 2_500 + s * 1_500)), 150, true));
            }
        }

        // Working systems get 1–2 belts, motherlodes 2–4, and any other system has a 30% chance of
        // one.
        var beltCount = archetype switch
        {
            Archetype.WorkingSystem => 1 + (int)(rng.NextDouble() * 2),
            Archetype.Motherlode => 2 + (int)(rng.NextDouble() * 3),
            _ => rng.NextDouble() < 0.3 ? 1 : 0,
        };
        for (var i = 0; i < beltCount; i++)
        {
            // Belt i sits at 55% + 10%·i of the smaller of the outermost orbit and 85% of the
            // sector, plus 0–900. An orbit of 40,000 in a 27,000 sector gives 22,950 × 0.55 ≈
            // 12,623.
            var orbitDist = Math.Min(orbit, sectorRadius * 0.85) * (0.55 + 0.1 * i) + Math.Floor(rng.NextDouble() * 10) * 100;
            var bAngle = (int)(rng.Next() & 0xFFFF);
            var dir = new Vec2(FixedAngle.Cos(bAngle), FixedAngle.Sin(bAngle));
            // Raw iron and nickel weights run 2–6 and copper 1–2, or 1–4 in a motherlode. They are
            // normalised later.
            var iron = 2 + (int)(rng.NextDouble() * 5);
            var nickel = 2 + (int)(rng.NextDouble() * 5);
            var copper = 1 + (int)(rng.NextDouble() * (archetype == Archetype.Motherlode ? 4 : 2));
            // The belt seed is the only main-stream draw that Tailings and BeltMix depend on; each
            // opens a side stream from it.
            var beltSeed = rng.Next();
            var beltA = 800 + Math.Floor(rng.NextDouble() * 7) * 100;
            var beltB = 350 + Math.Floor(rng.NextDouble() * 6) * 50;
            var beltMin = archetype == Archetype.Motherlode ? 100 : 60 + (int)(rng.NextDouble() * 3) * 10;
            // The centre is pushed out to at least keep-out + the longer belt radius + 500, so the
            // belt stays off the star.
            var centre = Snap(dir * Math.Max(orbitDist, keepOut + Math.Max(beltA, beltB) + 500));
            var cl = centre.Length;
            // phi is half the arc's span: belt length over centre distance in radians, capped at
            // 0.9π and converted at 32,768 units per π. A 1,000 belt at 10,000 gives 0.1 rad,
            // about 1,043 units.
            var phi = (int)Math.Round(Math.Min(0.9 * Math.PI, beltA / cl) * 32768.0 / Math.PI);
            // Only unsettled frontier belts can be tailings, and the roll comes from the belt's
            // own stream.
            var tailings = frontier is { Settled: false } && Tailings(beltSeed, archetype);
            // The heading is the bearing plus 90°, so the field lies along its ring. Tailings
            // belts get a lighter tonnage range and a pure iron–nickel mix.
            belts.Add(new AsteroidFieldSpec(beltSeed, centre, beltA, beltB,
                (int)Math.Round(FixedAngle.ToDegrees(bAngle) + 90) % 360,
                beltMin, tailings ? 10 : 20, tailings ? 120 : 300,
                tailings ? [iron / (double)(iron + nickel), nickel / (double)(iron + nickel)]
                    : BeltMix(iron, nickel, copper, beltSeed, Band(centre.Length, luminosity), planets, archetype),
                300, new BeltArc(Vec2.Zero, cl, bAngle - phi, 2 * phi, beltB, 0.0),
                tailings));
        }

        // The sector grows to hold everything laid in it.
        var telling = bodies.Select(b => b.Position.Length + b.Radius)
            .Concat(belts.Select(f => f.Centre.Length + f.RadiusAlong))
            .DefaultIfEmpty(0)
            .Max();

        // The sector reaches the farthest edge plus 3,000, rounded up to a whole thousand: an edge
        // at 31,250 gives 34,250, which becomes 35,000. DefaultIfEmpty lets Max work when nothing
        // was laid.
        sectorRadius = Math.Max(sectorRadius, Math.Ceiling((telling + 3_000) / 1000) * 1000);

        // The remnant and a flare tag claim their places first, so together they can use up the
        // two-phenomenon cap before the catalogue is read.
        var phen = new List<string>();
        if (remnant is not null)
            phen.Add(remnant);
        if (tags.Contains("flare"))
            phen.Add("flare_star");
        foreach (var p in Phenomena.Catalogue)
        {
            // Once two phenomena are held, every later entry is skipped without a draw. Grazers
            // can only follow a nebula or comet tail drawn earlier in catalogue order.
            if (p.Later || p.Elder || phen.Count >= 2 || phen.Contains(p.Id) || p.Family == "dead stars" || p.Tier >= 5)
                continue;
            if (p.Requires is { } req && req != cls)
                continue;
            if (p.Id == "grazers" && !phen.Any(x => x is "glowing_nebula" or "dark_nebula" or "comet_tail"))
                continue;

            // Draw order is catalogue order: the stream is unchanged for systems that take none.
            if (rng.NextDouble() < Phenomena.Chance(p.Tier))
                phen.Add(p.Id);
        }

        // A drawn micro black hole gets a site of its own unless one is pinned.
        var sites = new List<PhenomenonSite>();
        // Pinned sites are copied into a new list so that adding a generated site leaves the
        // star's own array alone.
        var wanted = (star.Sites ?? []).ToList();
        if (phen.Contains("micro_black_hole") && wanted.All(p => p.Phenomenon != "micro_black_hole"))
        {
            // A generated micro black hole sits at half the sector radius on a bearing of id × 37
            // mod 360 degrees; id 5 gives 185°.
            wanted.Add(new("micro_black_hole", Math.Round(sectorRadius * 0.5), (double)(id * 37 % 360)));
        }

        // The undertow clears by its own well's proximity radius and every other site by the
        // teaching well's. Inserting at the front makes a pinned phenomenon the one Signature
        // names, and the sector then grows past the site's reach.
        foreach (var pin in wanted)
        {
            var proximity = pin.Phenomenon == "the_undertow"
                ? GravityWell.Undertow(default).ProximityRadius
                : GravityWell.Teaching(default).ProximityRadius;
            var site = PlaceSite(pin, bodies, belts, proximity);
            sites.Add(site);
            if (!phen.Contains(pin.Phenomenon))
                phen.Insert(0, pin.Phenomenon);
            sectorRadius = Math.Max(sectorRadius,
                Math.Ceiling((site.Position.Length + proximity + 3_000) / 1000) * 1000);
        }

        // A nebula or dust lanes turns a working system cloudy. Any phenomenon of tier 3 or more,
        // pinned ones included, overrides that with Showpiece.
        if (phen.Any(x => x is "glowing_nebula" or "dark_nebula" or "dust_lanes")
            && archetype == Archetype.WorkingSystem)
            archetype = Archetype.Cloudy;
        if (phen.Any(x => Phenomena.Find(x).Tier >= 3))
            archetype = Archetype.Showpiece;

        // AddLater runs after the sites, so its ring and dust-lane changes come on top of the
        // pinned layout.
        var later = frontier?.Later;
        if (later is not null)
            AddLater(later, phen, bodies);

        // Security falls with depth unless the frontier fixes it.
        var security = frontier?.Security ?? Math.Round(1.0 - 0.05 * depth, 2);
        // Nothing in an unsettled frontier system is protected.
        if (frontier is { Settled: false })
            for (var b = 0; b < bodies.Count; b++)
                bodies[b] = bodies[b] with { Protected = false };
        // Only frontier systems roll a strange star.
        var strange = frontier is null ? StrangeKind.None
            : ApplyStrange(id, star.Name, cls, archetype, security,
                phen, bodies, belts, sites, ref sectorRadius, keepOut);

        // ApplyStrange can add protected bodies, so an unsettled frontier system clears protection
        // a second time after it.
        if (frontier is { Settled: false })
            for (var b = 0; b < bodies.Count; b++)
                if (bodies[b].Protected)
                    bodies[b] = bodies[b] with { Protected = false };

        // A bare frontier system with nothing to offer may be left as an empty
        // void, drawn from its own stream so no other draw shifts.
        var emptyVoid = frontier is { Exact: true } && !frontier.Settled
            && strange == StrangeKind.None && phen.Count == 0 && sites.Count == 0
            && remnant is null && later is null
            && archetype is Archetype.DimStar or Archetype.BareSystem or Archetype.ColdDark or Archetype.LoneGiant
            && !bodies.Any(b => b.Kind == BodyKind.Station)
            && new SplitMix(seed ^ 0x564F4944UL ^ (id * 0x9E3779B97F4A7C15UL)).NextDouble() < VoidChance;
        // Sites and phenomena are already empty when this holds, so only bodies and belts need
        // clearing. As ColdDark, the system signs "cold and dark".
        if (emptyVoid)
        {
            bodies.Clear();
            belts.Clear();
            archetype = Archetype.ColdDark;
        }

        // A strange kind's own signature is used only when there are no phenomena for Signature to
        // name.
        var signature = strange != StrangeKind.None && phen.Count == 0
            ? StrangeKinds.Signature(strange) : Signature(archetype, bodies, phen, tags);

        // Last: the pass only reads what is laid, and every draw above keeps
        // its order.
        Classification.Classify(bodies, luminosity);

        // The spectral draw is keyed to class, seed and id, not to attempt, so it stays the same
        // across fingerprint retries.
        return new StarSystem(id, star.Name, mapAt, cls, archetype, sectorRadius, keepOut, depth, security,
            frontier?.Faction ?? SolFaction, bodies, belts, phen, signature, false) with { Sites = sites, Spectral = Classification.Draw(cls, seed, id) };
    }

    /// <summary>Adds a later phenomenon with what the sector needs for it to
    /// read: rings on the largest planet for the static chorus, a moon for the
    /// flux tube, dust lanes for the spears.</summary>
    static void AddLater(string later, List<string> phenomena, List<SystemBody> bodies)
    {
        // Planets are sorted by size, largest first, with id breaking ties, so the choice of host
        // is repeatable.
        var host = bodies.Where(b => b.Kind == BodyKind.Planet)
            .OrderByDescending(b => b.Radius).ThenBy(b => b.Id).ToList();
        switch (later)
        {
            case "static_chorus":
                // With no planet to carry rings, the method returns without adding the static
                // chorus at all.
                if (host.Count == 0)
                    return;
                var near = host[0];
                // The largest planet gets rings, replaced in place at its index in the body list.
                bodies[bodies.IndexOf(near)] = near with { Rings = true };
                break;
            case "flux_tube":
            {
                // The flux tube is added only if some planet has a moon. Otherwise the method
                // returns before adding it.
                var moonly = host.Where(p => bodies.Any(m => m.Kind == BodyKind.Moon && m.Parent == p.Id));
                if (!moonly.Any())
                    return;
                break;
            }
            case "herbig_spears":
                // Dust lanes go in ahead of the spears, and only if they are not already present.
                if (!phenomena.Contains("dust_lanes"))
                    phenomena.Add("dust_lanes");
                break;
        }

        // Reached only by cases that did not return early, so a later phenomenon is listed only
        // where its requirement is met.
        phenomena.Add(later);
    }

    /// <summary>A pinned site at its pinned bearing and distance, nudged the
    /// way a generated body is so the two never sit on one point.</summary>
    static PhenomenonSite PlaceSite(SolData.SiteData pin, List<SystemBody> bodies,
        List<AsteroidFieldSpec> belts, double proximity)
    {
        // A site must stay clear of every body edge and belt reach by its proximity radius plus
        // 2,000.
        var clear = proximity + 2_000;
        var at = default(Vec2);
        // The site keeps its pinned distance and turns in 15° steps, 24 of them covering the full
        // circle. If none is clear, the last bearing tried, 345° past the pin, is kept.
        for (var step = 0; step < 24; step++)
        {
            var angle = FixedAngle.FromDegrees(pin.BearingDegrees + step * 15);
            at = Snap(new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * pin.Distance);
            var p = at;
            if (bodies.All(b => (b.Position - p).Length >= b.Radius + clear)
                && belts.All(f => (f.Centre - p).Length >= f.RadiusAlong + clear))
                break;
        }

        return new PhenomenonSite(pin.Phenomenon, at);
    }

    // Weights calibrated for the new distribution: working biased, hubs/starless rare.
    private static Archetype ChooseArchetype(ref SplitMix rng, StarClass cls, string[] tags)
    {
        // One roll decides every branch. A binary tag gives twin suns 80% of the time; a neutron
        // star or black hole is a hub 20% of the time.
        var roll = rng.NextDouble();
        if (tags.Contains("binary"))
            return roll < 0.8 ? Archetype.TwinSuns : Archetype.CrowdedSky;
        if (cls is StarClass.NeutronStar or StarClass.BlackHole)
            return roll < 0.2 ? Archetype.Hub : Archetype.ColdDark;

        // For M stars the weights total 99 and for others 84. For a non-M star, a roll of 0.5
        // gives pick 42; taking away 30 for working and 0 for dim leaves 12, which is past bare's
        // 10 and then below motherlode's 8 once reduced to 2, so the result is Motherlode.
        var options = new[]
        {
            (Archetype.WorkingSystem, 30.0),
            (Archetype.DimStar, cls == StarClass.M ? 15.0 : 0.0),
            (Archetype.BareSystem, 10.0),
            (Archetype.Motherlode, 8.0),
            (Archetype.Scatter, 8.0),
            (Archetype.Cloudy, 8.0),
            (Archetype.LoneGiant, 3.0),
            (Archetype.LivingWorld, 10.0),
            (Archetype.GiantsCourt, 7.0),
        };
        var total = options.Sum(t => t.Item2);
        var pick = roll * total;
        foreach (var (a, weight) in options)
        {
            if (pick < weight)
                return a;
            pick -= weight;
        }

        // Reached only if pick never falls below a weight, which rounding at the very top of the
        // roll could cause.
        return Archetype.WorkingSystem;
    }

    /// <summary>
    /// The first value is the smallest planet count and the second the largest; any class not
    /// listed falls back to 1–3.
    /// </summary>
    private static (int Min, int Max) PlanetRange(StarClass cls) => cls switch
    {
        StarClass.M => (0, 6),
        StarClass.K => (1, 8),
        StarClass.G => (1, 9),
        StarClass.F => (1, 8),
        StarClass.A => (0, 6),
        StarClass.B => (0, 4),
        StarClass.O => (0, 2),
        StarClass.BrownDwarf => (0, 4),
        StarClass.Giant => (0, 5),
        StarClass.WhiteDwarf => (0, 3),
        StarClass.NeutronStar => (0, 3),
        StarClass.BlackHole => (0, 4),
        _ => (1, 3),
    };

    private static double Luminosity(StarClass cls) => StarLight.Luminosity(cls);

    /// <summary>Whether a frontier belt is worked-out tailings: a quarter of
    /// working and motherlode belts, a tenth of the rest. Drawn from the
    /// belt's own stream, so no surrounding draw depends on the outcome.</summary>
    public static bool Tailings(ulong beltSeed, Archetype archetype)
    {
        // The belt seed is mixed with its own constant, so this roll is repeatable from the belt
        // seed alone and draws nothing from the system stream.
        var rng = new SplitMix(beltSeed ^ 0x5441494C494EUL);
        var keep = archetype is Archetype.WorkingSystem or Archetype.Motherlode ? 0.25 : 0.10;
        return rng.NextDouble() < keep;
    }

    private static double[] BeltMix(int iron, int nickel, int copper, ulong beltSeed, int band,
        List<SystemBody> planets, Archetype archetype)
    {
        // A side stream of its own keeps these draws out of the system stream.
        var total = (double)(iron + nickel + copper);
        // A second stream, so the main stream's draws are untouched.
        var rng = new SplitMix(beltSeed ^ 0x4D304F524553UL);
        // Weights are indexed by each ore's byte value. Add puts a random whole number from low to
        // high into one ore's slot.
        var w = new double[22];
        void Add(OreType ore, int low, int high)
            => w[(byte)ore] += low + (int)(rng.NextDouble() * (high - low + 1));

        // A desert world brings bauxite and silica on its own; without one, a 25% roll decides.
        // Carbon worlds or a cold-dark system bring carbon and phosphate rock.
        var drift = planets.Any(p => p.Class == PlanetClass.Desert) || rng.NextDouble() < 0.25;
        var stray = planets.Any(p => p.Class == PlanetClass.Carbon)
            || archetype == Archetype.ColdDark;
        if (drift)
        {
            Add(OreType.Bauxite, 2, 4);
            Add(OreType.SilicaSand, 1, 3);
        }

        if (stray)
        {
            Add(OreType.CarbonRock, 2, 4);
            Add(OreType.PhosphateRock, 1, 2);
        }
        // Band 0 belts add sulphur, and belts in band 3 or beyond add water and nitrogen ice.
        if (band == 0)
            Add(OreType.Sulphur, 1, 3);
        if (band >= 3)
        {
            Add(OreType.WaterIce, 2, 4);
            Add(OreType.NitrogenIce, 1, 3);
        }

        var extra = w.Sum();
        // With no extras, the mix is just the three base ores normalised.
        if (extra == 0)
            return [iron / total, nickel / total, copper / total];
        // Otherwise the first three slots take the raw base weights and every slot is divided by
        // the combined total. Iron 4, nickel 3, copper 1 with bauxite 3 and silica 2 gives a total
        // of 13, so iron is 4/13.
        w[0] = iron;
        w[1] = nickel;
        w[2] = copper;
        total += extra;
        for (var i = 0; i < w.Length; i++)
            w[i] /= total;
        return w;
    }

    private static int Band(double orbit, double luminosity) => StarLight.Band(orbit, luminosity);

    /// <summary>One weighted draw from the band's class table; luminous A and
    /// B stars add toxic worlds.</summary>
    private static PlanetClass PlanetClassFor(ref SplitMix rng, int band, StarClass cls)
    {
        // Toxic greenhouse worlds carry zero weight unless the star is A or B.
        var luminous = cls is StarClass.A or StarClass.B;
        (PlanetClass, double)[] odds;
        switch (band)
        {
            case 0: odds = [(PlanetClass.Desert, 25), (PlanetClass.Eyeball, 20), (PlanetClass.Carbon, 15), (PlanetClass.Rock, 15), (PlanetClass.Shattered, 15), (PlanetClass.PuffyGiant, 5), (PlanetClass.HotGiant, 5)]; break;
            case 1: odds = [(PlanetClass.Eyeball, 25), (PlanetClass.Lava, 25), (PlanetClass.Rock, 15), (PlanetClass.Ocean, 15), (PlanetClass.Steam, 10), (PlanetClass.WarmGiant, 5), (PlanetClass.ToxicGreenhouse, luminous ? 5 : 0)]; break;
            case 2: odds = [(PlanetClass.Eyeball, 15), (PlanetClass.WarmGiant, 15), (PlanetClass.Lava, 15), (PlanetClass.Ocean, 15), (PlanetClass.Garden, 15), (PlanetClass.Ice, 10), (PlanetClass.ToxicGreenhouse, luminous ? 10 : 0), (PlanetClass.MiniNeptune, 5)]; break;
            case 3: odds = [(PlanetClass.Frozen, 30), (PlanetClass.MiniNeptune, 25), (PlanetClass.Eyeball, 15), (PlanetClass.Methane, 15), (PlanetClass.Ocean, 10), (PlanetClass.PuffyGiant, 5)]; break;
            default: odds = [(PlanetClass.MiniNeptune, 35), (PlanetClass.Methane, 30), (PlanetClass.Frozen, 15), (PlanetClass.Eyeball, 15), (PlanetClass.Cryo, 5)]; break;
        }

        // Weighted pick over the band's table. In band 3 (total 100), a pick of 42 passes Frozen's
        // 30 and lands in MiniNeptune with 12 left.
        var total = odds.Sum(t => t.Item2);
        var pick = rng.NextDouble() * total;
        foreach (var (c, w) in odds)
        {
            if (pick < w)
                return c;
            pick -= w;
        }

        // Reached only when rounding carries the pick past the last weight.
        return odds[0].Item1;
    }

    /// <summary>
    /// MiniNeptune is not a giant here, so it gets no rings and at most one moon.
    /// </summary>
    private static bool IsGiant(PlanetClass c) => c is PlanetClass.HotGiant or PlanetClass.PuffyGiant
        or PlanetClass.WarmGiant or PlanetClass.Giant or PlanetClass.ColdGiant or PlanetClass.IceGiant;

    /// <summary>One uniform draw, so every consumer of the stream keeps its
    /// stride; the range follows the class.</summary>
    private static double PlanetRadius(ref SplitMix rng, PlanetClass c)
    {
        // Giants draw 1,200–2,000, mini-Neptunes and ice giants 900–1,300, and everything else
        // 350–800, all in steps of 10. For giants that is 81 steps, so a draw of 0.5 gives 1,200 +
        // 40 × 10 = 1,600.
        int lo, hi;
        switch (c)
        {
            case PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.WarmGiant or PlanetClass.Giant or PlanetClass.ColdGiant: (lo, hi) = (1_200, 2_000); break;
            case PlanetClass.MiniNeptune or PlanetClass.IceGiant: (lo, hi) = (900, 1_300); break;
            default: (lo, hi) = (350, 800); break;
        }

        return lo + Math.Floor(rng.NextDouble() * ((hi - lo) / 10 + 1)) * 10;
    }

    /// <summary>
    /// Lower is more habitable. Station placement sorts by this value, then by id.
    /// </summary>
    private static int Habitability(PlanetClass c) => c switch
    {
        PlanetClass.Garden => 0, PlanetClass.Ocean => 1, PlanetClass.Eyeball => 2,
        PlanetClass.Desert => 3, PlanetClass.Rock => 4, PlanetClass.Giant or PlanetClass.ColdGiant => 5, _ => 6,
    };

    /// <summary>
    /// The first phenomenon's nickname wins. Companion tags come next, and only then the archetype.
    /// </summary>
    private static string Signature(Archetype a, List<SystemBody> bodies, List<string> phenomena, string[] tags)
    {
        // The phenomenon's own nickname.
        if (phenomena.Count > 0)
            return Phenomena.Find(phenomena[0]).Nickname;

        if (tags.Contains("whitedwarf"))
            return "white dwarf companion";
        if (tags.Contains("browndwarf"))
            return "brown dwarf companion";

        // The rings arm comes after the six named archetypes, so a ringed lone giant, bare or dim
        // system reads "ringed giant".
        return a switch
        {
            Archetype.TwinSuns => "twin suns",
            Archetype.CrowdedSky => "crowded sky",
            Archetype.LivingWorld => "garden world",
            Archetype.GiantsCourt => "giant's court",
            Archetype.Motherlode => "rich belts",
            Archetype.Hub => "busy hub",
            _ when bodies.Any(b => b.Rings) => "ringed giant",
            Archetype.LoneGiant => "lone giant",
            Archetype.ColdDark => "cold and dark",
            Archetype.DimStar => "dim star",
            Archetype.BareSystem => "bare rock",
            Archetype.Scatter => "debris haze",
            _ => "working system",
        };
    }

    /// <summary>
    /// Numbers above ten are written as plain digits.
    /// </summary>
    private static string Roman(int n) => n switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        6 => "VI",
        7 => "VII",
        8 => "VIII",
        9 => "IX",
        10 => "X",
        _ => n.ToString(),
    };

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 snaps to 2 and 3.5 to 4.
    /// </summary>
    private static Vec2 Snap(Vec2 p) => new(Math.Round(p.X), Math.Round(p.Y));

    /// <summary>A child body that would fall inside the star's keep-out is
    /// mirrored to the far side of its parent.</summary>
    private static Vec2 ClearOfStar(Vec2 p, Vec2 parent, double radius, double keepOut)
        => p.Length - radius < keepOut + 500
            ? parent * 2 - p
            : p;

    /// <summary>
    /// Rejection sampling in the unit disc, leaving out a small core near the centre, gives an even
    /// spread of directions. Each try takes two draws, so how many draws a placement uses varies.
    /// </summary>
    private static Vec2 RandomUnit(ref SplitMix rng)
    {
        while (true)
        {
            var x = rng.NextDouble() * 2 - 1;
            var y = rng.NextDouble() * 2 - 1;
            var len = x * x + y * y;
            if (len > 0.01 && len <= 1)
            {
                var l = Math.Sqrt(len);
                return new Vec2(x / l, y / l);
            }
        }
    }

    /// <summary>Rolls the system's strange-star kind and remakes the sector
    /// to fit it, each remaking from its own stream.</summary>
    private static StrangeKind ApplyStrange(uint id, string name, StarClass cls, Archetype archetype,
        double security, List<string> phenomena, List<SystemBody> bodies, List<AsteroidFieldSpec> belts,
        List<PhenomenonSite> sites, ref double sectorRadius, double keepOut)
    {
        // The pick is keyed to id and name, not to the system stream, so it does not move any draw
        // made in Core.
        var drawn = StrangeKinds.Pick(id, name, cls, archetype, phenomena, security);
        if (drawn == StrangeKind.None)
            return drawn;

        // New bodies take ids after the highest one already used.
        var extra = bodies.Count == 0 ? 1u : bodies.Max(b => b.Id) + 1;
        switch (drawn)
        {
            case StrangeKind.WideBinary or StrangeKind.Trinary or StrangeKind.Quad:
                FarNeighbourhood(id, name, drawn, bodies, belts, ref sectorRadius, extra, keepOut);
                break;
            case StrangeKind.RemnantCentred:
                Survivors(id, bodies, belts, sectorRadius, keepOut);
                break;
            case StrangeKind.GlobularCluster:
                Thin(bodies);
                break;
            case StrangeKind.Grinder or StrangeKind.Cinder or StrangeKind.RubbleSea:
                RockChoked(id, drawn, bodies, belts, phenomena, sectorRadius, keepOut);
                break;
            case StrangeKind.CometCloud:
                // A comet cloud adds the comet tail and makes the sector at least 18,000 beyond
                // the keep-out, rounded up to a thousand.
                if (!phenomena.Contains("comet_tail"))
                    phenomena.Add("comet_tail");
                sectorRadius = Math.Max(sectorRadius, Math.Ceiling((keepOut + 18_000) / 1000) * 1000);
                break;
            case StrangeKind.OrphanMoons:
                OrphanMoons(id, name, bodies, belts, ref sectorRadius, keepOut);
                break;
            case StrangeKind.SleepingHole:
                // The worlds and belts go; a dormant hole sits mid-sector with
                // five rubble arcs around it.
                StripWorlds(bodies);
                belts.Clear();
                // The dormant hole uses the same half-radius distance and id × 37 bearing as a
                // generated micro black hole.
                var dormant = new SolData.SiteData("dormant_black_hole", Math.Round(sectorRadius * 0.5), (double)(id * 37 % 360));
                var dormantProximity = GravityWell.Teaching(default).ProximityRadius;
                var dormantSite = PlaceSite(dormant, bodies, belts, dormantProximity);
                sites.Add(dormantSite);
                phenomena.Insert(0, "dormant_black_hole");
                // The five rubble arcs ride a ring 900 beyond the hole's proximity radius.
                var dormantArc = dormantProximity + 900;
                sectorRadius = Math.Max(sectorRadius,
                    Math.Ceiling((dormantSite.Position.Length + dormantArc + 3_500) / 1000) * 1000);
                // A stream keyed to the id alone lays out the arcs.
                var dstream = new SplitMix(SplitMix.Mix(6004796191539087137UL, id, 0));
                for (var i = 0; i < 5; i++)
                {
                    // At 65,536 units to a turn, steps of 13,107 set the arcs a fifth of a turn
                    // apart, each with up to 1,999 units of jitter.
                    var sweep = i * 13107 + (int)(dstream.Next() % 2_000);
                    var centre = Snap(dormantSite.Position
                        + new Vec2(FixedAngle.Cos(sweep), FixedAngle.Sin(sweep)) * dormantArc);
                    // Each arc spans twice 5,461 units, about a sixth of a turn, centred on its
                    // sweep.
                    const int halfArc = 5461;
                    belts.Add(new AsteroidFieldSpec(dstream.Next(), centre, 1_900, 600,
                        (int)Math.Round(FixedAngle.ToDegrees(sweep) + 90) % 360, 36, 10, 120,
                        [0.55, 0.45], 300, new BeltArc(dormantSite.Position, dormantArc,
                            sweep - halfArc, 2 * halfArc, 350, 0.0), true));
                }
                break;
            case StrangeKind.VoidCell:
                // A void cell drops everything, including sites and phenomena laid earlier.
                bodies.Clear();
                belts.Clear();
                sites.Clear();
                phenomena.Clear();
                break;
            case StrangeKind.GraveyardDrift:
                Graveyard(id, bodies, belts, sectorRadius, keepOut);
                break;
            case StrangeKind.StarBlackHole:
                // Unlike the sleeping hole, this keeps the worlds and belts and only adds the
                // site.
                var stellarProximity = GravityWell.Teaching(default).ProximityRadius;
                var stellarSite = PlaceSite(new SolData.SiteData("dormant_black_hole",
                    Math.Round(sectorRadius * 0.5), (double)(id * 37 % 360)),
                    bodies, belts, stellarProximity);
                sites.Add(stellarSite);
                phenomena.Insert(0, "dormant_black_hole");
                sectorRadius = Math.Max(sectorRadius,
                    Math.Ceiling((stellarSite.Position.Length + stellarProximity + 3_000) / 1000) * 1000);
                break;
        }

        return drawn;
    }

    /// <summary>A far companion group on its far slot, clear of everything
    /// already laid; the sector grows to hold it, and its planets are drawn
    /// around it.</summary>
    static void FarNeighbourhood(uint id, string name, StrangeKind kind, List<SystemBody> bodies,
        List<AsteroidFieldSpec> belts, ref double sectorRadius, uint nextId, double keepOut)
    {
        // PlanFar gives the bearing and layout of the companion group.
        var (angle, far) = StrangeStars.PlanFar(id, kind);
        // clear starts at keep-out plus magnetar clearance and grows to cover the farthest body
        // edge plus 1,500 and each belt's reach.
        var clear = keepOut + MagnetarClearance;
        foreach (var b in bodies)
            clear = Math.Max(clear, b.Position.Length + b.Radius + 1_500);
        foreach (var f in belts)
        {
            clear = Math.Max(clear, f.Centre.Length + Math.Max(f.RadiusAlong, f.RadiusAcross));
            if (f.Arc is { } a)
                clear = Math.Max(clear, a.Radius + a.HalfWidth);
        }

        // The sector grows to hold the group past clear, and its centre sits far.Radius + 3,000
        // inside the rim. With clear at 30,000 and a radius of 4,000, the sector becomes 44,000
        // and the centre 37,000, so the group's inner edge is 33,000.
        sectorRadius = Math.Max(sectorRadius, Math.Ceiling((clear + 2 * far.Radius + 5_500) / 1000) * 1000);
        var distance = sectorRadius - far.Radius - 3_000;
        var at = Snap(new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * distance);
        // Keyed to id and kind, so each multiple-star kind lays its planets out differently.
        var stream = new SplitMix(SplitMix.Mix(5062417991087574084UL, id, (byte)kind));
        // Bands follow the brightest member, while the first member's class picks the table, so
        // toxic worlds appear only if it is A or B.
        var brightest = far.Members.Max(m => Luminosity(m.Item1));
        var band1 = far.Members[0].Item1;
        for (var i = 0; i < far.Planets; i++)
        {
            var orbit = far.OrbitOf(i);
            var c = PlanetClassFor(ref stream, Band(orbit, brightest), band1);
            // Giants become mini-Neptunes before the radius is drawn, so they get mini-Neptune
            // sizes.
            if (IsGiant(c))
                c = PlanetClass.MiniNeptune;
            var r = PlanetRadius(ref stream, c);
            var a = (int)(stream.Next() & 0xFFFF);
            var pos = at + new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * orbit;
            // nextId is passed by value, so the new ids follow those already in use. These planets
            // orbit the group's centre but carry parent 0.
            bodies.Add(new SystemBody(nextId++, name + " B " + Roman(i + 1), BodyKind.Planet, c, Snap(pos), r, true, 0, false));
        }
    }

    /// <summary>Worlds that outlived their star: giants turn cold, the rest
    /// are recast from the survivors' table, and one or two worked-out belts
    /// are laid among them.</summary>
    static void Survivors(uint id, List<SystemBody> bodies, List<AsteroidFieldSpec> belts,
        double sectorRadius, double keepOut)
    {
        // A survivor stream keyed only to the id. Moons and stations keep their classes and
        // places.
        var rng = new SplitMix(SplitMix.Mix(6004796208719482706UL, id, 0));
        (PlanetClass, double)[] odds = [(PlanetClass.MiniNeptune, 35), (PlanetClass.Eyeball, 25), (PlanetClass.Cryo, 20), (PlanetClass.PuffyGiant, 10), (PlanetClass.Carbon, 10)];
        for (var i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (body.Kind != BodyKind.Planet)
                continue;
            PlanetClass cls;
            // Giants turn cold 40% of the time and otherwise become ice giants.
            if (IsGiant(body.Class))
                cls = rng.NextDouble() < 0.4 ? PlanetClass.ColdGiant : PlanetClass.IceGiant;
            else
            {
                var pick = rng.NextDouble() * odds.Sum(t => t.Item2);
                // Defaults to the last entry in case rounding carries the pick past every weight.
                cls = odds[^1].Item1;
                foreach (var (c, w) in odds)
                {
                    if (pick < w)
                    {
                        cls = c;
                        break;
                    }
                    pick -= w;
                }
            }

            bodies[i] = body with { Class = cls };
        }

        // One or two worked-out belts.
        var count = 1 + (rng.NextDouble() < 0.5 ? 1 : 0);
        for (var n = 0; n < count; n++)
        {
            var along = 900 + Math.Floor(rng.NextDouble() * 7) * 100;
            var across = 400 + Math.Floor(rng.NextDouble() * 6) * 50;
            var near = keepOut + along + 1_000;
            // far is always at least 1,000 past near, so the range is never empty.
            var far = Math.Max(near + 1_000, sectorRadius * 0.8);
            // Up to 24 spots are tried. One too close to a body or to a belt already laid,
            // including one laid just before, is skipped. If every spot fails, that belt is left
            // out.
            for (var tries = 0; tries < 24; tries++)
            {
                var at = near + (far - near) * rng.NextDouble();
                var angle = (int)(rng.Next() & 0xFFFF);
                var centre = Snap(new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * at);
                if (bodies.Any(b => (b.Position - centre).Length <= b.Radius + along + 800)
                    || belts.Any(f => (f.Centre - centre).Length <= Math.Max(f.RadiusAlong, f.RadiusAcross) + along + 800))
                    continue;
                var seed = rng.Next();
                var len = centre.Length;
                var phi = (int)Math.Round(Math.Min(0.9 * Math.PI, along / len) * 32768.0 / Math.PI);
                // The two-ore mix splits 0.5/0.5, 0.6/0.4 or 0.7/0.3.
                var t = 0.5 + 0.1 * Math.Floor(rng.NextDouble() * 3);
                belts.Add(new AsteroidFieldSpec(
                    seed,
                    centre,
                    along,
                    across,
                    (int)Math.Round(FixedAngle.ToDegrees(angle) + 90) % 360,
                    70 + (int)(rng.NextDouble() * 4) * 10,
                    10,
                    120,
                    [t, 1 - t],
                    300,
                    new BeltArc(Vec2.Zero, len, angle - phi, 2 * phi, across, 0.0),
                    true));
                break;
            }
        }
    }

    /// <summary>Only the first planet and its moons stay; stations of the
    /// removed worlds float free.</summary>
    static void Thin(List<SystemBody> bodies)
    {
        // Planets are sorted by id and only the first is kept.
        var planets = bodies.Where(b => b.Kind == BodyKind.Planet && b.Parent == 0)
            .OrderBy(b => b.Id).ToList();
        if (planets.Count <= 1)
            return;
        // Every other planet is marked for removal, and their moons with them; the kept planet's
        // moons stay.
        var gone = new HashSet<uint>(planets.Skip(1).Select(p => p.Id));
        foreach (var moon in bodies.Where(b => b.Kind == BodyKind.Moon && gone.Contains(b.Parent)).ToList())
            gone.Add(moon.Id);
        // Stations are never removed here. Any whose parent was removed is set free on the next
        // lines.
        bodies.RemoveAll(b => b.Kind != BodyKind.Station && gone.Contains(b.Id));
        for (var i = 0; i < bodies.Count; i++)
            if (bodies[i].Kind == BodyKind.Station && gone.Contains(bodies[i].Parent))
                bodies[i] = bodies[i] with { Parent = 0 };
    }

    /// <summary>Rock fills the sector: a grinder or rubble sea strips the
    /// worlds, a cinder shatters them, and patches of rubble are laid in
    /// their place.</summary>
    static void RockChoked(uint id, StrangeKind kind, List<SystemBody> bodies, List<AsteroidFieldSpec> belts,
        List<string> phenomena, double sectorRadius, double keepOut)
    {
        // Keyed to id and kind, so each kind lays its patches out differently.
        var rng = new SplitMix(SplitMix.Mix(5931033224800653131UL, id, (byte)kind));
        if (kind == StrangeKind.Cinder)
        {
            // A cinder shatters planets in place and keeps their moons; the other kinds strip all
            // worlds.
            for (var k = 0; k < bodies.Count; k++)
                if (bodies[k].Kind == BodyKind.Planet)
                    bodies[k] = bodies[k] with { Class = PlanetClass.Shattered };
        }
        else
        {
            StripWorlds(bodies);
        }

        belts.Clear();
        // A fixed three-ore mix summing to 1.0, used only by the rubble sea.
        var rubble = new double[22];
        rubble[3] = 0.65;
        rubble[8] = 0.2;
        rubble[6] = 0.15;
        // For each kind, the values are the patch count, total rock count, base length and width,
        // tonnage range, and how far patches may overlap.
        var (patches, total, alongBase, acrossBase, minT, maxT, overlap) = kind switch
        {
            StrangeKind.Grinder => (10, 400 + 50 * (int)(rng.NextDouble() * 9), 1_800, 800, 20.0, 300.0, 0.45),
            StrangeKind.Cinder => (4, 180 + 10 * (int)(rng.NextDouble() * 8), 1_600, 700, 20.0, 300.0, 0.7),
            _ => (7, 350 + 50 * (int)(rng.NextDouble() * 4), 2_000, 900, 5.0, 40.0, 0.5),
        };
        // Integer division: a grinder with a total of 600 gives 60 rocks in each of its 10
        // patches.
        var perPatch = total / patches;
        for (var i = 0; i < patches; i++)
        {
            var along = alongBase + Math.Floor(rng.NextDouble() * 7) * 100;
            var across = acrossBase + Math.Floor(rng.NextDouble() * 5) * 50;
            var t = 0.5 + 0.1 * Math.Floor(rng.NextDouble() * 3);
            var mix = kind == StrangeKind.RubbleSea ? rubble : new[] { t, 1 - t };
            // The stream is passed by ref, so failed tries still advance it. Patches that find no
            // room are dropped, and the sector can end with fewer than the count.
            LayPatch(ref rng, bodies, belts, sectorRadius, keepOut, along, across, perPatch, minT, maxT, mix, false, overlap);
        }

        // A rubble sea reads as dusty unless a cloud phenomenon already covers it.
        if (kind == StrangeKind.RubbleSea
            && !phenomena.Any(x => x is "glowing_nebula" or "dark_nebula" or "dust_lanes"))
            phenomena.Add("dust_lanes");
    }

    /// <summary>One cold giant and its moons, cast loose on their own in an
    /// otherwise stripped sector.</summary>
    static void OrphanMoons(uint id, string name, List<SystemBody> bodies,
        List<AsteroidFieldSpec> belts, ref double sectorRadius, double keepOut)
    {
        var stream = new SplitMix(SplitMix.Mix(5715719148350098766UL, id, 0));
        StripWorlds(bodies);
        belts.Clear();
        // Cold or ice giant at even odds, on an orbit 5,000–6,900 past the keep-out, with 4–6
        // moons.
        var planetClass = stream.NextDouble() < .5 ? PlanetClass.ColdGiant : PlanetClass.IceGiant;
        var planetRadius = PlanetRadius(ref stream, planetClass);
        var orbit = keepOut + 5_000 + Math.Floor(stream.NextDouble() * 20) * 100;
        var moonCount = 4 + (int)(stream.NextDouble() * 3);
        // The reach out to the farthest moon's ring, padded by 600.
        var span = planetRadius + 900 + moonCount * 700 + 600; // outermost moon reach
        var seedAngle = (int)(stream.Next() & 0xFFFF);
        var pos = Snap(new Vec2(FixedAngle.Cos(seedAngle), FixedAngle.Sin(seedAngle)) * orbit);
        // Clear of everything already laid.
        for (var tries = 0; tries < 12; tries++)
        {
            // Only stations remain by now, so this keeps the giant's moon field clear of them.
            // Twelve steps go all the way round, and the last position is kept if none is clear.
            if (bodies.All(b => (b.Position - pos).Length > span + 1_500))
                break;
            // Step a twelfth of a turn.
            seedAngle += 5461;
            pos = Snap(new Vec2(FixedAngle.Cos(seedAngle), FixedAngle.Sin(seedAngle)) * orbit);
        }

        // The moons take the ids directly after the planet's.
        var planetId = bodies.Count == 0 ? 1u : bodies.Max(b => b.Id) + 1;
        var planet = new SystemBody(planetId, name + " I", BodyKind.Planet, planetClass, pos,
            planetRadius, true, 0, stream.NextDouble() < .45);
        bodies.Add(planet);
        for (var i = 0; i < moonCount; i++)
        {
            var angle = (int)(stream.Next() & 0xFFFF);
            var r = planetRadius + 900 + i * 700 + Math.Floor(stream.NextDouble() * 5) * 100;
            var mr = 120 + Math.Floor(stream.NextDouble() * 19) * 10;
            // The first moon is lava, then odd-numbered moons are ice and even-numbered ones rock:
            // Lava, Ice, Rock, Ice, Rock for five.
            bodies.Add(new SystemBody(planetId + (uint)i + 1, $"{name} I {(char)('a' + i)}", BodyKind.Moon,
                i == 0 ? PlanetClass.Lava : i % 2 == 0 ? PlanetClass.Rock : PlanetClass.Ice,
                Snap(pos + new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * r), mr, true, planet.Id));
        }

        // The sector grows to the moon field's outer edge plus 3,000, rounded up.
        sectorRadius = Math.Max(sectorRadius, Math.Ceiling((orbit + span + 3_000) / 1000) * 1000);
    }

    /// <summary>A drift of three worked-out patches clustered around one
    /// point, with the sector's stations gone.</summary>
    static void Graveyard(uint id, List<SystemBody> bodies, List<AsteroidFieldSpec> belts,
        double sectorRadius, double keepOut)
    {
        // Keyed to the id alone. Stations are removed before the drift is placed.
        var stream = new SplitMix(SplitMix.Mix(5139241963569627474UL, id, 0));
        bodies.RemoveAll(b => b.Kind == BodyKind.Station);
        var near = keepOut + 5_500;
        var far = Math.Min(sectorRadius * 0.75, sectorRadius - 4_500);
        // In a sector too small for the band, nothing is laid and the stations stay gone.
        if (far <= near)
            return;
        for (var tries = 0; tries < 30; tries++)
        {
            var at = near + (far - near) * stream.NextDouble();
            var angle = (int)(stream.Next() & 0xFFFF);
            var centre = Snap(new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * at);
            // The drift's centre must be at least a magnetar clearance away from every body edge
            // and belt reach.
            if (bodies.Any(b => (b.Position - centre).Length <= b.Radius + MagnetarClearance)
                || belts.Any(f => (f.Centre - centre).Length <= Math.Max(f.RadiusAlong, f.RadiusAcross) + MagnetarClearance))
                continue;
            var t = .5 + .1 * Math.Floor(stream.NextDouble() * 3);
            var baseAngle = (int)(stream.Next() & 0xFFFF);
            for (var k = 0; k < 3; k++)
            {
                // The three patches sit 1,300 from the centre, a third of a turn (21,845 units)
                // apart.
                var patchAngle = baseAngle + k * 21845;
                var centre2 = Snap(centre + new Vec2(FixedAngle.Cos(patchAngle), FixedAngle.Sin(patchAngle)) * 1_300);
                var along = 1_300 + Math.Floor(stream.NextDouble() * 5) * 100;
                var across = 500 + Math.Floor(stream.NextDouble() * 5) * 50;
                var lenCentre2 = centre2.Length;
                // Each patch's arc is centred on its own bearing from the star, not on the
                // drift's.
                var bearing = (int)Math.Round(32768.0 * Math.Atan2(centre2.Y, centre2.X) / Math.PI);
                var phi = (int)Math.Round(Math.Min(0.9 * Math.PI, along / lenCentre2) * 32768.0 / Math.PI);
                belts.Add(new AsteroidFieldSpec(
                    stream.Next(),
                    centre2,
                    along,
                    across,
                    (int)Math.Round(FixedAngle.ToDegrees(bearing) + 90) % 360,
                    10 + (int)(stream.NextDouble() * 5),
                    10,
                    120,
                    [t, 1 - t],
                    300,
                    new BeltArc(Vec2.Zero, lenCentre2, bearing - phi, 2 * phi, across, keepOut + 500),
                    true));
            }

            // Returns after the first spot that clears; if all 30 fail, no drift is laid.
            return;
        }
    }

    /// <summary>Every planet and moon goes, stations stay and float free.</summary>
    static void StripWorlds(List<SystemBody> bodies)
    {
        // Stations whose parent has been removed are set free by the loop below.
        bodies.RemoveAll(b => b.Kind is BodyKind.Planet or BodyKind.Moon);
        for (var i = 0; i < bodies.Count; i++)
            if (bodies[i].Kind == BodyKind.Station && bodies[i].Parent != 0)
                bodies[i] = bodies[i] with { Parent = 0 };
    }

    /// <summary>Tries up to thirty spots between the keep-out and the outer
    /// sector for one patch clear of every body and field; returns whether
    /// one was laid.</summary>
    static bool LayPatch(
        ref SplitMix rng,
        List<SystemBody> bodies,
        List<AsteroidFieldSpec> belts,
        double sectorRadius,
        double keepOut,
        double along,
        double across,
        int count,
        double minT,
        double maxT,
        double[] mix,
        bool tailings,
        double overlap)
    {
        // A patch lies between its length plus 1,000 past the keep-out and its width plus 1,500
        // inside the rim. Sector 30,000, keep-out 4,000, length 2,000 and width 800 give 7,000 to
        // 25,500.
        var near = keepOut + along + 1_000;
        var far = Math.Min(Math.Max(near + 1_000, sectorRadius * 0.85), sectorRadius - across - 1_500);
        // A sector too small for the range lays nothing and draws nothing.
        if (far <= near)
            return false;

        for (var tries = 0; tries < 30; tries++)
        {
            var at = near + (far - near) * rng.NextDouble();
            var angle = (int)(rng.Next() & 0xFFFF);
            var centre = Snap(new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * at);
            // Bodies need full clearance, but belts only overlap times the summed radii. At 0.45,
            // radii of 2,000 and 1,800 need only 1,710 between centres, so patches can partly
            // overlap.
            if (bodies.Any(b => (b.Position - centre).Length <= b.Radius + along + 800)
                || belts.Any(f => (f.Centre - centre).Length <= overlap * (Math.Max(f.RadiusAlong, f.RadiusAcross) + along)))
                continue;
            var seed = rng.Next();
            var len = centre.Length;
            var phi = (int)Math.Round(Math.Min(0.9 * Math.PI, along / len) * 32768.0 / Math.PI);
            belts.Add(new AsteroidFieldSpec(
                seed,
                centre,
                along,
                across,
                (int)Math.Round(FixedAngle.ToDegrees(angle) + 90) % 360,
                count,
                minT,
                maxT,
                mix,
                300,
                new BeltArc(Vec2.Zero, len, angle - phi, 2 * phi, across, keepOut + 500),
                tailings));
            // Returns after the first spot that fits; false means all 30 tries were blocked.
            return true;
        }

        return false;
    }

    /// <summary>How a frontier system is generated: its security, owner,
    /// station chance, remnant, whether it is settled, its stream salt, any
    /// later phenomenon, and whether its rolls are exact.</summary>
    internal sealed record FrontierRules(
        double Security,
        string Faction,
        double StationChance,
        string? Remnant = null,
        bool Settled = false,
        ulong Salt = 0UL,
        string? Later = null,
        bool Exact = false);
}
