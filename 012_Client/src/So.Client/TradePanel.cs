/*
 * Draws a docked market's trading panel each frame in an immediate-mode UI and hands back what the
 * pilot pressed. Draw is the entry point. It lays out, in order, the header, the quantity buttons
 * with the whole-hold sale beside them, the filter and the grouped, paged price list. After the
 * list come the alert row and the detail pane, both carved out of the space above the status line.
 * Fields keep the chosen amount, filter, page, watched and picked commodity, and the sale's armed
 * flag from one frame to the next. The shell reads the per-frame outputs WatchPressed,
 * ReloadRequested and SellAllPressed after Draw; the static helpers format status and notice lines
 * for other callers.
 */
using System.Globalization;
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.UI;

namespace So.Client;

/// <summary>
///     The trading panel: the docked market's price list and how much of it to trade at
///     once.
/// </summary>
internal sealed class TradePanel
{
    // The amount buttons: a count of tonnes, or the lot.
    private static readonly (string Text, double Amount)[] Amounts =
    [
        ("1 t", 1), ("5 t", 5), ("10 t", 10), ("All", double.PositiveInfinity)
    ];

    /// <summary>Which amount button is on, an index into Amounts.</summary>
    private int _amount;

    /// <summary>
    /// Text of the filter box, matched against item names. Any edit sends the list back to page 0.
    /// </summary>
    private string _filter = "";

    /// <summary>
    /// Zero-based page of the price list. Draw clamps it each frame to the current page count,
    /// because filtering or a fresh price list can shrink the rows.
    /// </summary>
    private int _page;

    // The commodity whose price alert row is open, null for none.
    private string? _watch;

    // Whether the "Buying" group is shown. Open by default; its header toggles it.
    private bool _buyingOpen = true;
    /// <summary>
    /// Side of the alert being composed: true fires when the station pays at least the price, false
    /// when it sells at most. The row's Alert button resets it on every press.
    /// </summary>
    private bool _watchAbove = true;
    /// <summary>
    /// The alert price being composed, kept as invariant-culture text between frames. DrawWatch
    /// parses it, steps it and writes it back. Text that fails to parse reads as 0, which keeps Set
    /// disabled.
    /// </summary>
    private string _watchPrice = "";

    // The commodity whose detail panel is open, null for none. Picked from a row; a
    // second pick on the same row closes it again.
    private string? _picked;

    // Whether the whole-hold sale is armed and waiting for Confirm or Cancel.
    private bool _sellAllArmed;

    // The price list's loading state.
    private readonly LoadingState _load = new(null);

    /// <summary>A watch press the shell relays: set (with a price) or remove (alert id).</summary>
    public WatchRequest? WatchPressed { get; set; }

    /// <summary>This client's preferences, the keep buttons in the detail panel write here.</summary>
    public StationPrefs? Prefs { get; set; }

    /// <summary>
    ///     The known ports that trade a commodity, where it pays best (true) or is cheapest
    ///     (false), for the detail panel's "who else" line.
    /// </summary>
    public Func<string, bool, IReadOnlyList<KnownElsewhere.CommodityPlace>>? Elsewhere { get; set; }

    /// <summary>The Trade Route Planning reach the pilot holds, 0 for none.</summary>
    public int Reach { get; set; }

    /// <summary>Open the detail panel for a commodity, from outside.</summary>
    internal void PickForSheet(string commodity)
    {
        // Unlike a row click this never toggles the pane closed. Draw drops the pick on its next
        // frame if the price list has no line for it.
        _picked = commodity;
    }

    /// <summary>Whether the pilot asked for the docked market again this frame.</summary>
    public bool ReloadRequested { get; private set; }

    /// <summary>
    /// Returns to the first page, disarms the whole-hold sale and marks the loading state done. The
    /// filter, amount, watch and picked commodity are left as they were.
    /// </summary>
    public void Reset()
    {
        _page = 0;
        _sellAllArmed = false;
        _load.Loaded();
    }

    /// <summary>Whether this frame's click was the whole-hold sale's confirm; taken once.</summary>
    public bool SellAllPressed { get; private set; }

    /// <summary>
    ///     The whole-hold sale control: the arming button, then Confirm/Cancel beside what
    ///     it would fetch right now, and the progress while a sale runs.
    /// </summary>
    private void DrawSellAll(UiContext ui, UiFont small, TradeScreen online, float right, float y, float h)
    {
        // Cleared on every call, so the shell sees a confirm only on the frame it was clicked.
        SellAllPressed = false;
        float sc = ui.Scale;
        GameClient.SellAllRun? run = online.SellAllRun;
        // While a run is underway, its progress replaces all the buttons. For example, Sold 3 and
        // Refused 1 of 8 lines reads "4 of 8".
        if (run is not null && !run.Done)
        {
            string msg = Loc.F("Selling... {0} of {1}", run.Sold + run.Refused, run.Lines);
            ui.Label(small, right - small.Measure(msg), y + (h - small.LineHeight) / 2f, msg, Theme.Accent);

            return;
        }

        IReadOnlyList<CargoLine>? hold = online.SellAll;
        MarketView? view = online.View;
        // With nothing to sell or no prices, the control disarms, so a later hold never opens
        // already armed.
        if (hold is null || hold.Count == 0 || view is null)
        {
            _sellAllArmed = false;
            return;
        }

        // Two steps: the first click only arms the control, and the sale itself waits for Confirm
        // on a later frame.
        if (!_sellAllArmed)
        {
            string label = Loc.F("Sell all ({0})", hold.Count);
            float bw = small.Measure(label) + 24f * sc;
            if (!ui.Named(Loc.T("Sell everything in the hold this market buys")).Button("trade.sellall", new(right - bw, y, bw, h),
                    label, small, 4f * sc, edge: Theme.Good))
            {
                return;
            }

            _sellAllArmed = true;

            return;
        }

        // Cancel sits flush at the right edge and Confirm to its left, offset by Cancel's width.
        // Cancel is tested first, so it wins if both register.
        string cancel = Loc.T("Cancel");
        float cw = small.Measure(cancel) + 20f * sc;
        if (ui.Button("trade.sellall.cancel", new(right - cw, y, cw, h), cancel, small, 4f * sc))
        {
            _sellAllArmed = false;

            return;
        }

        // The figure is an estimate from the current prices and the hold; the run reports what was
        // actually sold.
        string owed = Loc.F(
            "Sell {0:0.0} t for about {1:N0} Cr",
            hold.Sum(l => l.Tonnes),
            GameClient.SellAllEstimate(view, hold));
        float ow = small.Measure(owed) + 24f * sc;
        if (!ui.Named(Loc.T("Confirm selling everything in the hold this market buys"))
               .Button("trade.sellall.confirm", new(right - cw - 6f * sc - ow, y, ow, h), owed, small, 4f * sc,
                       edge: Theme.Good))
        {
            return;
        }

        // Raised for this frame only and disarmed at once, so a second sale needs arming again.
        SellAllPressed = true;
        _sellAllArmed = false;
    }

