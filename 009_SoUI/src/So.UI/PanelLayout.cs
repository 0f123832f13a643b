using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace So.UI;

/// <summary>
/// Where each moveable panel sits and which of them is in front. State the owner of a window holds,
/// same as ScrollList - two surfaces that stack are two layouts.
///
/// A window that has never been dragged keeps its home, so resizing the client does not strand it.
/// Spots are stored as fractions of the free range, so moved windows survive a resize too.
/// </summary>
public sealed class PanelLayout
{
    private readonly Dictionary<string, Vector2> _spots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _z = new(StringComparer.Ordinal);
    private readonly record struct Entry(string Id, UiRect Rect, int Z);
    private int _counter;
    /// <summary>
    /// _last is the previous frame's windows and drives hit tests and Front. _now collects this
    /// frame's.
    /// </summary>
    private List<Entry> _last = new();
    private List<Entry> _now = new();
    private int _depth;
    private string? _dragging;
    private Vector2 _grab;
    private bool _dirty;

    public IReadOnlyDictionary<string, Vector2> Spots => _spots;
    public string? Dragging => _dragging;
    /// <summary>Id of the window on top in the last frame.</summary>
    public string? Front
    {
        get
        {
            string? front = null;
            int best = int.MinValue;
            foreach (var e in _last)
            {
                if (e.Z > best) { best = e.Z; front = e.Id; }
            }
            return front;
        }
    }
    /// <summary>Rendered windows of the last client frame, back to front.</summary>
    public IReadOnlyList<(string Id, UiRect Rect)> Drawn => _last.OrderBy((Entry e) => e.Z).Select(e => (e.Id, e.Rect)).ToList();
    public bool Inside => _depth > 0;

    /// <summary>True once after any change worth writing out.</summary>
    public bool TakeDirty() { bool d = _dirty; _dirty = false; return d; }

    /// <summary>
    /// Clears positions so every window goes back home. Z order is kept.
    /// </summary>
    public void Reset() { _spots.Clear(); _dragging = null; _dirty = true; }

    /// <summary>Sanitises what we are given, same as the category cursors: one bad entry must not bury a panel.</summary>
    public void Load(IEnumerable<KeyValuePair<string, Vector2>> spots)
    {
        _spots.Clear();
        foreach (var (id, v) in spots)
        {
        // Empty ids and non-finite values are dropped. The rest are clamped into 0..1.
        if (id.Length > 0 && float.IsFinite(v.X) && float.IsFinite(v.Y))
        {
        _spots[id] = new Vector2(Math.Clamp(v.X, 0, 1), Math.Clamp(v.Y, 0, 1));
        }
        }
    }

    public void Set(string id, Vector2 fraction) => _spots[id] = new Vector2(Math.Clamp(fraction.X, 0, 1), Math.Clamp(fraction.Y, 0, 1));

    /// <summary>Call once at the top of the frame, before anything is placed. Z keeps counting across rebuilds.</summary>
    internal void NewFrame(bool mouseDown)
    {
        // Swap rather than Clear+Add-all, since this runs every frame.
        (_last, _now) = (_now, _last);
        _now.Clear();
        _depth = 0;
        // _last is already the previous frame here. A drag ends when the button is up or its
        // window was not drawn, so a closed window cannot stay captured.
        if (_dragging is { } d && !(mouseDown && _last.Exists(e => e.Id == d))) { _dragging = null; _dirty = true; }
    }

    /// <param name="home">Where the window goes unless its owner has moved it.</param>
    /// <param name="width">Client width now - requested size clamped at the caller, measure-once rule (§8.3.2).</param>
    /// <param name="minTop">
    /// The highest a window may sit: the banner and whatever sits under it stay uncovered.
    /// </param>
    public UiRect Place(string id, UiRect home, float width, float height, float minTop, Vector2 mouse)
    {
        // The free range is how far the window can travel. Example: width 1000 and home width 300
        // give 700, so a fraction of 0.5 puts X at 350.
        float range = MathF.Max(0, width - home.W);
        // A window taller than the space below minTop gets zero range and sits at minTop.
        float rangeY = MathF.Max(0, height - minTop - home.H);

        if (_dragging == id)
        {
            float x = Math.Clamp(mouse.X - _grab.X, 0, range);
            float y = Math.Clamp(mouse.Y - _grab.Y, minTop, minTop + rangeY);
            // An axis with no range keeps its stored fraction, or 0.5 if there is none, so a
            // collapsed axis does not overwrite it.
            var prev = _spots.TryGetValue(id, out var p) ? p : new Vector2(0.5f);
            _spots[id] = new Vector2(range > 0 ? x / range : prev.X, rangeY > 0 ? (y - minTop) / rangeY : prev.Y);
        }

        if (!_spots.TryGetValue(id, out var f))
        {
            // A window never moved follows its home exactly.
            return home;
        }
        var rect = home;
        rect = rect with { X = MathF.Round(f.X * range) };
        rect = rect with { Y = MathF.Round(minTop + f.Y * rangeY) };
        return rect;
    }

    /// <summary>
    /// Opens a window drawn at `rect`. Returns its z order. `covered` is set when a window above it
    /// holds the pointer; an uncovered press inside raises it to the front.
    /// </summary>
    internal int Enter(string id, UiRect rect, Vector2 mouse, bool pressed, out bool covered)
    {
        _depth++;
        // A new window, or one that was not drawn last frame, is raised so reopening brings it to
        // the front.
        if (!_z.ContainsKey(id) || !_last.Exists(e => e.Id == id))
        {
            Raise(id);
        }
        int z = _z[id];

        covered = false;
        // Covering is judged on last frame's rects, because windows above this one may not be
        // placed yet this frame.
        foreach (var e in _last)
        {
            if (e.Id != id && e.Z > z && e.Rect.Contains(mouse)) { covered = true; break; }
        }
        if (!covered && pressed && rect.Contains(mouse))
        {
            Raise(id);
            z = _z[id];
        }

        _now.Add(new Entry(id, rect, z));
        return z;
    }

    /// <summary>
    /// Clamped at zero so an extra Leave cannot drive the depth negative.
    /// </summary>
    internal void Leave() { _depth = Math.Max(0, _depth - 1); }

    /// <summary>A mode opened in place stays inside its owner - without the level it would filter the outer scope's widgets.</summary>
    internal void Nest() { _depth++; }

    /// <summary>
    /// The counter only grows, so the latest raise is always the highest z.
    /// </summary>
    public void Raise(string id) => _z[id] = ++_counter;

    internal void StartDrag(string id, Vector2 grab) { _dragging = id; _grab = grab; }
}

/// <summary>
/// Scope for a window's draws and widgets. Dispose closes every window opened since, so early returns
/// and modes nested inside it cannot leave the level raised (§8.3.2).
/// </summary>
public readonly ref struct PanelWindow
{
    private readonly UiContext _ui;
    private readonly int _depth;
    internal PanelWindow(UiContext ui, int depth) { _ui = ui; _depth = depth; }
    /// <summary>
    /// Closes down to the depth captured at creation, including windows opened inside it and never
    /// ended. A default instance has no context and does nothing.
    /// </summary>
    public void Dispose() { while (_ui is not null && _ui.WindowDepth > _depth) { _ui.EndWindow(); } }
}
