namespace So.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

/// <summary>
/// Immediate-mode UI state for one frame at a time. BeginFrame must run before any control each
/// frame, because it resets input edges, the audit lists, the window stack and the draw list.
/// </summary>
public sealed class UiContext
{
    /// <summary>
    /// The pointer's state this frame and last frame. Pressed and Released are the edges between
    /// the two.
    /// </summary>
    private bool _down;
    private bool _wasDown;
    /// <summary>
    /// The id that took the current press. Only that id can report a click, and only on release.
    /// </summary>
    private string? _active;
    private string? _focused;
    /// <summary>
    /// Set by a focused TextBox or by Focus during a frame. If it stays unset, the next BeginFrame
    /// drops the focus, so a box that stops being drawn loses it.
    /// </summary>
    private bool _focusSeen;
    private int _backspaces;
    private bool _enter;
    private string _typed = "";
    private Vector2 _mouse;
    private float _wheel;
    /// <summary>
    /// While set, Mouse is Nowhere and Wheel is 0, so nothing hit-tests.
    /// </summary>
    private bool _blocked;

    // Whether Note records controls.
    public bool Audit { get; set; }

    // One-shot name for the next Note, used in place of its label.
    private string? _nextName;

    /// <summary>
    /// Returns this so the name can be chained straight onto the next control call.
    /// </summary>
    public UiContext Named(string name) { _nextName = name; return this; }

    // One row of the registry per control that calls it.
    private void Note(string role, string id, string label,
        UiRect r = default, UiFont? font = null)
    {
        // The one-shot name is consumed even with Audit off, so it can never carry over to a later
        // control.
        string name = _nextName ?? label; _nextName = null;
        if (!Audit) return;
        // The unclipped rectangle is kept for the overflow test below.
        var reach = r;
        // The part that can be seen: the rectangle cut to the current clip.
        if (Draw.CurrentClip is { } clip)
        {
            // Intersect the rectangle, never replace it.
            float x = MathF.Max(r.X, clip.X), y = MathF.Max(r.Y, clip.Y);
            // With no overlap the width or height clamps to 0 instead of going negative.
            r = new UiRect(x, y, MathF.Max(0f, MathF.Min(r.Right, clip.Right) - x),
                           MathF.Max(0f, MathF.Min(r.Bottom, clip.Bottom) - y));
        }
        // The registry row stores the clipped rectangle. The overflow test keeps a margin of 2 *
        // Scale, for example 4 px at Scale 2.
        Controls.Add(new UiControl(role, id, name, r));
        // The whole label must fit inside the control's own width, measured
        // before clipping.
        if (font != null && label.Length > 0
            && font.Measure(label.AsSpan()) > reach.W - 2 * Scale)
            Overflows.Add(id + ": " + label);
    }

    // Whether a label has at least one letter or digit in it.
    public static bool IsMeaningfulLabel(string? label) =>
        label is not null && label.Any(char.IsLetterOrDigit);
    private readonly DrawList _draw = new();
    // The controls the frame built, in the order they were built, for
    // the settings audit to look at. Appended only with Audit set.
    public List<UiControl> Controls { get; } = new();
    public List<string> Overflows { get; } = new();

    public float Width { get; private set; }
    public float Height { get; private set; }
    public float Scale { get; private set; } = 1f;
    public DrawList Draw => _draw;
    public PanelLayout Layout { get; } = new();
    // Where anything hit-tests. Nowhere while a muted scope is open.
    private static readonly Vector2 Nowhere = new(-1e9f, -1e9f);
    /// <summary>
    /// The far-off point misses any rectangle on screen, so every hover and click test fails while
    /// muted.
    /// </summary>
    public Vector2 Mouse => _blocked ? Nowhere : _mouse;
    public float Wheel => _blocked ? 0f : _wheel;

    /// <summary>
    /// Neither edge checks the mute, so MousePressed still reports a press while muted. MouseDown
    /// does not.
    /// </summary>
    private bool Pressed => _down && !_wasDown;
    private bool Released => !_down && _wasDown;

