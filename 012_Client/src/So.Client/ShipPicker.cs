/*
 * Builds a sorted catalogue of flyable hulls with display labels, filters it by search text and
 * draws it as a clipped, scrolling list with a header row per group. The catalogue is built once
 * and cached; search text and scroll offset persist between frames. Each frame rebuilds the
 * visible lines from the matches, then returns the id of any hull clicked.
 */
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>The searchable list of ships one may fly.</summary>
internal sealed class ShipPicker
{
    /// <summary>Where each ancestry's ships sit in the listing.</summary>
    internal static readonly (string Species, string Label)[] Groups =
    [
        ("sol", "Sol"),
        ("rebel", "Rebels"),
        ("slagpit", "Pirates"),
        ("tithers", "Tithers"),
        ("hush", "Hush"),
        ("glints", "Glints"),
        ("raptor", "Vhar"),
        ("abyssal", "Abyssal"),
        ("organic", "Ossari"),
        ("ai", "Calcine"),
        ("", "Minor peoples"),
        ("craft", "Craft"),
    ];

    /// <summary>
    /// Looked up by value rather than a fixed index, so reordering Groups keeps these right; here
    /// they resolve to 10 and 11.
    /// </summary>
    private static readonly int Minor = Array.FindIndex(Groups, g => g.Species == "");
    private static readonly int Craft = Array.FindIndex(Groups, g => g.Species == "craft");

    internal static int GroupOf(HullDef hull)
    {
        if (hull.IsCraft) { return Craft; }

        // The non-empty check stops a hull with empty species from matching the "" entry directly.
        int at = Array.FindIndex(Groups, g => g.Species.Length > 0 && g.Species == hull.Species);
        // Unknown species go to Minor, as does a non-craft hull whose species is "craft", so only
        // IsCraft hulls land in Craft; for example, species "raptor" gives 6.
        return at < 0 || at == Craft ? Minor : at;
    }

    /// <summary>
    /// Uses the catalogue model's length when the hull names a model; otherwise it uses twice the
    /// hit radius, so a radius of 40 gives 80 m.
    /// </summary>
    internal static double LengthOf(HullDef hull)
        => HullCatalog.Models.FirstOrDefault(m => m.Model == hull.Model && hull.Model.Length > 0)
            is { } model ? model.Length : hull.Defenses.HitRadius * 2;

