using System.Globalization;
using System.Numerics;
using So.Contracts;
using So.ClientCore;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Net;
using So.UI;
using static So.UI.Theme;

namespace So.Client;

/// <summary>The always-on HUD: a ship-status box plus a fitted action bar.</summary>
internal sealed partial class Hud
{
    /// <summary>A dart pointing along <paramref name="forward"/> (world Y up, screen Y down).</summary>
    private static void Arrow(DrawList d, Vector2 p, Vec2 forward, float size, uint colour)
    {
        var fwd = new Vector2((float)forward.X, (float)-forward.Y);
        // A zero heading can't be normalised, so the dart points up instead.
        if (fwd.LengthSquared() < 1e-6f)
            fwd = -Vector2.UnitY;
        fwd = Vector2.Normalize(fwd);
        var side = new Vector2(-fwd.Y, fwd.X);
        d.ConvexFill([
            p + fwd * size,
            p - fwd * size * 0.7f + side * size * 0.75f,
            p - fwd * size * 0.35f,
            p - fwd * size * 0.7f - side * size * 0.75f,
        ], colour);
    }

    /// <summary>Where the timer rings were drawn this frame.</summary>
    public List<UiRect> TimerArcs { get; private set; }

    /// <summary>Seconds, then whole minutes, then whole hours, each rounded up.</summary>
    internal static string TimerText(long seconds)
        => seconds >= 3600 ? Loc.F("{0}h", (seconds + 3599) / 3600)
        : seconds >= 60 ? Loc.F("{0}m", (seconds + 59) / 60)
        : seconds.ToString(CultureInfo.InvariantCulture);

