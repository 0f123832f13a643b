using So.Assistant;
using So.Contracts;
using So.Sim;
using So.Sim.Colonies;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Flight;
using So.Sim.Loss;
using So.Sim.Mining;
using So.Sim.Skills;
using So.Sim.Territory;
using So.Sim.World;
using Plan = So.Assistant.Plan;

namespace So.ClientCore.Tutorial;

/// <summary>
/// The lesson's port, run by So.Sim's own rules: the pilot's wallet, hold and storage; the
/// docked body's market (<see cref="Market"/>), the fit (<see cref="Fit.TryCreate(HullDef, IReadOnlyList{LayoutEntry}, out Fit?, out string)"/>),
/// the workshop (<see cref="CraftingCatalog"/>) and the assistant (<see cref="AssistantEngine"/>).
/// </summary>
public sealed partial class TutorialRunner
{
    private static readonly AssistantEngine Engine = new(HelpCorpus.Default, null);

    /// <summary>What the pilot carries that is not ore (ore is the ship's own ore hold), by item.</summary>
    private readonly Dictionary<string, double> _hold = new(StringComparer.Ordinal);

    /// <summary>What the pilot keeps at a body, by body id, then item.</summary>
    private readonly Dictionary<uint, Dictionary<string, double>> _storage = new();

    /// <summary>The markets traded at, kept so a sale moves the price for the next one.</summary>
    private readonly Dictionary<(uint System, uint Body), Market> _markets = new();

    private readonly HashSet<string> _known = new(StringComparer.Ordinal);
    private CraftJob? _job;
    private Counts _counts;

    /// <summary>The tutorial pilot's account: the key its sales and claims are booked under.</summary>
    public Guid Account { get; } = Guid.NewGuid();

    /// <summary>The pilot's skills: a new character's.</summary>
    public SkillSet Skills { get; } = new();

    public long Credits { get; private set; }
    public TradeResult? LastTrade { get; private set; }
    public ReasonCode LastRefusal { get; private set; }
    public FitError LastFitError { get; private set; }
    public ReasonCode LastCraftRefusal { get; private set; }
    public Plan? LastAssistant { get; private set; }

    /// <summary>The workshop job in hand has run its time.</summary>
    public bool CraftDone => _job is { } job && NowMs >= job.FinishesAtMs;

    /// <summary>The market of the body the ship is docked at, or null.</summary>
    public Market? DockedMarket => World.GetPilot(Player) is { Docked: true } p && System is { } here
        ? MarketAt(here.Id, p.DockedBody) : null;

    private Market? MarketAt(uint system, uint body)
    {
        if (_markets.TryGetValue((system, body), out var market)) return market;
        var spec = MarketBuilder.Cached(Galaxy, EconomyCatalog.Default)
            .FirstOrDefault(m => m.SystemId == system && m.BodyId == body);
        return spec is null ? null : _markets[(system, body)] = new Market(spec);
    }

    /// <summary>The market step the lesson clock stands at.</summary>
    private long MarketStep => (long)(Ticks / 30.0 / EconomyCatalog.Default.MarketStepSeconds);

    /// <summary>The docked market as the trade panel shows it.</summary>
    public MarketView? MarketView()
    {
        if (DockedMarket is not { } market) return null;
        market.CatchUp(MarketStep);
        var keys = new DemandKeys(Account);
        return new MarketView
        {
            SystemId = market.Spec.SystemId, BodyId = market.Spec.BodyId,
            Lines = [.. market.Spec.Lines.Select((l, i) => new MarketLine
            {
                Commodity = l.Commodity.Id, Ask = market.AskOf(i), Bid = market.BidPerTonne(i, keys, 0),
                Demand = market.Demand(i, keys), Stock = market.Stock(i), Trend = market.Trend(i),
            })],
            Hold = Cargo(), HoldCapacity = World.GetFit(Player).Stats.CargoCapacity,
            SaleFee = EconomyCatalog.Default.SaleFee,
        };
    }

    // ---- the hold ---------------------------------------------------------------------------

