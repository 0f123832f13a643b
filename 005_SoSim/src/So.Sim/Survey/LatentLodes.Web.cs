/*
 * Sites latent lodes per web. Open-space systems in the near and middle encounter bands are
 * grouped by web, and each group is run through PoolOf with its own salt, so the two bands draw
 * independent orders. Only webs with at least one near-band system get a LatentWeb, and a web's
 * middle pool is empty when it has no middle-band systems.
 */
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Survey;

public static partial class LatentLodes
{
    /// <summary>The hidden survey site of a system's latent lode, behind the survey gate.</summary>
    public static HiddenSite SiteOf(uint system, Vec2 centre)
        => new(IdOf(system), HiddenKind.LatentLode, system, 0, centre, Concealment, HiddenScan.Surveying, Gate);

    /// <summary>
    /// The latent lodes of a galaxy, per web: a near-band pool, which always gets at least
    /// its smallest candidate, and a middle-band pool.
    /// </summary>
    public static IReadOnlyList<LatentWeb> Foundings(Galaxy galaxy, ulong salt)
    {
        var nearSalt = SplitMix.Mix(salt, Salt, 1UL);
        var middleSalt = SplitMix.Mix(salt, Salt, 2UL);
        var web = new List<LatentWeb>();
        var middles = galaxy.OpenSpace.Where(s => InMiddle(galaxy, s))
            .GroupBy(galaxy.WebOf).ToDictionary(g => g.Key, g => g.OrderBy(s => s).ToArray());
        foreach (var band in galaxy.OpenSpace.Where(s => InBand(galaxy, s))
            .GroupBy(galaxy.WebOf).OrderBy(g => g.Key))
        {
            var near = PoolOf(galaxy, band.OrderBy(s => s).ToArray(), band.Key, nearSalt, smallestFloor: true);
            var middle = middles.TryGetValue(band.Key, out var rocksMiddle)
                ? PoolOf(galaxy, rocksMiddle, band.Key, middleSalt, false)
                : ([], 0.0, Array.Empty<LatentLode>());
            var sites = middle.Item1;
            web.Add(new LatentWeb(band.Key, near.Item2, near.Item1, near.Item3)
            {
                MiddleLaunchTonnes = middle.Item2, MiddleVisible = sites, Middle = middle.Item3,
            });
        }
        return web;
    }

    /// <summary>One pool-threshold siting run. Returns the known lodes, their start tonnes, and the latent lodes.</summary>
    private static (IReadOnlyList<LodeSite>, double, IReadOnlyList<LatentLode>) PoolOf(
        Galaxy galaxy, uint[] band, int web, ulong key, bool smallestFloor)
    {
        var sites = band.SelectMany(s => galaxy.Find(s) is { } system
            ? Lodes.Of(system) : Array.Empty<LodeSite>()).ToArray();
        // S is the known lodes' total start tonnes and is also returned as the pool's launch
        // tonnes; the budget is 1.5 S. Example: S 1000 gives a budget of 1500. A 900 t lode fits
        // and leaves 600, a 700 t lode is a miss, and a 500 t lode fits and leaves 100.
        var S = sites.Sum(l => l.StartTonnes);
        var latent = new List<LatentLode>();
        var budget = PoolShare * S;
        var order = 0;
        LatentLode? smallest = null;
        // Candidate order is a keyed hash of the system ID, with the ID breaking ties, so a given
        // salt gives a fixed shuffle.
        var candidates = band.OrderBy(s => SplitMix.Mix(key, s)).ThenBy(s => s).AsEnumerable();
        foreach (var system in candidates)
        {
            // order counts over-budget lodes in a row. Systems skipped for other reasons do not
            // count, and a fitting lode resets it.
            if (order >= MaxMisses) break;
            if (galaxy.Find(system) is not { } candidate) continue;
            var rocks = OpenRocks(candidate);
            if (rocks.Length == 0) continue;

            var centre = rocks[Secrets.SecretSeeds.Index(SplitMix.Mix(key, system, 1UL), rocks.Length)].Rock.Position;
            var lode = LodeOf(candidate, IdOf(system), centre);
            // Null when the nearest field has fewer than MinRocks rocks.
            if (lode is null) continue;
            if (lode.StartTonnes > budget)
            {
                order++;
                if (smallest is null || lode.StartTonnes < smallest.Lode.StartTonnes)
                    smallest = new LatentLode(SiteOf(system, centre), lode, web, 0);
                continue;
            }
            order = 0;
            budget -= lode.StartTonnes;
            latent.Add(new LatentLode(SiteOf(system, centre), lode, web, latent.Count));
        }
        // Only the near pool takes the smallest over-budget lode, and only when nothing fit.
        if (smallestFloor && latent.Count == 0 && smallest is not null) latent.Add(smallest);
        return (sites, S, latent);
    }
}
