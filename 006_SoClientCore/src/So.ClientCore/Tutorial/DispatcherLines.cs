namespace So.ClientCore.Tutorial;

/// <summary>The scenario dispatcher's words, which live beside the lessons and not in the application.</summary>
/// <remarks>
/// dispatcher.json sits one folder up from the lessons and ships with them. A file that is
/// absent or unreadable leaves every line to the code's own English.
/// </remarks>
public sealed class DispatcherLines
{
    public const string FileName = "dispatcher.json";
    private readonly System.Collections.Generic.Dictionary<string, string> _lines;

    private DispatcherLines(System.Collections.Generic.Dictionary<string, string> lines) => _lines = lines;

    /// <summary>
    /// Keys are matched by ordinal comparison, so case must match exactly.
    /// </summary>
    public static readonly DispatcherLines Empty = new(new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal));
    public static DispatcherLines Current { get; set; } = Empty;

    /// <summary>dispatcher.json lives beside the lessons folder it was installed from.</summary>
    public static string PathFor(string lessonsFolder)
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(lessonsFolder)), FileName);

    public static DispatcherLines Load(string file)
    {
        var lines = ReadLines(file);
        // Load never returns null, so Current can always be read.
        return lines == null ? Empty : new DispatcherLines(lines);
    }

    /// <summary>dispatcher.json as a map, read WITHOUT touching ClientText.</summary>
    public static System.Collections.Generic.Dictionary<string, string>? ReadLines(string file)
    {
        try
        {
            if (!System.IO.File.Exists(file)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(file));
            var lines = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            // A missing "steps" or a non-array value throws here, and the catch below then treats
            // the whole file as missing rather than partly read.
            foreach (var step in doc.RootElement.GetProperty("steps").EnumerateArray())
            {
                if (!step.TryGetProperty("id", out var id)) continue;
                // An id that is not a JSON string throws here and discards the whole file, not
                // just this step.
                var key = id.GetString();
                if (key is not { Length: > 0 }) continue;
                // A later step with the same id overwrites an earlier one. A step with no "say" is
                // skipped, and a null "say" is stored as "", which Line treats as absent.
                if (step.TryGetProperty("say", out var say)) lines[key] = say.GetString() ?? "";
            }
            return lines;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException
            or System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException
            or System.UnauthorizedAccessException) { return null; } // a bad file is a missing one; the words fall back
    }

    /// <summary>The catalogue id every word above is known by: "dispatcher.hail.scenario".</summary>
    public static string LineId(string id) => "dispatcher." + id;

    /// <summary>The job a new character is first offered, named without loading the catalogue.</summary>
    public static string FirstJob(int order) => order switch { 2 => "deliver", 3 => "pirate", _ => "mine" };

    /// <summary>The key for a line of one origin: "rules", or "organic_rules" where the ai and organic origins spell their own.</summary>
    public static string Key(string origin, string id)
        => origin == "ai" || origin == "organic"
            ? origin + "_" + id : id;

    /// <summary>One plain line the dispatcher speaks, or null to use the hull's own English.</summary>
    public string? Line(string id)
        => _lines.TryGetValue(id, out var say) && say.Length > 0 ? ClientText.T(say) : null;

    /// <summary>One line of a scenario by its bare name ("rules"), however that scenario spells its own files.</summary>
    public string? Line(string id, string origin) => Line(Key(origin, id));

    /// <summary>The ordered beats of the hail, named and translated.</summary>
    /// <remarks>
    /// The scenario's own hail if it has one, then the first job offered, then the standing
    /// rules if they are written.
    /// </remarks>
    public System.Collections.Generic.IReadOnlyList<(string Id, string Say)> Hail(string scenario, int order)
    {
        var origin = So.Sim.Logistics.StartingStory.OriginOfScenario(scenario);
        var beats = new System.Collections.Generic.List<(string, string)>(3);
        // The hail is looked up by the bare scenario name and is never prefixed by origin.
        var hail = Line(scenario);
        if (hail != null) beats.Add((LineId(scenario), hail));

        // For example, origin "ai" with order 2 gives "ai_job_deliver", spoken as
        // "dispatcher.ai_job_deliver". This beat is always added, falling back to English.
        var job = Key(origin, "job_" + FirstJob(order));
        beats.Add((LineId(job), Line(job) ?? ClientText.T(origin == "sol"
            ? "Earth Docks dispatch. I have work for you, if you want it."
            : "I have work for you, if you want it.")));

        var rules = Key(origin, "rules");
        // The rules beat is added only when a non-empty line is written.
        if (Line(rules) is {} said) beats.Add((LineId(rules), said));
        return beats;
    }
}
