using System.Runtime.CompilerServices;

using So.Sim.World;

namespace So.Sim.History;

// What the sky looks like from a system, read from its map data alone — the same derivation
// OrbitalDress runs, the same doctrine (globular.md § 4.3): a neutron star shows only when the
// run's own map drew one (a data rim); a hole shows from the site, which the record never
// changes; the blastwall is the placed supernova's own shock.
public static class SkyFeed
{
    private const ulong Salt = 6001989086746067969UL;

    /// <summary>
    /// Keyed by the galaxy instance, so each galaxy builds its sky once and drops it with the
    /// galaxy; later changes to a galaxy are not picked up.
    /// </summary>
    private static readonly ConditionalWeakTable<Galaxy, IReadOnlyList<SkyObject>> Memo = new();

    // Every system's sky, once per galaxy: from the field's own map data where anything has been
    // visited, from a run-only system's own generated map otherwise.
    public static IReadOnlyList<SkyObject> Of(Galaxy galaxy) => Memo.GetValue(galaxy, Build);

    private static IReadOnlyList<SkyObject> Build(Galaxy galaxy)
    {
        var ofs = new List<SkyObject>();
        foreach (uint sys in galaxy.OpenSpace)
        {
            var star = galaxy.StarOf(sys);
            var node = galaxy.Frontier.Node(sys);
            // The region's own map comes first, else the frontier node's generated one; a system
            // with neither shows no phenomena and no hole.
            StarSystem? map = galaxy.RegionOf(sys)?.Find(sys) ?? (node != null ? galaxy.Frontier.Generate(node) : null);
            var phen = map?.Phenomena ?? Array.Empty<string>();
            var rng = new SplitMix(SplitMix.Mix(galaxy.Seed, Salt, sys));
            // All three rolls are drawn for every system, so each one depends only on the galaxy
            // seed and the system id.
            double timing = rng.NextDouble(), pulse = rng.NextDouble(), kind = rng.NextDouble();

            // A neutron star shows only when the run's map drew a remnant there — a magnetar
            // more often fast, and the only kind that may pulse.
            string? remnant = node?.Remnant ?? phen.FirstOrDefault(
                p => p is "pulsar" or "magnetar" or "microquasar");
            if (star == StarClass.NeutronStar && remnant != null)
            {
                bool magnetar = remnant == "magnetar";
                // Fast 70% of the time for a magnetar and 15% otherwise. Fast periods run 1000 to
                // 49999, slow ones 150000 to 1049999.
                bool fast = magnetar ? kind < 0.7 : kind < 0.15;
                int period = fast ? 1000 + (int)(timing * 49000) : 150_000 + (int)(timing * 900_000);
                ofs.Add(new SkyObject((int)sys, SkyKind.Pulsar, period, magnetar && pulse < 0.6));
            }

            // A hole shows only where the run's own map drew one (a section 9.2 site's own roll),
            // never the undertow's fixed node.
            if (map != null && map.Sites.Any(s => s.IsBlackHole && s.Phenomenon != "the_undertow"))
                ofs.Add(new SkyObject((int)sys, SkyKind.BlackHole, 0, pulse < 0.15));

            // Period runs 800 to 49799, from the same timing roll a pulsar there would use.
            if (phen.Contains("supernova_shock"))
                ofs.Add(new SkyObject((int)sys, SkyKind.Blastwall, 800 + (int)(timing * 49000), false));
        }
        return ofs;
    }
}