    /// <summary>The result line under the prices; what the whole-hold sale sold and for how much.</summary>
    public static string SellAllStatus(GameClient.SellAllRun run) =>
        run.Sold + run.Refused == 0
            ? ""
            : run.Refused <= 0
                ? Loc.F("Sold {0} lines, {1:0.0} t, for {2:N0} Cr (fee {3:N0} Cr).", run.Sold, run.Tonnes, run.Credits, run.Fees)
                : Loc.F(
                    "Sold {0} of {1} lines, {2:0.0} t, for {3:N0} Cr (fee {4:N0} Cr); {5} refused.",
                    run.Sold,
                    run.Lines,
                    run.Tonnes,
                    run.Credits,
                    run.Fees,
                    run.Refused);

    /// <summary>
    /// Hands the query id to the loading state, which Draw's loading branch draws from while no
    /// market view has arrived.
    /// </summary>
    public void Asked(Guid query)
    {
        _load.Asked(query);
    }

    /// <summary>
    /// Draws one frame of the panel. It returns a request for the Buy or Sell pressed this frame,
    /// or null. If more than one registers, the last one drawn wins.
    /// </summary>
    public TradeRequest? Draw(
        UiContext ui,
        UiFont body,
        UiFont small,
        TradeScreen online,
        UiRect r,
        float pad,
        float y)
    {
        // The per-frame outputs are cleared first, so each press is reported only on the frame it
        // happens.
        WatchPressed = null;
        ReloadRequested = false;
        TradeRequest? requested = null;
        EconomyCatalog cat = EconomyCatalog.Default;
        float sc = ui.Scale;
        float row = Em.Row(ui, body, 30f, padPx: 8f);

        MarketView? view = online.View;
        // Shows "-" while the credit balance is unknown.
        string won = online.Credits is { } c ? Loc.F("{0:N0} Cr", c) : "-";
        // With no view, both held and capacity are 0, so the header reads 0.0 / 0 t.
        double held = view?.Hold.Sum(l => l.Tonnes) ?? 0;
        double capacity = view?.HoldCapacity ?? 0;
        string market = "";
        if (view is not null)
        {
            // Stations with a science kind name it between the market class and the sale fee.
            market = view.ScienceKind.Length > 0
                ? Loc.F(
                    "{0} market  ·  {1}  ·  {2:P0} fee on sales",
                    view.Class,
                    ScienceTexts.StationKind(view.ScienceKind),
                    view.SaleFee)
                : Loc.F("{0} market  ·  {1:P0} fee on sales", view.Class, view.SaleFee);
        }

        ui.Label(small, r.X + pad, y, market, Theme.Accent);
        string head = Loc.F("Credits {0}    Hold {1:0.0} / {2:0} t", won, held, capacity);
        ui.Label(body, r.Right - pad - body.Measure(head), y - 2f * sc, head, Theme.Text);
        // The optional trait and language lines each push y down only when they are shown.
        if (view?.TraitLine is { Length: > 0 })
        {
            y += small.LineHeight + 2f * sc;
            ui.Label(small, r.X + pad, y, Hud.Fit(small, view.TraitLine, r.W - 2f * pad), Theme.TextDim);
        }

        if (view is not null && LanguageLine(view) is { } language)
        {
            y += small.LineHeight + 2f * sc;
            ui.Label(
                small,
                r.X + pad,
                y,
                Hud.Fit(small, language.Line, r.W - 2f * pad),
                language.Seller ? Theme.Warning : Theme.Good);
        }

        y += small.LineHeight + 12f * sc;

        // The quantity row: round it out to the widest button (Em.ButtonW) so every one
        // fits whatever the language, and the rest lays out off that width.
        float bh = Em.Row(ui, small, 26f, padPx: 8f);
        // The buttons start after a label column sized to fit the localised "Quantity".
        float gx = r.X + pad + Em.Col(ui, small, 80f, [Loc.T("Quantity")]);
        float bw = Amounts.Max(a => Em.ButtonW(ui, small, Loc.T(a.Text)));
        ui.Label(small, r.X + pad, y + (bh - small.LineHeight) / 2f, Loc.T("Quantity"),
                 Theme.TextDim);
        for (int i = 0; i < Amounts.Length; i++)
        {
            // Each button sits at gx plus i times (bw + 6 scaled px), and the chosen index gets
            // the accent edge.
            if (ui.Button($"trade.amount.{i}", new(gx + i * (bw + 6f * sc), y, bw, bh), Loc.T(Amounts[i].Text),
                    small, 4f * sc, edge: i == _amount ? Theme.Accent : null))
            {
                _amount = i;
            }
        }

        // The whole-hold sale shares the quantity row, right-aligned to the panel's inner edge.
        DrawSellAll(ui, small, online, r.Right - pad, y, bh);

        y += bh + 8f * sc;
        // A changed filter sends the list back to the first page.
        if (PanelChrome.Filter(ui, "trade.filter", new(r.X + pad, y, MathF.Min(360f * sc, r.W - 2 * pad), small.LineHeight + 8f * sc),
                               small, ref _filter))
        {
            _page = 0;
        }

        y += PanelChrome.FilterHeight(ui, small) + 6f * sc;
        // An empty array when there is no view, so the width formulas fall back to their headers
        // and floors.
        MarketLine[] lines = view?.Lines ?? [];

        // Five columns, commodity, in hold, buy at, sell at, demand, sized to what they
        // show, the commodity widest.
        float s = 14f * sc;
        // Each column is the wider of a scaled floor and its widest content plus the gap s. The
        // hold column measures against the sample "999.9 t".
        float holdW = MathF.Max(80f * sc, MathF.Max(small.Measure(Loc.T("In hold")), body.Measure("999.9 t")) + s);
        float buyW = MathF.Max(
            90f * sc,
            MathF.Max(
                small.Measure(Loc.T("Buy at")),
                lines.Length == 0 ? 0f : lines.Max(l => body.Measure(AskLabel(l)))) + s);
        float sellW = MathF.Max(
            90f * sc,
            MathF.Max(
                small.Measure(Loc.T("Sell at")),
                lines.Length == 0 ? 0f : lines.Max(l => body.Measure($"{l.Bid:N0}/u"))) + s);
        // The demand column fits the 70 px meter, a 6 px gap and the trend arrow, or its header if
        // wider.
        float demandColW = MathF.Max(small.Measure(Loc.T("Demand")), 70f * sc + 6f * sc + small.Measure("^")) + s;
        float right = r.Right - pad - 150f * sc; // the buy, sell and alert buttons sit from here
        float x = r.X + pad;
        // The name column gets what is left before the buttons, clamped between 120 and 230 scaled
        // px. It stays at 120 even when less remains.
        float nameW = MathF.Max(120f * sc, MathF.Min(230f * sc, right - x - holdW - buyW - sellW - demandColW));
        float hx = x + nameW;
        float bx = hx + holdW;
        float sx = bx + buyW;
        float nx = sx + sellW;
        ui.Label(small, x, y, Loc.T("Commodity"), Theme.TextDim);
        ui.Label(small, hx, y, Loc.T("In hold"), Theme.TextDim);
        ui.Label(small, bx, y, Loc.T("Buy at"), Theme.TextDim);
        ui.Label(small, sx, y, Loc.T("Sell at"), Theme.TextDim);
        ui.Label(small, nx, y, Loc.T("Demand"), Theme.TextDim);
        y += small.LineHeight + 6f * sc;
        // The last line of the panel is kept for the status text.
        float bottom = r.Bottom - pad - small.LineHeight;

        // The alert row takes 40 scaled px above the status line, but only while a commodity is
        // watched and the alert board has loaded.
        bool alerting = _watch is not null && view is not null && online.Alerts is not null;
        float watchTop = bottom - 40f * sc;
        float listBottom = alerting ? watchTop : bottom;

        // This runs only when a view exists. Without prices, the pick is kept until they arrive.
        if (_picked is not null && view is not null && view.Lines.All(l => l.Commodity != _picked))
        {
            // A freshened price list can drop the commodity it pointed at.
            _picked = null;
        }

        // A row with its Variant set gets a third line in the detail pane.
        bool variant = _picked is not null
                       && view?.Lines.FirstOrDefault(l => l.Commodity == _picked)?.Variant is { Length: > 0 };
        // The detail pane is two rows tall, or three with a variant, plus 10 px. It is carved from
        // the bottom of the list, above any alert row.
        float detailH = _picked is not null && view is not null
            ? (variant ? 3 : 2) * Em.Row(ui, small, 28f, padPx: 8f) + 10f * sc
            : 0f;
        float detailTop = listBottom - detailH - 4f * sc;
        if (detailH > 0) listBottom = detailTop;

        // Rows per page never drops below 1, even when the space left is zero or negative.
        int perPage = Math.Max(1, (int)((listBottom - 8f * sc - y) / row));

        if (view is not null)
        {
            MarketLine[] matching = [.. view.Lines.Where(l => PanelChrome.Matches(_filter, [GameClient.ItemName(l.Commodity)]))];
            // Lines with no ask and no bid fall into none of the three groups and are never
            // listed.
            MarketLine[] forSale = [.. matching.Where(l => l.Ask > 0)];

            // What the station buys and does not sell, split by whether it goes through the back room.
            IReadOnlySet<string> backRoom = online.BackRoom ?? new HashSet<string>();
            MarketLine[] standing = [.. matching.Where(l => l.Ask <= 0 && l.Bid > 0 && !backRoom.Contains(l.Commodity))];
            MarketLine[] grey = [.. matching.Where(l => l.Ask <= 0 && l.Bid > 0 && backRoom.Contains(l.Commodity))];
            // Each row is either a line, or a header with a null Line and a Group caption. Toggle
            // marks the Buying header as a clickable button.
            List<(MarketLine? Line, string Group, bool Toggle)> rows = [];
            if (forSale.Length > 0)
            {
                rows.Add((null, Loc.F("For sale here ({0})", forSale.Length), false));
            }

            rows.AddRange(forSale.Select(l => ((MarketLine?)l, "", false)));
            if (standing.Length > 0)
            {
                // The Buying header is added even when collapsed, so it stays visible to reopen
                // the group, and it still counts the hidden lines.
                rows.Add((null, _buyingOpen
                            ? Loc.F("Buying ({0})  -  hide", standing.Length)
                            : Loc.F("Buying ({0})  -  show", standing.Length), true));
            }

            if (_buyingOpen)
            {
                rows.AddRange(standing.Select(l => ((MarketLine?)l, "", false)));
            }

            if (grey.Length > 0)
            {
                rows.Add((null, Loc.F("Back room ({0})  -  customs watch busy rooms", grey.Length), false));
            }

            rows.AddRange(grey.Select(l => ((MarketLine?)l, "", false)));
            // Ceiling division: 23 rows at 10 per page gives 3 pages. 0 rows gives 0 pages, and
            // the clamp then holds the page at 0.
            int pages = (rows.Count + perPage - 1) / perPage;
            _page = Math.Clamp(_page, 0, Math.Max(0, pages - 1));
            // Free tonnes in the hold, never below zero.
            double room = Math.Max(0, capacity - held);
            // Headers take up slots on a page just like commodity lines.
            foreach ((MarketLine? line, string group, bool toggle) in rows.Skip(_page * perPage).Take(perPage))
            {
                if (line is null)
                {
                    if (toggle)
                    {
                        if (ui.Button(
                                "trade.buying.toggle",
                                new(x, y + 3f * sc, small.Measure(group) + 24f * sc, row - 6f * sc),
                                group,
                                small,
                                4f * sc))
                        {
                            _buyingOpen = !_buyingOpen;
                        }
                    }
                    else
                    {
                        ui.Label(small, x, y + (row - small.LineHeight) / 2f, group, Theme.Accent);
                    }

                    // Headers advance by a full row, the same as lines, so the per-page count
                    // stays true.
                    y += row;

                    continue;
                }

                string cname = cat.Find(line.Commodity)?.Name ?? line.Commodity;
                // Tonnes of this commodity already in the hold, 0 if none.
                double have = view.Hold.FirstOrDefault(l => l.Commodity == line.Commodity)?.Tonnes ?? 0;
                float mid = y + (row - body.LineHeight) / 2f;
                // The clickable row area covers the name and hold columns and stops 8 scaled px
                // short of the buy column.
                UiRect rowRect = new(x - 4f * sc, y + 1f * sc, bx - 8f * sc - (x - 4f * sc), row - 2f * sc);
                // The picked row keeps an accent tint. Other rows only highlight while hovered.
                if (_picked == line.Commodity)
                {
                    ui.Draw.RoundRect(
                        rowRect,
                        3f * sc,
                        DrawList.WithAlpha(Theme.Accent, 0.15f));
                }
                else if (ui.Hovered(rowRect))
                {
                    ui.Draw.RoundRect(rowRect, 3f * sc, Theme.Button);
                }

                if (ui.Named(Loc.F("More about {0}", Loc.Name(cname)))
                      .ClickArea($"trade.pick.{line.Commodity}", rowRect))
                {
                    // A second click on the picked row closes the detail pane.
                    _picked = _picked == line.Commodity ? null : line.Commodity;
                }

                // Variant: shown beside the name in the accent.
                string label = line.Variant.Length > 0 ? $"{Loc.Name(cname)} · {line.Variant}" : cname;
                ItemIcons.Label(
                    ui,
                    body,
                    x,
                    mid,
                    line.Commodity,
                    Hud.Fit(body, label, hx - x - 8f * sc - ItemIcons.Indent(ui, body)),
                    line.Variant.Length > 0 ? Theme.Accent : Theme.Text);

                // Held in units for data, in tonnes for the rest.
                double? units = ScienceTexts.Units(line.Commodity, have);
                // Commodities that ScienceTexts counts in units show units; everything else shows
                // tonnes, with "-" when none is held.
                ui.Label(
                    body,
                    hx,
                    mid,
                    have <= 0
                        ? "-"
                        : units is { } u
                            ? Loc.F("{0:0} u", u)
                            : Loc.F("{0:0.0} t", have),
                    have > 0 ? Theme.Text : Theme.TextDim);
                ui.Label(body, bx, mid, AskLabel(line), line.Ask > 0 ? Theme.Text : Theme.TextDim);

                // Data is shown per unit rather than at the bundle an order quotes in.
                ui.Label(
                    body,
                    sx,
                    mid,
                    line.Bid <= 0
                        ? "-"
                        : ScienceTexts.Units(line.Commodity, 1) is { } per
                            ? Loc.F("{0:N0}/u", line.Bid / per)
                            : $"{line.Bid:N0}",
                    line.Bid > 0 ? Theme.Good : Theme.TextDim);
                // Layout of the demand column: the meter starts at nx, and its notes sit 20 scaled
                // px past the meter's end.
                const float demandW = 70f;
                float demandX = nx;
                float meterW = demandW * sc;
                float demandY = y + (row - small.LineHeight) / 2f;
                // Flagged as short only when demand is above 1.005. For example, 1.23 reads "short
                // +23%".
                string? shortNote = line.Demand > 1.005
                    ? Loc.F("short +{0:0}%", (line.Demand - 1) * 100)
                    : null;
                if (line.Bid <= 0 && line.Ask > 0 && shortNote is not null)
                {
                    // Only sold here: the short note reads where the meter would be.
                    ui.Label(small, demandX, demandY, shortNote, Theme.Fuel);
                    // This arrow's colours are the reverse of the sell-side arrow drawn beside the
                    // meter.
                    if (line.Trend != 0)
                    {
                        ui.Label(
                            small,
                            demandX + small.Measure(shortNote) + 6f * sc,
                            demandY,
                            line.Trend < 0 ? "v" : "^",
                            line.Trend < 0 ? Theme.Good : Theme.Hostile);
                    }
                }

                // On a line the station buys, the short note takes the slot right of the meter
                // only when no load note and no daily-room note will claim that same slot.
                if (line.Bid > 0 && shortNote is not null && line.LoadPush <= 0.0005 && line.Room < 0)
                {
                    ui.Label(small, demandX + meterW + 20f * sc, demandY, shortNote, Theme.Fuel);
                }

                // Meter colour: above 0.7 is Good, above 0.5 is Fuel, otherwise Hostile. For
                // example, 0.6 draws in Fuel.
                if (line.Bid > 0)
                {
                    ui.Meter(
                        new(demandX, y + row / 2f - 3f * sc, meterW, 6f * sc),
                        line.Demand,
                        line.Demand > 0.7 ? Theme.Good : line.Demand > 0.5 ? Theme.Fuel : Theme.Hostile);

                    // The price trend as a movement arrow beside the meter.
                    string arrow = line.Trend < 0 ? "v" : line.Trend > 0 ? "^" : "";
                    ui.Label(
                        small,
                        demandX + meterW + 6f * sc,
                        y + (row - small.LineHeight) / 2f,
                        arrow,
                        line.Trend < 0 ? Theme.Hostile : Theme.Good);

                    // The load squeeze riding what you sell.
                    if (line.LoadPush > 0.0005)
                    {
                        ui.Label(
                            small,
                            demandX + meterW + 20f * sc,
                            y + (row - small.LineHeight) / 2f,
                            Loc.F("load −{0:0}%", line.LoadPush * 100),
                            Theme.Fuel);
                    }

                    // How many units the port will still take today, where it caps them.
                    if (line.Room >= 0 && ScienceTexts.Units(line.Commodity, line.Room) is { } takes)
                    {
                        ui.Label(
                            small,
                            demandX + meterW + 20f * sc,
                            y + (row - small.LineHeight) / 2f,
                            takes >= 1 ? Loc.F("takes {0:0} u today", takes) : Loc.T("full today"),
                            takes >= 1 ? Theme.TextDim : Theme.Hostile);
                    }
                }

                // amt is infinite for "All", so the caps below decide. Example: room 12.5 t, 1000
                // Cr, ask 300 gives floor(1000 / 300 × 10) / 10 = 3.3 t, and stock 2 then cuts it
                // to 2. Unknown credits or no ask gives 0, which disables Buy.
                double amt = Amounts[_amount].Amount;

                // At most what the hold has room for, what the credits cover and what the station stocks.
                double buy = Math.Min(
                    amt,
                    Math.Min(room, line.Ask > 0 && online.Credits is { } credits ? Math.Floor(credits / line.Ask * 10) / 10 : 0));
                // A negative Stock skips the stock cap.
                if (line.Stock >= 0)
                {
                    buy = Math.Min(buy, line.Stock);
                }

                // At most what is held, and what the station still takes today.
                double sell = Math.Min(amt, have);
                // A negative Room skips the daily cap, so only the held amount and the chosen
                // amount bound the sale.
                if (line.Room >= 0)
                {
                    sell = Math.Min(sell, line.Room);
                }

                // Buy is enabled only when the line has an ask and the capped amount is positive.
                // The request carries that capped amount, not the button's nominal one.
                if (ui.Button(
                        $"trade.buy.{line.Commodity}",
                        new(right, y + 2f * sc, 70f * sc, row - 4f * sc),
                        Loc.T("Buy"),
                        small,
                        4f * sc,
                        line.Ask > 0 && buy > 0))
                {
                    requested = new TradeRequest(line.Commodity, buy, false);
                }

                if (ui.Button(
                        $"trade.sell.{line.Commodity}",
                        new(right + 78f * sc, y + 2f * sc, 70f * sc, row - 4f * sc),
                        Loc.T("Sell"),
                        small,
                        4f * sc,
                        line.Bid > 0 && sell > 0))
                {
                    // The request uses the capped sell amount, flagged as a sale.
                    requested = new TradeRequest(line.Commodity, sell, true);
                }

                // The price alert for this row's commodity at this port. Opening it picks the
                // side the station trades on and starts from near the current price.
                if (online.Alerts is { } board)
                {
                    // The row reads "Watching" when any standing alert matches this system, body
                    // and commodity.
                    bool watched = board.Alerts.Any(a => a.SystemId == view.SystemId
                                                         && a.BodyId == view.BodyId
                                                         && a.Commodity == line.Commodity);
                    if (ui.Button(
                            $"trade.watch.{line.Commodity}",
                            new(right - 84f * sc, y + 2f * sc, 78f * sc, row - 4f * sc),
                            watched ? Loc.T("Watching") : Loc.T("Alert"),
                            small,
                            4f * sc,
                            edge: watched || _watch == line.Commodity ? Theme.Accent : null))
                    {
                        // A press toggles the row open or shut, and both cases reset the side and
                        // the starting price. A bid of 200 starts an "above" alert at 220; a line
                        // that only has an ask of 300 starts "below" at 270.
                        _watch = _watch == line.Commodity ? null : line.Commodity;
                        _watchAbove = line.Bid > 0;
                        _watchPrice = (line.Bid > 0 ? Math.Round(line.Bid * 1.1) : Math.Round(line.Ask * 0.9))
                            .ToString("0", CultureInfo.InvariantCulture);
                    }
                }

                y += row;
            }

            if (_watch is not null && online.Alerts is { } wboard)
            {
                // The alert row is drawn after the list, at the band Draw reserved for it.
                DrawWatch(ui, body, small, view, wboard, new(r.X + pad, watchTop, r.W - 2 * pad, 30f * sc));
            }

            if (detailH > 0 && _picked is not null)
            {
                // The detail pane fills the space that was cut from the bottom of the list.
                DrawDetail(ui, body, small, view, new(r.X + pad, detailTop, r.W - 2 * pad, detailH));
            }

            if (pages > 1)
            {
                string previous = Loc.T("Previous");
                string next = Loc.T("Next");
                string position = Loc.F("Page {0} of {1}", _page + 1, pages);
                Pager.Draw(
                    ui,
                    "trade",
                    r.Right - pad - Pager.Width(ui, small, previous, next, position),
                    bottom - 6f * sc,
                    small,
                    previous,
                    next,
                    position,
                    ref _page,
                    pages);
            }

            // Having a view marks the market as loaded, on every frame.
            _load.Loaded();
        }
        else
        {
            // With no view, the loading or error line is drawn with a retry button, and its result
            // becomes ReloadRequested.
            ReloadRequested = _load.Draw(
                ui,
                body,
                body,
                r.X + pad,
                y,
                Loc.T("Loading market..."),
                Loc.T("Couldn't load the market, try again."),
                Loc.T("Retry loading the market"),
                "trade.retry",
                online.Receipt,
                null,
                small,
                Theme.Accent);
        }

        // The status line comes from the trade screen; Status below builds such lines.
        if (online.Status.Length > 0)
        {
            ui.Label(small, r.X + pad, bottom, online.Status, online.StatusColour);
        }

        return requested;
    }

