using So.Contracts;
using So.Sim;
using So.Sim.Colonies;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Fleet;
using So.Sim.Loss;
using So.Sim.Skills;
using So.Sim.Territory;
using So.Sim.World;
using ColonyLaw = So.Sim.Colonies.Colony;

namespace So.ClientCore.Tutorial;

/// <summary>
/// The lesson beyond the port, run by So.Sim's own rules: the jump (<see cref="JumpCharge"/>),
/// the fleet (<see cref="FleetOrderCheck"/>), boarding (<see cref="BoardingTable"/>), and a world
/// to take (<see cref="Conquest"/>) and settle (<see cref="ColonyLaw"/>).
/// </summary>
public sealed partial class TutorialRunner
{
    private readonly List<Worker> _fleet = new();
    private BoardingTable _boarding = new();
    private Holding? _holding;
    private ColonyRules? _colonyRules;
    private bool _attacking;
    private ReasonCode _colonyRefusal;

    // ---- the galaxy and the jump --------------------------------------------------------------

    public JumpStatus? Jump { get; private set; }

    /// <summary>While the drive charges above the jump-speed ceiling the charge holds: the speed
    /// to ease off to, else null.</summary>
    public double? JumpPausedAt
    {
        get
        {
            // Only a charging drive can be paused.
            if (Jump is not { State: JumpState.Charging }) return null;
            var fit = World.GetFit(Player);
            var me = World.Get(Player);
            return JumpCharge.Paused(fit.Hull, fit.Stats, me.CargoMass, me.Speed)
                ? JumpCharge.JumpSpeed(fit.Stats, me.CargoMass) : null;
        }
    }

    /// <summary>The jump key: the drive starts toward the system plotted on the galaxy map.</summary>
    private void PressJump()
    {
        // Pressing again during a charge does nothing, so the countdown is never restarted. A
        // refused or finished status is replaced by a fresh attempt.
        if (Jump is { State: JumpState.Charging } || View.Plotted is not { } to) return;
        Jump = Charge(to);
    }

    /// <summary>Start the drive toward a system a lane away, undocked and from clear space.</summary>
    private JumpStatus Charge(uint to)
    {
        // The first failing check is the one reported: unknown system, then no lane, then docked,
        // then not clear.
        var refusal = System is not { } here || Galaxy.Find(to) is null ? JumpRefusal.UnknownSystem
            : !Lanes(here.Id).Contains(to) ? JumpRefusal.NoLane
            : World.GetPilot(Player).Docked ? JumpRefusal.Docked
            : !here.JumpClear(World.Get(Player).Position) ? JumpRefusal.NotClear
            : JumpRefusal.None;
        return refusal != JumpRefusal.None
            ? new JumpStatus { State = JumpState.Refused, DestinationSystemId = to, Refusal = refusal }
            : new JumpStatus
            {
                State = JumpState.Charging, DestinationSystemId = to,
                DepartTick = Ticks + JumpCharge.Ticks(World.GetFit(Player).Hull, Skills.Stat(SkillStats.JumpCharge)),
            };
    }

    /// <summary>The ship comes out in the system it jumped to: that system's bodies, the ship at its
    /// arrival point no faster than the arrival speed, with its fit, defences and hold.</summary>
    private void Arrive(uint to)
    {
        // Only reached from a charge that passed Charge's checks, so the current and destination
        // systems were both known.
        var from = System!;
        var there = Galaxy.Find(to)!;
        var me = World.Get(Player);
        var fit = World.GetFit(Player);
        var ore = World.GetOre(Player);
        var defenses = World.GetDefenses(Player);
        // A ship faster than the arrival speed keeps its direction but is scaled down. At 300 with
        // an arrival speed of 100, velocity is multiplied by 1/3.
        var arrival = JumpCharge.ArrivalSpeed(fit.Stats, me.CargoMass);
        _here = there;
        // The new world starts empty. Lesson ships and their definitions stay behind with the old
        // one.
        World = new SectorWorld(0);
        _drones.Clear();
        _droneDefs.Clear();
        foreach (var b in there.SimBodies()) World.AddBody(b);
        Player = World.Spawn(me with
        {
            Position = there.ArrivalPoint(from),
            Velocity = me.Speed > arrival ? me.Velocity * (arrival / me.Speed) : me.Velocity,
        }, fit.Defenses, fit);
        // The defences as they stood before the jump are put back, so damage carries across.
        World.Restore(Player, defenses, default);
        // The hold's ore is stowed again in the new world.
        Stow(ore);
        // Target ids and boardings belong to the old world, so both are cleared.
        PlayerTarget = 0;
        _boarding = new BoardingTable();
        Jump = new JumpStatus { State = JumpState.Arrived, DestinationSystemId = to };
    }

