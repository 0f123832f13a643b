/*
 * Draws the Accessibility and Keybindings settings tabs in an immediate-mode UI and stores every
 * change in the shared AccessibilitySettings. The draw methods run each frame, and a widget
 * reports a change only on the frame it is used. On that frame the new value is written to
 * Settings and saved through Save, which applies it before writing the file. Rebinding takes two
 * steps: a slot button calls BeginCapture, and the next scancode passed to Capture fills that
 * slot. ScaleChanged and TextChosen are left set for the caller to read after a size choice.
 */
using SDL;
using So.Audio;
using So.ClientCore;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>The Accessibility and Keybindings tabs of the settings panel,
/// plus the rebind capture state they share.</summary>
internal sealed class ControlsPanel
{
    // SDL scancodes for the capture's cancel and clear keys.
    private const int EscapeScancode = (int)SDL_Scancode.SDL_SCANCODE_ESCAPE;
    private const int DeleteScancode = (int)SDL_Scancode.SDL_SCANCODE_DELETE;

    /// <summary>
    /// Kept across frames because DrawKeys opens and closes it every frame; Begin returns the y of
    /// the first row, which already includes the scroll offset.
    /// </summary>
    private readonly ScrollList _list = new ScrollList();

    public ControlsPanel(AccessibilitySettings settings) => Settings = settings;

    public AccessibilitySettings Settings { get; }
    public string SavePath { get; init; } = AccessibilitySettings.DefaultPath;

    public bool Open { get; internal set; }

    // Rebind capture: the action whose key the next non-Escape press
    // assigns. Escape cancels; Delete clears.
    public (GameAction Action, bool Secondary)? Capturing { get; private set; }

    // The automatic component of the interface size, and the effective
    // size shown next to the setting.
    public float AutoScale { get; set; } = 1f;
    public float EffectiveScale { get; set; } = 1f;

    public bool TextChosen { get; set; }
    // Sizes were chosen in-game during this visit, so the menu rebuilds.
    public bool ScaleChanged { get; set; }

    public void BeginCapture(GameAction a, bool secondary) => Capturing = (a, secondary);
    public void CancelCapture() => Capturing = null;

    /// <summary>
    /// Returns false only when no capture is open, so the caller can handle the key as usual;
    /// otherwise the key is consumed. Escape ends the capture without saving. Delete stores code 0,
    /// which the key list shows as "(none)". If Set rejects the code, the capture stays open for
    /// another press and nothing is saved.
    /// </summary>
    public bool Capture(int code)
    {
        if (Capturing is not ({ } action, var secondary)) return false;
        if (code == EscapeScancode) { Capturing = null; return true; }
        if (code == DeleteScancode) Settings.Keys.Set(action, 0, secondary);
        else if (!Settings.Keys.Set(action, code, secondary)) return true;
        Capturing = null;
        Save();
        return true;
    }

    /// <summary>
    /// Every setting changed in this panel goes through here, so the live state and the file at
    /// SavePath stay in step.
    /// </summary>
    private void Save()
    {
        Settings.Apply(); // repaint palettes and reflow now
        Settings.Save(SavePath);
    }

    // Accessibility: the presentation aids in one place.
    public void DrawAccessibility(UiContext ui, UiFont body, UiFont small, UiRect area)
    {
        float s = ui.Scale;
        float y = area.Y;
        // Rows stack downward from area.Y; each gap is scaled by ui.Scale so spacing grows with
        // the interface size.
        float row = Em.Row(ui, body, 32, 1, 10);
        InterfaceSize(ui, body, small, "access.scale", area, y);
        y += row + 4 * s;
        TextSizeRow(ui, body, small, area, y);
        y += row + 6 * s;
        var cb = Settings.ColourBlind;
        // Switch takes y by ref because a wrapped detail makes its row taller than one line.
        if (Switch(ui, small, "access.colour_blind", area, ref y,
                Loc.T("Colour-blind palette"), Loc.T("team, hostile, neutral and map colours"), ref cb))
        { Settings.ColourBlind = cb; Save(); }
        bool rf = Settings.ReduceFlashing;
        if (Switch(ui, small, "access.reduce_flashing", area, ref y,
                Loc.T("Reduce flashing"), Loc.T("strobes, muzzle and explosion flashes, shake"), ref rf))
        { Settings.ReduceFlashing = rf; Save(); }
        y += 6 * s;
        // A non-null value means the slider moved by more than 0.001, so only real changes are
        // saved.
        if (WindowBackingRow(ui, body, small, area, y, Settings.WindowBacking) is { } wb)
        { Settings.WindowBacking = wb; Settings.Apply(); Save(); }
    }

