/*
 * Builds the text of turn.json, one JSON object holding the turn number, the answer instruction,
 * the outcome of the last action, the ship's place and state, the visible controls, short text
 * lists and the latest screenshot. Build streams fields through a Utf8JsonWriter into memory and
 * returns the result as a UTF-8 string, using Lines for every capped list of strings. Sections
 * with empty or null data are left out entirely, so a reader must treat most keys as optional.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace So.ClientCore.Bot;

/// <summary>
/// One <c>turn.json</c>: everything the agent needs to decide a turn, one file, written
/// whole and then renamed into place, so an agent that reads it never sees half of one
/// (<see cref="AgentSession.WriteAtomic(string, string)"/>).
/// </summary>
public static class AgentReadout
{
    /// <summary>
    /// Caps that keep the file short: controls, nearby objects, and the default length of each text
    /// list.
    /// </summary>
    public const int MaxControls = 40;
    public const int MaxNear = 6;
    public const int MaxLines = 4;

    public static string Build(long turn, int revision, AgentState s, AgentResult? last,
        AgentShot? shot, System.DateTimeOffset at, double timeoutSeconds)
    {
        using var stream = new MemoryStream();
        var w = new Utf8JsonWriter(stream,
            new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        w.WriteStartObject();
        w.WriteNumber("turn", turn);
        // A freshly published turn has revision 0 and so carries no "rev" key at all.
        if (revision > 0) w.WriteNumber("rev", revision);
        w.WriteString("time", at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        w.WriteString("control", s.Control);
        // The timeout is printed with no decimals: 300 gives "300 s".
        w.WriteString("answer",
            $"write action.json with \"turn\": {turn} within {timeoutSeconds:0} s");

        if (last is not null)
        {
            w.WriteStartObject("last");
            w.WriteString("action", last.Action);
            w.WriteString("result", last.Ok ? "ok" : "refused");
            w.WriteString("text", last.Text);
            w.WriteEndObject();
        }

        // Where the ship is and what it has.
        if (s.System.Length > 0 || s.Docked is not null)
        {
            // The "where" and "ship" objects are written only when a system name or a dock is
            // known; otherwise both are absent.
            w.WriteStartObject("where");
            w.WriteString("system", s.System);
            if (s.Docked is not null) w.WriteString("docked", s.Docked);
            else
            {
                w.WriteString("in", "space");
                if (s.Near.Count > 0)
                {
                    w.WriteStartArray("near");
                    // Each nearby object becomes one string, for example a 12.34 km dockable port
                    // gives "Name (Kind, 12.3 km, dock)".
                    foreach (var n in s.Near.Take(MaxNear))
                        w.WriteStringValue($"{n.Name} ({n.Kind}, {n.Km.ToString("0.#", CultureInfo.InvariantCulture)} km{(n.Dock ? ", dock" : "")})");
                    w.WriteEndArray();
                }
            }
            Lines(w, "jumps", s.Jumps);
            w.WriteEndObject();

            w.WriteStartObject("ship");
            if (s.Hull.Length > 0) w.WriteString("hull", s.Hull);
            w.WriteString("structure", $"{s.HullPct}%");
            w.WriteString("shield", $"{s.ShieldPct}%");
            // Cargo reads as used over capacity, for example 12.5 and 40 give "12.5/40 t".
            w.WriteString("cargo", $"{s.CargoUsed.ToString("0.#", CultureInfo.InvariantCulture)}/{s.CargoCapacity.ToString("0.#", CultureInfo.InvariantCulture)} t");
            // The hold lists up to 8 lines, while other lists stop at MaxLines.
            Lines(w, "hold", s.Cargo, 8);
            if (s.Credits is { } credits) w.WriteNumber("credits", credits);
            if (s.Fuel.Length > 0) w.WriteString("fuel", s.Fuel);
            // Speed appears only in space; it is rounded to whole metres per second.
            if (s.Docked is null) w.WriteString("speed", $"{s.Speed.ToString("0", CultureInfo.InvariantCulture)} m/s");
            w.WriteEndObject();
        }

        // "controls" lists the controls of the visible windows by id, with their label
        // where it differs from the id.
        if (s.Order is { } order) w.WriteString("order", order);
        if (s.Panel is { } panel) w.WriteString("panel", panel);
        if (s.Controls.Count > 0)
        {
            w.WriteStartArray("controls");
            // The label is shown only when it is non-empty and differs from the id under a
            // case-sensitive comparison; it is shortened to 32 characters.
            foreach (var c in s.Controls.Take(MaxControls))
                w.WriteStringValue(c.Label.Length > 0 && !string.Equals(c.Label, c.Id, StringComparison.Ordinal)
                    ? c.Id + " = " + AgentAction.Cut(c.Label, 32)
                    : c.Id);
            w.WriteEndArray();
        }

        Lines(w, "pod", s.Pod);
        Lines(w, "threats", s.Threats);
        Lines(w, "missions", s.Missions);
        Lines(w, "notices", s.Notices);
        Lines(w, "chat", s.Chat, 3);

        if (shot is { } sh)
        {
            w.WriteStartObject("screen");
            w.WriteString("file", "screen.png");
            w.WriteBoolean("new", sh.New);
            w.WriteNumber("number", sh.Number);
            w.WriteNumber("w", sh.Width);
            w.WriteNumber("h", sh.Height);
            w.WriteEndObject();
        }

        w.WriteEndObject();
        // Flush pushes the writer's buffered bytes into the stream; without it ToArray could miss
        // the tail of the JSON.
        w.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Lines(Utf8JsonWriter w, string name, IReadOnlyList<string> lines, int max = MaxLines)
    {
        // An empty list writes no key, not an empty array.
        if (lines.Count == 0) return;
        w.WriteStartArray(name);
        // Newlines become spaces so each entry stays on one line, then the entry is cut to 160
        // characters.
        foreach (var line in lines.Take(max)) w.WriteStringValue(AgentAction.Cut(line.Replace('\n', ' '), 160));
        w.WriteEndArray();
    }
}