    // ---- the fleet ----------------------------------------------------------------------------

    public bool HasFleet => Lesson.Fleet is { Length: > 0 };
    public IEnumerable<uint> Owned => _fleet.Select(w => w.FleetId);
    public CommandReceipt? FleetReceipt { get; private set; }

    /// <summary>The fleet ranks of the pilot's skills.</summary>
    private FleetSkills FleetRanks => FleetSkills.From(Skills);

    public FleetView? FleetView()
    {
        if (!HasFleet) return null;
        var ranks = FleetRanks;
        return new FleetView
        {
            Ships = [.. _fleet.Select(Info)], Total = _fleet.Count, RangeJumps = ranks.RangeJumps,
            HostilePermitted = ranks.HostilePermitted, EscortsAllowed = ranks.Escorts,
        };
    }

    private static FleetShipInfo Info(Worker w) => new()
    {
        FleetId = w.FleetId, Name = w.Name, Hull = w.Fit.Hull.Id, SystemId = w.Order.HomeSystem, BodyId = w.Order.HomeBody,
        UsableCargo = w.UsableCargo, ShieldShare = w.ShieldShare, ArmourShare = w.ArmourShare, HullShare = 1,
        Order = new FleetOrderInfo
        {
            Job = Enum.TryParse<FleetJobCode>(w.Order.Kind.ToString(), out var job) ? job : FleetJobCode.Stay,
            Risk = (AllowedRiskCode)w.Order.Risk, Fight = w.Order.IfAttacked == IfAttacked.Fight,
            HomeSystem = w.Order.HomeSystem, HomeBody = w.Order.HomeBody,
            TargetSystem = w.Order.TargetSystem, TargetBody = w.Order.TargetBody, Belt = w.Order.Belt,
            DestSystem = w.Order.DestSystem, DestBody = w.Order.DestBody, Item = w.Order.Item, Tonnes = w.Order.Tonnes,
            Budget = w.Order.Budget, MaxPrice = w.Order.MaxPrice, Systems = [.. w.Order.Systems], Watch = w.Order.Watch,
            HelpSystem = w.Order.HelpSystem, HelpBody = w.Order.HelpBody, NoHelp = !w.Order.MayHelp,
            RouteSystems = [.. w.Order.Route.Select(p => p.System)], RouteBodies = [.. w.Order.Route.Select(p => p.Body)],
        },
    };

    /// <summary>
    /// Ids run 1, 2, 3 in order of enlistment. The list only grows between resets, so they stay
    /// unique.
    /// </summary>
    private void Enlist(string name, uint system, uint body) => _fleet.Add(new Worker
    {
        Owner = Account, FleetId = (uint)_fleet.Count + 1, Name = name, Fit = StarterFit,
        Order = FleetOrder.Default(FleetOrderKind.Stay, system, body),
    });

    /// <summary>A fleet command from the fleet panel: buy a workboat at the port, or give a ship an order.</summary>
    private CommandReceipt Command(TutorialFleetCommand f)
    {
        var reason = f.Kind switch
        {
            "buy" => Buy(),
            "order" => Order(f.FleetId, f.Order),
            "recall" => _fleet.FirstOrDefault(w => w.FleetId == f.FleetId) is { } ship
                ? Order(ship.FleetId, Info(ship).Order with { Job = FleetJobCode.Stay,
                    TargetSystem = ship.Order.HomeSystem, TargetBody = ship.Order.HomeBody })
                : ReasonCode.NotFound,
            _ => ReasonCode.Invalid,
        };
        // Accepted only when the reason is None. Any other reason is sent back with the same
        // command id.
        return new CommandReceipt { CommandId = f.CommandId, Accepted = reason == ReasonCode.None, Reason = reason };
    }

