using System.Text.Json;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Skills;
using So.Sim.World;

namespace So.ClientCore.Bot;

/// <summary>
/// The bot's personality: a goal, re-read every time it stops at a port.
/// It trains, buys the next rung of hulls, fits every module up to the goal and
/// sells what it has left over, then watches the world come over the wire and
/// notices when each of them lands. Only what the server has already said.
/// </summary>
public sealed class BotProgress : IBotDockedHook
{
    /// <summary>How long to work at one port before lifting off anyway.</summary>
    public const double DockBudget = 60;
    /// <summary>How long to wait for a fitting view to answer a query.</summary>
    public const double InfoWait = 6;
    /// <summary>How long to wait for one won command to land in the world.</summary>
    public const double CommandTimeout = 8;
    /// <summary>Pause between command steps, so one step has landed first.</summary>
    public const double StepGap = 1.0;
    /// <summary>How often the dashboard snapshot is rewritten. Seconds.</summary>
    public const double StateEvery = 30;

    public BotProgress()
    {
    }

    /// <summary>What happened, for the dashboard, now and since this ship first left port.</summary>
    public BotStats Stats { get; } = new();

    /// <summary>What the progress bot is doing, for the picker line in the UI.</summary>
    public string Status { get; private set; } = "";

    /// <summary>
    /// This starts at double.MinValue, so the first Update with a folder writes the state at once.
    /// </summary>
    double _stateAt = double.MinValue;

    /// <summary>Where the next goal comes from, if anywhere beyond the ladder table.</summary>
    public IBotGoalSource Goals { get; set; } = new RuleGoalSource();

    /// <summary>Where prose notes are kept next to the private profile, so a second bot on the same account keeps its own story. Null means write nowhere and read nowhere.</summary>
    public string? Folder { get; private set; }

    /// <summary>The goal the bot is working to at this port. Null when there is none.</summary>
    public BotGoal? Goal { get; private set; }

