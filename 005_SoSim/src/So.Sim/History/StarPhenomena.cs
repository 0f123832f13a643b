using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim.World;

namespace So.Sim.History;

/// <summary>The rare star phenomena of one galaxy, placed deterministically (doc/11, version-2 step F): a
/// handful of quark stars among the dead ends, with white holes and cosmic strings in the open spaces - and,
/// on any world whose own elder people kept a structure (an Elder Work), that peoples matching wonder where
/// that structure once stood. Pure reads of the history record, the same record everywhere on one world
/// (doc/06 determinism); nothing here is stored (doc/02).</summary>
public static class StarPhenomena
{
    /// <summary>
    /// Salt is mixed into every score, so these draws stay apart from other SplitMix streams on the
    /// same galaxy seed.
    /// </summary>
    private const ulong Salt = 0x5354_4152_5048_3031UL;

    // The counts are per-100k and scaled to each web (FRONTIER_RULE.md: dense 0.4 ly webs hold a few hundred
    // stars, fringe webs tens of thousands - a flat count would decorate one and barely graze another).
    public const int QuarkStarsPer100k = 12;
    public const int WhiteHolesPer100k = 3;
    public const int CosmicStringsPer100k = 6;

    /// <summary>
    /// Keyed weakly by the record, so the per-galaxy lists live only as long as that HistoryRecord
    /// does.
    /// </summary>
    private static readonly ConditionalWeakTable<HistoryRecord, StrongBox<Dictionary<Galaxy, IReadOnlyList<StarPhenomenon>>>> Memo = new();

    /// <summary>Every star phenomenon of this galaxy, in catalogue order (quark stars, white holes, cosmic
    /// strings, then elder-linked wonders). The search bound is the galaxy itself, not one box (doc/11 fourth
    /// step): the canon intelligence frontier holds 100k stars, and forty ticks across tens of thousands of
    /// dead-end systems is microseconds, paid once per galaxy.</summary>
    public static IReadOnlyList<StarPhenomenon> Of(HistoryRecord history, Galaxy galaxy)
    {
        var cache = Memo.GetValue(history, _ => new StrongBox<Dictionary<Galaxy, IReadOnlyList<StarPhenomenon>>>(new Dictionary<Galaxy, IReadOnlyList<StarPhenomenon>>()));
        // The build runs inside the lock, so each galaxy is built at most once per record even
        // when called from several threads.
        lock (cache.Value)
            return cache.Value.TryGetValue(galaxy, out var list) ? list : cache.Value[galaxy] = Build(history, galaxy);
    }

    /// <summary>The ids of the phenomena placed in one system, in catalogue order (what the system models show
    /// as wonders, doc/03 Phenomena).</summary>
    public static IReadOnlyList<string> At(HistoryRecord history, Galaxy galaxy, uint system) =>
        Of(history, galaxy).Where(p => p.System == (int)system).Select(p => p.Id).Distinct().ToList();

    private static IReadOnlyList<StarPhenomenon> Build(HistoryRecord history, Galaxy galaxy)
    {
        var all = new List<StarPhenomenon>();
        var taken = new HashSet<(string Id, int System)>();
        void Place(string id, int system, int site, int elder)
        {
            // Only one phenomenon per (id, system). A later placement of the same id there is
            // dropped, an elder wonder included.
            if (taken.Add((id, system))) all.Add(new StarPhenomenon(id, system, galaxy.WebOf((uint)system), site, elder));
        }

        // The size of every web, counted once over the whole galaxy.
        int webs = galaxy.Webs;
        // One pass per web over all systems, so the cost is webs x AllCount. It is paid once,
        // inside the cached build.
        int[] sizes = Enumerable.Range(0, webs).Select(w => Enumerable.Range(0, galaxy.AllCount).Count(i => galaxy.WebOf((uint)i) == w)).ToArray();
        // Never fewer than one per web. At 12 per 100k, a 300-star web gives 0.036, which rounds
        // to 0 and is raised to 1. A 50,000-star web gives 6.
        int Count(int per100k, int web) => Math.Max(1, (int)Math.Round(per100k * sizes[web] / 100000.0, MidpointRounding.AwayFromZero));

        double Score(string id, uint system, bool deep)
        {
            // The top 53 bits make a double in [0, 1).
            double b = (SplitMix.Mix(history.GalaxySeed, Salt, SplitMix.Mix(Logistics.StoryVerbs.Seed(id), system, 1)) >> 11) * (1.0 / (1UL << 53));
            // Deep scores are lifted toward 1 as the open band grows. With band 4 the power is
            // 1/2, so 0.25 becomes 0.5.
            return deep ? Math.Pow(Math.Max(b, 1e-12), 1.0 / (1 + galaxy.OpenBand(system) / 4.0)) : b;
        }

        for (int w = 0; w < webs; w++)
        {
            var open = galaxy.OpenSpaceOf(w).ToList();
            // Candidates come from the first class present, in the order neutron star, white
            // dwarf, brown dwarf. With none of these, every open space is a candidate.
            var deadEnds = new[] { StarClass.NeutronStar, StarClass.WhiteDwarf, StarClass.BrownDwarf }
                .Select(c => open.Where(i => galaxy.StarOf(i) == c).ToList()).FirstOrDefault(l => l.Count > 0) ?? open;
            // A quark star sits on an old remnant: the first dead-end class present in the web, scored
            // without the open-band deepening.
            double DeepScore(uint i) => Score("quark_star", i, false);
            // ThenBy on the system id breaks score ties, so the chosen systems never depend on
            // sort stability.
            foreach (uint i in deadEnds.OrderByDescending(DeepScore).ThenBy(i => i).Take(Count(QuarkStarsPer100k, w))) Place("quark_star", (int)i, -1, 0);
            // White holes and cosmic strings claim space: an open space with no star of its own (a white hole is
            // an eruption source; a string passes through space that hits no star, Phenomena).
            bool FreeSpace(uint i) { var sc = galaxy.StarOf(i); return sc != StarClass.NeutronStar && sc != StarClass.BlackHole && !all.Any(a => a.System == (int)i); }
            foreach (var (pid, per) in new[] { ("white_hole", WhiteHolesPer100k), ("cosmic_string", CosmicStringsPer100k) })
            {
                var free = open.Where(FreeSpace);
                double FreeScore(uint i) => Score(pid, i, true);
                foreach (uint i in free.OrderByDescending(FreeScore).ThenBy(i => i).ToList().Take(Count(per, w))) Place(pid, (int)i, -1, 0);
            }
        }

        // Elder sites with their own matching wonder, on open space (doc/11): only sites the peoples themselves
        // raised (Elder Works, and the gate rings - themselves works) carry a structure the world remembers.
        foreach (var site in history.Sites.Where(s => s.ElderMade && galaxy.IsOpenSpace((uint)s.System)))
        {
            var elder = history.ElderOf(site.Elder);
            if (elder == null) continue;
            string pid = Elders.LinkedPhenomenon(elder.Template, site.Form);
            // Only Elder Works and gate rings with a linked phenomenon are placed.
            if (pid == null || (site.Kind != SiteKind.ElderWork && site.Kind != SiteKind.GateRing)) continue;
            Place(pid, site.System, site.Id, elder.Id);
        }

        // Catalogue order, not flag order: a wonder's vitals and near-quests read the flags in order.
        var order = Phenomena.Catalogue.Select(c => c.Id).ToList();
        // Systems order the entries within one id.
        return all.OrderBy(p => order.IndexOf(p.Id)).ThenBy(p => p.System).ToList();
    }
}
