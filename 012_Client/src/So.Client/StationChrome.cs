using System.Globalization;
using So.UI;

namespace So.Client;

// The station's own furnishings: a panel's head (back, crumbs and close,
// wayfinding as text); one rail row per station section; one *card* per
// variable-length thing the station keeps; the chip a card wears and the
// Delta that fills it; the line a list shows when it is empty; and a
// number stepper. None of this touches focus.
internal static class StationChrome
{
    // A wayfinding connector with breathing room on both sides, so two
    // crumb paths don't read as one long one.
    public const string Separator = "  »  ";

    /// <summary>
    /// Draws the head row and reports what was chosen. Closed is also set when a return-stack Back
    /// was taken.
    /// </summary>
    public static PanelHead BackBar(UiContext ui, UiRect r, UiFont title, UiFont button, UiFont small,
                                    IReadOnlyList<string> crumbs, string id, float pad,
                                    bool canStepBack = false,
                                    GameAction? key = null, float radius = 10f,
                                    bool hint = true)
    {
        float s = ui.Scale;
        ui.WindowPanel(r, radius * s);
        float top = r.Y + pad;
        // The row is at least as tall as the 28-unit buttons and the title line (units scaled by
        // ui.Scale throughout).
        float rowH = MathF.Max(28f * s, title.LineHeight);
        float closeW = Em.ButtonW(ui, button, Loc.T("Close"), 90f, 20f);
        // Close sits at the right edge, centred vertically in the row.
        var b = new UiRect(r.Right - pad - closeW, top + (rowH - 28f * s) / 2f, closeW, 28f * s);

        float fx = r.X + pad;     // left edge of what the head may use
        string? from = ReturnStack.Shared.FromFor(id);
        bool back = false;    // the head's own step back was chosen
        bool stepped = false; // a return-stack Back was chosen: this panel closes
                              // and the stack reopens the one it came from
        if (canStepBack || from != null)
        {
            string lbl = "« " + Loc.T("Back");
            float w = Em.ButtonW(ui, button, lbl, 80f, 20f);
            string tip = canStepBack ? Loc.T("Back one step") : Loc.F("Back to {0}", from!);
            if (ui.Named(tip).Button(id + ".back", new UiRect(fx, b.Y, w, b.H), lbl,
                                  button, 4f * s))
            {
                // The panel's own step back wins over the return stack when both apply.
                if (canStepBack) back = true;
                else { ReturnStack.Shared.RequestBack(id); stepped = true; }
            }
            fx += w + 14f * s;
        }

        // Budget runs from after Back to 16 units short of Close.
        float maxW = b.X - 16f * s - fx;   // the head's own budget, space included
        int? crumb = null;
        float ty = top + (rowH - title.LineHeight) / 2f;

        // crumbs[^1] is this panel's own name: always bright, fitted to what
        // is left of the head. Every ancestor is a step back (click it and
        // its index comes back as Crumb); the ancestors are drawn only when
        // they leave the leaf at least half the head.
        var trail = crumbs.Count == 0 ? new[] { "" } : crumbs;
        string leaf = trail[^1];
        float detail = title.Measure(Separator);
        float keep = 0f;
        // Each ancestor costs its width plus one separator.
        for (int i = 0; i < trail.Count - 1; i++)
            keep += title.Measure(trail[i]) + detail;

        // Ancestors show only if they leave the leaf its own width or half the budget, whichever
        // is less. With a 400 budget and a 300-wide leaf, they may take 200.
        if (trail.Count > 1 && keep + MathF.Min(title.Measure(leaf), maxW * 0.5f) <= maxW)
            for (int i = 0; i < trail.Count - 1; i++)
            {
                float cw = title.Measure(trail[i]);
                var bounds = new UiRect(fx, ty, cw, title.LineHeight);
                bool hover = ui.Hovered(bounds);
                // Clicking an ancestor reports its index in crumbs.
                if (ui.Named(Loc.F("Back to {0}", trail[i])).ClickArea($"{id}.crumb.{i}", bounds))
                    crumb = i;
                ui.Label(title, fx, ty, trail[i], hover ? Theme.Accent : Theme.TextDim);
                fx += cw;
                ui.Label(title, fx, ty, Separator, Theme.TextDim);
                fx += detail;
            }

        // Recomputed after the ancestors, so the leaf is fitted to what they left.
        float tw = b.X - 16f * s - fx;
        string shown = title.Measure(leaf) <= tw ? leaf : Hud.Fit(title, leaf, tw);
        ui.Label(title, fx, ty, shown, Theme.Text);
        float titleRight = fx + title.Measure(shown);
        // Non-short-circuit |, so the Close button is still drawn and polled on a frame where Back
        // was taken.
        bool closed = ui.Button(id + ".close", b, Loc.T("Close"), button, 4f * s) | stepped;

        var head = new PanelHead
        {
            Panel = r, Pad = pad, Top = top,
            TitleRight = titleRight,
            ToolsRight = b.X - 12f * s,
            Below = top + rowH,
            Closed = closed, Back = back, Crumb = crumb,
        };
        if (hint)
            PanelChrome.Hint(ui, ref head, small, key, float.NaN,
                canStepBack ? Loc.T("Esc to go back") : null);
        return head;
    }

