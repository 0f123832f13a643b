using System.Numerics;
using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// Anything that might lead to fitting a module shows what it is BEFORE anything changes.
///
/// The card shows a module's picture, tier and traits, the spots on the ship that take it, and
/// for the chosen spot how the ship's numbers would change. Only the numbers that change are
/// listed unless the player asks for the rest (`More`): a module line is mostly things it did
/// not change, and printing those is how the numbers you want get lost.
///
/// The footer says where the module can be had here and offers the actions the caller allows:
/// equip in the plan, fit from storage, buy and fit, buy into storage, or open the fit.
internal sealed class ModuleInfoCard
{
    /// <summary>
    /// The spot the card compares against. Each draw rewrites it to the spot actually shown, so a
    /// socket that is no longer on the list falls back to the default and is then forgotten.
    /// </summary>
    string? _socket;
    bool _more;

    /// No spot on the ship takes the module in the fit as it is.
    bool Fitless { get; set; }

    public string? Module { get; private set; }
    public bool Open => Module != null;

    /// Put a module on the card, closing whatever was open: cards never stack. `socket` is the
    /// spot the card compares against when you ask, not a choice now being made.
    public void Show(string module, string? socket = null)
    {
        // A new module always starts with only the changed numbers, and both lists scrolled to the
        // top.
        Module = module; _socket = socket; _more = false;
        _statsList.Reset(); _spotsList.Reset();
    }
    /// <summary>
    /// Only the module is cleared. The next Show resets the spot, the toggle and the scrolls.
    /// </summary>
    public void Close() => Module = null;

    /// Lists the unchanged numbers too, for a work order's sheet that wants all of them.
    internal void OpenMoreForSheet() => _more = true;