    /// <summary>One commodity's price alert here: set a threshold either way, or remove it.</summary>
    private void DrawWatch(UiContext ui, UiFont body, UiFont small, MarketView view, PriceAlertView alerts, UiRect r)
    {
        float sc = ui.Scale;
        // Draw calls this only while _watch is set, so the null-forgiving reads hold.
        string name = Loc.Name(EconomyCatalog.Default.Find(_watch!)?.Name ?? _watch!);
        ui.Draw.Rect(r, Theme.Rgba(20, 32, 50, 160)); // a tinted surface, no named Theme token to carry the translucency
        float x = r.X + 8f * sc;
        float mid = r.Y + (r.H - small.LineHeight) / 2f;
        float ch = r.H - 6f * sc;
        float cy = r.Y + 3f * sc;
        // Close clears the watch and draws nothing more this frame.
        if (ui.Button("trade.watch.close", new(r.Right - 76f * sc, cy, 70f * sc, ch), Loc.T("Close"), small,
                      4f * sc))
        {
            _watch = null;

            return;
        }

        // An alert already standing here for this commodity replaces the editor with its
        // description and a Remove button.
        PriceAlertInfo? existing = alerts.Alerts.FirstOrDefault(
            a => a.SystemId == view.SystemId && a.BodyId == view.BodyId && a.Commodity == _watch);
        if (existing is not null)
        {
            string line = existing.Above
                ? Loc.F("{0}: alert when it pays {1:N0} Cr/t or more (now {2:N0}).", name, existing.Price, existing.Current)
                : Loc.F("{0}: alert when it sells at {1:N0} Cr/t or less (now {2:N0}).", name, existing.Price, existing.Current);
            // A triggered alert's line turns Good.
            ui.Label(small, x, mid, line, existing.Triggered ? Theme.Good : Theme.Text);
            if (ui.Button(
                    "trade.watch.remove",
                    new(r.Right - 160f * sc, cy, 78f * sc, ch),
                    Loc.T("Remove"),
                    small,
                    4f * sc))
            {
                // Remove sends the alert's id together with its side and price. The set request
                // below carries no id.
                WatchPressed = new(_watch!, existing.Above, existing.Price, existing.AlertId);
            }

            return;
        }

        // A maximum of 0 means no alerts can be set, so the editor is replaced by the skill hint.
        if (alerts.Max == 0)
        {
            ui.Label(small, x, mid, Loc.F("{0}: price alerts need the Market Watch skill.", name), Theme.TextDim);

            return;
        }

        // Label returns the drawn width, which moves x along for the controls that follow.
        x += ui.Label(small, x, mid, Loc.F("{0}: alert when it", name), Theme.Text) + 8f * sc;
        // The two side toggles: the highlighted one is the side the alert will fire on.
        foreach ((bool pays, string side) in new[] { (true, Loc.T("pays at least")), (false, Loc.T("sells at most")) })
        {
            float sideW = small.Measure(side) + 16f * sc;
            if (ui.Button($"trade.watch.side.{(pays ? "pays" : "sells")}", new(x, cy, sideW, ch),
                          side, small, 4f * sc, edge: _watchAbove == pays ? Theme.Accent : null))
            {
                _watchAbove = pays;
            }

            x += sideW + 6f * sc;
        }

        // A failed parse leaves p at 0.
        double.TryParse(_watchPrice, NumberStyles.Float, CultureInfo.InvariantCulture, out double p);
        if (ui.Named(Loc.T("Lower the alert price"))
              .Button("trade.watch.down", new(x, cy, 52f * sc, ch), Loc.T("-5%"), small, 4f * sc))
        {
            // Steps down 5% to a whole credit, never below 1. For example, 220 becomes 209.
            p = Math.Max(1, Math.Round(p * 0.95));
        }

        x += 56f * sc;
        string show = Loc.F("{0:N0} Cr/t", p);
        ui.Label(body, x, r.Y + (r.H - body.LineHeight) / 2f, show, Theme.Text);
        x += MathF.Max(body.Measure(show), 80f * sc) + 6f * sc;

        if (ui.Named(Loc.T("Raise the alert price"))
              .Button("trade.watch.up", new(x, cy, 52f * sc, ch), Loc.T("+5%"), small, 4f * sc))
        {
            // Steps up 5% the same way: 220 becomes 231.
            p = Math.Max(1, Math.Round(p * 1.05));
        }

        x += 58f * sc;
        // Written back so the next frame starts from the stepped value.
        _watchPrice = p.ToString("0", CultureInfo.InvariantCulture);

        // p is 0 only when the text did not parse, since either step keeps it at 1 or more.
        bool ok = p > 0;
        bool full = alerts.Alerts.Length >= alerts.Max; // the server caps how many may stand; say so up front
        if (ui.Button("trade.watch.set", new(x, cy, 60f * sc, ch), Loc.T("Set"), small, 4f * sc, ok && !full))
        {
            // Set is disabled once the alert count reaches the maximum.
            WatchPressed = new(_watch!, _watchAbove, p);
        }

        x += 66f * sc;
        // The counter turns Warning when the alert list is full.
        ui.Label(small, x, mid, Loc.F("{0} of {1} alerts", alerts.Alerts.Length, alerts.Max), full ? Theme.Warning : Theme.TextDim);
    }

