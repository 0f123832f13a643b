/*
 * Draws the mining overlay each frame through the immediate-mode UiContext: target brackets, a
 * rock card with action buttons, a beam status box beside the ship, a towing notice, a cargo card
 * with a stacked bar, and generic right-column cards. DrawCard and DrawCargo take a bottom edge
 * and return their top edge, so a caller can stack cards upward by passing one result as the next
 * bottom; DrawTarget anchors itself to the screen's bottom edge and also returns its top. Clicks
 * come back through the public flags: DrawCard overwrites CardButtonClicked, and DrawTarget clears
 * CrackClicked and PreferClicked before it draws. A caller must read each flag after its draw call
 * in the same frame. The one state kept across frames is the time non-ore cargo first appeared,
 * which holds back that cargo row for a second.
 */
using System.Numerics;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Skills;
using So.UI;

namespace So.Client.Mining;

/// <summary>The mining overlay: the range target around the pointed rock, the
/// rock card, beam progress, and the cargo panel.</summary>
internal sealed class MiningHud
{
    private readonly UiFont _title;
    private readonly UiFont _body;
    private readonly UiFont _small;
    /// <summary>
    /// Environment.TickCount64 reading, in milliseconds, from when non-ore cargo first rose above
    /// the threshold; zero means no such cargo is pending or shown.
    /// </summary>
    private long _otherSince;

    public MiningHud(UiFont title, UiFont body, UiFont small)
    {
        _title = title; _body = body; _small = small;
    }

    /// <summary>The per-ore hue the ore swatches draw.</summary>
    public static uint OreColour(OreType ore) => ore switch
    {
        OreType.Iron => Theme.Rgba(240, 150, 60),   // burnt orange
        OreType.NickelIron => Theme.Rgba(90, 210, 245),   // sky blue
        OreType.Copper => Theme.Rgba(100, 225, 160),  // mint
        OreType.WaterIce => Theme.Rgba(200, 235, 255),  // crystal white
        OreType.RepairScrap => Theme.Rgba(205, 170, 120),  // tan
        OreType.Bauxite => Theme.Rgba(220, 120, 80),   // clay
        OreType.SilicaSand => Theme.Rgba(235, 220, 170),  // cream
        OreType.CarbonRock => Theme.Rgba(160, 160, 170),  // slate
        OreType.NitrogenIce => Theme.Rgba(190, 200, 255),  // periwinkle
        OreType.Sulphur => Theme.Rgba(240, 225, 80),   // gold
        OreType.PhosphateRock => Theme.Rgba(200, 215, 150),  // moss
        OreType.Titanium => Theme.Rgba(190, 200, 215),  // silver
        OreType.Cobalt => Theme.Rgba(90, 120, 235),  // deep blue
        OreType.Tungsten => Theme.Rgba(150, 150, 140),  // grey
        OreType.Uranium => Theme.Rgba(170, 230, 90),   // lime
        OreType.LithiumSalt => Theme.Rgba(245, 200, 210),  // rose
        OreType.Platinum => Theme.Rgba(230, 230, 240),  // frost
        OreType.Iridium => Theme.Rgba(205, 180, 235),  // lilac
        OreType.RareEarth => Theme.Rgba(225, 140, 190),  // berry
        OreType.SingingQuartz => Theme.Rgba(225, 245, 255),  // ice
        OreType.ShiverRock => Theme.Rgba(130, 220, 230),  // cyan
        OreType.EmberSalt => Theme.Rgba(255, 110, 60),  // ember
        _ => Theme.Text,
    };

