using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using So.Sim.Encounters;
using So.Sim.World;

namespace So.Sim.History;

public static class DeadBefore
{
    static IReadOnlyList<DeadSiteDef>? _all;

    public const int SpreadJumps = 12;

    public static IReadOnlyList<DeadSiteDef> All => _all ??= Load();

    /// The authored definition with this id, null if there is none.
    public static DeadSiteDef? Find(string id) => All.FirstOrDefault(d => d.Id == id);

    static DeadSiteDef[] Load()
    {
        using var stream =
            Assembly.GetExecutingAssembly().GetManifestResourceStream("So.Sim.History.dead_before.json")
            ?? throw new InvalidOperationException("dead_before.json is not embedded");
        return JsonSerializer
            .Deserialize<File>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?.Sites ?? Array.Empty<DeadSiteDef>();
    }

    /// An unknown name is this catalog's authoring error.
    public static SiteKind ParseKind(string kind) => kind switch
    {
        "dead_homeworld" => SiteKind.DeadHomeworld,
        "abandoned_colony" => SiteKind.AbandonedColony,
        "battle_wrecks" => SiteKind.BattleWrecks,
        "lone_derelict" => SiteKind.LoneDerelict,
        "archive_vault" => SiteKind.ArchiveVault,
        "monument" => SiteKind.Monument,
        "probe" => SiteKind.Probe,
        "debris_ring" => SiteKind.DebrisRing,
        "buried_city" => SiteKind.BuriedCity,
        "gate_ring" => SiteKind.GateRing,
        _ => throw new ArgumentException($"'{kind}' is not a stored history site kind"),
    };

    /// Near 1, middle 2, deep and graveyard 3, every other region 0.
    public static double RegionWeight(EncounterRegion r) =>
        r switch
        {
            EncounterRegion.Near => 1,
            EncounterRegion.Middle => 2,
            EncounterRegion.Deep or EncounterRegion.Graveyard => 3,
            _ => 0,
        };

    static EncounterRegion FromRegion(string from) =>
        from switch
        {
            "middle" => EncounterRegion.Middle,
            "deep" => EncounterRegion.Deep,
            _ => EncounterRegion.Near,
        };

    /// The sites placed for this world. Per rolled definition in catalog order, candidates are the recorded sites of its kind in a region of weight above zero, sorted by id. Up to four passes loosen the rules: the first keeps the definition's From, the first two require a fallen species for a Dead item, the first three keep SpreadJumps from the item's earlier picks. Sites in an untaken web (and of a fallen species, when Dead) are preferred; a Dead item then narrows to extinct, else fallen species. The pick is region-weighted by a SplitMix off Mix(GalaxySeed, Fnv(id), 0xDEADBEF0).
    public static IReadOnlyList<DeadSite> Place(HistoryRecord record, Galaxy galaxy)
    {
        var regions = new Dictionary<int, EncounterRegion>();
        EncounterRegion RegionOf(int system) =>
            regions.TryGetValue(system, out var r) ? r : regions[system] = EncounterRegions.Placement(galaxy, (uint)system);
        bool Fallen(HistorySite s) => DeadBefore.Fallen(record.SpeciesOf(s.Species));
        double WeightOf(HistorySite s) => RegionWeight(RegionOf(s.System));

        var sites = new List<DeadSite>();
        var used = new HashSet<int>();
        var webs = new HashSet<int>();
        foreach (var def in All)
        {
            if (def.Quest > 0)
                continue;
            var kind = def.SiteKind;
            var from = FromRegion(def.From);
            var candidates = record.Sites
                .Where(s => s.Kind == kind && RegionWeight(RegionOf(s.System)) > 0)
                .OrderBy(s => s.Id)
                .ToList();
            var placed = new List<int>();
            var seed = SplitMix.Mix(record.GalaxySeed, Fnv(def.Id), 0xDEADBEF0UL);
            for (var i = 0; i < def.Count; i++)
            {
                var pairs = new List<HistorySite>();
                for (var pass = 0; pass < 4 && pairs.Count == 0; pass++)
                {
                    pairs = candidates
                        .Where(s => !used.Contains(s.System) && (pass > 0 || RegionOf(s.System) >= from))
                        .ToList();
                    if (pass < 3)
                    {
                        foreach (var taken in placed)
                        {
                            var hops = galaxy.JumpHops((uint)taken);
                            pairs = pairs
                                .Where(s =>
                                    (uint)s.System < hops.Length
                                    && (hops[s.System] < 0 || hops[s.System] >= SpreadJumps)
                                )
                                .ToList();
                        }
                    }
                    if (def.Dead && pass < 2 && pairs.Count > 0 && !pairs.Any(Fallen))
                        pairs = new List<HistorySite>();
                }
                if (pairs.Count == 0)
                    break;
                var open = pairs
                    .Where(s => !webs.Contains(galaxy.WebOf((uint)s.System)) && (!def.Dead || Fallen(s)))
                    .ToList();
                if (open.Count > 0)
                    pairs = open;
                if (def.Dead)
                    pairs = Dead(record, pairs);
                double mass = pairs.Sum(WeightOf);
                double r = new SplitMix(SplitMix.Mix(seed, (ulong)i, 0UL)).NextDouble() * mass;
                var pick = pairs[pairs.Count - 1];
                foreach (var s in pairs)
                {
                    double w = RegionWeight(RegionOf(s.System));
                    if (r < w)
                    {
                        pick = s;
                        break;
                    }
                    r -= w;
                }
                used.Add(pick.System);
                webs.Add(galaxy.WebOf((uint)pick.System));
                placed.Add(pick.System);
                sites.Add(new DeadSite(def, pick.Id, pick.System));
            }
        }
        return sites;
    }

    /// Quest anchors: each quest line with an anchor and a catalog item for its line gets that item at the anchor.
    public static IReadOnlyList<DeadSite> FromQuests(IEnumerable<QuestSite> quests)
    {
        var sites = new List<DeadSite>();
        var byQuest = All.Where(d => d.Quest > 0).ToDictionary(d => d.Quest);
        foreach (var q in quests)
        {
            if (q.Anchor >= 0 && byQuest.TryGetValue(q.Line, out var def))
                sites.Add(new DeadSite(def, q.Anchor, (int)q.System));
        }
        return sites;
    }

    public static bool Fallen(HistorySpecies? s) =>
        s is { Status: SpeciesStatus.Diminished or SpeciesStatus.Collapsed or SpeciesStatus.Extinct };

    /// Extinct species' sites first, then fallen ones', else all of them.
    static List<HistorySite> Dead(HistoryRecord record, List<HistorySite> pins)
    {
        var extinct = pins
            .Where(s => record.SpeciesOf(s.Species) is { Status: SpeciesStatus.Extinct })
            .ToList();
        if (extinct.Count > 0)
            return extinct;
        var fallen = pins.Where(s => Fallen(record.SpeciesOf(s.Species))).ToList();
        return fallen.Count > 0 ? fallen : pins;
    }

    static ulong Fnv(string s)
    {
        ulong hash = 14695981039346656037UL;
        foreach (var c in s)
        {
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    sealed class File
    {
        public DeadSiteDef[] Sites { get; set; } = Array.Empty<DeadSiteDef>();
    }
}
