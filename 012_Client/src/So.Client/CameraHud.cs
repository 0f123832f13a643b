using System;
using System.Numerics;
using So.Sim;
using So.UI;
using static So.UI.Theme;

namespace So.Client;

/// <summary>What hailing a thing listed in the records resolves to: sim space plus the pick radius.</summary>
public readonly record struct FocusTarget(string Name, Vec2 Position, double Radius, FocusKind Kind, uint Id);

/// <summary>One route entry for the camera's destination hint and Jump button.</summary>
public readonly record struct DestinationLine(string Name, int Jumps, bool Charging, bool CanJump);

/// <summary>One frame's client-side read of the player ship and the sim that feeds the panels and events.</summary>
public readonly record struct ShipEvents(double Health, bool Destroyed, bool Docked, uint SystemId, bool Jumping);

/// <summary>The camera's buttons and hints — the flight modes' stacked buttons in the top-left corner, the
/// free-look indicator and its return button, the hover readout, plus the keys they're bound to.</summary>
internal static class CameraHud
{
    public static string FreeLookKey => KeyBindings.Key(GameAction.FreeLook);

    public static string GalaxyMapKey => KeyBindings.Key(GameAction.GalaxyMap);

    public static string SectorMapKey => KeyBindings.Key(GameAction.SectorMap);

    public static string JumpKey => KeyBindings.Key(GameAction.Jump);

    // --- the ship-space camera's button stack, top-left: each entry's hotkey rides behind its label
    // (" (1)") so the key and the mode stay tied together.

    /// <summary>One joiner of that strip's segments — the console's gap.</summary>
    public static string Strip(params string[] entries) => string.Join("  ·  ", entries);

    /// <summary>The galaxy map, jump, free look, sector map and landing keys in one line — for a console
    /// footer.</summary>
    public static string KeyStrip => Strip(
        KeyBindings.Hint(GameAction.GalaxyMap, "Galaxy map"), KeyBindings.Hint(GameAction.Jump, "Jump"),
        KeyBindings.Hint(GameAction.FreeLook, "Free look"), KeyBindings.Hint(GameAction.SectorMap, "Sector map"),
        KeyBindings.Hint(GameAction.Interact, "Land"));

    /// <summary>The flight HUD's content bottom edge (device units, from the top), reserving room for the
    /// button stack and the destination hint.</summary>
    public static float StackBottom(UiContext ui, UiFont body, UiFont small)
    {
        float s = ui.Scale;
        float slot = body.LineHeight + 14 * s; // Button's height
        // Must mirror DrawFlightButtons: 46*s top edge, two buttons each followed by an 8*s gap,
        // then the destination box (small + body + button + 3 * 10*s). With scale 1, body 20 and
        // small 14, slot is 34 and the result is 46 + 84 + 14 + 20 + 34 + 30 = 228. Change both
        // together.
        return 46 * s + 2 * (slot + 8 * s) + small.LineHeight + body.LineHeight + slot + 30 * s;
    }

    /// <summary>The destination's hail line's top edge — fixed above the lower reservation, and under the stack
    /// when that's taller.</summary>
    public static float HailTop(UiContext ui, UiFont body, UiFont small) =>
        MathF.Max(ui.Height * 0.36f, StackBottom(ui, body, small) + small.LineHeight + 16 * ui.Scale);

