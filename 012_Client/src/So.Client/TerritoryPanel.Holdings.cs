using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>Holdings and peoples (the Holdings row and its key): the holdings known in this system, with
/// Claim on the ones that may be claimed, your colonies and what has been said about your territory; and
/// on the Peoples page the developing worlds here (<see cref="PeoplesView"/>).</summary>
internal sealed partial class TerritoryPanel
{
    private readonly PeoplesView _peoples = new();
    /// <summary>
    /// The command id of the last Claim; only a receipt carrying it is shown.
    /// </summary>
    private Guid _claimSent;

    public bool Open { get; private set; }

    /// <summary>True while the Peoples page shows.</summary>
    public bool Peoples { get; private set; }

    /// <summary>Opens on the holdings and asks for this system's territory, colonies and peoples.</summary>
    public void Show(GameClient online)
    {
        // Every open starts on the holdings page.
        Open = true;
        Peoples = false;
        online.QueryTerritory(online.SystemId);
        online.QueryColony();
        online.QueryCivs(online.SystemId);
    }

    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close();

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online, NoticeStack notices, double now)
    {
        // The peoples' results reach the notices whether or not the page is up.
        _peoples.FeedChat(online, line => notices.Post(NoticeLevel.Info, line, now));
        if (!Open) return;
        float s = ui.Scale, pad = 18f * s;
        var r = HudChrome.FullPanel(ui, MathF.Min(900f * s, ui.Width - 32f * s), MathF.Min(620f * s, ui.Height - 96f * s));
        using var win = PanelChrome.Window(ui, "holdings", ref r, title, pad);
        var head = PanelChrome.Begin(ui, r, title, body, Loc.T("Holdings"), "holdings", pad);
        // Closing returns at once, so the rest of the panel is not drawn this frame.
        if (head.Closed) { Close(); return; }
        float tx = head.TitleRight + 18f * s, rowH = small.LineHeight + 10f * s;
        foreach (var (peoples, label) in new[] { (false, Loc.T("Holdings")), (true, Loc.T("Peoples")) })
        {
            float tw = small.Measure(label) + 24f * s;
            if (ui.Button("holdings.tab." + (peoples ? "peoples" : "holdings"), new UiRect(tx, head.Top, tw, rowH), label, small, 5f * s,
                    true, Peoples == peoples ? Theme.Accent : null))
                Peoples = peoples;
            tx += tw + 6f * s;
        }
        PanelChrome.Hint(ui, ref head, small, GameAction.Territory);
        float x = r.X + pad, y = head.Below + 12f * s, w = r.W - 2f * pad, bottom = r.Bottom - pad;
        if (Peoples)
        {
            // The docked hold is summed per item, so split stacks count as one. With no docked
            // hold it is empty.
            var hold = (online.DockedHold() ?? []).GroupBy(l => l.Item).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            _peoples.Draw(ui, body, small, online, new UiRect(x, y, w, bottom - y), hold);
            return;
        }

        // Left: the holdings here and your colonies. Right: what has been said about your territory.
        float col = (w - 16f * s) / 2f, ly = y;
        ui.Label(body, x, ly, Loc.F("In {0}", online.PlaceName(online.SystemId)), Theme.Text);
        ly += body.LineHeight + 6f * s;
        // A system with no territory view counts as having no holdings.
        var here = online.TerritoryViews.TryGetValue(online.SystemId, out var view) ? view.Holdings : [];
        if (here.Length == 0)
        {
            ui.Label(small, x, ly, Hud.Fit(small, Loc.T("No holding known in this system."), col), Theme.TextDim);
            ly += rowH;
        }
        // Only the first six holdings are listed.
        foreach (var h in here.Take(6))
        {
            string owner = h.YouOwn ? Loc.T("yours") : h.OwnerName.Length > 0 ? h.OwnerName : Loc.T("unclaimed");
            string line = Loc.F("{0}  ·  {1}", h.Name, owner);
            if (h.PlatformTiers.Length > 0) line += "  ·  " + PlatformTierText(h.PlatformTiers);
            if (h.WindowLeftSeconds > 0) line += "  ·  " + Loc.F("open for {0}", Clock(h.WindowLeftSeconds));
            // Your own holdings never show Claim.
            bool claimable = h.Claimable && !h.YouOwn;
            // Without a button, bw is zero and the line gets the whole column.
            float bw = claimable ? small.Measure(Loc.T("Claim")) + 28f * s : 0f;
            ui.Label(small, x, ly + 5f * s, Hud.Fit(small, line, col - bw - 8f * s), h.YouOwn ? Theme.Good : Theme.Text);
            if (claimable && ui.Named(Loc.F("Claim {0} for {1:0.#} {2}", h.Name, h.ClaimCost, GameClient.ItemName(h.CostItem)))
                    .Button("holdings.claim." + h.BodyId, new UiRect(x + col - bw, ly, bw, rowH), Loc.T("Claim"), small, 4f * s, true, Theme.Accent))
                _claimSent = online.Territory(TerritoryCommandCode.Claim, h.BodyId);
            ly += rowH + 2f * s;
        }
        // Empty is not a sent claim, so no receipt shows before the first Claim.
        if (online.LastReceipt is { } receipt && receipt.CommandId == _claimSent && _claimSent != Guid.Empty)
        {
            ui.Label(small, x, ly, Hud.Fit(small, receipt.Accepted ? Loc.T("Claim accepted.") : ReasonText.Of(receipt), col),
                receipt.Accepted ? Theme.Good : Theme.Warning);
            ly += rowH;
        }

        ly += 8f * s;
        ui.Label(body, x, ly, Loc.T("Colonies"), Theme.Text);
        ly += body.LineHeight + 6f * s;
        // Only the colonies you own get a card.
        var colonies = online.Colonies.Values.Where(c => c.YouOwn).ToList();
        if (colonies.Count == 0)
            ui.Label(small, x, ly, Hud.Fit(small, Loc.T("No colonies yet."), col), Theme.TextDim);
        float cardH = body.LineHeight + small.LineHeight * 5 + 22f * s;
        foreach (var c in colonies)
        {
            // Cards that would cross the panel bottom are not drawn.
            if (ly + cardH > bottom) break;
            YouPanel.DrawColonyCard(ui, body, small, c, new UiRect(x, ly, col, cardH - 6f * s), Loc.Translator);
            ly += cardH;
        }

        float rx = x + col + 16f * s, ry = y;
        ui.Label(body, rx, ry, Loc.T("Territory news"), Theme.Text);
        ry += body.LineHeight + 6f * s;
        if (online.TerritoryNotices.Count == 0)
            ui.Label(small, rx, ry, Hud.Fit(small, Loc.T("Nothing has been said about your holdings."), col), Theme.TextDim);
        // Reversed, so the last stored notice comes first; drawing stops at the panel bottom.
        foreach (var n in online.TerritoryNotices.Reverse())
        {
            if (ry + small.LineHeight > bottom) break;
            ui.Label(small, rx, ry, Hud.Fit(small, NoticeText(n), col), n.Old ? Theme.TextDim : Theme.Text);
            ry += small.LineHeight + 4f * s;
        }
    }
}