    /// <summary>The ore an item is carried as in the ore hold, or null for any other item.</summary>
    private static OreType? OreOf(string item) =>
        EconomyCatalog.Default.Find(item) is { } c && EconomyCatalog.Default.ForOre(c.OreType) == c ? c.OreType : null;

    /// <summary>How much of an item the ship carries.</summary>
    private double Aboard(string item) =>
        (OreOf(item) is { } ore ? World.GetOre(Player)[ore] : 0) + _hold.GetValueOrDefault(item);

    /// <summary>The storage of the body the ship is docked at, or null.</summary>
    private Dictionary<string, double>? StorageHere =>
        World.GetPilot(Player) is { Docked: true } p ? _storage.GetValueOrDefault(p.DockedBody) : null;

    /// <summary>How much of an item is at hand: aboard, and in storage where the ship is docked.</summary>
    private double Have(string item) => Aboard(item) + (StorageHere?.GetValueOrDefault(item) ?? 0);

    /// <summary>Take an item from the hold first, then from storage here; false (and nothing taken)
    /// when there is not that much at hand.</summary>
    private bool Take(string item, double quantity)
    {
        if (Have(item) + 1e-9 < quantity) return false;
        var ores = World.GetOre(Player);
        if (OreOf(item) is { } ore)
        {
            var fromOre = Math.Min(quantity, ores[ore]);
            ores = ores.Add(ore, -fromOre);
            quantity -= fromOre;
        }
        var fromGoods = Math.Min(quantity, _hold.GetValueOrDefault(item));
        Count(_hold, item, -fromGoods);
        quantity -= fromGoods;
        if (quantity > 1e-12) Count(StorageHere!, item, -quantity);
        Stow(ores);
        return true;
    }

    /// <summary>Put an item aboard (ore into the ore hold) or into storage where the ship is docked.</summary>
    private void Put(string item, double quantity, bool toHold)
    {
        if (!toHold && World.GetPilot(Player) is { Docked: true } p)
        {
            Count(_storage.TryGetValue(p.DockedBody, out var kept) ? kept : _storage[p.DockedBody] = new(StringComparer.Ordinal),
                item, quantity);
            return;
        }
        if (OreOf(item) is { } ore)
        {
            Stow(World.GetOre(Player).Add(ore, quantity));
            return;
        }
        Count(_hold, item, quantity);
        Stow(World.GetOre(Player));
    }

    private static void Count(Dictionary<string, double> stock, string item, double change)
    {
        var left = stock.GetValueOrDefault(item) + change;
        if (left > 1e-9) stock[item] = left;
        else stock.Remove(item);
    }

    /// <summary>Tonnes of what the hold carries besides ore.</summary>
    private double GoodsTonnes => _hold.Sum(kv => kv.Value * CraftingCatalog.Default.UnitTonnes(kv.Key));

    /// <summary>The ship's cargo mass set to its ore and goods, then its ore.</summary>
    private void Stow(OreHold ore)
    {
        World.SetCargo(Player, ore.Total + GoodsTonnes);
        World.SetOre(Player, ore);
    }

    /// <summary>The hold as cargo lines: the ore by its commodity, then everything else.</summary>
    private CargoLine[] Cargo()
    {
        var ore = World.GetOre(Player);
        return [.. EconomyCatalog.Default.Commodities.Where(c => OreOf(c.Id) is { } o && ore[o] > 1e-9)
                .Select(c => new CargoLine { Commodity = c.Id, Tonnes = ore[c.OreType] }),
            .. _hold.Select(kv => new CargoLine { Commodity = kv.Key, Tonnes = kv.Value })];
    }

    private static ItemStack[] Stacks(IEnumerable<KeyValuePair<string, double>> stock) =>
        [.. stock.Select(kv => new ItemStack { Item = kv.Key, Quantity = kv.Value })];

    // ---- the market ---------------------------------------------------------------------------

