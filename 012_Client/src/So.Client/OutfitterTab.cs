/*
 * Draws the outfitter's module market as a paged table. Maker offers come first, then the modules
 * the player already holds at this port, and each row shows its key stat against the fitted
 * module, the socket it would go into, and buttons that send buy, order, fit or sell commands
 * through GameClient. Clicking a module name opens ModuleInfoCard, which takes the table's place
 * until one of its buttons is pressed. The Guid of each command is kept so that the status line
 * can match a later receipt or trade to it. Hangar visits are only flagged in HangarRequested and
 * HangarModule for the caller to act on.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Economy;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>
/// An outfitter's small catalogue of modules: what each maker sells here and for
/// how much, whether the ship has a socket it would go in, and Buy / Order / Fit.
/// Some things are sold to order; a refused buy names the reason. Selling is back
/// at scrap value.
/// </summary>
internal sealed partial class OutfitterTab
{
    /// <summary>
    /// While Card.Open is true, Draw shows only the card and skips the whole table.
    /// </summary>
    public ModuleInfoCard Card { get; } = new();
    /// <summary>
    /// Text of the filter box; any change to it sends the table back to the first page.
    /// </summary>
    private string _filter = "";

    /// <summary>
    /// Zero-based page of the table. Draw clamps it each frame to the current page count, so a
    /// shrinking list never leaves it past the end.
    /// </summary>
    private int _page;
    /// <summary>
    /// Only ever set to true here, by the Hangar button, a row's Fit… button or the card's
    /// OpenInFit; clearing it is left to whoever reads it.
    /// </summary>
    public bool HangarRequested { get; set; }
    /// <summary>
    /// Module id for the Hangar to start with. The plain Hangar button leaves whatever value was
    /// here before.
    /// </summary>
    public string? HangarModule { get; set; }
    /// <summary>
    /// Guid returned by the most recent BuyModule or SellModule. Guid.Empty, before any command,
    /// means there is no result to report.
    /// </summary>
    private Guid _last;
    private string _lastName = "";
    /// <summary>
    /// Name and reason pinned by an Info button. The default value has a null Name, which the
    /// status line treats as nothing pinned.
    /// </summary>
    private (string Name, string Why) _info;
    /// <summary>
    /// Starts on the first page with the card closed and asks for fresh market and fitting data;
    /// until Market arrives, Draw shows only the loading text.
    /// </summary>
    public void Opened(GameClient online) { _page = 0; Card.Close(); online.QueryMarket(); online.QueryFitting(); }

    /// <summary>What a module is about, so the table can show its own number: mass
    /// drivers differ in damage, the braces in hold, the utilities in their reach.</summary>
    internal static (string Label, double Value) KeyStat(ModuleDef m)
    {
        if (m.Beam is { } beam) return ("DPS", beam.Dps);
        if (m.Driver is { } driver) return ("dmg/shot", driver.Damage);
        if (m.Mining is { } mining) return ("t/min", mining.TonnesPerMinute);
        if (m.ThrustKn > 0) return ("kN", m.ThrustKn);
        if (m.CargoTonnes > 0) return (m.OreOnly ? "t ore" : m.AmmoOnly ? "t rounds" : "t hold", m.CargoTonnes);
        if (m.ShieldBoost > 0) return ("shield", m.ShieldBoost);
        if (m.ArmourBoost > 0) return ("armour", m.ArmourBoost);
        if (m.HullBoost > 0) return ("hull", m.HullBoost);
        if (m.DetectionKm > 0) return ("km", m.DetectionKm);
        if (m.Bay is { } bay) return ("craft pts", bay.CraftPoints);
        if (m.FuelUnits > 0) return ("u fuel", m.FuelUnits);
        if (m.GridPu > 0) return ("PU grid", m.GridPu);
        if (m.HoseRate > 0) return ("u/s hose", m.HoseRate);
        if (m.Screen is { } screen) return ("shot damage", screen.Points);
        if (m.Dampener is { } dampener) return ("m hold", dampener.Range);
        if (m.DampenerResist > 0) return ("% resist", m.DampenerResist * 100);
        if (m.Interdiction is { } interdiction) return ("km field", interdiction.Range / 1000);
        if (m.ColonistPods > 0) return ("colonist pods", m.ColonistPods);
        if (m.EscortUnits > 0) return ("escort units", m.EscortUnits);
        if (m.Berths > 0) return ("berths", m.Berths);
        if (m.RepairBeam is { } repair) return ("pts/s", repair.PointsPerSecond);
        if (m.CapacitorPuS > 0) return ("PU·s", m.CapacitorPuS);
        if (m.SunVanePu > 0) return ("PU sun", m.SunVanePu);
        if (m.MenderRate > 0) return ("%/s armour", m.MenderRate * 100);
        if (m.HatchGuard > 0) return ("guard odds", m.HatchGuard);
        if (m.Prisoners > 0) return ("prisoners", m.Prisoners);
        // A scanner with a positive Strength reports that strength; any other scanner falls
        // through to its range on the next line.
        if (m.Scanner is { Strength: > 0 } scan) return ("strength", scan.Strength);
        if (m.Scanner is { } probe) return ("m read", probe.Range);
        // Dock assist has a fixed 30 here. An empty label with 0 tells Draw to show only where the
        // module would go.
        return m.DockAssist ? ("% settle", 30) : ("", 0);
    }

    /// <summary>The first free, compatible socket, else the first one holding a
    /// different module, or null. An Outfit-bay module asks only the bay's free room,
    /// not a named socket.</summary>
    internal static string? SocketFor(Fit fit, ModuleDef m)
    {
        // The first occupied, compatible socket that holds a different module. It is returned only
        // if the loop finds no free socket.
        string? replace = null;
        for (var i = 0; i < fit.Hull.Sockets.Count; i++)
        {
            SocketDef s = fit.Hull.Sockets[i];
            if (!s.Takes(m)) continue;
            if (s.IsOutfit)
            {
                // An outfit bay counts only when FreeOutfitEntry finds room for this size. A full
                // bay is skipped and never becomes the replace candidate.
                if (fit.FreeOutfitEntry(i, m.Type.Size) is not null) return s.Name;
            }
            else if (fit.In(s.Name) is not { } already)
            {
                // An empty plain socket wins at once, even over a replace candidate found earlier.
                // For example, with A holding X and B empty, buying Y returns B.
                return s.Name;
            }
            else if (already.Id != m.Id && replace is null)
            {
                // A socket that already holds this same module is not offered as a replacement.
                replace = s.Name;
            }
        }
        return replace;
    }

    /// <summary>
    /// A null socket gives the CantFit reason. Otherwise the socket name is resolved to a hull
    /// index; a bay reads "into", and a plain socket reads "replaces" its current module, or "into"
    /// when it is empty.
    /// </summary>
    internal static string Where(Fit fit, ModuleDef m, string? socket)
        => socket is null ? CantFit(fit, m)
            : (Fit.ResolveEntry(fit.Hull, socket) is { Item1: >= 0 } resolved
                && fit.Hull.Sockets[resolved.Item1].IsOutfit
                    // An outfit-bay module set down inside the bay: there is nothing
                    // to replace there, only room to use.
                    ? Loc.F("into {0}", FitPanel.Pretty(socket))
                    : fit.In(socket) is { } inIt ? Loc.F("replaces {0}", inIt.Name) : Loc.F("into {0}", FitPanel.Pretty(socket)));

    /// <summary>Why no socket of the hull takes the module: none of its size and kind, or
    /// every one that would is an outfit bay without the room.</summary>
    internal static string CantFit(Fit fit, ModuleDef m)
        => fit.Hull.Sockets.Any(s => s.Takes(m))
            ? Loc.F("no room for a size {0} {1} module", SizeWord(m.Type.Size), KindWord(m.Type.Kind))
            : Loc.F("this hull has no socket for a size {0} {1} module", SizeWord(m.Type.Size), KindWord(m.Type.Kind));

    /// <summary>
    /// Any kind not listed here, including kinds added later, reads as internal.
    /// </summary>
    internal static string KindWord(ModuleKind kind) => kind switch
    {
        ModuleKind.Engine => Loc.T("engine"),
        ModuleKind.Weapon => Loc.T("weapon"),
        ModuleKind.Mining => Loc.T("mining"),
        ModuleKind.Utility => Loc.T("utility"),
        ModuleKind.Cargo => Loc.T("cargo"),
        ModuleKind.Bay => Loc.T("bay"),
        _ => Loc.T("internal"),
    };

    /// <summary>
    /// The enum member's own name in lower case, which is not passed through Loc.
    /// </summary>
    internal static string SizeWord(ModuleSize s) => s.ToString().ToLowerInvariant();

    /// <summary>
    /// Works top-down from y: header, build orders, filter row, column headings, rows, pager, then
    /// a status line pinned at bottom. Each block advances y by its own height.
    /// </summary>
    public void Draw(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect r, float pad, float y)
    {
        float scale = ui.Scale;
        MarketView? view = online.Market;
        // The last text line of the panel is kept for the status message.
        float bottom = r.Bottom - pad - small.LineHeight;
        if (view is null)
        {
            ui.Label(body, r.X + pad, y, Loc.T("Loading market..."), Theme.Accent);
            return;
        }
        if (Card.Open)
        {
            DrawCard(ui, body, small, online, view, r, pad, y);
            return;
        }

        // Shows "-" when the client does not yet know the balance.
        string credits = online.Credits is { } cash ? Loc.F("{0:N0} Cr", cash) : "-";
        ui.Label(small, r.X + pad, y, view.Makers.Length > 0
            ? Loc.T("Modules made and sold here. Buy puts one in storage here; Fit buys and fits it now.")
            : Loc.T("No maker sells modules at this port."), Theme.Accent);
        var creditsLabel = Loc.F("Credits {0}", credits);
        // Right-aligned, and raised by 2 scaled pixels to sit level with the smaller text on the
        // left.
        ui.Label(body, r.Right - pad - body.Measure(creditsLabel), y - 2 * scale, creditsLabel, Theme.Text);
        y += small.LineHeight + 10 * scale;
        foreach (MakerOrderInfo order in view.Orders)
        {
            // Clamped at zero once the ready time has passed. Seconds are shown in hours, so 5400
            // s reads 1.5 h.
            long remaining = Math.Max(0, order.ReadyUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            ui.Label(small, r.X + pad, y, Loc.F("Building for you: {0}, ready in {1:0.0} h",
                Modules.Find(order.Module)?.Name ?? order.Module, remaining / 3600.0), Theme.Fuel);
            y += small.LineHeight + 2 * scale;
        }
        if (PanelChrome.Filter(ui, "outfit.filter", new UiRect(r.X + pad, y, MathF.Min(360 * scale, r.W - 2 * pad), small.LineHeight + 8 * scale), small, ref _filter)) _page = 0;
        string hangarLabel = Loc.T("Your ship in the Hangar");
        float hangarW = Em.ButtonW(ui, small, hangarLabel, 160, 20);
        // The Hangar button is drawn only if it fits to the right of the filter box on the same
        // line.
        if (r.X + pad + MathF.Min(360 * scale, r.W - 2 * pad) + 12 * scale + hangarW <= r.Right - pad)
            if (ui.Named(Loc.T("Open your ship's fit in the Hangar; Back returns to the Modules tab")).Button("outfit.hangar", new UiRect(r.Right - pad - hangarW, y, hangarW, small.LineHeight + 8 * scale), hangarLabel, small, 4 * scale))
                HangarRequested = true;
        y += PanelChrome.FilterHeight(ui, small) + 6 * scale;
        Fit? fit = online.OwnFit;
        string[] buyCols = [Loc.T("Buy"), Loc.T("Order"), Loc.T("Info"), Loc.T("Fit…")];
        string[] sideCols = [Loc.T("Fit"), Loc.T("Sell"), Loc.T("Info")];
        // sideW is the widest label in buyCols and scrapW the widest in sideCols, so every label
        // fits its button.
        float sideW = buyCols.Max(l => Em.ButtonW(ui, small, l, 70, 16));
        float scrapW = sideCols.Max(l => Em.ButtonW(ui, small, l, 70, 16));
        // X where the two button columns begin, measured back from the right edge.
        float actions = r.Right - pad - sideW - 8 * scale - scrapW;
        // The maker column is sized to its longest name but kept between 110 and 170 scaled
        // pixels.
        float makerW = MathF.Min(170 * scale, MathF.Max(110 * scale, Em.Col(ui, small, 0, [.. view.Makers.Select(l => l.Maker), Loc.T("Maker")])));
        // The "99,999" sample makes the price column at least that wide even when prices are
        // short.
        float priceW = Em.Col(ui, body, 80, [.. view.Makers.Select(l => $"{l.Price:N0}"), "99,999"]);
        float stockW = Em.Col(ui, small, 70, [.. view.Makers.Select(l => l.Stock < 0
            ? Loc.F("to order, {0:0} h", l.Hours) : $"{l.Stock}"), Loc.T("Stock")]);
        // The module column gets what is left after the other columns and 140 scaled pixels kept
        // for the against-fitted text, bounded between 160 and 300 scaled pixels.
        float col = r.X + pad, makerCol = col + MathF.Max(160 * scale, MathF.Min(300 * scale, actions - col - makerW - priceW - stockW - 140 * scale));
        float priceCol = makerCol + makerW, stockCol = priceCol + priceW, epCol = stockCol + stockW;
        ui.Label(small, col, y, Loc.T("Module"), Theme.TextDim);
        ui.Label(small, makerCol, y, Loc.T("Maker"), Theme.TextDim);
        ui.Label(small, priceCol, y, Loc.T("Price"), Theme.TextDim);
        ui.Label(small, stockCol, y, Loc.T("Stock"), Theme.TextDim);
        ui.Label(small, epCol, y, Hud.Fit(small, Loc.T("Against fitted"), actions - epCol - 6 * scale), Theme.TextDim);
        y += small.LineHeight + 4 * scale;

        // What you already hold here, storage and hold together.
        var owned = new SortedDictionary<string, double>(StringComparer.Ordinal);
        // Counted only when the fitting view is for the same system and body as the market;
        // otherwise owned stays empty and no owned rows appear.
        if (online.Fitting is { } wares && wares.SystemId == view.SystemId && wares.BodyId == view.BodyId)
        {
            foreach (ItemStack s in wares.Storage) owned[s.Item] = owned.GetValueOrDefault(s.Item) + s.Quantity;
            foreach (ItemStack s in wares.Hold) owned[s.Item] = owned.GetValueOrDefault(s.Item) + s.Quantity;
        }
        // Matches the filter against the module's display name, falling back to its id, and the
        // maker when one is given.
        bool Matches(string module, string? maker = null)
            => PanelChrome.Matches(_filter, Modules.Find(module)?.Name ?? module, maker);

        // Maker offers come first with a null Owned. A (null, "") entry then marks the heading,
        // followed by owned ids, so a module both sold and held appears in both parts.
        var rows = new List<(MakerLine? Maker, string Owned)>();
        rows.AddRange(view.Makers.Where(l => Matches(l.Module, l.Maker)).Select(l => ((MakerLine?)l, (string?)null)));
        string[] ownedOnly = [.. owned.Keys.Where(k => Matches(k))];
        if (ownedOnly.Length > 0)
        {
            // Then everything you hold here, under its own heading.
            rows.Add(((MakerLine?)null, ""));
            rows.AddRange(ownedOnly.Select(k => ((MakerLine?)null, k)));
        }
        float rowH = Em.Row(ui, body, 30, 1, 8);
        // As many rows as fit between y and 40 scaled pixels above bottom, never fewer than one.
        // For example, 400 px of room with rowH 40 gives 10 per page, and 23 rows give 3 pages.
        int perPage = Math.Max(1, (int)((bottom - 40 * scale - y) / rowH));
        int pages = Math.Max(1, (rows.Count + perPage - 1) / perPage);
        _page = Math.Clamp(_page, 0, pages - 1);
        (string Name, string Why)? hover = null;
        foreach ((MakerLine? line, string owns) in rows.Skip(_page * perPage).Take(perPage))
        {
            float cy = y + (rowH - body.LineHeight) / 2, smallY = y + (rowH - small.LineHeight) / 2;
            // The heading sentinel takes up a row slot on whichever page it lands.
            if (line is null && owns == "")
            {
                ui.Label(small, col, smallY, Loc.T("Yours here (storage and hold): a maker pays scrap value"), Theme.Accent);
                y += rowH;
                continue;
            }
            string name = line?.Module ?? owns;
            ModuleDef? m = Modules.Find(name);
            string display = m?.Name ?? name;
            double ownedCount = owned.GetValueOrDefault(name);
            // The id carries the maker, or "mine" for owned rows, so the same module from two
            // makers and from storage gets distinct click areas.
            if (m is not null && ui.Named(Loc.F("Info on {0}", display)).ClickArea($"outfit.open.{name}.{line?.Maker ?? "mine"}", new UiRect(col, y + 1 * scale, makerCol - col - 8 * scale, rowH - 2 * scale)))
                Card.Show(name);
            ItemIcons.Label(ui, body, col, cy, name, Hud.Fit(body, line is null
                ? Loc.F("{0} × {1:0}", display, ownedCount)
                : Loc.F("T{0}  {1}", line.Tier, display), makerCol - col - 8 * scale - ItemIcons.Indent(ui, body)), Theme.Text);
            // Stays null for ids that Modules.Find does not know, and those rows get no stat, fit
            // or scrap controls.
            string? socket = m is null ? null : SocketFor(fit, m);
            if (m is not null)
            {
                var (statLabel, statValue) = KeyStat(m);
                if (socket is null) ui.Label(small, epCol, smallY, Hud.Fit(small, CantFit(fit, m), actions - epCol - 6 * scale), Theme.Warning);
                else if (statLabel.Length == 0) ui.Label(small, epCol, smallY, Hud.Fit(small, Where(fit, m, socket), actions - epCol - 6 * scale), Theme.TextDim);
                else
                {
                    ModuleDef? replaced = socket is null ? null : fit.In(socket);
                    // A difference is shown only when the module being replaced reports the same
                    // stat label; otherwise delta is NaN and only the plain value is shown.
                    double delta = replaced is not null && KeyStat(replaced).Label == statLabel
                        ? statValue - KeyStat(replaced).Value : double.NaN;
                    // With 120 DPS replacing 100 DPS, the cell reads "120 DPS (+20) · replaces …"
                    // and is coloured Good. An equal value shows ±0 in normal text.
                    string cell = (double.IsNaN(delta)
                        ? Loc.F("{0:0.#} {1}", statValue, statLabel)
                        : Loc.F("{0:0.#} {1} ({2:+0.#;-0.#;±0})", statValue, statLabel, delta)) + " · " + Where(fit, m, socket);
                    ui.Label(small, epCol, smallY, Hud.Fit(small, cell, actions - epCol - 6 * scale),
                        double.IsNaN(delta) || delta == 0 ? Theme.Text : (delta > 0 ? Theme.Good : Theme.Hostile));
                }
            }
            if (line is not null)
            {
                ui.Label(small, makerCol, smallY, Hud.Fit(small, line.Maker, priceCol - makerCol - 6 * scale), Theme.TextDim);
                ui.Label(body, priceCol, cy, Loc.F("{0:N0}", line.Price), Theme.Text);
                // A negative stock means built to order, and the build hours are shown instead of
                // a count. A stock of zero is coloured Hostile.
                ui.Label(small, stockCol, smallY, Hud.Fit(small, line.Stock < 0 ? Loc.F("to order, {0:0} h", line.Hours) : Loc.F("{0}", line.Stock), epCol - stockCol - 8 * scale), line.Stock == 0 ? Theme.Hostile : Theme.TextDim);
                var buy = new UiRect(actions, y + 2 * scale, sideW, rowH - 4 * scale);
                var fitRect = new UiRect(actions + sideW + 8 * scale, y + 2 * scale, scrapW, rowH - 4 * scale);
                // A non-empty Locked puts an Info button in place of Buy, and that button explains
                // what is needed.
                if (line.Locked.Length > 0) Info(ui, small, name, buy, display, line.Locked, ref hover);
                else
                {
                    // GateCost is added to the price. When Credits is null, the lifted comparison
                    // is false, so nothing can be bought.
                    bool afford = online.Credits >= line.Price + line.GateCost;
                    // Disabled only at a stock of exactly zero; a negative stock places an order
                    // instead.
                    if (ui.Named(Loc.F("Buy {0}", display)).Button($"outfit.buy.{name}", buy, line.Stock < 0 ? Loc.T("Order") : Loc.T("Buy"), small, 4 * scale, afford && line.Stock != 0))
                    {
                        // An empty socket string puts the module in storage here rather than
                        // fitting it.
                        _last = online.BuyModule(name, 1, "", line.Stock < 0);
                        _lastName = display;
                    }
                    if (line.FitGate.Length > 0) Info(ui, small, name, fitRect, display, line.FitGate, ref hover);
                    else if (line.Stock > 0 && socket is not null && ui.Named(Loc.F("Buy and fit {0}", display)).Button($"outfit.fit.{name}", fitRect, Loc.T("Fit"), small, 4 * scale, afford))
                    {
                        _last = online.BuyModule(name, 1, socket, false);
                        _lastName = display;
                    }
                }
            }
            else if (m is not null && m.Unique is null)
            {
                // The scrap price comes from the default economy catalogue's makers. Unique
                // modules get neither a price nor a Scrap button.
                long back = ModuleMakers.BuyBack(m, EconomyCatalog.Default.Makers);
                ui.Label(body, priceCol, cy, Loc.F("{0:N0}", back), Theme.Good);
                // Enabled once at least one whole unit is held here.
                if (ui.Named(Loc.F("Sell {0}", display)).Button($"outfit.sell.{name}", new UiRect(actions + sideW + 8 * scale, y + 2 * scale, scrapW, rowH - 4 * scale), Loc.T("Scrap"), small, 4 * scale, ownedCount >= 1))
                {
                    _last = online.SellModule(name, 1);
                    _lastName = display;
                }
            }
            // Send an owned module to the Hangar to fit where the line already says
            // a socket will take it.
            if (line is null && m is not null && socket is not null
                && ui.Named(Loc.F("Fit {0} in the Hangar", display)).Button($"outfit.fitto.{name}",
                    new UiRect(actions, y + 2 * scale, sideW, rowH - 4 * scale), Loc.T("Fit…"), small, 4 * scale))
            {
                HangarModule = name;
                HangarRequested = true;
            }
            y += rowH;
        }
        // _page is changed by the pager through ref and takes effect on the next frame.
        if (pages > 1)
        {
            var prev = Loc.T("Previous");
            var next = Loc.T("Next");
            var page = Loc.F("Page {0} of {1}", _page + 1, pages);
            Pager.Draw(ui, "outfit", r.Right - pad - Pager.Width(ui, small, prev, next, page), bottom - 6 * scale, small, prev, next, page, ref _page, pages);
        }
        string detail = "";
        uint color = Theme.TextDim;
        // A refusal for the last command takes precedence over a trade report. Either one shows
        // only while it matches _last.
        if (_last != Guid.Empty && online.LastReceipt is { } receiptNow && receiptNow.CommandId == _last && !receiptNow.Accepted)
        {
            detail = Refusal(receiptNow.Reason);
            color = Theme.Hostile;
        }
        else if (_last != Guid.Empty && online.LastTrade is { } tradeNow && tradeNow.CommandId == _last)
        {
            // Buys come back with negative Credits, so the amount is negated to show what was
            // paid.
            detail = tradeNow.Sell ? Loc.F("Sold {0} for {1:N0} Cr.", _lastName, tradeNow.Credits) : Loc.F("Bought {0} for {1:N0} Cr.", _lastName, -tradeNow.Credits);
            color = Theme.Good;
        }
        // Hovering an Info button beats a pinned reason, and either one replaces the trade or
        // refusal message.
        if ((hover ?? (_info.Name is { Length: > 0 } ? _info : ((string Name, string Why)?)null)) is { } shown) { detail = Loc.F("{0}: {1}", shown.Name, shown.Why); color = Theme.Warning; }
        if (detail.Length > 0)
            ui.Label(small, r.X + pad, bottom, Hud.Fit(small, detail, r.W * 0.6f), color);
    }

    /// <summary>The info card for the selected module, with Buy, Buy-and-fit and
    /// Open-in-Hangar. The owned count is this port's storage plus the hold.</summary>
    private void DrawCard(UiContext ui, UiFont body, UiFont small, GameClient online, MarketView view, UiRect r, float pad, float y)
    {
        string moduleId = Card.Module;
        // Only the first offer for the module is used when several makers sell it.
        MakerLine? maker = view.Makers.FirstOrDefault(l => l.Module == moduleId);
        double owned = 0;
        FittingView? wares = online.Fitting;
        if (wares is not null && wares.SystemId == view.SystemId && wares.BodyId == view.BodyId)
            owned = wares.Storage.Concat(wares.Hold).Where(st => st.Item == moduleId).Sum(st => st.Quantity);
        // The 1e-9 keeps a summed count such as 2.9999999999 from flooring to 2.
        var context = new ModuleInfoContext(ModuleInfoButtons.Buy | ModuleInfoButtons.BuyFit | ModuleInfoButtons.OpenInFit,
            maker, (int)Math.Floor(owned + 1e-9), null,
            online.Credits, null, view.Hold.Sum(h => h.Tonnes), 0);
        // The card fills the rest of the panel below y.
        ModuleInfoPress? pressed = Card.Draw(ui, body, body, small, new UiRect(r.X + pad, y, r.W - 2 * pad, r.Bottom - pad - y), online.OwnFit, online.Skills, context);
        if (pressed is not { } press) return;
        string name = Modules.Find(moduleId)?.Name ?? moduleId;
        switch (press.Action)
        {
            // Buy and BuyFit are acted on only when a maker here sells the module. Otherwise the
            // press does nothing, though the card still closes.
            case ModuleInfoButtons.Buy when maker is not null:
                _last = online.BuyModule(moduleId, 1, "", maker.Stock < 0);
                _lastName = name;
                break;
            case ModuleInfoButtons.BuyFit when maker is not null:
                // The card's press supplies the socket, and ordering still applies when the stock
                // is negative.
                _last = online.BuyModule(moduleId, 1, press.Socket, maker.Stock < 0);
                _lastName = name;
                break;
            case ModuleInfoButtons.OpenInFit:
                HangarModule = moduleId;
                HangarRequested = true;
                break;
        }
        // Reached only after a press, so any button closes the card and returns to the table.
        Card.Close();
    }

    /// <summary>
    /// The button id includes rect.X, so the Buy-column and Fit-column info buttons of one row stay
    /// distinct. Clicking the same reason again unpins it, and hover lasts only for the frame.
    /// </summary>
    private void Info(UiContext ui, UiFont small, string id, UiRect rect, string name, string why, ref (string Name, string Why)? hover)
    {
        if (ui.Named(Loc.F("What {0} needs", name)).Button($"outfit.info.{id}.{(int)rect.X}", rect, Loc.T("Info"), small, 4 * ui.Scale, true, Theme.Warning))
            _info = _info == (name, why) ? default : (name, why);
        if (ui.Hovered(rect)) hover = (name, why);
    }

    /// <summary>
    /// Codes not listed here fall back to the shared ReasonText wording.
    /// </summary>
    private static string Refusal(ReasonCode reason) => reason switch
    {
        ReasonCode.InsufficientFunds => Loc.T("Not enough credits."),
        ReasonCode.StockInsufficient => Loc.T("None left to trade."),
        ReasonCode.CargoSocketMismatch => Loc.T("That socket cannot take it."),
        ReasonCode.BayMount => Loc.T("That module needs a mount: it cannot go in an outfit bay."),
        ReasonCode.OutfitNoRoom => Loc.T("That outfit bay has no room for it."),
        ReasonCode.NotActivated => Loc.T("You cannot operate that yet."),
        ReasonCode.StandingTooLow => Loc.T("They will not sell that to you yet."),
        ReasonCode.MacroUnknown => Loc.T("You do not speak their language well enough."),
        ReasonCode.TooSoon => Loc.T("Bought here too recently to sell back here."),
        ReasonCode.ProjectorOverloaded => Loc.T("The last change is still being recorded."),
        ReasonCode.NotPlayerAccount => Loc.T("Staff accounts cannot buy or sell (staff rule S5). Use a player account to trade."),
        _ => ReasonText.Of(reason),
    };
}
