using System.Collections.Generic;
using System.Linq;
using So.Sim.Languages;

namespace So.Sim.History;

/// <summary>
/// Local specialties — resources scarce elsewhere, keyed to the habitat a
/// species lived in and backed by an event it lived through.
/// Design/local_resources.md.
/// </summary>
public static class Specialties
{
    /// <summary>
    /// Most a standout ingredient's stat may improve by — a hard cap. Authored
    /// specialties take it whole; drawn ones land between 3% and 5%.
    /// </summary>
    public const double StandoutMax = 0.05;

    /// <summary>Price spread fences: a named item never flips far from goods of its building type.</summary>
    public const double PriceBand = 0.15;

    /// <summary>A people holds at most this many specialties. Design/history.md line 232.</summary>
    public const int MaxPerPeople = 2;

    /// <summary>
    /// One formation per idiom slot, which keeps a People's Markets register
    /// reading with one description per place. Keyword is what a Language
    /// reads when it translates; Word is what it carries in register.
    /// </summary>
    /// <remarks>
    /// The vocabulary, deliberately not a third flavour system: Settled are the
    /// worlds and ores a People came to where it was; Fought what it met there.
    /// Keywords and Words are already-translating parts, so every name builds
    /// from them in the listener's own register with no new prose to carry.
    /// </remarks>
    public static IReadOnlyList<Formation> Formations => All;

    /// <summary>
    /// Emergence appears in both lists, so any formation can anchor on a species' emergence.
    /// </summary>
    private static readonly EventKind[] Settled =
        [EventKind.Settle, EventKind.Monument, EventKind.Contact, EventKind.StageUp, EventKind.Emergence];
    private static readonly EventKind[] Fought =
        [EventKind.Battle, EventKind.Catastrophe, EventKind.Collapse, EventKind.War, EventKind.Emergence];

    /// <summary>The twelve. Stats are existing recipe stats — no new stat is invented here.</summary>
    public static readonly IReadOnlyList<Formation> All =
    [
        new("vent_chimney", [Habitat.UnderIce, Habitat.Ocean, Habitat.Volcanic], "ore.singing_quartz", "sonar sensor range", "Song",
            Settled, ["vent", "chimney"]),
        new("nodules", [Habitat.Ocean, Habitat.Caverns, Habitat.Garden], "ore.cobalt", "magnet coil field", "Stone",
            Settled, ["nodule", "manganese"]),
        new("evaporite", [Habitat.Desert, Habitat.Tundra, Habitat.Volcanic], "ore.ember_salt", "capacitor output", "Salt",
            Settled, ["evaporite"]),
        new("geode", [Habitat.Volcanic, Habitat.Caverns, Habitat.HighGravity], "ore.rare_earth", "magnet strength", "Hollow",
            Settled, ["geode"]),
        new("fulgurite", [Habitat.Desert, Habitat.GasGiant, Habitat.Twilight], "ore.silica_sand", "sensor clarity", "Thorn",
            Fought, ["fulgurite", "lightning"]),
        new("tektite", [Habitat.Desert, Habitat.Tundra, Habitat.HighGravity, Habitat.Twilight, Habitat.Garden], "ore.tungsten", "armour hardness", "Ash",
            Fought, ["tektite", "impact"]),
        new("banded_iron", [Habitat.Garden, Habitat.Tundra, Habitat.HighGravity], "ore.titanium", "plate strength", "Old",
            Settled, ["banded"]),
        new("reef_carbonate", [Habitat.Ocean, Habitat.Garden], "ore.phosphate", "repair rate", "Shore",
            Settled, ["reef", "carbonate"]),
        new("amber", [Habitat.Garden, Habitat.Twilight, Habitat.Tundra], "ore.carbon_rock", "hull regrowth", "Ember",
            Fought, ["amber"]),
        new("nacre", [Habitat.Ocean, Habitat.UnderIce, Habitat.Garden, Habitat.Volcanic], "ore.iridium", "plate armour", "Pale",
            Settled, ["nacre", "ceramic grown"]),
        new("aerogel", [Habitat.GasGiant, Habitat.Twilight], "ore.shiver_rock", "coolant mass", "Cold",
            Settled, ["aerogel"]),
        new("spring_sinter", [Habitat.Volcanic, Habitat.Desert, Habitat.Caverns], "ore.sulphur", "fuel economy", "Fire",
            Fought, ["sinter", "spring"]),
    ];

    public sealed record Formation(
        string Id, Habitat[] Habitats, string Slot, string Stat, string Word,
        EventKind[] Events, string[] Keywords);

    public static Formation? Find(string id) => All.FirstOrDefault(f => f.Id == id);

