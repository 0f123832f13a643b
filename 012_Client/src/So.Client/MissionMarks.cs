using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Net;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>One mark to draw: the place, how it reads, and the job it's for.</summary>
internal readonly record struct MissionMarker(
    Vec2 Position, double Radius, string Name, MissionCategory Category, bool Urgent, bool First, uint Body);

/// <summary>The mission marks on the view — one shape per job category, drawn where the job is.</summary>
internal static class MissionMarks
{
    /// <summary>One colour per category, with a second set for the colour-blind palette.</summary>
    public static uint Colour(MissionCategory c) => c switch
    {
        MissionCategory.Mining => Theme.Swap(Theme.Rgba(236, 196, 100), Theme.Rgba(240, 228, 66)),
        MissionCategory.Collection => Theme.Swap(Theme.Rgba(80, 196, 255), Theme.Rgba(86, 180, 233)),
        MissionCategory.Combat => Theme.Swap(Theme.Rgba(240, 96, 80), Theme.Rgba(213, 94, 0)),
        MissionCategory.Salvage => Theme.Swap(Theme.Rgba(186, 146, 255), Theme.Rgba(204, 121, 167)),
        MissionCategory.Exploration => Theme.Swap(Theme.Rgba(110, 220, 130), Theme.Rgba(0, 158, 115)),
        MissionCategory.Special => Theme.Swap(Theme.Rgba(232, 112, 196), Theme.Rgba(225, 225, 225)),
        // Every other category shares one colour.
        _ => Theme.Swap(Theme.Rgba(90, 214, 222), Theme.Rgba(0, 114, 178)),
    };

    /// <summary>The colour of the arrowhead on a mark under the pointer.</summary>
    public static uint PointerColour => Theme.Swap(Theme.Rgba(236, 64, 56), Theme.Rgba(230, 110, 20));

    /// <summary>The colour of the clock on an urgent job: the warning colour while time remains, the hostile
    /// one once it's late. The shape keeps the colour of its category.</summary>
    public static uint ClockColour(bool late) => late ? Theme.Hostile : Theme.Warning;