    // Window backing as a slider row. Names the end it reads as, when there
    // is one; the recorded value stays continuous.
    internal float? WindowBackingRow(UiContext ui, UiFont body, UiFont small, UiRect area,
                                     float y, float value)
    {
        // Only the two ends get a name: 0.9995 reads as "Solid", 0.0005 as "See-through", and 0.5
        // gets none.
        string? endName = value >= 0.999f ? Loc.T("Solid")
            : value <= 0.001f ? Loc.T("See-through") : null;
        float v = value;
        // Returns the new value only if Row reports a change and the value moved by more than
        // 0.001; a drag from 0.5000 to 0.5005 returns null and causes no save.
        return SettingsPanel.Row(ui, body, small, "backing", Loc.T("Window backing"),
            ref v, area, y, "access", endName) && MathF.Abs(v - value) > 0.001f
            ? v : null;
    }

    // A checkbox with its detail. When label and detail together are wider
    // than the panel, the label takes the whole row and the detail wraps below.
    private static bool Switch(UiContext ui, UiFont small, string id, UiRect area,
                               ref float y, string label, string detail, ref bool value)
    {
        float s = ui.Scale;
        string full = Loc.F("{0} ({1})", label, detail);
        float row = Em.Row(ui, small, 28, 1, 10);
        // When "label (detail)" fits in the panel width, the checkbox carries the full text.
        // Otherwise it carries only the label, and the detail wraps below it, indented past the
        // box. Named gets the full text in both layouts.
        bool short_ = ui.CheckboxWidth(small, full) <= area.W;
        bool changed = ui.Named(full).Checkbox(id, new UiRect(area.X, y, area.W, row),
            short_ ? full : label, small, ref value);
        y += row + 4 * s;
        if (!short_)
        {
            float box = small.LineHeight;
            foreach (var line in small.Wrap(detail, area.W - box - 8 * s))
            {
                // Drawing at y - 4*s pulls the first wrapped line up into the gap that was just
                // added under the checkbox.
                ui.Label(small, area.X + box + 8 * s, y - 4 * s, line, Theme.TextDim);
                y += small.LineHeight;
            }
        }
        return changed;
    }

