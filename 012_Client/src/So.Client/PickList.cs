using So.ClientCore;
using So.UI;
using static So.Client.Em;

namespace So.Client;

/// <summary>
/// A scrolling list of <see cref="PickRow"/>s under <see cref="PickGroup"/> headers, with the
/// filter box above it. A group shows its matching rows up to its limit and hangs the rest
/// under one <c>More</c> control; its folds open and close their own rows. A row with info and
/// no action gets an <c>Info</c> toggle that opens the text under the row. Rows, buttons and
/// folds carry their label as their widget name. With <c>opens</c>, a row with an icon also gets
/// an <c>.open</c> area, and pressing it hands the row back for the caller to open.
/// </summary>
internal sealed class PickList
{
    private readonly ScrollList _list = new();
    /// <summary>
    /// Keys of open folds: a group's key plus ".more" for its More control, or plus "." and the
    /// fold's key.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.Ordinal);
    private readonly InfoFold _info = new();
    private string _filter = "";

    /// <summary>Back to the top, no folds and no open description - a new selection.</summary>
    public void Reset()
    {
        _list.Reset();
        _open.Clear();
        _info.CloseAll();
        _filter = "";
    }

    /// <summary>The height of one row: its label line, then the small detail line under it.</summary>
    public static float RowHeight(UiContext ui, UiFont body, UiFont small) =>
        Em.Row(ui, body, 28, 1, 6) + small.LineHeight + 4 * ui.Scale;

    /// <summary>
    /// What the pointer did this frame: the row whose action was pressed, the row under the
    /// pointer, and the row whose defining file should be opened (only with <c>opens</c>).
    /// </summary>
    public readonly record struct Result(PickRow? Pressed, PickRow? Hovered, PickRow? Opened = null);