    /// <summary>Galaxy map / Free look, then the destination readout (with its Jump button) while there is one.
    /// Writes their column's bounds for hit-testing.</summary>
    public static CameraHudAction DrawFlightButtons(UiContext ui, UiFont body, UiFont small,
        DestinationLine? destination, out UiRect rect, Func<string, string>? T = null)
    {
        // Without a translator, the global Loc.Translator is used.
        T ??= Loc.Translator;
        float s = ui.Scale;
        DrawList dl = ui.Draw;
        var act = CameraHudAction.None;
        float pad = 16 * s;
        float topEdge = 46 * s;
        float x = pad;
        float stackW = 210 * s;
        float bh = body.LineHeight + 14 * s;

        float cy = topEdge;
        // Each click overwrites act, so if more than one button reports a click in a frame, the
        // later one wins.
        if (ui.Button("cam-galaxy", new UiRect(x, cy, stackW, bh), T("Galaxy map") + "  (" + GalaxyMapKey + ")", body, 5 * s)) act = CameraHudAction.GalaxyMap;
        cy += bh + 8 * s;
        if (ui.Button("cam-free", new UiRect(x, cy, stackW, bh), T("Free look") + "  (" + FreeLookKey + ")", body, 5 * s)) act = CameraHudAction.FreeLook;
        cy += bh + 8 * s;

        if (destination is { } d)
        {
            float lx = pad, lw = stackW;
            float ky = 10 * s;
            var box = new UiRect(lx, cy, lw, small.LineHeight + body.LineHeight + bh + 3 * ky);
            dl.RoundRect(box, 5 * s, DrawList.WithAlpha(Panel, 0.88f));
            dl.RoundBorder(box, 5 * s, MathF.Max(1, s), DrawList.WithAlpha(Accent, 0.55f));
            float ly = box.Y + ky;
            dl.Text(small, lx + ky, ly, T("DESTINATION"), TextDim);
            ly += small.LineHeight;
            // Only exactly 1 takes the singular. Zero reads "0 jumps".
            string jumps = d.Jumps == 1 ? T("1 jump") : d.Jumps.ToString() + " " + T("jumps");
            string name = d.Name, line = $"{name}  ·  {jumps}";
            // Drops one character per pass and re-measures until the line fits, adding "..." after
            // the first trim. It stops at one character, so the name is never emptied even if the
            // line still overflows.
            while (name.Length > 1 && body.Measure(line.AsSpan()) > lw - 2 * ky)
            {
                name = name[..^1];
                line = $"{name}...  ·  {jumps}";
            }
            dl.Text(body, lx + ky, ly, line, Accent);
            ly += body.LineHeight + ky;
            var jumpBtn = new UiRect(lx + ky, ly, lw - 2 * ky, bh);
            // While charging, the same slot holds Cancel instead of Jump, bound to the same key.
            if (d.Charging)
            {
                if (ui.Button("cam-jump-cancel", jumpBtn, T("Cancel jump") + "  (" + JumpKey + ")", body, 5 * s,
                    edge: Warning)) act = CameraHudAction.CancelJump;
            }
            else if (ui.Button("cam-jump", jumpBtn, T("Jump") + "  (" + JumpKey + ")", body, 5 * s, d.CanJump, Accent))
                act = CameraHudAction.Jump;
            // The column's bounds grow to take in the destination box. Without one, they end after
            // the second button's gap.
            cy = box.Bottom;
        }

        rect = new UiRect(pad, topEdge, stackW, cy - topEdge);
        return act;
    }

    /// <summary>The free-look camera's indicator + return button: where you are, what to do here, and the way
    /// back to the ship (the free-look key, or Esc).</summary>
    /// <returns>Whether the return button was clicked; the indicator's rect comes out through
    /// <paramref name="bar"/>.</returns>
    public static bool DrawFreeBar(UiContext ui, UiFont title, UiFont body, UiFont small, out UiRect bar,
        Func<string, string>? T = null)
    {
        T ??= Loc.Translator;
        float s = ui.Scale;
        DrawList dl = ui.Draw;
        string heading = T("FREE LOOK");
        string help = T("Drag or arrow keys to pan  ·  wheel to zoom  ·  click a planet, station, ship or field");
        string back = T("Back to ship") + "  (" + FreeLookKey + " / Esc)";
        float pad = 12 * s, gap = 20 * s;
        float boxW = MathF.Max(title.Measure(heading.AsSpan()), small.Measure(help.AsSpan()));
        float backW = body.Measure(back.AsSpan()) + 48 * s;
        float boxH = title.LineHeight + small.LineHeight + 2 * pad;
        // This is the bar's width, not a position: left pad, text column, gap, return button,
        // right pad.
        float boxX = pad + boxW + gap + backW + pad;
        // Centred, but never left of 242*s. The button stack spans 16*s + 210*s = 226*s, so the
        // bar always starts to its right.
        var r = new UiRect(MathF.Max((ui.Width - boxX) / 2, 242 * s), 50 * s, boxX, boxH);
        uint accent = Rgba(96, 200, 255, 255);
        dl.RoundRect(r, 6 * s, DrawList.WithAlpha(Panel, 0.92f));
        dl.RoundBorder(r, 6 * s, MathF.Max(1, 1.5f * s), DrawList.WithAlpha(accent, 0.85f));
        bar = r;
        float x = r.X + pad;
        dl.Text(title, x, r.Y + pad, heading, accent);
        dl.Text(small, x, r.Y + pad + title.LineHeight, help, TextDim);
        x += boxW + gap;
        // The return button is inset 8*s from the bar's top and bottom.
        return ui.Button("cam-return", new UiRect(x, r.Y + 8 * s, backW, boxH - 16 * s), back, body, 6 * s, edge: accent);
    }