    /// <summary>
    ///     The detail panel under the price list: one commodity's keep line, where else it
    ///     trades among the known ports, and a local specialty's line. Shown and hidden by
    ///     picking the row.
    /// </summary>
    private void DrawDetail(UiContext ui, UiFont body, UiFont small, MarketView view, UiRect r)
    {
        float sc = ui.Scale;
        // A local copy for the null check and the lookups below.
        string? id = _picked;

        if (id is null)
        {
            return;
        }

        string name = Loc.Name(EconomyCatalog.Default.Find(id)?.Name ?? id);
        ui.Draw.Rect(r, Theme.Rgba(20, 32, 50, 160)); // a tinted surface, no named Theme token to carry the translucency
        float row = Em.Row(ui, small, 28f, padPx: 8f);
        float x = r.X + 8f * sc;
        float cy = r.Y + 4f * sc;
        // The Close button is at least 70 px wide, and its width also bounds the keep reason text.
        float closeW = Em.ButtonW(ui, small, Loc.T("Close"), 70f, 20f);
        // Close clears the pick and skips the rest of the pane.
        if (ui.Button("trade.pick.close", new(r.Right - 6 * sc - closeW, cy, closeW, row), Loc.T("Close"),
                      small, 4f * sc))
        {
            _picked = null;

            return;
        }

        // The name gets at most 30% of the width, and x moves past it for the keep controls.
        x += ui.Label(body, x, cy + (row - body.LineHeight) / 2f, Hud.Fit(body, name, r.W * 0.3f), Theme.Text) + 16f * sc;

        // The keep controls; contraband is never kept on board.
        StationPrefs? prefs = Prefs;
        if (prefs is not null)
        {
            // Commodities that StationPrefs will not keep get a note instead of a stepper.
            if (!StationPrefs.Keepable(id))
            {
                ui.Label(
                    small,
                    x,
                    cy + (row - small.LineHeight) / 2f,
                    Loc.T("Contraband is never kept on board."),
                    Theme.TextDim);
            }
            else
            {
                // The stored keep is rounded to whole tonnes, and a commodity without an entry
                // reads as 0.
                int keep = (int)Math.Round(prefs.Keep.GetValueOrDefault(id));

                // The stepper runs from 0 to the hold capacity, with at least 1 as its top. It
                // returns a value only when stepped this frame.
                int? next = StationChrome.Stepper(
                    ui,
                    small,
                    "trade.keep",
                    x,
                    cy + (row - Em.Row(ui, small, 26f, padPx: 8f)) / 2f,
                    keep,
                    0,
                    (int)Math.Max(1, view.HoldCapacity),
                    Loc.T("Keep on board"),
                    keep > 0 ? Loc.F("{0} t", keep) : Loc.T("off"),
                    "minus",
                    "plus",
                    Loc.F("tonnes of {0} kept on board", name));
                if (next is { } stepped)
                {
                    prefs.SetKeep(id, stepped);
                }

                // With 12 or more kept entries and this commodity not among them, the line
                // explains that the list is full instead of describing Top up.
                string reason = prefs.Keep.Count >= 12 && keep == 0
                    ? Loc.T("the list is full")
                    : Loc.T("the docking prompt's Top up buys back to it here");
                // The reason text starts just past the stepper and is fitted to the space before
                // the Close button.
                float reasonX = x + StationChrome.StepperWidth(
                                    ui,
                                    small,
                                    keep > 0 ? Loc.F("{0} t", keep) : Loc.T("off"),
                                    Loc.T("Keep on board")) + 12f * sc;
                ui.Label(
                    small,
                    reasonX,
                    cy + (row - small.LineHeight) / 2f,
                    Hud.Fit(small, reason, r.Right - 12 * sc - closeW - reasonX),
                    Theme.TextDim);
            }
        }

        cy += row + 2f * sc;

        // Who else trades it: the cheapest and the best paying known port within reach.
        string elsewhere;
        uint elsewhereColour = Theme.TextDim;
        // Without the Elsewhere callback there is no line. With no Trade Route Planning reach, a
        // hint shows instead.
        if (Elsewhere is null)
        {
            elsewhere = "";
        }
        else if (Reach <= 0)
        {
            elsewhere = Loc.T("Trade Route Planning shows where this sells and buys best among the ports you know.");
        }
        else
        {
            // Takes the first entry of each list the callback returns, one for where it is
            // cheapest and one for where it pays best.
            KnownElsewhere.CommodityPlace? cheapest = Elsewhere(id, false).FirstOrDefault();
            KnownElsewhere.CommodityPlace? paysBest = Elsewhere(id, true).FirstOrDefault();
            List<string> bits = [];
            if (cheapest is not null)
            {
                bits.Add(Loc.F("cheapest at {0}, {1:N0} Cr/t ({2} jumps)", cheapest.Port, cheapest.Price, cheapest.Jumps));
            }

            if (paysBest is not null)
            {
                bits.Add(Loc.F("pays best at {0}, {1:N0} Cr/t ({2} jumps)", paysBest.Port, paysBest.Price, paysBest.Jumps));
            }

            // Dim when no known port trades it; plain text when at least one place was found.
            elsewhere = bits.Count == 0
                ? Loc.F("No port you know within {0} jumps trades it.", Reach)
                : Loc.F("Known within {0} jumps: {1} (last known).", Reach, string.Join("  ·  ", bits));
            elsewhereColour = bits.Count == 0 ? Theme.TextDim : Theme.Text;
        }

        if (elsewhere.Length > 0)
        {
            ui.Label(
                small,
                r.X + 8 * sc,
                cy + (row - small.LineHeight) / 2f,
                Hud.Fit(small, elsewhere, r.W - 16 * sc),
                elsewhereColour);
        }

        // A local-specialty listing shows its icon and flavour line.
        MarketLine? listing = view.Lines.FirstOrDefault(l => l.Commodity == id);
        // The third row appears only for a variant. This matches the pane height Draw reserved for
        // it.
        if (listing?.Variant is { Length: > 0 })
        {
            cy += row;

            // The icon is drawn only when GameArt has one for the listing's formation; the text is
            // indented either way.
            string? specialtyIcon = GameArt.SpecialtyIcon(listing.Formation);
            if (specialtyIcon is not null)
            {
                ItemIcons.DrawFile(
                    ui.Draw,
                    specialtyIcon,
                    r.X + 8f * sc,
                    cy + (row - small.LineHeight) / 2f,
                    small.LineHeight);
            }

            ui.Label(
                small,
                r.X + 8f * sc + small.LineHeight + 6f * sc,
                cy + (row - small.LineHeight) / 2f,
                Hud.Fit(
                    small,
                    Loc.F("Local specialty, {0}: {1}", listing.Variant, listing.Standout),
                    r.W - 28 * sc - small.LineHeight),
                Theme.Accent);
        }
    }