    /// <summary>The port's shipyard sells a workboat at the sim's price.</summary>
    private ReasonCode Buy()
    {
        // Checked in order: docked, then a market, then credits. Credits are taken only after all
        // three pass.
        if (!World.GetPilot(Player).Docked) return ReasonCode.NotDocked;
        if (DockedMarket is not { } yard) return ReasonCode.NoMarket;
        if (Credits < FleetRules.WorkboatPrice) return ReasonCode.NotEnoughCredits;
        Credits -= FleetRules.WorkboatPrice;
        // The name's number is count + 1, the same as the id Enlist will give.
        Enlist(ClientText.F("{0} {1}", ClientText.Name(StarterFit.Hull.Name), _fleet.Count + 1), yard.Spec.SystemId, yard.Spec.BodyId);
        _counts = _counts with { Bought = _counts.Bought + 1 };
        return ReasonCode.None;
    }

    /// <summary>An order for one ship, taken only when the sim's order check passes it.</summary>
    private ReasonCode Order(uint fleetId, FleetOrderInfo? info)
    {
        // An unknown ship or a missing order is NotFound, before the job is even read.
        if (_fleet.FirstOrDefault(w => w.FleetId == fleetId) is not { } ship || info is null) return ReasonCode.NotFound;
        // The order card's jobs each fill one kind's order; the kinds' own names go by name.
        if (info.Job switch
        {
            FleetJobCode.GoToSystem => FleetOrderKind.Stay, FleetJobCode.TrackBelt => FleetOrderKind.Mine,
            FleetJobCode.PickUp => FleetOrderKind.Haul, FleetJobCode.Watch => FleetOrderKind.Scout,
            FleetJobCode.WreckScrap => FleetOrderKind.Salvage, FleetJobCode.SellTrack => FleetOrderKind.Supply,
            FleetJobCode.Sightseeing or FleetJobCode.EscortYou => FleetOrderKind.Escort,
            _ => Enum.TryParse<FleetOrderKind>(info.Job.ToString(), out var named) ? named : (FleetOrderKind?)null,
        } is not FleetOrderKind kind) return ReasonCode.Invalid;
        // Zip pairs systems with bodies and stops at the shorter list, so an extra unpaired entry
        // is dropped.
        var order = new FleetOrder
        {
            Kind = kind, Risk = (AllowedRisk)info.Risk, IfAttacked = info.Fight ? IfAttacked.Fight : IfAttacked.Flee,
            WhenDone = info.ReturnAndWait ? WhenDone.ReturnAndWait : WhenDone.RemainIdle,
            HomeSystem = info.HomeSystem, HomeBody = info.HomeBody, TargetSystem = info.TargetSystem,
            TargetBody = info.TargetBody, Belt = info.Belt, DestSystem = info.DestSystem, DestBody = info.DestBody,
            Item = info.Item, Tonnes = info.Tonnes, Budget = info.Budget, MaxPrice = info.MaxPrice,
            Systems = info.Systems, Watch = info.Watch, UnloadTo = info.SellAtMarket ? UnloadTo.Market : UnloadTo.Storage,
            Group = info.Group, Guards = info.Guards, SplitGuards = info.SplitGuards, MayHelp = !info.NoHelp,
            HelpSystem = info.HelpSystem, HelpBody = info.HelpBody, Window = (WorkWindow)info.Window,
            MoreHomes = [.. info.MoreHomeSystems.Zip(info.MoreHomeBodies, (s, b) => new HomePlace(s, b))],
            HoldingHome = info.HoldingHome, FleeAt = info.FleeAt, ToColony = info.ToColony, AnyWorld = info.AnyWorld,
            Goods = (ColonyGoods)info.Goods, Lode = info.Lode, Lode2 = info.Lode2,
            Route = [.. info.RouteSystems.Zip(info.RouteBodies, (s, b) => new HomePlace(s, b))],
        };
        var view = new RiskView();
        view.Known.UnionWith(Known);
        // Others is the rest of the fleet, without the ship being ordered.
        var refusal = FleetOrderCheck.Check(new FleetOrderContext
        {
            Galaxy = Galaxy, Known = Known, HasMarket = (s, b) => MarketAt(s, b) is not null, Skills = FleetRanks,
            View = view, Others = _fleet.Where(w => w != ship).ToList(), Tick = Ticks, LeaderSystem = System?.Id,
        }, ship, ship.Order.HomeSystem, order, out var usable, out var range);
        // On any refusal the ship keeps its old order, cargo and range.
        if (refusal != OrderRefusal.None)
            return refusal switch
            {
                OrderRefusal.NotQualified => ReasonCode.NotQualified,
                OrderRefusal.TooMany => ReasonCode.FleetLimit,
                OrderRefusal.OutOfRange => ReasonCode.OutOfRange,
                OrderRefusal.RiskNotLearned => ReasonCode.RiskNotLearned,
                OrderRefusal.NoRoute => ReasonCode.NoRoute,
                OrderRefusal.NoMarket => ReasonCode.NoMarket,
                OrderRefusal.UnknownPlace => ReasonCode.NotFound,
                _ => ReasonCode.Invalid,
            };
        // Order, usable cargo and range are set together, and only once the check passes.
        ship.Order = order;
        ship.UsableCargo = usable;
        ship.RangeJumps = range;
        return ReasonCode.None;
    }

