namespace So.ClientCore.Tutorial;

/// <summary>The Io Penal Works in a tongue other than English, keyed by every way an escape job is named.</summary>
public sealed class EscapeLines
{
    /// <summary>The sibling of the lessons folder these files install into, and the one they are read from.</summary>
    public const string Folder = "escape";
    /// <summary>
    /// The table with no scenarios. Every lookup misses and all text falls back to the code's
    /// English.
    /// </summary>
    public static readonly EscapeLines Empty = new(new(System.StringComparer.Ordinal));
    /// <summary>
    /// One table for the whole process, replaced whole rather than edited.
    /// </summary>
    public static EscapeLines Current { get; set; } = Empty;

    private readonly System.Collections.Generic.Dictionary<string, (string Title, System.Collections.Generic.Dictionary<string, Step> Steps)> _scenarios;
    private EscapeLines(System.Collections.Generic.Dictionary<string, (string, System.Collections.Generic.Dictionary<string, Step>)> scenarios) => _scenarios = scenarios;

    /// <summary>One scripted step: the prose, the objective, and the couple of things the card is made of.</summary>
    public sealed record Step(string Id, string Say, string Goal, string? FailSay,
        string? Card, bool Readout, string Voice);

    /// <summary>The escape folder, a sibling of the lessons they were installed from.</summary>
    public static string PathFor(string lessonsFolder)
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(lessonsFolder)), Folder);

    /// <summary>Load every escape_*.json under the folder, one scenario per file.</summary>
    /// <remarks>
    /// One bad file is left out rather than left unread: a scenario missing from this table simply has
    /// no words and falls back to the code's own English, which is the game today.
    /// </remarks>
    public static EscapeLines Load(string folder)
    {
        var all = new System.Collections.Generic.Dictionary<string, (string, System.Collections.Generic.Dictionary<string, Step>)>(
            System.StringComparer.Ordinal);
        // A missing folder is not an error. It simply has no words.
        if (!System.IO.Directory.Exists(folder)) return Empty;
        // If two files name the same scenario, the one read later replaces the earlier. Directory
        // order decides which that is.
        foreach (var file in System.IO.Directory.EnumerateFiles(folder, "escape_*.json"))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(file));
                var root = doc.RootElement;
                // A file without "scenario" or "steps" throws KeyNotFoundException and is skipped
                // by the catch below.
                var scenario = root.GetProperty("scenario").GetString() ?? "";
                static string? str(string name, System.Text.Json.JsonElement e) => e.TryGetProperty(name, out var v) ? v.GetString() : null;
                // The file's voice, "coach" when absent, is used by every step that names none of
                // its own.
                var defaultVoice = root.TryGetProperty("voice", out var dv) ? dv.GetString() ?? "coach" : "coach";
                var steps = new System.Collections.Generic.Dictionary<string, Step>(System.StringComparer.Ordinal);
                foreach (var el in root.GetProperty("steps").EnumerateArray())
                {
                    var id = el.GetProperty("id").GetString() ?? "";
                    // A missing card leaves a default element of kind Undefined, so the Object
                    // checks below give no image and no readout.
                    var card = el.TryGetProperty("card", out var c) ? c : default;
                    // A repeated step id keeps the last one written.
                    steps[id] = new Step(id,
                        str("say", el) ?? "", str("goal", el) ?? "", str("failSay", el),
                        card.ValueKind == System.Text.Json.JsonValueKind.Object && card.TryGetProperty("image", out var i) ? i.GetString() : null,
                        card.ValueKind == System.Text.Json.JsonValueKind.Object && card.TryGetProperty("readout", out var ro) && ro.ValueKind == System.Text.Json.JsonValueKind.True,
                        str("voice", el) ?? defaultVoice);
                }
                // A missing or null title falls back to the scenario's own name.
                all[scenario] = (root.TryGetProperty("title", out var t) ? t.GetString() ?? scenario : scenario, steps);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException
                or System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException
                or System.UnauthorizedAccessException) { /* a bad file is a missing one; the words fall back */ }
        }
        return new EscapeLines(all);
    }

    /// <summary>The scenario's own name for the mission, or its title from the story, or the Io Penal Works.</summary>
    public string Title(string scenario)
        => _scenarios.TryGetValue(scenario, out var entry) ? ClientText.T(entry.Title)
        : ClientText.T(EscapeStory.Find(scenario)?.Title ?? "The Io Penal Works");

    /// <summary>One scripted step, or null if the scenario or the step is unknown to this table.</summary>
    public Step? Find(string scenario, string step)
        => _scenarios.TryGetValue(scenario, out var e) && e.Steps.TryGetValue(step, out var st) ? st : null;

    /// <summary>The line a step is said in, scripted words first, the code's English second.</summary>
    public string Say(string scenario, string step)
    {
        // An empty scripted line counts as none and falls through to the step's goal.
        return Find(scenario, step)?.Say is { Length: > 0 } said ? ClientText.T(said) : Goal(scenario, step);
    }

    /// <summary>The objective line the hull shows for a step, scripted words first, the step's own name second.</summary>
    public string Goal(string scenario, string step)
    {
        // Card steps ("card", "believes") have no goal of their own, so they get the fixed reading
        // prompt. Any other step falls back to its name.
        return Find(scenario, step)?.Goal is { Length: > 0 } goal ? ClientText.T(goal)
             : step is "card" or "believes" ? ClientText.T("Read the card and continue")
             : ClientText.Name(step);
    }

    /// <summary>The resource-pool key a step's line is filed under, with ".fail" for its failure line.</summary>
    public static string LineId(string scenario, string step, bool fail = false)
        => "escape_" + scenario + "." + step + (fail ? ".fail" : "");

    /// <summary>The mission's current objective, as the hull renders it, scripted words and all.</summary>
    public string Objective(So.Contracts.JobInfo j)
    {
        var escape = So.Sim.Logistics.EscapeQuest.Find(j.Item);
        // Grade is the index of the current step. Outside the step list, only the generic line is
        // shown.
        if (escape == null || j.Grade < 0 || j.Grade >= escape.Steps.Count)
            return ClientText.T("The escape from the Io Penal Works");
        var step = escape.Steps[j.Grade];
        var playable = So.Sim.Logistics.EscapeQuest.Playable(escape);
        // Counts non-card steps before this one, plus this one unless it is a card, capped at
        // Playable. Steps [card, a, b, card, c] at grade 2 (b) count a and b, giving 2.
        var done = System.Math.Min(playable, escape.Steps.Take(j.Grade).Count(s => !s.Card) + (step.Card ? 0 : 1));
        return step.Card
            ? ClientText.F("The escape: {0}", Goal(j.Item, step.Id))
            : ClientText.F("The escape {0}/{1}: {2}", done, playable, Goal(j.Item, step.Id));
    }
}
