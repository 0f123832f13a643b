/*
 * Builds the Running tab, which lists each standing activity the player has set: fleet orders,
 * supply and colony orders, shipments, workshop repeats and automatic docking chores. RunningRows
 * is a pure builder that turns client snapshots into sorted RunRow values. RunningNow caches its
 * result in _running per client and per wall-clock second, and DrawRunning draws that list as
 * scrollable cards with an optional fix button. A pressed button goes to RunFixPressed, which sets
 * _runningDirty so the next frame rebuilds at once instead of waiting for the second to change.
 */
using So.Assistant;
using So.ClientCore;
using So.Contracts;
using So.Sim.Content;
using So.Sim.Economy;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// One page for everything that runs while you are out there: fleet orders, supply orders, shipments,
/// workshop repeats and docking chores.
/// </summary>
internal sealed partial class LogisticsPanel : IFullPanel
{
    /// <summary>Every standing thing you have running, attention first.</summary>
    internal static List<RunRow> RunningRows(FleetView fleet, IReadOnlyList<SupplyOrderInfo> orders, IReadOnlyList<ShipmentInfo> shipments, IndustryView industry, IReadOnlySet<DockChore> auto, Func<uint, string> placeName, Func<FleetOrderInfo, string> orderText, bool hasSupplyBudgets, long nowUnix, IReadOnlySet<string>? dismissed = null, (uint System, uint Body) docked = default)
    {
        var rows = new List<RunRow>();
        // With no fleet snapshot, no fleet rows are made, not even the resume row.
        if (fleet is not null)
        {
            if (fleet.ResumePending)
            {
                // This row carries a problem, so the final sort puts it among the rows that need
                // the player.
                rows.Add(new RunRow("fleet:resume", RunKind.Fleet, Loc.T("Your fleet"), Loc.T("Ships finished their trips while you were away and wait for you."), Loc.T("Waiting after a long absence"), RunFix.ResumeAll, Loc.T("Resume all")));
            }
            // Ships on one shared standing job are one row, counted. The ships that need you still
            // get a row each.
            var grouped = new Dictionary<string, (FleetShipInfo Ship, int Count)>(StringComparer.Ordinal);
            // Each ship takes one of three paths: its own row when it needs the player, no row
            // when it stays idle, or folding into a shared group row.
            foreach (var s in fleet.Ships)
            {
                string key = FleetKey(s.FleetId);
                if (FleetPanel.NeedsYou(s))
                {
                    // Arm order matters: a Lost ship with a replace price is caught before plain
                    // Lost. A plain Lost ship gets RunFix.None, so DrawRunning draws no button for
                    // it.
                    var (problem, fix, offer) = s.Status switch
                    {
                        FleetStatusCode.Lost when s.ReplacePrice > 0
                            => (Loc.F("Lost in {0}", placeName(s.SystemId)), RunFix.Replace, Loc.F("Replace ({0:N0} Cr)", s.ReplacePrice)),
                        FleetStatusCode.Lost
                            => (Loc.F("Lost in {0}", placeName(s.SystemId)), RunFix.None, ""),
                        FleetStatusCode.Replacing
                            => (Loc.F("Replacement ready at {0}", placeName(s.SystemId)), RunFix.Redeploy, Loc.T("Redeploy")),
                        _ when s.Waiting == FleetWaitCode.PartsMissing
                            => (GameClient.WaitText(s.Waiting), RunFix.ResumeAll, Loc.T("Resume all")),
                        _ when s.Waiting == FleetWaitCode.NoBudget
                            => (GameClient.WaitText(s.Waiting), RunFix.EditOrder, Loc.T("Raise budget")),
                        _ => (GameClient.WaitText(s.Waiting), RunFix.EditOrder, Loc.T("Edit order")),
                    };
                    // Waiting ships get their location in front of the wait text, for example
                    // "Waiting at <place>: <reason>".
                    if (s.Status == FleetStatusCode.Waiting)
                    {
                        problem = Loc.F("Waiting at {0}: {1}", placeName(s.SystemId), problem);
                    }
                    // The cause is added only when it is not empty, so there are never empty
                    // brackets.
                    if (s.Status == FleetStatusCode.Lost && s.LostCause.Length > 0)
                    {
                        problem = problem + " (" + s.LostCause + ")";
                    }
                    rows.Add(new RunRow(key, RunKind.Fleet, s.Name, orderText(s.Order), problem, fix, offer) { FleetId = s.FleetId, SystemId = s.SystemId });
                    // Needy ships never reach the grouping below, so they are not counted in any
                    // group row.
                    continue;
                }
                // A ship told to stay and sitting idle has nothing running and is left out
                // entirely.
                if (s.Order.Job == FleetJobCode.Stay && s.Status == FleetStatusCode.Idle)
                {
                    continue;
                }
                // The group key joins every order field. Two ships whose orders match in job,
                // targets, belt, destination, item and group give the same key and share one row.
                string group = $"{(int)s.Order.Job}:{s.Order.TargetSystem}:{s.Order.TargetBody}:{s.Order.Belt}:{s.Order.DestSystem}:{s.Order.DestBody}:" +
                    $"{s.Order.Item}:{s.Order.Group}";
                // The first ship seen for a key stays as the representative, and each later match
                // only raises the count. Example: three matching ships give (first ship, 3).
                grouped[group] = grouped.TryGetValue(group, out var g) ? (g.Ship, g.Count + 1) : (s, 1);
            }
            foreach (var (s, count) in grouped.Values)
            {
                // A count of 3 shows as "<name> and 2 more".
                string title = count > 1 ? Loc.F("{0} and {1} more", s.Name, count - 1) : s.Name;
                // The state text reflects only the representative ship's status, not every ship in
                // the group.
                string state = s.Status switch
                {
                    FleetStatusCode.Waiting => Loc.T("Done, waiting for orders"),
                    FleetStatusCode.Outbound => Loc.F("Outbound · {0}", placeName(s.SystemId)),
                    FleetStatusCode.Returning => Loc.F("Returning · {0}", placeName(s.SystemId)),
                    FleetStatusCode.Working => Loc.F("Working · {0}", placeName(s.SystemId)),
                    _ => Loc.F("Holding at {0}", placeName(s.SystemId)),
                };
                // The budget part appears only when the order has a budget above zero, and it
                // shows the representative ship's remaining amount.
                string budget = s.Order.Budget > 0 ? Loc.F(" · budget {0:N0}/{1:N0} Cr", s.BudgetLeft, s.Order.Budget) : "";
                // Group rows have no problem, so they sort after every needy row.
                rows.Add(new RunRow(FleetKey(s.FleetId), RunKind.Fleet, title, orderText(s.Order) + " · " + state + budget, null, RunFix.EditOrder, Loc.T("Edit")) { FleetId = s.FleetId, SystemId = s.SystemId, Count = count });
            }
        }
        foreach (var o in orders)
        {
            // The Planet flag picks both the row kind and the key prefix, so colony and supply
            // rows never share a key.
            var kind = o.Planet ? RunKind.Colony : RunKind.Supply;
            string key = (o.Planet ? "colony:" : "supply:") + o.Id.ToString("N");
            string place = placeName(o.SystemId), title = Loc.F("Keep stocked: {0} {1:0}", GameClient.ItemName(o.Item), o.Target);
            string detail = Loc.F("{0} · {1:0.#} here, {2:0.#} on the way · {3:N0}/{4:N0} Cr", place, o.Stocked, o.OnTheWay, o.Spent, o.Allowance);
            string? problem = null;
            // docked defaults to (0, 0) when not docked, and the System != 0 test keeps that
            // default from matching an order. When the player is docked at the order's body, the
            // fix opens deliveries instead of the map.
            RunFix fix = docked.System != 0 && docked.System == o.SystemId && docked.Body == o.BodyId ? RunFix.OpenDeliveries : RunFix.ShowOnMap;
            string offer = docked.System != 0 && docked.System == o.SystemId && docked.Body == o.BodyId ? Loc.T("Edit here") : Loc.T("Show on map");
            // An allowance of 0 never raises this problem. Example: allowance 5,000 and spent
            // 5,000 shows the "Allowance spent" problem.
            if (o.Allowance > 0 && o.Spent >= o.Allowance)
            {
                problem = Loc.T("Allowance spent: it buys nothing more");
                // With supply budgets, the fix and offer stay as chosen above. Without them, the
                // button offers to add allowance.
                if (!hasSupplyBudgets)
                {
                    fix = RunFix.AddAllowance;
                    offer = Loc.T("Add allowance");
                }
            }
            // OnlineOnly makes DrawRunning append a "runs while you're online" note to the detail.
            rows.Add(new RunRow(key, kind, title, detail, problem, fix, offer) { OrderId = o.Id, SystemId = o.SystemId, BodyId = o.BodyId, OnlineOnly = true });
        }
        foreach (var s in shipments)
        {
            // Arrived shipments drop out. Dismissed keys are checked next, so a lost shipment the
            // player dismissed stays hidden.
            if (s.Status == ShipmentStatusCode.Arrived)
            {
                continue;
            }
            string key = "ship:" + s.Id.ToString("N");
            if (dismissed is not null && dismissed.Contains(key))
            {
                continue;
            }
            string text = Loc.F("{0} {1:0.#} → {2}", GameClient.ItemName(s.Item), s.Quantity, s.ToName);
            if (s.Status == ShipmentStatusCode.Lost)
            {
                // The Dismiss fix adds this key to _runDismissed, which RunningNow passes back in,
                // so the row vanishes on the next rebuild.
                rows.Add(new RunRow(key, RunKind.Shipment, text, s.Exposed ? Loc.T("Exposed shipment") : Loc.T("Shipment"), Loc.T("Lost to pirates"), RunFix.Dismiss, Loc.T("Dismiss")) { SystemId = s.ToSystem });
                continue;
            }
            // Integer division plus one always shows at least 1 minute. Examples: 90 s left gives
            // 1 + 1 = 2, 120 s gives 3, and an arrival time already past gives 1.
            long min = Math.Max(0, s.ArrivesUnixSeconds - nowUnix) / 60 + 1;
            rows.Add(new RunRow(key, RunKind.Shipment, text, Loc.F("{0} · arrives in about {1} min", s.Exposed ? Loc.T("Exposed, pirates can take it") : Loc.T("Protected"), min), null, RunFix.ShowOnMap, Loc.T("Show on map")) { SystemId = s.ToSystem });
        }
        if (industry is not null)
        {
            // Only jobs with repeats still to come are listed.
            foreach (var head in industry.Jobs.Where(j => j.Repeats > 0))
            {
                rows.Add(new RunRow("work:" + head.OrderId.ToString("N"), RunKind.Workshop,
                    CraftingPanel.Name(head.Job), Loc.F("{0} · {1} more repeats after this", placeName(head.SystemId), head.Repeats), null,
                    RunFix.ShowOnMap, Loc.T("Show on map")) { OrderId = head.OrderId, SystemId = head.SystemId, BodyId = head.BodyId });
            }
            // Only queue entries stalled on inputs or funds are listed. DistinctBy keeps the first
            // entry per order, so one order makes one row.
            foreach (var qd in industry.Queue.Where(q => q.Waiting is QueueWaitCode.NoInput or QueueWaitCode.NoFunds).DistinctBy(q => q.OrderId))
            {
                string word = qd.Waiting == QueueWaitCode.NoInput ? Loc.T("Waiting for materials") : Loc.T("Waiting for credits");
                rows.Add(new RunRow("work:" + qd.OrderId.ToString("N"), RunKind.Workshop,
                    CraftingPanel.Name(qd.Job), placeName(qd.SystemId), word,
                    docked.System == qd.SystemId && docked.Body == qd.BodyId ? RunFix.OpenWorkshop : RunFix.ShowOnMap,
                    docked.System == qd.SystemId && docked.Body == qd.BodyId ? Loc.T("Open the Workshop") : Loc.T("Show on map"))
                    { OrderId = qd.OrderId, SystemId = qd.SystemId, BodyId = qd.BodyId });
            }
        }
        // Order() sorts the chores by their enum value, so docking rows come out in a stable order
        // before the final sort.
        foreach (var choreOn in auto.Order())
        {
            rows.Add(new RunRow("dock:" + choreOn, RunKind.Docking, Loc.F("Auto on docking: {0}", ChoreWord(choreOn)),
                Loc.T("Runs at every docking while the bank covers it."), null, RunFix.AutoOff, Loc.T("Turn off")) { Chore = choreOn });
        }
        // Anything that needs you first, then by kind, then by name.
        return rows.OrderBy(r => r.Problem is null ? 1 : 0).ThenBy(r => r.Kind).ThenBy(r => r.Title, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>The word for a docking chore.</summary>
    private static string ChoreWord(DockChore c) => c switch
    {
        DockChore.Repair => Loc.T("Repair"),
        DockChore.Refuel => Loc.T("Refuel"),
        DockChore.Deposit => Loc.T("Deposit"),
        DockChore.Fine => Loc.T("Pay fines"),
        DockChore.Restock => Loc.T("Restock rounds"),
        _ => Loc.T("Top up hold"),
    };

    /// <summary>One word per kind, for each row's tag.</summary>
    internal static string KindWord(RunKind k) => k switch
    {
        RunKind.Fleet => Loc.T("FLEET"),
        RunKind.Supply => Loc.T("SUPPLY"),
        RunKind.Colony => Loc.T("COLONY"),
        RunKind.Shipment => Loc.T("SHIPMENT"),
        RunKind.Workshop => Loc.T("WORKSHOP"),
        _ => Loc.T("DOCKING"),
    };

    /// <summary>
    /// Each kind's tag colour, used for both the tag text and its faint background.
    /// </summary>
    private static uint KindColour(RunKind k) => k switch
    {
        RunKind.Fleet => Theme.Accent,
        RunKind.Supply => Theme.Good,
        RunKind.Colony => Theme.LivingLine,
        RunKind.Shipment => Theme.Fuel,
        RunKind.Workshop => Theme.Research,
        _ => Theme.TextDim,
    };

    /// <summary>
    /// Last rebuilt rows. RunningNow returns this list unchanged while the cache is still valid.
    /// </summary>
    private List<RunRow> _running = [];
    private readonly ScrollList _runningList = new();
    /// <summary>
    /// Keys of shipment rows the player dismissed. They are kept only in this panel instance and
    /// compared ordinally.
    /// </summary>
    private readonly HashSet<string> _runDismissed = new(StringComparer.Ordinal);

    /// <summary>What runs now, for the Running tab and its count: rebuilt once a second, or at once
    /// after a fix was pressed.</summary>
    private List<RunRow> RunningNow(GameClient online)
    {
        // Whole Unix seconds act as the cache clock, so at most one rebuild happens per second
        // unless a fix marks the cache dirty.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The cache is reused only for the same client object, the same second and no pending
        // dirty mark.
        if (ReferenceEquals(_runningFor, online) && _runningAt == now && _runningDirty == 0) return _running;
        _runningFor = online;
        _runningAt = now;
        _runningDirty = 0;
        // When not docked, this gives (0, 0), which RunningRows treats as nowhere.
        var docked = online.DockedBody is { } at ? (online.SystemId, at.Id) : default;
        // Place ids unknown to the galaxy show as "?". Supply budgets count as present when the
        // supply-planning skill rank is above zero.
        _running = RunningRows(online.Fleet, online.Mail?.SupplyOrders ?? [], online.ShipmentLines, online.Industry, Prefs.Always,
            id => online.Galaxy.Exists(id) ? online.PlaceName(id) : "?", o => FleetPanel.OrderText(online, o),
            online.Skills.LiveRank(SupplyPlanningId) > 0, now, _runDismissed, docked);
        return _running;
    }

    private void DrawRunning(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect r, float y, float footer)
    {
        float s = ui.Scale, pad = 18f * s;
        var rows = RunningNow(online);
        // The count of rows with a problem switches the header to warning colour and adds "need
        // you".
        int needy = rows.Count(x => x.Problem is not null);
        ui.Label(small, r.X + pad, y, needy > 0 ? Loc.F("RUNNING  {0}  ·  {1} need you", rows.Count, needy) : Loc.F("RUNNING  {0}", rows.Count), needy > 0 ? Theme.Warning : Theme.Accent);
        y += small.LineHeight + 8 * s;
        if (rows.Count == 0)
        {
            StationChrome.Empty(ui, body, small, r.X + pad, y, r.W - 2 * pad, Loc.T("Nothing is set to run. Fleet orders, supply orders, shipments, workshop repeats and docking Auto ticks show here once you set them."), null, "empty.action");
            return;
        }
        // A card holds one body line and two small lines plus 14 scaled pixels. The row stride
        // adds a 6-pixel gap, and the scroll math below relies on it.
        float cardH = body.LineHeight + 2 * small.LineHeight + 14 * s;
        // The list area is never shorter than one card, even when the footer leaves little room.
        var area = new UiRect(r.X + pad - 4 * s, y, r.W - 2 * pad + 8 * s, Math.Max(cardH, footer - 6 * s - y));
        // A pending highlight scrolls its row into view and then becomes the lit row. If no row
        // has that key yet, the request stays for later frames.
        string? take = _runHighlight;
        if (take is not null)
        {
            int at = rows.FindIndex(x => x.Key == take);
            if (at >= 0)
            {
                _runningList.ScrollTo(at * (cardH + 6 * s), at * (cardH + 6 * s) + cardH, area.H);
                _runHighlight = null;
                _runLit = take;
            }
        }
        // The tag width comes from the widest kind word, so all titles start at the same x.
        float kindW = System.Enum.GetValues<RunKind>().Max(k => small.Measure(KindWord(k))) + 12 * s;
        // Begin is given the full content height and returns the first card's top, already shifted
        // by the scroll offset.
        float top = _runningList.Begin(ui, area, rows.Count * (cardH + 6 * s));
        foreach (var row in rows)
        {
            var card = new UiRect(r.X + pad, top, r.W - 2 * pad - 10 * s, cardH);
            top += cardH + 6 * s;
            // Off-screen cards are skipped after top is advanced, so later cards keep their
            // positions.
            if (card.Bottom < area.Y || card.Y > area.Bottom)
            {
                continue;
            }
            // Border priority is the lit row first, then rows with a problem, then the plain edge.
            uint edge = row.Key == _runLit ? Theme.Fuel : row.Problem is not null ? Theme.Warning : Theme.PanelEdge;
            ui.Draw.RoundRect(card, 5 * s, Theme.WindowWell(150));
            ui.Draw.RoundBorder(card, 5 * s, MathF.Max(1, s), edge);
            string kind = KindWord(row.Kind);
            var tag = new UiRect(card.X + 8 * s, card.Y + 7 * s, kindW, small.LineHeight + 2 * s);
            ui.Draw.RoundRect(tag, 3 * s, DrawList.WithAlpha(KindColour(row.Kind), 0.18f));
            ui.Label(small, tag.X + 6 * s, tag.Y + 1 * s, kind, KindColour(row.Kind));
            string offerText = row.FixLabel;
            // Rows without a fix get no button, and their text uses the freed width.
            float fixW = row.Fix == RunFix.None ? 0 : Em.ButtonW(ui, small, offerText);
            float textX = tag.Right + 10 * s, textW = card.Right - 10 * s - fixW - 10 * s - textX;
            ui.Label(body, textX, card.Y + 6 * s, Hud.Fit(body, row.Title, textW), Theme.Text);
            string sub = row.Detail + (row.OnlineOnly ? "  ·  " + Loc.T("runs while you're online") : "");
            ui.Label(small, textX, card.Y + 8 * s + body.LineHeight, Hud.Fit(small, sub, textW), Theme.TextDim);
            // Fleet rows with no problem fall back to the fleet's latest notice, drawn dimmed
            // instead of in warning colour.
            string? problem = row.Problem ?? LastNotice(row);
            if (problem is not null && problem.Length > 0)
            {
                ui.Label(small, textX, card.Y + 8 * s + body.LineHeight + small.LineHeight, Hud.Fit(small, problem, textW), row.Problem is not null ? Theme.Warning : Theme.TextDim);
            }
            if (fixW > 0)
            {
                // The scope name pairs the row title and the offer text, giving the button a
                // readable label.
                var rowScope = ui.Named(Loc.F("{0}: {1}", row.Title, offerText));
                var fix = new UiRect(card.Right - 10 * s - fixW, card.Y + (card.H - 28 * s) / 2, fixW, 28 * s);
                // The button id includes the row key, which keeps buttons distinct between rows.
                if (rowScope.Button("run.fix." + row.Key, fix, offerText, small, 4 * s, true, row.Problem is null ? null : Theme.Warning))
                {
                    RunFixPressed(online, row);
                }
            }
        }
        _runningList.End(ui);
    }

    /// <summary>
    /// Returns the text of the newest fleet notice for this row's fleet. It is null for non-fleet
    /// rows, rows without a fleet id, or when no notices are set.
    /// </summary>
    private string? LastNotice(RunRow row)
    {
        if (row.Kind != RunKind.Fleet || row.FleetId == 0 || Notices is null)
        {
            return null;
        }
        return Notices.History.LastOrDefault(n => n.Subject == NoticeSubject.Fleet && n.SubjectId == row.FleetId)?.Text;
    }

    private void RunFixPressed(GameClient online, RunRow row)
    {
        // The dirty mark is set before acting, so the rows reflect the press on the next frame.
        _runningDirty = 1;
        switch (row.Fix)
        {
            case RunFix.ResumeAll:
                Send(online.ResumeAll());
                return;
            case RunFix.Replace:
                Send(online.ReplaceShip(row.FleetId));
                return;
            case RunFix.Redeploy:
                Send(online.RedeployShip(row.FleetId));
                return;
            case RunFix.EditOrder:
                EditFleetRequest = row.FleetId;
                return;
            case RunFix.AddAllowance:
                // The order is looked up again from the current mail. When it is gone, the case
                // breaks out and nothing is sent.
                var order = (online.Mail?.SupplyOrders ?? []).FirstOrDefault(o => o.Id == row.OrderId);
                if (order is not null)
                {
                    // The full order is resent with only the allowance doubled. Example: 2,000 Cr
                    // becomes 4,000 Cr.
                    Send(online.SetSupplyOrder(new SetSupplyOrder { Id = order.Id, Item = order.Item, Target = order.Target, MaxPrice = order.MaxPrice, Allowance = order.Allowance * 2, SystemId = order.SystemId, BodyId = order.BodyId }));
                    return;
                }
                break;
            case RunFix.OpenWorkshop:
                WorkshopRequest = true;
                return;
            case RunFix.OpenDeliveries:
                // The tab is shown first, then the section is set to deliveries.
                Show(online, Tab.Services);
                _section = ServicesSection.Deliveries;
                return;
            case RunFix.AutoOff:
                // The preference is saved right away, so turning off the chore persists.
                Prefs.SetAlways(row.Chore, false);
                Prefs.Save();
                return;
            case RunFix.Dismiss:
                _runDismissed.Add(row.Key);
                return;
            case RunFix.ShowOnMap:
                // Rows without a system id do nothing. Otherwise the map request carries that
                // system and whether it is the current one.
                if (row.SystemId != 0)
                {
                    ShowOnMapRequested = (new[] { row.SystemId }, row.SystemId == online.SystemId);
                }
                break;
            default:
                return;
        }
    }

    private (Galaxy?, uint, int[]) _hops = (null, 0u, Array.Empty<int>());
    private (Galaxy?, (uint, uint), int, MarketSpec[]) _dests = (null, default((uint, uint)), -1, Array.Empty<MarketSpec>());
    private readonly LoadingState _boardLoad = new LoadingState(null);
    private readonly LoadingState _servicesLoad = new LoadingState(null);
    private readonly ScrollList _boardList = new();
    private readonly ScrollList _storageList = new();
    private readonly ScrollList _ordersList = new();
    private readonly ModuleInfoCard _card = new();
    private readonly ListPicker _picker = new();
    private string _storageFilter = "";
    private string _abandonArmed = "";
    private string _boardFind = "";
    private long _boardsAsked = long.MinValue;
    private string _postItem = "";
    /// <summary>
    /// Post-form text boxes keep their contents as strings, starting at 10 for quantity, 24 for
    /// hours and 2 for NPC hours.
    /// </summary>
    private string _postQty = "10";
    private string _postReward = "";
    private string _postHours = "24";
    private string _postTarget = "";
    private string _postNpcHours = "2";
    private (uint System, uint Body, string Name, int Hop)[] _postAll = Array.Empty<(uint, uint, string, int)>();
    private readonly ScrollList _postList = new();

    /// <summary>
    /// The host can replace these preferences. AutoOff writes to whichever instance is set and
    /// saves it.
    /// </summary>
    public StationPrefs Prefs { get; set; } = new StationPrefs(null);

    /// <summary>
    /// Preset quick-pick amounts offered in the supply and keep-stocked forms.
    /// </summary>
    private static readonly double[] SupplyAmounts = [1, 5, 10, 20];
    private static readonly double[] KeepTargets = [50, 100, 250, 500, 1000];
    private static readonly int[] KeepRefills = [1, 3, 10];

    internal readonly partial record struct OfferRow(JobInfo Job, string Header = "", bool Takeable = false, int? Off = null);
}
