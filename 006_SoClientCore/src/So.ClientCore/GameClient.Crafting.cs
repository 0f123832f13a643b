using System.Diagnostics;
using LiteNetLib;
using So.Contracts;
using So.Sim;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Survey;
using So.Sim.World;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>
    /// Reads only the cached view for the current system, whatever system the body belongs to; null
    /// when no view has come for this system or no world in it has that body.
    /// </summary>
    public CivWorldInfo CivWorldOn(uint body) =>
        _civViews.TryGetValue(SystemId, out var view) ? view.Worlds.FirstOrDefault(w => w.BodyId == body) : null;

    /// <summary>
    /// Each result also bumps a counter, so a screen can tell a new result from an old one even
    /// when the two read the same.
    /// </summary>
    public CivResult LastCivResult { get; private set; }
    public int CivResults { get; private set; }
    public RuinResult LastRuinResult { get; private set; }
    public int RuinResults { get; private set; }

    /// <summary>Ask after the civilisations of a system; nothing is sent before the welcome.</summary>
    public void QueryCivs(uint system = 0) { if (Welcome != null) Send(new CivQuery { SystemId = system }); }

    /// <summary>Whatever the player can do with their hands at a site; the server keeps the rules.</summary>
    public Guid Civ(CivCommandCode code, uint siteId, string item = "", double quantity = 0, bool confirm = false) => Command(id =>
        new CivCommand { CommandId = id, Code = code, SiteId = siteId, Item = item, Quantity = quantity, Confirm = confirm });

    public Guid SearchRuin(uint siteId = 0) => Command(id =>
        new RuinCommand { CommandId = id, Code = RuinCommandCode.Search, SiteId = siteId });
    public Guid ScanInscription(uint siteId = 0) => Command(id =>
        new RuinCommand { CommandId = id, Code = RuinCommandCode.Inscribe, SiteId = siteId });

    /// <summary>The story sites in this system that carry a model.</summary>
    public IEnumerable<HistorySiteInfo> ModelledSitesHere =>
        _historySites.Values.Where(s => s.SystemId == SystemId && s.Model.Length > 0);

    /// <summary>
    /// Queries only when the current system holds an alien history site; otherwise nothing is sent
    /// on arrival.
    /// </summary>
    void CivsOnArrival()
    {
        // A site here means the map has something to say about here, so the civilisations
        // are worth a look; quiet waters are asked about only when someone opens the screen.
        if (_historySites.Values.Any(s => s.SystemId == SystemId && s.Kind == HistorySiteKindCode.AlienSite))
            QueryCivs();
    }

    bool HandleCivs(object message)
    {
        switch (message)
        {
            // Views are kept per system, so a view for one system never replaces the cached view
            // of another.
            case CivView view: _civViews[view.SystemId] = view; return true;
            case CivResult result: LastCivResult = result; CivResults++; return true;
            case RuinResult result: LastRuinResult = result; RuinResults++; return true;
            default: return false;
        }
    }

    public IReadOnlyDictionary<(uint system, uint body), ColonyInfo> Colonies => _colonies;
    public ColonyView YourColonies { get; private set; }
    public IReadOnlyList<ColonyReport> ColonyReports => _colonyReports;
    public ColonistOffer ColonistOffer { get; private set; }
    public LedgerSummary LedgerSummary { get; private set; }

    /// <summary>One place's representation, or null if no colony has been made there (yet).</summary>
    public ColonyInfo Colony(uint system, uint body) => _colonies.GetValueOrDefault((system, body));

    /// <summary>
    /// "What is here, and what might be": where the screen goes when the pilot opens up.
    /// </summary>
    public void QueryColony(uint body = 0)
    {
        if (Welcome != null) Send(new ColonyQuery { BodyId = body });
    }

    /// <summary>
    /// Everything a governor can order, through one message told apart by kind. Only the
    /// fields the kind uses matter; the rest keep their defaults.
    /// </summary>
    public Guid ColonyCommand(ColonyCommandCode kind, uint body = 0, string item = "",
        double quantity = 0, bool tradeOn = false, long allowance = 0, double reserveDays = 7,
        int index = 0, int target = 0) =>
        Command(id => new ColonyCommand
        {
            CommandId = id, Kind = kind, BodyId = body, Item = item, Quantity = quantity,
            TradeOn = tradeOn, AllowancePerWeek = allowance, ReserveDays = reserveDays,
            Index = index, Target = target,
        });

    /// <summary>The community ledger, for the terminal's report.</summary>
    public Guid QueryLedger() => Command(id => new LedgerQuery { CommandId = id });

    bool HandleColony(object message)
    {
        switch (message)
        {
            case ColonyView view:
                // Only a whole list (All) can show that a colony is gone; a partial view merges in
                // and removes nothing.
                if (view.All)
                {
                    // The removal runs before the merge below; run the other way round, it would
                    // delete the colonies this view just reported.
                    YourColonies = view;
                    // The list is whole, so every colony it once said is mine that is not in
                    // it has been abandoned, and the stale copy must not linger as though held.
                    foreach (var key in _colonies.Where(kv => kv.Value.YouOwn).Select(kv => kv.Key).ToArray())
                        _colonies.Remove(key);
                }
                // Colonies not owned by this player stay cached after the prune and are only
                // overwritten here.
                foreach (var colony in view.Colonies) _colonies[(colony.SystemId, colony.BodyId)] = colony;
                return true;
            case ColonyReport report:
                _colonyReports.Add(report);
                // At most 100 reports are kept; the oldest is dropped first.
                if (_colonyReports.Count > 100) _colonyReports.RemoveAt(0);
                return true;
            case ColonistOffer offer: ColonistOffer = offer; return true;
            case LedgerSummary summary: LedgerSummary = summary; return true;
            default: return false;
        }
    }

    /// <summary>Where the season stands, as the server last said.</summary>
    public CompetitionsView Competitions { get; private set; }

    /// <summary>How many views have come: a watcher opening the screen blind, and one that
    /// arrived while it watched, are the same situation and the same need.</summary>
    public int CompetitionUpdates { get; private set; }

    public Guid QueryCompetitions() => Command(id => new CompetitionsQuery { CommandId = id });
    public Guid EnterCompetition(string competition) => Command(id =>
        new EnterCompetition { CommandId = id, Competition = competition });
    public Guid PlaceBet(int team, long stake) => Command(id =>
        new PlaceBet { CommandId = id, Team = team, Stake = stake });
    public Guid RigHeat(int team) => Command(id =>
        new RigHeat { CommandId = id, Team = team });

    /// <summary>
    /// The course is copied into a new collection when the call is made, so later changes to the
    /// caller's list do not reach the message.
    /// </summary>
    public Guid MarshalCourse(IReadOnlyList<uint> systems) => Command(id =>
        new MarshalCourse { CommandId = id, Systems = [.. systems] });

    public Guid EnterBanTable(int ban) => Command(id => new BanTableEntry { CommandId = id, Ban = ban });

    bool HandleCompetitions(object decoded)
    {
        if (decoded is not CompetitionsView view) return false;
        Competitions = view;
        CompetitionUpdates++;
        return true;
    }

    /// <summary>The jobs board and the pilot's own print. Kept the way the server last
    /// answered them: there is no stream of jobs, so the board only ever changes when the
    /// pilot asks, and one view holds both.</summary>
    public ContractView MyContracts { get; private set; }

    /// <summary>How many views have come: a screen that opened blind, and one open while a
    /// view arrived, are the same situation and the same need.</summary>
    public int ContractViews { get; private set; }

    /// <summary>Ask for the board and the pilot's own contracts. The reply is filled in when
    /// it comes; to refresh, ask again.</summary>
    public Guid QueryContracts() => Command(id => new ContractCommand { CommandId = id, Kind = ContractCommandCode.List });
    /// <summary>A haul for someone else to take on, paid with the reward.</summary>
    public Guid PostContract(string item, double quantity, uint toSystem, uint toBody, long reward, double hours, bool openCargo = false, uint fromSystem = 0, uint fromBody = 0, double npcAfterHours = 0) => Command(id =>
        new ContractCommand { CommandId = id, Kind = ContractCommandCode.Post, Item = item, Quantity = quantity, ToSystem = toSystem, ToBody = toBody, Reward = reward, Hours = hours, OpenCargo = openCargo, FromSystem = fromSystem, FromBody = fromBody, NpcAfterHours = npcAfterHours });

    public Guid PostSupply(string item, double quantity, uint toSystem, uint toBody, long reward, double hours) => Command(id =>
        new ContractCommand
        {
            CommandId = id, Kind = ContractCommandCode.Post, ContractKind = PlayerContractKindCode.Supply,
            Item = item, Quantity = quantity, ToSystem = toSystem, ToBody = toBody, Reward = reward, Hours = hours,
        });

    public Guid PostHunter(string target, uint region, long reward, double hours) => Command(id =>
        new ContractCommand
        {
            CommandId = id, Kind = ContractCommandCode.Post, ContractKind = PlayerContractKindCode.Hunter,
            Target = target, ToSystem = region, Reward = reward, Hours = hours,
        });

    /// <summary>What a wanted notice says, in one place.</summary>
    public static string WantedText(JobInfo j) => j.ContractKind == PlayerContractKindCode.Hunter
        ? ClientText.F("Hunt {0} around {1} for {2}: paid at the kill",
            j.Item.Length > 0 ? j.Item : ClientText.T("any Wanted pilot"), j.TargetName, j.Poster)
        : ClientText.F("Bounty on {0}, posted by {1}: paid to whoever kills them", j.Item, j.Poster);

    public Guid PostBounty(string target, long reward, double hours) => Command(id =>
        new ContractCommand
        {
            CommandId = id, Kind = ContractCommandCode.Post, ContractKind = PlayerContractKindCode.Bounty,
            Target = target, Reward = reward, Hours = hours,
        });

    public Guid CancelContract(Guid contract) => Command(id =>
        new ContractCommand { CommandId = id, Kind = ContractCommandCode.Cancel, ContractId = contract });

    /// <summary>Recipes to know, what each would take in a place that can make it, the works
    /// here, and the results waiting to be collected.</summary>
    public CraftingView Crafting { get; private set; }

    /// <summary>How many times it has come: a screen open while a view arrived has to be
    /// redrawn for that.</summary>
    public int CraftingViews { get; private set; }

    /// <summary>Server time as of the latest view, advanced by the client's own reading of
    /// the clock since it came.</summary>
    public long CraftingNowMs =>
        Crafting is { } view ? view.ServerTimeMs + (long)Stopwatch.GetElapsedTime(_craftingViewAt).TotalMilliseconds : 0;

    /// <summary>
    /// Every command stamped the way the server keeps them apart, so a repeat dies at the
    /// connection instead of costing a run again.
    /// </summary>
    Guid SendCommand(Func<Guid, object> make)
    {
        // The id is returned even when nothing went out before the welcome, so holding an id does
        // not mean the server saw the command.
        var id = Guid.CreateVersion7();
        if (Welcome != null) Send(make(id));
        return id;
    }

    public Guid QueryCrafting() => SendCommand(id => new CraftingQuery { CommandId = id });
    public Guid StartCraft(string recipe, int runs) => SendCommand(id => new StartCraft { CommandId = id, Recipe = recipe, Runs = runs });
    public Guid StartResearch(string project, int labs = 0, bool npcLab = false) => SendCommand(id => new StartResearch { CommandId = id, Project = project, Labs = labs, NpcLab = npcLab });
    public Guid Collect(bool research, bool toHold) => SendCommand(id => new CollectJob { CommandId = id, Research = research, ToHold = toHold });
    public Guid LearnBlueprint(string item) => SendCommand(id => new LearnBlueprint { CommandId = id, Item = item });
    /// <summary>Which ore a refinery feeds from first, by code.</summary>
    public Guid SetRefineOrder(string[] ores) => SendCommand(id => new RefineOrderCommand { CommandId = id, Ores = ores });

    /// <summary>The last industry view the server sent.</summary>
    public IndustryView Industry { get; private set; }

    /// <summary>The costing of the last order asked about, kept for the screen to read rather
    /// than stated in the reply it answers.</summary>
    public BuildPreview Preview { get; private set; }
    /// <summary>
    /// Bumped on every preview, so a screen can notice a new costing even when it matches the last
    /// one.
    /// </summary>
    public int Previews { get; private set; }

    /// <summary>
    /// Ask what one order would cost to build.
    /// </summary>
    public Guid PreviewBuild(BuildKindCode kind, string job, int runs,
        HullFacilityCode facility = HullFacilityCode.Hangar,
        string cargoRecipe = "", int cargoRuns = 0) =>
        SendCommand(id => new BuildPreviewQuery
        {
            CommandId = id, Kind = kind, Job = job, Runs = runs, Facility = facility,
            CargoRecipe = cargoRecipe, CargoRuns = cargoRuns,
        });

    public Guid PlaceBuild(BuildKindCode kind, string job, int runs,
        HullFacilityCode facility = HullFacilityCode.Hangar,
        bool buyMissing = false, int repeat = 0, bool reserve = false, bool split = false,
        string cargoRecipe = "", int cargoRuns = 0) =>
        SendCommand(id => new PlaceBuildOrder
        {
            CommandId = id, Kind = kind, Job = job, Runs = runs, Facility = facility,
            BuyMissing = buyMissing, Repeat = repeat, Reserve = reserve, Split = split,
            CargoRecipe = cargoRecipe, CargoRuns = cargoRuns,
        });

    public Guid CommandQueue(QueueCommandCode kind, Guid order) =>
        SendCommand(id => new QueueCommand { CommandId = id, Kind = kind, OrderId = order });

    /// <summary>Buy the next hangar bay.</summary>
    public Guid UpgradeHangar() => SendCommand(id => new HangarUpgradeCommand { CommandId = id });

    /// <summary>Buy a hull's build pattern.</summary>
    public Guid BuyHullPattern(string hullId) => SendCommand(id => new BuyHullPattern { CommandId = id, HullId = hullId });

    /// <summary>One of this pilot's hulls on the sale list, at a price.</summary>
    public Guid ShipSale(ShipSaleCode kind, uint fleetId, long price) =>
        SendCommand(id => new ShipSaleCommand { CommandId = id, Kind = kind, FleetId = fleetId, Price = price });

    /// <summary>
    /// Industry views are stored without a counter, unlike previews.
    /// </summary>
    void OnIndustryView(IndustryView view) => Industry = view;
    void OnBuildPreview(BuildPreview preview) { Preview = preview; Previews++; }

    /// <summary>Whether there is a workbench where this pilot is docked.</summary>
    public bool CraftingHere => DockedBody is { } body
        && ServesCrafting(SystemId, body.Id, MarketBuilder.Cached(Galaxy, EconomyCatalog.Default), Holding(SystemId, body.Id), Crafting, Hangars);

    /// <summary>
    /// Whether a body ever has somewhere to work: the economy spells out the ones it has a
    /// market at, a holding has one if the cooperative built it, and the pilot's own view is
    /// the word on whether their lab is still standing. Otherwise a dock is just a shop and
    /// there is nothing to ask about there. Visible so the logic is testable without the
    /// scene it decides in.
    /// </summary>
    public static bool ServesCrafting(uint system, uint body, IEnumerable<MarketSpec> markets,
        HoldingInfo holding, CraftingView crafting, HangarView hangars) =>
        markets.Any(m => m.SystemId == system && m.BodyId == body)
        || holding?.HasMarket == true
        || crafting?.OwnLabs.Any(l => l.SystemId == system && l.BodyId == body) == true
        || hangars?.Berths.Any(b => b.SystemId == system && b.BodyId == body) == true;

    /// <summary>The market a station at this place trades as, or null where there is none.</summary>
    public MarketSpec? PlacedStation(uint system, uint body)
        => MarketBuilder.Cached(Galaxy, EconomyCatalog.Default).FirstOrDefault(m => m.SystemId == system && m.BodyId == body);

    void OnCraftingView(CraftingView view)
    {
        Crafting = view;
        // This stamp drives CraftingNowMs and decides, in DockedHold, whether this view is newer
        // than the market's.
        _craftingViewAt = Stopwatch.GetTimestamp();
        CraftingViews++;
    }

    /// <summary>
    /// What is held where the pilot is docked, read from whichever of the market and the
    /// crafting view for this place came last; null when undocked or when neither is for here.
    /// </summary>
    public IReadOnlyList<(string Item, double Quantity)> DockedHold()
    {
        if (DockedBody is not { } body) return null;
        var settlement = Market is { } market && market.SystemId == SystemId && market.BodyId == body.Id ? market : null;
        var table = Crafting is { } view && view.SystemId == SystemId && view.BodyId == body.Id ? view : null;
        // The crafting view wins when no market view is for here or when it arrived later; on an
        // equal stamp the market view wins.
        if (table != null && (settlement == null || _craftingViewAt > _marketViewAt))
            return [.. table.Hold.Where(s => s.Quantity > 1e-6).Select(s => (s.Item, s.Quantity))];
        if (settlement == null) return null;
        return [.. settlement.Hold.Where(l => l.Tonnes > 1e-6).Select(l => (l.Commodity, l.Tonnes))];
    }

    public CrewView Crew { get; private set; }
    public int CrewUpdates { get; private set; }

    /// <summary>
    /// One command for every crew change, with what the command means in what it carries:
    /// a roster key, a role name, the one flag.
    /// </summary>
    public Guid CrewAction(CrewCommandCode kind, string key = "", string role = "", bool flag = false) =>
        Command(id => new CrewCommand { CommandId = id, Kind = kind, Key = key, Role = role, Flag = flag });

    /// <summary>
    /// An encounter's answer for the current step of the current instance, with at most two
    /// crew named for it.
    /// </summary>
    public Guid ChooseEncounterWithCrew(int choice, IReadOnlyList<string> crew)
    {
        // Encounter is read once so that instance and step come from the same view; without an
        // encounter, 0 and an empty step are sent.
        var view = Encounter;
        return Command(id => new EncounterChoose
        {
            CommandId = id, Instance = view?.Instance ?? 0, Step = view?.Step ?? "",
            Choice = choice, Crew = [.. crew.Take(2)],
        });
    }

    bool HandleCrew(object decoded)
    {
        if (decoded is not CrewView view) return false;
        // The view is stored and the names reread before the counter moves, so a watcher reacting
        // to the counter finds both already updated.
        CrewAsSent = view;
        RereadCrewNames();
        CrewUpdates++;
        return true;
    }

    public double Edge { get; private set; }

    /// <summary>A point given against a charted body in this system, moved by as much as that
    /// body now stands off its charted position; anything else is returned as it came.</summary>
    public Vec2 CarriedWithBody(uint systemId, uint bodyId, Vec2 point)
    {
        // Body 0, another system, or a system missing from the galaxy returns the point unchanged.
        if (bodyId == 0 || systemId != SystemId || Galaxy.Find(systemId) is not { } system) return point;
        var charted = system.Bodies.FirstOrDefault(b => b.Id == bodyId);
        if (charted is null) return point;
        foreach (var body in _bodies)
            if (body.Id == bodyId) return point + (body.Position - charted.Position);
        return point;
    }

    /// <summary>How far a body moved along its orbit over the tick up to this one. Null when
    /// there is no table, the body is not on it, or it did not move.</summary>
    Vec2? OrbitStep(uint id, long tick)
    {
        if (_orbits is null) return null;
        var body = _bodies.FindIndex(b => b.Id == id);
        if (body < 0 || _orbitIndex[body] < 0) return null;
        // The buffers are reallocated only when the table's size changes and are reused on every
        // other call.
        if (_orbitPrev.Length != _orbits.Count)
        {
            _orbitPrev = new Vec2[_orbits.Count];
            _orbitNow = new Vec2[_orbits.Count];
        }
        // Both ticks are filled on each call; the step is the move from tick - 1 to tick.
        _orbits.Fill(OrbitTickAt(tick - 1), _orbitPrev);
        _orbits.Fill(OrbitTickAt(tick), _orbitNow);
        var step = _orbitNow[_orbitIndex[body]] - _orbitPrev[_orbitIndex[body]];
        return step == Vec2.Zero ? null : step;
    }

    /// <summary>The bodies where they stand at the alpha that frame was drawn at, between
    /// orbit positions one whole tick apart, one tick further back while docked. A client
    /// without an orbit table behind it falls back to the placed positions.</summary>
    public IReadOnlyList<Body> DrawnBodies(double alpha)
    {
        // When the orbit index no longer matches the body list in length, the placed positions are
        // returned as they are.
        if (_orbits is null || _orbitIndex.Length != _bodies.Count) return _bodies;
        if (_drawnFrom.Length != _orbits.Count)
        {
            _drawnFrom = new Vec2[_orbits.Count];
            _drawnTo = new Vec2[_orbits.Count];
        }
        // While docked the bodies are drawn one tick further back.
        var behind = _pilot.Docked ? 1 : 0;
        _orbits.Fill(OrbitTickAt(Tick - 1 - behind), _drawnFrom);
        _orbits.Fill(OrbitTickAt(Tick - behind), _drawnTo);
        // Alpha is clamped to 0..1, so nothing is projected past the later tick. Example: from (0,
        // 0) to (4, 8) at 0.25 gives (1, 2).
        var f = Math.Clamp(alpha, 0, 1);
        // The same list is refilled on every call, so a list returned earlier changes under
        // whoever still holds it.
        _drawnBodies.Clear();
        for (var i = 0; i < _bodies.Count; i++)
        {
            var slot = _orbitIndex[i];
            // Bodies with no orbit slot (negative index) keep their placed position.
            _drawnBodies.Add(slot < 0 ? _bodies[i] : _bodies[i] with { Position = _drawnFrom[slot] + (_drawnTo[slot] - _drawnFrom[slot]) * f });
        }
        return _drawnBodies;
    }

    /// <summary>
    /// Orbit time is server time shifted by the welcome's clock; example: tick 500 with OrbitClock
    /// 1200 gives 1700. Before the welcome the shift is 0.
    /// </summary>
    public long OrbitTickAt(long serverTick) => serverTick + (Welcome?.OrbitClock ?? 0);

    /// <summary>Asked so once a frame; the placement is worked out only when the tick changes.</summary>
    public void PlaceBodies(long tick)
    {
        // A second call on the same tick does nothing.
        if (_orbits is null || tick == _orbitPlaced) return;
        _orbitPlaced = tick;
        _orbits.Fill(OrbitTickAt(tick), _orbitAt);
        for (var i = 0; i < _bodies.Count; i++)
            if (_orbitIndex[i] >= 0) _bodies[i] = _bodies[i] with { Position = _orbitAt[_orbitIndex[i]] };
    }

    /// <summary>Server tick of the last snapshot applied; 0 before any.</summary>
    public long LastSnapshotTick => _lastSnapshotTick;

    public Welcome Welcome { get; private set; }
    public CommandReceipt LastReceipt { get; private set; }
    public string DisconnectReason { get; private set; }

    /// <summary>
    /// False while there is no peer.
    /// </summary>
    public bool Connected => _peer is { } peer && peer.ConnectionState == ConnectionState.Connected;

    /// <summary>
    /// A session that has recorded a disconnect reason still counts while the peer stays connected.
    /// </summary>
    public bool InSession => Welcome != null && _hasState && (DisconnectReason == null || Connected);

    /// <summary>The hull as flown, with the cloak's stats while the cloak flag is set.</summary>
    public HullStats Hull => Flown((OwnFlags & So.Sim.Net.ShipFlags.Cloaked) != 0
        ? Cloaking.CloakedStats(OwnFit.Stats, Cloaking.SpeedFactor(SensorSkills.From(Skills)))
        : OwnFit.Stats);

    public long Tick { get; private set; }
    public ShipState Predicted { get; private set; }
    public ShipState PreviousPredicted { get; private set; }
    public Vec2 VisualError { get; private set; }
    public double VisualHeadingError { get; private set; }

    /// <summary>How far into the next tick the clock has run, as a fraction of a tick.</summary>
    public double Alpha => _accumulator / (1.0 / SimConstants.SimulationTickHz);

    public int Corrections { get; private set; }
    public int ExactMatches { get; private set; }
    public int Resyncs { get; private set; }
    public int ResyncsBehind { get; private set; }
    public int ClockStepBacks { get; private set; }
    public double? RoundTripMs { get; private set; }

    public bool Flying => _hasState;

    public IReadOnlyCollection<RemoteView> Remotes => _remotes.Values;
    public IReadOnlyList<Body> Bodies => _bodies;
    /// <summary>
    /// Wells are evaluated at _fieldTick, not at Tick.
    /// </summary>
    public IReadOnlyList<GravityWell> Wells => WellsAt(_fieldTick);

    /// <summary>The wells as they stand at a tick, worked out again only when the orbit tick changes.</summary>
    IReadOnlyList<GravityWell> WellsAt(long tick)
    {
        var orbitTick = OrbitTickAt(tick);
        // Cached on the orbit tick, so server ticks that map to the same orbit tick share one
        // result.
        if (_wellsAt == null || _wellsAtTick != orbitTick)
        {
            _wellsAt = GravityWell.At(_wells, orbitTick);
            _wellsAtTick = orbitTick;
        }
        return _wellsAt;
    }

    public IReadOnlyList<SpaceField> Zones => _zones;
    public IReadOnlyList<StarBody> Stars => _stars;

    /// <summary>The body the pilot is docked at, a shelter's pad standing in for one; null in flight.</summary>
    public Body? DockedBody
    {
        get
        {
            if (!_pilot.Docked) return null;
            // A shelter id is not looked up among the bodies; its pad body is made to stand in for
            // it.
            if (!Shelters.IsShelterBody(_pilot.DockedBody)) return _bodies.FirstOrDefault(b => b.Id == _pilot.DockedBody);
            return PadBody(_pilot.DockedBody);
        }
    }
}
