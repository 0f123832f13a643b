using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// Settling up on arriving at a body's services: the station's owed chores are
/// listed on the prompt, each with a tick, a send-on-tap button and a card to
/// run it on every docking. Skip puts the question away until the next arrival.
/// </summary>
internal sealed class DockingPrompt
{
    readonly HashSet<DockChore> _unticked = new();
    readonly HashSet<DockChore> _sent = new();
    readonly List<DockChoreItem> _autoDone = new();
    List<(string Commodity, double Qty, long Credits)> _topUp = new();
    (uint System, uint Body)? _dock;
    bool _skipped;
    bool _servicesAsked;
    bool _marketAsked;
    long _autoSpent;
    long? _spentAgainst;

    /// <summary>
    /// Remembered shopping lists and auto-run cards.
    /// </summary>
    public StationPrefs Prefs { get; set; } = new(null);

    /// <summary>
    /// The chores a body offers now: repair if broken and owed, refuel if the
    /// tank is short, pay the fine if owed, deposit whatever is carried,
    /// (magazines set and short) restock, and the shopping-list top-up.
    /// Empty when nothing is needed.
    /// </summary>
    public static List<DockChoreItem> Build(ServicesView? services, FuelStatus? fuel,
        long carried, StandingView? standing, string faction,
        uint system, uint body, long nowUnix,
        IReadOnlyList<MagazineInfo>? magazines = null,
        IReadOnlyList<(string Commodity, double Qty, long Credits)>? topUp = null)
    {
        var chores = new List<DockChoreItem>();
        // Only a services view for this exact system and body counts, so an old reply from the
        // previous port offers no repair. Scrap is capped at the bill, so the bill never goes
        // negative. For example, a 500 bill with 3 tonnes at 120 is cut by 360 to 140. With 10
        // tonnes it comes to 0, and the chore is still listed.
        if (services is { SystemId: var s, BodyId: var b, RepairCost: > 0 } && s == system && b == body)
        {
            // Scrap first, as the station would apply it.
            long cut = Math.Min(services.RepairCost,
                (long)(services.ScrapTonnes * services.ScrapCreditPerTonne));
            chores.Add(new DockChoreItem(DockChore.Repair, services.RepairCost - cut));
        }
        // The small tolerance keeps a tank that is full except for rounding from being offered a
        // refuel.
        if (fuel != null && fuel.PricePerUnit > 0 && fuel.Capacity - fuel.Fuel > 1e-9)
            chores.Add(new DockChoreItem(DockChore.Refuel,
                Sim.JumpFuel.Cost(fuel.Capacity - fuel.Fuel, fuel.PricePerUnit)));
        if (carried > 0) chores.Add(new DockChoreItem(DockChore.Deposit, carried));
        if (faction != null)
        {
            // A fine is only offered when the wanted entry is for this port's
            // faction. Lapsed ones are no offer either.
            var here = standing?.Wanted.FirstOrDefault(w =>
                w.Faction == faction && w.UntilUnixSeconds > nowUnix);
            if (here != null) chores.Add(new DockChoreItem(DockChore.Fine, here.Fine));
        }
        // Restock when any magazine is short of seven full loads.
        if (magazines is { Count: > 0 }
            && magazines.Any(m => m is { Grown: false, Full: > 0 }
                && m.Shots + m.Reserve < m.Full * 7))
            chores.Add(new DockChoreItem(DockChore.Restock, 0));
        // The shopping-list top-up, drafted by the caller; its amount is the
        // sum of the drafted lines' credits.
        if (topUp is { Count: > 0 })
            chores.Add(new DockChoreItem(DockChore.TopUp,
                topUp.Sum(t => t.Credits)));
        return chores;
    }

    /// <summary>
    /// The send order: deposits go first, so the credits they bring cover
    /// the bills behind them.
    /// </summary>
    public static IEnumerable<DockChoreItem> SendOrder(IEnumerable<DockChoreItem> items)
        => items.OrderBy(i => i.Kind == DockChore.Deposit ? 0 : 1);

    /// <summary>
    /// What a docking carries out without asking: checked kinds, bill by
    /// bill, against one shared simulated balance. Deposits and restocks
    /// always run; every other chore only while the balance still covers it.
    /// Order is the send order.
    /// </summary>
    public static List<DockChoreItem> AutoRun(IEnumerable<DockChoreItem> pending,
        IReadOnlySet<DockChore> auto, long bank)
    {
        var done = new List<DockChoreItem>();
        foreach (var item in SendOrder(pending.Where(i => auto.Contains(i.Kind))))
        {
            // Deposits add to the simulated balance. A restock carries amount 0 and is never
            // checked. A bill that doesn't fit is skipped, but later and smaller bills still get
            // their chance. For example, with bank 100, a deposit of 50 makes 150, a repair of 120
            // leaves 30, a refuel of 40 is skipped, and a fine of 20 runs.
            if (item.Kind == DockChore.Deposit) { bank += item.Amount; done.Add(item); continue; }
            if (item.Kind == DockChore.Restock) { done.Add(item); continue; }
            if (item.Amount > bank) continue;
            bank -= item.Amount;
            done.Add(item);
        }
        return done;
    }

