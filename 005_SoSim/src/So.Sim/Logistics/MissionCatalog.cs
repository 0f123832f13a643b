using System.Text.Json;
using So.Catalog;

namespace So.Sim.Logistics;

/// <summary>
/// The Free Board as data: mission kinds and templates, registered as one catalog part.
/// </summary>
public sealed class MissionCatalog
{
    public const string File = "missions.json";

    private readonly Dictionary<string, MissionKindDef> _kinds;
    private readonly Dictionary<string, MissionTemplate> _templates;

    public static MissionCatalog Default => CatalogSet.Current.Get(Part);

    public MissionCatalog(MissionFile file)
    {
        Kinds = file.Kinds;
        Templates = file.Templates;
        // Duplicate ids collapse to the first in file order, using case-sensitive ordinal
        // matching. Kinds still keeps every duplicate.
        _kinds = file.Kinds.GroupBy(k => k.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(),
            StringComparer.Ordinal);
        // Duplicates behave as they do for kinds. The first wins, so Template and IndexOf agree on
        // which one an id means.
        _templates = file.Templates.GroupBy(t => t.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    public IReadOnlyList<MissionKindDef> Kinds { get; }
    /// <summary>The templates, in file order.</summary>
    public IReadOnlyList<MissionTemplate> Templates { get; }

    /// <summary>
    /// An unknown id gives null rather than throwing.
    /// </summary>
    public MissionKindDef Kind(string id) => _kinds.GetValueOrDefault(id);
    public MissionTemplate Template(string id) => _templates.GetValueOrDefault(id);
    /// <summary>
    /// A template whose Kind names no defined kind gives null.
    /// </summary>
    public MissionKindDef KindOf(MissionTemplate t) => _kinds.GetValueOrDefault(t.Kind);
    /// <summary>
    /// This is a linear scan in file order, returning -1 when the id is absent.
    /// </summary>
    public int IndexOf(string templateId)
    {
        for (int i = 0; i < Templates.Count; i++)
            if (Templates[i].Id == templateId) return i;
        return -1;
    }

    public static MissionCatalog Parse(string json)
    {
        // A JSON literal null becomes an empty file, which is still validated. Malformed JSON
        // throws from the serializer.
        var file = JsonSerializer.Deserialize<MissionFile>(json, Json) ?? new();
        var errors = MissionValidator.Validate(file);
        // Every problem goes into one message prefixed with the file name, so a single load
        // reports them all.
        if (errors.Count > 0) throw new FormatException($"{File}: " + string.Join("; ", errors));
        return new MissionCatalog(file);
    }

    /// <summary>
    /// The mission item namespace: <c>msn:&lt;templateId&gt;:&lt;pick&gt;</c>. A pick is what a
    /// rotation chose for this instance ("" when the line calls it up itself), and lives in the id
    /// so a cargo keeps one tuple across loads and stacks.
    /// </summary>
    public static string ItemOf(string templateId, string pick = "") => Prefix + templateId + ":" + pick;
    /// <summary>
    /// This splits at the first colon after the prefix, so a pick may hold colons but a template id
    /// may not. For example, "msn:haul:a:b" splits to ("haul", "a:b"). Both "msn:haul" and
    /// "msn:haul:" give ("haul", "").
    /// </summary>
    public static (string TemplateId, string Pick)? Split(string item)
    {
        if (!item.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        string rest = item[Prefix.Length..];
        int colon = rest.IndexOf(':');
        return colon < 0 ? (rest, "") : (rest[..colon], rest[(colon + 1)..]);
    }
    /// <summary>
    /// This reads Default, the current catalog set. It is null for an item without the prefix or
    /// for an unknown template.
    /// </summary>
    public static MissionTemplate Of(string item) => Split(item) is var (id, _) ? Default.Template(id) : null;
    public static MissionKindDef KindOfItem(string item) => Of(item) is { } t ? Default.KindOf(t) : null;
    /// <summary>
    /// An item outside the namespace reads as "", the same as having no pick.
    /// </summary>
    public static string PickOf(string item) => Split(item)?.Pick ?? "";
    public const string Prefix = "msn:";

    /// <summary>
    /// A set without the file yields an empty catalog. A file that is present but invalid throws
    /// instead.
    /// </summary>
    public static readonly CatalogPart<MissionCatalog> Part = new("missions", set =>
        set.Files.Has(File) ? Parse(set.Files.Text(File)) : new MissionCatalog(new MissionFile()));

    /// <summary>
    /// Property names match regardless of case, and comments and trailing commas are accepted.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}

/// <summary>The wire shape.</summary>
public sealed class MissionFile
{
    public int Version { get; set; } = 1;
    public MissionKindDef[] Kinds { get; set; } = [];
    public MissionTemplate[] Templates { get; set; } = [];
}

/// <summary>
/// A kind of work: the verb pair that does it, what a courier banks for it, and how it is handed in.
/// </summary>
public sealed record MissionKindDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The pair that earns.</summary>
    public string Primary { get; init; } = "commerce";
    public string Support { get; init; } = "flight";
    /// <summary>Career credit per item per arrival.</summary>
    public double KType { get; init; } = 1;
    public double KXp { get; init; } = 1;
    /// <summary>Whether the work moves as cargo.</summary>
    public bool Carry { get; init; }
    /// <summary>Who reads it out.</summary>
    public string HandIn { get; init; } = "issuer";
    /// <summary>Whether an armed run's standing is at risk, scaled by <see cref="StandingK"/>.</summary>
    public bool StandingRisk { get; init; } = true;
    public double StandingK { get; init; } = 1;
    public double StandingCapMinutes { get; init; }
    /// <summary>Where the card's pip stands (-1 = no pip).</summary>
    public int StandingTier { get; init; } = -1;
    /// <summary>The colour the map draws a live run's badge in.</summary>
    public string Marker { get; init; } = "#c8b46a";
    /// <summary>The desks a live run offers as a waypoint: the first in order is the primary.</summary>
    public string[] Desks { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One stage's authored shape: the verb the stage runs, how much of it is needed, and where.
/// </summary>
public sealed record MissionStepDef
{
    /// <summary>The verb pair the stage runs.</summary>
    public string Verb { get; init; } = "";
    /// <summary>The pair's n.</summary>
    public double N { get; init; }
    /// <summary>The mission's place token.</summary>
    public string Target { get; init; } = "";
}