    /// <summary>Deterministic per culture: about a third of species have none, nearly half one, a fifth two.</summary>
    public static int Count(ulong cultureSeed)
    {
        // Salt 23020 keeps the count apart from the anchor and price stream (23021) and the
        // ordering (23022). n runs 0 to 99.
        ulong n = new SplitMix(SplitMix.Mix(cultureSeed, 23020ul, 0)).Next() % 100;
        // 0–34 gives none (35%), 35–79 one (45%), 80–99 two (20%). The result never exceeds
        // MaxPerPeople.
        return n < 35 ? 0 : n < 80 ? 1 : 2;
    }

    /// <summary>Up to <see cref="Count"/>, each backed by an event the species lived. None when it is not living.</summary>
    public static List<HistorySpecialty> Draw(HistorySpecies s, IReadOnlyList<HistoryEvent> events)
    {
        List<HistorySpecialty> list = [];
        if (!s.Living) return list;
        int want = Count(s.CultureSeed);
        if (want == 0) return list;
        // One stream is passed by ref through every Make, so each pick moves it on. Reordering
        // formations or draws changes every later value.
        SplitMix r = new(SplitMix.Mix(s.CultureSeed, 23021ul, 0));
        // Habitat decides the eligible set, the rest orders it: seeded by the
        // people and the formation.
        foreach (Formation f in All.Where(f => f.Habitats.Contains(s.Habitat))
            .OrderBy(f => SplitMix.Mix(s.CultureSeed, 23022ul, Mix64(f.Id)))) {
            // Fewer formations may fit the habitat than wanted, so the list can come back short.
            if (list.Count >= want) break;
            list.Add(Make(s, f, events, ref r, authored: "", slot: null));
        }
        return list;
    }

    /// <summary>Used by the drawer and by the bake's named set, which passes an authored name.</summary>
    /// <param name="slot">Null for a drawn one, which takes the slot the formation belongs to;
    /// given when an authored specialty's slot differs from its formation's.</param>
    public static HistorySpecialty Make(HistorySpecies s, Formation f, IReadOnlyList<HistoryEvent> events, ref SplitMix r,
        string authored, string? slot)
    {
        // A species matches as A for any kind, but as B only for War, Peace or Treaty. The kind
        // must still be one the formation lists.
        List<HistoryEvent> matching = events.Where(e =>
            (e.A == s.Id || (e.B == s.Id && e.Kind is EventKind.War or EventKind.Peace or EventKind.Treaty))
            && f.Events.Contains(e.Kind)).ToList();
        // Without a matching event it falls back to the species' first Settle. With neither, the
        // anchor is null, Event becomes -1 and the word becomes Old. The stream advances only when
        // something matched.
        HistoryEvent? anchor = matching.Count > 0 ? matching[(int)(r.Next() % (ulong)matching.Count)]
            : events.FirstOrDefault(e => e.Kind == EventKind.Settle && e.A == s.Id);

        // Modulo and division bind before the add, so a drawn stat is 0.03, 0.04 or 0.05. Authored
        // ones take 0.05 without drawing, which shifts the price draw.
        double stat = authored.Length > 0 ? StandoutMax : System.Math.Round(0.03 + r.Next() % 3 / 100.0, 2);
        // 0 to 24 hundredths gives 0.88 to 1.12, inside PriceBand either side of 1.
        double price = System.Math.Round(0.88 + r.Next() % 25 / 100.0, 2);

        string aWord = anchor?.Kind switch
        {
            EventKind.War or EventKind.Battle or EventKind.Collapse or EventKind.Catastrophe => "Ash",
            EventKind.Settle => "Home",
            EventKind.Contact => "Guest",
            EventKind.Monument => "Crown",
            _ => "Old",
        };
        // A name cannot say a thing twice: Ash Ash and the like fall back to Old.
        string word = f.Word == aWord ? "Old" : aWord;

        return new HistorySpecialty
        {
            Slot = slot ?? f.Slot,
            Formation = f.Id,
            Name = [NameParts.Of(word), NameParts.Of(f.Word)],
            Event = anchor?.Id ?? -1,
            Standout = f.Stat,
            StandoutPct = stat,
            PriceMult = System.Math.Clamp(price, 0.85, 1.15),
            Authored = authored,
        };
    }

    /// <summary>Stable per string, unlike string.GetHashCode.</summary>
    private static ulong Mix64(this string s)
    {
        // FNV-1a 64-bit over UTF-16 chars, one per char. It gives the same value in every process,
        // so the draw order reproduces.
        ulong h = 14695981039346656037;
        foreach (char c in s) { h ^= c; h *= 1099511628211; }
        return h;
    }
}
