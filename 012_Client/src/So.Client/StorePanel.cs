using System.Diagnostics;
using So.ClientCore;
using So.Contracts;
using So.Patcher;
using So.Sim.Fitting;
using So.UI;
using UiRect = So.UI.UiRect;

namespace So.Client;

/// <summary>The in-game store: lists the skins on sale, buys one, and shows
/// the status of the order for it. A view onto the last
/// <see cref="StoreView"/> the server pushed, which <see cref="GameClient"/>
/// holds.</summary>
internal sealed class StorePanel : IFullPanel
{
    public bool Open { get; private set; }

    /// <summary>What the Preview window is showing: the item's hull type,
    /// asset id and slot, while a skin is selected.</summary>
    public (string HullType, string AssetRef, string Slot)? Preview { get; private set; }

    private string? _selected;
    /// <summary>The order <see cref="_selected"/> is showing, so its status
    /// keeps updating after the pilot has pressed Buy.</summary>
    private Guid _order;
    /// <summary>The last command sent from this panel. Only an answer to this
    /// very command counts as a refusal, so nothing is said before the pilot
    /// has sent anything.</summary>
    private Guid _sent;
    /// <summary>Which item <see cref="_sent"/> was sent for, so a refusal only
    /// shows under that item.</summary>
    private string _sentFor = "";

    /// <summary>The store's virtualised item list: only the rows on screen
    /// are arranged, however long it grows.</summary>
    private readonly ScrollList _list = new();
    private StoreShow _show;

    /// <summary>The kind of item the store was opened on; null lists every
    /// kind.</summary>
    public string? Section { get; private set; }

    /// <summary>The hull the Ship tab is dressing, kept so switching there
    /// from another tab does not reset it.</summary>
    private string? _hull;
    /// <summary>The kind the tab is filtered to, an index into the list in
    /// use: -1 is every kind in it.</summary>
    private int _group = -1;

    /// <summary>Keys every loading indicator in this panel (catalogue, per-ship
    /// skins, receipt poll) so they spin in lockstep across frames.</summary>
    private readonly LoadingState _load = new();

    /// <summary>Builds one hull's pose for the previews. The default fits the
    /// hull with no kits.</summary>
    public Func<string, HullFit> FitOf { get; set; } =
        hull => StoreFilters.FitOf(hull, ModuleKits.Empty);

    /// <summary>Each hull's pose, kept from when the store was opened: every
    /// item of a hull shades with it, so it is built once rather than for
    /// each button.</summary>
    private readonly Dictionary<string, HullFit> _fits = new(StringComparer.Ordinal);

    /// <summary>A hull's pose, shared by every item of that hull.</summary>
    private HullFit Fit(string hull) =>
        _fits.TryGetValue(hull, out var fit) ? fit : _fits[hull] = FitOf(hull);

    public void Show(GameClient online, string? section = null)
    {
        Open = true;
        Section = section;
        // Opening on a kind drops the old selection, so the first item of that kind is picked.
        if (section != null) _selected = null;
        _list.Reset();
        _fits.Clear();
        online.QueryStore("");
        _load.Asked(default);
        // The fleet is asked for only while it is missing, so reopening the store does not query
        // it again.
        if (online.Fleet == null) online.QueryFleet();
    }

    /// <summary>The items of one kind. No kind means every item.</summary>
    public static StoreItemInfo[] InSection(StoreItemInfo[] items, string? section) =>
        section == null ? items : [.. items.Where(i => i.Slot == section)];

    public void Close() { Open = false; Preview = null; }

    /// <summary>The panel shell's close: the same as <see cref="Close"/>.</summary>
    void IFullPanel.Close(UiContext ui) => Close();

    private static void OpenLink(string url)
    {
        if (!LinkPolicy.IsAllowed(url)) return;   // never hand the OS a shell prefix
        // A browser that cannot be started is logged rather than thrown, so the frame drawing the
        // store goes on.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Console.WriteLine($"Store: could not open the browser: {ex.Message}"); }
    }