    /// <summary>Buy or sell at the docked market, at the price the market quotes; a limit
    /// refuses a price that moved past it.</summary>
    private ReasonCode Trade(TutorialTrade t, double limit = 0)
    {
        if (!World.GetPilot(Player).Docked) return ReasonCode.NotDocked;
        if (DockedMarket is not { } market) return ReasonCode.NoMarket;
        var line = market.Spec.IndexOf(t.Commodity);
        if (line < 0 || !(t.Tonnes > 0)) return ReasonCode.CommodityUnavailable;
        market.CatchUp(MarketStep);
        var keys = new DemandKeys(Account);
        if (t.Sell)
        {
            var tonnes = Math.Min(t.Tonnes, Aboard(t.Commodity));
            if (market.Spec.Lines[line].BidRef <= 0 || tonnes <= 1e-9) return ReasonCode.CommodityUnavailable;
            var sale = market.QuoteSell(line, keys, tonnes, EconomyCatalog.Default.SaleFee);
            if (limit > 0 && sale.UnitPrice < limit) return ReasonCode.PriceChanged;
            market.ApplySell(line, keys, tonnes);
            Take(t.Commodity, tonnes);
            Credits += sale.Net;
            LastTrade = new TradeResult
            {
                Commodity = t.Commodity, Tonnes = tonnes, Sell = true, Credits = sale.Net, Fee = sale.Fee, Balance = Credits,
            };
            _counts = _counts with { Sold = _counts.Sold + 1 };
            return ReasonCode.None;
        }
        if (market.QuoteBuy(line, t.Tonnes) is not { } buy) return ReasonCode.CommodityUnavailable;
        if (limit > 0 && buy.UnitPrice > limit) return ReasonCode.PriceChanged;
        if (buy.Gross > Credits) return ReasonCode.NoFunds;
        if (t.Tonnes * CraftingCatalog.Default.UnitTonnes(t.Commodity) > World.GoodsRoom(Player) + 1e-9)
            return ReasonCode.NoCargoSpace;
        market.ApplyBuy(line, t.Tonnes);
        Credits -= buy.Gross;
        Put(t.Commodity, t.Tonnes, true);
        LastTrade = new TradeResult
        {
            Commodity = t.Commodity, Tonnes = t.Tonnes, Sell = false, Credits = buy.Gross, Balance = Credits,
        };
        return ReasonCode.None;
    }

    // ---- the fit ------------------------------------------------------------------------------

    /// <summary>Fit a module into a socket, or empty the socket when none is named: the layout
    /// changed by that one socket, built again by the sim's own fitting rules. Only at a port.</summary>
    private void Refit(TutorialFit f)
    {
        if (!World.GetPilot(Player).Docked) return;
        var fit = World.GetFit(Player);
        var entries = fit.Layout.Entries.Where(e => e.Socket != f.Socket).ToList();
        if (f.Module is { Length: > 0 } module) entries.Add(new LayoutEntry(f.Socket, module));
        LastFitError = Fit.TryCreate(fit.Hull, entries, out var made, out _);
        if (LastFitError == FitError.None) World.Reequip(Player, made!);
    }

    /// <summary>Whether a socket holds the module ("socket=module"; "socket=" for an empty one).</summary>
    private bool Fitted(string? target) => target?.Split('=', 2) is [var socket, var module]
        && (World.GetFit(Player).Layout.Entries.FirstOrDefault(e => e.Socket == socket).Module ?? "") == module;

    // ---- the workshop -------------------------------------------------------------------------

    /// <summary>The facilities of the docked port's class.</summary>
    private IEnumerable<string> FacilitiesHere => DockedMarket is { } market
        ? CraftingCatalog.Default.FacilitiesAt(market.Spec.Class).Select(f => f.Id) : [];

    /// <summary>The workshop as the crafting panel shows it, while docked at a port.</summary>
    public CraftingView? CraftingView() => DockedMarket is { } market
        ? new CraftingView
        {
            SystemId = market.Spec.SystemId, BodyId = market.Spec.BodyId, Facilities = [.. FacilitiesHere],
            Known = [.. _known], Jobs = _job is { } job ? [job] : [], Storage = Stacks(StorageHere ?? []),
            Hold = Stacks(Cargo().Select(l => KeyValuePair.Create(l.Commodity, l.Tonnes))),
            HoldCapacity = World.GetFit(Player).Stats.CargoCapacity, ServerTimeMs = NowMs,
        }
        : null;