    /// <summary>The free-look return hint's text: the key that brings the camera back to the ship.</summary>
    public static string ReturnHint(Func<string, string>? T = null) =>
        string.Format((T ?? Loc.Translator)("Free look  ·  {0} to return"), FreeLookKey);

    /// <summary>That hint as a clickable button, centred near the top — back to the ship.</summary>
    public static bool DrawFreeHint(UiContext ui, UiFont small, out UiRect hint, Func<string, string>? T = null)
    {
        float s = ui.Scale;
        string text = ReturnHint(T);
        float w = small.Measure(text.AsSpan()) + 28 * s;
        float h = small.LineHeight + 12 * s;
        hint = new UiRect(MathF.Max((ui.Width - w) / 2, 242 * s), 50 * s, w, h);
        return ui.Button("cam-return-hint", hint, text, small, h / 2, edge: Rgba(96, 200, 255, 255));
    }

    /// <summary>The ring around the hovered target, with its name and kind on a plate beside the cursor.</summary>
    public static void DrawHover(UiContext ui, UiFont small, FocusTarget t, Vector2 centre, float radiusPx,
        Func<string, string>? T = null)
    {
        T ??= Loc.Translator;
        float s = ui.Scale;
        DrawList dl = ui.Draw;
        uint accent = Rgba(96, 200, 255, 255);
        // The ring radius has a floor of 10*s plus 5*s of clearance, so tiny or distant targets
        // still get a visible ring.
        dl.Ring(centre, MathF.Max(radiusPx, 10 * s) + 5 * s, 1.6f * s, DrawList.WithAlpha(accent, 0.9f));

        string text = $"{Loc.Name(t.Name)}  ·  {T(KindWord(t.Kind))}";
        float tw = small.Measure(text.AsSpan());
        // The plate is offset below-right of the cursor and clamped to stay inside the window with
        // a 4-unit margin.
        var plate = new UiRect(Math.Clamp(ui.Mouse.X + 16 * s, 4, ui.Width - tw - 24 * s),
            Math.Clamp(ui.Mouse.Y + 18 * s, 4, ui.Height - small.LineHeight - 14 * s),
            tw + 16 * s, small.LineHeight + 8 * s);
        dl.RoundRect(plate, 4 * s, DrawList.WithAlpha(Panel, 0.92f));
        dl.RoundBorder(plate, 4 * s, MathF.Max(1, s), DrawList.WithAlpha(accent, 0.6f));
        dl.Text(small, plate.X + 8 * s, plate.Y + 4 * s, text, Text);
    }

    /// <summary>
    /// These words are translation keys passed through T. Any kind not listed, including future
    /// ones, reads as an asteroid field.
    /// </summary>
    public static string KindWord(FocusKind k) => k switch
    {
        FocusKind.Ship => "ship",
        FocusKind.Station => "station",
        FocusKind.Herd => "grazer herd",
        FocusKind.Body => "world",
        FocusKind.Site => "phenomenon",
        FocusKind.Fauna => "creature",
        FocusKind.Structure => "structure",
        _ => "asteroid field",
    };
}