    /// The card over everything else, sat in `r` (the caller dims what is behind). Draws nothing
    /// when no module is open; the client reads the `Open` flag before it lets a mouse or a key go.
    public ModuleInfoPress? Draw(UiContext ui, UiFont title, UiFont body, UiFont small, UiRect r, Fit fit, SkillSet skills, ModuleInfoContext ctx)
    {
        // Read once: the lookup below and the Back button can both clear Module partway through
        // the draw.
        string? id = Module;
        if (id == null) return null;
        var m = Modules.Find(id);
        // An id the module list no longer knows closes the card rather than drawing it empty.
        if (m == null) { Module = null; return null; }

        float s = ui.Scale;
        float pad = 14 * s;
        var g = ui.Draw;
        g.RoundRect(r, 6 * s, Theme.Backing());
        ui.Panel(r, 6 * s, Theme.Accent);
        ui.Block(r);

        float x = r.X + pad, w = r.W - 2 * pad, y0 = r.Y + pad;
        float bw = Em.ButtonW(ui, small, Loc.T("Back"), 80, 20);
        float bh = Em.Row(ui, small, 28, 1, 8);
        // Back closes at once and returns nothing, so none of the card is drawn this frame.
        if (ui.Named(Loc.T("Back: close the module's info")).Button("minfo.back", new UiRect(r.Right - pad - bw, y0, bw, bh), Loc.T("Back"), small, 4 * s))
        { Module = null; return null; }

        // The picture and the identity sit across the top; the numbers, the spots and the footer
        // go under them, so a long module name does not crowd the picture and a long stat line
        // does not run under it. The picture is a square that grows with the pane a little.
        float pic = MathF.Round(MathF.Min(112 * s, MathF.Max(56 * s, r.H * 0.17f)));
        ItemIcons.Draw(g, id, x, y0, pic);
        float tx = x + pic + 14 * s;
        // The name stops 12 short of the Back button, so a long name never runs under it.
        float tw = r.Right - pad - bw - 12 * s - tx;
        // Falls back to the body font when the name is wider than the title font allows. Hud.Fit
        // trims whatever still does not fit.
        var nameFont = title.Measure(m.Name) <= tw ? title : body;
        ui.Label(nameFont, tx, y0, Hud.Fit(nameFont, Loc.Name(m.Name), tw), Theme.Accent);
        float top = y0 + nameFont.LineHeight + 4 * s;
        // A module sold by a maker line is that line's tier, so the header names the tier being bought.
        var (sub, kind) = ModuleInfo.Header(m);
        // Keeps everything from the first space of the header on and puts the line's tier in
        // front. The header must contain a space; with none, the range would start at -1.
        if (ctx.Line is MakerLine header) sub = Loc.F("T{0}", header.Tier) + sub[sub.IndexOf(' ')..];
        // The full width to the right edge, used once the text has dropped below the Back button.
        float tw2 = r.Right - pad - tx;
        ui.Label(small, tx, top, Hud.Fit(small, sub, tw), Theme.TextDim);
        top += small.LineHeight + 2 * s;
        ui.Label(small, tx, top, Hud.Fit(small, kind, MathF.Max(tw, top >= y0 + bh ? tw2 : tw)), Theme.TextDim);
        top += small.LineHeight + 6 * s;

        var spots = ModuleInfo.Spots(fit, m, skills, ctx.Line);
        // Matched by socket, not by index, because the list can change between frames. A pick of
        // -1 means there is no spot to compare against.
        int pick = _socket == null ? -1 : spots.ToList().FindIndex(p => p.Socket == _socket);
        if (pick < 0) pick = ModuleInfo.DefaultSpot(fit, m, spots);
        var spot = pick >= 0 ? spots[pick] : null;

        // Whether anything will take it in the fit as it is, said once: each spot below says the
        // same thing at its row.
        Fitless = spots.All(p => p.Verdict == SpotVerdict.Never);
        // The spot actually compared becomes the remembered one.
        _socket = spot?.Socket;
        var the = spot?.After;

        // Short facts about the module beside the picture: its own line, its unique trade-off,
        // and a note when it is rigged work.
        var facts = new List<(string, uint)>();
        // A spot that already holds the module would compare the fit with itself, so the line gets
        // no second fit to set against.
        string? fact = ModuleText.Line(m, fit, spot != null && !spot.Holds ? the : null);
        if (fact != null) facts.Add((fact, Theme.Text));
        if (m.Unique is { } u)
        {
            facts.Add((Loc.F("Better: {0}", Loc.T(u.Strength)), Theme.Good));
            facts.Add((Loc.F("Cost: {0}", Loc.T(u.Cost)), Theme.Hostile));
        }
        if (RigsDef.IsRigWork(m.Id))
            facts.Add((Loc.T("Rigged work: see its card on the Fit tab for wear and the law's view."), Theme.Warning));
        foreach (var (line, colour) in facts)
            foreach (string t in small.Wrap(line, top >= y0 + bh ? tw2 : tw).Take(3))
            { ui.Label(small, tx, top, t, colour); top += small.LineHeight + 2 * s; }

        // The numbers and the spots go below the picture and the facts, across the full width.
        y0 = Math.Max(y0 + pic, top) + 8 * s;
        // At least one pixel high, so the split line never vanishes at a small scale.
        ui.Draw.Rect(new UiRect(x, y0, w, Math.Max(1, s)), Theme.Track);
        y0 += 8 * s;
        // Warnings only come from a spot whose fit would change.
        IReadOnlyList<string> warnings = spot != null && !spot.Holds ? ModuleInfo.Warnings(fit, the!, ctx.CargoTonnes, ctx.FuelUnits) : [];
        // The footer's height is taken from the bottom first, and the middle gets what is left.
        // For example, with a 28 button, a 16 line, scale 1 and two warnings, that is 28 + 16 + 8
        // + 2 × 18 = 88.
        float reserve = bh + small.LineHeight + 8 * s + warnings.Count * (small.LineHeight + 2 * s);
        float fy = r.Bottom - pad - reserve;
        // The footer is drawn before the numbers so its position is fixed before the middle is
        // laid out.
        var hit = DrawFooter(ui, small, m, spot, ctx, x, fy, w, bh, warnings);

        float bottom = fy - 8 * s;
        // The wide threshold grows with the font, so large text stacks the two parts sooner.
        bool wide = w >= 600 * s * Em.TextFactor(ui, small, 15f);
        // Numbers and places share the pane, the larger part going to the numbers.
        // Side by side when the panel is wide, stacked when it is not.
        var column = wide
            ? new UiRect(x, y0, w * 0.56f - 8 * s, bottom - y0)
            : new UiRect(x, y0, w, (bottom - y0) * 0.55f - 4 * s);
        // The numbers get 56% of the width and the spots 44%, each less 8 for the gutter between
        // them.
        var places = wide
            ? new UiRect(x + w * 0.56f + 8 * s, y0, w * 0.44f - 8 * s, bottom - y0)
            : new UiRect(x, y0 + (bottom - y0) * 0.55f + 4 * s, w, (bottom - y0) * 0.45f - 4 * s);

        DrawStats(ui, small, fit, spot, ctx, column);
        DrawSpots(ui, small, spots, spot, places);
        return hit;
    }