    // Mutes pointer input until the returned scope is disposed; the
    // previous state comes back then.
    public PointerMute Mute(bool on)
    {
        // Mute(false) changes nothing but still restores the old state on Dispose. Scopes must
        // therefore be disposed in reverse order of opening.
        bool was = _blocked;
        if (on) _blocked = true;
        return new PointerMute(this, was);
    }

    public readonly struct PointerMute : IDisposable
    {
        private readonly UiContext _ui; private readonly bool _was;
        internal PointerMute(UiContext ui, bool was) { _ui = ui; _was = was; }
        /// <summary>
        /// A default PointerMute has no context, so disposing it does nothing.
        /// </summary>
        public void Dispose() { if (_ui is not null) _ui._blocked = _was; }
    }

    // Opens a window at the given rectangle; the returned scope closes it.
    public PanelWindow Window(string id, ref UiRect rect,
        float titleHeight, float minTop = 0f)
    {
        // The depth is taken before BeginWindow pushes its frame.
        var w = new PanelWindow(this, _windows.Count);
        BeginWindow(id, ref rect, titleHeight, minTop);
        return w;
    }

    public PanelWindow WindowScope() => new(this, _windows.Count);

    // How many windows are open.
    public int WindowDepth => _windows.Count;

    public bool BeginWindow(string id, ref UiRect rect,
        float titleHeight, float minTop = 0f)
    {
        // A window opened inside a layout is nested. It pushes a frame with a null id and gets no
        // placement or layer, and it inherits the current mute as its obscured state.
        if (Layout.Inside)
        {
            _windows.Push((null!, default, _blocked, _blocked));
            Layout.Nest();
            return _blocked;
        }
        // Placement and the layer use the raw pointer, so a muted scope does not stop a window
        // from being placed or raised.
        rect = Layout.Place(id, rect, Width, Height, minTop, _mouse);
        // Placed before anything below hit-tests, so the controls inside
        // follow the panel this frame. One layer per window.
        int layer = Layout.Enter(id, rect, _mouse, Pressed, out bool obscured);
        // Only the top titleHeight of the window is kept, no taller than the window itself, as the
        // drag handle.
        _windows.Push((id, rect with { H = MathF.Min(rect.H, titleHeight) },
                       obscured, _blocked));
        // An obscured window mutes every control inside it. EndWindow restores the mute from
        // wasBlocked.
        _blocked = obscured || _blocked;
        _draw.BeginLayer(layer);
        if (!obscured && rect.Contains(_mouse)) MouseOverUi = true;
        return obscured;
    }

    public void EndWindow()
    {
        // An EndWindow with no open window is ignored.
        if (!_windows.TryPop(out var frame)) return;
        // Leave runs for nested and placed frames alike, balancing Nest and Enter.
        Layout.Leave();
        if (frame.id is null) return;                              // nested
        _draw.EndLayer();
        _blocked = frame.wasBlocked;
        // Controls inside run before EndWindow. A press they took sets _active, so a button in the
        // title bar wins over starting a drag.
        if (!frame.obscured && Pressed && _active is null
            && frame.title.Contains(_mouse))
        {
            // The grab offset from the title's corner keeps the window at the same place under the
            // cursor. The "window.drag." prefix holds _active so no control takes the press until
            // release.
            Layout.StartDrag(frame.id, _mouse - new Vector2(frame.title.X, frame.title.Y));
            _active = "window.drag." + frame.id;
        }
        // Ours for the whole drag, wherever the cursor goes.
        if (Layout.Dragging == frame.id) MouseOverUi = true;
    }

    private readonly Stack<(string? id, UiRect title, bool obscured, bool wasBlocked)> _windows = new();

    public bool MouseOverUi { get; private set; }
    public bool WantsTextInput => _focused is not null;