    /// <summary>Start a craft, collect it once done, or learn a recipe from its blueprint.</summary>
    private ReasonCode Craft(TutorialCraft c)
    {
        var catalog = CraftingCatalog.Default;
        switch (c.Kind)
        {
            case "learn":
                if (catalog.Teaches(c.Id) is not { } taught) return ReasonCode.UnknownRecipe;
                if (!Take(c.Id, 1)) return ReasonCode.NotEnoughItem;
                _known.Add(taught.Id);
                return ReasonCode.None;
            case "collect":
                if (!World.GetPilot(Player).Docked) return ReasonCode.NotDocked;
                if (_job is not { } done || !CraftDone) return ReasonCode.CraftBusy;
                var made = catalog.Recipe(done.Job)!.Outputs.Select(o => (o.Item, Qty: o.Qty * done.Runs)).ToList();
                if (c.ToHold && made.Sum(o => o.Qty * catalog.UnitTonnes(o.Item)) > World.GoodsRoom(Player) + 1e-9)
                    return ReasonCode.NoSpace;
                foreach (var (item, qty) in made) Put(item, qty, c.ToHold);
                _job = null;
                _counts = _counts with { Collected = _counts.Collected + 1 };
                return ReasonCode.None;
        }
        if (DockedMarket is not { } market) return ReasonCode.NotDocked;
        // The same order again while it runs is the order already given.
        if (_job is { } running) return running.Job == c.Id ? ReasonCode.None : ReasonCode.CraftBusy;
        var refusal = catalog.CanCraft(c.Id, c.Runs, _known, FacilitiesHere, Have, Skills);
        if (refusal != CraftRefusal.None)
            return refusal switch
            {
                CraftRefusal.NoFacility => ReasonCode.NoFacility,
                CraftRefusal.MissingInputs => ReasonCode.NotEnoughItem,
                CraftRefusal.BadRuns => ReasonCode.Invalid,
                _ => ReasonCode.UnknownRecipe,
            };
        var recipe = catalog.Recipe(c.Id)!;
        foreach (var (item, qty) in CraftingCatalog.Inputs(recipe, c.Runs, Skills)) Take(item, qty);
        _job = new CraftJob
        {
            Job = recipe.Id, Runs = c.Runs, SystemId = market.Spec.SystemId, BodyId = market.Spec.BodyId,
            StartedAtMs = NowMs, FinishesAtMs = NowMs + catalog.CraftSeconds(recipe, c.Runs, Skills) * 1000,
        };
        return ReasonCode.None;
    }

    // ---- the assistant ------------------------------------------------------------------------

    /// <summary>What the assistant may know of the lesson: where the ship is, what it carries and
    /// the market it is docked at.</summary>
    public AssistantView AssistantSees()
    {
        var pilot = World.GetPilot(Player);
        var here = System;
        return new AssistantView
        {
            SystemId = here?.Id ?? 0, SystemName = here?.Name ?? "", InTutorial = true,
            DockedBodyId = pilot.DockedBody,
            DockedName = World.Bodies.FirstOrDefault(b => b.Id == pilot.DockedBody && pilot.Docked).Name ?? "",
            Bodies = [.. World.Bodies.Select(b => new ViewBody(b.Id, b.Name, b.Kind.ToString().ToLowerInvariant())
            {
                HasMarket = here is { } s && MarketAt(s.Id, b.Id) is not null,
                Holdable = _holding is { } h && h.Body == b.Id && h.Claimable && !h.Protected,
                YouOwn = Colony?.Body == b.Id,
            })],
            KnownSystems = [.. Known.Select(id => new ViewNamed(id.ToString(), Galaxy.Find(id)?.Name ?? ""))],
            RouteTo = to => here is { } s && Galaxy.JumpRoute(s.Id, to) is { Count: > 1 } route ? route.Skip(1).ToList() : null,
            Credits = Credits, Hold = Cargo(), HoldFree = World.GoodsRoom(Player),
            Market = MarketView()?.Lines ?? [], SaleFee = EconomyCatalog.Default.SaleFee,
            Items = [.. EconomyCatalog.Default.Commodities.Select(c => new ViewNamed(c.Id, c.Name))
                .Concat(CraftingCatalog.Default.Items.Select(i => new ViewNamed(i.Id, i.Name)))],
            Recipes = [.. CraftingCatalog.Default.Recipes.Where(r => r.Starter || _known.Contains(r.Id))
                .Select(r => new ViewNamed(r.Id, r.Name))],
            Fleet = FleetView()?.Ships ?? [],
        };
    }