    /// <param name="arrival">Seconds till the player may leave, once they've set down.</param>
    /// <param name="wanted">Seconds till probation lifts.</param>
    /// <param name="sovereign">Seconds of a contested system left to hold.</param>
    public void DrawStatus(UiContext ui, Defenses own, DefenseStats stats, ShipFlags flags,
        string? protectedBy, double fuel, string? discreet = null, string? discreet2 = null,
        HudTimer? arrival = null, HudTimer? wanted = null, HudTimer? sovereign = null)
    {
        float s = ui.Scale;
        float pad = 10f * s;
        float rowH = float.Round(_tiny.LineHeight + 5f * s);
        float iconW = 50f * s;
        float labelW = 52f * s, barW = 100f * s, readW = 34f * s;
        float w = pad * 2 + iconW + labelW + barW + 10f * s + readW;
        float h = pad * 2 + rowH * 4 + (discreet == null ? 0f : 8f * s + _tiny.LineHeight)
            + (discreet2 == null ? 0f : _tiny.LineHeight);
        var panel = new UiRect(16f * s, ui.Height - 16f * s - h, w, h);
        // Leaves a text line plus a 16px gap above the box for whatever stacks there.
        StatusTop = panel.Y - 16f * s - _tiny.LineHeight;
        StatusRight = panel.Right;
        StatusBox = panel;

        ui.Panel(panel, 5f * s);
        ShipSilhouette(ui.Draw, new Vector2(panel.X + pad + iconW / 2f - 2f * s, panel.Y + pad + rowH * 2), rowH * 3.1f, Theme.Friendly);

        float x = panel.X + pad + iconW, y = panel.Y + pad;
        Bar("SHIELD", own.Shield / stats.ShieldMax, Theme.Shield);
        Bar("ARMOUR", own.Armour / stats.ArmourMax, Theme.Armour);
        double hullFrac = own.Hull / stats.HullMax;
        // Red when nearly empty, the same as running dry — one "dire" colour.
        Bar("HULL", hullFrac, hullFrac < 0.25 ? Theme.Hostile : Theme.Hull);
        Bar("FUEL", fuel, FuelLow ? Theme.Hostile : Theme.Fuel, FuelText);
        if (discreet is not null)
        {
            ui.Draw.Rect(new UiRect(x, y + 3f * s, panel.Right - pad - x, 1f), Theme.Track);
            ui.Label(_tiny, x, y + 8f * s, discreet, Theme.TextDim);
            if (discreet2 is not null)
                ui.Label(_tiny, x, y + 8f * s + _tiny.LineHeight, discreet2, Theme.TextDim);
        }

        // The timer arcs sit under the fuel bar. Each ring occupies its square,
        // so a centred read-out fits inside when it is short enough.
        TimerArcs = [];
        float arcTop = y + 3f * s;
        // Rings are at most 11px in radius and fit the space below the fuel bar; under 6px no
        // timers are drawn.
        float r = MathF.Min(11f * s, (panel.Bottom - pad - arcTop) / 2f);
        if (r >= 6f * s)
        {
            // Flight-ready (on landing), probation (wanted), then the contested
            // system's timer, in that order.
            float arcX = panel.X + pad + r;
            foreach (var (t, colour) in new (HudTimer? Timer, uint Colour)[]
            {
                (arrival, Good), (wanted, Hostile), (sovereign, SovereignArc),
            })
            {
                if (t is not { } timer)
                    continue;
                var c = new Vector2(arcX, arcTop + r);
                TimerArcs.Add(new UiRect(c.X - r, c.Y - r, r * 2f, r * 2f));
                ui.Draw.Ring(c, r, MathF.Max(1f, 2f * s), Theme.Track);
                // The arc starts at twelve o'clock and sweeps Left of a full turn, so 0.25 draws a
                // quarter.
                ui.Draw.ArcBetween(c, r, -MathF.PI / 2,
                    -MathF.PI / 2 + MathF.PI * 2 * (float)timer.Left,
                    MathF.Max(1.5f, 2.5f * s), colour);
                string text = TimerText(timer.Seconds);
                // The read-out is shown only if it fits inside the ring with 3px to spare.
                if (_tiny.Measure(text) <= r * 2 - 3f * s)
                    ui.Label(_tiny, c.X - _tiny.Measure(text) / 2f,
                        c.Y - _tiny.LineHeight / 2f, text, colour);
                // Absent timers take no slot, so the present ones pack to the left.
                arcX += r * 2 + 4f * s;
            }
        }

        bool inTrouble = (flags & (ShipFlags.Disabled | ShipFlags.Destroyed)) != 0;
        // Priority runs destroyed, disabled, protected, then beaming; only the first that applies
        // shows.
        string? banner = flags.HasFlag(ShipFlags.Destroyed) ? Loc.T("DESTROYED · respawning shortly")
            : flags.HasFlag(ShipFlags.Disabled) ? Loc.T("DISABLED · drifting, cannot act")
            : protectedBy is not null ? Loc.F("PROTECTED SPACE · {0} · weapons offline", protectedBy!)
            : flags.HasFlag(ShipFlags.Beaming) ? Loc.T("LASER ON TARGET") : null;
        if (banner is null)
            return;

        // The banner sits just above the status box and states what it is.
        float bannerW = _tiny.Measure(banner) + ThumbW * s;
        var strip = new UiRect(panel.X, panel.Y - 8f * s - _tiny.LineHeight - 8f * s, bannerW,
            _tiny.LineHeight + 8f * s);
        uint stripColour = inTrouble ? Theme.Hostile : protectedBy is not null ? Good : Accent;
        // The strip keeps its hue at a fixed 0xA0 alpha.
        ui.Panel(strip, strip.H / 2f, (stripColour & 0xFFFFFFu) | 0xA0000000u);
        ui.Label(_tiny, strip.X + 10f * s, strip.Y + 4f * s, banner, stripColour);

        void Bar(string name, double frac, uint colour, string? read = null)
        {
            const float thumbH = 6f;
            ui.Label(_tiny, x, y, name, Theme.TextDim);
            var track = new UiRect(x + labelW, y + (rowH - thumbH) / 2f, barW, thumbH);
            ui.Draw.Rect(track, Theme.Track);
            // A zero, negative or NaN fraction leaves the track empty.
            if (frac > 0)
                ui.Draw.Rect(new UiRect(track.X, track.Y, track.W * (float)Math.Clamp(frac, 0, 1), track.H), colour);
            float cy = y + rowH / 2f;
            ui.Label(_tiny, x + labelW + barW + 10f * s, cy - _tiny.LineHeight / 2f,
                read ?? ((int)(frac * 100 + 0.5)).ToString(CultureInfo.InvariantCulture), Theme.TextDim);
            y += rowH;
        }
    }

