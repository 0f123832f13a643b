/*
 * Loads every encounter catalog file, merges them into one EncounterFile, adds the scenarios
 * EncounterGenerator builds from the parts file, and sorts scenarios into id-ordered lists by what
 * this host's capabilities can run. A choice is runnable only if its action and every effect in
 * every outcome are supported, including effects nested in sub-effects and rider arrivals. A
 * scenario counts only if a supported trigger starts it and a walk from its first step reaches the
 * results its kind needs. The generator pairs every who, problem and twist part and keeps the
 * combinations Compose returns.
 */
using System.Text.Json;
using So.Catalog;
using So.Sim.Heists;
using So.Sim.Secrets;

namespace So.Sim.Encounters;

/// Catalog of encounters.json plus the computed results of the §4.3
/// generator.
public sealed class EncounterCatalog
{
    /// <summary>
    /// Building this part also fetches the generator's parts part, so parts.json must be present as
    /// well.
    /// </summary>
    public static readonly CatalogPart<EncounterCatalog> Part = new("encounters",
        s => new EncounterCatalog(Load(s.Files), EncounterCapabilities.S45, s.Get(EncounterGenerator.Part)));
    /// <summary>
    /// Maps each id to its first scenario, so duplicates do not throw; written scenarios precede
    /// generated ones in the Concat and win.
    /// </summary>
    private readonly Dictionary<string, Scenario> _byId;
    public IReadOnlyList<Scenario> Scenarios { get; }
    public IReadOnlyDictionary<string, string[]> Names { get; }
    public IReadOnlyList<HuntDef> Hunts { get; }
    /// <summary>
    /// Linear search; the first matching id wins, null if none.
    /// </summary>
    public HuntDef? Hunt(string id) => Hunts.FirstOrDefault(h => h.Id == id);
    public IReadOnlyList<HeistDef> Heists { get; }
    public HeistDef? Heist(string id) => Heists.FirstOrDefault(h => h.Id == id);
    public EncounterCapabilities Caps { get; }