    /// <summary>A question to the assistant, answered by its engine; or the confirmation of the
    /// plan it last proposed, carried out here as the command it stands for.</summary>
    private void Ask(TutorialAsk ask)
    {
        if (ask.Confirm)
        {
            if (LastAssistant is not { Reply.Kind: AssistantReplyKind.Preview, Command: { } command } plan) return;
            LastRefusal = Carry(command);
            LastAssistant = plan with { Reply = plan.Reply with { Kind = AssistantReplyKind.Action } };
            return;
        }
        if (ask.Text is { Length: > 0 } text) LastAssistant = Engine.AnswerFast(text, AssistantSees(), ask.HelpOnly);
    }

    /// <summary>A confirmed plan's command, run by the lesson as it would be by the game.</summary>
    private ReasonCode Carry(object command)
    {
        switch (command)
        {
            case TradeOrder t:
                return Trade(new TutorialTrade(t.Commodity, t.Tonnes, t.Sell), t.LimitPrice);
            case StartCraft s:
                return LastCraftRefusal = Craft(TutorialCraft.Craft(s.Recipe, s.Runs));
            case FitModule f:
                Refit(new TutorialFit(f.Socket, f.Module));
                return LastFitError == FitError.None ? ReasonCode.None : ReasonCode.WrongSocket;
            case JumpRequest j:
                return (Jump = Charge(j.DestinationSystemId)).Refusal == JumpRefusal.None ? ReasonCode.None : ReasonCode.NoRoute;
            case SetFleetOrder o:
                return (FleetReceipt = Command(new TutorialFleetCommand("order", o.CommandId, o.FleetId, o.Order))).Reason;
            case TerritoryCommand tc:
                return _colonyRefusal = tc.Kind switch
                {
                    TerritoryCommandCode.Claim => Command(new TutorialColonyCommand("claim")),
                    TerritoryCommandCode.Attack => Command(new TutorialColonyCommand("attack")),
                    _ => Command(new TutorialColonyCommand("attack", null, false)),
                };
            case ColonyCommand cc:
                return _colonyRefusal = Command(cc.Kind switch
                {
                    ColonyCommandCode.Supply => new TutorialColonyCommand("supply", cc.Item.Length > 0 ? cc.Item : null),
                    ColonyCommandCode.Settle => new TutorialColonyCommand("settle"),
                    ColonyCommandCode.StartTerraform => new TutorialColonyCommand("terraform"),
                    _ => new TutorialColonyCommand(cc.Kind == ColonyCommandCode.SetTrade ? "trade" : cc.Kind.ToString(), null, cc.TradeOn),
                });
        }
        return ReasonCode.Invalid;
    }