    public void BeginFrame(float width, float height, float scale = 1f, Vector2? mouse = null,
        bool mouseDown = false, float wheel = 0f)
    {
        _wheel = wheel;
        _blocked = false;        // never survives into the next frame
        _windows.Clear();
        _draw.Clear();
        Width = width; Height = height; Scale = scale; _mouse = mouse ?? Nowhere;   // no mouse: nothing hovered
        // The previous state must be saved before the new one is written, or Pressed and Released
        // never fire.
        _wasDown = _down; _down = mouseDown;

        Layout.NewFrame(mouseDown);
        // _active is cleared only after an up frame. It therefore survives the release frame,
        // where Clicked still needs it.
        if (!_wasDown) _active = null;
        MouseOverUi = false;
        _nextName = null;        // a Named() that went unread is dropped
        // With Audit off, the lists keep whatever they last held.
        if (Audit) { Controls.Clear(); Overflows.Clear(); }
        _typed = "";
        _backspaces = 0;
        _enter = false;
        if (!_focusSeen) _focused = null;
        _focusSeen = false;
    }

    /// <summary>
    /// Call after BeginFrame, which clears these, and before the TextBox that reads them.
    /// </summary>
    public void Keyboard(string typed, int backspaces = 0, bool enter = false)
    { _typed = typed; _backspaces = backspaces; _enter = enter; }

    /// <summary>
    /// Marking the focus as seen lets it survive the next BeginFrame even if no TextBox runs.
    /// </summary>
    public void Focus(string id) { _focused = id; _focusSeen = true; }
    public bool HasFocus(string id) => _focused == id;

    // One line of text, for a name a contestant types. Returns true the
    // frame Enter is pressed while this box has the focus.
    //
    // Wraps, and shows the last lines that fit.
    public bool TextBox(string id, UiRect r, ref string text, UiFont font, int maxLength)
    {
        // The empty label means this row gets no overflow check.
        Note("textbox", id, "", r);
        bool over = r.Contains(Mouse); if (over) MouseOverUi = true;

        // A press inside takes the focus; a press elsewhere takes it from
        // this box and leaves any other box's alone.
        if (Pressed) _focused = over ? id : _focused == id ? null : _focused;

        bool focused = _focused == id;
        if (focused)
        {
            // Keeps the focus alive into the next frame.
            _focusSeen = true;
            for (int i = 0; i < _backspaces && text.Length > 0; i++)
            {
                string before = text;
                // A trailing low surrogate is removed together with the char before it, so one
                // backspace deletes a whole pair.
                int k = text.Length >= 2 && char.IsLowSurrogate(text[^1]) ? 2 : 1;
                text = before[..^k];
            }
            // Control characters such as newline are dropped. maxLength counts UTF-16 chars, so a
            // surrogate pair uses two.
            foreach (char ch in _typed)
                if (!char.IsControl(ch) && text.Length < maxLength)
                    text += ch;
        }

        // Number of lines that fit inside the top and bottom pad.
        static int LinesIn(float height, UiFont t, float pad) =>
            Math.Max(1, (int)((height - 2 * pad) / t.LineHeight));
        float pad = 8f * Scale;

        _draw.Rect(r, Theme.Button);
        _draw.Border(r, MathF.Max(1f, MathF.Round(Scale)),
                     focused ? Theme.Accent : Theme.ButtonEdge);
        // The caret is appended before wrapping, so it wraps with the text.
        var lines = font.Wrap(focused ? text + "|" : text, r.W - 2 * pad);
        int max = LinesIn(r.H, font, pad);
        // The clip is inset 1 px so text never paints over the border.
        _draw.PushClip(new UiRect(r.X + 1, r.Y + 1, r.W - 2, r.H - 2));
        float y = r.Y + pad;
        // Only the last lines are shown: with 5 wrapped lines and room for 3, the first 2 are
        // skipped.
        foreach (var line in lines.Skip(Math.Max(0, lines.Count - max)))
        {
            _draw.Text(font, r.X + pad, y, line, Theme.Text);
            y += font.LineHeight;
        }
        _draw.PopClip();
        // Enter reaches only the focused box, and only for the frame it was given.
        return focused && _enter;
    }

    public void Scrim(bool light = false) =>
        Draw.Rect(new UiRect(0, 0, Width, Height), light ? Theme.ScrimLight : Theme.Scrim);

    public void Panel(UiRect r)
    {
        if (r.Contains(Mouse)) MouseOverUi = true;
        _draw.Rect(r, Theme.Panel);
        _draw.Border(r, MathF.Max(1f, MathF.Round(Scale)), Theme.PanelEdge);
    }