    public EncounterCatalog(EncounterFile file, EncounterCapabilities caps, PartsFile? parts = null)
    {
        Scenarios = file.Scenarios;
        Names = file.Names;
        Hunts = file.Hunts;
        Heists = file.Heists;
        Caps = caps;
        // With no parts file passed, Generated is empty and only written scenarios are indexed.
        Generated = parts is null ? [] : EncounterGenerator.All(parts);
        _byId = Scenarios.Concat(Generated).GroupBy(s => s.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Live draws from written and generated scenarios, but LiveFlares and LiveScheduled draw
        // only from written ones, split by whether Schedule is empty.
        Live = Scenarios.Concat(Generated).Where(IsLive).OrderBy(s => s.Id, StringComparer.Ordinal).ToArray();
        LiveFlares = Scenarios
            .Where(s => s.Public && s.Schedule.Length == 0 && Reachable(s))
            .OrderBy(s => s.Id, StringComparer.Ordinal).ToArray();
        LiveScheduled = Scenarios
            .Where(s => s.Public && s.Schedule.Length > 0 && Reachable(s))
            .OrderBy(s => s.Id, StringComparer.Ordinal).ToArray();
    }

    /// The encounter catalog of the current catalog set.
    public static EncounterCatalog Default => CatalogSet.Current.Get(Part);

    /// The generated catalog - §4.3, computed, not written down.
    public IReadOnlyList<Scenario> Generated { get; }
    public IReadOnlyList<Scenario> Live { get; }
    public IReadOnlyList<Scenario> LiveFlares { get; }
    public IReadOnlyList<Scenario> LiveScheduled { get; }
    internal static readonly JsonSerializerOptions Json = new()
    { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// Load every encounter catalog in the directory and concatenate.
    public static EncounterFile LoadEmbedded() => Load(CatalogSet.Current.Files);
    public static EncounterFile Load(CatalogFiles catalog)
    {
        // encounters.json sorts first and the rest by ordinal name, which fixes both the merged
        // list order and the file the version comes from.
        string[] names = catalog.Matching("encounters", ".json")
            .OrderBy(n => n == "encounters.json" ? 0 : 1).ThenBy(n => n, StringComparer.Ordinal).ToArray();
        if (names.Length == 0) { throw new InvalidOperationException($"catalog {catalog.Serial} has no encounters.json"); }
        EncounterFile all = new();
        foreach (string name in names)
        {
            using Stream s = catalog.Open(name);
            EncounterFile f = Parse(s);
            // Takes the first nonzero version: a file with version 0 leaves the slot open for the
            // next file.
            if (all.Version == 0) { all.Version = f.Version; }
            foreach ((string tag, string[] more) in f.Names)
            {
                // Appends only names not already stored for the tag, e.g. had [a,b] plus more
                // [b,c] gives [a,b,c]; a new tag stores the incoming array as is.
                all.Names[tag] = all.Names.TryGetValue(tag, out string[]? had)
                    ? had.Concat(more.Where(x => !had.Contains(x))).ToArray() : more;
            }
            // Lists are appended without de-duplication; Find resolves repeated ids to the first.
            all.Scenarios = [.. all.Scenarios, .. f.Scenarios];
            all.Hunts = [.. all.Hunts, .. f.Hunts];
            all.Heists = [.. all.Heists, .. f.Heists];
        }
        return all;
    }

    /// <summary>
    /// A JSON literal null deserialises to null, which becomes an empty file.
    /// </summary>
    public static EncounterFile Parse(Stream json)
        => JsonSerializer.Deserialize<EncounterFile>(json, Json) ?? new EncounterFile();
    public static EncounterFile Parse(string json)
        => JsonSerializer.Deserialize<EncounterFile>(json, Json) ?? new EncounterFile();

    /// <summary>
    /// Ordinal lookup; returns null for an unknown id.
    /// </summary>
    public Scenario? Find(string id) => _byId.GetValueOrDefault(id);

    /// A choice this host can run. Every outcome, not just the picked one.
    public bool Enabled(ChoiceDef c) => (c.Action is null || Caps.Actions.Contains(c.Action))
                                        && c.AllOutcomes.All(o => o.Effects.All(EffectBuilt));

    /// The effect, its rider's arrivals and their riders, whole.
    private bool EffectBuilt(EffectDef e) => Caps.Effects.Contains(e.Kind)
                                             && e.Effects.All(EffectBuilt)
                                             && e.Arrive.All(o => o.Effects.All(EffectBuilt));
    /// The step's choices this host can follow.
    public IEnumerable<ChoiceDef> Choices(StepDef step) => step.Choices.Where(Enabled);

    /// A scenario that is not public and that this host can reach.
    public bool IsLive(Scenario s) => !s.Public && Reachable(s);

    private bool Reachable(Scenario s)
    {
        // Without a trigger this host supports, or without steps, the scenario is never reachable.
        if (!s.Triggers.Any(Caps.Triggers.Contains) || s.Steps.Length == 0) { return false; }
        HashSet<EncounterResult> reach = [];
        // The walk starts at the first step, so steps reachable only from elsewhere do not count.
        Reach(s, s.Steps[0], reach, new HashSet<string>(StringComparer.Ordinal));
        // the leave outcome counts as reachable too
        if (s.Leave is { } leave) { reach.Add(leave.Result.ResultOf()); }
        // A quiet scenario needs one runnable choice on its first step and no path to a bad
        // result; e.g. reach {Good} passes, {Good, Bad} fails.
        if (s.Quiet) { return s.Steps[0].Choices.Any(Enabled) && !reach.Contains(EncounterResult.Bad); }
        // Any other scenario must be able to end both well and badly, so reach {Good} alone fails.
        return reach.Contains(EncounterResult.Good) && reach.Contains(EncounterResult.Bad);
    }
    /// The states one step can leave, its branch's rider's every arrival and theirs.
    private void Reach(Scenario s, StepDef step, HashSet<EncounterResult> reach, HashSet<string> seen)
    {
        // Each step is walked once per check, which stops goto cycles from recursing forever.
        if (!seen.Add(step.Id)) { return; }
        // Only choices passing Enabled are followed, so unsupported branches add no results.
        foreach (ChoiceDef c in Choices(step))
            foreach (OutcomeDef o in c.AllOutcomes)
            {
                reach.Add(o.Result.ResultOf());
                // A "later" effect carries its own result, counted as reachable.
                foreach (EffectDef e in o.Effects.Where(e => e.Kind == "later")) { reach.Add(e.Result.ResultOf()); }
                // Each rider arrival adds its result and, through its goto, the steps beyond it.
                foreach (OutcomeDef a in o.Effects.Where(e => e.Kind == "rider")
                              .SelectMany(e => e.Arrive))
                {
                    reach.Add(a.Result.ResultOf());
                    // An empty goto or one naming no step is skipped, not an error.
                    if (a.Goto is { Length: > 0 } g && s.Step(g) is { } rs) { Reach(s, rs, reach, seen); }
                }
                if (o.Goto is { Length: > 0 } name && s.Step(name) is { } next) { Reach(s, next, reach, seen); }
            }
    }
}

/// <summary>
/// The generator's inputs (§4.3): a handful of parts per axis instead of a
/// written product of scenarios.
/// </summary>
public sealed class WhoPart
{
    public string Id { get; set; } = "";
    public string Phrase { get; set; } = "";
    public string PeoplePhrase { get; set; } = "";
    /// <summary>
    /// Default speaker placeholder, used when the part sets none.
    /// </summary>
    public string Speaker { get; set; } = "{captain}";
    /// <summary>
    /// Defaults to a single "any" cast when the part names none.
    /// </summary>
    public string[] Casts { get; set; } = ["any"];
    public string[] Tags { get; set; } = [];
    public string[] Regions { get; set; } = [];
    public bool Mild { get; set; }
    public ObjectDef? Object { get; set; }
}
public sealed class ProblemPart
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Tone { get; set; } = "dry";
    public bool Mild { get; set; }
    /// Host capabilities the problem needs.
    public string[] Needs { get; set; } = [];
    public string[] Triggers { get; set; } = [];
    public bool Object { get; set; }
    public string ObjectState { get; set; } = "";
    public string[] Regions { get; set; } = [];
    /// <summary>
    /// Defaults used when a problem leaves them out: 10 minutes and a payout factor of 1.2.
    /// </summary>
    public double Minutes { get; set; } = 10;
    public double PayoutK { get; set; } = 1.2;
    /// The system the issued job is offered in; "nearest" by default.
    public string Port { get; set; } = "nearest";
    public HookDef Hook { get; set; } = new();
    public string Step { get; set; } = "";
    public ChoiceDef[] Choices { get; set; } = [];
}
public sealed class TwistRow
{
    public string Role { get; set; } = "";
    public OutcomeDef[] Outcomes { get; set; } = [];
}
public sealed class TwistPart
{
    public string Id { get; set; } = "";
    public double Weight { get; set; } = 1;
    /// The problems this twist can be valid for.
    public string[] Problems { get; set; } = [];
    public string[] Needs { get; set; } = [];
    public bool Mild { get; set; } = true;
    public TwistRow[] Rows { get; set; } = [];
    public Requirement[] Conditions { get; set; } = [];
    public ChoiceDef? Choice { get; set; }
}
/// <summary>
/// Root of parts.json: the three part lists the generator combines.
/// </summary>
public sealed class PartsFile
{
    public int Version { get; set; }
    public WhoPart[] Who { get; set; } = [];
    public ProblemPart[] Problems { get; set; } = [];
    public TwistPart[] Twists { get; set; } = [];
}

/// The §4.3 generator: parts in, scenarios out. Computed, not persisted.
public static partial class EncounterGenerator
{
    public static readonly CatalogPart<PartsFile> Part = new("parts", s => Load(s.Files));
    /// <summary>
    /// Generated ids have the form prefix plus who.problem.twist, as Split expects.
    /// </summary>
    public const string Prefix = "gen.";
    public const double Share = 0.35;
    /// <summary>
    /// Seven days and one day, in seconds.
    /// </summary>
    public const long TwistSeconds = 7 * 86400;
    public const long WhoSeconds = 86400;
    /// <summary>
    /// Clone uses these default options for both serialising and deserialising, so the round trip
    /// is symmetric.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Copy = new();
    public static PartsFile Parts => CatalogSet.Current.Get(Part);
    public static PartsFile LoadEmbedded()
    {
        using Stream s = CatalogSet.Current.Files.Open("parts.json");
        return System.Text.Json.JsonSerializer.Deserialize<PartsFile>(s, EncounterCatalog.Json) ?? new();
    }
    private static PartsFile Load(CatalogFiles catalog)
    {
        using Stream s = catalog.Open("parts.json");
        return System.Text.Json.JsonSerializer.Deserialize<PartsFile>(s, EncounterCatalog.Json) ?? new();
    }
    public static bool IsGenerated(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);
    public static (string Who, string Problem, string Twist)? Split(string id)
    {
        // Split("gen.a.b.c") gives (a, b, c); "gen.a.b", "gen.a.b.c.d" and ids without the prefix
        // give null.
        if (!IsGenerated(id)) { return null; }
        string[] rest = id[Prefix.Length..].Split('.');
        return rest.Length == 3 ? (rest[0], rest[1], rest[2]) : null;
    }
    /// Every scenario the parts denote that passes Compose.
    public static IReadOnlyList<Scenario> All(PartsFile parts)
    {
        // Tries every combination, e.g. 3 who, 4 problems and 5 twists give 60 Compose calls; the
        // null results are dropped.
        List<Scenario> all = [];
        foreach (WhoPart who in parts.Who)
        {
            foreach (ProblemPart problem in parts.Problems)
            {
                foreach (TwistPart twist in parts.Twists)
                {
                    if (Compose(who, problem, twist) is { } s) { all.Add(s); }
                }
            }
        }
        // Ordinal id order keeps the output stable whatever the order of the parts.
        return all.OrderBy(s => s.Id, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// The tags must start with "generated" and hold at least four entries; otherwise these return
    /// "".
    /// </summary>
    public static string WhoOf(Scenario s) => s.Tags is ["generated", var w, _, _, ..] ? w : "";
    public static string ProblemOf(Scenario s) => s.Tags is ["generated", _, var p, _, ..] ? p : "";
    public static string TwistOf(Scenario s) => s.Tags is ["generated", _, _, var t, ..] ? t : "";
    private static void Strip(OutcomeDef o)
    {
        // Drops "language" effects from the outcome and from each remaining effect's direct
        // sub-effects, then recurses into rider arrivals.
        o.Effects = o.Effects.Where(e => e.Kind != "language").ToArray();
        foreach (EffectDef e in o.Effects)
        {
            e.Effects = e.Effects.Where(x => x.Kind != "language").ToArray();
            foreach (OutcomeDef a in e.Arrive) { Strip(a); }
        }
    }
    private static ObjectDef WithState(ObjectDef o, string state)
    {
        // Only ship objects take a non-empty state; the same instance is changed and returned.
        if (state.Length > 0 && o.Kind == "ship") { o.State = state; }
        return o;
    }
    /// <summary>
    /// A deep copy made by a JSON round trip, so only serialisable properties survive.
    /// </summary>
    private static T Clone<T>(T x)
        => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(x, Copy), Copy)!;
}
