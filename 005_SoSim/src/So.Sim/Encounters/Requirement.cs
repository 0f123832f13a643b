/*
 * Encounter and voice data are plain settable classes filled from JSON with EncounterCatalog.Json,
 * and VoicePacks serves the voice packs read from voices.json. That file is parsed once per
 * catalog set through a CatalogPart, which keeps the document together with a lookup by id and
 * alias. Every public member reads from CatalogSet.Current, while Preload loads a given set ahead
 * of use. For picks the best-fitting wearable pack for a species, and Line turns a voice string
 * into one deterministic line from its pack.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using So.Catalog;
using So.Sim.History;
namespace So.Sim.Encounters;

public sealed class Requirement
{
    public string CrewRole { get; set; }
    public int CrewLevel { get; set; }

    /// <summary>A named skill the crew character (or the player) should hold.</summary>
    public string Skill { get; set; }
    public int Rank { get; set; }

    /// <summary>An alternative named skill — either counts.</summary>
    public string Also { get; set; }
    public int AlsoRank { get; set; }

    public string Good { get; set; }
    public double T { get; set; }
    public double Hold { get; set; }

    /// <summary>A flat fuel stake.</summary>
    public double Fuel { get; set; }

    public double Credits { get; set; }
    public string Faction { get; set; }
    public string Level { get; set; }
    public string Flag { get; set; }
    public string NotFlag { get; set; }
    public bool? Wanted { get; set; }

    /// <summary>A named fact the player holds.</summary>
    public string Fact { get; set; }

    public bool? Core { get; set; }

    public string Npc { get; set; }

    public double? Min { get; set; }
    public double? Max { get; set; }

    public string Comprehension { get; set; }

    public string Place { get; set; }

    public bool? Unarmed { get; set; }
    public bool? EmptyHold { get; set; }

    public bool? Convoy { get; set; }
}

public sealed class SolutionDef
{
    public string Id { get; set; } = "";
    public string Choice { get; set; } = "";
    /// <summary>
    /// Collection properties start as empty arrays, so a definition whose JSON omits them can be
    /// iterated without a null check.
    /// </summary>
    public Requirement[] Needs { get; set; } = Array.Empty<Requirement>();
}

public sealed class ObjectDef
{
    public string Kind { get; set; } = "hulk";
    public string Hull { get; set; } = "";
    public string Role { get; set; } = "hauler";
    public string Faction { get; set; } = "$cast";
    public string State { get; set; } = "holding";
    public string Name { get; set; } = "";
    public double Distance { get; set; } = 2500;
}

public sealed class CheckDef
{
    public string Skill { get; set; } = "";
    public int Rank { get; set; } = 1;

    public string Also { get; set; }
    public double Base { get; set; } = 55;
}

public sealed class OutcomeDef
{
    public double Weight { get; set; } = 1;
    public Requirement When { get; set; }
    public string Goto { get; set; }
    public string Result { get; set; } = "none";
    public string Text { get; set; } = "";
    public EffectDef[] Effects { get; set; } = Array.Empty<EffectDef>();
}

public sealed class EffectDef
{
    public string Kind { get; set; } = "";
    public double Minutes { get; set; }
    public double Repay { get; set; }
    public string Good { get; set; }
    public double T { get; set; }
    public string Subject { get; set; }
    public string Grade { get; set; }
    public double Jumps { get; set; }
    public string Faction { get; set; }
    public double Points { get; set; }
    public double Share { get; set; }
    public string Flag { get; set; }
    public double Days { get; set; }
    public double Hours { get; set; }
    public bool NextDock { get; set; }
    public string Text { get; set; }
    public string Result { get; set; }
    public string Job { get; set; }
    public double Qty { get; set; }
    public double K { get; set; }
    public bool Rush { get; set; }
    /// <summary>
    /// Effects and Arrive nest further effects and outcomes, whose own Effects nest again, so one
    /// effect can form a tree of any depth.
    /// </summary>
    public EffectDef[] Effects { get; set; } = Array.Empty<EffectDef>();
    public OutcomeDef[] Arrive { get; set; } = Array.Empty<OutcomeDef>();
    public string Role { get; set; }
    public int Count { get; set; }
    public string Fact { get; set; }
    public int AfterJumps { get; set; }
    public bool Here { get; set; }
    public double Cap { get; set; }
    public string Nature { get; set; }
    public string Pay { get; set; }
    public string Npc { get; set; }
    public string Name { get; set; }
    public double Disposition { get; set; }
    public string Status { get; set; }
    public string Scenario { get; set; }
    public string Item { get; set; }
    public string Variant { get; set; }
    public bool First { get; set; }
    public string Hull { get; set; }
    public string Site { get; set; }
    public int Range { get; set; }
    public double WaitHours { get; set; }

    public string Record { get; set; }
    public string Story { get; set; }

    public string Rival { get; set; }
    public string Hunt { get; set; }
    public string Heist { get; set; }
    public int Level { get; set; }
    public string People { get; set; }
    public string Op { get; set; }
}

public sealed class ChainDef
{
    public string Id { get; set; } = "";
    public int Step { get; set; }
    public int Of { get; set; }
    public bool Worthy { get; set; }
    public bool Dangerous { get; set; }
}

public sealed partial class EncounterFile
{
    public int Version { get; set; }
}

public sealed class VoicePack
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string[] Aliases { get; set; } = Array.Empty<string>();
    public string MaxStage { get; set; } = "";
    public string MinStage { get; set; } = "";
    public VoiceProfile Profile { get; set; } = new();
    public string[] Names { get; set; } = Array.Empty<string>();
    public Dictionary<string, string[]> Lines { get; set; } = new();
    public bool Wear { get; set; }
}

public sealed class VoiceProfile
{
    public string[] Temperaments { get; set; } = Array.Empty<string>();
    public string[] Societies { get; set; } = Array.Empty<string>();
    public string[] Biologies { get; set; } = Array.Empty<string>();
    public string[] Habitats { get; set; } = Array.Empty<string>();
    public string[] Senses { get; set; } = Array.Empty<string>();
}

/// <summary>The voices.json Document root: a version and every voice pack.</summary>
public sealed class VoiceFile
{
    public int Version { get; set; }
    public VoicePack[] Packs { get; set; } = Array.Empty<VoicePack>();
}

public static class VoicePacks
{
    /// <summary>Packs without a MaxStage only apply from this stage on.</summary>
    private const Stage OpenStageFloor = (Stage)7;

    /// <summary>
    /// Line salts its pick with a kind's index in this array plus one, so reordering the array
    /// changes which line each voice speaks; a kind not listed gives index -1, which wraps to salt
    /// 0.
    /// </summary>
    public static readonly string[] Kinds = { "greeting", "thanks", "threat", "refusal", "joke" };

    private static readonly CatalogPart<Loaded> Part = new("voices", Load);

    private sealed record Loaded(VoiceFile File, Dictionary<string, VoicePack> ById);

    public static IReadOnlyList<VoicePack> All => File.Packs;

    /// <summary>
    /// Resolved through CatalogSet.Current on every access, so callers see whichever catalog set is
    /// current at that moment.
    /// </summary>
    private static VoiceFile File => CatalogSet.Current.Get<Loaded>(Part).File;

    private static Loaded Load(CatalogSet catalog)
    {
        using var stream = catalog.Files.Open("voices.json");
        var file = JsonSerializer.Deserialize<VoiceFile>(stream, EncounterCatalog.Json) ?? new VoiceFile();
        // Each pack's Id is placed before its aliases, and on a duplicate the first entry in file
        // order wins; e.g. if pack A has Id "x" and a later pack B lists alias "x", Find("x")
        // returns A.
        var byId = file.Packs
            .SelectMany(p => p.Aliases.Prepend(p.Id).Select(alias => (alias, pack: p)))
            .GroupBy(x => x.alias, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().pack, StringComparer.Ordinal);
        return new Loaded(file, byId);
    }

    internal static void Preload(CatalogSet catalog)
    {
        catalog.Get<Loaded>(Part);
    }

    public static VoicePack Find(string id)
    {
        // Dictionary lookups reject a null key, so a null id is answered with null here.
        if (id == null)
            return null;
        return CatalogSet.Current.Get<Loaded>(Part).ById.GetValueOrDefault(id);
    }

    public static bool Worn(string cast)
    {
        var pack = Find(cast);
        // Only the pack's own Id counts; an alias that finds the same pack yields false, as does a
        // pack with Wear off.
        return pack != null && pack.Wear && pack.Id == cast;
    }

    public static VoicePack For(HistorySpecies sp)
    {
        VoicePack best = null;
        // Starting below any reachable score means the first eligible pack is always taken, and a
        // later pack replaces it only on a higher score, or on an equal score with a larger tie
        // hash.
        int bestScore = -1;
        ulong bestTie = 0;
        var packs = File.Packs;
        for (int i = 0; i < packs.Length; i++)
        {
            var pack = packs[i];
            if (!pack.Wear)
                continue;

            Stage? max = Enum.TryParse<Stage>(pack.MaxStage, out var maxStage) ? maxStage : null;
            bool beyond = max.HasValue ? sp.Stage > max.Value : sp.Stage < OpenStageFloor;
            if (beyond)
                continue;
            // A MinStage that parses adds a lower bound on top of whichever bound applied above.
            if (Enum.TryParse<Stage>(pack.MinStage, out var minStage) && sp.Stage < minStage)
                continue;

            var profile = pack.Profile;
            // Trait matches are weighted: temperament 3, society and biology 2 each, habitat and
            // sense 1 each, for at most 9; e.g. a species matching only temperament and habitat
            // scores 4.
            int score = (profile.Temperaments.Contains(sp.Temperament) ? 3 : 0)
                + (profile.Societies.Contains(sp.Society) ? 2 : 0)
                + (profile.Biologies.Contains(sp.Biology.ToString()) ? 2 : 0)
                + (profile.Habitats.Contains(sp.Habitat.ToString()) ? 1 : 0)
                + (profile.Senses.Contains(sp.Sense) ? 1 : 0);
            // The tie value mixes the species' CultureSeed with the pack index, so for the same
            // seed and pack order, equal-scoring packs are ranked the same way each time, while
            // different seeds rank them differently.
            ulong tie = SplitMix.Mix(sp.CultureSeed, 7347429ul, (ulong)i);
            if (score > bestScore || (score == bestScore && tie > bestTie))
            {
                best = pack;
                bestScore = score;
                bestTie = tie;
            }
        }
        // With no eligible pack, the first wearable pack that has a non-empty MaxStage is
        // returned; First throws InvalidOperationException when no such pack exists.
        return best ?? packs.First(p => p.Wear && p.MaxStage.Length > 0);
    }

    /// <summary>
    /// A voice is a pack id, optionally followed by a colon and a numeric seed; a missing or
    /// unparsable seed becomes 0. For example, "x:42" looks up pack "x" with seed 42, and the same
    /// voice and kind always give the same line.
    /// </summary>
    public static string Line(string voice, string kind)
    {
        if (voice == null)
            return null;
        int colon = voice.IndexOf(':');
        string id = colon < 0 ? voice : voice.Substring(0, colon);
        ulong seed = colon < 0 ? 0 : ulong.TryParse(voice.Substring(colon + 1), out var parsed) ? parsed : 0;
        var pack = Find(id);
        // Null is returned for an unknown pack, for a kind the pack lacks, or for an empty line
        // list; that last case also keeps the modulo below from dividing by zero.
        if (pack == null || !pack.Lines.TryGetValue(kind, out var lines) || lines.Length == 0)
            return null;
        ulong salt = (ulong)Array.IndexOf(Kinds, kind) + 1;
        return lines[(int)(SplitMix.Mix(seed, salt, 0) % (ulong)lines.Length)];
    }

    public static int Longest(string kind)
    {
        // Scans every pack, counting a pack without that kind as having no lines, and returns 0
        // when no line of that kind exists anywhere.
        return File.Packs
            .SelectMany(p => p.Lines.GetValueOrDefault(kind) ?? Array.Empty<string>())
            .Select(l => l.Length)
            .DefaultIfEmpty(0)
            .Max();
    }
}
