/*
 * Gives each agent action a one-line caption of at most a few words, for labelling frames whose
 * width is limited. The Short property picks the fields that matter for the verb: Click, for
 * example, shows the control id or else the rounded coordinates. Long free text goes through Cut
 * to keep it within that limit. Numbers are formatted with the invariant culture, so captions read
 * the same on every machine locale.
 */
namespace So.ClientCore.Bot;

/// <summary>One score-harness command after the agent adapter has translated its shorthand into
/// the fields consumed by <see cref="TutorialClientScript"/>.</summary>
public sealed record AgentAction(long Turn, AgentVerb Verb)
{
    public string Id { get; init; } = "";
    public float? X { get; init; }
    public float? Y { get; init; }
    public string Panel { get; init; } = "";
    public string Key { get; init; } = "";
    public double Hold { get; init; }
    public string Text { get; init; } = "";
    public string Target { get; init; } = "";
    /// <summary>
    /// No initializer here, so Seconds reads 0 until an action sets it, and an unset wait caption
    /// would show "wait 0 s".
    /// </summary>
    public double Seconds { get; init; }
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Details { get; init; } = "";
    public string Why { get; init; } = "";
    public bool WantShot { get; init; }
    public string VerbName => AgentActions.Name(Verb);

    /// <summary>One-line form for a frame caption, which is width-limited.</summary>
    public string Short { get { switch (Verb) {
        // A control id wins over coordinates, and the coordinates are rounded to whole pixels. For
        // example, X=12.6 and Y=40.2 with no id give "click 13,40".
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
        case AgentVerb.Zoom: return Text.Length > 0 ? "zoom " + Text
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"zoom {Seconds:0} m");
        default: return VerbName; } } }

    /// <summary>
    /// The "..." is added only when text is cut, so the result can be n+3 characters long:
    /// Cut("abcdef", 4) gives "abcd...".
    /// </summary>
    internal static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
