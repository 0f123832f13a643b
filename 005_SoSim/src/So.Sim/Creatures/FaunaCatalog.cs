using System.Text.Json;
using System.Text.Json.Serialization;
using So.Catalog;
using So.Sim.Encounters;

namespace So.Sim.Creatures;

/// <summary>fauna.json as a catalog part — the world's native fauna (T3's content half), and the
/// bound drones the Pale Sovereign fields (<see cref="Bound"/>: Find cannot return them, or a
/// placed drone would flatten a native or be flattened for being a drone — REBOOT.md plan 35).</summary>
public static class FaunaCatalog
{
    /// <summary>
    /// Natives and bound drones are both read from this one file. Without it both lists are empty.
    /// </summary>
    public const string File = "fauna.json";
    /// <summary>A well-formed species that holds this little of the frontier (T3 share size, the one
    /// predicate catalog_test also pins): rarer than this and a player may never meet what the lore
    /// says is common — nothing could be tuned to fix it (rule 11).</summary>
    public const double MinShare = 0.001;

    /// <summary>...and commoner than this crowds out its own neighbours, and what a player expects
    /// of it (T3's bound, pinned with the chance and the amount by catalog_test.cs).</summary>
    public const double MaxShare = 0.01;

    /// <summary>
    /// Read through the current catalog set on every access.
    /// </summary>
    public static IReadOnlyList<FaunaSpecies> All => CatalogSet.Current.Get(Part);
    /// <summary>The bound drones — never <see cref="Find"/>, or a placed drone would flatten a
    /// native (or be flattened for being a drone).</summary>
    public static IReadOnlyList<FaunaSpecies> Bound => CatalogSet.Current.Get(BoundPart);

