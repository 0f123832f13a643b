using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Social;
using So.Sim.Territory;
using So.Sim.World;

namespace So.Sim.Colonies;

/// <summary>The services a colony offers by its tier: its bays and their speed, fuel and repairs, a refinery, a
/// lab slot, a drydock, and its market.</summary>
public sealed record ColonyServices(
    ColonyTier Tier, int Bays, double BaySpeed, bool FuelAndRepairs, bool Refinery, bool LabSlot, bool Drydock, string Market)
{
}

/// <summary>The world outside a government colony, sampled where it stands: how long it has held what it holds,
/// how unquiet its people are, and how much danger and want the time of war has put around it.</summary>
public readonly record struct NpcColonyConditions(double WeeksHeld, double Unrest, double WarDemand, bool Front, bool Blockaded)
{
    /// <summary>A colony long held, quiet, behind its own lines, in a peace — fully grown.</summary>
    public static NpcColonyConditions Calm => new(double.PositiveInfinity, 0, 1, false, false);
}

/// <summary>The colonies no player founded: the seeded galaxy's government colonies, sized by the conditions
/// around them, and the starting worlds each people plants.</summary>
public static class NpcColonies
{
    /// <summary>Their place in a carrying capacity: the smallest a world's colony is seeded at…</summary>
    public const double MinShare = 0.2;
    /// <summary>…the largest (also the factor a colony on the front is held to).</summary>
    public const double MaxShare = 0.8;
    /// <summary>The stock a fresh colony is fed from: this many days of its needs per kind.</summary>
    public const double StockDays = 7;
    /// <summary>Where a new colony's growth starts, as a fraction of full; it then grows at <c>GrowthPerWeek</c>.
    /// Also the most unrest takes off its vigour.</summary>
    public const double RegrowFrom = 0.3;
    /// <summary>K, the most starting worlds any one people plants.</summary>
    public const int StartingCap = 30;

    /// <summary>What a colony stands on: <paramref name="body"/> of <paramref name="system"/>, held by
    /// <paramref name="holder"/>, at step <paramref name="step"/> — or <c>null</c> if no government founded one.
    /// Sampled under <see cref="NpcColonyConditions.Calm"/>.</summary>
    public static ColonyState? Of(uint system, SystemBody body, Holder holder, long step, ColonyRules rules) =>
        Of(system, body, holder, step, rules, NpcColonyConditions.Calm);

    /// <summary>The NPC colony at <see cref="Of(uint,SystemBody,Holder,long,ColonyRules)"/>, sampled where it now
    /// stands: smaller the younger, the more unquiet, on a front or under a blockade, and with the fewer stores the
    /// more it is cut off or unquiet.</summary>
    public static ColonyState? Of(uint system, SystemBody body, Holder holder, long step, ColonyRules rules,
        NpcColonyConditions at, string? people = null)
    {
        // the people behind the colony: its holder's when none is given.
        people ??= WorldFit.PeopleOfHolder(holder.Faction);
        // Only a faction holder can own one, never on a station, and only on a world with natural
        // quality above zero for the people; every other case gets null.
        if (holder.Kind != HolderKind.Faction || body.Kind == BodyKind.Station
            || ColonyRules.NaturalQuality(body, people) <= 0) return null;
        var colony = Colony.Found(system, body, System.Guid.Empty, step, rules, flareStar: false, people: people);
        // The ticket depends only on system and body, so the same world is given the same share
        // every time it is sampled.
        var ticket = SplitMix.Mix(system, body.Id, 0x4E50434Ful);            // "NPCO" — its own seeding ticket
        // (ticket >> 11) keeps 53 bits and × 2⁻⁵³ maps them to [0, 1), so the share lies in
        // [MinShare, MaxShare) before vigour. Example: fraction 0.5 gives 0.5; under a blockade
        // (×0.7) it is 0.35.
        var share = (MinShare + (MaxShare - MinShare) * ((ticket >> 11) * 1.1102230246251565e-16)) * Vigour(at, rules);
        // Population is rounded to a multiple of ten (ties to even) and never falls below one pod.
        // Example: cap 1234 × 0.5 = 617 → 620.
        colony.Population = System.Math.Max(rules.PodPeople, System.Math.Round(Colony.PopulationCap(colony) * share / 10) * 10);
        // a week of its needs, scaled down by its unrest and by logistics: a blockaded one runs on hand, a colony
        // at a front runs lean.
        var days = StockDays * (at.Blockaded ? 0.25 : 1) * (at.Front ? 0.5 : 1) * (1 - 0.5 * System.Math.Clamp(at.Unrest, 0, 1));
        foreach (var (kind, perWeek) in Colony.Upkeep(colony, rules))
            if (perWeek > 0) colony.Stock[kind] = perWeek * days;
        colony.Unrest = System.Math.Clamp(at.Unrest, 0, 1);
        // War demand never falls below 1, which is what Calm uses for peace.
        colony.WarDemand = System.Math.Max(1, at.WarDemand);
        colony.Front = at.Front;
        colony.Blockaded = at.Blockaded;
        return colony;
    }

