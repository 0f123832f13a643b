/*
 * Builds, for a star system, the list of rocks in its ordinary sector fields and carves lode sites
 * out of them. OpenRocks generates every sector field and keeps the rocks of fields that are
 * neither lodes nor tailings. LodeOf picks the rocks nearest a centre within one field, and
 * StartRocks and FieldOf rebuild a site's rocks and field spec from a LodeSite. Each cache is used
 * only when its stored StarSystem is the very same instance, so a rebuilt system is regenerated,
 * and each cache is emptied whole once it grows past its limit.
 */
using So.Sim.Mining;
using So.Sim.Secrets;
using So.Sim.World;

namespace So.Sim.Survey;

public static partial class LatentLodes
{
    /// <summary>
    /// The system's open-sector rocks with their field index, in asteroid-list order,
    /// cached per system.
    /// </summary>
    private static (Asteroid Rock, int Field)[] OpenRocks(StarSystem system)
    {
        lock (RocksCache)
            if (RocksCache.TryGetValue(system.Id, out var hit) && ReferenceEquals(hit.System, system))
                return hit.Rocks;

        var fields = AsteroidFieldSpec.SectorFields(system);
        var all = new List<Asteroid>();
        var open = new List<(Asteroid, int)>();
        for (var i = 0; i < fields.Count; i++)
        {
            // Each field's seed is offset by the count of rocks generated so far, and the earlier
            // rocks are passed in, so the field order from SectorFields decides the result.
            var rocks = AsteroidField.Generate(fields[i], (uint)(0x100_0000 + all.Count), all);
            all.AddRange(rocks);
            if (!fields[i].Lode && !fields[i].Tailings)
                foreach (var r in rocks) open.Add((r, i));
        }

        var result = open.ToArray();
        lock (RocksCache)
        {
            if (RocksCache.Count > 16) RocksCache.Clear();
            RocksCache[system.Id] = (system, result);
        }
        return result;
    }

    /// <summary>The lode at the site, or null where the nearest open field has too few rocks.</summary>
    public static LodeSite LodeOf(StarSystem system, uint siteId, Vec2 centre)
    {
        lock (SiteCache)
            if (SiteCache.TryGetValue((siteId, centre), out var hit) && ReferenceEquals(hit.System, system))
                return hit.Site;

        var open = OpenRocks(system);
        LodeSite? lode = null;
        if (open.Length > 0)
        {
            // Ties in distance fall to the lower rock ID, which keeps the pick repeatable.
            var nearest = open.MinBy(r => ((r.Rock.Position - centre).LengthSquared, r.Rock.Id));
            var fromNearest = open.Where(r => r.Field == nearest.Field).ToArray();

            var seed = SplitMix.Mix(siteId, Salt);
            var rng = new SplitMix(seed);
            // With MinRocks 8 and MaxRocks 40 this draws 8 to 40 inclusive. It is the first draw
            // from rng, so the ore pick below depends on it.
            var total = MinRocks + (int)(rng.Next() % (MaxRocks - MinRocks + 1));
            if (fromNearest.Length >= MinRocks)
            {
                var chosen = fromNearest.OrderBy(r => (r.Rock.Position - centre).LengthSquared).ThenBy(r => r.Rock.Id)
                    .Take(total).Select(r => r.Rock).OrderBy(r => r.Id).ToArray();
                var fields = AsteroidFieldSpec.SectorFields(system);
                var ore = BeltOres.PickOre(fields[nearest.Field], ref rng);
                var (escalated, deflated) = Lodes.Return(seed);
                lode = new LodeSite(system.Id, fields.Count, Lodes.Of(system).Count + 1, seed, ore,
                    centre, chosen.Select(r => r.Id).ToArray(), chosen.Sum(r => r.StartTonnes),
                    chosen.Average(r => Asteroid.GradeOf(r.Id, ore)), chosen.Length, escalated, deflated);
            }
        }

        // A null lode is cached as well, so a field that is too small is not examined again.
        lock (SiteCache)
        {
            if (SiteCache.Count > 256) SiteCache.Clear();
            SiteCache[(siteId, centre)] = (system, lode);
        }
        return lode;
    }

    /// <summary>The start tonnes of the site's rocks, by rock ID.</summary>
    public static SortedDictionary<uint, double> StartRocks(StarSystem system, LodeSite site)
    {
        var ids = site.RockIds.ToHashSet();
        return new SortedDictionary<uint, double>(OpenRocks(system).Where(r => ids.Contains(r.Rock.Id))
            .ToDictionary(r => r.Rock.Id, r => r.Rock.StartTonnes));
    }

    /// <summary>
    /// The site's own rock field: one field, all of it the lode's ore.
    /// </summary>
    public static AsteroidFieldSpec FieldOf(StarSystem system, LodeSite site)
    {
        // Recover the generated-field index from rock membership.
        var fields = AsteroidFieldSpec.SectorFields(system);
        var field = OpenRocks(system).FirstOrDefault(r => r.Rock.Id == site.RockIds[0]).Field;
        // Only the site's ore gets weight 1.
        var composition = new double[22];
        composition[(int)site.Ore] = 1;
        return new AsteroidFieldSpec(site.Seed, site.Centre, 320, 200, fields[field].AngleDegrees,
            site.RockCount, 0, 0, composition, 0, null, false) {
            Lode = true, Hot = fields[field].Hot,
        };
    }
}
