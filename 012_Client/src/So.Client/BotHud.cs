/*
 * Builds the bot-watch banner: Line adds the toggle hint to the status, Rect centres it
 * horizontally two rows above the weapon ladder and lifts it clear of the right and left panels,
 * and Draw paints the panel and label.
 */
using System;
using SDL;
using So.UI;

namespace So.Client;

/// <summary>
/// The bot watch's banner, wording included.
/// </summary>
internal static class BotHud
{
	public const int ToggleScancode = (int)SDL_Scancode.SDL_SCANCODE_F12;

	public const string ToggleKey = "F12";

	public static string Line(string status, bool active) => active
		? Loc.F("{0}   ·   Esc or {1}: take control", status, ToggleKey)
		: Loc.F("{0}   ·   {1}: resume the bot", status, ToggleKey);

	/// <summary>The banner's rect, above the weapon ladder but never over the fleet rows.</summary>
	public static UiRect Rect(UiContext ui, UiFont font, string line, float? top = null,
		float rightTop = 0, float leftRight = 0, float leftTop = 0, float? barTop = null)
	{
		var s = ui.Scale;
		// The width is the text plus 12 px padding a side, capped at screen width minus 32. At
		// scale 1 on a 1280-wide screen, 400 px of text gives w 424 and x 428.
		float w = MathF.Min(font.Measure(line.AsSpan()) + 24 * s, ui.Width - 32 * s), h = font.LineHeight + 10 * s;
		float x = (ui.Width - w) / 2;
		float bar = barTop ?? Hud.BarTopFor(ui.Height, s, font.LineHeight, font.LineHeight);
		// Two rows above the weapon ladder
		float y = top ?? bar - 2 * (font.LineHeight + 8 * s) - h - 8 * s;
		// Panel dodging runs only when no explicit top is given.
		if (top is null)
		{
			float chevron = ui.Width - 316 * s;
			if (rightTop > 0 && x + w > chevron && y + h > rightTop - 8 * s)
			{
				y = rightTop - 8 * s - h;
			}
			if (leftTop > 0 && x < leftRight && y + h > leftTop - 8 * s)
			{
				// Min keeps the left check from undoing the lift from the right panel.
				y = MathF.Min(y, leftTop - 8 * s - h);
			}
		}
		// Max stops the upper bound from falling below the lower one on short screens.
		y = Math.Clamp(y, HudChrome.PanelTop(s), MathF.Max(HudChrome.PanelTop(s), ui.Height - h - 8 * s));
		return new(x, y, w, h);
	}

	public static UiRect Draw(UiContext ui, UiFont font, string status, bool active,
		float? top = null, float rightTop = 0, float leftRight = 0, float leftTop = 0, float? barTop = null)
	{
		var line = Line(status, active);
		var r = Rect(ui, font, line, top, rightTop, leftRight, leftTop, barTop);
		ui.Panel(r, 5 * ui.Scale);
		// If the hinted line does not fit, only the status is drawn.
		var centred = font.Measure(line.AsSpan()) <= r.W - 16 * ui.Scale ? line : status;
		ui.Label(font, r.X + (r.W - font.Measure(centred.AsSpan())) / 2, r.Y + 5 * ui.Scale, centred,
			active ? Theme.Accent : Theme.Warning);
		return r;
	}
}