    /// <summary>Lays a right-column card at <paramref name="bottom"/> and returns
    /// its top edge, so cards stack bottom-up.</summary>
    public float DrawCard(UiContext ui, string heading,
                          IReadOnlyList<(string Text, uint Colour)> lines, float bottom,
                          string? button = null, string? buttonTip = null)
    {
        // Every size is in design pixels multiplied by ui.Scale, so the whole card grows with the
        // UI scale.
        float s = ui.Scale;
        float pad = 12 * s;
        float width = 300 * s;
        // The button below the lines.
        float buttonH = button == null ? 0 : _body.LineHeight + 10 * s;
        // Height is padding top and bottom, the title line, a 6 px gap and one small line per
        // entry, plus the button and an 8 px gap when there is one; at scale 1 with title 20,
        // small 14, three lines and no button this is 24 + 20 + 6 + 42 = 92.
        float h = pad * 2 + _title.LineHeight + 6 * s + lines.Count * _small.LineHeight
            + (button == null ? 0 : buttonH + 8 * s);
        // The card sits 16 px in from the right screen edge, and its bottom sits 10 px above the
        // given bottom, which leaves a gap between stacked cards.
        var r = new UiRect(ui.Width - width - 16 * s, bottom - 10 * s - h, width, h);
        ui.Panel(r);
        float y = r.Y + pad;
        ui.Label(_title, r.X + pad, y, heading, Theme.Accent);
        y += _title.LineHeight + 6 * s;
        foreach (var (t, c) in lines)
        {
            ui.Label(_small, r.X + pad, y, t, c);
            y += _small.LineHeight;
        }
        // The flag is rewritten on every call and is false when there is no button, so with
        // several cards in a frame it only holds the result of the last one; a tooltip routes the
        // button through ui.Named.
        CardButtonClicked = button != null && (buttonTip == null ? ui : ui.Named(buttonTip)).Button("card_button",
            new UiRect(r.X + pad, y + 8 * s, r.W - pad * 2, buttonH), button, _body);
        // Passing this top edge as the next card's bottom stacks the next card directly above this
        // one.
        return r.Y;
    }

    public bool CardButtonClicked { get; private set; }
    public bool CrackClicked { get; private set; }
    public bool PreferClicked { get; private set; }

    /// <summary>Range markers in screen space: a tick column at a screen spot, a
    /// ring radius, tick colour, and an optional label; then free-standing
    /// labelled chips.</summary>
    public void DrawMarks(UiContext ui,
                          IReadOnlyList<(Vector2 Pos, float Radius, uint Colour, string? Label)> marks,
                          IReadOnlyList<(Vector2 Pos, string Text, uint Colour)> labels)
    {
        float s = ui.Scale;
        foreach (var (pos, radius, colour, label) in marks)
        {
            uint col = colour;
            // The tick column is centred above the ring, at 1.1 times the radius plus 9 px above
            // the screen spot.
            float above = pos.Y - radius * 1.1f - 9 * s;
            float tick = 4 * s;
            // Each pass draws two bars of height tick/2 from the two ends inward, with widths
            // growing (i+1)·tick/2. At scale 1 (tick 4), the overlapping rows from top to bottom
            // come out 8, 6, 6 and 8 px wide, which gives an hourglass mark spanning 8 px.
            for (int i = 0; i < 4; i++)
            {
                float mark = (i + 1) * tick / 2;
                ui.Draw.Rect(new UiRect(pos.X - mark / 2, above - tick + i * tick / 2, mark, tick / 2), col);
                ui.Draw.Rect(new UiRect(pos.X - mark / 2, above + tick - (i + 1) * tick / 2, mark, tick / 2), col);
            }
            // The label goes 7 px right of the column and is vertically centred on it.
            if (label != null)
                ui.Label(_small, pos.X + 7 * s, above - _small.LineHeight / 2, label, col);
        }
        foreach (var (pos, text, colour) in labels)
        {
            float pad = 5 * s;
            // Each chip is centred on its position and sized to its text plus 5 px padding on
            // every side.
            float w = _small.Measure(text) + pad * 2;
            var badge = new UiRect(pos.X - w / 2, pos.Y - _small.LineHeight / 2 - pad, w, _small.LineHeight + pad * 2);
            ui.Draw.Rect(badge, Theme.Panel);
            ui.Draw.Border(badge, 1, colour);
            ui.Label(_small, badge.X + pad, badge.Y + pad, text, colour);
        }
    }