    private static void ShipSilhouette(DrawList d, Vector2 c, float height, uint colour)
    {
        float k = height / 2;

        Vector2 P(float x, float y) => new Vector2(c.X + x * k, c.Y + y * k);

        // Swept-back feathers attached as wedges rather than detached blocks.
        uint feather = (colour & 0xFFFFFFu) | 0x70000000u;
        d.ConvexFill([P(-0.12f, -0.05f), P(-0.62f, 0.55f), P(-0.62f, 0.72f), P(-0.12f, 0.62f)], feather);
        d.ConvexFill([P(0.12f, -0.05f), P(0.62f, 0.55f), P(0.62f, 0.72f), P(0.12f, 0.62f)], feather);

        var hull = new[]
        {
            P(0f, -1.00f), P(0.14f, -0.70f), P(0.20f, -0.10f), P(0.20f, 0.80f),
            P(-0.20f, 0.80f), P(-0.20f, -0.10f), P(-0.14f, -0.70f),
        };
        d.ConvexFill(hull, (colour & 0xFFFFFFu) | 0x38000000u);
        d.Polyline(hull, 1.4f, colour, true);

        // Wing fold, drawn as open line work over the filled feather.
        d.Polyline([P(-0.12f, -0.05f), P(-0.62f, 0.55f), P(-0.62f, 0.72f), P(-0.20f, 0.64f)], 1.2f, colour, false);
        d.Polyline([P(0.12f, -0.05f), P(0.62f, 0.55f), P(0.62f, 0.72f), P(0.20f, 0.64f)], 1.2f, colour, false);
        d.ConvexFill([P(0f, -0.62f), P(0.07f, -0.42f), P(0.07f, -0.22f), P(-0.07f, -0.22f), P(-0.07f, -0.42f)], colour);

        // Rear engines clear of the hull itself.
        d.Rect(new UiRect(P(-0.17f, 0.8f).X, P(0f, 0.8f).Y, 0.12f * k, 0.14f * k), colour);
        d.Rect(new UiRect(P(0.05f, 0.8f).X, P(0f, 0.8f).Y, 0.12f * k, 0.14f * k), colour);
    }

    /// <summary>
    /// Order: one slot per laser, one per driver, one mining slot if any mining laser, auto-mine
    /// only alongside mining, bay and recall as a pair, then Land and Target always last.
    /// </summary>
    private static List<Slot> SlotsFor(Fit fit, bool bays = false, bool autoMine = false)
    {
        var slots = new List<Slot>();
        slots.AddRange(fit.Lasers.Select(_ => Slot.Laser));
        slots.AddRange(fit.Drivers.Select(_ => Slot.Driver));
        if (fit.MiningLasers.Count > 0)
            slots.Add(Slot.Mining);
        if (autoMine && fit.MiningLasers.Count > 0)
            slots.Add(Slot.AutoMine);
        if (bays)
        {
            slots.Add(Slot.Bay);
            slots.Add(Slot.Recall);
        }
        slots.Add(Slot.Land);
        slots.Add(Slot.Target);
        return slots;
    }

    /// <summary>
    /// Land is always added, so this is never 0; it is the second-to-last slot.
    /// </summary>
    public static int LandKey(Fit fit, bool bays = false, bool autoMine = false) => SlotsFor(fit, bays, autoMine).IndexOf(Slot.Land) + 1;

    /// <summary>
    /// Only slots 1-8 have a bound key; beyond that the bare number is shown.
    /// </summary>
    private static string SlotKey(int n)
        => n is < 1 or > 8 ? n.ToString(CultureInfo.InvariantCulture)
        : KeyBindings.PrimaryKeyShort(GameAction.Slot1 + (n - 1));

    /// <summary>A small "A" in the icon's lower-left corner — the auto-mine
    /// state at a glance.</summary>
    private static void AutoBadge(DrawList d, Vector2 c, float k, uint a)
    {
        Vector2 c0 = c + new Vector2(-k * 0.55f, k * 0.5f);
        uint stroke = Alpha(Rgba(120, 220, 255, 255), a);
        d.Polyline([
            c0 + new Vector2(-k * 0.28f, k * 0.30f),
            c0 + new Vector2(0f, -k * 0.32f),
            c0 + new Vector2(k * 0.28f, k * 0.30f),
        ], k * 0.12f, stroke, false);
        d.Line(c0 + new Vector2(-k * 0.14f, k * 0.06f), c0 + new Vector2(k * 0.14f, k * 0.06f), k * 0.10f, stroke);
    }

    /// <summary>Total craft stored across the bays.</summary>
    private static int BayStored(HudFrame f) => f.Bays?.Bays.Sum(x => x.Stored.Sum(c => c.Count)) ?? 0;