    // What changes as a list the reader can see - not a summary. A module line is mostly things
    // it did not change, and printing those one short sentence each is exactly how the numbers
    // you came for get lost in the middle.
    void DrawStats(UiContext ui, UiFont small, Fit fit, ModuleSpot? spot, ModuleInfoContext ctx, UiRect r)
    {
        float s = ui.Scale;
        // The caller can name what the fit is compared against. Otherwise the header names the
        // player's own hull.
        string head = spot == null
            ? Loc.F("ON YOUR SHIP ({0})", Loc.Name(fit.Hull.Name))
            : Loc.F("{0}  ·  IN {1}", ctx.Against ?? Loc.F("ON YOUR SHIP ({0})", Loc.Name(fit.Hull.Name)), spot.Label.ToUpperInvariant());
        ui.Label(small, r.X, r.Y, Hud.Fit(small, head, r.W), Theme.TextDim);
        float top = r.Y + small.LineHeight + 6 * s;

        if (spot == null) return;
        // No after-fit means this spot cannot take the module. The card gives the reason in red
        // instead of numbers.
        if (spot.After == null)
        {
            // Your real stats when there is somewhere to fit it (that answers most of what a
            // module's line says) and, where there is not, why - which the fit cannot.
            foreach (string t in small.Wrap(Loc.F("{0} {1}: {2}.", spot.Mark, spot.Label, spot.Reason), r.W).Take(3))
            { ui.Label(small, r.X, top, t, Theme.Hostile); top += small.LineHeight + 2 * s; }
            // Fitless tells "try another spot" apart from "there is none".
            ui.Label(small, r.X, top, Hud.Fit(small, Fitless
                ? Loc.T("No spot on your ship takes it.")
                : Loc.T("Pick a spot marked [ok] or [~] to see the numbers."), r.W), Theme.TextDim);
            return;
        }
        if (spot.Holds)
        {
            // What is fitted there holds the spot, so the numbers and the difference are the same
            // and there is nothing to compare with - the shown stats are the fit's own.
            ui.Label(small, r.X, top, Hud.Fit(small, Loc.T("Fitted here now: these are your ship's numbers."), r.W), Theme.TextDim);
            top += small.LineHeight + 4 * s;
        }
        // Split once: the changed rows are shown by default, and the unchanged ones are counted
        // for the toggle.
        var changes = ModuleInfo.Changes(fit, spot.After);
        var shown = changes.Where(c => c.Changed).ToList();
        var rest = changes.Where(c => !c.Changed).ToList();

        // Rows and the toggle scale with the font, so a small window does not cut them mid-word.
        float row = Em.Row(ui, small, 22, 1, 4), moreH = Em.Row(ui, small, 24, 1, 6);
        var list = _more ? changes : shown;
        // Room for the toggle is kept at the bottom only when there are unchanged numbers to
        // offer. The list is always at least one row tall.
        var clip = new UiRect(r.X - 2 * s, top, r.W + 4 * s, MathF.Max(row, r.Bottom - top - (rest.Count > 0 ? moreH + 4 * s : 0)));
        if (shown.Count == 0 && !_more)
        {
            ui.Label(small, r.X, top, Hud.Fit(small, spot.Holds ? Loc.T("Nothing changes.") : Loc.T("No number on the ship changes."), r.W), Theme.TextDim);
        }
        else
        {
            // Names get the room the longest of them needs up to a third of the line: capped, so a
            // short one cannot leave its number threaded through an open field.
            float nameW = MathF.Min(r.W * 0.34f, list.Max(c => small.Measure(Loc.T(c.Name))) + 10 * s);
            float wordW = MathF.Max(small.Measure(Loc.T("better")), small.Measure(Loc.T("worse"))) + 6 * s;
            // The extra 18 leaves room for the drawn arrow in front of the delta.
            float deltaW = MathF.Min(r.W * 0.22f, list.Max(c => small.Measure(c.Delta)) + 18 * s);
            // The value column takes the rest. With 400 wide, scale 1, names 100, delta 60 and
            // word 50, that is 400 − 10 − 100 − 60 − 50 = 180.
            float valueW = r.W - 10 * s - nameW - deltaW - wordW;
            // The full list's height is passed in, so the scroll range covers every row, not just
            // the visible ones.
            float yy = _statsList.Begin(ui, clip, list.Count * row);
            foreach (var c in list)
            {
                // Center the text in its own row so glyphs are not clipped at the bottom.
                float ty = yy + (row - small.LineHeight) / 2, lx = r.X;
                // The row position advances before the out-of-view skip, so later rows keep their
                // places.
                yy += row;
                if (yy < clip.Y || yy - row > clip.Bottom) continue; // rows out of view are skipped
                ui.Label(small, lx, ty, Hud.Fit(small, Loc.T(c.Name), nameW - 6 * s), Theme.TextDim);
                lx += nameW;
                ui.Label(small, lx, ty, Hud.Fit(small, c.Changed ? $"{c.Now}  →  {c.After}" : c.Now, valueW - 6 * s), c.Changed ? Theme.Text : Theme.TextDim);
                lx += valueW;
                // Unchanged numbers stay dim. Changed ones are green when better and red when
                // worse.
                uint dc = !c.Changed ? Theme.TextDim : c.Better ? Theme.Good : Theme.Hostile;
                // The arrow is drawn, not written: fonts do not agree on how a triangle glyph reads.
                if (c.Direction != 0)
                    Icons.Arrowhead(ui.Draw, new Vector2(lx + 5 * s, ty + small.LineHeight * (c.Direction > 0 ? 0.25f : 0.8f)), 5 * s, c.Direction > 0 ? -MathF.PI / 2 : MathF.PI / 2, dc);
                ui.Label(small, lx + 14 * s, ty, Hud.Fit(small, c.Delta, deltaW - 16 * s), dc);
                lx += deltaW;
                if (c.Changed) ui.Label(small, lx, ty, c.Better ? Loc.T("better") : Loc.T("worse"), dc);
            }
            _statsList.End(ui);
        }

        // The numbers that did not change, on request: one toggle that says what it does in
        // both states.
        if (rest.Count > 0)
        {
            // The label says what the button will do, and how many rows it would add.
            string word = _more ? Loc.T("Fewer") + "  ^" : Loc.F("More ({0} unchanged)", rest.Count) + "  v";
            float bw = MathF.Min(r.W, Em.ButtonW(ui, small, word, 120, 20));
            if (ui.Named(_more ? Loc.T("Hide the numbers that do not change") : Loc.T("Show the numbers that do not change"))
                .Button("minfo.more", new UiRect(r.X, r.Bottom - moreH, bw, moreH), Hud.Fit(small, word, bw - 12 * s), small, 4 * s, true, _more ? Theme.Accent : null))
            { _more = !_more; _statsList.Reset(); }
        }
    }

