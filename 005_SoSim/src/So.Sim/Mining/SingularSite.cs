/*
 * Works out, once per galaxy instance, which systems hold the two singular materials in each web.
 * Build calls Place for each web, first for the time crystal and then for the magnetar lattice.
 * Place fills one shared dictionary keyed by system and skips systems already taken, so no system
 * gets two sites.
 */
using So.Sim.World;

namespace So.Sim.Mining;

public sealed record SingularSite(uint System, string Material, int Web,
    string Anchor, bool StandIn);

public static class SingularSites
{
    /// <summary>
    /// The cache is weak-keyed on the Galaxy instance, so each galaxy's sites are built on first
    /// request and are dropped along with it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        Galaxy, Dictionary<uint, SingularSite>> Memo = new();

    public const double Cap = 3;
    public const double MinPerWeek = 1, MaxPerWeek = 3;

    public static IReadOnlyDictionary<uint, SingularSite> Of(Galaxy galaxy)
        => Memo.GetValue(galaxy, Build);

    public static SingularSite? At(Galaxy galaxy, uint system)
        => Of(galaxy).GetValueOrDefault(system);

    static Dictionary<uint, SingularSite> Build(Galaxy galaxy)
    {
        var sites = new Dictionary<uint, SingularSite>();
        for (int web = 0; web < galaxy.Webs; web++)
        {
            Place(galaxy, web, "time_pocket", "singular.time_crystal", sites);
            Place(galaxy, web, "magnetar", "singular.magnetar_lattice", sites);
        }
        return sites;
    }

    static void Place(Galaxy galaxy, int web, string phenomenon, string material,
                      Dictionary<uint, SingularSite> sites)
    {
        uint? best = null;
        double score = -1;
        foreach (var system in galaxy.OpenSpaceOf(web))
        {
            if (sites.ContainsKey(system)) continue;
            var s = galaxy.Find(system);
            if (s is null || !s.Phenomena.Contains(phenomenon)) continue;
            double value = galaxy.OpenBand(system)
                * RadialWeights.Rich(galaxy, system, galaxy.Seed, 0x4D36u);
            // Strict greater-than keeps the first system found when scores are equal.
            if (value > score) { best = system; score = value; }
        }
        if (best is uint authored)
        {
            sites[authored] = new(authored, material, web, phenomenon, false);
            return;
        }

        (int Tier, int Band, uint System, string Id)? stand_in = null;
        // If no free system carries the phenomenon, the site goes to the free open-space system
        // with the highest-tier phenomenon, with ties broken by the higher open band, and is
        // anchored on that phenomenon. If no system has a positive tier, the web gets no site for
        // this material.
        foreach (var system in galaxy.OpenSpaceOf(web))
        {
            if (sites.ContainsKey(system)) continue;
            var s = galaxy.Find(system);
            if (s is null) continue;
            foreach (string id in s.Phenomena)
            {
                int tier = Phenomena.Find(id)?.Tier ?? 0;
                int band = galaxy.OpenBand(system);
                if (tier <= 0) continue;
                if (stand_in is null || tier > stand_in.Value.Tier
                    || (tier == stand_in.Value.Tier && band > stand_in.Value.Band))
                    stand_in = (tier, band, system, id);
            }
        }
        if (stand_in is (_, _, var seat, var anchor))
            sites[seat] = new(seat, material, web, anchor, true);
    }

    public static double RegrowPerDay(uint system)
    {
        var r = new SplitMix(SplitMix.Mix(0x4D36534954455321ul, system, 0));
        // The rate is fixed per system by its seed: a draw of 0.5 gives (1 + 2 × 0.5) / 7 ≈ 0.286
        // per day.
        return (MinPerWeek + (MaxPerWeek - MinPerWeek) * r.NextDouble()) / 7;
    }
}
