using System;
using System.Collections.Generic;
using System.Numerics;
using So.UI;

namespace So.Client;

// The item art, drawn as small badges beside names and on buttons.
internal static class ItemIcons
{
    public const int PngSize = 128;

    // The synchronous switch passes through to the art library.
    public static bool Synchronous
    {
        get => ArtImages.Synchronous;
        set => ArtImages.Synchronous = value;
    }

    // How many of the `icons` set's images have loaded.
    public static int Loaded => ArtImages.Loaded("icons");

    // Hands the renderer to every art set: the item icons, pilot portraits and profile frames.
    public static void Attach(So.Client.Gfx.UiRenderer ui)
    {
        ArtImages.Attach(ui);
        PilotPortraits.Attach(ui);
        ProfileFrames.Attach(ui);
    }

    // The item's art, decoded off a worker. Zero while it decodes or when the item has no art.
    private static int TextureFor(string itemId)
    {
        string iconFile = GameArt.IconFor(itemId);
        // An item without art gets texture 0, and so the placeholder.
        if (iconFile == null)
        {
            return 0;
        }
        return ArtImages.Texture("icons", iconFile, PngSize).Item1;
    }

    // A rounded badge holding the item's art; while the art is missing, a dim plate with a diamond.
    public static void Draw(DrawList d, string itemId, float x, float y, float size)
    {
        // Snapped to whole pixels so the badge edges fall on pixel boundaries.
        UiRect uiRect = new UiRect(MathF.Round(x), MathF.Round(y), MathF.Round(size), MathF.Round(size));
        int texture = TextureFor(itemId);
        if (texture > 0)
        {
            d.Image(texture, uiRect, uint.MaxValue);
            // The corner radius is 12% of the size and never under 1. A 16 px badge gets 1.92.
            d.RoundBorder(uiRect, MathF.Max(1f, size * 0.12f), 1f, Theme.Rgba(90, 120, 150, 120));
            return;
        }
        d.RoundRect(uiRect, MathF.Max(1f, size * 0.12f), Theme.Rgba(26, 34, 46, 230));
        d.RoundBorder(uiRect, MathF.Max(1f, size * 0.12f), 1f, Theme.Rgba(70, 90, 112, 160));
        Icons.Diamond(d, new Vector2(uiRect.X + uiRect.W / 2f, uiRect.Y + uiRect.H / 2f), size * 0.22f, Theme.Rgba(110, 126, 146, 200));
    }

    // The badge for art already resolved to its file; an empty plate while it loads.
    public static void DrawFile(DrawList d, string iconFile, float x, float y, float size)
    {
        UiRect uiRect = new UiRect(MathF.Round(x), MathF.Round(y), MathF.Round(size), MathF.Round(size));
        int texture = ArtImages.Texture("icons", iconFile, PngSize).Item1;
        if (texture > 0)
        {
            d.Image(texture, uiRect, uint.MaxValue);
            d.RoundBorder(uiRect, MathF.Max(1f, size * 0.12f), 1f, Theme.Rgba(90, 120, 150, 120));
            return;
        }
        // Unlike Draw, the loading plate here has no border and no diamond.
        d.RoundRect(uiRect, MathF.Max(1f, size * 0.12f), Theme.Rgba(26, 34, 46, 230));
    }

    // The item icon with its name following. Returns the x where the text ends.
    public static float Label(UiContext ui, UiFont font, float x, float y, string itemId, string text, uint colour)
    {
        float size = font.LineHeight;
        Draw(ui.Draw, itemId, x, y, size);
        float textX = x + size + 4f * ui.Scale;
        return textX + ui.Label(font, textX, y, text, colour);
    }

    // Dressing for a button just built: the item icon at the button's inner height, inset from the leading edge.
    public static void OnButton(DrawList d, UiRect button, string itemId, float scale)
    {
        // The icon is at least 8 px, with 4*scale of margin above and below. A 32 px button at
        // scale 1 gets a 24 px icon.
        float size = MathF.Max(8f, button.H - 8f * scale);
        Draw(d, itemId, button.X + 4f * scale, button.Y + (button.H - size) / 2f, size);
    }

    // The width left for a button's text with an icon's room kept clear at each end.
    public static float ButtonTextWidth(float buttonWidth, float buttonHeight, float scale)
    {
        // Both ends lose an icon's room, keeping the text area symmetric. With width 200, height
        // 32 and scale 1: 200 − 2·36 = 128. The result is never below 0.
        return MathF.Max(0f, buttonWidth - 2f * (buttonHeight + 4f * scale));
    }

    // The icon's width for a font's line height.
    public static float Indent(UiContext ui, UiFont font)
    {
        // This matches the offset Label puts between the icon and its text.
        return font.LineHeight + 4f * ui.Scale;
    }

    // A row of item labels after a lead, each an icon with its text; when the next one would pass `right`, an ellipsis ends the row if it fits.
    public static float Inline(UiContext ui, UiFont font, float x, float y, string lead, IEnumerable<(string id, string text)> parts, uint colour, float right)
    {
        float gap = 10f * ui.Scale;
        // A null lead converts to an empty span, so it is skipped like an empty one, with no
        // 6*scale gap.
        if (((ReadOnlySpan<char>)lead).Length > 0)
        {
            x += ui.Label(font, x, y, lead, colour) + 6f * ui.Scale;
        }
        foreach (var (id, text) in parts)
        {
            float width = Indent(ui, font) + font.Measure(text.AsSpan());
            if (x + width > right)
            {
                // The row stops at the first part that does not fit, even if a later part would
                // fit. The ellipsis is drawn only when it fits.
                if (x + font.Measure("...".AsSpan()) <= right)
                {
                    x += ui.Label(font, x, y, "...", colour);
                }
                break;
            }
            x = Label(ui, font, x, y, id, text, colour) + gap;
        }
        // The returned x includes the gap after the last label drawn.
        return x;
    }
}