    // ---- boarding -----------------------------------------------------------------------------

    /// <summary>A boarding by the pilot is under way.</summary>
    public bool Boarding => _boarding.By(Player.Value) is not null;
    public BoardOutcome? LastBoarding { get; private set; }

    /// <summary>Board the targeted ship; the boarding table refuses what may not start.</summary>
    private void Board(BoardActionCode code)
    {
        // Action codes above Capture and an empty target are ignored.
        if (code > BoardActionCode.Capture || PlayerTarget == 0) return;
        _boarding.Start(World, Player, new ShipId(PlayerTarget), (BoardAction)code, BoardingContext.Plain);
    }

    /// <summary>A boarding done: what it took comes aboard.</summary>
    private void Boarded(BoardOutcome outcome)
    {
        LastBoarding = outcome;
        // A cancelled boarding counts as neither resolved nor boarded.
        if (outcome.Cancelled) return;
        _counts = _counts with
        {
            Resolved = _counts.Resolved + 1, Boarded = _counts.Boarded + (outcome.Success ? 1 : 0),
        };
        // Only a successful boarding of a lesson ship brings anything aboard.
        if (!outcome.Success || !_droneDefs.TryGetValue(outcome.Attempt.Target, out var taken)) return;
        switch (outcome.Attempt.Action)
        {
            case BoardAction.TakeCargo when taken is { Item: { Length: > 0 } item, Quantity: > 0 }:
                // Takes no more than fits. 10 units at 1.5 t each into 6 t of room gives 4.
                Put(item, Math.Min(taken.Quantity, World.GoodsRoom(Player) / CraftingCatalog.Default.UnitTonnes(item)), true);
                // The ship is emptied both in its definition and in the world, so a second
                // boarding finds nothing to take.
                _droneDefs[outcome.Attempt.Target] = taken with { Quantity = 0, Cargo = 0 };
                if (World.Contains(new ShipId(outcome.Attempt.Target))) World.SetCargo(new ShipId(outcome.Attempt.Target), 0);
                break;
            case BoardAction.TakeMoney:
                // Money is a fixed sum, whatever the ship is.
                Credits += BoardingRules.NpcCarriedCredits;
                break;
        }
    }

    /// <summary>The boarding card of a disabled lesson ship, or of one being boarded.</summary>
    public BoardingCard? BoardCard(uint target)
    {
        if (!_droneDefs.ContainsKey(target) || !World.Contains(new ShipId(target))) return null;
        var ship = new ShipId(target);
        var active = _boarding.On(target);
        var blocked = _boarding.Check(World, Player, ship, BoardingContext.Plain);
        // No card for a lesson ship that is neither disabled nor being boarded.
        if (active is null && blocked == BoardRefusal.NotDisabled) return null;
        return new BoardingCard
        {
            TargetShipId = target, Blocked = (BoardBlockCode)blocked, Active = active is not null,
            ActiveAction = active is { } a ? (BoardActionCode)a.Action : default, Attempts = _boarding.Attempts(target),
            Odds = [.. _boarding.Card(Player, ship, BoardingContext.Plain).Select(o => new BoardOddsInfo
            {
                Action = (BoardActionCode)o.Action, Percent = o.Percent, Base = o.Base, Skill = o.Skill, Size = o.Size, Risk = o.Risk,
            })],
        };
    }