    // The places it can be fitted. Each spot says whether it takes the module and why; clicking
    // one compares against it.
    void DrawSpots(UiContext ui, UiFont small, IReadOnlyList<ModuleSpot> spots, ModuleSpot? chosen, UiRect r)
    {
        float s = ui.Scale;
        ui.Label(small, r.X, r.Y, Hud.Fit(small, Loc.T("SPOTS ON YOUR SHIP  ·  CLICK ONE"), r.W), Theme.TextDim);
        float top = r.Y + small.LineHeight + 6 * s;
        // A spot takes two lines, its name and its reason, so the row is tall enough for both.
        float row = Em.Row(ui, small, 24, 2, 6);
        // Sorted by the verdict's declared order. OrderBy is stable, so spots with the same
        // verdict keep the order Spots gave.
        var order = spots.OrderBy(p => p.Verdict).ToList();
        // The list scrolls, so the last spot can be reached on a narrow panel too.
        var clip = new UiRect(r.X - 2 * s, top, r.W + 4 * s, MathF.Max(row, r.Bottom - top));
        float yy = _spotsList.Begin(ui, clip, order.Count * row);
        // The mark column is sized to the "[ok]" mark.
        float nameW = small.Measure("[ok]") + 10 * s;
        foreach (var p in order)
        {
            var rr = new UiRect(r.X, yy, r.W - 8 * s, row - 2 * s);
            yy += row;
            if (rr.Bottom < clip.Y || rr.Y > clip.Bottom) continue;
            bool on = chosen != null && p.Socket == chosen.Socket;
            if (on) { ui.Draw.RoundRect(rr, 3 * s, Theme.ButtonHover); ui.Draw.RoundBorder(rr, 3 * s, MathF.Max(1, MathF.Round(s)), Theme.Accent); }
            else if (ui.Hovered(rr) && ui.Hovered(clip)) ui.Draw.RoundRect(rr, 3 * s, Theme.Button);
            // A click on the spot already chosen does nothing. A new one resets the numbers'
            // scroll, since their list changes.
            if (ui.Named(Loc.F("Spot {0}: {1}, {2}", p.Label, p.Mark, p.Reason)).ClickArea("minfo.spot." + p.Socket, rr) && ui.Hovered(clip) && !on) { _socket = p.Socket; _statsList.Reset(); }
            // Anything that is neither Ok nor Needs is drawn in red.
            uint c = p.Verdict switch { SpotVerdict.Ok => Theme.Good, SpotVerdict.Needs => Theme.Warning, _ => Theme.Hostile };
            float ty = rr.Y + 3 * s;
            ui.Label(small, rr.X + 6 * s, ty, p.Mark, c);
            ui.Label(small, rr.X + 6 * s + nameW, ty, Hud.Fit(small, (on ? "> " : "") + p.Label, rr.W - 12 * s - nameW), on ? Theme.Accent : Theme.Text);
            ui.Label(small, rr.X + 6 * s + nameW, ty + small.LineHeight + 1 * s, Hud.Fit(small, p.Reason, rr.W - 12 * s - nameW), Theme.TextDim);
        }
        _spotsList.End(ui);
    }