    // A rounded panel, with the theme's window backing drawn under it
    // when there is one.
    public void WindowPanel(UiRect r, float radius, uint? edge = null)
    {
        // A WindowBacking of 0 skips the backing. Otherwise the backing is drawn at that alpha.
        if (Theme.WindowBacking > 0)
            _draw.RoundRect(r, radius, Theme.Backing(Theme.WindowBacking));
        Panel(r, radius, edge);
    }

    public void Panel(UiRect r, float radius, uint? edge = null)
    {
        if (r.Contains(Mouse)) MouseOverUi = true;
        _draw.RoundRect(r, radius, Theme.Panel);
        _draw.RoundBorder(r, radius, MathF.Max(1f, MathF.Round(Scale)), edge ?? Theme.PanelEdge);
    }

    // Left-aligned at `x`; returns what the draw list's Text returns.
    public float Label(UiFont font, float x, float y, string text, uint color)
        => Draw.Text(font, x, y, text, color);

    // The same text twice: once offset down-right in dark shadow, once in
    // its own color, so it stays legible on a bright backdrop.
    public float ShadowLabel(UiFont font, float x, float y, string text, uint color)
    {
        // The offset is at least 1 px. At Scale 1.5 it rounds to 2 (half to even).
        float d = MathF.Max(1f, MathF.Round(Scale));
        _draw.Text(font, x + d, y + d, text, Theme.Rgba(0, 0, 0, 210));
        return Draw.Text(font, x, y, text, color);
    }