    /// <summary>
    /// The whole list: the filter box at the top of <paramref name="area"/>, then the groups
    /// below it. <see cref="RowHeight"/> is the caller's, for its own placements.
    /// </summary>
    public Result Draw(UiContext ui, UiRect area, UiFont body, UiFont small, string id, IReadOnlyList<PickGroup> groups, bool opens = false)
    {
        var s = ui.Scale;
        var y = area.Y;
        // A changed filter scrolls back to the top.
        if (PanelChrome.Filter(ui, id + ".filter", new UiRect(area.X, y, area.W, small.LineHeight + 8 * s), small, ref _filter)) _list.Reset();
        y += PanelChrome.FilterHeight(ui, small) + 4 * s;
        // Everything the list scrolls, in order - laid out first, so the scroll knows how far
        // it goes, then drawn. An empty group still shows its own message.
        var rowH = RowHeight(ui, body, small);
        var lineH = Em.Row(ui, small, 24, 1, 8);
        var width = area.W - 10 * s;
        var items = new List<(Kind kind, PickGroup group, string text, PickRow? row, string id, float h)>();
        foreach (var g in groups)
        {
            var matched = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(g.Rows,
                r => PanelChrome.Matches(_filter, r.Label, r.Detail)));
            // Folds with no row matching the filter are dropped, so their headers disappear too.
            var folds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(g.Folds, f => (f.Key, f.Title, Rows: (IReadOnlyList<PickRow>)System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(f.Rows, r => PanelChrome.Matches(_filter, r.Label, r.Detail))))),
                f => f.Rows.Count > 0));
            items.Add((Kind.Header, g, g.Title, null, g.Key, lineH));
            // The header still shows. The group's Empty message, if it has one, takes at least one
            // line of height even when wrapping yields no lines.
            if (matched.Count == 0 && folds.Count == 0)
            {
                if (g.Empty != null) items.Add((Kind.Empty, g, g.Empty, null, g.Key, Math.Max(1, System.Linq.Enumerable.Count(small.Wrap(g.Empty, width))) * small.LineHeight + 6 * s));
                continue;
            }

            void Row(PickRow r)
            {
                items.Add((Kind.Row, g, r.Label, r, r.Id, rowH));
                // The row's info: under it once it is open, then the next row picks up where
                // this ends.
                if (r.Info is { } info && _info.IsOpen(r.Id))
                    items.Add((Kind.Info, g, info, r, r.Id, System.Linq.Enumerable.Count(small.Wrap(info, width - 16 * s)) * small.LineHeight + 12 * s));
            }

            var shown = _open.Contains(g.Key + ".more");
            // With More open, int.MaxValue shows every matched row.
            foreach (var r in System.Linq.Enumerable.Take(matched, shown ? int.MaxValue : g.Limit)) Row(r);
            // The control appears only past the limit, and its count is what is hidden. With 12
            // matches and a limit of 8 it reads "More (4)".
            if (matched.Count > g.Limit)
                items.Add((Kind.Fold, g, shown ? Loc.T("Fewer") : Loc.F("More ({0})", matched.Count - g.Limit), null, g.Key + ".more", lineH));
            foreach (var (tag, caption, rows) in folds)
            {
                var foldKey = g.Key + "." + tag;
                var open = _open.Contains(foldKey);
                items.Add((Kind.Fold, g, (open ? "- " : "+ ") + Loc.F("{0} ({1})", caption, rows.Count), null, foldKey, lineH));
                if (!open) continue;
                foreach (var r in rows) Row(r);
            }
        }

        // Height is at least one row even when the filter box reaches the area's bottom.
        var rect = new UiRect(area.X - 4 * s, y, area.W + 8 * s, MathF.Max(rowH, area.Bottom - y));
        // Each item starts where the previous one ended, beginning at the position Begin returns.
        var bottom = _list.Begin(ui, rect, System.Linq.Enumerable.Sum(items, i => i.h));
        // Presses count only while the pointer is inside the list. This keeps rows scrolled past
        // the clip from taking clicks.
        var hovered = rect.Contains(ui.Mouse);
        PickRow? pressed = null, showInfo = null, opened = null;
        var lead = Em.Row(ui, small, 24, 1, 6);

        foreach (var (kind, group, text, row, rowId, h) in items)
        {
            var top = bottom;
            bottom += h;
            // Items wholly outside the view are skipped, but their height still moves the next
            // item down.
            if (bottom < rect.Y || top > rect.Bottom) continue;

            switch (kind)
            {
                case Kind.Header:
                    ui.Label(small, area.X, top + (h - small.LineHeight) / 2, Hud.Fit(small, text, width), Theme.Accent);
                    break;
                case Kind.Fold:
                    var fold = new UiRect(area.X, top + 1 * s, width, h - 2 * s);
                    if (ui.Hovered(fold)) ui.Draw.RoundRect(fold, 3 * s, Theme.Button);
                    // Ids are prefixed with the list's id so that two lists never share a widget.
                    var foldId = rowId.EndsWith(".more", StringComparison.Ordinal) ? id + ".more." + group.Key : id + ".fold." + rowId;
                    // Remove returning false means the fold was closed, so it opens.
                    if (ui.Named(text).ClickArea(foldId, fold) && hovered && !_open.Remove(rowId)) _open.Add(rowId);
                    ui.Label(small, area.X + 6 * s, top + (h - small.LineHeight) / 2, Hud.Fit(small, text, width - 12 * s), Theme.TextDim);
                    break;
                case Kind.Empty:
                    var at = top + 2 * s;
                    foreach (var part in small.Wrap(text, width))
                    {
                        ui.Label(small, area.X, at, part, Theme.TextDim);
                        at += small.LineHeight;
                    }
                    break;
                case Kind.Info:
                    InfoFold.Text(ui, small, area.X, top + 2 * s, width, text);
                    break;
                default:
                    var r = row!;
                    // The label area is the row minus the detail line below it.
                    var labelH = h - small.LineHeight - 4 * s;
                    var rowRect = new UiRect(area.X, top, width, h - 2 * s);
                    var infoAction = r.Action == null && r.Info != null;
                    var caption = infoAction ? Loc.T("Info") : r.Action;
                    // With no caption the width is 0, and the label runs to 8 units short of the
                    // right edge.
                    var actionW = caption == null ? 0 : infoAction ? InfoFold.Width(ui, small) : ButtonW(ui, small, caption);
                    var actionX = rowRect.Right - actionW;
                    if (ui.Hovered(rowRect) && hovered)
                    {
                        ui.Draw.RoundRect(rowRect, 3 * s, Theme.Button);
                        showInfo = r;
                    }

                    // The open area spans the whole row.
                    if (opens && r.Icon != null && ui.Named(Loc.F("Info on {0}", r.Label)).ClickArea(id + ".open." + r.Id, rowRect) && hovered)
                        opened = r;

                    var textRight = actionX - 8 * s;
                    var textW = textRight - area.X;
                    // Info-only rows are never dimmed, even when disabled.
                    var labelColour = r.Enabled || infoAction ? Theme.Text : Theme.TextDim;
                    if (r.Icon != null)
                        ItemIcons.Label(ui, body, area.X + 4 * s, top + (labelH - body.LineHeight) / 2, r.Icon, Hud.Fit(body, r.Label, textW - 4 * s - ItemIcons.Indent(ui, body)), labelColour);
                    else
                        ui.Label(body, area.X + 4 * s, top + (labelH - body.LineHeight) / 2, Hud.Fit(body, r.Label, textW - 4 * s), labelColour);
                    var x = area.X + 4 * s;
                    var detailY = top + labelH;
                    if (r.Delta is (var delta, var color))
                    {
                        // The delta gets at most half the text width, and the detail starts 10
                        // units after it.
                        var d = Hud.Fit(small, delta, textW * 0.5f);
                        ui.Label(small, x, detailY, d, color);
                        x += small.Measure(d) + 10 * s;
                    }

                    if (r.Detail is { } detail)
                        ui.Label(small, x, detailY, Hud.Fit(small, detail, MathF.Max(0, rowRect.Right - 4 * s - x)), Theme.TextDim);

                    if (caption != null)
                    {
                        // The action is centred in the label area, at least 1 unit below the row
                        // top.
                        var zone = new UiRect(actionX, top + MathF.Max(1 * s, (labelH - lead) / 2), actionW, lead);
                        if (infoAction)
                        {
                            // A row with info and nothing to press gets a toggle for that info,
                            // named per row so each row's toggle is a widget of its own.
                            if (_info.Press(ui, small, r.Id, r.Id, zone, null, r.Name ?? Loc.F("Why: {0}", r.Label)) && !hovered) _info.Toggle(r.Id);
                        }
                        else if (ui.Named(r.Name ?? Loc.F("{0} {1}", caption, r.Label)).Button(r.Id, zone, caption, small, 4 * s, r.Enabled, r.Enabled ? Theme.Accent : null) && hovered)
                            pressed = r;
                    }

                    break;
            }
        }

        // Must follow Begin once per frame, after every item is drawn.
        _list.End(ui);

        return new Result(pressed, showInfo, opened);

    }


    /// <summary>
    /// Row is handled by the default branch of the draw switch.
    /// </summary>
    private enum Kind { Header, Row, Fold, Empty, Info }
}