    // The warnings, where the module can be had here, and the buttons the caller allows, laid
    // right to left. A button is disabled when its action cannot happen; the press is returned
    // for the caller to carry out.
    static ModuleInfoPress? DrawFooter(UiContext ui, UiFont small, ModuleDef m, ModuleSpot? spot, ModuleInfoContext ctx, float x0, float y, float w, float bh, IReadOnlyList<string> warnings)
    {
        var a = new BarCursor { ui = ui, small = small, y = y, bh = bh, s = ui.Scale };
        foreach (string warning in warnings)
        {
            ui.Label(small, x0, a.y, Hud.Fit(small, "(!) " + warning, w), Theme.Warning);
            a.y += small.LineHeight + 2 * a.s;
        }

        var notes = new List<string>();
        var maker = ctx.Line;
        if (maker != null)
            notes.Add(maker.Stock < 0 ? Loc.F("Sold here {0:N0} Cr  ·  to order, {1:0} h", maker.Price, maker.Hours)
                : maker.Stock == 0 ? Loc.F("Sold here {0:N0} Cr  ·  sold out", maker.Price)
                : Loc.F("Sold here {0:N0} Cr  ·  {1} in stock", maker.Price, maker.Stock));
        bool locked = maker != null && !string.IsNullOrEmpty(maker.Locked);
        if (locked) notes.Add(maker!.Locked);
        if (ctx.Have > 0) notes.Add(Loc.F("you have {0} here", ctx.Have));
        if (ctx.Recipe != null) notes.Add(Loc.T("a recipe you know makes it here"));
        // When nothing else applies, the note still says so rather than leaving the line blank.
        if (notes.Count == 0) notes.Add(Loc.T("Not sold here."));
        ui.Label(small, x0, a.y, Hud.Fit(small, string.Join("  ·  ", notes), w), locked ? Theme.Warning : Theme.TextDim);
        a.y += small.LineHeight + 6 * a.s;

        ModuleInfoPress? press = null;
        // Buttons are laid from the right edge leftwards, so the first one asked for sits
        // rightmost.
        a.bx = x0 + w;
        string socket = spot?.Socket ?? "";
        // Fitting needs a spot that takes the module outright, a fit to move to, and a spot not
        // already holding it.
        bool canFit = spot != null && spot.Verdict == SpotVerdict.Ok && spot.After != null && !spot.Holds;
        // Sold means not locked and not sold out; made to order counts as sold.
        bool sold = maker != null && maker.Locked == "" && maker.Stock != 0;
        // With no credits known, nothing counts as affordable. The price has to cover the gate
        // cost as well.
        bool affordable = maker != null && ctx.Credits is long credits && credits >= maker.Price + maker.GateCost;
        string where = spot?.Label ?? "";

        if (ctx.Buttons.HasFlag(ModuleInfoButtons.Equip)
            && BarButton("minfo.equip", Loc.T("Equip in plan"), Loc.F("Equip {0} in {1} in the plan", m.Name, where), spot != null && spot.After != null && !spot.Holds, true, ref a))
            press = new ModuleInfoPress(ModuleInfoButtons.Equip, m.Id, socket);
        // Fit here only appears when one is already in storage here.
        if (ctx.Buttons.HasFlag(ModuleInfoButtons.Fit) && ctx.Have > 0
            && BarButton("minfo.fit", Loc.T("Fit here"), Loc.F("Fit {0} in {1}", m.Name, where), canFit, true, ref a))
            press = new ModuleInfoPress(ModuleInfoButtons.Fit, m.Id, socket);
        // Buy & fit is left off when the maker has a fit gate. It is the primary button only when
        // none is held.
        if (ctx.Buttons.HasFlag(ModuleInfoButtons.BuyFit) && sold && maker!.FitGate.Length == 0)
        {
            string label = maker.Stock < 0 ? Loc.T("Order & fit") : Loc.T("Buy & fit");
            if (BarButton("minfo.buyfit", label, Loc.F("Buy {0} and fit it in {1}", m.Name, where), canFit && affordable, ctx.Have == 0, ref a))
                press = new ModuleInfoPress(ModuleInfoButtons.BuyFit, m.Id, socket);
        }
        if (ctx.Buttons.HasFlag(ModuleInfoButtons.Buy) && sold
            && BarButton("minfo.buy", maker!.Stock < 0 ? Loc.T("Order") : Loc.T("Buy"), Loc.F("Buy {0} into storage here", m.Name), affordable, false, ref a))
            press = new ModuleInfoPress(ModuleInfoButtons.Buy, m.Id, "");
        if (ctx.Buttons.HasFlag(ModuleInfoButtons.OpenInFit)
            && BarButton("minfo.openfit", Loc.T("Open in Fit"), Loc.F("Open your ship's fit on {0}", where), spot != null && spot.Verdict != SpotVerdict.Never, false, ref a))
            press = new ModuleInfoPress(ModuleInfoButtons.OpenInFit, m.Id, socket);
        return press;
    }

    readonly ScrollList _statsList = new(), _spotsList = new();

    /// A bottom bar button, laid right-to-left as each one is asked for. The names say what happens
    /// because "Fit" and "Order & fit" are one tap apart.
    static bool BarButton(string id, string label, string name, bool enabled, bool primary, ref BarCursor a)
    {
        // The button's width is measured from its label, so localised labels are not cut short.
        float bw = Em.ButtonW(a.ui, a.small, label, 90, 24);
        a.bx -= bw;
        // A disabled button is still drawn and still takes its place. It is coloured only when it
        // is both primary and enabled.
        bool go = a.ui.Named(name).Button(id, new UiRect(a.bx, a.y, bw, a.bh), label, a.small, 4 * a.s, enabled, primary && enabled ? Theme.Accent : null);
        a.bx -= 8 * a.s;
        return go;
    }

    /// Where the footer is drawing: the next button's right edge, the row and the scale.
    struct BarCursor
    {
        public UiContext ui;
        public UiFont small;
        public float bx;
        public float y;
        public float bh;
        public float s;
    }
}