    /// <summary>
    /// Every ship you may fly, labelled for reading and arranged the way it is drawn: grouped by ancestry,
    /// then by tier, chassis and name.
    /// </summary>
    internal static IReadOnlyList<PickerHull> Catalogue()
    {
        var classes = HullCatalog.ClassK.Keys.ToList();
        return Hulls.All
            .Select(h =>
            {
                // ClassRank is this chassis's position among the ClassK keys; an unknown chassis
                // gets int.MaxValue and sorts last within its tier.
                string chassis = h.ClassName.Length > 0 ? h.ClassName : h.IsCraft ? "craft" : "starter";
                int at = classes.IndexOf(chassis);
                return new PickerHull(
                    h, GroupOf(h), at < 0 ? int.MaxValue : at, Loc.Name(h.Name),
                    Loc.F("{0} · T{1} · {2:0} m", Loc.Name(chassis.Replace('_', ' ')), h.Tier, LengthOf(h)));
            })
            .OrderBy(p => p.Group).ThenBy(p => p.Hull.Tier).ThenBy(p => p.ClassRank)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Every hull whose name, chassis, make or id matches the words asked for.</summary>
    internal static IEnumerable<PickerHull> Matching(IReadOnlyList<PickerHull> all, string search)
    {
        string words = search.Trim();
        // A blank or whitespace-only search returns the list untouched. Where preserves the
        // catalogue order, which the group headers in Draw depend on.
        return words.Length == 0 ? all : all.Where(p =>
            p.Name.Contains(words, StringComparison.OrdinalIgnoreCase) ||
            p.Detail.Contains(words, StringComparison.OrdinalIgnoreCase) ||
            Loc.T(Groups[p.Group].Label).Contains(words, StringComparison.OrdinalIgnoreCase) ||
            p.Hull.Id.Contains(words, StringComparison.OrdinalIgnoreCase));
    }

    private string _search = "";
    private float _scroll;
    private IReadOnlyList<PickerHull>? _all;

    /// <summary>The search box and the scrolling list of ships. Returns the id of a hull clicked, or null.</summary>
    public string? Draw(UiContext ui, UiRect r, UiFont body, UiFont small, string idPrefix, string current)
    {
        // Built on the first draw and reused for every later frame.
        _all ??= Catalogue();
        float scale = ui.Scale;
        float row = MathF.Round(body.LineHeight + 10 * scale);

        ui.Label(small, r.X, r.Y, Loc.T("Search ships"), Theme.TextDim);
        float listTop = r.Y + small.LineHeight + 2 * scale;
        ui.Named(Loc.T("Search ships"))
            .TextBox(idPrefix + ".search", new UiRect(r.X, listTop, r.W, row), ref _search, body, maxLength: 40);

        var box = new UiRect(r.X, listTop + row + 8 * scale, r.W, r.Bottom - listTop - row - 8 * scale);
        ui.Panel(box);
        var lines = new List<(PickerHull? Hull, int Group)>();
        // Starts at -1 so the first match always gets a header; a header is inserted only when the
        // group changes, which works because matches arrive grouped.
        int shown = -1;
        foreach (var hull in Matching(_all!, _search))
        {
            if (hull.Group != shown) { lines.Add((null, shown = hull.Group)); }
            lines.Add((hull, hull.Group));
        }
        // Maximum scroll offset: 30 lines at a 30 px row in a 600 px box gives 300. Each wheel
        // notch moves three rows.
        float total = MathF.Max(0, lines.Count * row - box.H);
        if (box.Contains(ui.Mouse) && ui.Wheel != 0) { _scroll -= ui.Wheel * row * 3; }
        _scroll = Math.Clamp(_scroll, 0, total);
        string? clicked = null;
        var inner = new UiRect(box.X + 1, box.Y + 1, box.W - 2, box.H - 2);

        ui.Draw.PushClip(inner);
        // Only the rows overlapping the view are drawn. With no lines, last is -1 and the loop is
        // skipped.
        int first = (int)(_scroll / row);
        int last = Math.Min(lines.Count - 1, (int)((_scroll + box.H) / row));
        for (int j = first; j <= last; j++)
        {
            var y = new UiRect(box.X, MathF.Round(box.Y + j * row - _scroll), box.W - 8 * scale, row);
            float textAt = y.Y + (row - body.LineHeight) / 2;
            PickerHull? hull = lines[j].Hull;
            if (hull is null)
            {
                ui.Label(body, y.X + 10 * scale, textAt, Loc.T(Groups[lines[j].Group].Label), Theme.Accent);
                continue;
            }

            bool chosen = hull.Hull.Id == current;
            if (chosen) { ui.Draw.Rect(y, Theme.ButtonDown); }
            else if (y.Contains(ui.Mouse) && inner.Contains(ui.Mouse)) { ui.Draw.Rect(y, Theme.ButtonHover); }

            // The click area is cut to the inner box so a partly hidden row is clickable only
            // where it shows; rows wholly outside get zero height and are skipped.
            float clipTop = MathF.Max(y.Y, inner.Y), clipBottom = MathF.Min(y.Bottom, inner.Bottom);
            var button = new UiRect(y.X, clipTop, y.W, clipBottom - clipTop);
            if (button.H > 0 && ui.Named(hull.Name).ClickArea(idPrefix + "." + hull.Hull.Id, button)) { clicked = hull.Hull.Id; }
            ui.Label(body, y.X + 24 * scale, textAt, hull.Name, chosen ? Theme.Text : Theme.TextDim);
            float width = small.Measure(hull.Detail.AsSpan());
            ui.Label(small, y.Right - width - 10 * scale, y.Y + (row - small.LineHeight) / 2, hull.Detail, Theme.TextDim);
        }
        ui.Draw.PopClip();
        if (total > 0)
        {
            // The thumb height is the visible fraction of the box, with a minimum of 20 scaled px:
            // 600×600/900 gives 400. Its offset follows scroll over total.
            float barH = MathF.Max(20 * scale, box.H * box.H / (lines.Count * row));
            ui.Draw.Rect(new UiRect(box.Right - 8 * scale, box.Y + (box.H - barH) * (_scroll / total), 6 * scale, barH), Theme.PanelEdge);
        }
        if (lines.Count == 0) { ui.Label(small, box.X + 10 * scale, box.Y + 8 * scale, Loc.T("No ship matches."), Theme.TextDim); }
        return clicked;
    }
}
