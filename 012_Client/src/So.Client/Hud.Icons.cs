/*
 * Draws the HUD's small vector icons from DrawList primitives, each sized by a scale k around a
 * centre c and faded through Alpha, and formats the magazine readout. It also records layout
 * rectangles that other members read back. CardRect stores the card's rectangle in CardBox and
 * RightColumnTop, and ShowBox returns whichever stored box is named, so a box holds whatever the
 * last draw set. DrawEscorts lays its buttons out to the right of StatusRight and reports a
 * clicked escort.
 */
using System.Globalization;
using System.Numerics;
using So.Contracts;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The in-game HUD.
/// </summary>
internal sealed partial class Hud
{
    // ------------------------------------------------------------------
    // Landing icon — a planet under a chevron.
    // Target icon — a bullseye.
    // ------------------------------------------------------------------

    private static void LandIcon(DrawList d, Vector2 c, float k, uint a)
    {
        // planet
        var pc = c + new Vector2(0, k * 0.3f);
        d.Circle(pc, k * 0.62f, Alpha(PlanetFill, a));
        d.ArcBetween(pc, k * 0.62f, MathF.PI * 1.05f, MathF.PI * 1.75f, k * 0.12f, Alpha(Theme.Rgba(170, 220, 255, 255), a));
        // gear
        d.Polyline(
            [
                c + new Vector2(-k * 0.35f, -k * 0.95f),
                c + new Vector2(0, -k * 0.6f),
                c + new Vector2(k * 0.35f, -k * 0.95f),
            ],
            k * 0.14f,
            Alpha(Theme.Accent, a), closed: false);
    }

    /// <summary>
    /// A ring of radius 0.62k, four ticks running from 0.35k to 0.95k so they cross the ring and
    /// stick out past it, and a small centre dot.
    /// </summary>
    private static void TargetIcon(DrawList d, Vector2 c, float k, uint a)
    {
        var ink = Alpha(IconInk, a);
        d.Ring(c, k * 0.62f, k * 0.11f, ink);
        foreach (var dir in new[] { Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY })
            d.Line(c + dir * k * 0.35f, c + dir * k * 0.95f, k * 0.11f, ink);
        d.Circle(c, k * 0.1f, ink);
    }
    /// <summary>
    /// Reloading wins over every other state. A grown magazine shows only the shot count. Otherwise
    /// both counts are zero gives "dry", and anything else gives shots over reserve, e.g. 5 and 30
    /// give "5/30".
    /// </summary>
    internal static string MagazineText(MagazineInfo m)
    {
        if (m.ReloadTicks > 0) return Loc.T("reload");
        if (m.Grown) return m.Shots.ToString(CultureInfo.InvariantCulture);
        return m.Shots == 0 && m.Reserve == 0 ? Loc.T("dry") : $"{m.Shots}/{m.Reserve}";
    }


    private static void Infinity(DrawList d, Vector2 c, float a, uint colour)
    {
        // a figure eight: x = cos t, y = sin t·cos t, both over 1 + sin² t
        var pts = new Vector2[48];
        // 48 samples around one turn. At t = 0 the point is c + (a, 0), and at t = π/2 the divisor
        // is 2 and both terms are 0, so the curve crosses the centre. Width is 2a, and the
        // vertical lobes are stretched by 1.3.
        for (int i = 0; i < pts.Length; i++)
        {
            float t = MathF.Tau * i / pts.Length;
            float den = 1 + MathF.Sin(t) * MathF.Sin(t);
            pts[i] = c + new Vector2(a * MathF.Cos(t) / den, a * MathF.Sin(t) * MathF.Cos(t) / den * 1.3f);
        }
        d.Polyline(pts, 1.5f, colour, closed: true);
    }

    private static void Diamond(DrawList d, Vector2 c, float k, uint colour)
    {
        // Outline at half-diagonal k with a solid inner diamond at 0.4k.
        d.Polyline([c + new Vector2(0, -k), c + new Vector2(k, 0), c + new Vector2(0, k), c + new Vector2(-k, 0)], 1.6f, colour, true);
        d.ConvexFill([c + new Vector2(0, -k * 0.4f), c + new Vector2(k * 0.4f, 0), c + new Vector2(0, k * 0.4f), c + new Vector2(-k * 0.4f, 0)], colour);
    }

    private static void WarningTriangle(DrawList d, Vector2 c, float k, uint colour)
    {
        // Filled triangle first, then two dark rectangles drawn on top form an exclamation mark.
        // The bar runs from −0.35k to 0.25k and the dot sits at 0.38k; their 1.5 px width does not
        // scale with k.
        d.Triangle(c + new Vector2(0, -k), c + new Vector2(k, k * 0.8f), c + new Vector2(-k, k * 0.8f), colour);
        d.Rect(new UiRect(c.X - 0.75f, c.Y - k * 0.35f, 1.5f, k * 0.6f), Theme.Rgba(10, 14, 22, 255));
        d.Rect(new UiRect(c.X - 0.75f, c.Y + k * 0.38f, 1.5f, 1.5f), Theme.Rgba(10, 14, 22, 255));
    }

