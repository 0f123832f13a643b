/*
 * Builds a filterable, scrolling list of creature species to pick one from. Each row shows a name,
 * a size-and-art line and a behaviour sentence. Catalogue turns every species in FaunaCatalog.All
 * into a PickerCreature and uses Behaviour for the last text. Draw rebuilds that catalogue on each
 * call, filters it by the text box, draws only the rows inside the scroll area and toggles
 * Selected on a click. The filter text and scroll list live on the instance, so the same instance
 * has to be drawn each frame for them to persist.
 */
using So.Sim.Creatures;
using So.UI;
using C = So.UI.Theme;

namespace So.Client;

/// <summary>The creature list every editor's "Add an encounter" picks from, and
/// the one description every list of it carries.</summary>
internal sealed class CreaturePicker
{
    /// <summary>
    /// Id of the highlighted species, or null. Draw sets it to a clicked id and clears it when that
    /// same row is clicked again.
    /// </summary>
    public string? Selected { get; set; }

    /// <summary>What a thing is: how it behaves and what it senses, as one set
    /// of sentences every list of creatures shows.</summary>
    internal static string Behaviour(FaunaSpecies s)
    {
        // Biter cases are tried in order, so Hidden wins over ActEvery. A hidden biter that also
        // acts periodically reads as waiting unseen.
        var action = s.Kind switch
        {
            FaunaKind.Lure => Loc.T("Hangs a lamp ahead of its mouth and bites what answers it"),
            FaunaKind.Swarm => Loc.T("A cloud of barbed bodies that strips a hull"),
            FaunaKind.Graft => Loc.T("Lays a brood in the hull and leaves"),
            FaunaKind.Rider => Loc.T("Rides a hull and marks it for every hunter"),
            FaunaKind.Moth => Loc.T("Eats a ship's signals, then its transmitter"),
            FaunaKind.Husk => Loc.T("A dormant husk that wakes in a warm hold"),
            FaunaKind.Biter when s.Hidden => Loc.T("Waits unseen and bites from below"),
            FaunaKind.Biter when s.ActEvery > 0 => Loc.T("Hunts, holds on and tears"),
            FaunaKind.Biter => Loc.T("Hunts and bites"),
            FaunaKind.Resonance => Loc.T("Sings a hull's own note until it shakes"),
            FaunaKind.Clutch => Loc.T("Swells, then bursts on everything near"),
            FaunaKind.Mimic => Loc.T("Wears a ship's face and opens on ships alongside"),
            FaunaKind.Leviathan => Loc.T("Eats the ore out of holds; feed it or fight it"),
            _ => Loc.T("Unknown"),
        };
        // Fast and Slow also print the SenseLevel speed threshold. An unlisted sense yields an
        // empty string, and the return then drops the "Senses" clause.
        var when = s.SenseBy switch
        {
            FaunaSense.Presence => Loc.F(
                "any ship within {0:0} m", s.Sense),
            FaunaSense.Heat => Loc.F(
                "burning engines within {0:0} m", s.Sense),
            FaunaSense.Emission => Loc.F(
                "loud signals within {0:0} m", s.Sense),
            FaunaSense.Fast => Loc.F(
                "ships over {0:0} m/s within {1:0} m", s.SenseLevel, s.Sense),
            FaunaSense.Slow => Loc.F(
                "ships under {0:0} m/s within {1:0} m", s.SenseLevel, s.Sense),
            FaunaSense.Cargo => Loc.F(
                "ore in a hold within {0:0} m", s.Sense),
            _ => "",
        };
        return when.Length > 0 ? Loc.F("{0}. Senses {1}", action, when) : action;
    }

    /// <summary>One row's worth of facts per creature: size, how many in a
    /// company, and whether the selected host has art for it or a stand-in.</summary>
    internal static IReadOnlyList<PickerCreature> Catalogue(Func<string, bool> hasArt) =>
        [.. FaunaCatalog.All.Select(s =>
        {
            // Size holds a lower and an upper bound. For example, 12 and 12 prints "12 m", while 8
            // and 15 prints "8-15 m".
            var size = s.Size[0] == s.Size[1]
                ? Loc.F("{0:0} m", s.Size[0])
                : Loc.F("{0:0}-{1:0} m", s.Size[0], s.Size[1]);
            // Art comes last in Detail, which is why Draw can brighten rows whose Detail ends with
            // the "own model" text.
            var art = hasArt(s.Model) ? Loc.T("own model")
                : hasArt(s.StandIn) ? Loc.T("stand-in")
                : Loc.T("no art here");
            // Shown only when the upper count exceeds one. For example, Count 3 and 6 adds " · 3-6
            // bodies".
            var company = s.Count[1] > 1 ? Loc.F(" · {0}-{1} bodies", s.Count[0], s.Count[1]) : "";
            return new PickerCreature(s, Loc.Name(s.Name), size + company + " · " + art, Behaviour(s));
        })];

