/*
 * Loads an embedded JSON library of culture entries once, on first use, and serves them as lookups
 * and as natural, human and quirk pools. Draw picks an entry for a civilisation from one of those
 * pools, relaxing the habitat, body, sense and stage matches until some entry passes a caller's
 * filter. The rest generates civilisation flavour from a SplitMix stream passed by reference:
 * nicknames in several forms with a cap on agent nouns, capped draws from word lists and habitats,
 * collapse causes, a homeworld slot, and a ship design brief. Every random helper advances the
 * caller's stream, so the order and number of calls decides every later draw. Count tables passed
 * in are read, and PickUnderCap also writes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.World;

namespace So.Sim.History;

/// <summary>
/// Culture mechanisms loaded from the embedded creative library, drawn under
/// habitat, body, sense, and stage floors, together with nicknames, habitats,
/// collapse causes, and ship design traits for civilisations.
/// </summary>
public static class CultureLibrary
{
    /// <summary>
    /// Within this class, Dna adds this to the jittered base hue for the third palette colour, so
    /// that colour sits 60 beyond the first.
    /// </summary>
    public const int MechanismSpacing = 60;
    public const int GalaxyCap = 30;
    /// <summary>
    /// Dna passes this as the second argument to CivNames.Colour for the first palette colour.
    /// </summary>
    public const int PairSpacing = 200;
    public const double BodyPlanCap = 0.15;
    public const double NamingFocusCap = 0.15;
    /// <summary>
    /// Share of peoples that may carry an agent-noun nickname; DrawForm turns it into a count with
    /// CapOf, over the peoples so far plus the one being named.
    /// </summary>
    public const double AgentNounCap = 0.30;
    public const double HabitatCap = 0.25;

    /// <summary>
    /// Lazy in its default mode runs Load at most once, on the first access to any member that
    /// reads Data, so a broken resource fails there and not at type load; the pools below are built
    /// from it the same way.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LibraryEntry>> Data = new(Load);
    /// <summary>
    /// ToDictionary throws if two entries share an id, so ids must be unique across the file;
    /// lookups are ordinal and case-sensitive.
    /// </summary>
    private static readonly Lazy<Dictionary<string, LibraryEntry>> ById =
        new(() => Data.Value.ToDictionary(e => e.Id, StringComparer.Ordinal));

    // Pools keep their side and exclude showcases — those are picked by ordinal.
    private static readonly Lazy<IReadOnlyList<LibraryEntry>> NaturalList =
        new(() => Data.Value.Where(e => e.Side == "natural" && e.Showcase == 0).ToArray());
    private static readonly Lazy<IReadOnlyList<LibraryEntry>> HumanList =
        new(() => Data.Value.Where(e => e.Side == "human" && e.Showcase == 0).ToArray());
    private static readonly Lazy<IReadOnlyList<LibraryEntry>> QuirkList =
        new(() => Data.Value.Where(e => e.Side == "quirk" && e.Showcase == 0).ToArray());

    /// <summary>
    /// The full list in file order, showcase entries included.
    /// </summary>
    public static IReadOnlyList<LibraryEntry> All => Data.Value;
    /// <summary>
    /// Ordinal 0 marks ordinary entries, so OfShowcase(0) yields every non-showcase entry of all
    /// three sides.
    /// </summary>
    public static IEnumerable<LibraryEntry> OfShowcase(int ordinal) =>
        Data.Value.Where(e => e.Showcase == ordinal);
    public static IReadOnlyList<LibraryEntry> NaturalMechanisms => NaturalList.Value;
    public static IReadOnlyList<LibraryEntry> HumanMechanisms => HumanList.Value;
    public static IReadOnlyList<LibraryEntry> Quirks => QuirkList.Value;
    /// <summary>
    /// Returns the dictionary default for an unknown id instead of throwing.
    /// </summary>
    public static LibraryEntry? Find(string id) => ById.Value.GetValueOrDefault(id);
    /// <summary>
    /// Falls back to the id itself, so an unknown id shows as its raw text instead of failing.
    /// </summary>
    public static string TextOf(string id) => ById.Value.TryGetValue(id, out var e) ? e.Text : id;

    private static IReadOnlyList<LibraryEntry> Load()
    {
        // The resource name must match the embedded file's manifest name exactly; a mismatch gives
        // a null stream and throws here.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("So.Sim.History.creative_library.json")
            ?? throw new System.InvalidOperationException("creative_library.json is not embedded");
        // Lets JSON keys bind to the properties below whatever their letter case.
        var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A top-level JSON null deserialises to null and becomes an exception here instead of an
        // empty library.
        var file = System.Text.Json.JsonSerializer.Deserialize<LibraryFile>(stream, options)
            ?? throw new System.IO.InvalidDataException("Empty creative library.");
        // Parse once, so a typo in the file fails the load rather than the lesson plan.
        return file.Entries.Select(e => new LibraryEntry(e.Id, e.Side, e.Text,
            e.Env.Select(System.Enum.Parse<Habitat>).ToArray(),
            e.Body.Select(System.Enum.Parse<Biology>).ToArray(),
            e.Sense, e.Stage, e.Locked, e.Showcase)).ToArray();
    }

    // Field names mirror creative_library.json.
    private sealed class LibraryFile
    {
        public int Version { get; set; }
        public List<FileEntry> Entries { get; set; } = new();
    }
    private sealed class FileEntry
    {
        public string Id { get; set; } = "";
        public string Side { get; set; } = "";
        public string Text { get; set; } = "";
        public int Stage { get; set; }
        /// <summary>
        /// Habitat and Biology names stay strings here and are parsed by Load with Enum.Parse,
        /// which is case-sensitive and throws on an unknown name.
        /// </summary>
        public string[] Env { get; set; } = System.Array.Empty<string>();
        public string[] Body { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// Kept as strings; Draw compares each one by plain equality with Fit.Sense.
        /// </summary>
        public string[] Sense { get; set; } = System.Array.Empty<string>();
        public bool Locked { get; set; }
        /// <summary>
        /// Zero for pool entries; any other value keeps the entry out of the pools and groups it
        /// under OfShowcase.
        /// </summary>
        public int Showcase { get; set; }
    }

    /// <summary>
    /// What a civilisation can build off: its habitat, body, leading sense, and the
    /// stage it has reached. An empty axis on an entry admits any civ.
    /// </summary>
    public readonly record struct Fit(Habitat Habitat, Biology Body, string Sense, Stage Peak);

    /// <param name="start">Seed position; entries rotate from it so neighbouring
    /// seeds differ without a re-roll changing who tested where.</param>
    public static LibraryEntry? Draw(IReadOnlyList<LibraryEntry> pool, Fit fit,
                                     ulong start, System.Func<LibraryEntry, bool> allowed)
    {
        // An empty Env, Body or Sense array on an entry matches any civ; otherwise the civ's value
        // must appear in that array.
        bool HabitatOk(LibraryEntry e) =>
            e.Env.Length == 0 || System.Array.IndexOf(e.Env, fit.Habitat) >= 0;
        bool BodyOk(LibraryEntry e) =>
            e.Body.Length == 0 || System.Array.IndexOf(e.Body, fit.Body) >= 0;
        bool SenseOk(LibraryEntry e) =>
            e.Sense.Length == 0 || System.Array.IndexOf(e.Sense, fit.Sense) >= 0;
        // Compares the entry's stage number with the byte value of the civ's peak, so stage
        // numbers in the file must follow the Stage enum's values.
        bool AtStage(LibraryEntry e) => e.Stage <= (byte)fit.Peak;

        // Floors from strictest to loosest: all four axes, then without sense, then stage only,
        // then anything. The first floor that yields an allowed entry wins, and stage is dropped
        // only in the last.
        var floors = new System.Func<LibraryEntry, bool>[]
        {
            e => HabitatOk(e) && BodyOk(e) && SenseOk(e) && AtStage(e),
            e => HabitatOk(e) && BodyOk(e) && AtStage(e),
            e => AtStage(e),
            _ => true,
        };
        foreach (var floor in floors)
        {
            // Each floor filters the whole pool again, so entries that allowed rejected under a
            // stricter floor are offered again under a looser one.
            var candidates = pool.Where(floor).ToList();
            if (candidates.Count == 0) continue;
            // Example: five candidates and start 12 give at = 2, so the order tried is 2, 3, 4, 0,
            // 1; the same start keeps the same order while the candidate set is unchanged.
            var at = (int)(start % (ulong)candidates.Count);
            for (var k = 0; k < candidates.Count; k++)
            {
                var el = candidates[(at + k) % candidates.Count];
                // No random draw is taken here; the first candidate in rotation order that allowed
                // accepts is returned.
                if (allowed(el)) return el;
            }
        }
        // Reached when the pool is empty or allowed rejects every entry.
        return null;
    }

    /// <summary>
    /// Three words per body plan; Nickname indexes this directly, so a body plan missing here
    /// throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<Biology, string[]> BodyWords = new()
    {
        [Biology.Radial]    = ["Star", "Fivefold", "Urchin"],
        [Biology.Colonial]  = ["Chain", "Raft", "Cluster"],
        [Biology.Lithic]    = ["Stone", "Lichen", "Slate"],
        [Biology.Mantled]   = ["Ink", "Mantle", "Shimmer"],
        [Biology.Gliding]   = ["Kite", "Feather", "Updraft"],
        [Biology.Burrowing] = ["Delve", "Tunnel", "Barrow"],
        [Biology.Floating]  = ["Drift", "Bellow", "Cloud"],
        [Biology.Plated]    = ["Shell", "Plate", "Husk"],
        [Biology.Rooted]    = ["Root", "Bloom", "Thicket"],
        [Biology.Basking]   = ["Sun", "Ember", "Scale"],
        [Biology.Filtering] = ["Tide", "Brine", "Baleen"],
        [Biology.Electric]  = ["Spark", "Murk", "Eel"],
        [Biology.Striding]  = ["Stride", "Hearth", "Hand"],
        [Biology.PackHunting] = ["Hoof", "Herd", "Haunch"],
        [Biology.Undulating] = ["Coil", "Sidewind", "Knot"],
    };
    /// <summary>
    /// Most of these end in -ers, which IsAgentNoun counts; a few, such as masons and wrights, do
    /// not.
    /// </summary>
    private static readonly string[] RoleWords =
        ["wrights", "singers", "keepers", "walkers", "tellers", "callers", "masons",
         "reckoners", "tenders", "carvers", "menders", "counters", "lighters", "binders"];

    public static readonly IReadOnlyList<string> Temperaments =
        ["wary", "bold", "patient", "proud", "curious", "stoic", "merry", "grave"];
    public static readonly IReadOnlyList<string> Societies =
        ["clan councils", "a merchant republic", "a hive of castes", "an elected monarchy",
         "village assemblies", "guild federations", "a priestly bureaucracy",
         "itinerant bands"];
    public static readonly IReadOnlyList<string> Senses =
        ["sound", "smell", "heat", "colour", "touch and vibration",
         "electric fields", "pressure", "polarised light"];
    public static readonly IReadOnlyList<string> NamingFoci =
        ["ancestors", "directions and counts", "seasons", "prey", "kin",
         "the senses", "features", "events", "warnings", "trade"];

    /// <summary>A body word and a role word joined into a stamp, such as "the Stone-masons".</summary>
    public static string Nickname(Biology bio, ref SplitMix rng)
    {
        // Two draws, body word then role word; the order of the draws fixes which words a given
        // seed yields.
        var body = BodyWords[bio][rng.Next() % (ulong)BodyWords[bio].Length];
        var role = RoleWords[rng.Next() % (ulong)RoleWords.Length];
        // Example: "Stone" and "masons" give "the Stone-masons".
        return "the " + body + "-" + role;
    }

    /// <summary>The ways a people's nickname gets made.</summary>
    public enum NicknameForm : byte { AgentNoun, Goods, Borrowed, Mistranslation, Joke, Descriptive }

    // Target mix: goods and borrowed words four in twenty each; mistranslations,
    // jokes, descriptive names, and agent nouns three each. Agent nouns are also
    // held to their cap separately.
    public static readonly (NicknameForm Form, int Weight)[] NicknameTargets =
    {
        (NicknameForm.Goods, 20), (NicknameForm.Borrowed, 20), (NicknameForm.Mistranslation, 15),
        (NicknameForm.Joke, 15), (NicknameForm.Descriptive, 15), (NicknameForm.AgentNoun, 15),
    };
    /// <summary>
    /// Goods names join a first and a last word with no space, such as "the Saltcakes".
    /// </summary>
    private static readonly string[] GoodsFirst =
        ["Salt", "Tin", "Pitch", "Iron", "Lamp", "Slag", "Rope", "Bone", "Glass", "Tallow",
         "Brine", "Ash", "Gut", "Peat", "Resin", "Wire", "Black", "Bitter", "Lead", "Hide",
         "Soot", "Chalk", "Tar", "Fish"];
    private static readonly string[] GoodsLast =
        ["cakes", "plates", "pots", "sands", "oils", "bricks", "wools", "meals", "combs",
         "jars", "soaps", "strings", "coils", "glues", "salts", "weights", "bales", "inks",
         "blocks"];
    // The joke reads as mis-written English: an unrelated word runs into an everyday
    // commercial term — "Late Shift", "Small Print".
    private static readonly string[] JokeFirst =
        ["Late", "Small", "Slow", "Cold", "Last", "Dead", "Bad", "Short", "Second", "Long",
         "Spare", "Back", "Wrong", "Graveyard", "Bitter", "Dry", "Hard", "Sunk", "Final", "Closing"];
    /// <summary>
    /// Joke names keep a space between the two words, such as "the Late Shift".
    /// </summary>
    private static readonly string[] JokeLast =
        ["Shift", "Print", "Fuse", "Feet", "Order", "Weight", "Penny", "Straw", "Thoughts",
         "Lunch", "Change", "Turn", "End", "Run", "Bargain", "Comfort", "Cost", "Debt", "Notice",
         "Time"];
    /// <summary>
    /// Descriptive names join a body word and one of these ends with no space, such as "the
    /// Stonebacks".
    /// </summary>
    private static readonly string[] DescriptiveEnds =
        ["backs", "hides", "coils", "spines", "folds", "eyes", "jaws", "shanks", "quills", "crowns",
         "necks", "teeth"];
    // Onsets, nuclei, codas for the borrowed form: native-sounding words of two or
    // three syllables.
    private static readonly string[] Onsets =
        ["k", "t", "m", "n", "r", "s", "v", "h", "l", "g", "d", "b", "z", "sh", "kh", "th"];
    private static readonly string[] Nuclei = ["a", "e", "i", "o", "u", "aa", "ei", "ou"];
    /// <summary>
    /// Three of the eight codas are empty, so a word ends on a vowel in three of the eight coda
    /// draws.
    /// </summary>
    private static readonly string[] Codas = ["", "", "", "n", "r", "k", "m", "s"];

    /// <summary>
    /// Consumes one draw for the syllable count, two per syllable and one for the coda: six draws
    /// for two syllables, eight for three.
    /// </summary>
    public static string NativeWord(ref SplitMix rng)
    {
        var syllables = 2 + (int)(rng.Next() % 2);
        var sb = new System.Text.StringBuilder();
        for (var k = 0; k < syllables; k++)
        {
            sb.Append(Onsets[rng.Next() % (ulong)Onsets.Length])
              .Append(Nuclei[rng.Next() % (ulong)Nuclei.Length]);
            // Only the last syllable takes a coda, so inner syllables always end on a vowel.
            if (k == syllables - 1) sb.Append(Codas[rng.Next() % (ulong)Codas.Length]);
        }
        // Example: "t"+"ei" then "m"+"a" with coda "n" give "teiman", returned as "Teiman".
        return char.ToUpperInvariant(sb[0]) + sb.ToString(1, sb.Length - 1);
    }

    /// <summary>English soundalikes for a native word, keyed by consonant; consonants
    /// without their own group fall back to the 's' group.</summary>
    private static readonly Dictionary<char, string[]> Soundalikes = new()
    {
        ['k'] = ["Cousin", "Kettle", "Copper", "Coal", "Candle"],
        ['t'] = ["Tallow", "Tin", "Tar", "Toll"],
        ['m'] = ["Mister", "Mourning", "Mud", "Marrow"],
        ['n'] = ["Needle", "Nail", "Nettle", "Noon"],
        ['r'] = ["Rust", "Rain", "Rook", "Ragged"],
        ['s'] = ["Sway", "Salt", "Sorry", "Soot", "Shiver"],
        ['v'] = ["Vinegar", "Velvet", "Vane"],
        ['h'] = ["Hollow", "Hatch", "Husk"],
        ['l'] = ["Lantern", "Ladle", "Lye"],
        ['g'] = ["Gutter", "Grey", "Gallows"],
        ['d'] = ["Dust", "Dirge", "Ditch"],
        ['b'] = ["Bell", "Bone", "Ballast"],
        ['z'] = ["Zinc", "Zero"],
    };

    /// <summary>
    /// The form decides which word tables are used and how many draws are taken, so one seed leaves
    /// the stream in different places for different forms; AgentNoun falls through to default.
    /// </summary>
    public static string Nickname(Biology bio, NicknameForm form, ref SplitMix rng)
    {
        switch (form)
        {
            case NicknameForm.Goods:
                return "the " + GoodsFirst[rng.Next() % (ulong)GoodsFirst.Length]
                       + GoodsLast[rng.Next() % (ulong)GoodsLast.Length];
            case NicknameForm.Joke:
                return "the " + JokeFirst[rng.Next() % (ulong)JokeFirst.Length] + " "
                       + JokeLast[rng.Next() % (ulong)JokeLast.Length];
            case NicknameForm.Borrowed:
                return NativeWord(ref rng);
            case NicknameForm.Mistranslation:
            {
                // A native word heard through English: its first consonant and a later
                // one each become a soundalike word, with a fixed fallback group for the
                // second word when both come out the same.
                var native = NativeWord(ref rng).ToLowerInvariant();
                // native[0] is always an onset's first letter, because every syllable starts with
                // an onset.
                var first = Soundalike(native[0], ref rng);
                // Searches from the middle of the word onward, never from index 0, for the first
                // non-vowel, and defaults to 's' when only vowels remain. Example: "teiman" has
                // length 6, so the search starts at index 3, in "man", and finds 'm'.
                var adjunct = native.Substring(System.Math.Max(1, native.Length / 2))
                                    .FirstOrDefault(ch => !"aeiou".Contains(ch), 's');
                var second = Soundalike(adjunct, ref rng);
                // On a match, the second word is replaced by a draw from the 'b' group, which
                // takes one more draw from the stream.
                return first == second ? first + " " + Soundalike('b', ref rng) : first + " " + second;
            }
            case NicknameForm.Descriptive:
                return "the " + BodyWords[bio][rng.Next() % (ulong)BodyWords[bio].Length]
                       + DescriptiveEnds[rng.Next() % (ulong)DescriptiveEnds.Length];
            default:
                // AgentNoun and any other value use the body-and-role stamp.
                return Nickname(bio, ref rng);
        }
    }

    /// <summary>
    /// Takes exactly one draw, whether or not the character has its own group.
    /// </summary>
    private static string Soundalike(char c, ref SplitMix rng)
    {
        var alt = Soundalikes.TryGetValue(c, out var found) ? found : Soundalikes['s'];
        return alt[rng.Next() % (ulong)alt.Length];
    }

    /// <summary>Draw a nickname form against the targets, demoted to descriptive when
    /// it would breach a cap. Consumes its own draws and nothing else.</summary>
    public static NicknameForm DrawForm(ref SplitMix rng, int agentNouns, int peoples)
    {
        // Example: roll 47 passes Goods (47 to 27) and Borrowed (27 to 7), then lands on
        // Mistranslation because 7 is below 15. The weights sum to 100, so every roll from 0 to 99
        // lands on a form.
        var roll = (int)(rng.Next() % 100);
        var form = NicknameForm.AgentNoun;
        foreach (var (f, weight) in NicknameTargets)
        {
            if (roll < weight) { form = f; break; }
            roll -= weight;
        }
        // Example: 9 peoples so far gives a cap of CapOf(0.30, 10) = 3; with 3 agent nouns
        // already, a fourth would make 4, so it is demoted to Descriptive. Demotion takes no extra
        // draw.
        var next = agentNouns + (form == NicknameForm.AgentNoun ? 1 : 0);
        return form == NicknameForm.AgentNoun && next > CapOf(AgentNounCap, peoples + 1)
            ? NicknameForm.Descriptive : form;
    }

    /// <summary>A stamp built on -ers/-ists/-folk. Separate from the draw so the cap
    /// check counts the finished name, however it was spelled.</summary>
    public static bool IsAgentNoun(string nickname) =>
        (nickname.Split(new[] { ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
            ?? "").EndsWith("ers", System.StringComparison.OrdinalIgnoreCase)
        || (nickname.Split(new[] { ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
            ?? "").EndsWith("ists", System.StringComparison.OrdinalIgnoreCase)
        || (nickname.Split(new[] { ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
            ?? "").EndsWith("folk", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CausesFor never returns None or Defeat.
    /// </summary>
    public enum CollapseCause : byte
    {
        None,
        Defeat,
        Famine,
        CivilWar,
        Plague,
        Supernova,
        Standstill,
        Cascade,
        Flare,
        Impact,
        Supervolcano,
        ClimateCollapse,
        Schism,
    }

    /// <summary>Collapse causes open to a civilisation: the common ones, plus those its
    /// stage, its star, and a dead star nearby allow.</summary>
    public static IReadOnlyList<CollapseCause> CausesFor(Stage stage, bool flareStar, bool deadStarNear)
    {
        // Seven causes open to every civilisation, whatever its stage or star; each call builds a
        // fresh list.
        var causes = new List<CollapseCause>
        {
            CollapseCause.Famine, CollapseCause.CivilWar, CollapseCause.Plague, CollapseCause.Impact,
            CollapseCause.Supervolcano, CollapseCause.ClimateCollapse, CollapseCause.Schism,
        };
        if (stage >= Stage.Industrial) causes.Add(CollapseCause.Standstill);
        // The >= test means every stage ordered after Orbital also gains Cascade.
        if (stage >= Stage.Orbital) causes.Add(CollapseCause.Cascade);
        if (flareStar) causes.Add(CollapseCause.Flare);
        if (deadStarNear) causes.Add(CollapseCause.Supernova);
        return causes;
    }

    /// <summary>
    /// Takes one draw; an empty list makes the modulo divide by zero and throw.
    /// </summary>
    public static T Pick<T>(IReadOnlyList<T> list, ref SplitMix rng) =>
        list[(int)(rng.Next() % (ulong)list.Count)];

    /// <summary>Draws from a list under per-value caps, counting the draws as it goes.</summary>
    public static string PickUnderCap(IReadOnlyList<string> list, ref SplitMix rng,
                                      IDictionary<string, int> counts, int cap)
    {
        // Takes a single draw per call, and adds one to the chosen value's count, creating the
        // entry at 1 if absent.
        var start = (int)(rng.Next() % (ulong)list.Count);
        // The loop runs one step past the list: at k == Count the index returns to start, and that
        // value is taken regardless of the cap. Example: three values all at cap 2 with start 1
        // try 1, 2, 0, then pick value 1 again, raising its count to 3.
        for (var k = 0; k <= list.Count; k++)
        {
            var v = list[(start + k) % list.Count];
            if (k >= list.Count || !counts.TryGetValue(v, out var c) || c < cap)
            {
                counts[v] = (counts.TryGetValue(v, out var cur) ? cur : 0) + 1;
                return v;
            }
        }
        return list[start]; // not reached: the final pass ignores the cap
    }

    /// <summary>Whether a body plan is held to a share cap.</summary>
    public static bool Capped(Biology bio) => bio is Biology.Burrowing or Biology.Plated;

    /// <summary>
    /// Turns a share into a whole count of at least one; the tiny epsilon stops a product that
    /// lands just under a whole number from flooring one short. Example: CapOf(0.15, 3) is 1, even
    /// though 0.45 floors to 0.
    /// </summary>
    public static int CapOf(double share, int total) => System.Math.Max(1, (int)System.Math.Floor(share * total + 1e-9));

    /// <summary>The body plans that can arise in a habitat.</summary>
    public static Biology[] BiologiesFor(Habitat h) => h switch
    {
        Habitat.Ocean => [Biology.Mantled, Biology.Filtering, Biology.Radial, Biology.Colonial,
                          Biology.Electric],
        Habitat.UnderIce => [Biology.Electric, Biology.Mantled, Biology.Colonial, Biology.Radial],
        Habitat.Desert => [Biology.Basking, Biology.Burrowing, Biology.Plated, Biology.Lithic],
        Habitat.Garden => [Biology.Gliding, Biology.Rooted, Biology.Plated, Biology.Basking,
                           Biology.Mantled],
        Habitat.Tundra => [Biology.Burrowing, Biology.Plated, Biology.Lithic, Biology.Gliding],
        Habitat.GasGiant => [Biology.Floating, Biology.Colonial, Biology.Gliding],
        Habitat.Twilight => [Biology.Rooted, Biology.Basking, Biology.Plated, Biology.Gliding],
        Habitat.HighGravity => [Biology.Plated, Biology.Lithic, Biology.Burrowing, Biology.Radial],
        Habitat.Caverns => [Biology.Burrowing, Biology.Electric, Biology.Lithic],
        _ => [Biology.Lithic, Biology.Basking, Biology.Plated],
    };

    /// <summary>
    /// In Enum.GetValues order; count lists are indexed by each habitat's byte value, so they need
    /// a slot for every value.
    /// </summary>
    private static readonly Habitat[] Habitats = System.Enum.GetValues<Habitat>();

    /// <summary>A habitat drawn from a random starting point, skipping those already
    /// at the cap.</summary>
    public static Habitat DrawHabitat(ref SplitMix rng, IReadOnlyList<int> counts, int cap)
    {
        // One draw fixes the starting point; the walk then takes the first habitat under the cap,
        // so a capped habitat passes its chance to the next one along.
        var offset = (int)(rng.Next() % (ulong)Habitats.Length);
        for (var k = 0; k < Habitats.Length; k++)
        {
            var h = Habitats[(offset + k) % Habitats.Length];
            if (counts[(byte)h] < cap) return h;
        }
        return Habitats[offset]; // every option is capped — keep the draw, the cap gives way
    }

    public static Habitat HabitatFor(StarClass star, ref SplitMix rng, IReadOnlyList<SystemBody> bodies, IReadOnlyList<int> counts, int cap)
    {
        // The star's option list repeats entries to weight them, as M stars list Twilight twice.
        var options = HabitatOptions(star);
        // Drawn before any branch, so the stream advances by exactly one draw whichever path
        // returns.
        var draw = rng.Next();
        // With no bodies, or none that suits any habitat, the result is a plain draw from the
        // star's options that ignores counts and the cap.
        var believes = bodies is { Count: > 0 }
            ? Habitats.Where(h => Suits(h, bodies)).ToArray() : System.Array.Empty<Habitat>();
        if (believes.Length == 0) return options[draw % (ulong)options.Length];
        // Fitting habitats under the cap within the star's options, then under the cap,
        // then within the star's options, then any that fit.
        var pool = believes.Where(h => counts[(byte)h] < cap && options.Contains(h)).ToArray();
        if (pool.Length == 0) pool = believes.Where(h => counts[(byte)h] < cap).ToArray();
        if (pool.Length == 0) pool = believes.Where(h => options.Contains(h)).ToArray();
        if (pool.Length == 0) pool = believes;
        // Example: a pool of three habitats with draw 10 picks index 1.
        return pool[draw % (ulong)pool.Length];
    }

    /// <summary>
    /// True when at least one non-station body fits some habitat at 0.5 or better.
    /// </summary>
    public static bool Habitable(IReadOnlyList<SystemBody> bodies) => Habitats.Any(h => Suits(h, bodies));
    public static bool StarFavours(StarClass star, Habitat h) => HabitatOptions(star).Contains(h);

    /// <summary>
    /// Station bodies never count; any other body with a fit score of 0.5 or more makes the habitat
    /// suitable.
    /// </summary>
    public static bool Suits(Habitat h, IReadOnlyList<SystemBody> bodies)
    {
        foreach (var b in bodies)
            if (b.Kind != BodyKind.Station && So.Sim.Colonies.WorldFit.ForHabitat(h, b) >= 0.5)
                return true;
        return false;
    }

    /// <summary>The body a homeworld settled: the hint's modulo walks to the first surface
    /// fit for the habitat — at least good enough to live on — so the home world matches
    /// the civ it founded.</summary>
    public static int HomeSlot(Habitat h, IReadOnlyList<SystemBody> surfaces, uint hint)
    {
        // An empty surfaces list makes this modulo divide by zero, so callers need at least one
        // surface. Example: hint 7 over four surfaces starts at slot 3, then tries 0, 1, 2.
        var start = (int)(hint % (uint)surfaces.Count);
        for (var k = 0; k < surfaces.Count; k++)
        {
            var slot = (start + k) % surfaces.Count;
            if (So.Sim.Colonies.WorldFit.ForHabitat(h, surfaces[slot]) >= 0.5) return slot;
        }
        // When no surface reaches 0.5, the hinted slot is kept.
        return start;
    }

    /// <summary>
    /// Twilight appears twice for M stars, so a plain draw favours it two in five; StarFavours only
    /// tests membership, so the repeat does not matter there.
    /// </summary>
    private static Habitat[] HabitatOptions(StarClass star) => star switch
    {
        StarClass.M => [Habitat.Twilight, Habitat.Twilight, Habitat.UnderIce, Habitat.Ocean, Habitat.HighGravity],
        StarClass.K => [Habitat.Ocean, Habitat.Garden, Habitat.Tundra, Habitat.HighGravity, Habitat.Caverns],
        StarClass.G => [Habitat.Garden, Habitat.Ocean, Habitat.Desert, Habitat.Tundra],
        StarClass.A or StarClass.F => [Habitat.Desert, Habitat.Garden, Habitat.Volcanic, Habitat.GasGiant],
        StarClass.BrownDwarf or StarClass.WhiteDwarf or StarClass.Starless => [Habitat.UnderIce, Habitat.Caverns],
        StarClass.Giant => [Habitat.GasGiant, Habitat.Desert, Habitat.Volcanic],
        _ => [Habitat.Caverns, Habitat.Volcanic, Habitat.UnderIce, Habitat.GasGiant],
    };

    /// <summary>
    /// Dna indexes this by body plan directly, so every Biology it receives needs an entry; the
    /// second item is the style written into the brief.
    /// </summary>
    private static readonly Dictionary<Biology, (string Shape, string Style)> Shapes = new()
    {
        [Biology.Radial] = ("radial five-fold symmetry, petal-like hull lobes around a central hub", "glint"),
        [Biology.Colonial] = ("clusters of near-identical pods strung along a long spine", "organic"),
        [Biology.Lithic] = ("monolithic slabs and chiselled facets, very few moving parts", "glint"),
        [Biology.Mantled] = ("smooth mantles and flared skirts, no hard corners, ink-dark seams", "hush"),
        [Biology.Gliding] = ("swept wings and hollow lattice ribs, tall dorsal vanes", "raptor"),
        [Biology.Burrowing] = ("blunt drill noses and stacked tube sections", "abyss"),
        [Biology.Floating] = ("gas-bag lobes with gondolas slung beneath", "organic"),
        [Biology.Plated] = ("overlapping segmented plates and jointed outriggers", "raptor"),
        [Biology.Rooted] = ("branching trusses and leaf-like collector vanes", "organic"),
        [Biology.Basking] = ("broad heat fins and dark solar collectors on a low wedge", "raptor"),
        [Biology.Filtering] = ("long whale-like hulls with grille-lined intakes", "hush"),
        [Biology.Electric] = ("ribbon-like hulls with paired sensor fins along both flanks", "abyss"),
        [Biology.Striding] = ("upright hulls with a hand-like grapple pair forward and a stepped dorsal stack", "raptor"),
        [Biology.PackHunting] = ("four-point stance hulls with a broad low keel and heavy shoulder armour", "abyss"),
        [Biology.Undulating] = ("long coiled hulls of linked segments that bend at every joint", "hush"),
    };

    /// <summary>
    /// Base hue per habitat, jittered in Dna; Dna looks this up directly, so a habitat without an
    /// entry throws.
    /// </summary>
    private static readonly Dictionary<Habitat, (string Materials, int Hue)> Materials = new()
    {
        [Habitat.Ocean] = ("nacre-lined composites and salt-pale ceramic", 190),
        [Habitat.UnderIce] = ("pressure-forged titanium and frost-white ceramic", 205),
        [Habitat.Desert] = ("sand-blasted bronze and sun-bleached ceramic", 35),
        [Habitat.Garden] = ("lacquered grown fibre and green-bronze fittings", 110),
        [Habitat.Tundra] = ("felted insulation over dark iron", 20),
        [Habitat.GasGiant] = ("woven membranes and aerogel panels", 270),
        [Habitat.Twilight] = ("twilight-black glass and copper", 330),
        [Habitat.HighGravity] = ("dense basalt composite and heavy steel", 0),
        [Habitat.Caverns] = ("cast stone and mica inlays", 50),
        [Habitat.Volcanic] = ("obsidian glass and fired clay", 12),
    };

    /// <summary>
    /// A ship design brief: shape and style from the body plan, materials and base hue
    /// from the habitat, a trait, a size, and a three-colour palette.
    /// </summary>
    public static DesignDna Dna(Biology bio, Habitat hab, StarClass star,
                                bool warsWonByFew, int colonies, Stage stage, ref SplitMix rng)
    {
        var (shape, style) = Shapes[bio];
        var (materials, hue) = Materials[hab];
        // Example: Ocean's 190 becomes a value from 170 to 209.
        hue += (int)(rng.Next() % 40) - 20; // jitter the base hue by up to 20 either way

        // Only Ocean and UnderIce take a draw here, so the number of draws Dna consumes depends on
        // the habitat, and the palette draw below shifts with it.
        string trait = hab switch
        {
            Habitat.HighGravity => "heavy armour",
            Habitat.GasGiant => "builds larger, big holds",
            Habitat.Ocean or Habitat.UnderIce => rng.Next() % 2 == 0 ? "heavy armour" : "strong sensors",
            Habitat.Caverns => "strong sensors",
            _ => bio switch
            {
                Biology.Gliding or Biology.Basking => "speed with fragility",
                Biology.Burrowing => "builds smaller",
                Biology.Lithic => "precision builder",
                Biology.Colonial or Biology.Rooted => "regenerating hull",
                _ => star is StarClass.A or StarClass.F ? "energy-rich" : "strong sensors",
            },
        };
        // warsWonByFew takes precedence over the colony count; otherwise six or more colonies
        // gives volume builder.
        if (warsWonByFew) trait = "precision builder";
        else if (colonies >= 6) trait = "volume builder";
        // Appended after any override, so an Orbital civ can read "precision builder; crude (new
        // to space)".
        if (stage == Stage.Orbital) trait += "; crude (new to space)";
        // Gas-giant habitats and filtering bodies come out large, burrowers small and the rest
        // medium; the habitat test comes first, so a burrowing gas-giant civ is large.
        var size = hab == Habitat.GasGiant || bio == Biology.Filtering ? "large"
            : bio == Biology.Burrowing ? "small" : "medium";

        // The second colour sits 150 to 209 beyond the base hue; hues may exceed 360 or drop below
        // zero (HighGravity's 0 can become -20) and go to CivNames.Colour unchanged.
        return new DesignDna
        {
            Palette = new[]
            {
                So.Sim.Strategy.CivNames.Colour(hue, PairSpacing),
                So.Sim.Strategy.CivNames.Colour(hue + 150 + (int)(rng.Next() % 60), 150),
                So.Sim.Strategy.CivNames.Colour(hue + MechanismSpacing, 240),
            },
            Shape = shape,
            Materials = materials,
            Size = size,
            Trait = trait,
            Style = style,
        };
    }

    /// <summary>Which hulls exist at a stage.</summary>
    public static (string hull, string role)[] HullsFor(Stage stage) =>
        stage switch
        {
            Stage.Orbital => new[] { ("workboat", "orbital utility") },
            Stage.Spacefaring => new[] { ("frigate", "patrol"), ("freighter", "trade") },
            >= Stage.MinorPower => new[]
            {
                ("frigate", "patrol"), ("freighter", "trade"),
                ("destroyer", "line"), ("carrier", "flagship"),
            },
            _ => System.Array.Empty<(string, string)>(),
        };
}
