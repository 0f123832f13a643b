/*
 * Picks turncoat NPCs from a galaxy and a seed, so the same seed yields the same rows. Build
 * groups eligible open-space systems by web and holder, then asks Make for a few hashed homes per
 * large enough holder, then adds one mystery trader per web. Make and the mystery step both call
 * Lane for a home-first stop list. At run time, Row.StopAt hashes the current stop window to pick
 * one of those stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>
/// Turncoats: hands who left their own people and now serve someone else. Every holder large enough gets a few, pirates more densely than lawful
/// holders, and every web gets one mystery figure from a people that doesn't belong there. Each walks a short lane of stops near home.
/// </summary>
public static class Turncoats
{
    /// <summary>
    /// Lowest open band for both homes and lane stops.
    /// </summary>
    public const int MinBand = 3;
    public const int PerLawful = 150;
    public const int PerPirate = 50;
    public const int HolderMinimum = 20;
    /// <summary>
    /// Length of one stop window in ticks: StopAt holds one stop for this long.
    /// </summary>
    public const long StopTicks = 108000L;
    public const long RespawnTicks = 2592000L;
    public const int LaneJumps = 2;
    public const int MaxStops = 12;

    /// <summary>
    /// Shared by the home ordering in Build and the window hash in StopAt.
    /// </summary>
    const ulong Salt = 6076853721252320339UL;
    const ulong MysterySeedSalt = 0x4D59_5354UL;
    const ulong MysteryDiceSalt = 6076853721252320286UL;
    const ulong MakeDiceSalt = 6076853721252320257UL;

    /// <summary>The hint a player gets about where a turncoat came from.</summary>
    public static string ClueOf(string people, bool servesPirates)
    {
        // Sol or rebel people serving pirates are labelled deserters. Lawful hosts fall through to
        // an "ex-" label.
        if (servesPirates && (people == "sol" || people == "rebel")) return "Sol deserter";
        // Rebels are named as Sol. Then the people name is tried, then the faction short name,
        // then the raw string.
        return "ex-" + (Origins.PeopleName(people == "rebel" ? "sol" : people)
                        ?? Factions.Find(people)?.ShortName
                        ?? (people == "slagpit" ? "pirate" : people));
    }

    /// <summary>The people a web's mystery figure belongs to: never the web's own.</summary>
    public static string MysteryPeople(string origin) => origin switch
    {
        "sol" => "ai",
        "ai" => "organic",
        _ => "sol"
    };

    public static IReadOnlyList<Row> Build(Galaxy g, ulong seed)
    {
        var rows = new List<Row>();
        // Ordinal sorting keeps the holder order, and so the Row indices, fixed for a given
        // galaxy.
        var byHolder = new SortedDictionary<string, List<uint>>(StringComparer.Ordinal);
        var byWeb = new Dictionary<int, List<uint>>();

        foreach (uint id in g.OpenSpace)
        {
            if (g.OpenBand(id) < MinBand) continue;
            string? book = MapDanger.BookAt(g, id, null, null);
            int web = g.WebOf(id);
            // Systems with no danger book or no web are never homes or mystery candidates.
            if (book is null || web < 0) continue;
            HolderInfo? holder = Holders.Of(Holders.At(g, id));
            if (holder is null) continue;

            string key = web + "|" + holder.Name;
            if (!byHolder.TryGetValue(key, out List<uint>? inHolder)) byHolder[key] = inHolder = new List<uint>();
            inHolder.Add(id);
            if (!byWeb.TryGetValue(web, out List<uint>? inWeb)) byWeb[web] = inWeb = new List<uint>();
            inWeb.Add(id);
        }

        foreach ((string key, List<uint> systems) in byHolder)
        {
            int bar = key.IndexOf('|');
            int web = int.Parse(key.Substring(0, bar));
            bool pirate = Factions.IsPirateBook(Holders.Of(key.Substring(bar + 1))?.Book);
            if (systems.Count < HolderMinimum) continue;

            // For example, 400 lawful systems: 400/150 ≈ 2.67, so 3 turncoats. 20 pirate systems:
            // 0.4 rounds to 0, and Max lifts it to 1. Math.Round rounds halves to even, so 125/50
            // = 2.5 gives 2.
            int count = Math.Max(1, (int)Math.Round((double)systems.Count / (pirate ? PerPirate : PerLawful)));
            foreach (uint home in systems.OrderBy(id => SplitMix.Mix(seed, id, Salt)).Take(count))
            {
                // Index is rows.Count, not a counter, so indices stay contiguous when Make returns
                // null.
                Row? row = Make(g, seed, rows.Count, home, g.WebOrigin(web), pirate);
                if (row is not null) rows.Add(row);
            }
        }

        for (int web = 0; web < g.Webs; web++)
        {
            if (!byWeb.TryGetValue(web, out List<uint>? systems) || systems.Count == 0) continue;
            string origin = g.WebOrigin(web);
            // XOR-ing the seed gives an order independent of the holder picks. The mystery home
            // can still match a turncoat home.
            uint home = systems.OrderBy(id => SplitMix.Mix(seed ^ MysterySeedSalt, id, Salt)).First();
            string people = MysteryPeople(origin);
            var dice = new SplitMix(SplitMix.Mix(seed, home, MysteryDiceSalt));
            // Mystery rows use grade 0, not worn, and a lane with every nearby open system.
            rows.Add(new Row(rows.Count, home, origin, Factions.OfNpc(origin) ?? "sol", NpcRole.Trader, people, "",
                people == "ai" || people == "organic" ? people : "sol", "", 0, false, true, Lane(g, home, _ => true), dice.Next()));
        }

        return rows;
    }

    static Row? Make(Galaxy g, ulong seed, int index, uint home, string origin, bool pirate)
    {
        // Draw order matters. Lawful rows use the first draw for the people, pirate rows use it
        // for the grade. The last draw is the row seed.
        var dice = new SplitMix(SplitMix.Mix(seed, home, MakeDiceSalt));
        string people, serves, enemyOf, namePeople;
        NpcRole role;
        if (pirate)
        {
            people = "sol";
            serves = "pirate";
            role = NpcRole.Pirate;
            enemyOf = "sol";
            namePeople = "sol";
        }
        else
        {
            // The people must appear in the origin's raider mix, or Sol's if none. It must differ
            // from the origin, must not be rebel, and Muster.Query must return patrols for it at
            // 3.
            string[] candidates = (Muster.RaiderMix.GetValueOrDefault(origin) ?? Muster.RaiderMix["sol"])
                .Select(m => m.Item1)
                .Where(p => p != origin && p != "rebel" && Muster.Query(p, NpcRole.Patrol, 3).Count > 0)
                .ToArray();
            if (candidates.Length == 0) return null;
            people = candidates[(int)(dice.Next() % (ulong)candidates.Length)];
            serves = Factions.OfNpc(origin) ?? "sol";
            namePeople = origin;
            enemyOf = "pirate";
            role = NpcRole.Patrol;
        }

        string? ownHolder = MapDanger.BookAt(g, home, null, null);
        // Grade is 1 to 3. Stops are kept only where the danger book matches the home's.
        return new Row(index, home, origin, serves, role, people, enemyOf, namePeople, ClueOf(people, pirate), 1 + (int)(dice.Next() % 3UL),
            true, false, Lane(g, home, s => MapDanger.BookAt(g, s, null, null) == ownHolder), dice.Next());
    }

    /// <summary>Home first, then up to the rest of the stops within a couple of jumps, in id order.</summary>
    static uint[] Lane(Galaxy g, uint home, Func<uint, bool> keep)
    {
        var seen = new HashSet<uint> { home };
        var frontier = new List<uint> { home };
        // Breadth-first search: seen ends up with every system within LaneJumps jumps of home.
        for (int jump = 0; jump < LaneJumps; jump++)
        {
            var next = new List<uint>();
            foreach (uint s in frontier)
                foreach (uint n in g.JumpNeighbours(s))
                    if (seen.Add(n)) next.Add(n);
            frontier = next;
        }

        List<uint> stops = seen
            .Where(s => s != home && g.IsOpenSpace(s) && g.OpenBand(s) >= MinBand && keep(s))
            .OrderBy(s => s)
            .Take(MaxStops - 1)
            .ToList();
        // Home is always first, so Stops has at least one entry and at most MaxStops.
        stops.Insert(0, home);
        return stops.ToArray();
    }

    public sealed record Row(
        int Index,
        uint Home,
        string Origin,
        string Serves,
        NpcRole Role,
        string People,
        string EnemyOf,
        string NamePeople,
        string Clue,
        int Grade,
        bool Worn,
        bool Mystery,
        uint[] Stops,
        ulong Seed)
    {
        /// <summary>Where the turncoat waits during the stop window that holds this tick.</summary>
        public uint StopAt(long tick) => Stops[(int)(SplitMix.Mix(Seed, (ulong)(tick / StopTicks), Salt) % (ulong)Stops.Length)];
    }
}
