/*
 * Turns the model's answer, one JSON object, into a validated AgentAction, or null plus an error
 * the agent reads on its next turn. Parse checks the turn number, resolves the verb through a
 * case-insensitive name table, and builds a base action holding Why and WantShot. It then
 * validates only the fields that verb uses and returns a copy of the base made with `with`. The
 * same table maps verbs back to their names for Short captions, ToString log lines and error
 * messages. The constants set the length and time ranges that Parse enforces.
 */
using System.Text.Json;

namespace So.ClientCore.Bot;

/// <summary>Something in space near the ship.</summary>
public sealed record AgentNear(string Name, string Kind, double Km, bool Dock = false);

/// <summary>One clickable control on the current panel.</summary>
public sealed record AgentControl(string Id, string Label, string Role);

/// <summary>One thing the agent may do this turn.</summary>
public enum AgentVerb { OpenPanel, Click, PressKey, TypeText, FlyTo, Dock, Undock, Jump, Mine, Wait, Screenshot, Report, Note, HoldKey, Zoom }

public sealed partial record AgentAction(long Turn, AgentVerb Verb)
{
    /// <summary>
    /// Parse clips this to MaxNote characters and does not reject longer text.
    /// </summary>
    public string Why { get; init; } = "";
    /// <summary>Click a control by its id from turn.json, or (with X/Y) a spot on the last screenshot.</summary>
    public string Id { get; init; } = "";
    public float? X { get; init; }
    public float? Y { get; init; }
    public string Panel { get; init; } = "";
    /// <summary>Key name for press_key / hold_key, e.g. "m", "esc", "f1", "GalaxyMap", "ZoomIn".</summary>
    public string Key { get; init; } = "";
    public double Hold { get; init; }
    public string Text { get; init; } = "";
    public string Target { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Details { get; init; } = "";
    /// <summary>Seconds: the wait in a wait action (default 5), or how long to hold press_key/hold_key.</summary>
    public double Seconds { get; init; } = AgentActions.DefaultWait;
    /// <summary>Ask for a frame in the next turn even if nothing changed.</summary>
    public bool WantShot { get; init; }
    public string VerbName => AgentActions.Name(Verb);

    /// <summary>One-line form for a frame caption, which is width-limited.</summary>
    public string Short { get { switch (Verb) {
        // Prefers the control id. With no id, it shows the screenshot coordinates rounded with the
        // invariant culture: X=12.6 and Y=40.2 give "click 13,40".
        case AgentVerb.Click: return Id.Length > 0 ? $"click {Id}"
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"click {X:0},{Y:0}");
        case AgentVerb.OpenPanel: return $"open_panel {Panel}";
        case AgentVerb.PressKey: return $"press_key {Key}";
        case AgentVerb.HoldKey: return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"hold_key {Key} {Seconds:0.#} s");
        case AgentVerb.TypeText: return "type_text \"" + Cut(Text, 40) + "\"";
        case AgentVerb.FlyTo: case AgentVerb.Jump: return $"{VerbName} {Target}";
        case AgentVerb.Dock: return Target.Length > 0 ? $"dock {Target}" : "dock (nearest)";
        case AgentVerb.Wait: return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"wait {Seconds:0.#} s");
        case AgentVerb.Report: return $"report {Category}: " + Cut(Title, 60);
        case AgentVerb.Note: return "note \"" + Cut(Text, 60) + "\"";
        // Text holds "in" or "out" when a zoom direction was given. Otherwise Seconds holds the
        // view width.
        case AgentVerb.Zoom: return Text.Length > 0 ? "zoom " + Text
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"zoom {Seconds:0} m");
        default: return VerbName; } } }

    /// <summary>
    /// Appends "..." only when text is cut, so the result may be n+3 characters long: Cut("abcdef",
    /// 4) gives "abcd...".
    /// </summary>
    internal static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "...";

    /// <summary>
    /// With no reason given, the tail is dropped: turn 7 with Wait gives "turn 7 · wait".
    /// </summary>
    public override string ToString() => $"turn {Turn} · {AgentActions.Name(Verb)}{(Why.Length > 0 ? " · " + Why : "")}";
}