    /// <summary>The shape of a category, centred at <paramref name="c"/>.</summary>
    public static void Shape(DrawList d, Vector2 c, float r, MissionCategory cat, uint colour)
    {
        switch (cat)
        {
            case MissionCategory.Mining:
                d.Rect(new UiRect(c.X - r * 0.8f, c.Y - r * 0.8f, r * 1.6f, r * 1.6f), colour);
                break;
            case MissionCategory.Collection:
                d.Circle(c, r * 0.85f, colour);
                break;
            case MissionCategory.Combat:
                d.Triangle(c + new Vector2(0, -r), c + new Vector2(r * 0.95f, r * 0.75f), c + new Vector2(-r * 0.95f, r * 0.75f), colour);
                break;
            case MissionCategory.Salvage:
                d.ConvexFill([c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0)], colour);
                break;
            case MissionCategory.Exploration:
                // Thickness never drops below 1.5 so small marks stay readable. At r = 5 it is
                // 1.75; at r = 3 it is held at 1.5.
                d.Ring(c, r * 0.8f, MathF.Max(1.5f, r * 0.35f), colour);
                break;
            case MissionCategory.Special:
                // The same 1.5 floor keeps the cross's strokes visible at small radii.
                float t = MathF.Max(1.5f, r * 0.42f);
                d.Line(c + new Vector2(-r * 0.8f, -r * 0.8f), c + new Vector2(r * 0.8f, r * 0.8f), t, colour);
                d.Line(c + new Vector2(-r * 0.8f, r * 0.8f), c + new Vector2(r * 0.8f, -r * 0.8f), t, colour);
                break;
            default:
                // Every other category: a triangle pointing down, so it stays apart from combat's.
                d.Triangle(c + new Vector2(0, r), c + new Vector2(-r * 0.95f, -r * 0.75f), c + new Vector2(r * 0.95f, -r * 0.75f), colour);
                break;
        }
    }

    /// <summary>A mark: the shape over a dark outline and, when the job is urgent, a pulsing ring and a clock.</summary>
    public static void Draw(DrawList d, Vector2 c, float r, MissionCategory cat, bool urgent, double time, float scale,
        bool late = false)
    {
        uint colour = Colour(cat);
        if (urgent)
        {
            // A pulsing ring in the clock's colour, so a job running out of time is found at a glance.
            float pulse = 0.5f + 0.5f * MathF.Sin((float)time * 6f);
            d.Ring(c, r + (2f + 3f * pulse) * scale, 1.4f * scale, DrawList.WithAlpha(ClockColour(late), 0.5f + 0.5f * pulse));
        }
        // The outline must be drawn before the fill. It is the same shape grown by 1.2 × scale, so
        // only a thin dark rim shows around the colour.
        Shape(d, c, r + 1.2f * scale, cat, Theme.Rgba(0, 0, 0, 170));
        Shape(d, c, r, cat, colour);
        if (urgent) Clock(d, c + new Vector2(r + 3f * scale, -r - 3f * scale), 3.2f * scale, ClockColour(late));
    }

    /// <summary>A clock face: a ringed disc, a long hand up and a shorter one across — read against any body.</summary>
    public static void Clock(DrawList d, Vector2 c, float r, uint colour)
    {
        // The dark disc is one unit wider than the ring, so the clock reads against light or dark
        // bodies.
        d.Circle(c, r + 1f, Theme.Rgba(0, 0, 0, 190));
        d.Ring(c, r, MathF.Max(1f, r * 0.3f), colour);
        d.Line(c, c + new Vector2(0, -r * 0.75f), MathF.Max(1f, r * 0.25f), colour);
        d.Line(c, c + new Vector2(r * 0.6f, 0), MathF.Max(1f, r * 0.25f), colour);
    }

    /// <summary>An arrowhead in the pointer colour, just outside the top-left corner of a mark under the pointer.</summary>
    public static void Pointer(DrawList d, Vector2 c, float r, float scale)
    {
        Vector2 corner = c + new Vector2(-r - 2f * scale, -r - 2f * scale);
        Icons.Arrowhead(d, corner, 6f * scale, MathF.PI / 4f, PointerColour);
    }

    /// <summary>Every mark in one system: the journal's jobs with a goal, placed at the waypoints the HUD finds for them.</summary>
    public static List<MissionMarker> InSystem(uint system, IReadOnlyList<MissionEntry> entries,
        IReadOnlyList<Body> bodies, IEnumerable<AsteroidView> rocks, Vec2 ship)
    {
        var goals = entries.Where(e => e.Goal is not null).Select(e => e.Goal!.Value).ToList();
        // Only jobs with a goal can carry a mark. When two entries share an id, the first one in
        // journal order supplies the category and urgency.
        var byId = entries.Where(e => e.Goal is not null).GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        var marks = new List<MissionMarker>();
        // A waypoint whose job id has no entry with a goal is dropped rather than drawn without a
        // category.
        foreach (var w in Hud.Waypoints(system, goals, bodies, rocks, ship))
            if (byId.TryGetValue(w.JobId, out var e))
                marks.Add(new MissionMarker(w.Position, w.Radius, w.Name, e.Category, e.Urgent || e.Late, w.Arrow, w.Body));
        return marks;
    }

    /// <summary>The marks to highlight.</summary>
    public static HashSet<uint> Highlight { get; } = [];

    /// <summary>Whether the marks are shown.</summary>
    public static bool Enabled { get; private set; } = true;

    /// <summary>Told when the player changes the setting, so it can be kept with the player's settings.</summary>
    public static Action<bool>? Saved { get; set; }

    /// <summary>A new value, kept the way the player saved it.</summary>
    public static void SetEnabled(bool on) { Enabled = on; Saved?.Invoke(on); }

    /// <summary>A value taken from the player's settings rather than chosen.</summary>
    public static void Restore(bool on) => Enabled = on;

    /// <summary>The shapes and what they mean, one per category, to be read off the chart.</summary>
    public static float Legend(UiContext ui, UiFont small, float x, float y, float width)
    {
        // Sizes follow the interface scale.
        float scale = ui.Scale;
        float left = x, top = y;
        // One entry after another, wrapping to a new line when the width runs out.
        foreach (var cat in Enum.GetValues<MissionCategory>())
        {
            string name = MissionJournal.CategoryName(cat);
            // The shape takes 18 × scale, then the text, then a 14 × scale gap. At scale 1 with 60
            // px of text, the entry needs 92.
            float need = 18f * scale + small.Measure(name.AsSpan()) + 14f * scale;
            if (left + need > x + width) { left = x; top += small.LineHeight + 4f * scale; }
            // Legend marks are never urgent, so time is unused and nothing pulses.
            Draw(ui.Draw, new Vector2(left + 6f * scale, top + small.LineHeight / 2), 5f * scale, cat, false, 0, scale);
            ui.Label(small, left + 16f * scale, top, name, Theme.TextDim);
            left += need;
        }
        string late = Loc.T("time running out");
        // The clock entry is last, so it leaves out the trailing 14 × scale gap.
        if (left + 18f * scale + small.Measure(late.AsSpan()) > x + width) { left = x; top += small.LineHeight + 4f * scale; }
        Clock(ui.Draw, new Vector2(left + 6f * scale, top + small.LineHeight / 2), 4f * scale, Theme.Warning);
        ui.Label(small, left + 16f * scale, top, late, Theme.TextDim);
        // This is the height used, from y to the bottom of the last line. With two lines,
        // LineHeight 12 and scale 1, it is 12 + 4 + 12 = 28.
        return top + small.LineHeight - y;
    }
}