    /// <summary>One scrolling list: what it is, how big, who draws it, and what
    /// it does. Returns the id just picked, or null.</summary>
    public string? Draw(UiContext ui, UiRect r, UiFont body, UiFont small,
        string idPrefix, Func<string, bool> hasArt)
    {
        var s = ui.Scale;
        // When Filter returns true, the scroll list is reset.
        if (PanelChrome.Filter(ui, idPrefix + ".filter",
            new UiRect(r.X, r.Y, r.W, PanelChrome.FilterHeight(ui, small)),
            small, ref _filter, Loc.T("Filter creatures")))
            _list.Reset();
        var listTop = r.Y + PanelChrome.FilterHeight(ui, small) + 6 * s;
        // The catalogue is rebuilt on every call and matched against the name, detail, behaviour
        // and species id.
        var rows = Catalogue(hasArt)
            .Where(c => PanelChrome.Matches(_filter, c.Name, c.Detail, c.Behaviour, c.Species.Id))
            .ToList();
        if (rows.Count == 0)
        {
            ui.Label(small, r.X, listTop + 4 * s, Loc.T("Nothing matches."), C.TextDim);
            return null;
        }
        // One body line over one small line plus 14 scaled units of padding, rounded to whole
        // pixels.
        var row = MathF.Round(body.LineHeight + small.LineHeight + 14 * s);
        // Widened by 4 scaled units on each side, and never shorter than one row even when little
        // room is left below the filter.
        var area = new UiRect(r.X - 4 * s, listTop, r.W + 8 * s, MathF.Max(row, r.Bottom - listTop));
        // Begin is given the full content height, rows times row height, and returns the y of the
        // first row.
        var y = _list.Begin(ui, area, rows.Count * row);
        string? picked = null;
        foreach (var c in rows)
        {
            var cell = new UiRect(r.X, y, r.W - 10 * s, row - 2 * s);
            y += row;
            // Off-screen rows are neither drawn nor clickable, but y has already advanced, so
            // later rows keep their positions.
            if (cell.Bottom < area.Y || cell.Y > area.Bottom) continue;
            var on = c.Species.Id == Selected;
            if (on) ui.Draw.RoundRect(cell, 3 * s, C.ButtonHover);
            else if (ui.Hovered(cell)) ui.Draw.RoundRect(cell, 3 * s, C.Button);
            // The detail column takes its measured width, capped at half the cell. The name gets
            // what remains less 24 scaled units.
            var size = MathF.Min(small.Measure(c.Detail.AsSpan()), cell.W * 0.5f);
            ui.Label(body, cell.X + 6 * s, cell.Y + 4 * s, Hud.Fit(body, c.Name, cell.W - size - 24 * s),
                on ? C.Accent : C.Text);
            // Offsets by half the line-height difference so the small text sits centred on the
            // name's line.
            ui.Label(small, cell.Right - 6 * s - size, cell.Y + 4 * s + (body.LineHeight - small.LineHeight) / 2,
                Hud.Fit(small, c.Detail, size), c.Detail.EndsWith(Loc.T("own model"), StringComparison.Ordinal) ? C.Text : C.TextDim);
            ui.Label(small, cell.X + 6 * s, cell.Y + 6 * s + body.LineHeight,
                Hud.Fit(small, c.Behaviour, cell.W - 12 * s), C.TextDim);
            // Only the first clicked row in a frame counts.
            if (picked == null && ui.Named(c.Name).ClickArea(idPrefix + ".row." + c.Species.Id, cell))
                picked = c.Species.Id;
        }
        _list.End(ui);

        // Clicking the selected row deselects it, yet the id is still returned, so callers see the
        // click even when Selected becomes null.
        if (picked != null) Selected = Selected == picked ? null : picked;
        return picked;
    }

    readonly ScrollList _list = new();
    string _filter = "";
}