    // A horizontal meter: a dark trough with a fill proportional to
    // fraction, clamped to 0..1. The caller owns the rectangle and the
    // color.
    public void Meter(UiRect r, double fraction, uint color)
    {
        _draw.Rect(r, Theme.Track);
        // NaN and infinities count as 0. For example, a width of 200 at fraction 0.333 gives 66.6,
        // which rounds to 67 px.
        float fill = MathF.Round(r.W * (float)Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1));
        if (fill > 0) _draw.Rect(new UiRect(r.X, r.Y, fill, r.H), color);
    }

    public bool Button(string id, UiRect r, string label, UiFont font,
            float radius = 0f, bool enabled = true, uint? edge = null)
    {
        Note("button", id, label, r, font);
        bool over = r.Contains(Mouse);
        if (over) MouseOverUi = true;

        // A disabled button still registers and claims the cursor but never sets _active.
        if (!enabled)
        {
            // Not pressable, so no hover or press state.
            _draw.RoundRect(r, radius, Theme.ButtonDisabled);
            _draw.RoundBorder(r, radius, MathF.Max(1f, MathF.Round(Scale)), Theme.ButtonEdgeDisabled);
            _draw.Text(font, r.X + (r.W - font.Measure(label.AsSpan())) / 2,
                       r.Y + (r.H - font.LineHeight) / 2, label, Theme.TextDisabled);
            return false;
        }

        // A click needs press and release both over this button. Pressing elsewhere and sliding on
        // does not count, and neither does pressing here and releasing elsewhere.
        if (over && Pressed) _active = id;
        bool result = _active == id && Released && over;
        // Stays down while the press that began here is held, even with the pointer moved off.
        bool down = _active == id && _down;
        _draw.RoundRect(r, radius,
            down ? Theme.ButtonDown : over ? Theme.ButtonHover : Theme.Button);
        _draw.RoundBorder(r, radius, MathF.Max(1f, MathF.Round(Scale)),
            over ? Theme.Accent : (edge ?? Theme.ButtonEdge));
        _draw.Text(font, r.X + (r.W - font.Measure(label.AsSpan())) / 2,
            r.Y + (r.H - font.LineHeight) / 2, label,
            edge is { } e && !over ? e : Theme.Text);
        return result;
    }

    // The widest any armed ConfirmButton using `font` draws: the wider of
    // yes and no twice, each with its padding, and the slash between them.
    public float ConfirmWidth(UiFont font, float padPx = 12f)
    {
        // Example: Yes 30 px, No 24 px, pad 12 at Scale 1 gives half = 42. With a 6 px slash the
        // width is 2*42 + 6 + 8 = 98. This matches ConfirmButton's gap of slash + 8 * Scale.
        float half = MathF.Max(font.Measure(Loc.T("Yes").AsSpan()),
                               font.Measure(Loc.T("No").AsSpan())) + padPx * Scale;
        float gap = 4 * Scale;
        return MathF.Round(2 * half + font.Measure("/".AsSpan()) + 2 * gap);
    }

    // Unarmed, a plain button that asks to be armed. Armed, two buttons
    // splitting the rectangle, yes and no, with a slash between them.
    public ConfirmPress ConfirmButton(string id, UiRect r, string label,
        bool armed, UiFont font, float radius = 0f, uint? edge = null, bool enabled = true)
    {
        // The caller owns the armed flag. An unarmed or disabled click only asks for it with Arm.
        if (!armed || !enabled)
            return Button(id, r, label, font, radius, enabled, edge) ? ConfirmPress.Arm : ConfirmPress.None;

        float gap = font.Measure("/".AsSpan()) + 8 * Scale;
        // Flooring keeps the two halves and the gap within the rectangle.
        float half = MathF.Floor((r.W - gap) / 2);
        var result = ConfirmPress.None;

        // Named for what arms them, since "Yes" and "No" alone read the
        // same on every row.
        var yes = this.Named(Loc.F("Yes: {0}", label));
        // Named consumes its name at this Button's Note, so each half gets its own name.
        if (yes.Button(id + ".yes",
            new UiRect(r.X, r.Y, half, r.H), Loc.T("Yes"), font, radius, true,
            Theme.Good))
            result = ConfirmPress.Yes;
        // The slash is centred in the gap between the halves.
        _draw.Text(font, r.X + half + (gap - font.Measure("/".AsSpan())) / 2,
            r.Y + (r.H - font.LineHeight) / 2, "/", Theme.TextDim);
        var no = this.Named(Loc.F("No: keep it ({0})", label));
        if (no.Button(id + ".no",
            new UiRect(r.Right - half, r.Y, half, r.H), Loc.T("No"), font, radius, true,
            Theme.Hostile))
            result = ConfirmPress.No;
        return result;
    }
    // A button with its label set `pad` in from the left edge, in capitals
    // when asked, filled with `background` while not hovered when one is given.
    public bool Button(string id, UiRect r, string label, UiFont font, float pad,
        uint? background, bool uppercase = false, float cornerRadius = 0f)
    {
        // The case change comes before Note, so the audit and overflow check see the drawn text.
        if (uppercase) label = label.ToUpperInvariant();
        Note("button", id, label, r, font);
        bool over = r.Contains(Mouse);
        if (over) MouseOverUi = true;
        if (over && Pressed) _active = id;
        bool result = _active == id && Released && over;
        bool down = _active == id && _down;
        _draw.RoundRect(r, cornerRadius,
            down ? Theme.ButtonDown : over ? Theme.ButtonHover : background ?? Theme.Button);
        _draw.RoundBorder(r, cornerRadius, MathF.Max(1f, MathF.Round(Scale)), over ? Theme.Accent : Theme.ButtonEdge);
        _draw.Text(font, r.X + pad, r.Y + (r.H - font.LineHeight) / 2, label, Theme.Text);
        return result;
    }

    // A square-cornered button.
    public bool Button(string id, UiRect r, string label, UiFont font)
    {
        Note("button", id, label, r, font);
        bool over = r.Contains(Mouse);
        if (over) MouseOverUi = true;
        if (over && Pressed) _active = id;
        bool result = _active == id && Released && over;
        bool down = _active == id && _down;

        _draw.Rect(r, down ? Theme.ButtonDown : over ? Theme.ButtonHover : Theme.Button);
        _draw.Border(r, MathF.Max(1f, MathF.Round(Scale)), over ? Theme.Accent : Theme.ButtonEdge);
        float tw = font.Measure(label.AsSpan());
        _draw.Text(font, r.X + (r.W - tw) / 2, r.Y + (r.H - font.LineHeight) / 2, label, Theme.Text);
        return result;
    }

    /// <summary>
    /// The disabled form draws the theme roles at reduced alpha rather than the disabled roles, and
    /// never sets _active.
    /// </summary>
    public bool Button(string id, UiRect r, string label, UiFont font, bool enabled)
    {
        if (enabled) return Button(id, r, label, font);
        Note("button", id, label, r, font);
        if (r.Contains(Mouse)) MouseOverUi = true;
        _draw.Rect(r, DrawList.WithAlpha(Theme.Button, 0.6f));
        _draw.Border(r, MathF.Max(1f, MathF.Round(Scale)), DrawList.WithAlpha(Theme.ButtonEdge, 0.5f));
        float tw = font.Measure(label.AsSpan());
        _draw.Text(font, r.X + (r.W - tw) / 2, r.Y + (r.H - font.LineHeight) / 2, label, DrawList.WithAlpha(Theme.TextDim, 0.7f));
        return false;
    }

    /// <summary>
    /// Unlike ClickArea, this does not claim the cursor in MouseOverUi.
    /// </summary>
    public bool Hotspot(string id, UiRect r) { Note("hotspot", id, "", r); return Clicked(id, r); }
    public bool Hovered(UiRect r) => r.Contains(Mouse);

    // Whether the mouse went down this frame. Only valid inside its own
    // frame.
    public bool MousePressed => Pressed;
    public bool MouseDown => !_blocked && _down;

    // The width a checkbox with this label needs.
    public float CheckboxWidth(UiFont font, string label)
    {
        // Full line height plus the gap and label. The drawn box is only 0.8 of the line height,
        // so this leaves slack.
        return font.LineHeight + 8 * Scale + font.Measure(label.AsSpan());
    }

    public bool Checkbox(string id, UiRect r, string label, UiFont font, ref bool value)
    {
        // No font is passed, so the checkbox runs its own overflow check that allows for the box
        // and gap left of the label.
        Note("checkbox", id, label, r);
        if (Audit && label.Length > 0 && font.Measure(label.AsSpan()) >
            r.W - font.LineHeight - 8 * Scale - 2 * Scale)
            Overflows.Add(id + ": " + label);
        bool over = r.Contains(Mouse);
        if (over) MouseOverUi = true;
        bool hit = Clicked(id, r);
        if (hit) value = !value;

        // The box is 0.8 of the line height, rounded and centred vertically in r.
        float size = MathF.Round(font.LineHeight * 0.8f);
        var box = new UiRect(r.X, MathF.Round(r.Y + (r.H - size) / 2), size, size);
        _draw.Rect(box, value ? DrawList.WithAlpha(Theme.ButtonDown, 0.9f) : Theme.Button);
        _draw.Border(box, MathF.Max(1f, MathF.Round(Scale)), (over || value) ? Theme.Accent : Theme.ButtonEdge);
        if (value)
            Icons.Check(_draw, box, MathF.Max(1.5f, 2 * Scale), Theme.Text);
        _draw.Text(font, box.Right + 8 * Scale, r.Y + (r.H - font.LineHeight) / 2, label,
                   value ? Theme.Text : Theme.TextDim);
        return hit;
    }

    // A bare hot region with no drawing, for areas that are clicked but
    // draw themselves.
    public bool ClickArea(string id, UiRect r)
    {
        Note("area", id, "", r);
        if (r.Contains(Mouse)) MouseOverUi = true;
        return Clicked(id, r);
    }

    // Claims the cursor for a rectangle without making it clickable.
    public void Block(UiRect r)
    {
        if (r.Contains(Mouse)) MouseOverUi = true;
    }

    // True the frame the mouse is released over r, after the press
    // started over r under this id.
    private bool Clicked(string id, UiRect r)
    {
        bool over = r.Contains(Mouse);
        if (over && Pressed) _active = id;
        return _active == id && Released && over;
    }

    // A scrollable picker list. Returns the new selected index (unchanged if
    // nothing was clicked this frame). The caller owns selected/scroll state.
    public int List(string id, UiRect r, IReadOnlyList<string> items, UiFont font,
                    ref float scroll, int selected)
    {
        // The registry label is the first item, or "list" when empty.
        Note("list", id, items.Count > 0 ? items[0] : "list", r);
        Panel(r);
        float rowH = MathF.Round(font.LineHeight + 10 * Scale);
        float total = items.Count * rowH;
        float maxScroll = MathF.Max(0f, total - r.H);
        // The wheel is applied before the offset is clamped below.
        if (r.Contains(Mouse) && Wheel != 0)
            scroll -= Wheel * rowH * 3f;
        scroll = Math.Clamp(scroll, 0f, maxScroll);

        // Inset below the panel's own 1px border.
        var inner = new UiRect(r.X + 1, r.Y + 1, r.W - 2, r.H - 2);
        _draw.PushClip(inner);
        int first = (int)(scroll / rowH);
        // With no items last is -1, so the loop draws nothing.
        int last = Math.Min(items.Count - 1, (int)((scroll + r.H) / rowH));
        // Scrollbar space is reserved only when the content overflows.
        float sbW = maxScroll > 0 ? 6 * Scale : 0;
        for (int i = first; i <= last; i++)
        {
            var row = new UiRect(r.X, MathF.Round(r.Y + i * rowH - scroll), r.W - sbW, rowH);
            // Rows partly scrolled out of view must also have the pointer inside the list, so the
            // hidden part catches nothing.
            bool rowOver = row.Contains(Mouse) && inner.Contains(Mouse);
            if (i == selected) _draw.Rect(row, Theme.ButtonDown);
            else if (rowOver) _draw.Rect(row, Theme.ButtonHover);
            // Each row has its own id, so press and release must land on the same row.
            if (rowOver && Clicked(id + "#" + i, row)) selected = i;
            _draw.Text(font, row.X + 10 * Scale, row.Y + (rowH - font.LineHeight) / 2,
                       items[i], i == selected ? Theme.Text : Theme.TextDim);
        }
        if (maxScroll > 0)
        {
            // The thumb covers r.H / total of the track, at least 20 * Scale. For example, 200 px
            // shown of 800 gives 50 px.
            float barH = MathF.Max(20 * Scale, r.H * r.H / total);
            float barY = r.Y + (r.H - barH) * (scroll / maxScroll);
            _draw.Rect(new UiRect(r.Right - sbW - 2 * Scale, barY, sbW, barH), Theme.PanelEdge);
        }
        _draw.PopClip();
        return selected;
    }

    // One panel holding a heading, a wrapped body, and a row of action
    // buttons. Returns the index of the action clicked this frame, or -1.
    public int Card(string id, UiRect r, UiFont titleFont, UiFont bodyFont,
                    string title, string body, IReadOnlyList<string> actions)
    {
        Panel(r);
        float pad = 12 * Scale;
        float y = r.Y + pad;
        _draw.Text(titleFont, r.X + pad, y, title, Theme.Accent);
        y += titleFont.LineHeight + 6 * Scale;

        float buttonH = MathF.Round(bodyFont.LineHeight + 12 * Scale);
        // The body is clipped to end 8 * Scale above the button row, never to a negative height.
        _draw.PushClip(new UiRect(r.X, y, r.W,
                                  MathF.Max(0, r.Bottom - pad - buttonH - 8 * Scale - y)));
        foreach (var line in bodyFont.Wrap(body, r.W - 2 * pad))
        {
            _draw.Text(bodyFont, r.X + pad, y, line, Theme.Text);
            y += bodyFont.LineHeight;
        }
        _draw.PopClip();

        int clicked = -1;
        float gap = 8 * Scale;
        // Max(1, …) guards against an empty action list. For example, 400 px wide, pad 12, gap 8
        // and 3 actions gives (400 - 24 - 16) / 3 = 120 px each.
        float w = (r.W - 2 * pad - gap * (actions.Count - 1)) / Math.Max(1, actions.Count);
        for (int i = 0; i < actions.Count; i++)
        {
            var buttonRect = new UiRect(MathF.Round(r.X + pad + i * (w + gap)),
                                 r.Bottom - pad - buttonH, MathF.Round(w), buttonH);
            // Only one button can be active per press, so at most one index is returned.
            if (Button(id + "#" + i, buttonRect, actions[i], bodyFont)) clicked = i;
        }
        return clicked;
    }
}

// Recorded by `UiContext.Note` for each control the frame builds.
public readonly record struct UiControl(string Role, string Id, string Label, UiRect Rect = default);