    /// <summary>The boarding action a step names: fuel, cargo, money or capture.</summary>
    private static BoardAction? ActionNamed(string? word) => word?.ToLowerInvariant() switch
    {
        "fuel" => BoardAction.TakeFuel,
        "cargo" => BoardAction.TakeCargo,
        "money" => BoardAction.TakeMoney,
        "capture" => BoardAction.Capture,
        _ => null,
    };

    // ---- the colony ---------------------------------------------------------------------------

    public bool HasColony => Lesson.Colony is not null;

    /// <summary>The pilot's colony once the world is claimed, else null.</summary>
    public ColonyState? Colony { get; private set; }

    /// <summary>The lesson's colony world as the territory rules see it, of the lesson's class.</summary>
    private SystemBody? ColonyWorld
    {
        get
        {
            if (Lesson.Colony is not { } def) return null;
            // An unknown or missing class falls back to Rock, ignoring case.
            var kind = Enum.TryParse<PlanetClass>(def.Class, true, out var named) ? named : PlanetClass.Rock;
            // The galaxy's body is preferred, with the lesson's class laid over it. Otherwise the
            // body is built from the sim world's one.
            if (System?.Bodies.FirstOrDefault(b => b.Name == def.Body) is { } there) return there with { Class = kind };
            return World.Bodies.Where(b => b.Name == def.Body)
                .Select(b => new SystemBody(b.Id, b.Name, b.Kind, kind, b.Position, b.Radius, false)).FirstOrDefault();
        }
    }

    /// <summary>
    /// An item the economy catalog does not know is priced at 0.
    /// </summary>
    private static double Price(string item) => EconomyCatalog.Default.Find(item)?.Price ?? 0;

    /// <summary>A colony command from the territory card: attack the world's holder, claim it,
    /// supply it, start terraforming, settle it, or set its trade.</summary>
    private ReasonCode Command(TutorialColonyCommand c)
    {
        // Without a holding, a colony world or colony rules, every command is NotFound.
        if (_holding is not { } holding || ColonyWorld is not { } world || _colonyRules is not { } rules)
            return ReasonCode.NotFound;
        switch (c.Kind)
        {
            case "attack":
                // Calling off the attack is always accepted. Declaring it is checked: no colony
                // yet, not protected, claimable, and within siege range.
                if (!c.On) _attacking = false;
                else if (Colony is not null) return ReasonCode.AlreadyClaimed;
                else if (holding.Protected) return ReasonCode.TargetProtected;
                else if (!holding.Claimable) return ReasonCode.NotClaimable;
                else if ((World.Get(Player).Position - world.Position).Length > TerritoryRules.SiegeRange) return ReasonCode.OutOfRange;
                else _attacking = true;
                return ReasonCode.None;
            case "claim":
                var claim = Conquest.Apply(holding, new ClaimTitle(Account), ConquestRules.Design);
                if (!claim.Accepted)
                    return claim.Refusal switch
                    {
                        TerritoryRefusal.DefencesUp => ReasonCode.DefencesUp,
                        TerritoryRefusal.NotPresent => ReasonCode.NotHere,
                        TerritoryRefusal.AlreadyHeld => ReasonCode.AlreadyClaimed,
                        TerritoryRefusal.Protected => ReasonCode.TargetProtected,
                        TerritoryRefusal.NotClaimable => ReasonCode.NotClaimable,
                        _ => ReasonCode.Invalid,
                    };
                _holding = claim.Next;
                _attacking = false;
                // The colony starts at the step the lesson clock stands at, so it does not catch
                // up on time passed before the claim.
                Colony = ColonyLaw.Found(System?.Id ?? 0, world, Account, ColonyStep(rules), rules);
                return ReasonCode.None;
        }
        // Every command below needs the claim to have been made.
        if (Colony is not { } colony) return ReasonCode.NotOwner;
        switch (c.Kind)
        {
            case "supply":
                // Supplying needs the pilot docked at the colony world itself.
                if (World.GetPilot(Player).DockedBody != world.Id) return ReasonCode.NotDocked;
                // Stock builds up on a new state and replaces the colony only once something was
                // added.
                var next = colony.Clone();
                // Supplying all of it keeps the colonists' pods back: they come down by settling.
                foreach (var item in c.Item is { } one ? [one]
                             : Cargo().Select(l => l.Commodity).Concat(StorageHere?.Keys.ToList() ?? []).Distinct()
                                 .Where(i => !ColonyRules.IsPod(i)).ToList())
                    if (Have(item) is var qty and > 1e-9 && Take(item, qty))
                        next.Stock[item] = next.Stock.GetValueOrDefault(item) + qty;
                // Refused when no new item appeared and the stock total did not grow. Nothing was
                // moved.
                if (next.Stock.Count == colony.Stock.Count && next.Stock.Sum(kv => kv.Value) <= colony.Stock.Sum(kv => kv.Value))
                    return ReasonCode.NotEnoughItem;
                Colony = next;
                return ReasonCode.None;
            case "terraform":
                return Changed(ColonyLaw.StartTerraform(colony, rules));
            case "settle":
                // Only whole pods count. The 1e-9 lets 2.9999999999 count as 3. Three pods settle
                // 3 × PodPeople people.
                var pods = Math.Floor(Have(ColonyRules.Pod) + 1e-9);
                var settled = ColonyLaw.Settle(colony, pods * rules.PodPeople, rules);
                // Pods leave the hold only when the settling is accepted.
                if (settled.refusal == ColonyLaw.Refusal.None) Take(ColonyRules.Pod, pods);
                return Changed(settled);
            case "trade":
                // Only the switch changes; the allowance and reserve stay as they were.
                Colony = ColonyLaw.SetTrade(colony, c.On, colony.AllowancePerWeek, colony.ReserveDays);
                return ReasonCode.None;
        }
        return ReasonCode.Invalid;
    }