    public void DrawKeys(UiContext ui, UiFont body, UiFont small, UiRect area)
    {
        float s = ui.Scale;
        float x = area.X, y = area.Y;
        ui.Label(body, x, y, Loc.T("Keys"), Theme.Accent);
        string text = Capturing is ({ } a, _)
            ? Loc.F("Press a key or mouse button for {0} (Esc cancels, Delete clears)", Loc.T(KeyBindings.ActionName(a)))
            : Loc.T("Click an input to change it");
        ui.Label(small, x + body.Measure(Loc.T("Keys")) + 12 * s,
            y + (body.LineHeight - small.LineHeight) / 2, text,
            Capturing != null ? Theme.Warning : Theme.TextDim);
        y += body.LineHeight + 6 * s;

        // Room below the list for the conflict lines, the auto thrust row
        // and the reset button.
        var conflicts = Settings.Keys.Conflicts();
        // The row height is at least 28*s and is rounded to whole pixels, so every row starts on a
        // pixel boundary.
        float rowH = MathF.Round(MathF.Max(small.LineHeight + 10 * s, 28 * s));
        // Reserves space for the 34*s reset button, a 12*s gap, the auto thrust row plus 4*s, and
        // up to two conflict lines plus 6*s. With s=1, a line height of 16, rowH=28 and three
        // conflicts, this gives 34+12+28+4+32+6=116.
        float below = 34 * s + 12 * s + rowH + 4 * s
            + (conflicts.Count > 0 ? small.LineHeight * Math.Min(2, conflicts.Count) + 6 * s : 0);
        // The list height never drops below 40*s, even when the reserved space leaves less.
        var list = new UiRect(x, y, area.W, MathF.Max(40 * s, area.Bottom - below - y));
        var all = KeyBindings.All;
        // When all rows together are taller than the list, the right edge moves in by 10*s to
        // leave room for the scroll bar.
        float right = list.Right - (all.Count * rowH > list.H ? 10 * s : 0);
        float inputW = MathF.Round(130 * s);
        float toggleW = MathF.Round(MathF.Max(ui.CheckboxWidth(small, Loc.T("Toggle")) + 4 * s, 90 * s));
        float rowY = _list.Begin(ui, list, all.Count * rowH);
        ui.Block(list);
        for (int i = 0; i < all.Count; i++)
        {
            float ry = MathF.Round(rowY + i * rowH);
            // Rows lying wholly above or below the visible list are skipped.
            if (ry + rowH < list.Y || ry > list.Bottom) continue;
            var action = all[i];
            // Each conflict pairs a scancode with the actions bound to it; an action in any group
            // gets its name drawn in the warning colour.
            bool clash = conflicts.Any(cf => cf.Item2.Contains(action));
            ui.Label(small, x, ry + (rowH - small.LineHeight) / 2,
                Loc.T(KeyBindings.ActionName(action)), clash ? Theme.Warning : Theme.Text);
            // Columns are laid out from the right: the toggle column, then two input buttons with
            // 6*s gaps. Space for the toggle is reserved even when the action has no toggle, so
            // all input columns line up.
            float inputsX = right - toggleW - 2 * (inputW + 6 * s);
            for (int slot = 0; slot < 2; slot++)
            {
                bool secondary = slot == 1;
                int code = secondary ? Settings.Keys.Secondary(action) : Settings.Keys.Primary(action);
                bool waiting = Capturing is ({ } ca, var cs) && ca == action && cs == secondary;
                string label = waiting ? Loc.T("Press…")
                    : code == 0 ? Loc.T("(none)") : Loc.T(KeyBindings.KeyName(code));
                bool conflicted = code != 0 && conflicts.Any(cf => cf.Item1 == code);
                var slotRect = new UiRect(inputsX + slot * (inputW + 6 * s), ry + 2 * s, inputW, rowH - 4 * s);
                string slotName = Loc.F(secondary ? "{0}: secondary input" : "{0}: primary input",
                    Loc.T(KeyBindings.ActionName(action)));
                // The click starts a capture only while the mouse is inside the list, so clicks on
                // a row that is partly scrolled out of view do nothing.
                if (ui.Named(slotName).Button(
                        $"access.key.{action}.{slot}", slotRect, label, small, 5 * s,
                        edge: waiting ? Theme.Accent : conflicted ? Theme.Warning : null)
                    && list.Contains(ui.Mouse))
                    BeginCapture(action, secondary);
            }
            // Only actions that allow toggling get the "toggle instead of hold" checkbox.
            if (KeyBindings.CanToggle(action))
            {
                bool toggle = Settings.Keys.Toggle(action);
                if (ui.Named(Loc.F("{0}: toggle instead of hold", Loc.T(KeyBindings.ActionName(action))))
                    .Checkbox($"access.toggle.{action}", new UiRect(right - toggleW, ry, toggleW, rowH),
                        Loc.T("Toggle"), small, ref toggle))
                {
                    Settings.Keys.SetToggle(action, toggle);
                    Save();
                }
            }
        }
        _list.End(ui);
        float sy = list.Bottom + 6 * s;
        // Only the first two conflicts are listed, which matches the space reserved for them
        // above.
        foreach (var (code, group) in conflicts.Take(2))
        {
            string keyName = Loc.T(KeyBindings.KeyName(code));
            string names = string.Join(", ", group.Select(a => Loc.T(KeyBindings.ActionName(a))));
            ui.Label(small, x, sy, Loc.F("Conflict: {0} is bound to {1}", keyName, names), Theme.Warning);
            sy += small.LineHeight;
        }
        // by is the top of the reset button, 34*s above the bottom of the area; the auto thrust
        // row sits rowH + 4*s above it.
        float resetW = 150 * s, by = area.Bottom - 34 * s;
        string thrustText = Loc.F("Double-tap {0}: auto thrust ({1}, {2}, {3} or {0} stops)",
            KeyName(GameAction.Thrust), KeyName(GameAction.TurnLeft), KeyName(GameAction.TurnRight), KeyName(GameAction.Brake));
        bool doubleTap = Settings.Keys.DoubleTapThrust;
        if (ui.Named(Loc.T("Auto thrust: double-tap Thrust")).Checkbox("access.doubletap.thrust", new UiRect(x, by - rowH - 4 * s,
                MathF.Min(area.W, ui.CheckboxWidth(small, thrustText) + 4 * s), rowH),
            thrustText, small, ref doubleTap))
        {
            Settings.Keys.SetDoubleTapThrust(doubleTap);
            Save();
        }
        string resetText = Loc.T("Reset keys to defaults");
        float resetRowW = MathF.Max(resetW + 40 * s, body.Measure(resetText) + 24 * s);
        // Resetting also closes any open capture, so a pending press cannot land on the freshly
        // reset bindings.
        if (ui.Button("access.reset", new UiRect(x, by, resetRowW, 34 * s), resetText, body, 6 * s, true))
        {
            Settings.Keys.ResetAll(); Capturing = null; Save();
        }
    }