    /// <summary>
    /// Ordinal match, first hit, natives only.
    /// </summary>
    public static FaunaSpecies? Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>A native or a bound species — for the <see cref="EncounterSite.Quarry"/> the Sovereign
    /// flies, which may be either (<see cref="Find"/> cannot return a bound drone, and being able to
    /// return one here would flatten a drone for being the Sovereign's own quarry).</summary>
    public static FaunaSpecies? FindAny(string id)
    {
        // Lookup order is natives, then the Sovereign's Drones, then the bound list. A native id
        // wins over a bound one.
        var s = Find(id) ?? (id == History.PaleSovereign.Drones.Id ? History.PaleSovereign.Drones : null);
        return s ?? Bound.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>Bound first-wave species NA2 lets the Pale Sovereign fly beside the Drone (plan 43 —
    /// newly seen, never loaded from a residual snapshot's [name] order).</summary>
    public static readonly IReadOnlyList<string> FirstWave =
        ["lantern_maw", "hollow_shoal", "graft_wasp", "remora_tick", "hollow_moth", "tun_seed"];

    /// <summary>NE4's second wave: the quarry she hunts and the wings the Oathbroken keep (and the
    /// mine she works) — bound here so a residual write of them is as safe as Drone or the first wave.</summary>
    public static readonly IReadOnlyList<string> SecondWave =
        [ "scrawl", "glass_choir", "maw_sac", "tide_singer_veil", "under_ice_swimmer", "mirror_skein",
            "brood_lattice", "throat_of_the_dark", "drift_whale" ];

    /// <summary>NF1's second wave: what nebulae hold and the engravings use.</summary>
    public static readonly IReadOnlyList<string> NebulaWave = ["veil_weaver"];

    public static IReadOnlyList<FaunaSpecies> Parse(string json)
    {
        // A null document reads as an empty list.
        var doc = JsonSerializer.Deserialize<FileShape>(json, EncounterCatalog.Json);
        var all = doc?.Species ?? [];
        var errors = Validate(all);
        // Every problem is reported in one exception, and nothing from the file is kept.
        if (errors.Count > 0) throw new FormatException($"{File}: {string.Join("; ", errors)}");
        return all;
    }

    /// <summary>The bound species — the drones, validated with the same rules as the natives (the
    /// comment in Validate allows the drone_ models).</summary>
    public static IReadOnlyList<FaunaSpecies> ParseBound(string json)
    {
        var doc = JsonSerializer.Deserialize<FileShape>(json, EncounterCatalog.Json);
        var all = doc?.Bound ?? [];
        // Bound species use the bound rules: drone_ models allowed, no share and no weights.
        var errors = Validate(all, bound: true);
        if (errors.Count > 0) throw new FormatException($"{File} bound: {string.Join("; ", errors)}");
        return all;
    }

    /// <summary>Structural sanity — the constraints the file's own comment states. TestData and
    /// catalog_test.cs both read through <see cref="Find"/>.</summary>
    public static List<string> Validate(IReadOnlyList<FaunaSpecies> defs, bool bound = false)
    {
        // Collects every problem rather than stopping at the first.
        var errors = new List<string>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in defs)
        {
            // Rows without an id are reported as "(no id)".
            var at = d.Id.Length > 0 ? d.Id : "(no id)";
            void Bad(string why) => errors.Add($"{at}: {why}");

            // Ordinal compare, so ids differing only in case are distinct. The second copy of an
            // id is the one flagged.
            if (d.Id.Length == 0 || !ids.Add(d.Id))
                Bad("needs a unique id");
            if (d.Name.Length == 0)
                Bad("needs a name");
            if (!bound && !d.Model.StartsWith("fauna_", StringComparison.Ordinal))
                Bad("its model is named fauna_NN_<id> (creature models are not ships)");
            if (bound && !d.Model.StartsWith("drone_", StringComparison.Ordinal) && !d.Model.StartsWith("fauna_", StringComparison.Ordinal))
                Bad("a bound species' model is named drone_<id> or fauna_NN_<id>");
            // A clinger closes later than it tells, tells at least 1 s ahead, and keeps ShutShare
            // in [0,1] and BoardShare in [0,1).
            if (d.Cling is { } bonds && (d.Kind != FaunaKind.Biter || bonds.ClosedSeconds <= bonds.OpenTell || bonds.OpenSeconds <= 0
                || bonds.OpenTell < 1 || bonds.ShutShare is < 0 or > 1 || bonds.BoardShare is < 0 or >= 1 || bonds.DrillEvery <= 0))
                Bad("a clinger is a biter, tells at least a second before it opens, and its numbers make sense");
            if (d.StandIn.Length == 0)
                Bad("needs a stand-in model until its own exists");
            // Both sizes must be positive, with min ≤ max.
            if (d.Size.Length != 2 || d.Size[0] <= 0 || d.Size[0] > d.Size[1])
                Bad("needs a size [min, max]");
            if (d.Count.Length != 2 || d.Count[0] < 1 || d.Count[0] > d.Count[1] || d.Count[1] > 8)
                Bad("needs a count [min, max] of 1-8 bodies");
            if (d.Health <= 0)
                Bad("needs health");
            // A swarm has at least 2 members and a positive cloud.
            if (d.Kind == FaunaKind.Swarm && (d.Members.Length != 2 || d.Members[0] < 2 || d.Members[0] > d.Members[1] || d.Cloud <= 0))
                Bad("a swarm needs members and a cloud");
            if (d.Kind == FaunaKind.Lure && d.LureOffset <= 0)
                Bad("a lure needs its lamp's offset");
            if (d.Kind != FaunaKind.Husk && (d.SenseBy == FaunaSense.None || d.Sense <= 0 || d.HuntSpeed <= 0))
                Bad("a hunter needs a sense and a hunt speed");
            if (d.Kind == FaunaKind.Husk && d.SenseBy != FaunaSense.None)
                Bad("a husk does not hunt");
            // REQ survey-read/04 (rule 2): a damaging hunter that senses mere presence is telegraphed
            // for at least a second.
            if (d.Kind != FaunaKind.Husk && d.SenseBy == FaunaSense.Presence && d.Damage > 0 && d.Windup < 1)
                Bad("a damaging hunter that senses mere presence telegraphs for at least a second (rule 2)");
            if (d.Damage > 0 && d.Windup <= 0)
                Bad("damage is always telegraphed (rule 2: never random instant death)");
            // Natives hold between 0.1% and 1% of systems. Bound species carry no share at all.
            if (!bound && (d.Share < MinShare || d.Share > MaxShare))
                Bad($"a species holds {MinShare:P1}-{MaxShare:P0} of the frontier's systems (T3; rule 11: rare finds, never everywhere)");
            if (bound && (d.Share != 0 || d.Weights.Near + d.Weights.Middle + d.Weights.Deep + d.Weights.Graveyard != 0))
                Bad("a bound species is placed by its place alone (no share, no weights)");
            // Weights are non-negative and their sum is positive.
            if (!bound && (d.Weights.Near < 0 || d.Weights.Middle < 0 || d.Weights.Deep < 0 || d.Weights.Graveyard < 0
                           || d.Weights.Near + d.Weights.Middle + d.Weights.Deep + d.Weights.Graveyard <= 0))
                Bad("needs region weights");
            if (d.Weights.Near > d.Weights.Deep)
                Bad("rarer near the cores than in the deep (rule 11)");
            // The chance lies in (0, 1].
            if (d.Reward is { } rw && (rw.Good.Length == 0 || rw.Tonnes <= 0 || rw.Chance is <= 0 or > 1))
                Bad("a reward names a good, tonnes and a chance");
            if (d.Title.Length > 0 && !d.Title.StartsWith("enc.title.", StringComparison.Ordinal))
                Bad("a title is an enc.title.* flag (Atlas makes the look)");
            if (d.Kind == FaunaKind.Resonance && d.ActEvery <= 0)
                Bad("a choir sings continuously (act-seconds)");
            if (d.Kind == FaunaKind.Clutch)
            {
                // A clutch must not repeat (ActEvery ≤ 0) and must swell for at least 5 s.
                if (d.ActEvery > 0 || d.Reach <= 0 || d.Windup < 5)
                    Bad("a clutch bursts once, over a reach, after a long swell (at least 5 s)");
            }
            if (d.Kind == FaunaKind.Mimic && d.SenseBy != FaunaSense.Slow)
            {
                Bad("a mimic takes only a ship coming alongside (senses slow ships)");
            }
            if (d.Kind == FaunaKind.Leviathan)
            {
                // This is checked together with 612: a leviathan must have Feed, and only a
                // leviathan may.
                if (d.SenseBy != FaunaSense.Cargo || d.Feed is null)
                    Bad("a leviathan hunts ore in holds and can be fed");
            }
            if (d.Feed is { } fd)
            {
                if (d.Kind != FaunaKind.Leviathan || fd.Good.Length == 0 || fd.Tonnes <= 0)
                    Bad("only a leviathan is fed; feeding names a good and tonnes");
            }
            if (d.Remembers)
            {
                // The largest count must be at least 3 bodies.
                if (d.Count[1] < 3 || d.Kind != FaunaKind.Biter)
                    Bad("a remembering organism is many biting bodies");
            }
            if (d.Anchor == FaunaAnchor.Throat && d.Kind != FaunaKind.Biter)
                Bad("a throat holds only a biter");
            if (d.Anchor == FaunaAnchor.Nebula)
            {
                // Keys must be nebula place values other than "ambush", with weights of 0–3 that
                // sum above 0.
                if (d.Families is null || d.Families.Count == 0
                    || d.Families.Any(kv => !World.NebulaContents.PlaceValues.Contains(kv.Key) || kv.Key == "ambush" || kv.Value is < 0 or > 3)
                    || d.Families.Values.Sum() <= 0)
                    Bad("a nebula species names the families it nests in (weights 0-3, at least one above 0)");
            }
            if (d.Anchor != FaunaAnchor.Nebula && d.Families is { Count: > 0 })
                Bad("only a nebula species has family weights");
        }
        return errors;
    }

    public static readonly CatalogPart<IReadOnlyList<FaunaSpecies>> Part = new("fauna",
        set => set.Files.Has(File)
            ? Parse(set.Files.Text(File))
            : Array.Empty<FaunaSpecies>());

    /// The bound drones' own part — the natives' Find cannot return them (T3's single-reader
    /// contract: a placed drone would flatten a native, or be flattened for being a drone).
    public static readonly CatalogPart<IReadOnlyList<FaunaSpecies>> BoundPart = new("fauna_bound",
        set => set.Files.Has(File)
            ? ParseBound(set.Files.Text(File))
            : Array.Empty<FaunaSpecies>());

    /// <summary>fauna.json holds two species lists: the frontier's own (<see cref="Part"/>) and the
    /// bound drones (<see cref="BoundPart"/>, T3's drones row). A drone sharing <see cref="All"/>
    /// would be a native — it would flatten a native for being a drone, and a player shown one
    /// wearing its own name (rule 9).</summary>
    private sealed class FileShape
    {
        /// <summary>
        /// Both lists default to empty, so a file with only one list still parses.
        /// </summary>
        public FaunaSpecies[] Species { get; set; } = [];
        public FaunaSpecies[] Bound { get; set; } = [];
    }
}