    public static string Label(DockChoreItem i) => i.Kind switch
    {
        DockChore.Repair => Loc.F("Repair {0:N0}", i.Amount),
        DockChore.Refuel => Loc.F("Refuel {0:N0}", i.Amount),
        DockChore.Deposit => Loc.F("Deposit {0:N0}", i.Amount),
        DockChore.Restock => Loc.T("Restock rounds"),
        DockChore.TopUp => Loc.F("Top up hold {0:N0}", i.Amount),
        _ => Loc.F("Pay fine {0:N0}", i.Amount),
    };

    /// <summary>What still hasn't been sent this dock.</summary>
    public IReadOnlyList<DockChoreItem> Pending(IEnumerable<DockChoreItem> items)
        => items.Where(i => !_sent.Contains(i.Kind)).ToList();

    public bool Ticked(DockChore kind) => !_unticked.Contains(kind);
    /// <summary>
    /// Every kind starts ticked. A kind that isn't in the set is added, and one that is gets
    /// removed.
    /// </summary>
    public void Toggle(DockChore kind) { if (!_unticked.Remove(kind)) _unticked.Add(kind); }

    /// <summary>
    /// Tracks which body the client is docked at; a change is a new arrival,
    /// and the prompt comes back with the new body's bill. Undocking clears
    /// the marks too.
    /// </summary>
    public void Dock((uint System, uint Body)? dock)
    {
        // The same dock on every frame is not an arrival. Only a change resets the marks, so Draw
        // can call this on each frame.
        if (_dock == dock) return;
        _dock = dock;
        _skipped = false;
        _servicesAsked = _marketAsked = false;
        _unticked.Clear();
        _sent.Clear();
        _autoDone.Clear();
        _autoSpent = 0;
        _topUp = new();
    }

    public bool Skipped => _skipped;

    /// <summary>Carries out one chore by the same verb the buttons use; the repair's or the refuel's
    /// command, else empty.</summary>
    public Guid Do(GameClient online, DockChoreItem item, string faction)
    {
        // The kind is marked as sent before its command goes out. That way it leaves Pending at
        // once and is sent at most once per dock, whatever the server replies.
        _sent.Add(item.Kind);
        switch (item.Kind)
        {
            case DockChore.Repair: return online.Repair(true);
            case DockChore.Refuel: return online.Refuel(0);
            case DockChore.Restock: online.RestockRounds(); break;
            case DockChore.Deposit: online.DepositCarried(0); break;
            case DockChore.Fine:
                if (faction != null) online.FactionAction(FactionCommandCode.Pay, faction, false);
                break;
            case DockChore.TopUp:
                // This sends the lines drafted by the last Draw, which are frozen once TopUp is
                // marked as sent.
                foreach (var t in _topUp) online.Trade(t.Commodity, t.Qty, false, 0);
                break;
        }
        return Guid.Empty;
    }