    // The effective size in percent, marked 'Auto' while the setting is
    // left at 1.
    public static string SizeText(float uiScale, float effective) =>
        MathF.Abs(uiScale - 1f) < 0.001f
            ? Loc.F("Auto {0}%", MathF.Round(effective * 100))
            : Loc.F("{0}%", MathF.Round(effective * 100));

    // Interface size as a stepper.
    public void InterfaceSize(UiContext ui, UiFont body, UiFont small, string id, UiRect area, float y)
    {
        // Steps by 0.25 within 0.75 to 2.0; for example, + at 1.0 gives 1.25. ScaleChanged is then
        // set so the caller knows the size changed.
        float? sizeStep = Stepper(ui, body, small, id, Loc.T("Interface size"),
            Settings.UiScale, 0.25f, 0.75f, 2.0f, area, y,
            shown: SizeText(Settings.UiScale, EffectiveScale));
        if (sizeStep is { } v) { Settings.UiScale = v; ScaleChanged = true; Save(); }
    }

    // Text size as a segmented row: readable labels, not a slider.
    private void TextSizeRow(UiContext ui, UiFont body, UiFont small, UiRect area, float y)
    {
        float s = ui.Scale;
        float row = Em.Row(ui, body, 28, 1, 10);
        ui.Label(body, area.X, y + (row - body.LineHeight) / 2, Loc.T("Text size"), Theme.Text);
        var sizes = Enum.GetValues<TextSize>();
        var labels = sizes.Select(t => Loc.T(t.ToString())).ToArray();
        // Every segment takes the width of the widest label, so the buttons come out equal in
        // size; the group is aligned to the right edge.
        float segW = labels.Max(l => Em.ButtonW(ui, body, l, 90, 24));
        float sumSegW = sizes.Length * segW + (sizes.Length - 1) * 6 * s;
        float segX = area.Right - sumSegW;
        for (int i = 0; i < sizes.Length; i++)
        {
            bool cur = Settings.Text == sizes[i];
            var segRect = new UiRect(segX, y, segW, row);
            // Clicking the segment that is already chosen does nothing, so it sets no flags and
            // causes no save.
            if (ui.Named(Loc.F("Text size: {0}", labels[i]))
                .Button("access.text." + sizes[i].ToString().ToLowerInvariant(), segRect, labels[i],
                body, 6 * s, edge: cur ? Theme.Accent : null) && !cur)
            {
                Settings.Text = sizes[i];
                TextChosen = true;
                ScaleChanged = true;
                Save();
            }
            segX += segW + 6 * s;
        }
    }

    // A stepper row: label left, [-] value [+] right.
    private static float? Stepper(UiContext ui, UiFont body, UiFont small, string id,
        string label, float value, float step, float min, float max,
        UiRect area, float y, string? shown = null)
    {
        float s = ui.Scale;
        float row = Em.Row(ui, body, 28, 1, 10);
        ui.Label(body, area.X, y + (row - body.LineHeight) / 2, label, Theme.Text);
        // With no shown text, the value is printed as a rounded percent; for example, 1.25 becomes
        // "125%".
        string v = shown ?? $"{MathF.Round(value * 100):0}%";
        float stepW = row; // square [-] / [+]
        var plus = new UiRect(area.Right - stepW, y, stepW, row);
        // The value cell is at least 70*s wide, so short text still leaves a fixed gap between the
        // buttons.
        float valueW = MathF.Max(70 * s, small.Measure(v) + 16 * s);
        var minus = new UiRect(plus.X - valueW - stepW, y, stepW, row);
        float? result = null;
        // The minus button is disabled within 0.001 of min. The result is rounded to hundredths
        // and clamped: 0.8 minus 0.25 gives 0.55, which is raised to 0.75.
        if (ui.Named(Loc.F("Decrease {0}", label)).Button(id + ".minus", minus, "-", body, 6 * s, enabled: value > min + 0.001f))
            result = MathF.Max(min, MathF.Round((value - step) * 100f) / 100f);
        if (ui.Named(Loc.F("Increase {0}", label)).Button(id + ".plus", plus, "+", body, 6 * s, enabled: value < max - 0.001f))
            result = MathF.Min(max, MathF.Round((value + step) * 100f) / 100f);
        ui.Label(small, minus.Right + (valueW - small.Measure(v)) / 2,
            y + (row - small.LineHeight) / 2, v, Theme.Text);
        return result;
    }

    /// <summary>
    /// Only the primary binding is named, so the auto thrust text ignores secondary keys.
    /// </summary>
    private string KeyName(GameAction a) => Loc.T(KeyBindings.KeyName(Settings.Keys.Primary(a)));
}