    /// <summary>The notice under the ship while it tows a wreck.</summary>
    public void DrawTowing(UiContext ui, Vector2 ship, double speedShare)
    {
        float s = ui.Scale;
        // speedShare is a fraction, so 0.4 prints as 40%.
        string text = Loc.F("Towing a wreck: speed held to {0:0}%. Dock to recycle it.", speedShare * 100);
        float pad = 7 * s;
        float w = _body.Measure(text) + pad * 2;
        // The notice is centred horizontally under the ship point, 46 px below it.
        var box = new UiRect(ship.X - w / 2, ship.Y + 46 * s, w, _body.LineHeight + pad * 2);
        ui.Draw.Rect(box, Theme.Panel);
        ui.Draw.Border(box, 1, Theme.PanelEdge);
        ui.Label(_body, box.X + pad, box.Y + pad, text, Amber);
    }

    /// <summary>The beam's status beside the ship: progress while mining, and
    /// the reason it isn't while the mine key is held.</summary>
    public void DrawProgress(UiContext ui, Vector2 ship, MiningStatus status, bool keyHeld,
                             double cargo, double capacity, double surfaceDistance, int oreTier = 0)
    {
        float s = ui.Scale;
        string text;
        uint colour;
        // While mining, the figure is how full the hold is, floored: 12.7 t of 40 t shows "Mining
        // 31%".
        if (status == MiningStatus.Mining)
        {
            text = Loc.F("Mining {0:0}%", Math.Floor(cargo / capacity * 100));
            colour = Theme.Text;
        }
        else if (keyHeld)
        {
            (text, colour) = status switch
            {
                MiningStatus.NoTarget => (Loc.F("Target an asteroid ({0})", KeyBindings.Key(GameAction.NextTarget)), Theme.TextDim),
                MiningStatus.OutOfRange => (Loc.F("Out of range: {0:0} m (laser {1:0} m)", surfaceDistance, 600.0), Warn),
                MiningStatus.HoldFull => (Loc.T("Hold full"), Warn),
                MiningStatus.RockEmpty => (Loc.T("Asteroid mined out"), Warn),
                MiningStatus.NoLaser => (Loc.T("No mining laser fitted"), Warn),
                MiningStatus.ToolTooWeak => (Loc.T("Tool grade too low for this ore"), Warn),
                MiningStatus.NeedsSkill => (Loc.F("This ore needs {0} {1}",
                    Loc.Name(SkillCatalog.Default.Find("mining.mineral")?.Name ?? "Mineral Specialization"), oreTier), Warn),
                _ => (Loc.T("Mining..."), Theme.TextDim),
            };
        }
        else
        {
            // When the beam is not mining and the key is not held, nothing is drawn.
            return;
        }

        float pad = 7 * s;
        float w = _body.Measure(text) + pad * 2;
        // Only the mining box gets 7 px of extra height, which makes room for the progress bar.
        float h = _body.LineHeight + pad * 2 + (status == MiningStatus.Mining ? 7 * s : 0);
        var box = new UiRect(ship.X + 34 * s, ship.Y + 18 * s, w, h);
        ui.Draw.Rect(box, Theme.Panel);
        ui.Draw.Border(box, 1, Theme.PanelEdge);
        ui.Label(_body, box.X + pad, box.Y + pad, text, colour);
        if (status != MiningStatus.Mining)
            return;

        var bar = new UiRect(box.X + pad, box.Bottom - pad - 4 * s, w - pad * 2, 4 * s);
        ui.Draw.Rect(bar, Theme.Button);
        var fill = bar;
        // The fill fraction is clamped to 0..1, so a hold over capacity cannot draw past the bar.
        fill = fill with { W = (float)(bar.W * Math.Clamp(cargo / capacity, 0.0, 1.0)) };
        ui.Draw.Rect(fill, Amber);
    }