    /// <summary>
    /// The language line for a market panel, or none when the station shows the full
    /// list: "basic list only" with the locked reason, or, when your own speaking
    /// lowered the asking price, the discount.
    /// Returns the flag for its colour (true warns).
    /// </summary>
    public static (string Line, bool Seller)? LanguageLine(MarketView view) =>
        view.BasicListOnly
            ? (view.LockReason.Length > 0
                ? Loc.F("Basic list only: {0}", view.LockReason)
                : Loc.T("Basic list only: you do not speak their language well enough yet"), true)
            : view.SpeakerDiscount > 0
                ? (Loc.F("You speak their language: {0:P0} off purchases, in the prices shown", view.SpeakerDiscount), false)
                : null;

    /// <summary>One alert's line: a price crossing the threshold either way, or a listing undercut.</summary>
    public static string NoticeText(PriceAlertNotice n)
    {
        // Falls back to the raw commodity id when the catalog has no entry.
        string name = Loc.Name(EconomyCatalog.Default.Find(n.Commodity)?.Name ?? n.Commodity);

        // Undercut is tested first, so a listing undercut reads that way whatever its side.
        return n.Undercut
            ? Loc.F("Market Watch: your {0} listing at {1} ({2:N0} Cr/t) was undercut at {3:N0} Cr/t.", name, n.Station, n.Price, n.Current)
            : n.Above
                ? Loc.F("Market Watch: {0} at {1} now pays {2:N0} Cr/t (your alert: {3:N0}).", name, n.Station, n.Current, n.Price)
                : Loc.F("Market Watch: {0} at {1} now sells at {2:N0} Cr/t (your alert: {3:N0}).", name, n.Station, n.Current, n.Price);
    }

