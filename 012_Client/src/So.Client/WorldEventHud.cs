/*
 * Draws two centred banners for the current system's regional event: a live lone-signal readout
 * with a scrolling waveform, and a countdown to an event's zero time. Each call looks up the event
 * from the galaxy, system and wall-clock time, draws nothing when no matching event is found, and
 * sizes its box from the measured text and the UI scale, starting at the caller's y.
 */
using So.ClientCore;
using So.Sim.Encounters;
using So.Sim.World;
using So.UI;

namespace So.Client;

internal static class WorldEventHud
{
    public static void DrawSignal(UiContext ui, UiFont font, GameClient online, float y)
    {
        // Fractional seconds keep the elapsed figure and the waveform moving smoothly; the event
        // lookup takes them truncated to whole seconds.
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
        RegionalEvent? ev = RegionalEvents.At(online.Galaxy, online.SystemId, (long)now);
        if (ev?.Def is not { Kind: "lone_signal" } || !SkyEvents.SignalLive(ev, now)) return;
        double elapsed = now - SkyEvents.SignalStart(ev);
        var text = Loc.F("{0}: {1:0} of {2} s · it will not come again", Loc.Name(ev.Def.Name), elapsed, 72);
        float width = Math.Max(font.Measure(text) + 32 * ui.Scale, 360 * ui.Scale);
        // The extra 44 scaled pixels below the text row hold the waveform.
        var rect = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 12 * ui.Scale + 44 * ui.Scale);
        ui.Draw.Rect(rect, Theme.Rgba(8, 12, 18).WithAlpha(0.88f));
        ui.Draw.Border(rect, MathF.Max(1, MathF.Round(ui.Scale)), Theme.Warning);
        ui.Draw.Text(font, rect.X + 16 * ui.Scale, rect.Y + 6 * ui.Scale, text, Theme.Warning);

        float axis = rect.Y + font.LineHeight + 14 * ui.Scale + 18 * ui.Scale;
        float x0 = rect.X + 16 * ui.Scale;
        float span = width - 32 * ui.Scale;
        var points = new System.Numerics.Vector2[97];
        for (int index = 0; index <= 96; index++)
        {
            // The 97 samples cover the last 12 seconds: index 0 is elapsed minus 12, index 96 is
            // elapsed itself, plotted left to right.
            double t = elapsed - 12d + 12d * index / 96d;
            float wave = (float)SkyEvents.Waveform(ev, t);
            points[index] = new System.Numerics.Vector2(x0 + span * index / 96f, axis - wave * 16 * ui.Scale);
        }
        ui.Draw.Polyline(points, MathF.Max(1, ui.Scale), Theme.Accent);
    }

    public static void DrawCountdown(UiContext ui, UiFont font, GameClient online, float y)
    {
        long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        RegionalEvent? ev = RegionalEvents.At(online.Galaxy, online.SystemId, unix);
        // Returning once zero is reached keeps the span positive.
        if (ev?.Def?.Countdown is null || unix >= ev.Zero) return;
        var span = TimeSpan.FromSeconds(ev.Zero - unix);
        string text = Loc.F("{0}: {1} d {2:00} h {3:00} m to zero",
            Loc.Name(ev.Def.Name), (int)span.TotalDays, span.Hours, span.Minutes);
        // Under one day left turns the banner hostile; 90000 s shows "1 d 01 h 00 m" in the
        // warning colour.
        uint color = span.TotalDays < 1 ? Theme.Hostile : Theme.Warning;
        float width = font.Measure(text) + 32 * ui.Scale;
        var rect = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 12 * ui.Scale);
        ui.Draw.Rect(rect, Theme.Rgba(10, 12, 18).WithAlpha(0.85f));
        ui.Draw.Border(rect, MathF.Max(1, MathF.Round(ui.Scale)), color);
        ui.Draw.Text(font, rect.X + 16 * ui.Scale, rect.Y + 6 * ui.Scale, text, color);
    }
}
