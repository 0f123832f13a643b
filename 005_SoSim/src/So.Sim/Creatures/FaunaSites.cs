/*
 * Works out from the galaxy seed which creature species live in which systems and where each group
 * sits inside a system. Map runs SystemsOf for every species, inverts the result into a per-system
 * table and caches it; In turns a system's entries into sites through Place and adds nebula nests
 * through NebulaSite. Throat sites come only from ThroatSite, which also needs a tick. Every
 * random value comes from SplitMix seeded by the galaxy seed xored with Salt, mixed with the
 * species id and the system id, so repeated calls give identical sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim;
using So.Sim.Encounters;
using So.Sim.Logistics;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Creatures;

/// <summary>Where a species' herds live. Everything here is derived from the galaxy seed, never stored, so the
/// same call names the same site on every machine.</summary>
public static class FaunaSites
{
    private const ulong Salt = 5062421250732935508UL;

    /// <summary>
    /// Keyed first by galaxy, then by the species list instance, so a different list with equal
    /// contents builds its own table; entries drop away once either key is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Galaxy, ConditionalWeakTable<IReadOnlyList<FaunaSpecies>, Dictionary<uint, FaunaSpecies[]>>> Cache = new();

    public static bool Eligible(Galaxy galaxy, uint system) => galaxy.IsOpenSpace(system);

    public static IReadOnlyDictionary<uint, FaunaSpecies[]> Map(Galaxy galaxy, IReadOnlyList<FaunaSpecies>? species = null)
    {
        // A null list means the full catalogue, and it is cached under the catalogue's own
        // instance.
        species ??= FaunaCatalog.All;
        return Cache.GetOrCreateValue(galaxy).GetValue(species, s => Build(galaxy, s));
    }

    public static IReadOnlyList<FaunaSpecies> SpeciesIn(Galaxy galaxy, uint system, IReadOnlyList<FaunaSpecies>? species = null)
        => Map(galaxy, species).TryGetValue(system, out var found) ? found : Array.Empty<FaunaSpecies>();

    /// <summary>The systems a species settles: per web, open-space systems ranked by a weighted draw, the top
    /// share of them that fit the species' anchor.</summary>
    public static uint[] SystemsOf(Galaxy galaxy, FaunaSpecies species)
    {
        // Throat and nebula species are never mapped to systems here; ThroatSite and NebulaSite
        // decide them one system at a time.
        if (species.Anchor == FaunaAnchor.Throat) return Array.Empty<uint>();
        if (species.Anchor == FaunaAnchor.Nebula) return Array.Empty<uint>();
        // Lattice species take every open-space system with the singing_glass phenomenon, with no
        // draw and no share limit.
        if (species.Anchor == FaunaAnchor.Lattice)
            return galaxy.OpenSpace.Where(id => galaxy.Find(id) is { } sys && sys.Phenomena.Contains("singing_glass")).ToArray();

        ulong seed = SplitMix.Mix(galaxy.Seed ^ Salt, StoryVerbs.Seed(species.Id), 0ul);
        var picked = new List<uint>();
        for (int web = 0; web < galaxy.Webs; web++)
        {
            var ranked = new List<(uint System, double Key)>();
            foreach (uint id in galaxy.OpenSpaceOf(web))
            {
                double weight = species.Weights.Of(EncounterRegions.Placement(galaxy, id));
                if (weight <= 0) continue;
                // Shifting right by 11 keeps 53 random bits, and the multiplier scales them into a
                // uniform value in [0, 1).
                double u = (SplitMix.Mix(seed, 64085ul, id) >> 11) * 1.1102230246251565e-16;
                // Raising u to 1/weight is a weighted draw in which heavier systems rank higher:
                // with u = 0.25, weight 2 gives 0.5 while weight 1 gives 0.25. The floor stops a
                // zero u from tying every key at zero.
                ranked.Add((id, Math.Pow(Math.Max(u, 1e-12), 1.0 / weight)));
            }
            if (ranked.Count == 0) continue;
            // At least one system per web: share 0.25 of 10 ranked systems is 2.5, which rounds
            // away from zero to 3.
            int take = Math.Max(1, (int)Math.Round(species.Share * ranked.Count, MidpointRounding.AwayFromZero));
            // The anchor filter runs before Take, so the quota counts only fitting systems, and a
            // web with none of them adds nothing. Ties in the key fall back to the lower system
            // id.
            picked.AddRange(ranked.OrderByDescending(k => k.Key).ThenBy(k => k.System)
                .Where(k => AnchorFits(galaxy, species.Anchor, k.System))
                .Take(take)
                .Select(k => k.System));
        }
        return picked.ToArray();
    }

    public static bool AnchorFits(Galaxy galaxy, FaunaAnchor anchor, uint system) => anchor switch
    {
        FaunaAnchor.GasGiant => galaxy.Find(system) is { } giantHost && GiantOf(giantHost) is not null,
        FaunaAnchor.IceMoon => galaxy.Find(system) is { } moonHost && IceMoonOf(moonHost) is not null,
        FaunaAnchor.Throat => false,
        FaunaAnchor.Nebula => false,
        FaunaAnchor.Lattice => galaxy.Find(system) is { } latticeHost && latticeHost.Phenomena.Contains("singing_glass"),
        _ => true,
    };

    /// <summary>
    /// Picks the largest giant-class planet, taking the lower id on equal radius so the choice does
    /// not depend on body order.
    /// </summary>
    public static SystemBody? GiantOf(StarSystem s) => s.Bodies
        .Where(b => b.Kind == BodyKind.Planet && b.Class is PlanetClass.HotGiant or PlanetClass.PuffyGiant
            or PlanetClass.WarmGiant or PlanetClass.Giant or PlanetClass.ColdGiant or PlanetClass.IceGiant)
        .OrderByDescending(b => b.Radius)
        .ThenBy(b => b.Id)
        .FirstOrDefault();

    public static SystemBody? IceMoonOf(StarSystem s) => s.Bodies
        .Where(b => b.Kind == BodyKind.Moon && b.Class == PlanetClass.Ice)
        .OrderBy(b => b.Id)
        .FirstOrDefault();

    public static FaunaSite? NebulaSite(Galaxy galaxy, StarSystem system, FaunaSpecies s)
    {
        // The seed below depends only on species and system, so every nest restarts the same
        // sequence and sees the same first draw; the first nest whose chance passes wins.
        if (s.Anchor != FaunaAnchor.Nebula || s.Families == null || !Eligible(galaxy, system.Id)) return null;
        foreach (var (cloud, content) in NebulaContents.In(system))
        {
            if (content.Kind != NebulaContentKind.Nest) continue;
            if (!s.Families.TryGetValue(NebulaFamilies.Name(cloud.Variant.Family), out double affinity) || affinity <= 0) continue;
            ulong seed = SplitMix.Mix(SplitMix.Mix(galaxy.Seed ^ Salt, StoryVerbs.Seed(s.Id), system.Id), 20037ul, 0ul);
            var rng = new SplitMix(seed);
            double weight = s.Weights.Of(EncounterRegions.Placement(galaxy, system.Id));
            // Chance is min(1, affinity/3) times min(1, weight/3): affinity 1.5 with weight 6
            // gives 0.5 × 1 = 0.5.
            if (rng.NextDouble() >= Math.Min(1, affinity / 3) * Math.Min(1, weight / 3)) continue;
            NebulaLobe lobe = cloud.Variant.Shape.Lobes[content.Lobe];
            double angle = rng.NextDouble() * Math.Tau;
            // The point lies within 0.3 of the lobe's minor extent from the lobe's centre and is
            // then rounded to whole units.
            Vec2 at = cloud.Centre + lobe.Offset + new Vec2(Math.Cos(angle), Math.Sin(angle)) * (lobe.Minor * 0.3 * rng.NextDouble());
            return new FaunaSite($"{s.Id}@{system.Id}", s, system.Id, new Vec2(Math.Round(at.X), Math.Round(at.Y)),
                rng.NextDouble() * Math.Tau, seed, 0u);
        }
        return null;
    }

    public static FaunaSite? ThroatSite(Galaxy galaxy, StarSystem system, FaunaSpecies s, long tick, ThroatBook? book = null)
    {
        if (s.Anchor != FaunaAnchor.Throat || !Eligible(galaxy, system.Id)) return null;
        Throat? throat = Throats.In(galaxy, book, system.Id, tick);
        if (throat is null || throat.MouthIn(system.Id) is not Vec2 mouth) return null;
        // An outlet line yields no site at its A end.
        if (book != null && book.PlacedKindOf(throat.Line) == ThroatKind.Outlet && throat.A == system.Id) return null;
        // Cycle and line are mixed in, so each new throat cycle gets a fresh seed, facing and key.
        ulong seed = SplitMix.Mix(SplitMix.Mix(galaxy.Seed ^ Salt, StoryVerbs.Seed(s.Id), system.Id), (ulong)throat.Cycle, (ulong)throat.Line);
        return new FaunaSite($"{s.Id}@{system.Id}:{throat.Line}.{throat.Cycle}", s, system.Id, mouth,
            (seed & 0xFFFF) / 65536.0 * Math.Tau, seed, 0u);
    }

    /// <summary>
    /// Species keep their input order within each system; a species listed twice appears twice.
    /// </summary>
    private static Dictionary<uint, FaunaSpecies[]> Build(Galaxy galaxy, IReadOnlyList<FaunaSpecies> species)
    {
        var bySystem = new Dictionary<uint, List<FaunaSpecies>>();
        foreach (FaunaSpecies s in species)
        {
            foreach (uint system in SystemsOf(galaxy, s))
            {
                if (!bySystem.TryGetValue(system, out var list)) bySystem[system] = list = new List<FaunaSpecies>();
                list.Add(s);
            }
        }
        return bySystem.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
    }

    public static IReadOnlyList<FaunaSite> In(Galaxy galaxy, StarSystem system, IReadOnlyList<FaunaSpecies>? species = null)
    {
        var sites = new List<FaunaSite>();
        foreach (FaunaSpecies s in SpeciesIn(galaxy, system.Id, species))
            sites.Add(Place(galaxy.Seed, system, s));
        // The mapped table never holds nebula species, so they are checked here against every
        // species in the list.
        foreach (FaunaSpecies s in species ?? FaunaCatalog.All)
        {
            if (s.Anchor == FaunaAnchor.Nebula && NebulaSite(galaxy, system, s) is { } site)
                sites.Add(site);
        }
        return sites;
    }

    /// <summary>
    /// Unlike NebulaSite, this checks neither eligibility nor family affinity: it takes the first
    /// nest cloud, or else the first non-authored nebula field, and sits at its centre.
    /// </summary>
    private static FaunaSite? NebulaSiteAnywhere(ulong galaxySeed, StarSystem system, FaunaSpecies s)
    {
        SpaceField? cloud = NebulaContents.In(system)
                .Where(x => x.Item2.Kind == NebulaContentKind.Nest)
                .Select(x => x.Item1)
                .FirstOrDefault()
            ?? system.Fields.FirstOrDefault(f => f.Kind == FieldKind.Nebula && f.Variant is { Authored: false });
        if (cloud is null) return null;
        ulong seed = SplitMix.Mix(galaxySeed ^ Salt, StoryVerbs.Seed(s.Id), system.Id);
        return new FaunaSite($"{s.Id}@{system.Id}", s, system.Id, cloud.Centre, new SplitMix(seed).NextDouble() * Math.Tau, seed, 0u);
    }

    public static FaunaSite Place(ulong galaxySeed, StarSystem system, FaunaSpecies s)
    {
        // This is the seed NebulaSiteAnywhere also uses, so a nebula site's facing matches the
        // first draw here.
        ulong seed = SplitMix.Mix(galaxySeed ^ Salt, StoryVerbs.Seed(s.Id), system.Id);
        var rng = new SplitMix(seed);

        SystemBody? body = s.Anchor switch
        {
            FaunaAnchor.GasGiant => GiantOf(system),
            FaunaAnchor.IceMoon => IceMoonOf(system),
            _ => null,
        };
        if (body is not null)
        {
            double angle = rng.NextDouble() * Math.Tau;
            // Gas giant herds sit 1500 to 3000 units beyond the body's radius; ice moon herds sit
            // a fixed 150 beyond it.
            double distance = body.Radius + (s.Anchor == FaunaAnchor.GasGiant ? 1500 + 1500 * rng.NextDouble() : 150);
            return new FaunaSite($"{s.Id}@{system.Id}", s, system.Id,
                body.Position + new Vec2(Math.Cos(angle), Math.Sin(angle)) * distance, rng.NextDouble() * Math.Tau, seed, body.Id);
        }

        if (s.Anchor == FaunaAnchor.Nebula && NebulaSiteAnywhere(galaxySeed, system, s) is { } nebula)
            return nebula;

        if (s.Anchor == FaunaAnchor.Lattice && system.Fields.FirstOrDefault(f => f.Kind == FieldKind.Lattice) is { } lattice)
            return new FaunaSite($"{s.Id}@{system.Id}", s, system.Id, lattice.Centre, rng.NextDouble() * Math.Tau, seed, 0u);

        // Each body is treated as a ring at its distance from the system centre, with a band of
        // its radius plus 3000 (plus 6000 more for moons) kept clear around it.
        var orbits = system.Bodies
            .Select(b => (Radius: b.Position.Length, Clearance: b.Radius + 3000 + (b.Kind == BodyKind.Moon ? 6000 : 0)))
            .ToArray();
        IReadOnlyList<AsteroidFieldSpec> belts = AsteroidFieldSpec.SectorFields(system);
        Vec2 at = default;
        // Up to 64 candidate points; if all are rejected, the last candidate is used anyway. The
        // facing draw follows the loop, so it depends on how many attempts ran.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            double angle = rng.NextDouble() * Math.Tau;
            var dir = new Vec2(Math.Cos(angle), Math.Sin(angle));
            double r;
            if (s.Anchor == FaunaAnchor.Belt && belts.Count > 0)
            {
                AsteroidFieldSpec belt = belts[(int)(rng.Next() % (ulong)belts.Count)];
                // Belt herds sit 1500 to 3000 units outside the belt's larger radius, measured
                // from its centre.
                at = belt.Centre + dir * (Math.Max(belt.RadiusAlong, belt.RadiusAcross) + 1500 + 1500 * rng.NextDouble());
                r = at.Length;
            }
            else if (s.Anchor == FaunaAnchor.Arrival)
            {
                r = system.StarKeepOut + 1500 + 2500 * rng.NextDouble();
                at = dir * r;
            }
            else
            {
                // With a sector radius of 100000 and a draw of 0.5, r is 100000 × 0.65 = 65000.
                r = system.SectorRadius * (0.45 + 0.4 * rng.NextDouble());
                at = dir * r;
            }

            if (r < system.StarKeepOut + 1000 || r > system.SectorRadius * 0.92) continue;
            // A planet at 20000 with radius 1000 has clearance 4000, so r between 16000 and 24000
            // is rejected. Belt herds skip this test.
            if (s.Anchor != FaunaAnchor.Belt && orbits.Any(o => Math.Abs(o.Radius - r) < o.Clearance)) continue;
            if (system.Wells.Any(w => (at - w.Centre).Length < w.ProximityRadius + 3000)) continue;
            if (system.StarsClear(at, 500)) break;
        }
        return new FaunaSite($"{s.Id}@{system.Id}", s, system.Id, at, rng.NextDouble() * Math.Tau, seed, 0u);
    }
}

/// <summary>One grazer in the sky, in the instance's own frame. <c>Firing</c> is set while its beam is on.</summary>
public readonly record struct GrazerShip(uint Id, Vec2 Position, Vec2 Velocity, Vec2 Nose, bool Firing);

/// <summary>A hostile result this tick: what happened, to which ship, by which grazer, with its push and amount.</summary>
public readonly record struct GrazerEvent(GrazerEventKind Kind, uint Ship, uint Grazer, Vec2 Push, double Amount);