    /// <summary>The people a faction plants its starting worlds for — <c>null</c> when it is unknown or of a role
    /// that plants none. <see cref="StartingSet"/> takes it by name.</summary>
    public static string? StartingPeopleOf(string faction)
    {
        var hi = Holders.Of(faction);
        return hi is { Role: HolderRole.Major } ? hi.People : null;
    }

    /// <summary>The settled worlds at the start: each people takes the habitable worlds of its own systems,
    /// nearest to its web's capital first and, within a hop, the best fit first, until it has at least
    /// <paramref name="cap"/>. Every people then plants the same number, <c>K = min(cap, smallest list)</c>.
    /// Returned as (system, body) keys, K, and how many worlds each people could have had (at most the cap).</summary>
    public static StartingColonies StartingSet(Galaxy galaxy, int cap = StartingCap)
    {
        // the sites: each people's open systems reachable from its capital, nearest first.
        var cands = new Dictionary<string, List<(uint System, uint Body)>>();
        foreach (var people in new[] { "sol", "ai", "organic" })
        {
            var web = galaxy.WebOfOrigin(people);
            // A people with no web of origin gets no candidate list, so it does not pull K down.
            if (web < 0) continue;
            var capital = galaxy.WebCapital(web);                                  // the capital: hop 0
            var hops = galaxy.JumpHops(capital);                                   // hops (not pushes): the web is the highways
            // Unreached systems (hop < 0) and systems that are not open space are dropped; sorting
            // by id within a hop keeps the walk deterministic.
            var near = Enumerable.Range(0, hops.Length)
                                 .Where(i => hops[i] >= 0 && galaxy.IsOpenSpace((uint)i))
                                 .OrderBy(i => hops[i]).ThenBy(i => i);
            var list = new List<(uint System, uint Body)>();
            var level = new List<(uint System, SystemBody World, double Fit)>();
            var hop = -1;
            foreach (var i in near)
            {
                var system = (uint)i;
                // Entering a new hop first flushes the previous hop, best fit first. The cap is
                // checked only between hops, so the list can run past the cap by the last hop's
                // worlds.
                if (hops[i] != hop) { Hop(level, list); if (list.Count >= cap) break; hop = hops[i]; }
                // A system kept by one people is skipped by the others, so no two peoples share a
                // site.
                if (StartingPeopleOf(PlanFaction(galaxy, system)) != people) continue; // another faction's record: never plant here
                var here = galaxy.Find(system);
                if (here is null) continue;
                var holder = TerritoryRules.LaunchHolder(here);
                foreach (var body in here.Bodies)
                    if (Of(system, body, holder, 0, ColonyRules.Design) is not null)
                        level.Add((system, body, WorldFit.For(people, body)));
            }
            // Flushes the last hop when the walk ends without a break; after a break the level is
            // already empty.
            Hop(level, list);
            if (list.Count > 0) cands[people] = list;
        }
        // Example: lists of 40, 25 and 33 with cap 30 give K = 25.
        var k = cands.Count == 0 ? 0 : System.Math.Min(cap, cands.Values.Min(l => l.Count));
        var worlds = new HashSet<(uint System, uint Body)>();
        // Each people plants exactly its first K sites, nearest and best first.
        foreach (var list in cands.Values) worlds.UnionWith(list.Take(k));
        return new StartingColonies(worlds, k,
            cands.ToDictionary(kv => kv.Key, kv => System.Math.Min(cap, kv.Value.Count)));
    }