    /// <summary>Reads goal.json from the profile folder as well as the table. The folder is not known until the bot knows who it flies for, which is after construction, hence this.</summary>
    public void UseFolder(string folder)
    {
        Folder = folder;
        try
        {
            // A failure here is ignored. The writes into the folder later fail quietly in the same
            // way.
            Directory.CreateDirectory(folder);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        // The rejection callback has no clock of its own, so it stamps the note with the last
        // event's time, or 0 when there is none.
        Goals = new FileGoalSource(Path.Combine(folder, "goal.json"), new RuleGoalSource()) { Rejected = why => Log(Stats.Events is { Count: > 0 } ev ? ev[^1].At : 0, "refused", why) };
    }

    // One stop at one port: fresh every time the ship docks again.
    uint _dockedAt;
    bool _busy;
    bool _requested;
    bool _infoNoted;
    double _requestedAt;
    double _nextAt;
    double _pendingAt;
    int _fitViews;
    int _asks;
    int _moduleBuys;
    BotGoal? _moduleGoal;
    int _moduleGoalDone;
    string _moduleWhy = "";
    double _askedAt;
    // Replaced modules with no further use, to be sold at this port.
    readonly Queue<string> _sell = new();
    readonly HashSet<string> _refused = new(StringComparer.Ordinal);
    string _replacing = "";

    // Sockets to empty into storage before command moves to the new hull.
    readonly Queue<string> _transfer = new();

    // The command in flight, watched until the world says it landed.
    ProgressStep? _pending;
    Guid _pendingId;

    // Why the hull planner believes what it believes, so it speaks when it changes its mind.
    string _hullWhy = "";
    // A command going through, and how many fitting views and market views were
    // already on screen before it left, so the reply has to come after it was sent.
    int _waitFitView = int.MinValue;
    int _waitMarketView = int.MinValue;
    int _waitFleetView = int.MinValue;

    // A better hull at this port: its fleet id, taken command of once the modules are in storage.
    uint _swapFleet;

    // Train rank per skill, so a finished skill is noticed without asking the server.
    readonly Dictionary<string, int> _ranks = new(StringComparer.Ordinal);

    // Hull just bought, by id: waited for until a fleet snapshot shows it.
    string? _bought;
    double _boughtAt;
    string _brainStatus = "";

    public bool Working(double now)
    {
        if (!_requested)
        {
            _requested = true;
            _requestedAt = now;
            _nextAt = now;
        }
        // The budget runs from the first Working call of this stop. Taking command of a new hull
        // restarts it.
        if (_busy && now - _requestedAt > DockBudget)
        {
            Finish(now, "out of time at this port");
        }
        return _busy;
    }

    public void Update(GameClient c, BotBrain brain, double now)
    {
        if (c.Welcome is null)
        {
            return;
        }
        _brainStatus = brain.Status;
        Stats.Sales = brain.Sales;
        Stats.Jumps = brain.JumpsMade;
        Stats.Task = brain.Status;
        if (c.Credits is { } cr)
        {
            Stats.OnCredits(cr);
        }
        var here = c.DockedBody;
        Stats.OnCargo(c.Predicted.CargoMass, here is not null);
        Stats.Ship = c.OwnFit.Hull.Name;
        WatchSkills(c, now);
        if (Folder is not null && now - _stateAt >= StateEvery)
        {
            _stateAt = now;
            WriteState(c, now);
        }

        if (here is not Body body)
        {
            // Leaving port clears the stop, so docking again at the same body begins a fresh one.
            _dockedAt = 0;
            _busy = false;
            _requested = false;
            return;
        }
        if (body.Id != _dockedAt)
        {
            _dockedAt = body.Id;
            Stats.OnDock();
            _busy = true;
            _requested = false;
            _pending = null;
            _swapFleet = 0;
            _infoNoted = false;
            _bought = null;
            _refused.Clear();
            _transfer.Clear();
            _sell.Clear();
            _moduleBuys = 0;
            _moduleWhy = "";
            // Only fitting views counted after this baseline are fresh for this stop.
            _fitViews = c.FittingViews;
            _asks = 0;
            _askedAt = double.MinValue;
            // Only the bare rule table gets the whole client. Any other source, including the file
            // source set by UseFolder, sees only the skills and the hull class.
            Goal = Goals is RuleGoalSource rules ? rules.Next(c) : Goals.Next(c.Skills, c.OwnFit.Hull.ClassName);
            brain.HaulAway = Goal is not null && Goal.Kind == BotGoalKind.TrainSkill
                && c.Skills.Catalog.Find(Goal.Target)?.Tree == "flight";
            // Progress toward a module goal carries over from stop to stop while the goal stays
            // the same. It starts again at zero when the goal changes.
            if (Goal != _moduleGoal)
            {
                _moduleGoal = Goal;
                _moduleGoalDone = 0;
            }
            Stats.Goal = Goal?.ToString() ?? "";
            Status = "looking at the yard and the ship";
        }
        // A fitting view counts only if one arrived after this stop began, so a view left over
        // from an earlier stop at the same body is not used.
        var fitting = c.Fitting is { } f && f.BodyId == body.Id && c.FittingViews > _fitViews;

        // Ask again if the yard or the ship does not answer in time, but not every frame.
        var yard = c.Shipyard is { } s && s.BodyId == body.Id;
        // At most five rounds of asking per stop, at least 2 s apart. The fleet is asked every
        // round, whether or not the yard and the fitting view answered.
        if (_busy && (!fitting || !yard) && _asks < 5 && now - _askedAt > 2)
        {
            _askedAt = now;
            _asks++;
            if (!fitting)
            {
                c.QueryFitting();
            }
            if (!yard)
            {
                c.QueryShipyard();
            }
            c.QueryFleet();
        }

        // Nothing is decided until Working has been called for this stop.
        if (!_busy || !_requested)
        {
            return;
        }
        // A command is watched until one answer arrives. Module trades may answer with a trade
        // receipt instead of a command receipt. Silence past CommandTimeout (8 s) counts as a
        // refusal, so the step joins the refused keys and is not sent again at this stop.
        if (_pending is { } last)
        {
            if (c.LastReceipt is { } receipt && receipt.CommandId == _pendingId)
            {
                _pending = null;
                if (receipt.Accepted) Accepted(c, last, now);
                else Refused(last, $"{receipt.Reason}", now);
                _nextAt = now + StepGap;
            }
            else if ((last.Kind is ProgressStepKind.BuyModule or ProgressStepKind.SellModule) && c.LastTrade is { } trade && trade.CommandId == _pendingId)
            {
                _pending = null;
                Accepted(c, last, now);
                _nextAt = now + StepGap;
            }
            else if (now - _pendingAt > CommandTimeout)
            {
                _pending = null;
                Refused(last, "no answer", now);
                _nextAt = now + StepGap;
            }
            return;
        }
        if (now < _nextAt)
        {
            return;
        }
        // Nothing new has been said since the command was won here: wait a little
        // rather than deciding from a fitting view that is still the old one.
        if (c.FittingViews <= _fitViews && now - _requestedAt < InfoWait)
        {
            return;
        }
        // _waitFitView and its two siblings hold the view count seen when the last command was
        // sent, or int.MinValue for no wait. A reply older than the command is not decided on, but
        // each wait ends 3 s (InfoWait / 2) past _nextAt, so a view that never comes stalls the
        // bot at most that long.
        if (c.FittingViews <= _waitFitView && now - _nextAt < InfoWait / 2)
        {
            return;
        }
        if (c.MarketViews <= _waitMarketView && now - _nextAt < InfoWait / 2)
        {
            return;
        }
        if (c.FleetViews <= _waitFleetView && now - _nextAt < InfoWait / 2)
        {
            return;
        }
        // Null means not ready yet, so try again after StepGap. A Stop step ends the work at this
        // port.
        var step = Decide(c, body.Id, now);
        if (step is null)
        {
            _nextAt = now + StepGap;
        }
        else if (step.Kind == ProgressStepKind.Stop)
        {
            Finish(now, "nothing more to do here");
        }
        else
        {
            Send(c, step, now);
        }
    }

    void Finish(double now, string why)
    {
        _busy = false;
        Status = why;
        WriteSummary(now);
    }

    ProgressStep? Decide(GameClient c, uint body, double now)
    {
        var goal = Goal;

        // What the goal wants learnt first, before anything is bought or fitted.
        var want = goal is { Kind: BotGoalKind.TrainSkill } ? (goal.Target, (int)goal.Amount) : ((string, int)?)null;
        foreach (var skill in ProgressRules.NextSkills(c.Skills, c.SelectedSkills, want))
        {
            var step = new ProgressStep(ProgressStepKind.SelectSkill, skill.Id, "", 0, 0, skill.Name);
            if (!_refused.Contains(step.Key))
            {
                return step;
            }
        }
        var flying = c.OwnFit.Hull;

        // What is fitted now: the fitting view at this port if it answered,
        // otherwise the ship's own layout.
        var fit = (c.Fitting is { } fv && fv.BodyId == body ? fv.Fit?.Modules.Select(m => new LayoutEntry(m.Socket, m.Module)).ToList() : null)
            ?? [.. c.OwnFit.Layout.Entries];

        // A better hull at this port comes first: everything has to come off
        // the old one into storage, then command moves to the new one.
        if (_swapFleet != 0)
        {
            while (_transfer.Count > 0)
            {
                // A transfer can already be a plan entry whose key is stale: the
                // socket may have been refilled since. Skip the dead ones.
                var socket = _transfer.Peek();
                // A socket that holds nothing any more gives an empty id, and it is dropped from
                // the queue without a command.
                var move = new ProgressStep(ProgressStepKind.Unfit, fit.FirstOrDefault(e => e.Socket == socket).Module ?? "", socket);
                if (move.Id.Length > 0 && !_refused.Contains(move.Key))
                {
                    return move;
                }
                _transfer.Dequeue();
            }
            // The note carries the name of the hull being left. Accepted logs it as the ship that
            // waits here.
            var take = new ProgressStep(ProgressStepKind.TakeCommand, "", "", _swapFleet, 0, flying.Name);
            if (!_refused.Contains(take.Key))
            {
                return take;
            }
            // When taking command is refused, the swap is dropped and planning goes on with the
            // flown hull.
            _swapFleet = 0;
        }

        // A better hull waiting at this port is taken before money is spent on another one.
        if (c.Fleet is { } ownFleet)
        {
            // IndexOf gives -1 for a class off the ladder. A flown hull off the ladder therefore
            // ranks below every ladder hull, and a waiting hull off the ladder is never taken.
            var onChassis = ProgressRules.HullLadder.ToList().IndexOf(flying.ClassName);
            foreach (var other in ownFleet.Ships)
            {
                if (other.BodyId != body || other.Status != FleetStatusCode.Holding)
                {
                    continue;
                }
                var hull = Hulls.Find(other.Hull);
                if (hull is not null && ProgressRules.HullLadder.ToList().IndexOf(hull.ClassName) > onChassis && !_refused.Contains(new ProgressStep(ProgressStepKind.TakeCommand, "", "", other.FleetId).Key))
                {
                    // Leaving the flown hull: the planned modules go to storage here first.
                    _swapFleet = other.FleetId;
                    _transfer.Clear();
                    foreach (var socket in ProgressRules.PlanTransfer(fit, hull))
                    {
                        _transfer.Enqueue(socket);
                    }
                    Log(now, "plan", $"switching to the {hull.Name}: moving {_transfer.Count} module(s) over first");
                    // Re-entered with _swapFleet set, so the first transfer step is returned in
                    // this same round, or the take-command step when nothing has to move.
                    return Decide(c, body, now);
                }
            }
        }

        // What is on hand at this port: station storage and what the ship brought.
        var atHand = new Dictionary<string, int>(StringComparer.Ordinal);
        if (c.Fitting is { } fh && fh.BodyId == body)
        {
            foreach (var stack in fh.Storage.Concat(fh.Hold))
            {
                if (Modules.Find(stack.Item) is not null)
                {
                    // Storage and hold add up per module id, rounded to whole units: 2 in storage
                    // and 1 in the hold make 3. Items that are not modules are left out.
                    atHand[stack.Item] = atHand.GetValueOrDefault(stack.Item) + (int)Math.Round(stack.Quantity);
                }
            }
        }
        // Only a fit goal pins a module. Any other goal passes null.
        var pinned = goal is { Kind: BotGoalKind.FitModule } ? goal.Target : null;

        // What is here is fitted first.
        foreach (var step in ProgressRules.PlanFits(flying, fit, atHand, c.Skills, _refused, pinned))
        {
            return step;
        }
        // A replaced module with no further use is sold to the makers.
        while (_sell.Count > 0)
        {
            var stale = new ProgressStep(ProgressStepKind.SellModule, _sell.Peek(), "", 0, 0, "replaced");
            if (_refused.Contains(stale.Key))
            {
                // A sale that already failed: the module stays in storage.
                _sell.Dequeue();
                continue;
            }
            return stale;
        }
        // A spare hull is sold to the yard.
        if (c.Fleet is { } fleet && ProgressRules.HullToSell(fleet.Ships, flying, body, _refused) is { } spare)
        {
            return new ProgressStep(ProgressStepKind.SellHull, spare.Hull, "", spare.FleetId, 0, Hulls.Find(spare.Hull)?.Name ?? spare.Hull);
        }

        // The next hull up; modules only once the hull planner has nothing to do.
        var next = NextHull(c, body, now, flying);
        // A null from the hull planner means wait. Any step other than Stop is sent. Only a Stop
        // hands over to the module planner.
        if (next is null || next.Kind != ProgressStepKind.Stop)
        {
            return next;
        }
        return NextModule(c, body, now, flying, fit, atHand);
    }

    // What this port leaves free to spend: what is on hand less the cost of
    // taking the hull in hand at full strength and full tanks.
    static long Spendable(GameClient c, uint body)
    {
        // Repair is counted only when the services view is for this body. Fuel is the missing
        // amount times the price, rounded up: capacity 40, fuel 25 and price 3.3 give 15 × 3.3 =
        // 49.5, so 50 cr are held back. Max(0, …) makes an overfull tank cost nothing.
        var repair = c.Services is { } s && s.BodyId == body ? s.RepairCost : 0L;
        var fuel = c.Fuel is { } f ? (long)Math.Ceiling(Math.Max(0, f.Capacity - f.Fuel) * f.PricePerUnit) : 0L;
        return ProgressRules.Spendable(c.Credits ?? 0, repair, fuel);
    }

    ProgressStep? NextHull(GameClient c, uint body, double now, HullDef flying)
    {
        // Bought last round: the new hull is not in anyone's count yet, so do not
        // buy another one against it. Keep asking until it lands, which is when
        // a fleet snapshot shows its fleet id, or give up after a while and let
        // the planner decide again with what is there.
        if (_bought is not null)
        {
            // _bought is cleared only when a new stop begins. From 12 s after the purchase, the
            // hull planner gives ProgressStep.None for the rest of this port.
            if (now - _boughtAt > 12)
            {
                // Never showed up: let the planner decide again.
                return ProgressStep.None;
            }
            // This shares _askedAt with the view requests in Update, so the fleet is asked at most
            // once every 2 s, whichever side asks.
            if (now - _askedAt > 2)
            {
                _askedAt = now;
                c.QueryFleet();
            }
            return null;
        }
        // Already owning a bigger hull somewhere is not a reason to buy another.
        if ((c.Fleet?.Ships ?? []).Select(s => Hulls.Find(s.Hull)).OfType<HullDef>().FirstOrDefault(h => ProgressRules.HullLadder.ToList().IndexOf(h.ClassName) > ProgressRules.HullLadder.ToList().IndexOf(flying.ClassName)) is { } owned)
        {
            if (_hullWhy != "owned")
            {
                _hullWhy = "owned";
                Log(now, "plan", $"already own a {owned.Name} waiting at another port: not buying another");
            }
            return ProgressStep.None;
        }
        // A goal of earning credits holds every purchase until they are there.
        if (Goal is { Kind: BotGoalKind.EarnCredits } earn && (c.Credits ?? 0) < earn.Amount)
        {
            return ProgressStep.None;
        }
        if (c.Shipyard is not { } yard || yard.BodyId != body)
        {
            if (!_infoNoted && now - _requestedAt < InfoWait)
            {
                return null;
            }
            if (_hullWhy != "no shipyard")
            {
                _hullWhy = "no shipyard";
                Log(now, "plan", "no shipyard answered at this port: no hull bought here");
            }
            return ProgressStep.None;
        }
        var spendable = Spendable(c, body);
        var want = Goal is { Kind: BotGoalKind.BuyHull } b && Hulls.Find(b.Target) is not null ? b.Target : null;
        var offers = yard.Offers.Where(o => !_refused.Contains(new ProgressStep(ProgressStepKind.BuyShip, o.HullId).Key)).ToList();
        if (ProgressRules.PickHull(offers, flying, spendable, want) is { } pick)
        {
            return new ProgressStep(ProgressStepKind.BuyShip, pick.HullId, "", 0, pick.Price, pick.Name);
        }
        // _hullWhy is not cleared on docking, so a reason that stays the same is said once across
        // ports, not once per port.
        if (ProgressRules.WhyNoHull(offers, flying, spendable, want) is { } why && why != _hullWhy)
        {
            // Said once per reason.
            _hullWhy = why;
            Log(now, "plan", why);
        }
        return ProgressStep.None;
    }

    ProgressStep? NextModule(GameClient c, uint body, double now, HullDef flying, IReadOnlyList<LayoutEntry> fit, IReadOnlyDictionary<string, int> atHand)
    {
        // Both the body and the system must match. A market view from anywhere else is not used.
        if (c.Market is not { } market || market.BodyId != body || market.SystemId != c.SystemId)
        {
            Why(now, "no market answered at this port: no modules bought here");
            return ProgressStep.None;
        }
        // A goal to sell a module sells what is at hand here first.
        if (Goal is { Kind: BotGoalKind.SellModule } sale)
        {
            var have = atHand.GetValueOrDefault(sale.Target);
            // With a set amount, the sale is what is left of the goal, capped by what is at hand.
            // Amount 5 with 3 sold and 4 at hand gives 2. With no amount, everything at hand is
            // sold. Max(1, …) keeps the step's count positive even when nothing is offered.
            var amount = sale.Amount > 0 ? (int)Math.Min(sale.Amount - _moduleGoalDone, have) : have;
            var offer = new ProgressStep(ProgressStepKind.SellModule, sale.Target, "", 0, 0, "goal", Math.Max(1, amount));
            if (amount > 0 && !_refused.Contains(offer.Key))
            {
                return offer;
            }
            if (have == 0)
            {
                Why(now, $"goal: no {Name(sale.Target)} at hand here to sell");
            }
        }
        // Nothing is bought while the credit goal is unmet.
        if (Goal is { Kind: BotGoalKind.EarnCredits } earn && (c.Credits ?? 0) < earn.Amount)
        {
            return ProgressStep.None;
        }
        if (_moduleBuys >= ProgressRules.MaxModuleBuysPerStay)
        {
            return ProgressStep.None;
        }
        var spendable = Spendable(c, body);
        if (Goal is { Kind: BotGoalKind.FitModule or BotGoalKind.BuyModule } goal)
        {
            // A module the goal wants is looked for before the generic needs.
            var here = fit.Count(e => e.Module == goal.Target) + atHand.GetValueOrDefault(goal.Target)
                + c.Market.Orders.Count(o => o.Module == goal.Target);
            if (goal.Kind == BotGoalKind.FitModule ? here == 0 : _moduleGoalDone < Math.Max(1, goal.Amount))
            {
                if (ProgressRules.PickGoalModule(c.Market.Makers, goal.Target, flying, fit, c.Skills, spendable, _refused) is { } want)
                {
                    return want;
                }
                var line = c.Market.Makers.FirstOrDefault(l => l.Module == goal.Target);
                // A negative stock means built to order, and the gate cost is then added to the
                // price shown. A stock of 0 means out of stock.
                Why(now, line is null
                    ? $"goal module {Name(goal.Target)} is not sold at this port"
                    : line.Locked.Length > 0
                        ? $"goal module {Name(goal.Target)} is locked here ({line.Locked})"
                        : line.Stock != 0
                            ? $"saving for the goal module {Name(goal.Target)}: {line.Price + (line.Stock < 0 ? line.GateCost : 0):N0} cr, {spendable:N0} cr spendable after the reserve"
                            : $"goal module {Name(goal.Target)} is out of stock here");
            }
        }
        // This is also reached when the goal module is already met or could not be picked.
        return ProgressRules.PickModule(c.Market.Makers, flying, fit, c.Skills, spendable, _refused) ?? ProgressStep.None;
    }

    void Why(double now, string why)
    {
        if (why == _moduleWhy)
        {
            // The same wall twice says nothing the first time did not.
            return;
        }
        _moduleWhy = why;
        Log(now, "plan", why);
    }

    void Send(GameClient c, ProgressStep step, double now)
    {
        _pending = step;
        _pendingAt = now;
        switch (step.Kind)
        {
            case ProgressStepKind.SelectSkill:
                _pendingId = c.SelectSkill(step.Id);
                Status = ClientText.F("training {0}", step.Note);
                break;
            case ProgressStepKind.Fit:
                _replacing = c.Fitting?.Fit?.Modules.FirstOrDefault(m => m.Socket == step.Socket)?.Module ?? "";
                _pendingId = c.FitModule(step.Socket, step.Id);
                Status = ClientText.F("fitting {0}", Name(step.Id));
                break;
            case ProgressStepKind.Unfit:
                // To station storage, not thrown away.
                _pendingId = c.RemoveModule(step.Socket, false);
                Status = ClientText.F("moving {0} to storage", Name(step.Id));
                break;
            case ProgressStepKind.BuyShip:
                _pendingId = c.BuyShip(step.Id, "");
                Status = ClientText.F("buying a {0}", step.Note);
                break;
            case ProgressStepKind.TakeCommand:
                _pendingId = c.TakeCommand(step.FleetId);
                Status = ClientText.T("taking command of the new ship");
                break;
            case ProgressStepKind.BuyModule:
                // A module fitted in the same command replaces whatever sits on
                // that socket, so the one being thrown out is remembered first.
                _replacing = step.Socket.Length > 0 ? c.Fitting?.Fit?.Modules.FirstOrDefault(m => m.Socket == step.Socket)?.Module ?? "" : "";
                _pendingId = c.BuyModule(step.Id, 1, step.Socket, false);
                Status = ClientText.F("buying {0}", Name(step.Id));
                break;
            case ProgressStepKind.SellModule:
                // The answer may come as a trade receipt.
                _pendingId = c.SellModule(step.Id, step.Count);
                Status = ClientText.F("selling {0}", Name(step.Id));
                break;
            case ProgressStepKind.SellHull:
                _pendingId = c.SellShipToYard(step.FleetId);
                Status = ClientText.F("selling the {0} to the yard", step.Note);
                break;
        }
        // The views a trade or a fit must come after, or the reply is already old.
        (_waitFitView, _waitMarketView) = step.Kind switch
        {
            ProgressStepKind.BuyModule => (step.Socket.Length > 0 ? c.FittingViews : int.MinValue, c.MarketViews),
            ProgressStepKind.SellModule => (int.MinValue, c.MarketViews),
            _ => (int.MinValue, int.MinValue),
        };
        // Only a hull sale waits for a newer fleet view. Every other command clears that wait.
        _waitFleetView = step.Kind == ProgressStepKind.SellHull ? c.FleetViews : int.MinValue;
    }

    // A module taken off a socket for a better one: sold to the makers when it
    // has no further use, otherwise kept in station storage here, with what
    // happened said.
    void Replaced(GameClient c, ModuleDef old, ModuleDef fitted, double now)
    {
        // This holds every hull in the fleet, the flown one included.
        var spares = c.Fleet?.Ships.Select(s => Hulls.Find(s.Hull)).OfType<HullDef>().ToList() ?? [];
        var here = c.Market is { } m && c.DockedBody is { } b && m.BodyId == b.Id && m.SystemId == c.SystemId;
        if (ProgressRules.Fate(old, fitted, spares, here) == ModuleFate.Sell)
        {
            _sell.Enqueue(old.Id);
            Log(now, "plan", $"the replaced {old.Name} has no further use: selling it to the makers");
        }
        else
        {
            var why = !here ? "no market here to sell it"
                : spares.Any(h => h.Sockets.Any(s => s.Takes(old))) ? "another owned ship can use it" : "a spare";
            Log(now, "store", $"kept the replaced {old.Name} in station storage ({why})");
        }
    }

    void Accepted(GameClient c, ProgressStep step, double now)
    {
        switch (step.Kind)
        {
            case ProgressStepKind.SelectSkill:
                Log(now, "train", $"training {step.Note} ({step.Id})", $"started training {step.Note}");
                break;
            case ProgressStepKind.Fit:
                var fittedName = Name(step.Id);
                Log(now, "fit", $"fitted {fittedName} into {step.Socket}", $"fitted {fittedName}");
                if (Modules.Find(_replacing) is { } old && Modules.Find(step.Id) is { } newer)
                {
                    Replaced(c, old, newer, now);
                }
                // After a fit lands, the next decision waits for a fitting view that shows it.
                _waitFitView = c.FittingViews;
                break;
            case ProgressStepKind.BuyModule:
                var bought = Name(step.Id);
                // A negative stock marks a built-to-order line. It is logged as an order with its
                // build hours, not as a purchase.
                var ordered = c.Market?.Makers.FirstOrDefault(l => l.Module == step.Id) is { Stock: < 0 } made ? made : null;
                _moduleBuys++;
                if (Goal is { Kind: BotGoalKind.BuyModule } gb && gb.Target == step.Id)
                {
                    _moduleGoalDone++;
                }
                var replaced = Modules.Find(_replacing);
                Log(now, "buy", ordered is null
                    ? step.Socket.Length > 0 ? $"bought {bought} from {step.Note} for {step.Cost:N0} cr and fitted it into {step.Socket}{(replaced is null ? "" : $" over the {replaced.Name}")}"
                        : $"bought {bought} from {step.Note} for {step.Cost:N0} cr into storage here"
                    : $"ordered {bought} from {step.Note} for {step.Cost:N0} cr (built to order, ready in {ordered.Hours:0} h, into storage here)",
                    $"first module bought");
                if (step.Socket.Length > 0)
                {
                    Log(now, "fit", $"fitted {bought} into {step.Socket}", $"fitted {bought}");
                    // It went straight in, so the module it replaced follows the same rule.
                    if (replaced is not null && Modules.Find(step.Id) is { } fit)
                    {
                        Replaced(c, replaced, fit, now);
                    }
                }
                break;
            case ProgressStepKind.SellModule:
                // When the answer came as a command receipt rather than a trade, the credits show
                // as 0 and the count falls back to the step's own.
                var credits = c.LastTrade is { } tr && tr.CommandId == _pendingId ? tr.Credits : 0L;
                var count = c.LastTrade is { } tc && tc.CommandId == _pendingId ? (int)Math.Round(tc.Tonnes) : step.Count;
                // The sell queue loses only its head, and only when the head is this module. A
                // goal sale of another module leaves the queue alone.
                if (_sell.Count > 0 && _sell.Peek() == step.Id)
                {
                    _sell.Dequeue();
                }
                if (Goal is { Kind: BotGoalKind.SellModule } gs && gs.Target == step.Id)
                {
                    _moduleGoalDone += count;
                }
                Log(now, "sell", $"sold {(count > 1 ? $"{count} x " : "")}{Name(step.Id)} to the makers for {credits:N0} cr (scrap)", "first module sold");
                break;
            case ProgressStepKind.SellHull:
                Log(now, "yard", $"sold the {step.Note} to the yard (scrap, its hold empty; another ship stays as the spare)", "first hull sold to the yard");
                c.QueryFleet();
                break;
            case ProgressStepKind.Unfit:
                Log(now, "store", $"moved {Name(step.Id)} off {step.Socket} into storage for the new hull");
                if (_transfer.Count > 0)
                {
                    _transfer.Dequeue();
                }
                _waitFitView = c.FittingViews;
                break;
            case ProgressStepKind.BuyShip:
                Log(now, "ship", $"bought {step.Note} ({step.Cost:N0} cr)", $"bought {step.Note}");
                (_bought, _boughtAt) = (step.Id, now);
                c.QueryFleet();
                _nextAt = now + 2;
                break;
            case ProgressStepKind.TakeCommand:
                var left = step.Note;
                _swapFleet = 0;
                (_boughtAt, _asks) = (double.MinValue, 0);
                _askedAt = double.MinValue;
                Log(now, "helm", $"took command of the new hull; the {left} waits here (sold to the yard unless it is the starter or the only spare worker)", "flying the new hull");
                // The new hull restarts this stop's clock and its fitting baseline. DockBudget and
                // the wait for a fresh fitting view both start over for it.
                _requestedAt = now;
                _fitViews = c.FittingViews;
                _waitFleetView = c.FleetViews;
                c.QueryFitting();
                c.QueryFleet();
                break;
        }
        // Every bought thing carries a price, so the ledger is worth reading again.
        WriteSummary(now);
    }

    void Refused(ProgressStep step, string reason, double now)
    {
        // Refused keys stay until the next dock, so every planner skips this step for the rest of
        // the stop.
        _refused.Add(step.Key);
        var what = step.Kind switch
        {
            ProgressStepKind.SelectSkill => $"training {step.Note}",
            ProgressStepKind.Fit => $"fitting {Name(step.Id)} into {step.Socket}",
            ProgressStepKind.Unfit => $"moving {Name(step.Id)} off {step.Socket}",
            ProgressStepKind.BuyShip => $"buying {step.Note}",
            ProgressStepKind.BuyModule => step.Socket.Length > 0
                ? $"buying {Name(step.Id)} from {step.Note} and fitting it into {step.Socket}"
                : $"buying {Name(step.Id)} from {step.Note}",
            ProgressStepKind.SellModule => $"selling {Name(step.Id)} to the makers (it stays in storage)",
            ProgressStepKind.SellHull => $"selling the {step.Note} to the yard (it stays here as a spare)",
            _ => "taking command of the new hull",
        };
        Log(now, "refused", $"{what} refused ({reason}); trying something else");
        if (step.Kind == ProgressStepKind.Unfit && _transfer.Count > 0)
        {
            // Stays in the hull: the transfer moves on to the next module.
            _transfer.Dequeue();
        }
        if (step.Kind == ProgressStepKind.SellModule && _sell.Count > 0 && _sell.Peek() == step.Id)
        {
            // The module stays in storage.
            _sell.Dequeue();
        }
    }

    // Training finishes on its own clock: a rank that went up since the last
    // look is noticed and logged.
    void WatchSkills(GameClient c, double now)
    {
        foreach (var skill in ProgressRules.MinerPath.Select(s => s.Skill).Concat(c.SelectedSkills.Values).Where(s => s.Length > 0).Distinct())
        {
            var rank = c.Skills.Rank(skill);
            // A skill seen for the first time only records its rank. A rise is logged from the
            // second look on. _ranks lasts for the whole run, not one stop.
            if (_ranks.TryGetValue(skill, out var was) && rank > was)
            {
                var name = c.Skills.Catalog.Find(skill)?.Name ?? skill;
                Log(now, "skill", $"trained {name} to rank {rank}", $"{name} rank {rank}");
            }
            _ranks[skill] = rank;
        }
        Stats.Training = string.Join(", ", c.SelectedSkills.Values.Where(s => s.Length > 0).Select(s => c.Skills.Catalog.Find(s)?.Name ?? s));
    }

    void Log(double now, string kind, string text, string? milestone = null)
    {
        Stats.Add(now, kind, text, milestone);
        Console.WriteLine($"{BotStats.Stamp(now)} Progress: {text}");
    }

    static string Name(string module) => Modules.Find(module)?.Name ?? module;

    // The ledger of what the ship has done and spent, next to the profile.
    void WriteSummary(double now)
    {
        if (Folder is { } folder)
        {
            Write(Path.Combine(folder, "progress_summary.txt"), Stats.Summary(now));
        }
    }

    // A snapshot for the dashboard: the character, the goal and where it stands,
    // the fitting and the fleet, and what has just happened. From what the
    // server has said.
    void WriteState(GameClient c, double now)
    {
        var fit = c.OwnFit;
        // The crew: seats, beds, medical, and how many are aboard, wounded, cloned and implanted.
        var crew = c.Crew is { } cw ? new
        {
            seats = cw.Seats,
            beds = cw.Beds,
            medical = cw.Medical,
            aboard = cw.Members.Count(m => m.Status == "aboard"),
            wounded = cw.Members.Count(m => m.WoundedUntilUnixSeconds > cw.NowUnixSeconds),
            clones = cw.Members.Count(m => m.CloneUnixSeconds > 0),
            organics = cw.Members.Count(m => m.Implant.Length > 0),
        } : null;
        // The living hull, when the ship is one.
        var organics = c.Science?.Living is { } living && living.Organic ? new
        {
            mature = living.Maturity,
            slots = living.Slots,
            biohacks = living.Biohacks,
            scars = living.Scars.Length,
        } : null;
        // The science station, once it is started or owned.
        var building = c.Science?.Station is { } st && (st.Stage > 0 || st.Owner) ? new
        {
            stage = st.Stage,
            building = st.Building,
            benches = st.Benches,
            medicalBay = st.MedicalBay,
            cloneBank = st.CloneBank,
            owner = st.Owner,
        } : null;
        var contamination = c.Science?.Contamination ?? [];
        var voiding = c.Science is { PurgeEndsMs: > 0 };
        var specimens = c.Science?.SpecimenPlaces ?? 0;
        var canisters = c.Science?.Canisters ?? [];
        // The last blight outcome, with where it happened.
        var blight = c.LastBlight is { } bl ? $"{bl.Outcome} {bl.SystemId}:{bl.BodyId}" : "";
        // The blight still on this system's holdings, one entry per body, with
        // when the lockout ends.
        var blighted = (c.TerritoryViews.TryGetValue(c.SystemId, out var tv) ? tv.Holdings : Array.Empty<HoldingInfo>())
            .Where(h => h.BlightShown && (h.BlightCut > 0 || h.BlightLockoutUnixSeconds > 0))
            .Select(h => new { bodyId = h.BodyId, cut = h.BlightCut, endsAt = h.BlightEndsUnixSeconds, lockedUntil = h.BlightLockoutUnixSeconds });
        // Loose modules in storage at this port.
        var storage = c.Fitting is { } fittingView
            ? fittingView.Storage.Where(i => Modules.Find(i.Item) is not null).Select(i => $"{i.Item} x{i.Quantity:0}")
            : [];
        var state = new
        {
            time = Math.Round(now),
            character = new { system = c.SystemName(c.SystemId), dockedAt = c.DockedBody is { } b ? ClientText.Name(b.Name) : "" },
            brain = _brainStatus,
            task = Status,
            credits = c.Credits ?? 0,
            cargo = new { tonnes = Math.Round(c.Predicted.CargoMass, 1), capacity = c.Hull.CargoCapacity },
            fitting = new { hullId = fit.Hull.Id, hull = fit.Hull.Name, fitted = fit.Layout.Entries.Select(e => $"{e.Socket}={e.Module}"),
                sockets = fit.Hull.Sockets.Select((s, i) => (s, i)).Where(x => x.s.IsOutfit).Select(x => $"{x.s.Name} {fit.OutfitUsed(x.i):0.#}/{x.s.OutfitRoom:0.#} SEU"),
                fuel = new { tonnes = Math.Round(fit.FuelCapacity, 1), leg = Math.Round(fit.Hull.FuelPerJump, 2), jumps = Math.Round(fit.Jumps, 1) },
                power = new { draw = Math.Round(fit.DrawPu, 1), grid = Math.Round(fit.GridPu, 1) } },
            skillRanks = ProgressRules.MinerPath.Select(t => t.Skill).Distinct().ToDictionary(s => s, s => c.Skills.Rank(s)),
            selectedSkill = c.SelectedSkills,
            fleet = (c.Fleet?.Ships ?? []).Select(s => new { fleetId = s.FleetId, hull = s.Hull, name = s.Name, portBodyId = s.BodyId, flown = s.LiveShipId != 0 }),
            crew,
            science = organics,
            station = building,
            contamination,
            voiding,
            specimens,
            canisters,
            blight,
            blighted,
            storage,
            goal = Goal?.ToString() ?? "",
            // Why the goal file was set aside, while it stays in place to be fixed by hand.
            goalRefused = Goals.LastRejection ?? "",
            stats = new { Stats.Earned, Stats.Spent, tonnesMined = Math.Round(Stats.TonnesMined, 1), tonnesSold = Math.Round(Stats.TonnesSold, 1),
                sales = Stats.Sales, jumps = Stats.Jumps, docks = Stats.Docks, Stats.ModulesBought, Stats.ModulesSold, Stats.HullsSold },
            events = Stats.Events.TakeLast(12).Select(e => $"{BotStats.Stamp(e.At)} {e.Text}"),
            failures = Stats.Failures.TakeLast(8).Select(e => $"{BotStats.Stamp(e.At)} {e.Text}"),
        };
        // This is reached only with Folder set, because the caller checks it.
        Write(Path.Combine(Folder, "state.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Written and then swapped in, so anything reading these between rounds
    // never catches one half a rewrite.
    static void Write(string path, string text)
    {
        // If the temporary write fails, the previous file stays as it was. I/O and permission
        // errors are swallowed, so a bad folder does not stop the bot.
        var tmp = path + ".tmp";
        try
        {
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