/// <summary>Reads the model's one-object answer into a validated <see cref="AgentAction"/>.</summary>
public static class AgentActions
{
    /// <summary>
    /// A report category must equal one of these exactly, after Parse lowercases it and turns
    /// spaces and hyphens into underscores.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories = ["broken", "confusing", "could_be_better", "fun"];
    /// <summary>What <c>open_panel</c> may name: the bare panels the game can put on screen.</summary>
    public static readonly IReadOnlyList<string> Panels =
        ["menu", "galaxy", "sector", "skills", "you", "hangar", "holdings", "journal", "market", "crafting", "assistant", "settings"];
    /// <summary>
    /// Verbs are looked up ignoring case. Its 15 keys map one to one onto the 15 AgentVerb members,
    /// which is why Name finds a key for every declared verb.
    /// </summary>
    private static readonly Dictionary<string, AgentVerb> Verbs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["open_panel"] = AgentVerb.OpenPanel, ["click"] = AgentVerb.Click, ["press_key"] = AgentVerb.PressKey,
        ["type_text"] = AgentVerb.TypeText, ["fly_to"] = AgentVerb.FlyTo, ["dock"] = AgentVerb.Dock,
        ["undock"] = AgentVerb.Undock, ["jump"] = AgentVerb.Jump, ["mine"] = AgentVerb.Mine, ["wait"] = AgentVerb.Wait,
        ["screenshot"] = AgentVerb.Screenshot, ["report"] = AgentVerb.Report, ["note"] = AgentVerb.Note,
        ["hold_key"] = AgentVerb.HoldKey, ["zoom"] = AgentVerb.Zoom,
    };

    /// <summary>
    /// Character limits. Id, title and target limits reject an action that is too long, while why,
    /// note and details are clipped instead.
    /// </summary>
    public const int MaxText = 200, MaxNote = 500, MaxTitle = 120, MaxDetails = 2000, MaxId = 128, MaxTarget = 64;
    /// <summary>
    /// Wait bounds in seconds, inclusive. DefaultWait is also the initial Seconds of every action.
    /// </summary>
    public const double MinWait = 0.5, MaxWait = 120, DefaultWait = 5;
    /// <summary>How long a press_key may hold its key, in seconds.</summary>
    public const double MaxHold = 5;
    /// <summary>How long a key may be held through time, in seconds.</summary>
    public const double MinHoldKey = 0.1, MaxHoldKey = 30;
    /// <summary>The range of view widths a zoom may set, in metres across the screen.</summary>
    public const double MinZoomWidth = 30, MaxZoomWidth = 1800;

    /// <summary>
    /// Maps older panel names to the panel that now holds them.
    /// </summary>
    public static string PanelAlias(string p) => p switch
    {
        "fleet" or "looks" or "ship" or "crew" => "hangar",
        "territory" => "holdings",
        "jobs" or "missions" => "journal",
        _ => p,
    };

    /// <summary>
    /// A linear search of the verb table. A value with no key, such as a cast integer outside the
    /// enum, makes First throw.
    /// </summary>
    public static string Name(AgentVerb v) => Verbs.First(p => p.Value == v).Key;
    public static IEnumerable<string> VerbNames => Verbs.Keys;

    /// <summary>Parses the action, or returns null with a message the agent can read next turn.</summary>
    public static AgentAction? Parse(string json, out string? error)
    {
        // Set to null first, so a successful parse leaves no error behind.
        error = null;
        JsonDocument doc;
        // Trailing commas and comments are tolerated. A syntax error becomes a message cut to
        // MaxTitle characters.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (JsonException e) { error = "action.json is not valid JSON: " + AgentAction.Cut(e.Message, MaxTitle); return null; }
        // The document is disposed on every return, and every element read from it is copied into
        // strings or numbers before that.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { error = "action.json must be one JSON object"; return null; }
            // The turn must be a JSON number that fits in a positive long. The string "7", the
            // value 7.5 and 0 are all rejected.
            if (!root.TryGetProperty("turn", out var turn) || turn.ValueKind != JsonValueKind.Number || !turn.TryGetInt64(out var ver) || ver <= 0)
            { error = "\"turn\" is required: the turn number from turn.json you are answering"; return null; }
            // "action" is accepted as another key for the verb when "verb" is missing.
            var name = Str(root, "verb") ?? Str(root, "action");
            if (name == null) { error = "\"verb\" is required (one of " + string.Join(", ", Verbs.Keys) + ")"; return null; }
            // Trimming combined with the case-insensitive table makes " Click " resolve to Click.
            if (!Verbs.TryGetValue(name.Trim(), out var v))
            { error = $"unknown verb \"{AgentAction.Cut(name, 32)}\" (use one of {string.Join(", ", Verbs.Keys)})"; return null; }

            // Only a literal true in "screenshot" sets WantShot. The strings "true" and 1 leave it
            // false.
            var a = new AgentAction(ver, v) { Why = Clip(Str(root, "why") ?? "", MaxNote), WantShot = root.TryGetProperty("screenshot", out var s) && s.ValueKind == JsonValueKind.True };
            switch (v)
            {
                case AgentVerb.Click:
                    var id = Str(root, "id")?.Trim() ?? "";
                    var x = Num(root, "x");
                    var y = Num(root, "y");
                    // An id alone is enough. Without an id, both x and y must be present.
                    if (id.Length == 0 && (x == null || y == null)) { error = "click needs \"id\" (a control id from the readout) or \"x\" and \"y\" (screenshot pixels)"; return null; }
                    if (id.Length > MaxId) { error = "click \"id\" is too long"; return null; }
                    // Pixel bounds are checked only when clicking by coordinates, from 0 to 8192
                    // inclusive.
                    if (id.Length == 0 && (x < 0 || y < 0 || x > 8192 || y > 8192)) { error = "click \"x\"/\"y\" must be screenshot pixel coordinates"; return null; }
                    // Any x and y given are kept even when an id is present, but Short shows only
                    // the id then.
                    return a with { Id = id, X = (float?)x, Y = (float?)y };
                case AgentVerb.OpenPanel:
                    // Accepts either "panel" or "id". For example, "GameMenu.Missions" is
                    // lowercased, loses its nine-character "gamemenu." prefix and is aliased to
                    // "journal".
                    var panel = (Str(root, "panel") ?? Str(root, "id") ?? "").Trim().ToLowerInvariant();
                    if (panel.StartsWith("gamemenu.", StringComparison.Ordinal)) panel = panel[9..];
                    panel = PanelAlias(panel);
                    if (!Panels.Contains(panel)) { error = "open_panel needs \"panel\": one of " + string.Join(", ", Panels); return null; }
                    return a with { Panel = panel };
                case AgentVerb.PressKey:
                    var key = (Str(root, "key") ?? "").Trim();
                    // A key name must be 1 to 32 characters after trimming.
                    if (key.Length is > 32 or 0) { error = "press_key needs \"key\" (a key name such as \"m\", \"esc\", \"enter\", \"f1\", or an action such as \"GalaxyMap\")"; return null; }
                    // With no hold given, this defaults to 0 (a tap). The value is stored in
                    // Seconds and replaces the default wait.
                    var hold = Num(root, "hold") ?? 0;
                    if (hold < 0 || hold > MaxHold) { error = $"press_key \"hold\" is seconds from 0 to {MaxHold:0}"; return null; }
                    return a with { Key = key, Seconds = hold };
                case AgentVerb.HoldKey:
                    var held = (Str(root, "key") ?? "").Trim();
                    if (held.Length is > 32 or 0) { error = "hold_key needs \"key\" (a key name such as \"w\", \"a\", \"space\", or an action such as \"Thrust\", \"TurnLeft\", \"Fire\")"; return null; }
                    // Reads "seconds", falling back to "hold". There is no default, so an action
                    // that gives neither is rejected.
                    var seconds = Num(root, "seconds") ?? (Num(root, "hold") is { } h ? h : (double?)null);
                    // Both ends are inclusive, so 0.1 and 30 pass while 0.05 fails.
                    if (seconds is not { } sec || sec < MinHoldKey || sec > MaxHoldKey)
                    { error = $"hold_key needs \"seconds\" from {MinHoldKey} to {MaxHoldKey:0}"; return null; }
                    return a with { Key = held, Seconds = sec };
                case AgentVerb.TypeText:
                    // Not trimmed, so leading and trailing spaces are typed as given. The length
                    // limit counts them.
                    var text = Str(root, "text") ?? "";
                    if (text.Length == 0 || text.Length > MaxText) { error = $"type_text needs \"text\" (1 to {MaxText} characters)"; return null; }
                    return a with { Text = text };
                case AgentVerb.FlyTo:
                case AgentVerb.Jump:
                    var target = (Str(root, "target") ?? "").Trim();
                    // Only jump's error adds that the target must be a known system.
                    if (target.Length is > MaxTarget or 0) { error = $"{Name(v)} needs \"target\" (a name from the readout{(v == AgentVerb.Jump ? ": a known system" : "")})"; return null; }
                    return a with { Target = target };
                case AgentVerb.Dock:
                    // An empty target is allowed here, unlike fly_to, and Short then shows "dock
                    // (nearest)".
                    var what = (Str(root, "target") ?? "").Trim();
                    if (what.Length > MaxTarget) { error = "dock \"target\" is too long"; return null; }
                    return a with { Target = what };
                case AgentVerb.Wait:
                    // A missing value means 5 seconds. For example, 0.2 is rejected and 120 is
                    // accepted.
                    var wait = Num(root, "seconds") ?? DefaultWait;
                    if (wait is < MinWait or > MaxWait) { error = $"wait \"seconds\" must be {MinWait} to {MaxWait:0}"; return null; }
                    return a with { Seconds = wait };
                case AgentVerb.Report:
                    // Normalised before the check, so "Could-Be Better" becomes "could_be_better".
                    var cat = (Str(root, "category") ?? "").Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
                    if (!Categories.Contains(cat)) { error = "report needs \"category\": one of " + string.Join(", ", Categories); return null; }
                    var title = (Str(root, "title") ?? "").Trim();
                    // A title out of range is rejected, while details are silently clipped to
                    // MaxDetails characters.
                    if (title.Length is < 3 or > MaxTitle) { error = $"report needs \"title\" (3 to {MaxTitle} characters)"; return null; }
                    return a with { Category = cat, Title = title, Details = Clip((Str(root, "details") ?? "").Trim(), MaxDetails) };
                case AgentVerb.Note:
                    var note = (Str(root, "text") ?? "").Trim();
                    if (note.Length == 0) { error = "note needs \"text\""; return null; }
                    // A long note is clipped to MaxNote characters instead of being rejected.
                    return a with { Text = Clip(note, MaxNote) };
                case AgentVerb.Zoom:
                    // A direction from "dir" or "zoom" takes precedence. "width" is used only when
                    // neither says "in" or "out".
                    var dir = (Str(root, "dir") ?? Str(root, "zoom") ?? "").Trim().ToLowerInvariant();
                    var width = Num(root, "width");
                    if (dir is "in" or "out") return a with { Text = dir };
                    // The range is inclusive, and the width is kept in Seconds because AgentAction
                    // has no width field.
                    if (width is { } w && w >= MinZoomWidth && w <= MaxZoomWidth) return a with { Seconds = w };
                    error = $"zoom needs \"dir\": \"in\" or \"out\", or \"width\": the view across the screen in metres ({MinZoomWidth:0} to {MaxZoomWidth:0})";
                    return null;
            }
            // Reached by verbs that take no fields (undock, mine, screenshot), which return the
            // base action unchanged.
            return a;
        }
    }

    /// <summary>
    /// A number comes back as its raw JSON text, so "id": 42 reads as "42". Any other kind of value
    /// counts as missing.
    /// </summary>
    static string? Str(JsonElement o, string name) => o.TryGetProperty(name, out var e) ? e.ValueKind switch { JsonValueKind.String => e.GetString(), JsonValueKind.Number => e.GetRawText(), _ => null } : null;
    /// <summary>
    /// A numeric string is parsed with the invariant culture, so "2.5" gives 2.5, while "2,5" or
    /// any other kind of value gives null.
    /// </summary>
    static double? Num(JsonElement o, string name) => o.TryGetProperty(name, out var e) ? e.ValueKind switch { JsonValueKind.Number => e.GetDouble(), JsonValueKind.String => double.TryParse(e.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null, _ => null } : null;
    /// <summary>
    /// Unlike Cut, it adds no "..." marker, so the result never exceeds n characters.
    /// </summary>
    static string Clip(string s, int n) => s.Length <= n ? s : s[..n];
}