    /// <summary>The cargo card: a stacked bar and one row per ore carried, plus
    /// any other cargo; returns its top edge.</summary>
    public float DrawCargo(UiContext ui, OreHold ore, double cargo, double capacity, float bottom)
    {
        float s = ui.Scale;
        float pad = 12 * s;
        var rows = new List<(string Name, double Tonnes, uint Colour)>();
        // The casts cover ore values 0 to 21. Amounts under 0.005 t would print as 0.00 t, so
        // those rows are dropped.
        for (int i = 0; i < 22; i++)
        {
            var type = (OreType)i;
            if (ore[type] >= 0.005)
                rows.Add((Loc.Name(Ores.Name(type)), ore[type], OreColour(type)));
        }

        // Other cargo shows only once it has stayed for a second.
        double other = cargo - ore.Total;
        long now = Environment.TickCount64;
        // The row appears only after the amount has stayed at or above 0.05 t for 1000 ms
        // straight: cargo appearing at 5000 ms shows from 6000 ms, and any dip below the threshold
        // restarts the wait.
        if (other < 0.05)
            _otherSince = 0;
        else if (_otherSince == 0)
            _otherSince = now;
        if (_otherSince != 0 && now - _otherSince >= 1000)
            rows.Add((Loc.T("Other cargo"), other, Theme.TextDim));

        float width = 300 * s;
        // The 12 px after the title covers the 2 px gap plus the bar's 10 px step, and the footer
        // hint adds one small line and 4 px.
        float h = pad * 2 + _title.LineHeight + 12 * s + rows.Count * _body.LineHeight + _small.LineHeight + 4 * s;
        var r = new UiRect(ui.Width - width - 16 * s, bottom - 10 * s - h, width, h);
        ui.Panel(r);
        float y = r.Y + pad;
        ui.Label(_title, r.X + pad, y, Loc.T("Cargo"), Theme.Accent);
        string total = $"{cargo:0.0} / {capacity:0} t";
        // The total turns to the warning colour within 1e-6 t of capacity, so rounding error still
        // counts as full.
        ui.Label(_body, r.Right - pad - _body.Measure(total), y + 2 * s, total,
            cargo >= capacity - 1e-6 ? Warn : Theme.Text);
        y += _title.LineHeight + 2 * s;

        var bar = new UiRect(r.X + pad, y, r.W - pad * 2, 5 * s);
        ui.Draw.Rect(bar, Theme.Button);
        float x = bar.X;
        // Each segment's width is proportional to that row's tonnes over capacity, "Other cargo"
        // included. With capacity 40, 10 t of iron fills a quarter of the bar, and the segments
        // are laid left to right.
        foreach (var row in rows)
        {
            float segment = (float)(bar.W * row.Tonnes / capacity);
            ui.Draw.Rect(new UiRect(x, bar.Y, segment, bar.H), row.Colour);
            x += segment;
        }
        y += 10 * s;

        foreach (var row in rows)
        {
            ui.Draw.Rect(new UiRect(r.X + pad, y + _body.LineHeight / 2 - 3 * s, 6 * s, 6 * s), row.Colour);
            ui.Label(_body, r.X + pad + 14 * s, y, row.Name, Theme.TextDim);
            string tonnes = $"{row.Tonnes:0.00} t";
            ui.Label(_body, r.Right - pad - _body.Measure(tonnes), y, tonnes, Theme.Text);
            y += _body.LineHeight;
        }

        string key = KeyBindings.Key(GameAction.Mine);
        // An empty hold adds "Empty" before the mine key hint.
        ui.Label(_small, r.X + pad, y + 4 * s,
            rows.Count == 0 ? Loc.F("Empty  ·  {0}: mine", key) : Loc.F("{0}: mine", key), Theme.TextDim);
        return r.Y;
    }