    private ReasonCode Changed((ColonyState State, ColonyLaw.Refusal Refusal) result)
    {
        // The state is stored even on a refusal, as the rules returned it.
        Colony = result.State;
        return result.Refusal switch
        {
            ColonyLaw.Refusal.None => ReasonCode.None,
            ColonyLaw.Refusal.NotTerraformable => ReasonCode.NotTerraformable,
            ColonyLaw.Refusal.MissingInputs => ReasonCode.MissingInputs,
            ColonyLaw.Refusal.NotHabitable => ReasonCode.NotHabitable,
            ColonyLaw.Refusal.NoColonists => ReasonCode.NoColonists,
            _ => ReasonCode.Invalid,
        };
    }

    /// <summary>The colony step the lesson clock stands at.</summary>
    private long ColonyStep(ColonyRules rules) => (long)(Ticks / 30.0 / rules.StepSeconds);

    /// <summary>The territory card: the world, its defences or its colony, and why the last
    /// command was refused.</summary>
    public IReadOnlyList<(string, CardTone)> ColonyLines()
    {
        // No colony in the lesson, or no holding, gives an empty card.
        if (Lesson.Colony is not { } def || _holding is not { } holding) return [];
        var lines = new List<(string, CardTone)> { (ClientText.Name(def.Body), CardTone.Plain) };
        if (Colony is not { } colony)
        {
            lines.Add(holding.DefencesDown
                ? (ClientText.T("Its defences are down: claim it."), CardTone.Good)
                : (ClientText.F("Defences: {0:N0} hp", holding.DefenceHp), CardTone.Warning));
            if (_attacking) lines.Add((ClientText.T("Under your attack."), CardTone.Dim));
        }
        else
        {
            lines.Add((ClientText.F("Terraforming: {0}, quality {1:P0}", ClientText.Name(colony.Stage.ToString()), colony.Quality), CardTone.Plain));
            lines.Add(colony.Settled
                ? (ClientText.F("{0:N0} people", colony.Population), CardTone.Good)
                : (ClientText.T("Nobody lives here yet."), CardTone.Dim));
            if (colony.ShortOf.Length > 0) lines.Add((ClientText.F("Short of {0}", ClientText.Name(colony.ShortOf)), CardTone.Warning));
            lines.Add((colony.TradeOn ? ClientText.T("Trade is on.") : ClientText.T("Trade is off."), CardTone.Dim));
        }
        if (_colonyRefusal != ReasonCode.None)
            lines.Add((_colonyRefusal switch
            {
                ReasonCode.DefencesUp => ClientText.T("Its defences still stand."),
                ReasonCode.NotHere => ClientText.T("Stay near the world to hold it."),
                ReasonCode.OutOfRange => ClientText.T("Too far from the world."),
                ReasonCode.NotDocked => ClientText.T("Land on the world first."),
                ReasonCode.NotHabitable => ClientText.T("Not habitable yet."),
                ReasonCode.NoColonists => ClientText.T("No colonists aboard."),
                ReasonCode.MissingInputs or ReasonCode.NotEnoughItem => ClientText.T("Not everything it needs is there."),
                ReasonCode.TargetProtected => ClientText.T("Protected space: no attacks here."),
                _ => ClientText.T("Refused."),
            }, CardTone.Warning));
        return lines;
    }

