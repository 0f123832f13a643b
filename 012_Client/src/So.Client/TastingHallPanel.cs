/*
 * A station side panel that lists the lines a hall offers, buys them one unit at a time and
 * reports how each purchase went. Show resets the panel and asks the client for the hall. Draw
 * then hands DrawView the cached view, plus a relay that sends a one-unit buy with or without a
 * voucher. The Guid returned by the relay is kept in _buy, and a receipt counts only when its
 * CommandId matches it. Lines scroll locally with the wheel within one page, and the pager
 * callback fetches further pages by offset.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.UI;
using System.Numerics;

namespace So.Client;

/// <summary>The station's tasting hall: the lines the producers share with you, and buying from them.</summary>
internal sealed class TastingHallPanel : IFullPanel {
    public bool Open { get; private set; }
    /// <summary>
    /// Command id of the last purchase sent from this panel; Guid.Empty means none, so no receipt
    /// is shown as status.
    /// </summary>
    Guid _buy;
    string _bought = "";
    bool _boughtHull;

    /// <summary>
    /// Clearing the purchase and scroll here means a receipt left from an earlier visit is not
    /// shown again.
    /// </summary>
    public void Show(GameClient online) {
        Open = true;
        _buy = Guid.Empty;
        _bought = "";
        _scroll = 0;
        online.QueryTastingHall();
    }

    /// <summary>
    /// Opens without querying or resetting, so the panel shows whatever view the caller later
    /// passes to DrawView.
    /// </summary>
    internal void ShowForSheet() => Open = true;

    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close();

    /// <summary>The button a station carries, or null where none does.</summary>
    public static string? ButtonFor(GameClient online, uint system, uint body) {
        var view = online.TastingHall;
        // A button appears only when the cached hall view belongs to exactly this system and body.
        if (view is null || view.SystemId != system || view.BodyId != body) return null;
        return view.Stall ? Loc.T("Unshared stalls") : Loc.T("Tasting Hall");
    }

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online) {
        // The pager is captured on each draw. When DrawView is called without Draw, _page stays
        // null and no paging buttons appear.
        _page = online.QueryTastingHall;
        DrawView(ui, title, body, small, online.TastingHall, online.Credits, online.LastReceipt,
            (item, voucher) => voucher
                ? online.BuyFromHall(item, 1, useVoucher: true)
                : online.BuyFromHall(item, 1));
    }

    /// <summary>The panel itself, with the relay injected so a test can drive it.</summary>
    internal void DrawView(UiContext ui, UiFont title, UiFont body, UiFont small, TastingHallView? view,
        long? walletCredits, CommandReceipt? receipt, Func<string, bool /*voucher*/, Guid> buyLine) {
        if (!Open) return;
        float u = ui.Scale;
        float pad = 16 * u;

        // The panel is 600 px at scale, but never wider than 48% of the UI width.
        float w = MathF.Min(600 * u, ui.Width * 0.48f);
        var r = HudChrome.SidePanel(ui, w);
        using var window = PanelChrome.Window(ui, "hall", ref r, title, pad);
        var head = PanelChrome.Begin(ui, r, title, body,
            view is not null && view.Stall ? Loc.T("Unshared stalls") : Loc.T("Tasting Hall"), "hall", pad);
        if (head.Closed) Close();
        PanelChrome.Hint(ui, ref head, small);

        float x = r.X + pad, y = head.Below + 2 * u;
        if (view is null) {
            ui.Label(body, x, y, Loc.T("The hall is quiet."), Theme.TextDim);
            return;
        }
        ui.Label(small, x, y, view.Stall
            ? Loc.F("{0}  ·  outside Ossari law: no standing asked, export prices", view.Port) : Loc.F("{0}  ·  grown, never made", view.Port), Theme.Accent);
        y += small.LineHeight + 6 * u;

        foreach (var line in body.Wrap(view.Greeting, r.W - pad * 2)) {
            ui.Label(body, x, y, line, Theme.TextDim);
            y += body.LineHeight;
        }
        y += 6 * u;
        if (walletCredits is long cr)
        {
            ui.Label(small, x, y, Loc.F("Credits {0:N0}", cr), Theme.Text);
            y += small.LineHeight + 4 * u;
        }

        (string Text, uint Ink) status = _buy != Guid.Empty && receipt is not null && receipt.CommandId == _buy
            ? receipt.Accepted ? (Bought(_bought, _boughtHull), Theme.Good) : (Refusal(receipt.Reason), Theme.Warning)
            : ("", Theme.TextDim);

        // Only as many rows as the space down to the status line will
        // show, read at this window's own size, and the rest behind a
        // wheel over the list.
        float rowH = MathF.Round(body.LineHeight + 12 * u);
        float top = y;
        float bottom = r.Bottom - pad - small.LineHeight - 8 * u;
        // This is how many whole rows fit, never fewer than one. For example, 200 px of space with
        // a 32 px row gives 6.
        int shown = Math.Max(1, (int)((bottom - top) / rowH));
        var lines = view.Lines;
        var listArea = new UiRect(x, top, r.W - pad * 2, bottom - top);
        // The wheel scrolls only while the pointer is over the list. One notch up moves three rows
        // back.
        if (ui.Hovered(listArea) && ui.Wheel != 0)
            _scroll -= (int)MathF.Round(ui.Wheel * 3);
        // The scroll is kept so the last window stays full. With 10 lines and 6 shown, it ranges
        // over 0 to 4.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, lines.Length - shown));
        for (int i = _scroll; i < lines.Length && i < _scroll + shown; i++) {
            var line = lines[i];
            var row = new UiRect(x, y, r.W - pad * 2, rowH - 4 * u);
            ui.Label(small, row.X, row.Y + (row.H - small.LineHeight) / 2f, Loc.F("T{0}", line.Tier), Theme.TextDim);

            float nameX = row.X + 36 * u;
            float buyW = 92 * u;
            float voucherW = line.VoucherCovers ? 78 * u : 0;
            string priceText = Loc.F("{0:N0} Cr", line.Price);
            // Truncate the name against the measured price so the two cannot overprint.
            float available = row.Right - buyW - 10 * u - voucherW - body.Measure(priceText);
            string tagged = line.Name;
            // Each pass drops the last four characters, including any earlier ellipsis, and
            // appends a new one. It stops once the name fits or is four characters long.
            while (tagged.Length > 4 && body.Measure(tagged) > available - nameX - 8 * u)
                tagged = tagged[..^4] + "…";
            ui.Label(body, nameX, row.Y + (row.H - body.LineHeight) / 2f, tagged,
                line.Locked ? Theme.TextDim : Theme.Text);
            ui.Label(body, available, row.Y + (row.H - body.LineHeight) / 2f, priceText,
                line.Locked ? Theme.TextDim : Theme.Text);

            var buy = new UiRect(row.Right - buyW, row.Y, buyW, row.H);
            if (line.Locked) {
                // A locked line must carry Needs text, which takes the Buy slot, centred in the
                // warning colour.
                ui.Label(small, buy.X + (buy.W - small.Measure(line.Needs!)) / 2f,
                    buy.Y + (buy.H - small.LineHeight) / 2f, line.Needs!, Theme.Warning);
            } else {
                if (line.VoucherCovers) {
                    // The voucher button sits 4 px at scale left of Buy, and only lines the
                    // voucher covers get one.
                    var voucher = new UiRect(buy.X - voucherW - 4 * u, row.Y, voucherW, row.H);
                    if (ui.Named(Loc.F("Use voucher on {0}", line.Name)).Button("hall.voucher." + line.Item, voucher, Loc.T("Voucher"), small, radius: 4 * u)) {
                        _buy = buyLine(line.Item, true);
                        _bought = line.Name;
                        _boughtHull = false;
                    }
                }
                if (ui.Named(Loc.F("Buy {0}", line.Name)).Button("hall.buy." + line.Item, buy, Loc.T("Buy"), body, radius: 4 * u)) {
                    _buy = buyLine(line.Item, false);
                    _bought = line.Name;
                    // The hull flag only picks the success wording of Bought. A voucher purchase
                    // always uses the hold wording.
                    _boughtHull = Hulls.Find(line.Item) is not null;
                }
            }
            y += rowH;
        }
        if (lines.Length == 0) ui.Label(body, x, y, Loc.T("Nothing here is grown for you yet."), Theme.TextDim);

        float footer = r.Bottom - pad - small.LineHeight;
        float pageW = 72 * u;
        // Paging shows only when the server total exceeds this page. Later asks for Offset plus
        // the page length; Earlier steps back HallPage, floored at 0. For example, at Offset 256
        // with 256 lines of 600, Later asks for 512 and Earlier for 0.
        if (view.Total > lines.Length && _page is not null) {
            if (view.Offset + lines.Length < view.Total
                && ui.Named(Loc.T("Later lines")).Button("hall.page.next", new UiRect(r.Right - pad - pageW, footer - 4 * u, pageW, small.LineHeight + 8 * u), Loc.T("Later"), small, radius: 4 * u)) {
                _scroll = 0;
                _page(view.Offset + lines.Length);
            }
            if (view.Offset > 0
                && ui.Named(Loc.T("Earlier lines")).Button("hall.page.prev", new UiRect(r.Right - pad - pageW * 2 - 6 * u, footer - 4 * u, pageW, small.LineHeight + 8 * u), Loc.T("Earlier"), small, radius: 4 * u)) {
                _scroll = 0;
                _page(Math.Max(0, view.Offset - HallPage));
            }
        }
        // The footer shows the purchase status first. Otherwise it shows the overall range; for
        // example, Offset 256, scroll 3 and 6 shown out of 600 gives 260-265 of 600. Failing both,
        // it shows a local count.
        ui.Label(small, x, footer, status.Text.Length > 0 ? status.Text
            : view.Total > lines.Length ? Loc.F("{0}-{1} of {2}", view.Offset + _scroll + 1, view.Offset + Math.Min(_scroll + shown, lines.Length), view.Total)
            : lines.Length > shown ? Loc.F("{0} of {1}  ·  scroll for more", Math.Min(shown, lines.Length), lines.Length) : "", status.Ink);
    }

    /// <summary>What the buyer sees for a bought thing, by what it is: a hull
    /// waits in the fleet, anything else is <i>in the hold</i>.</summary>
    internal static string Bought(string name, bool hull)
        => hull ? Loc.F("{0} is grown and waits for you here, in your fleet.", name) : Loc.F("{0} is in your hold.", name);

    int _scroll;
    /// <summary>
    /// Step used when paging back to earlier lines.
    /// </summary>
    const int HallPage = 256;
    Func<int, Guid>? _page;

    /// <summary>
    /// Turns a refusal reason into the buyer's message. Any code not listed gets the same text as
    /// the malformed and invalid-state group.
    /// </summary>
    static string Refusal(ReasonCode reason) => reason switch {
        ReasonCode.ShareDenied => Loc.T("They do not share that with you yet."),
        ReasonCode.NotEnoughCredits => Loc.T("Not enough credits."),
        ReasonCode.HoldFull => Loc.T("No room in the hold."),
        ReasonCode.Malformed or ReasonCode.UnknownSystem or ReasonCode.InvalidState => Loc.T("The hall turns you away."),
        ReasonCode.NotDocked => Loc.T("Dock first."),
        ReasonCode.Busy => Loc.T("One moment: the hall is busy with your last order."),
        _ => Loc.T("The hall turns you away."),
    };
}