    /// <summary>The target brackets around the pointed rock, the brackets of the
    /// rock being cut, and the rock card with its buttons; returns the card's
    /// top edge.</summary>
    public float DrawTarget(UiContext ui, AsteroidView rock, Vector2 centre, float radiusPx,
                            double surfaceDistance, string? action, out bool clicked,
                            (AsteroidView Rock, Vector2 Centre, float RadiusPx)? cutting = null,
                            IReadOnlyList<(string Text, uint Colour)>? extra = null,
                            string? crack = null, string? prefer = null, uint? bracket = null)
    {
        // The out value and both click flags are cleared first, so they stay false on any path
        // that draws no button.
        clicked = false;
        CrackClicked = false;
        PreferClicked = false;
        float s = ui.Scale;
        (int X, int Y)[] corners = [(-1, -1), (1, -1), (-1, 1), (1, 1)];

        // The brackets sit 15% outside the radius plus 6 px, with arms 35% of that reach and at
        // least 8 px long; a 40 px rock at scale 1 gets reach 52 and arm 18.2.
        float reach = radiusPx * 1.15f + 6 * s;
        float arm = MathF.Max(8 * s, reach * 0.35f);
        float thick = 2 * s;
        uint bracketColour = bracket ?? Bracket;
        foreach (var (sx, sy) in corners)
        {
            float x = centre.X + sx * reach;
            float y = centre.Y + sy * reach;
            // Each corner draws one horizontal and one vertical arm pointing inward. On the right
            // and bottom sides they are shifted by the thickness, so the L closes exactly at the
            // corner point.
            ui.Draw.Rect(new UiRect(sx < 0 ? x : x - arm, y - (sy < 0 ? 0 : thick), arm, thick), bracketColour);
            ui.Draw.Rect(new UiRect(x - (sx < 0 ? 0 : thick), sy < 0 ? y : y - arm, thick, arm), bracketColour);
        }

        // The rock being cut gets thinner amber brackets, one scaled pixel thick, with a tighter
        // reach and shorter arms.
        if (cutting is { } cut)
        {
            float cutReach = cut.RadiusPx * 1.15f + 4 * s;
            float cutArm = MathF.Max(6 * s, cutReach * 0.3f);
            foreach (var (sx, sy) in corners)
            {
                float x = cut.Centre.X + sx * cutReach;
                float y = cut.Centre.Y + sy * cutReach;
                ui.Draw.Rect(new UiRect(sx < 0 ? x : x - cutArm, y - (sy < 0 ? 0 : s), cutArm, s), Amber);
                ui.Draw.Rect(new UiRect(x - (sx < 0 ? 0 : s), sy < 0 ? y : y - cutArm, s, cutArm), Amber);
            }
        }

        float pad = 12 * s;
        float width = 300 * s;
        // The auto-mine and crack buttons share one row, and the prefer button takes its own row,
        // so their heights are counted apart.
        float buttonH = action == null && crack == null ? 0 : _body.LineHeight + 10 * s;
        float preferH = prefer == null ? 0 : _body.LineHeight + 10 * s;
        var wrapped = new List<(string Text, uint Colour)>();
        if (extra != null)
        {
            foreach (var (text, colour) in extra)
            {
                // Extra lines wider than the card's inner width are wrapped into several small
                // lines, and each keeps the colour of the source line.
                if (_small.Measure(text) <= width - pad * 2)
                    wrapped.Add((text, colour));
                else
                    foreach (string line in _small.Wrap(text, width - pad * 2))
                        wrapped.Add((line, colour));
            }
        }
        float extraH = wrapped.Count * _small.LineHeight;
        // The three body lines are the ore name, the remaining amount and the range or blocked
        // line.
        float h = pad * 2 + _title.LineHeight + 6 * s + _body.LineHeight * 3 + extraH
            + (buttonH == 0 ? 0 : buttonH + 8 * s) + (preferH == 0 ? 0 : preferH + 6 * s);
        // Unlike DrawCard and DrawCargo, this card is anchored 16 px above the screen bottom, not
        // above a caller's bottom.
        var r = new UiRect(ui.Width - width - 16 * s, ui.Height - 16 * s - h, width, h);
        ui.Panel(r);
        float cy = r.Y + pad;
        ui.Label(_title, r.X + pad, cy, Loc.T("Asteroid"), Theme.Accent);
        // A negative surface distance prints as 0 m.
        string distance = $"{Math.Max(0.0, surfaceDistance):0} m";
        ui.Label(_small, r.Right - pad - _small.Measure(distance), cy + 4 * s, distance, Theme.TextDim);
        cy += _title.LineHeight + 6 * s;

        ui.Draw.Rect(new UiRect(r.X + pad, cy + _body.LineHeight / 2 - 3 * s, 6 * s, 6 * s), ScanText.OreColour(rock));
        // A swept but unscanned rock shows its sweep tier, plus its ore family when SweepFamily is
        // not negative; otherwise ScanText gives the name.
        string name = !rock.OreKnown && rock.Swept
            ? rock.SweepFamily >= 0
                ? Loc.F("Unscanned · M{0} · {1}", rock.SweepTier, Loc.T(((OreFamily)(byte)rock.SweepFamily).ToString()))
                : Loc.F("Unscanned · M{0}", rock.SweepTier)
            : ScanText.OreName(rock);
        ui.Label(_body, r.X + pad + 14 * s, cy, name, rock.OreKnown ? Theme.Text : ScanText.UnknownColour);
        // Only known tier-2 ores show a lode grade, computed from the rock id and ore and printed
        // as a percent.
        if (rock.OreKnown && Ores.Tier(rock.Ore) == 2)
        {
            string grade = Loc.F("Lode, grade {0:0}%", Asteroid.GradeOf(rock.Id, rock.Ore) * 100);
            ui.Label(_small, r.Right - pad - _small.Measure(grade), cy + 2 * s, grade, Theme.TextDim);
        }
        cy += _body.LineHeight;

        ui.Label(_body, r.X + pad, cy, Loc.T("Remaining"), Theme.TextDim);
        string remaining = ScanText.Remaining(rock);
        ui.Label(_body, r.Right - pad - _body.Measure(remaining), cy, remaining, Theme.Text);
        cy += _body.LineHeight;

        // The laser reach here is 600 m. When the rock is in range but another rock is being cut,
        // the blocked line replaces the in-range line.
        bool inRange = surfaceDistance <= 600;
        if (cutting is { } blocking && inRange)
            ui.Label(_body, r.X + pad, cy, Loc.F("Blocked: cutting {0} ({1:0} t)",
                Loc.Name(Ores.Name(blocking.Rock.Ore)), blocking.Rock.Tonnes), Amber);
        else
            ui.Label(_body, r.X + pad, cy,
                inRange ? Loc.T("In mining range") : Loc.F("Out of range (laser {0:0} m)", 600.0),
                inRange ? Amber : Theme.TextDim);

        // cy steps one body line past the range row, walks the wrapped lines, then steps back one
        // body line, so the next section's own body-line step lands right under the last extra
        // line.
        if (extra != null)
        {
            cy += _body.LineHeight;
            foreach (var (text, colour) in wrapped)
            {
                ui.Label(_small, r.X + pad, cy, text, colour);
                cy += _small.LineHeight;
            }
            cy -= _body.LineHeight;
        }

        if (action != null || crack != null)
        {
            cy += _body.LineHeight + 8 * s;
            float full = r.W - pad * 2;
            // With both buttons present, each takes half of the inner width less a 6 px gap.
            float bw = action != null && crack != null ? (full - 6 * s) / 2 : full;
            if (action != null)
                clicked = ui.Button("rock_automine", new UiRect(r.X + pad, cy, bw, buttonH), action, _body);
            if (crack != null)
                CrackClicked = ui.Named(Loc.T("Set off a Cracking Charge on this lode")).Button("rock_crack",
                    new UiRect(r.X + pad + (action != null ? bw + 6 * s : 0), cy, bw, buttonH), crack, _body);
            // This leaves cy so that the prefer section's step of a body line plus 6 px puts its
            // button 6 px under this row.
            cy += buttonH - _body.LineHeight;
        }

        if (prefer != null)
        {
            cy += _body.LineHeight + 6 * s;
            PreferClicked = ui.Named(Loc.T("Auto-mine prefers rocks like this one")).Button("rock_prefer",
                new UiRect(r.X + pad, cy, r.W - pad * 2, preferH), prefer, _body);
        }
        return r.Y;
    }

    /// <summary>
    /// Amber is shared by the cut brackets, the progress fill, the towing text and the blocked and
    /// in-range lines.
    /// </summary>
    private static readonly uint Amber = Theme.Rgba(245, 196, 70);
    private static readonly uint Warn = Theme.Rgba(240, 150, 80);
    private static readonly uint Bracket = Theme.Rgba(96, 205, 230, 220);
}