    /// <summary>Three craft rising in a line from a bay floor, scaled to the icon.</summary>
    private static void BayIcon(DrawList d, Vector2 c, float k, uint a)
    {
        uint ink = Alpha(IconInk, a);
        d.Rect(new UiRect(c.X - k * 0.8f, c.Y + k * 0.45f, k * 1.6f, k * 0.22f), ink);
        foreach (var (dx, dy) in new[] { (-0.5f, 0.05f), (0.05f, -0.35f), (0.55f, -0.75f) })
        {
            Vector2 p = c + new Vector2(dx * k, dy * k);
            d.ConvexFill([
                p + new Vector2(0f, -k * 0.28f),
                p + new Vector2(k * 0.2f, k * 0.18f),
                p + new Vector2(-k * 0.2f, k * 0.18f),
            ], Alpha(Rgba(120, 200, 255, 255), a));
        }
    }

    /// <summary>An arrow pulled back into its bay — pointing down, onto the
    /// bay floor.</summary>
    private static void RecallIcon(DrawList d, Vector2 c, float k, uint a)
    {
        uint ink = Alpha(IconInk, a);
        d.Rect(new UiRect(c.X - k * 0.8f, c.Y + k * 0.45f, k * 1.6f, k * 0.22f), ink);
        d.Line(c + new Vector2(0f, -k * 0.85f), c + new Vector2(0f, k * 0.2f), k * 0.14f, ink);
        // The arrowhead points downward — into the bay rather than off it.
        d.Polyline([
            c + new Vector2(-k * 0.4f, -k * 0.15f),
            c + new Vector2(0f, k * 0.25f),
            c + new Vector2(k * 0.4f, -k * 0.15f),
        ], k * 0.14f, ink, false);
    }

    /// Allocation-free scaling of a colour's alpha by a 0..255 factor.
    private static uint Alpha(uint colour, uint alpha)
        => (colour & 0xFFFFFF) | (((colour >> 24) * alpha / 255) << 24);

    private static void LaserIcon(DrawList d, Vector2 c, float k, uint a)
    {
        // A focused bolt: an emitter, a beam with a bright core, a hot tip.
        Vector2 tail = c + new Vector2(-k * 0.75f, k * 0.75f), tip = c + new Vector2(k, -k);
        d.Line(tail, tip, k * 0.32f, Alpha(Rgba(60, 170, 255, 110), a)); // glow
        d.Line(tail, tip, k * 0.12f, Alpha(Rgba(220, 245, 255, 255), a)); // core
        d.Circle(tail, k * 0.28f, Alpha(Rgba(120, 200, 255, 255), a)); // emitter
        d.Line(c + new Vector2(-k * 0.2f, -k * 0.55f), c + new Vector2(k * 0.15f, -k * 0.2f),
            k * 0.08f, Alpha(Rgba(120, 200, 255, 160), a)); // spark
    }

    private static void DriverIcon(DrawList d, Vector2 c, float k, uint a)
    {
        // Three darts in a V, each trailing a short plume.
        Vector2 fwd = Vector2.Normalize(new Vector2(1f, -1f)), side = new(-fwd.Y, fwd.X);
        foreach (float off in new[] { -0.55f, 0f, 0.55f })
        {
            Vector2 o = c + side * (off * k) + fwd * (MathF.Abs(off) * -0.5f * k);
            d.ConvexFill([o + fwd * k * 0.6f, o + side * k * 0.13f, o - fwd * k * 0.45f, o - side * k * 0.13f],
                Alpha(Rgba(255, 140, 70, 255), a));
            d.Line(o - fwd * k * 0.45f, o - fwd * k * 0.85f, k * 0.10f, Alpha(Rgba(255, 190, 120, 120), a));
        }
    }

    private static void MiningIcon(DrawList d, Vector2 c, float k, uint a)
    {
        // A rock with a mining beam burning into it.
        Vector2 rock = c + new Vector2(k * 0.4f, -k * 0.4f);
        d.ConvexFill([rock + new Vector2(-k * 0.5f, -k * 0.1f), rock + new Vector2(-k * 0.15f, -k * 0.55f),
            rock + new Vector2(k * 0.45f, -k * 0.35f), rock + new Vector2(k * 0.5f, k * 0.25f),
            rock + new Vector2(0f, k * 0.5f), rock + new Vector2(-k * 0.45f, k * 0.3f)],
            Alpha(Rgba(130, 124, 116, 255), a));
        Vector2 tail = c + new Vector2(-k * 0.8f, k * 0.8f);
        d.Line(tail, rock, k * 0.3f, Alpha(Rgba(255, 170, 60, 110), a));
        d.Line(tail, rock, k * 0.1f, Alpha(Rgba(255, 230, 170, 255), a));
        d.Circle(tail, k * 0.24f, Alpha(Rgba(255, 190, 90, 255), a));
    }
}