    /// <summary>The faction that holds <paramref name="id"/>: the frontier node's in its own web, the region's
    /// otherwise — taken before any ledger is built.</summary>
    private static string? PlanFaction(Galaxy galaxy, uint id) =>
        id < galaxy.WebCount ? galaxy.Frontier.Node(id)?.Faction : galaxy.RegionOf(id)?.Find(id)?.Faction;

    /// <summary>The colony's health: full when long held, regrowing when new, and scaled down the more unquiet it
    /// is, on a front or under a blockade.</summary>
    public static double Vigour(NpcColonyConditions at, ColonyRules rules)
    {
        double v = 1;
        if (!double.IsPositiveInfinity(at.WeeksHeld))
        {
            // a new colony starts at RegrowFrom and grows by GrowthPerWeek each week held, up to 1.
            v = RegrowFrom;
            // Applies one week of growth per whole week held. The 1e-9 lets a count such as
            // 2.9999999 count as 3. The loop stops at 1, or after 1000 weeks. Negative weeks count
            // as 0. Example: GrowthPerWeek 0.1 and 3 weeks gives 0.3 × 1.1³ ≈ 0.40.
            for (int w = 0; w + 1 <= System.Math.Max(0, at.WeeksHeld) + 1e-9 && (v < 1 && w < 1000); w++)
                v *= 1 + rules.GrowthPerWeek;
            v = System.Math.Min(1, v);
        }
        // Full unrest takes 30% off. Example: long held, unrest 0.5 and on a front gives 1 × 0.85
        // × 0.8 = 0.68.
        return v * (1 - RegrowFrom * System.Math.Clamp(at.Unrest, 0, 1))
            * (at.Front ? MaxShare : 1)                         // one held on the front: dug in and depleted
            * (at.Blockaded ? 0.7 : 1);                         // one under a blockade: curbed
    }

    /// <summary>One hop's worlds (<paramref name="level"/>), added to <paramref name="into"/> best fit first, ties
    /// broken by a fixed hash of the world. The level is then cleared.</summary>
    internal static void Hop(List<(uint System, SystemBody World, double Fit)> level, List<(uint System, uint Body)> into)
    {
        // The hash tie-break makes the order of equal fits independent of the order the worlds
        // were added in.
        foreach (var w in level.OrderByDescending(w => w.Fit).ThenBy(w => SplitMix.Mix(w.System, w.World.Id, 0x5247_3353ul)))
            into.Add((w.System, w.World.Id));
        // Cleared so the caller can reuse the same list for the next hop.
        level.Clear();
    }

    /// <summary>What the start grants: the worlds planted, K — the number every people plants — and for each people
    /// the lesser of the cap and its own count of sites.</summary>
    public sealed record StartingColonies(IReadOnlySet<(uint System, uint Body)> Worlds, int K, IReadOnlyDictionary<string, int> Supply)
    {
        /// <summary>Whether (<paramref name="system"/>, <paramref name="body"/>) is a start world.</summary>
        public bool Contains(uint system, uint body) => Worlds.Contains((system, body));
    }
}