    /// <summary>
    /// One chip per pending chore, above the port (below it when there is no
    /// room), each sent on tap; "Do all" sends the ticked ones in send order,
    /// "Skip" puts the question away.
    /// </summary>
    public void Draw(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect port)
    {
        // While not docked everything resets, so the next docking is always a fresh arrival.
        if (online.DockedBody is not { } b) { Dock(null); return; }
        Dock((online.SystemId, b.Id));
        // Services are asked once per arrival.
        if (!_servicesAsked) { _servicesAsked = true; online.QueryServices(); }
        // The top-up is the only chore that needs prices, so the market is
        // asked once per arrival, and only while a shopping list exists.
        var mkt = online.Market;
        // A market reply for another port is treated as no market at all.
        var market = mkt != null && mkt.SystemId == online.SystemId && mkt.BodyId == b.Id ? mkt : null;
        // The flag stops a query going out on every frame while no reply has arrived. A reply that
        // never comes is not asked for again this dock.
        if (Prefs.Keep.Count > 0 && market == null && !_marketAsked)
        {
            _marketAsked = true;
            online.QueryMarket();
        }
        // Credits already spent by this dock's auto-runs are taken off the
        // balance the list is drafted against until the server's balance
        // changes. Once the top-up is sent the draft is left as it was.
        if (_autoSpent > 0 && online.Credits != _spentAgainst) _autoSpent = 0;
        // A discount larger than the balance clamps to zero rather than going negative.
        var bankCredits = Math.Max(0, (online.Credits ?? 0) - _autoSpent);
        if (!_sent.Contains(DockChore.TopUp))
            _topUp = market == null
                ? new() : StationPrefs.TopUp(market, Prefs.Keep, bankCredits);

        // The fallback makes faction non-null, so the fine check in Build always runs.
        string faction = Sim.Social.Factions.OfSystem(online.Galaxy.Find(online.SystemId)) ?? "independent";
        var pending = Pending(Build(online.Services, online.Fuel, online.Carried, online.Standing,
            faction, online.SystemId, b.Id, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            online.Magazines, _topUp));
        // Auto-run first, against the bank as it stands now: whatever the
        // balance carries goes out under its card, in send order; what it
        // can't carry stays for a hand. Deposits go first, so they buy
        // credits for the repair right behind them.
        foreach (var item in AutoRun(pending, Prefs.Always, bankCredits))
        {
            Do(online, item, faction);
            _autoDone.Add(item);
            if (item.Kind is not DockChore.Deposit and not DockChore.Restock)
            {
                _autoSpent += item.Amount;
                _spentAgainst = online.Credits;
            }
        }
        // The auto-run items are now in the sent set, so filtering again drops them from the
        // chips.
        if (_autoDone.Count > 0) pending = Pending(pending);
        // && binds before ||. The bar stays up for the auto-run notes even when nothing is
        // pending, until it is skipped.
        if (_skipped || pending.Count == 0 && _autoDone.Count == 0) return;

        float s = ui.Scale, pad = 10f * s, gap = 6f * s;
        float rowH = Em.Row(ui, small);
        float chipH = rowH;
        string doAll = Loc.T("Do all");
        // When only notes remain, the same button reads Close.
        string skip = pending.Count == 0 ? Loc.T("Close") : Loc.T("Skip");
        string auto = Loc.T("Auto");
        float autoW = small.Measure(auto) + 16f * s;
        var labels = pending.Select(i => small.Measure(Label(i)) + 20f * s).ToList();
        // Notes for the chores the auto-run already sent.
        var autoLabels = _autoDone.Select(i => Loc.F("{0} done", Label(i))).ToList();
        var autoW_ = autoLabels.Select(t => small.Measure(t) + 8f * s).ToList();
        float allW = pending.Count == 0 ? 0 : small.Measure(doAll) + 28f * s;
        float skipW = small.Measure(skip) + 20f * s;
        // Each chore carries its tick, its send button and its auto card.
        float total = pad * 2 + labels.Sum() + pending.Count * (chipH + autoW + gap * 3)
            + autoW_.Sum() + _autoDone.Count * (autoW + gap * 2)
            + (allW > 0 ? allW + gap : 0) + skipW;
        float barH = rowH + pad * 2;
        float by = port.Y - barH - 8f * s;
        // If the bar would rise into the top 52 scaled pixels, it moves below the port instead.
        if (by < 52f * s) by = port.Bottom + 8f * s;
        // The bar is centred on the port and may stick out past its sides when it is wider.
        var bar = new UiRect(port.X + (port.W - total) / 2, by, total, barH);
        ui.Panel(bar, 6f * s, Theme.Accent);
        float x = bar.X + pad;
        by = bar.Y + pad;

        // The card that turns a chore's run on every docking on or off.
        void Auto(DockChore kind)
        {
            bool on = Prefs.Always.Contains(kind);
            if (ui.Named(on ? Loc.F("Stop doing {0} on every docking", kind)
                        : Loc.F("Do {0} on every docking", kind))
                    .Button("dockprompt.always." + kind, new UiRect(x, by, autoW, rowH),
                        auto, small, 4f * s, edge: on ? Theme.Accent : null))
                Prefs.SetAlways(kind, !on);
            x += autoW + gap;
        }

        for (int i = 0; i < _autoDone.Count; i++)
        {
            // Informational: what went out this dock.
            ui.Label(small, x, by + (rowH - small.LineHeight) / 2, autoLabels[i], Theme.Good);
            x += autoW_[i] + gap;
            Auto(_autoDone[i].Kind);
        }
        for (int i = 0; i < pending.Count; i++)
        {
            var item = pending[i];
            bool checked_ = Ticked(item.Kind);
            if (ui.Button("dockprompt.tick." + item.Kind, new UiRect(x, by, chipH, rowH),
                    checked_ ? "x" : "", small, 4f * s, edge: checked_ ? Theme.Accent : null)) Toggle(item.Kind);
            x += chipH + gap;
            if (ui.Button("dockprompt.do." + item.Kind, new UiRect(x, by, labels[i], rowH),
                    Label(item), small, 4f * s, edge: item.Kind == DockChore.Fine ? Theme.Warning : null)) Do(online, item, faction);
            x += labels[i] + gap;
            Auto(item.Kind);
        }
        // Do all sends the ticked chores in send order.
        var ticked = pending.Where(i => Ticked(i.Kind)).ToList();
        // Whether anything is ticked is passed to the button. The bar is hidden entirely when
        // nothing is pending.
        if (allW > 0 && ui.Button("dockprompt.all", new UiRect(x, by, allW, rowH),
            doAll, small, 4f * s, ticked.Count > 0, edge: Theme.Accent))
            foreach (var item in SendOrder(ticked)) Do(online, item, faction);
        if (allW > 0) x += allW + gap;
        // The skip holds until Dock sees a different body or an undocking.
        if (ui.Button("dockprompt.skip", new UiRect(x, by, skipW, rowH),
            skip, small, 4f * s)) _skipped = true;
    }
}