    /// <summary>The provider that spends the pilot's Something Online balance.</summary>
    public const string CreditProvider = "credit";

    /// <summary>
    /// Cents are divided as decimal, so no float rounding creeps in, and the invariant culture
    /// keeps the separators fixed. 123450 cents shows as "$1,234.50" in USD and "1,234.50 EUR"
    /// otherwise.
    /// </summary>
    public static string Price(long cents, string currency) => currency == "USD"
        ? (cents / 100m).ToString("$#,0.00", System.Globalization.CultureInfo.InvariantCulture)
        : (cents / 100m).ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + currency;

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online)
    {
        if (!Open) return;

        float u = ui.Scale;
        float pad = 16f * u;
        float panelW = MathF.Min(580f * u, ui.Width * 0.46f);
        var section = HudChrome.SidePanel(ui, panelW);
        using var window = PanelChrome.Window(ui, "store", ref section, title, pad);
        var head = PanelChrome.Begin(ui, section, title, body,
            Loc.T("Store"), "store", pad);
        if (head.Closed) Close();
        PanelChrome.Hint(ui, ref head, small);

        float x = section.X + pad;
        float y = head.Below + 2f * u;

        ui.Label(small, x, y,
            Loc.T("Skins are cosmetic only. Each fits one hull type, guns and mounts included, and is yours on every character."),
            Theme.TextDim);
        y += small.LineHeight + 10f * u;

        var catalogue = online.StoreCatalogue;
        if (catalogue == null)
        {
            if (_load.Draw(ui, body, small, x, y, Loc.T("Loading the store…"),
                Loc.T("Couldn't load the store, try again."),
                Loc.T("Retry loading the store"), "store.retry"))
            { online.QueryStore(""); _load.Asked(); }
            // Nothing below is drawn until a catalogue exists.
            return;
        }
        _load.Loaded();

        // A negative balance hides the balance line and the top-up button.
        if (catalogue.Provider == CreditProvider && catalogue.BalanceCents >= 0)
        {
            string balance = Loc.F("Your Something Online balance: {0}",
                Price(catalogue.BalanceCents, "USD"));
            ui.Label(body, x, y, balance, Theme.Accent);
            // The link is checked here to hide the button, and again in OpenLink before it is
            // opened.
            if (LinkPolicy.IsAllowed(catalogue.TopUpUrl))
            {
                string topUp = Loc.T("Add balance");
                float w = small.Measure(topUp) + 20f * u;
                if (ui.Named(Loc.T("Add balance on somethingonline.com")).Button(
                    "store.topup", new UiRect(x + body.Measure(balance) + 12f * u,
                    y - 2f * u, w, small.LineHeight + 8f * u), topUp, small, 5f * u, true))
                    OpenLink(catalogue.TopUpUrl);
            }
            y += body.LineHeight + 8f * u;
        }

        // Only the item list is narrowed; the provider, balance and hold time carry over
        // unchanged.
        var all = catalogue with { Items = InSection(catalogue.Items, Section) };
        if (Section != null)
        {
            string showAll = Loc.T("All items");
            float w = small.Measure(showAll) + 20f * u;
            if (ui.Named(Loc.T("Show every item")).Button("store.all",
                new UiRect(section.X + pad + title.Measure(Loc.T("Store")) + 14f * u,
                    section.Y + pad, w, small.LineHeight + 8f * u),
                showAll, small, 5f * u, true))
            { Section = null; _selected = null; }

            // With a kind chosen, an empty kind stops here before the general empty message.
            // Preview is cleared so the hangar shows nothing stale.
            if (all.Items.Length == 0)
            {
                ui.Label(body, x, y, Loc.T("No backdrops on sale right now."), Theme.TextDim);
                Preview = null;
                return;
            }
        }
        if (all.Items.Length == 0)
        {
            ui.Label(body, x, y, Loc.T("Nothing on sale for the ships you have met yet."), Theme.TextDim);
            y += body.LineHeight + 4f * u;
            ui.Label(small, x, y,
                Loc.T("Skins appear once you have seen or scanned their hull type in space."), Theme.TextDim);
            Preview = null;
            return;
        }

        // The pilot's own hull is what the "my ship" filter and the first
        // picked hull work from.
        string? flown = online.Welcome == null
            || online.OwnFit.Hull.Id is not { Length: > 0 } id
            ? null
            : SkinArt.Of(id);
        var owned = LooksPanel.OwnedHulls(online);
        var ownedHulls = StoreFilters.Hulls(all.Items, owned);
        // The Ship tab re-picks its hull when none is set or the set one is no longer listed. It
        // prefers the flown hull, else the first listed. With no hulls listed it stays null and
        // the empty text says so.
        if (_show == StoreShow.Ship
            && (_hull == null || !ownedHulls.Contains(_hull)))
            _hull = flown != null && ownedHulls.Contains(flown)
                ? flown : ownedHulls.FirstOrDefault();

        // The shows the store can list.
        float tabH = MathF.Round(body.LineHeight + 10f * u);
        float tx = x;
        for (int i = 0; i < StoreFilters.Shows.Length; i++)
        {
            string label = Loc.T(StoreFilters.Shows[i]);
            float tabW = MathF.Round(body.Measure(label) + 24f * u);
            if (ui.Named(Loc.F("Show {0}", label)).Button($"store.show.{i}",
                new UiRect(tx, y, tabW, tabH), label, body, 5f * u,
                edge: (int)_show == i ? Theme.Accent : null))
            { _show = (StoreShow)i; _group = -1; _list.Reset(); }
            tx += tabW + 6f * u;
        }

        // The items the pilot's orders hold or have been granted.
        var taken = online.Orders.Values.Where(o =>
            o.Status is StoreOrderStatus.Held or StoreOrderStatus.Paid)
            .Select(o => o.ItemId).ToHashSet(StringComparer.Ordinal);
        // One rule for which skins a show holds, shared with the kind chips
        // below.
        var items = StoreFilters.Apply(all.Items, _show,
            [.. owned.Select(Fit)], _hull == null ? null : Fit(_hull), -1, flown, taken);

        // The kinds in the show, ship ones grouped the way the Looks tabs
        // group them; everything else keeps its own kind.
        var kinds = StoreFilters.Groups(items, flown);
        // A kind that is not in the current show falls back to every kind.
        if (_group >= 0 && !kinds.Contains(_group)) _group = -1;
        string pickKind = _group < 0 ? Loc.T("Every kind") : Loc.T(LooksPanel.Groups[_group]);
        float kindW = MathF.Round(MathF.Max(body.Measure(Loc.T("Every kind")),
            body.Measure(pickKind)) + 24f * u);
        // The kind button appears only when there is more than one kind to step through and it
        // fits right of the show tabs.
        if (kinds.Count > 1 && tx + kindW <= section.Right - pad)
        {
            if (ui.Named(Loc.F("Kind: {0}. Next kind", pickKind)).Button(
                "store.kind", new UiRect(section.Right - pad - kindW, y, kindW, tabH),
                pickKind, body, 5f * u, true,
                _group < 0 ? null : Theme.Accent))
            { int at = kinds.IndexOf(_group); _group = at + 1 < kinds.Count ? kinds[at + 1] : -1; _list.Reset(); }
        }

        y += tabH + 8f * u;

        // The ship picker, Ship tab only.
        if (_show == StoreShow.Ship && _hull != null)
        {
            float navW = MathF.Round(tabH * 1.4f);
            // _hull is in ownedHulls on the Ship tab, so at is never -1 here. The picks wrap: with
            // 3 hulls, previous from 0 is (0 - 1 + 3) % 3 = 2.
            int at = ownedHulls.IndexOf(_hull);
            if (ui.Named(Loc.T("Previous ship")).Button("store.hull.prev",
                new UiRect(x, y, navW, tabH), "<", body, 5f * u, ownedHulls.Count > 1))
            { _hull = ownedHulls[(at - 1 + ownedHulls.Count) % ownedHulls.Count]; _list.Reset(); }
            if (ui.Named(Loc.T("Next ship")).Button("store.hull.next",
                new UiRect(section.Right - pad - navW, y, navW, tabH), ">", body, 5f * u, ownedHulls.Count > 1))
            { _hull = ownedHulls[(at + 1) % ownedHulls.Count]; _list.Reset(); }
            string shown = StoreFilters.HullName(_hull) + (owned.Contains(_hull) ? Loc.T("  ·  yours") : "");
            // The width between the two arrow buttons; the hull name is shortened to fit and
            // centred in it.
            float mid = section.W - pad * 2 - navW * 2 - 20f * u;
            string fitted = Hud.Fit(body, shown, mid);
            ui.Label(body, x + navW + 10f * u + (mid - body.Measure(fitted)) / 2f,
                y + (tabH - body.LineHeight) / 2f, fitted, Theme.Text);
            y += tabH + 8f * u;
        }

        // Only the chosen kind stays in the list.
        if (_group >= 0)
            items = [.. items.Where(i => LooksPanel.GroupOf(i.HullType, i.Slot, flown) == _group)];

        if (items.Count == 0)
        {
            ui.Label(body, x, y,
                _show == StoreShow.Mine ? Loc.T("Nothing on sale for the ships you own yet.")
                : _show == StoreShow.Ship ? (_hull == null ? Loc.T("No ships to pick yet.")
                    : Loc.T("Nothing on sale for this ship yet."))
                : Loc.T("Everything on sale is sold.")
                , Theme.TextDim);
            Preview = null;
            return;
        }
        float rowH = MathF.Round(body.LineHeight + small.LineHeight + 16f * u);
        // The space under the list reserved for the details and buy panel: room for the preview
        // note lines or three rows, whichever is taller, plus the title and two button lines.
        float previewH = MathF.Round(120f * u + MathF.Max(small.LineHeight * 4f + 8f * u, rowH * 3f)
            + small.LineHeight + 20f * u + 2f * (small.LineHeight + 12f * u));
        float detailsTop = section.Bottom - pad - previewH;
        // The list keeps at least one row of height even when the details would crowd it out.
        var rows = new UiRect(section.X, y, section.W, MathF.Max(rowH, detailsTop - y));
        // Begin gives the scrolled top of the content, so each row's y starts from it.
        float contentH = _list.Begin(ui, rows, items.Count * rowH);
        foreach (var item in items)
        {
            var row = new UiRect(x, contentH, section.W - pad * 2, rowH - 6f * u);
            // The row position advances before the off-screen skip, so every later row keeps its
            // place however many are skipped.
            contentH += rowH;
            if (row.Bottom < rows.Y || row.Y > rows.Bottom) continue;    // off-window rows cost nothing
            bool chosen = item.ItemId == _selected;
            // Only rows wholly inside the list are clickable. A half-scrolled row is drawn as a
            // plain panel, so no click lands on its clipped part.
            if (row.Y >= rows.Y && row.Bottom <= rows.Bottom)
            {
                if (ui.Named(item.Name).Button($"store.row.{item.ItemId}", row, "", body, 6f * u,
                    edge: chosen ? Theme.Accent : null))
                { _selected = item.ItemId; _order = Guid.Empty; }
            }
            else ui.Panel(row, 6f * u);                                   // half scrolled: hold the frame
            ui.Label(body, row.X + 10f * u, row.Y + 6f * u, item.Name, Theme.Text);
            bool spent = StoreFilters.SoldToOther(item, taken);
            string right = item.Owned ? Loc.T("Owned") : spent ? Loc.T("Sold") : Price(item.PriceCents, item.Currency);
            ui.Label(body, row.Right - 10f * u - body.Measure(right), row.Y + 6f * u, right,
                item.Owned ? Theme.Good : spent ? Theme.Warning : Theme.Text);
            // A stock of 0 shows no count, and a stock of 1 reads as one of a kind.
            string stock = item.Stock == 0 ? ""
                : spent ? (item.Stock == 1 ? Loc.T("  ·  one of a kind, owned by another pilot") : Loc.T("  ·  sold out"))
                : item.Stock == 1 ? Loc.T("  ·  one of a kind")
                : Loc.F("  ·  {0} of {1} left", item.Remaining, item.Stock);
            // The old price shows only when the current price is below the list price.
            string strike = item.PriceCents < item.ListCents ? Loc.F("  ·  was {0}", Price(item.ListCents, item.Currency)) : "";
            string featured = item.Featured ? Loc.T("Featured  ·  ") : "";
            // A bundle says what it holds; a model is an alternative hull.
            string badge = item.Slot == "bundle" ? Loc.F("bundle of {0}  ·  ", item.Parts.Length)
                : item.Slot == "model" ? Loc.T("alternate model  ·  ") : "";
            ui.Label(small, row.X + 10f * u, row.Y + 8f * u + body.LineHeight,
                Hud.Fit(small, featured + badge + item.HullType + stock + strike, row.W - 20f * u),
                spent ? Theme.Warning : Theme.TextDim);
        }
        _list.End(ui);
        // If the selected item has left the filtered list, the first one takes its place. The list
        // cannot be empty here, since an empty list returned above. The choice is written back so
        // it stays put.
        var selected = items.FirstOrDefault(i => i.ItemId == _selected) ?? items[0];
        _selected = selected.ItemId;
        Preview = (selected.HullType, selected.AssetRef, selected.Slot);
        DrawSidePreview(ui, title, body, small, new UiRect(16f * u, section.Y + 40f * u, section.X - 32f * u, section.H - 80f * u), selected, online);

        // Every command sent from here is remembered with the item it was for.
        void Send(Guid id) { _sentFor = selected.ItemId; _sent = id; }

        // Details and the buy panel sit under the selected item, inside the window.
        y = detailsTop + 8f * u;
        ui.Label(title, x, y, selected.Name, Theme.Text);
        y += title.LineHeight;
        if (selected.Description.Length > 0)
        {
            ui.Label(small, x, y, selected.Description, Theme.TextDim);
            y += small.LineHeight + 4f * u;
        }
        ui.Label(small, x, y, PreviewNote(selected), Theme.TextDim);
        y += small.LineHeight + 10f * u;

        // The order the detail panel is showing: the one under this skin, if any.
        StoreOrder? own = _order != Guid.Empty && online.Orders.TryGetValue(_order, out var tracked)
            ? tracked
            : online.LastOrder is { } fresh && fresh.ItemId == selected.ItemId ? fresh : null;
        if (own != null) _order = own.OrderId;

        float btnH = MathF.Round(body.LineHeight + 14f * u);
        var approveRect = new UiRect(x, y, 200f * u, btnH);
        var cancelRect = new UiRect(x + 210f * u, y, 160f * u, btnH);
        string status = "";

        switch (own?.Status)
        {
            case StoreOrderStatus.Held:
                // Credit and sandbox orders are approved or declined from here. Any other provider
                // is approved outside the game, so only Cancel is offered.
                if (own.Provider == CreditProvider)
                {
                    status = online.StoreCatalogue is { BalanceCents: >= 0 and var credit }
                        ? Loc.F("Held for you until {0}. Pay {1} from your balance ({2} available).",
                            Local(own.ExpiresMs), Price(own.PriceCents, own.Currency), Price(credit, "USD"))
                        : Loc.F("Held for you until {0}. Pay {1} from your Something Online balance.",
                            Local(own.ExpiresMs), Price(own.PriceCents, own.Currency));
                    if (ui.Button("store.approve", approveRect,
                        Loc.F("Pay {0}", Price(own.PriceCents, own.Currency)), body, 6f * u, edge: Theme.Accent))
                        Send(online.AuthorizeOrder(own.OrderId, true));
                    if (ui.Button("store.decline", cancelRect, Loc.T("Decline"), body, 6f * u))
                        Send(online.AuthorizeOrder(own.OrderId, false));
                }
                else if (own.Provider == "sandbox")
                {
                    status = Loc.F("Held for you until {0}. Sandbox payment: no money moves.", Local(own.ExpiresMs));
                    if (ui.Button("store.approve", approveRect,
                        Loc.F("Approve {0}", Price(own.PriceCents, own.Currency)), body, 6f * u, edge: Theme.Accent))
                        Send(online.AuthorizeOrder(own.OrderId, true));
                    if (ui.Button("store.decline", cancelRect, Loc.T("Decline"), body, 6f * u))
                        Send(online.AuthorizeOrder(own.OrderId, false));
                }
                else
                {
                    status = Loc.F("Held for you until {0}. Approve the purchase in the Steam overlay.", Local(own.ExpiresMs));
                    if (ui.Button("store.cancel", cancelRect, Loc.T("Cancel"), body, 6f * u))
                        Send(online.CancelOrder(own.OrderId));
                }
                break;
            case StoreOrderStatus.Paid:
                status = Loc.F("Yours on every character. Every {0} you own can wear it.", selected.HullType);
                // No wear button for bundles, nor once the item is already worn in its slot.
                if (selected.Slot != StoreSlots.Bundle
                    && online.WornOn(selected.HullType, selected.Slot)?.ItemId != selected.ItemId
                    && ui.Button("store.wear", approveRect, Loc.T("Wear it now"), body, 6f * u, edge: Theme.Accent))
                    Send(online.ApplySkin(selected.HullType, selected.ItemId, selected.Slot));
                break;
            default:
                // The order of these arms matters. The short-balance Failed case must come before
                // the general credit Failed case, which must come before plain Failed.
                status = own?.Status switch
                {
                    StoreOrderStatus.Failed when own.Provider == CreditProvider
                        && online.StoreCatalogue is { BalanceCents: >= 0 and var balance } && balance < own.PriceCents
                        => Loc.T("Not enough balance. Add balance on somethingonline.com, then buy it again."),
                    StoreOrderStatus.Failed when own.Provider == CreditProvider
                        => Loc.T("The payment did not go through. Nothing was taken from your balance; try again."),
                    StoreOrderStatus.Failed => Loc.T("The payment did not go through. Nothing was charged by us; try again."),
                    StoreOrderStatus.Cancelled => Loc.T("Cancelled. The skin is back on sale."),
                    StoreOrderStatus.Expired => Loc.T("The hold ran out before the payment was approved. The skin is back on sale."),
                    StoreOrderStatus.SoldOut => Loc.T("Sold out."),
                    StoreOrderStatus.AlreadyOwned => Loc.T("You own this already."),
                    StoreOrderStatus.NotAvailable => Loc.T("Not on sale right now."),
                    StoreOrderStatus.Unavailable => Loc.T("Purchases are not open on this server."),
                    _ => StoreFilters.SoldToOther(selected, taken)
                        ? (selected.Stock == 1 ? Loc.T("Sold: one of a kind, and another pilot owns it.") : Loc.T("Sold out."))
                        : catalogue.Provider.Length == 0 ? Loc.T("Purchases are not open on this server.")
                        : catalogue.Provider == CreditProvider ? Loc.F("Buy holds it for you for {0} minutes; you pay from your Something Online balance.", catalogue.HoldMinutes)
                        : Loc.F("Buy holds it for you for {0} minutes while you pay.", catalogue.HoldMinutes),
                };
                // A stock of 0 or less has no limit. Otherwise something must remain: stock 5 with
                // 0 remaining disables Buy, and stock 0 keeps it enabled. With no provider there
                // is nothing to buy through.
                bool canBuy = !selected.Owned && (selected.Stock <= 0 || selected.Remaining != 0)
                    && catalogue.Provider.Length > 0;
                if (ui.Button("store.buy", approveRect,
                    selected.Owned ? Loc.T("Owned") : StoreFilters.SoldToOther(selected, taken) ? Loc.T("Sold") : Loc.F("Buy {0}", Price(selected.PriceCents, selected.Currency)),
                    body, 6f * u, enabled: canBuy, edge: canBuy ? Theme.Accent : null))
                { _order = Guid.Empty; Send(online.Checkout(selected.ItemId)); }
                if (selected.Owned && selected.Slot != StoreSlots.Bundle
                    && online.WornOn(selected.HullType, selected.Slot)?.ItemId
                        != selected.ItemId
                    && ui.Button("store.wear", cancelRect, Loc.T("Wear it"), body, 6f * u))
                    Send(online.ApplySkin(selected.HullType, selected.ItemId, selected.Slot));
                break;
        }

        y += btnH + 8f * u;

        // A command the server has refused is reported where the pilot
        // pressed, matched by the command Guid sent for this very item.
        string? rejected = Refusal(online.StoreReceipt, _sent, _sentFor == selected.ItemId);
        ui.Label(small, x, y, rejected ?? status,
            rejected == null ? Theme.TextDim : Theme.Hostile);
    }

    /// <summary>The server's answer, if it refused this very command for this
    /// item: what the server said; otherwise null.</summary>
    public static string? Refusal(CommandReceipt? receipt, Guid sent, bool sameItem)
    {
        // An empty Guid means nothing has been sent yet. Only a refused receipt for the exact
        // command sent, and for the item now selected, yields text.
        if (!sameItem || sent == Guid.Empty || receipt is not { Accepted: false } refused
            || refused.CommandId != sent) return null;
        return ReasonText.Of(refused);
    }

    /// <summary>What the preview window says about a skin: how it looks,
    /// and how far its colours reach.</summary>
    public static string PreviewNote(StoreItemInfo item) => item.Slot switch
    {
        "frame" or "portrait_bg" =>
            Loc.T("Drawn around your portrait wherever others see it: chat, ship cards, the You screen."),
        "backdrop" =>
            Loc.T("Your hangar and dock backdrop, shown behind your ship here."),
        "hud" =>
            Loc.T("Interface colours only: the shield, hull, friend and foe colours never change."),
        _ => Loc.F("For {0}. Shown on the hull in the hangar.", item.HullType),
    };

    /// <summary>The hull a skin shows over in the hangar preview: the pilot's
    /// own for portrait, backdrop and HUD items; the item's own hull when it
    /// names a single hull; otherwise the hull the Ship tab picked, or the
    /// pilot's own. <paramref name="ownHull"/> is null with no welcome yet.</summary>
    public static string? HangarHull(string hullType, string slot,
        string? ownHull, string? pickedHull = null)
    {
        // Portrait, backdrop and HUD items follow the pilot, not a hull. An item names one hull
        // only when it is not "any", not a MarkingPeople entry and not a kit set.
        if (slot is "frame" or "portrait_bg" or "backdrop" or "hud") return ownHull;
        if (hullType != "any"
            && !MarkingPeople.All.Contains(hullType)
            && StoreSlots.KitSet(hullType) is null) return hullType;
        return pickedHull ?? ownHull;
    }

    /// <summary>The hull the Ship tab is dressing, for the hangar preview
    /// behind the Store to follow; null on every other tab, where the ship
    /// the pilot flies is the one shown.</summary>
    public string? PickedHull => _show == StoreShow.Ship ? _hull : null;

    /// <summary>Previews a skin in the space of the window to the store's
    /// right. Frames and portrait backdrops draw around a portrait of the
    /// pilot's own, so they show as the pilot would see themselves; the HUD
    /// themes reskin a mock HUD and the hangar paints its own picture.</summary>
    public static void DrawSidePreview(UiContext ui, UiFont title, UiFont body, UiFont small,
        UiRect area, StoreItemInfo item, GameClient online)
    {
        float u = ui.Scale;
        // Too little room to the store's left: no preview is drawn at all.
        if (area.W < 200f * u || area.H < 200f * u) return;

        if (item.Slot is "frame" or "portrait_bg")
        {
            // Only the slot being previewed is set; the other of frame and background is cleared,
            // so the portrait shows this item alone.
            var look = ProfileLook.Own(online.Skins) with
            {
                Frame = item.Slot == "frame" ? item.AssetRef : null,
                Background = item.Slot == "portrait_bg" ? item.AssetRef : null,
            };
            float s = MathF.Round(MathF.Min(area.W * 0.5f, MathF.Min(area.H * 0.5f, 220f * u)));
            var at = new UiRect(MathF.Round(area.X + (area.W - s) / 2f),
                MathF.Round(area.Y + (area.H - s) / 2f), s, s);
            // With no welcome yet the ship id is 0; a missing portrait is passed as an empty
            // string.
            PilotPortraits.Draw(ui.Draw, online.PortraitOf(online.Welcome?.YourShipId ?? 0) ?? "", look, at, 6f * u);
            string name = online.OwnName ?? "";
            ui.Label(body, at.X + (s - body.Measure(name)) / 2f, at.Bottom + 12f * u, name, Theme.Text);

            // The same look at chat size, where most pilots will ever see it.
            var tiny = new UiRect(at.X, at.Bottom + 20f * u + body.LineHeight, body.LineHeight, body.LineHeight);
            PilotPortraits.Draw(ui.Draw, online.PortraitOf(online.Welcome?.YourShipId ?? 0) ?? "", look, tiny, 2f * u);
            ui.Label(body, tiny.Right + 6f * u, tiny.Y, Loc.T("as on a chat line"), Theme.TextDim);
            return;
        }

        if (item.Slot == "hud"
            && HudThemes.Find(item.AssetRef) is { } hudTheme)
        {
            // Theme.Chrome is shared, so the sample swaps it in and the finally puts it back even
            // if drawing throws. Otherwise everything drawn after it would keep the previewed
            // theme.
            var previous = Theme.Chrome;
            Theme.Chrome = ClientLooks.Chrome(hudTheme);
            try
            {
                float w = MathF.Min(area.W, 420f * u);
                var frame = new UiRect(MathF.Round(area.X + (area.W - w) / 2f),
                    MathF.Round(area.Y + area.H * 0.25f), w, 220f * u);
                ui.Panel(frame, 8f * u);
                float x = frame.X + 14f * u, fy = frame.Y + 12f * u;
                ui.Label(title, x, fy, Loc.T("Brannock Relay"), Theme.Text); fy += title.LineHeight;
                ui.Label(small, x, fy, Loc.T("Docked  ·  a sample of this theme"), Theme.Accent); fy += small.LineHeight + 8f * u;
                ui.Label(small, x, fy, Loc.T("Shield, hull and the friend and foe colours stay as they are."), Theme.TextDim); fy += small.LineHeight + 6f * u;
                // Fixed sample fill levels, only to show the meter colours.
                ui.Meter(new UiRect(x, fy, w - 28f * u, 6f * u), 0.80, Theme.Shield);
                ui.Meter(new UiRect(x, fy + 10f * u, w - 28f * u, 6f * u), 0.55, Theme.Hull); fy += 26f * u;
                float bw = (w - 28f * u - 10f * u) / 3f;
                ui.Named(Loc.T("Sample button")).Button("store.theme.a", new UiRect(x, fy, bw, 30f * u), Loc.T("Trade"), body, 5f * u, edge: Theme.Accent);
                ui.Named(Loc.T("Sample button")).Button("store.theme.b", new UiRect(x + bw + 5f * u, fy, bw, 30f * u), Loc.T("Jobs"), body, 5f * u);
                ui.Named(Loc.T("Sample button")).Button("store.theme.c", new UiRect(x + 2f * (bw + 5f * u), fy, bw, 30f * u), Loc.T("Later"), body, 5f * u, enabled: false);
            }
            finally { Theme.Chrome = previous; }
        }
    }

    /// <summary>A server timestamp in the pilot's own hour and minute, which
    /// is how anyone reading "held until" reads it: the store's clock and the
    /// pilot's may not be.</summary>
    private static string Local(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
            .ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