    // The width every right rail in every station sets itself to, shared so
    // the rails read alike and each station's card list gets the rest of
    // the panel.
    public static float RailWidth(UiContext ui, UiFont font, IEnumerable<RailItem> items)
    {
        float s = ui.Scale, w = 0f;
        // Hidden items don't widen the rail.
        foreach (var it in items.Where(i => i.Shown))
            w = MathF.Max(w, font.Measure(it.Label)
                + (string.IsNullOrEmpty(it.Badge) ? 0f : font.Measure(it.Badge!) + 10f * s)
                + (it.Dot ? 14f * s : 0f));
        // Never narrower than 140 units; 32 covers the text insets. At scale 1 a widest item of 90
        // still gets 140.
        return MathF.Round(MathF.Max(140f * s, w + 32f * s));
    }

    // A vertical ledger rail; the active item wears the panel's accent --
    // a left bar and a faint fill.
    public static int Rail(UiContext ui, UiRect r, UiFont font, IReadOnlyList<RailItem> items, int selected,
                           string idPrefix)
    {
        float s = ui.Scale, rowH = Em.Row(ui, font, 32f, 1, 14f);
        float y = r.Y;                          // every row, never past the rail's bottom
        int hit = -1;
        // A hairline down the rail's right edge, never thinner than one pixel.
        ui.Draw.Rect(new UiRect(r.Right - MathF.Max(1f, MathF.Round(s)), r.Y,
                                MathF.Max(1f, MathF.Round(s)), r.H), Theme.PanelEdge);
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // A hidden item takes no row but keeps its index, so selected and the result are
            // positions in items.
            if (!it.Shown) continue;
            // A row that would cross the bottom ends the rail; later items are not drawn.
            if (y + rowH > r.Bottom) break;
            var row = new UiRect(r.X, y, r.W - 2f * s, rowH);
            bool on = i == selected;
            // Selection: a faint accent fill and a left bar; hover: the button tone.
            if (on)
            {
                ui.Draw.Rect(row, DrawList.WithAlpha(Theme.Accent, 0.18f));
                ui.Draw.Rect(new UiRect(row.X, row.Y, 3f * s, row.H), Theme.Accent);
            }
            else if (ui.Hovered(row))
                ui.Draw.Rect(row, Theme.Button);
            // Clicking the selected item reports nothing; -1 means no change.
            if (ui.Named(it.Label).ClickArea($"{idPrefix}.{it.Id}", row) && !on) hit = i;
            ui.Label(font, row.X + 14f * s, row.Y + (row.H - font.LineHeight) / 2f, it.Label,
                     on ? Theme.Text : Theme.TextDim);
            // Dot and badge are laid out from the right edge, the badge left of the dot.
            float rx = row.Right - 12f * s;
            if (it.Dot)
            {
                float d = 8f * s;
                ui.Draw.RoundRect(new UiRect(rx - d, row.Y + (row.H - d) / 2f, d, d), d / 2f, Theme.Warning);
                rx -= d + 6f * s;
            }
            if (!string.IsNullOrEmpty(it.Badge))
                ui.Label(font, rx - font.Measure(it.Badge!),
                         row.Y + (row.H - font.LineHeight) / 2f, it.Badge!, Theme.Accent);
            y += rowH;
        }
        return hit;
    }

    // One card: a title (behind an item icon when one is given), an optional
    // dim sub-line, an optional chip, and up to two actions bottom-right.
    // Returns 1 when the primary was pressed, 2 for the secondary, else 0.
    public static int Card(UiContext ui, UiRect r, UiFont body, UiFont small, string id, string title,
                           string? sub = null, (string Text, uint Colour)? chip = null, string? icon = null,
                           string? primary = null, bool primaryEnabled = true,
                           string? secondary = null, bool secondaryEnabled = true,
                           uint? edge = null, string? primaryName = null, string? secondaryName = null)
    {
        float s = ui.Scale, pad = 10f * s;
        ui.Panel(r, 6f * s, edge);
        float x = r.X + pad, y = r.Y + pad * 0.7f;
        float actionsW = ActionsWidth(ui, small, primary, secondary);
        // The title only yields to the actions when nothing else sits between them.
        float titleW = r.W - 2f * pad - (actionsW > 0f && chip == null && sub == null ? actionsW + 8f * s : 0f);
        if (icon != null)
            ItemIcons.Label(ui, body, x, y, icon, Hud.Fit(body, title, titleW - ItemIcons.Indent(ui, body)), Theme.Text);
        else
            ui.Label(body, x, y, Hud.Fit(body, title, titleW), Theme.Text);
        y += body.LineHeight + 2f * s;
        // The sub-line and chip always leave room for the actions, whatever the title does.
        float lineW = r.W - 2f * pad - (actionsW > 0f ? actionsW + 8f * s : 0f);
        if (!string.IsNullOrEmpty(sub))
        {
            ui.Label(small, x, y, Hud.Fit(small, sub, lineW), Theme.TextDim);
            y += small.LineHeight + 2f * s;
        }
        if (chip is { } c)
            Chip(ui, small, x, y, c.Text, c.Colour, lineW);

        int pressed = 0;
        float bh = Em.Row(ui, small, 24f, 1, 8f);
        float bx = r.Right - pad;
        // Buttons are bottom-aligned and laid out right to left, primary outermost.
        float by = r.Bottom - pad * 0.7f - bh;
        if (primary != null)
        {
            // Widths and the 6-unit gap must stay in step with ActionsWidth, which the text widths
            // are cut by.
            float w = Em.ButtonW(ui, small, primary, 70f, 20f);
            bx -= w;
            if (ui.Named(primaryName ?? primary).Button(id + ".primary", new UiRect(bx, by, w, bh), primary,
                    small, 4f * s, primaryEnabled, Theme.Accent))
                pressed = 1;
            bx -= 6f * s;
        }
        // Polled after the primary, so 2 wins if both report a press.
        if (secondary != null)
        {
            float w = Em.ButtonW(ui, small, secondary, 60f, 20f);
            bx -= w;
            if (ui.Named(secondaryName ?? secondary).Button(id + ".secondary", new UiRect(bx, by, w, bh), secondary,
                    small, 4f * s, secondaryEnabled))
                pressed = 2;
        }
        return pressed;
    }

    // The height a Card needs for what it carries.
    public static float CardHeight(UiContext ui, UiFont body, UiFont small, bool sub, bool chip)
    {
        float s = ui.Scale;
        float text = body.LineHeight + 2f * s
            + (sub ? small.LineHeight + 2f * s : 0f)
            + (chip ? small.LineHeight + 6f * s : 0f);
        // Must track Card's layout: the text lines, one button row and 18 units of padding.
        return MathF.Round(MathF.Max(text, 0f) + Em.Row(ui, small, 24f, 1, 8f) + 18f * s);
    }

    private static float ActionsWidth(UiContext ui, UiFont small, string? primary, string? secondary)
        => (primary == null ? 0f : Em.ButtonW(ui, small, primary, 70f, 20f))
         + (secondary == null ? 0f : Em.ButtonW(ui, small, secondary, 60f, 20f) + 6f * ui.Scale);

    // A pill-outlined label in its own colour, fitted to maxW; returns its width.
    public static float Chip(UiContext ui, UiFont small, float x, float y, string text, uint colour,
                             float maxW = float.MaxValue)
    {
        float s = ui.Scale;
        // 18 units held back for the 8-unit inset on each side plus the border.
        string shown = Hud.Fit(small, text, MathF.Max(0f, maxW - 18f * s));
        float w = small.Measure(shown) + 16f * s;
        var box = new UiRect(x, y, w, small.LineHeight + 4f * s);
        ui.Draw.RoundBorder(box, box.H / 2f, MathF.Max(1f, MathF.Round(s)), DrawList.WithAlpha(colour, 0.55f));
        ui.Label(small, x + 8f * s, y + 2f * s, shown, colour);
        return w;
    }

    // A signed change as chip text and colour: good when it moves the way
    // that is better, hostile when it doesn't, plain when it is zero.
    public static (string Text, uint Colour) Delta(double delta, string unit, bool higherIsBetter = true,
                                                   string format = "0.#")
    {
        // Rounded to three places first, so noise like 0.0004 shows as ±0 in plain text colour.
        // -0.0004 rounds to -0, which also counts as zero.
        double d = Math.Round(delta, 3);
        // The sign is written apart from the magnitude, so negatives use a plain hyphen, not the
        // culture's minus sign.
        string text = (d > 0 ? "+" : d < 0 ? "-" : "±")
                    + Math.Abs(d).ToString(format, CultureInfo.CurrentCulture)
                    + (unit.Length > 0 ? " " + unit : "");
        // Zero is plain; otherwise good when the direction matches higherIsBetter.
        uint colour = d == 0 ? Theme.Text : (d > 0) == higherIsBetter ? Theme.Good : Theme.Hostile;
        return (text, colour);
    }

    // What an empty list says, with an optional action below it; true when
    // the action was pressed.
    public static bool Empty(UiContext ui, UiFont body, UiFont small, float x, float y, float width, string text,
                             string? action = null, string id = "empty.action")
    {
        float s = ui.Scale;
        foreach (string line in body.Wrap(text, width))
        {
            ui.Label(body, x, y, line, Theme.TextDim);
            y += body.LineHeight;
        }
        if (action == null) return false;
        float w = Em.ButtonW(ui, small, action, 120f, 24f);
        // The button sits 8 units below the last wrapped line.
        return ui.Button(id, new UiRect(x, y + 8f * s, w, Em.Row(ui, small, 28f, 1, 10f)), action, small, 4f * s);
    }

    // [ - ] value [ + ], with an optional label in front; returns the new
    // value when one of the buttons was pressed.
    public static int? Stepper(UiContext ui, UiFont font, string id, float x, float y, int value, int min, int max,
                               string? label = null, string? valueText = null, string lessId = "minus",
                               string moreId = "plus", string? name = null)
    {
        float s = ui.Scale, h = Em.Row(ui, font, 26f, 1, 8f);
        if (label != null)
        {
            ui.Label(font, x, y + (h - font.LineHeight) / 2f, label, Theme.TextDim);
            x += font.Measure(label) + 8f * s;
        }
        string shown = valueText ?? value.ToString(CultureInfo.CurrentCulture);
        float mid = MathF.Max(36f * s, font.Measure(shown) + 14f * s);
        int? next = null;
        string what = name ?? label ?? Loc.T("the number");
        // Each button is disabled at its bound, so a value that starts inside [min, max] stays
        // inside.
        if (ui.Named(Loc.F("Less: {0}", what)).Button($"{id}.{lessId}", new UiRect(x, y, h, h), "-",
                font, 4f * s, value > min))
            next = value - 1;
        ui.Label(font, x + h + (mid - font.Measure(shown)) / 2f, y + (h - font.LineHeight) / 2f, shown, Theme.Text);
        // Polled after minus, so plus wins if both report a press.
        if (ui.Named(Loc.F("More: {0}", what)).Button($"{id}.{moreId}", new UiRect(x + h + mid, y, h, h), "+",
                font, 4f * s, value < max))
            next = value + 1;
        return next;
    }

    // The width Stepper draws for this value text and label.
    public static float StepperWidth(UiContext ui, UiFont font, string valueText, string? label = null)
    {
        float s = ui.Scale, h = Em.Row(ui, font, 26f, 1, 8f);
        // Must match Stepper: the label and its 8-unit gap, two square buttons of row height, and
        // a middle at least 36 units wide.
        return (label == null ? 0f : font.Measure(label) + 8f * s) + 2f * h
             + MathF.Max(36f * s, font.Measure(valueText) + 14f * s);
    }
}