    /// <summary>
    ///     The line under the prices: a refusal from the server, or what the last trade did.
    /// </summary>
    public static (string Line, uint Colour) Status(ReasonCode refused, TradeResult? last)
    {
        EconomyCatalog cat = EconomyCatalog.Default;

        // Codes this panel phrases itself are listed here; any other code goes to ReasonText.Of.
        string refusal = refused switch
        {
            ReasonCode.None => "",
            ReasonCode.NoFunds => Loc.T("Not enough credits."),
            ReasonCode.NoCargoSpace => Loc.T("Not enough room in the hold."),
            ReasonCode.CommodityUnavailable => Loc.T("Not enough of that to trade."),
            ReasonCode.NotDocked => Loc.T("You must be docked to trade."),
            ReasonCode.NoMarket => Loc.T("There is no market here."),
            ReasonCode.PriceChanged => Loc.T("The price moved; try again."),
            ReasonCode.Busy => Loc.T("The last trade is still being recorded."),
            ReasonCode.ScienceCategoryFilled => Loc.T("This station has bought all the data of that kind it wants today."),
            ReasonCode.ScienceSkillRequired => Loc.T("Selling data to science stations needs Data Brokering 1."),
            _ => ReasonText.Of(refused)
        };

        // A refusal takes precedence over the last trade's result.
        if (refusal.Length > 0)
        {
            return (refusal, Theme.Hostile);
        }

        // With no refusal and no trade yet, the line is empty.
        if (last is null)
        {
            return ("", Theme.TextDim);
        }

        TradeResult r = last;

        string cname = cat.Find(r.Commodity)?.Name ?? r.Commodity;

        // Commodities ScienceTexts counts in units report units, sales with their fee. Buy lines
        // print the negated Credits.
        if (ScienceTexts.Units(r.Commodity, r.Tonnes) is { } units)
        {
            double qty = units;

            return r.Sell
                ? (Loc.F("Sold {0:0} units of {1} for {2:N0} Cr (fee {3:N0} Cr).", qty, cname, r.Credits, r.Fee), Theme.Good)
                : (Loc.F("Bought {0:0} units of {1} for {2:N0} Cr.", qty, cname, -r.Credits), Theme.Text);
        }

        // Everything else reports tonnes to one decimal. A sale shows in Good, a purchase in plain
        // text.
        return r.Sell
            ? (Loc.F(
                   "Sold {0:0.0} t of {1} for {2:N0} Cr (fee {3:N0} Cr).",
                   r.Tonnes,
                   cname,
                   r.Credits,
                   r.Fee), Theme.Good)
            : (Loc.F(
                   "Bought {0:0.0} t of {1} for {2:N0} Cr.",
                   r.Tonnes,
                   cname,
                   -r.Credits), Theme.Text);
    }

    /// <summary>
    /// "-" when the station does not sell the line. Otherwise the ask, followed by the stock in
    /// tonnes when Stock is not negative; an ask of 1250 with a stock of 4 reads "1,250 (4 t)" in a
    /// comma-grouping culture.
    /// </summary>
    internal static string AskLabel(MarketLine line) =>
        line.Ask <= 0 ? "-" : $"{line.Ask:N0}" + (line.Stock >= 0 ? Loc.F(" ({0:0} t)", line.Stock) : "");
}