    /// <summary>The port's conditions: the market, the fit, the workshop and the assistant.</summary>
    private bool HoldsAtPort(Condition c)
    {
        var from = _stepLedgers[StepIndex];
        return c.Kind switch
        {
            "trade_open" => View.TradeOpen && DockedMarket is not null,
            "trade_closed" => !View.TradeOpen,
            "sold" => _counts.Sold > from.Counts.Sold && (c.Target is null || LastTrade?.Commodity == c.Target),
            "fit_open" => View.FitOpen && World.GetPilot(Player).Docked,
            "fit_closed" => !View.FitOpen,
            "fitted" => Fitted(c.Target),
            "craft_open" => View.CraftOpen && DockedMarket is not null,
            "craft_closed" => !View.CraftOpen,
            "craft_started" => _job is { } job && (c.Target is null || job.Job == c.Target),
            "collected" => _counts.Collected > from.Counts.Collected,
            "learned" => c.Target is null ? _known.Count > from.Known.Count : _known.Contains(c.Target),
            "assistant_open" => View.AssistantOpen,
            "assistant_help" => LastAssistant is { Reply.Kind: AssistantReplyKind.Help },
            "assistant_preview" => LastAssistant is { Reply.Kind: AssistantReplyKind.Preview },
            "assistant_sent" => LastAssistant is { Reply.Kind: AssistantReplyKind.Action } && LastRefusal == ReasonCode.None,
            "assistant_refused" => LastAssistant is { Reply.Kind: AssistantReplyKind.Refused },
            _ => false,
        };
    }

    // ---- what a step started from -------------------------------------------------------------

    /// <summary>Events counted since the lesson began; a step waiting on one compares with its start.</summary>
    private readonly record struct Counts(int Sold, int Collected, int Bought, int Boarded, int Resolved);

    /// <summary>Where the ship stood and what the pilot held, owned and had under way when a step began.</summary>
    private sealed record Ledger(StarSystem? Here, ShipState At, OreHold Ore, PilotState Pilot, Fit Fit, long Credits,
        Dictionary<string, double> Hold, Dictionary<uint, Dictionary<string, double>> Storage,
        HashSet<string> Known, CraftJob? Job, JumpStatus? Jump, Plan? Assistant, Counts Counts,
        (uint FleetId, string Name, FleetOrder Order, double UsableCargo, int RangeJumps)[] Fleet, Holding? Holding, bool Attacking, ColonyState? Colony);

    private Ledger Keep() => new(_here, World.Get(Player), World.GetOre(Player), World.GetPilot(Player), World.GetFit(Player), Credits,
        new(_hold, StringComparer.Ordinal), _storage.ToDictionary(kv => kv.Key, kv => new Dictionary<string, double>(kv.Value, StringComparer.Ordinal)),
        new(_known, StringComparer.Ordinal), _job, Jump, LastAssistant, _counts,
        [.. _fleet.Select(w => (w.FleetId, w.Name, w.Order, w.UsableCargo, w.RangeJumps))], _holding, _attacking, Colony?.Clone());

    /// <summary>The lesson's own start: its wallet, what it stores where, its fleet and its colony.</summary>
    private void Open()
    {
        Credits = Lesson.Credits;
        _hold.Clear();
        _storage.Clear();
        foreach (var stock in Lesson.Storage ?? [])
            if (World.Bodies.FirstOrDefault(b => b.Name == stock.At) is { Id: not 0 } at)
                Count(_storage.TryGetValue(at.Id, out var kept) ? kept : _storage[at.Id] = new(StringComparer.Ordinal),
                    stock.Item, stock.Quantity);
        _markets.Clear();
        _known.Clear();
        _job = null;
        _counts = default;
        LastTrade = null;
        LastRefusal = ReasonCode.None;
        LastFitError = FitError.None;
        LastCraftRefusal = ReasonCode.None;
        LastAssistant = null;
        OpenSpace();
        Stow(World.GetOre(Player));
    }

    /// <summary>Back to what a step began with.</summary>
    private void Resume(Ledger from)
    {
        Credits = from.Credits;
        _hold.Clear();
        foreach (var (item, qty) in from.Hold) _hold[item] = qty;
        _storage.Clear();
        foreach (var (body, kept) in from.Storage) _storage[body] = new(kept, StringComparer.Ordinal);
        _known.Clear();
        _known.UnionWith(from.Known);
        _job = from.Job;
        _counts = from.Counts;
        LastAssistant = from.Assistant;
        ResumeSpace(from);
    }
}
