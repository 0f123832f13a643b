namespace So.Catalog;

/// <summary>Every catalog file has one source path in the repo and one
/// schema version.</summary>
public static class CatalogSchema
{
    /// <summary>Every file the catalog requires.</summary>
    public static readonly IReadOnlyList<string> Required =
    [
        "craft_art.json", "crafting.json", "economy.json", "encounters.json",
        "happenings.json", "help_en.json", "hulls.json", "modules.json",
        "parts.json", "reveals.json", "skills.json", "voices.json",
    ];

    /// <summary>Additional files a catalog lists when present.</summary>
    public const string Retired = "retired.json";
    public const string RegionalEvents = "regional_events.json";
    public const string Songs = "songs.json";
    public const string Fauna = "fauna.json";
    public const string Science = "science.json";
    public const string Missions = "missions.json";

    /// <summary>Whether a name is a file this build may list: a required
    /// file, one of the named additional sources above, or a valid
    /// encounters_*.json name (the per-hull files).</summary>
    public static bool Known(string name) =>
        Required.Contains(name) || name == Retired || name == RegionalEvents ||
        name == Fauna || name == Science || name == Missions || name == Songs ||
        (name.StartsWith("encounters_", StringComparison.Ordinal) &&
         CatalogFiles.IsValidName(name));

    /// <summary>Schema version this build reads for a file; 0 for a name
    /// that is not a catalog file.</summary>
    public static int Reads(string name) =>
        Known(name) ? 1 : 0;

    /// <summary>
    /// A build writes the same schema version it reads.
    /// </summary>
    public static int Writes(string name) => Reads(name);

    /// <summary>Where a catalog file lives in the repo. Per-hull player
    /// files (<c>encounters_&lt;hull&gt;.json</c>) and the other files not in
    /// the fixed table live beside encounters.json; a name that is not a
    /// catalog file has no source.</summary>
    public static string SourcePath(string name) => name switch
    {
        "hulls.json" or "modules.json" => "src/So.Sim/Fitting/" + name,
        "reveals.json" or "skills.json" => "src/So.Sim/Skills/" + name,
        "economy.json" => "src/So.Sim/Economy/" + name,
        "crafting.json" => "src/So.Sim/Crafting/" + name,
        "craft_art.json" => "src/So.Assets/" + name,
        "help_en.json" => "src/So.Assistant/" + name,
        Retired => "src/So.Sim/" + name,
        Fauna => "src/So.Sim/Creatures/" + name,
        Science => "src/So.Sim/Science/" + name,
        Missions => "src/So.Sim/Logistics/" + name,
        Songs => "src/So.Sim/Music/" + name,
        _ when Known(name) => "src/So.Sim/Encounters/" + name,
        _ => throw new ArgumentException(name + " is not a catalog file"),
    };

    /// <summary>Every catalog source present in the repo: the required
    /// files, the per-hull encounter files and whichever additional sources
    /// exist. Deterministic order.</summary>
    public static IReadOnlyList<string> SourceFiles(string repoRoot)
    {
        var files = new List<string>();

        // Required names are listed whether or not they exist on disk; only the additional files
        // are checked for existence. Directory.GetFiles throws if the Encounters directory is
        // missing. Known drops any encounters_*.json whose name fails validation.
        files.AddRange(Required
            .Concat(Directory.GetFiles(
                Path.Combine(repoRoot, "src", "So.Sim", "Encounters"), "encounters_*.json")
                .Select(f => Path.GetFileName(f)))
            .Where(Known)
            .Concat(!File.Exists(Path.Combine(repoRoot, SourcePath(Retired)))
                ? [] : [Retired])
            .Concat(!File.Exists(Path.Combine(repoRoot, SourcePath(RegionalEvents)))
                ? [] : [RegionalEvents])
            .Concat(!File.Exists(Path.Combine(repoRoot, SourcePath(Fauna)))
                ? [] : [Fauna])
            .Concat(!File.Exists(Path.Combine(repoRoot, SourcePath(Science)))
                ? [] : [Science])
            .Concat(!File.Exists(Path.Combine(repoRoot, SourcePath(Missions)))
                ? [] : [Missions])
            .Concat(!File.Exists(Path.Combine(repoRoot, SourcePath(Songs)))
                ? [] : [Songs])
            .Distinct()
            .Order(StringComparer.Ordinal));

        return files;
    }
}