    private static void Envelope(DrawList d, Vector2 c, float k, uint colour)
    {
        // Box 2k wide and 1.4k tall; the second polyline is the flap, a V whose tip is just below
        // the centre.
        var r = new UiRect(c.X - k, c.Y - k * 0.7f, 2 * k, 1.4f * k);
        d.Polyline([new Vector2(r.X, r.Y), new Vector2(r.Right, r.Y), new Vector2(r.Right, r.Bottom), new Vector2(r.X, r.Bottom)], 1.4f, colour, true);
        d.Polyline([new Vector2(r.X, r.Y), new Vector2(c.X, c.Y + k * 0.1f), new Vector2(r.Right, r.Y)], 1.4f, colour, false);
    }

    // ---------------------------------------------------------------
    // Layout regions.
    // ---------------------------------------------------------------

    /// <summary>Top of the right column.</summary>
    public float RightColumnTop { get; private set; }

    public float StatusTop { get; private set; }

    public float StatusRight { get; private set; }
    /// <summary>
    /// Unknown names give null; a known box is default until its layout code has set it.
    /// </summary>
    public UiRect? ShowBox(string box) => box switch
    {
        "status" => StatusBox,
        "bar" => BarBox,
        "card" => CardBox,
        "objective" => ObjectiveBox,
        _ => null,
    };
    public UiRect StatusBox { get; private set; }
    public UiRect BarBox { get; private set; }
    public UiRect CardBox { get; private set; }
    public UiRect ObjectiveBox { get; private set; }


    private static float StatusWidth(float s) => 266f * s;

    /// <summary>
    /// Returns null while there are no escorts or the status panel has not set StatusRight yet.
    /// Each 26s box is followed by a 6s gap, so escorts step 32s to the right. If more than one
    /// button reports a click, the last one wins.
    /// </summary>
    public uint? DrawEscorts(UiContext ui, IReadOnlyList<(uint Body, double Health, bool Low)> escorts)
    {
        if (escorts.Count == 0 || StatusRight <= 0) return null;
        float s = ui.Scale;
        float box = 26 * s;
        float x = StatusRight + 10 * s;
        float y = ui.Height - 16 * s - box;
        uint? pick = null;
        foreach (var (body, health, low) in escorts)
        {
            var rect = new UiRect(x, y, box, box);
            if (ui.Named(Loc.F("Escort {0}", body)).Button($"hud.escort.{body}", rect, "", _tiny, 4 * s,
                edge: low ? Theme.Warning : null))
                pick = body;
            ShipSilhouette(ui.Draw, new Vector2(x + box * 0.5f, y + box * 0.5f - 2 * s), box * 0.55f, Theme.Friendly);
            // Health is clamped to 0–1 before sizing the bar; e.g. health 0.3 at scale 1 gives a 6
            // px bar (20 × 0.3) in the warning colour, since only values above 0.5 are friendly.
            float h = (float)Math.Clamp(health, 0, 1);
            ui.Draw.Rect(new UiRect(x + 3 * s, y + box - 5 * s, (box - 6 * s) * h, 3 * s),
                h > 0.5f ? Theme.Friendly : Theme.Warning);
            if (low) ui.Draw.RoundBorder(rect, 4 * s, 2 * s, Theme.Warning);
            x += box + 6 * s;
        }
        return pick;
    }


    internal static IEnumerable<string> WrapAtSeparators(UiFont font, string text, float width)
    {
        if (font.Measure(text) <= width) { yield return text; yield break; }
        // break between items: on the "  ·  " separators and after ", "
        var parts = System.Text.RegularExpressions.Regex.Split(text, @"(  ·  |, )");
        var line = "";
        for (int i = 0; i < parts.Length; i += 2)
        {
            // The separator's trailing spaces are trimmed, so "A  ·  B" yields the piece "A  ·",
            // and a single space is added back after it.
            string sep = i + 1 < parts.Length ? parts[i + 1].TrimEnd() : "";
            string piece = parts[i] + sep;
            if (line.Length > 0 && font.Measure(line + piece) > width)
            {
                yield return line.TrimEnd();
                // Continuation lines start with a four-space indent. A single piece wider than the
                // limit is never split further.
                line = "    ";
            }
            line += piece + (sep.Length > 0 ? " " : "");
        }
        if (line.Trim().Length > 0) yield return line.TrimEnd();
    }
    internal Vector2? CardAt { get; set; }

    /// <summary>
    /// Returns CardBox.H, the height of the card box as stored after DrawBodyCard runs.
    /// </summary>
    internal float DrawBodyCardForSheet(UiContext ui, HudFrame f, So.Sim.World.Body b)
    {
        DrawBodyCard(ui, f, b);
        return CardBox.H;
    }


    /// <summary>Where the card goes: bottom-right unless <see cref="CardAt"/> places it.</summary>
    private UiRect CardRect(UiContext ui, float height)
    {
        float s = ui.Scale;
        float w = 300 * s;
        // CardAt, when set, is the card's top-left corner; otherwise the card sits 16s in from the
        // bottom-right corner.
        var at = CardAt ?? new Vector2(ui.Width - 16 * s - w, ui.Height - 16 * s - height);
        var r = new UiRect(at.X, at.Y, w, height);
        RightColumnTop = r.Y;
        CardBox = r;
        return r;
    }


    /// <summary>The body the player chose to hack, if any.</summary>
    public uint HackBody { get; private set; }
}