    /// <summary>The territory card's buttons, each enabled while it can do something.</summary>
    public IReadOnlyList<(string, TutorialColonyCommand, bool)> ColonyActions()
    {
        // No holding or no colony world gives no buttons.
        if (_holding is not { } holding || ColonyWorld is not { } world) return [];
        var colony = Colony;
        var landed = World.GetPilot(Player).DockedBody == world.Id;
        return
        [
            ("Attack", new("attack"), colony is null && !_attacking),
            ("Claim", new("claim"), colony is null && holding.DefencesDown),
            ("Supply", new("supply"), colony is not null && landed),
            ("Terraform", new("terraform"), colony is { Stage: TerraformStage.None }),
            ("Settle", new("settle"), colony is not null && Have(ColonyRules.Pod) >= 1),
            (colony is { TradeOn: true } ? "Trade off" : "Trade on", new("trade", null, colony is not { TradeOn: true }), colony is not null),
        ];
    }

    // ---- the tick and the conditions ----------------------------------------------------------

    /// <summary>What runs on after the world's step: the jump drive, boardings, the siege of the
    /// colony world and the colony itself.</summary>
    private void Advance()
    {
        if (Jump is { State: JumpState.Charging } charging)
        {
            // A paused charge pushes its departure back one tick each tick, so only ticks at a
            // legal speed count toward the jump.
            if (JumpPausedAt is not null) Jump = charging with { DepartTick = charging.DepartTick + 1 };
            else if (Ticks >= charging.DepartTick) Arrive(charging.DestinationSystemId);
        }
        // Each boarding that ends this tick is applied straight away.
        foreach (var outcome in _boarding.Step(World, BoardingContext.Plain)) Boarded(outcome);
        // The siege runs only before the claim and only within siege range.
        if (_holding is { } holding && Colony is null && ColonyWorld is { } world
            && (World.Get(Player).Position - world.Position).Length <= TerritoryRules.SiegeRange)
        {
            // The pilot's guns work on the defences while the attack stands, and its presence
            // holds the ground.
            if (_attacking && !holding.DefencesDown)
                holding = Conquest.Apply(holding, new DefenceFire(TerritoryRules.Dps(World.GetFit(Player)) / SimConstants.SimulationTickHz), ConquestRules.Design).Next;
            // Each tick the pilot holds the ground for 1/SimulationTickHz seconds.
            _holding = Conquest.Apply(holding, new Presence(Holder.Player(Account), false, 1.0 / SimConstants.SimulationTickHz), ConquestRules.Design).Next;
        }
        // ColonyStep is Ticks / 30 / StepSeconds. 9000 ticks with 60-second steps is step 5. The
        // colony advances only when that count has grown, and trade credits come with it.
        if (Colony is { } colony && _colonyRules is { } rules && ColonyStep(rules) > colony.Step)
        {
            var advanced = ColonyLaw.Advance(colony, ColonyStep(rules), rules, Price);
            Colony = advanced.Next;
            Credits += advanced.Credits;
        }
    }

    /// <summary>The conditions beyond the port: the galaxy and the jump, the fleet, boarding and the colony.</summary>
    private bool HoldsOutThere(Condition c)
    {
        // Counts are compared with the ledger taken when the step began. The step needs a new
        // purchase, boarding or resolution since then, not an old one.
        var from = _stepLedgers[StepIndex];
        var here = System;
        return c.Kind switch
        {
            "galaxy_open" => View.GalaxyOpen,
            "galaxy_plotted" => View.GalaxyOpen && View.Plotted is { } plotted && here is not null
                && Lanes(here.Id).Contains(plotted) && (c.Target is null || Galaxy.Find(plotted)?.Name == c.Target),
            "galaxy_closed" => !View.GalaxyOpen,
            "jump_clear" => here is not null && !World.GetPilot(Player).Docked && here.JumpClear(World.Get(Player).Position),
            "jump_charging" => Jump is { State: JumpState.Charging },
            "arrived" => Jump is { State: JumpState.Arrived } && (c.Target is null || here?.Name == c.Target),
            "fleet_open" => View.FleetOpen && HasFleet,
            "fleet_closed" => !View.FleetOpen,
            "fleet_bought" => _counts.Bought > from.Counts.Bought,
            "fleet_ordered" => _fleet.Any(w => c.Target is null ? w.Order.Kind != FleetOrderKind.Stay
                : string.Equals(w.Order.Kind.ToString(), c.Target, StringComparison.OrdinalIgnoreCase)),
            "boarded" => _counts.Boarded > from.Counts.Boarded
                && (ActionNamed(c.Target) is not { } action || LastBoarding?.Attempt.Action == action),
            "board_resolved" => _counts.Resolved > from.Counts.Resolved,
            "colony_open" => View.ColonyOpen && HasColony,
            "colony_closed" => !View.ColonyOpen,
            "attack_declared" => _attacking,
            "claimed" => Colony is not null,
            "colony_supplied" => Colony is { } supplied
                && (c.Target is null ? supplied.Stock.Count > 0 : supplied.Stock.GetValueOrDefault(c.Target) > 0),
            "colony_stage" => Colony is { } staged
                && staged.Stage >= (Enum.TryParse<TerraformStage>(c.Target, true, out var stage) ? stage : TerraformStage.Seed),
            "colony_settled" => Colony is { Settled: true },
            "colony_trade" => Colony is { TradeOn: true },
            _ => false,
        };
    }

    /// <summary>The lesson's own start beyond the port: no jump under way, its fleet at its bodies,
    /// its colony world held by whoever the lesson names.</summary>
    private void OpenSpace()
    {
        Jump = null;
        FleetReceipt = null;
        _fleet.Clear();
        // Lesson ships whose body is missing, or has id 0, are left out.
        foreach (var ship in Lesson.Fleet ?? [])
            if (World.Bodies.FirstOrDefault(b => b.Name == ship.At) is { Id: not 0 } at)
                Enlist(ship.Name, System?.Id ?? 0, at.Id);
        _boarding = new BoardingTable();
        LastBoarding = null;
        _attacking = false;
        _colonyRefusal = ReasonCode.None;
        Colony = null;
        _colonyRules = Lesson.Colony is { } def ? ColonyRules.Scaled(def.InputScale, def.SecondsPerDay) : null;
        // A colony with no faction asks for the holder of "". There is no holding without a colony
        // world.
        _holding = ColonyWorld is { } world && TerritoryRules.LaunchHolder(Lesson.Colony!.Faction ?? "") is var holder
            ? Conquest.Start(System?.Id ?? 0, world.Id, System is { } s && TerritoryRules.IsProtected(Galaxy, s.Id),
                TerritoryRules.Claimable(world), holder, TerritoryRules.Garrison(world, holder))
            : null;
    }

    private void ResumeSpace(Ledger from)
    {
        // Restores what the ledger kept. The boarding table and the last refusal are not kept, so
        // they start empty.
        Jump = from.Jump;
        FleetReceipt = null;
        _fleet.Clear();
        foreach (var (id, name, order, usable, range) in from.Fleet)
            _fleet.Add(new Worker { Owner = Account, FleetId = id, Name = name, Fit = StarterFit, Order = order,
                UsableCargo = usable, RangeJumps = range });
        _boarding = new BoardingTable();
        LastBoarding = null;
        _attacking = from.Attacking;
        _colonyRefusal = ReasonCode.None;
        Colony = from.Colony?.Clone();
        _holding = from.Holding;
    }
}
