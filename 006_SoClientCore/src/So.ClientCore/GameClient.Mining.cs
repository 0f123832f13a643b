using So.Contracts;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Territory;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>
/// Survey and Mining reads, tackle status, and Territory: stations, gates, ownership,
/// policy and title sales.
/// </summary>
public sealed partial class GameClient
{
    /// <summary>How deep the black hole at a well's centre reads; none when no black hole sits there.</summary>
    public So.Sim.Survey.ScanDepth WellDepth(GravityWell well)
    {
        StarSystem? system = Galaxy.Find(SystemId);
        // The black hole must sit exactly on the well's centre. The first such site wins.
        PhenomenonSite? site = system?.Sites.FirstOrDefault(s => s.IsBlackHole && s.Position == well.Centre);
        return system is null || site is null
            ? So.Sim.Survey.ScanDepth.None
            : PhenomenonDepth(system.Id, site.Phenomenon);
    }

    /// <summary>
    /// The label is the first of the phenomenon's lines.
    /// </summary>
    public string PhenomenonLabel(StarSystem system, string phenomenon) => PhenomenonLines(system, phenomenon)[0];

    /// <summary>A phenomenon's place in the catalogue; -1 when it is not there.</summary>
    public static int PhenomenonIndex(string id)
    {
        // Linear scan; the first entry with a matching id wins.
        for (var i = 0; i < Phenomena.Catalogue.Count; i++)
        {
            if (Phenomena.Catalogue[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The line is the first of the body's resource lines.
    /// </summary>
    public string BodyResourceLine(uint system, uint body) => BodyResourceLines(system, body)[0];

    /// <summary>The whole read keyed by system id.</summary>
    public IReadOnlyDictionary<uint, SurveyDataView> SurveyDataBySystem => _surveyData;

    /// <summary>The last survey read that carried a belt map.</summary>
    public SurveyDataView? BeltMap { get; private set; }

    /// <summary>
    /// Counts survey reads accepted by HandleSurveyData.
    /// </summary>
    public int SurveyDataViews { get; private set; }

    /// <summary>The survey ranks the captain's skills give.</summary>
    public So.Sim.Survey.SurveyRanks SurveyRanks => So.Sim.Survey.SurveyRanks.From(Skills);

    /// <summary>Keeps a survey read as it arrives; false for any other message.</summary>
    private bool HandleSurveyData(object message)
    {
        if (message is not SurveyDataView d)
        {
            return false;
        }

        // The newest read for a system replaces any earlier one whole.
        _surveyData[d.SystemId] = d;
        // Remove matches each answer at most once. A read with no recorded command id only
        // replaces the per-system read and is never kept as a suggestion.
        if (_surveyOre.Remove(d.CommandId, out int code))
        {
            _suggestions[(d.SystemId, code)] = d;
        }

        // A read without belts leaves the belt map alone, so a later plain read does not blank the
        // belt lines.
        if (d.Belts.Length > 0)
        {
            BeltMap = d;
        }

        // This counts every accepted read, including one that repeats a system. A watcher can
        // compare counts to spot a fresh read.
        SurveyDataViews++;
        return true;
    }

    public Guid QuerySurveyData(uint system = 0, Sim.Mining.OreType? ore = null)
    {
        // Ore code 0 stands for "any ore", so each ore is shifted up by one to keep the first ore
        // value from colliding with it. An ore whose value is 2 is sent as 3. AskSurvey and
        // BeltSuggestion build their keys the same way and must stay in step with this.
        int code = ore is null ? 0 : (int)ore.Value + 1;
        Guid id = Command(c => new SurveyDataQuery { CommandId = c, SystemId = system, Ore = code });
        // The code is remembered by command id so that HandleSurveyData can file the answer under
        // (system, code) in the suggestions when it comes back.
        _surveyOre[id] = code;
        return id;
    }

    private void AskSurvey(uint system, Sim.Mining.OreType? ore = null)
    {
        (uint, int) key = (system, ore is null ? 0 : (int)ore.Value + 1);
        // At most one query per (system, ore code) every 20 seconds. Before Welcome nothing is
        // sent and no time is recorded, so the first call after Welcome asks at once.
        if (Welcome is not null && (!_surveyAsked.TryGetValue(key, out DateTime asked) || DateTime.UtcNow - asked >= TimeSpan.FromSeconds(20)))
        {
            _surveyAsked[key] = DateTime.UtcNow;
            QuerySurveyData(system, ore);
        }
    }

    private PoolStockInfo? PoolStock(uint system, int pool)
    {
        // Without any wanted survey rank nothing is asked, but a cached read is still returned.
        if (SurveyRanks.WantsAny)
        {
            AskSurvey(system);
        }
        return _surveyData.TryGetValue(system, out SurveyDataView d)
            ? d.Pools.FirstOrDefault(p => p.Index == pool)
            : null;
    }


    /// <summary>The exotic deposit lines the Survey books for a system.</summary>
    public IReadOnlyList<string> DepositLines(uint system)
    {
        // Below Exotic rank 3 nothing shows, not even a cached read.
        if (SurveyRanks.Exotic < 3)
        {
            return [];
        }
        // Only the current system is asked about. Other systems show whatever read was cached
        // earlier.
        if (system == SystemId)
        {
            AskSurvey(system);
        }
        if (!_surveyData.TryGetValue(system, out SurveyDataView d))
        {
            return [];
        }

        var lines = new List<string>();
        foreach (PoolStockInfo p in d.Pools)
        {
            if (p.Material == "exotic.driftmetal")
            {
                lines.Add(ClientText.F("Driftmetal seam: about {0:0} of {1:0} u", p.Stock, p.Cap));
            }
            else if (p.Material == "exotic.green_amber")
            {
                lines.Add(ClientText.F("Green Amber deposit: about {0:0} of {1:0} u", p.Stock, p.Cap));
            }
        }

        // Green Amber lines also make the count non-zero, so "worked out" shows only when no
        // exotic pool of either kind is left.
        if (lines.Count == 0 && _seamSeen.Contains(system))
        {
            lines.Add(ClientText.T("Driftmetal seam: worked out"));
        }

        // The seam is recorded after the check above. Because of that, the first read of a system
        // never reports it worked out, and a seam has to be seen once before its absence means
        // anything.
        if (d.Pools.Any(p => p.Material == "exotic.driftmetal"))
        {
            _seamSeen.Add(system);
        }
        return lines;
    }

    /// <summary>The belts at someone's system as Mining belt surveying Rank 1 reads them.</summary>
    public IReadOnlyList<string> MinedBeltLines(uint system)
    {
        if (Skills.LiveRank("mining.belt_rotation") < 1)
        {
            return [];
        }
        // The belt map always comes from the current system's read. It is then filtered to the
        // system asked about.
        AskSurvey(SystemId);
        SurveyDataView? d = BeltMap;
        return d is null
            ? []
            : [.. d.Belts
                .Where(b => b.SystemId == system)
                .Select(b => b.HalfSeconds <= 0
                    ? ClientText.F("Belt {0}: {1:0}% stock", b.Belt + 1, b.Cap > 0 ? b.Tonnes / b.Cap * 100 : 0)
                    : ClientText.F("Belt {0}: {1:0}% stock, back to half in {2:0.0} h", b.Belt + 1, b.Cap > 0 ? b.Tonnes / b.Cap * 100 : 0, b.HalfSeconds / 3600.0))];
    }

    /// <summary>Belt surveyor 2's nearest belt above 60 percent, for one ore or any.</summary>
    public string? BeltSuggestion(Sim.Mining.OreType? ore)
    {
        if (Skills.LiveRank("mining.belt_rotation") < 2)
        {
            return null;
        }
        AskSurvey(SystemId, ore);
        // A suggestion is found only after an answer to a query for this exact ore code.
        // SuggestShare is a fraction, so 0.72 shows as 72%. Zero jumps in the current system is
        // worded as "here".
        return _suggestions.TryGetValue((SystemId, ore is null ? 0 : (int)ore.Value + 1), out SurveyDataView? d) && d.Suggested
            ? d.SuggestSystem == SystemId && d.SuggestJumps == 0
                ? ClientText.F("Nearest belt above 60%: belt {0} here ({1:0}%)", d.SuggestBelt + 1, d.SuggestShare * 100)
                : ClientText.F("Nearest belt above 60%: {0} belt {1}, {2} jumps ({3:0}%)", ClientText.Name(Galaxy.Find(d.SuggestSystem)?.Name ?? ""), d.SuggestBelt + 1, d.SuggestJumps, d.SuggestShare * 100)
            : null;
    }


    /// <summary>What the Survey ranks read of a phenomenon's pools in a system.</summary>
    public IReadOnlyList<string> SurveyLines(StarSystem system, string phenomenon)
    {
        var lines = new List<string>();
        So.Sim.Survey.SurveyRanks ranks = SurveyRanks;
        // Below Deep depth nothing shows and no survey is asked for, because PoolStock, which
        // asks, is never reached.
        if (PhenomenonDepth(system.Id, phenomenon) < So.Sim.Survey.ScanDepth.Deep)
        {
            return lines;
        }

        foreach (PoolSite p in Pools.Of(system, Galaxy).Where(s => s.Material.Phenomenon == phenomenon))
        {
            // Stock stays null until a read for this system has arrived. Every line that needs it
            // is skipped until then.
            PoolStockInfo? stock = PoolStock(system.Id, p.Index);
            if (So.Sim.Survey.SurveyData.IsIsotopePool(p))
            {
                if (ranks.Isotope >= 1)
                {
                    lines.Add(ClientText.F("Pool: {0}, up to {1:0} u", ClientText.Name(p.Material.Name), p.Cap));
                }
                if (ranks.Isotope >= 2)
                {
                    (double Radius, double DosePerSecond)? band = So.Sim.Survey.SurveyData.RichestBand(system, p);
                    if (band is not null)
                    {
                        (double radius, double dose) = band.Value;
                        // A radius of zero marks the band as the core itself. Otherwise metres are
                        // shown as km.
                        lines.Add(radius > 0
                            ? ClientText.F("Richest band: {0:0.0} km from its planet, dose {1:0.0}/s", radius / 1000, dose)
                            : ClientText.F("Richest band: its core, shields burn {0:0.0}/s", dose));
                    }
                }
                if (ranks.Isotope >= 3 && stock is not null)
                {
                    double? full = So.Sim.Survey.SurveyData.FullInDays(p, stock.Stock);
                    if (full is not null)
                    {
                        // Zero or fewer days means the pool is already full.
                        lines.Add(full <= 0
                            ? ClientText.T("Pool full")
                            : ClientText.F("Regrows {0:0.#} u a day: full in {1:0.#} days", p.RegrowPerDay, full));
                    }
                }
            }
            if (So.Sim.Survey.SurveyData.IsCometPool(p) && ranks.Comet >= 1 && stock is not null)
            {
                lines.Add(ClientText.F("Tail ice: {0:0} t", stock.Stock));
            }
            if (ranks.Exotic >= 1)
            {
                (long From, long To, double Low, double High)? window = So.Sim.Survey.SurveyData.GlitchWindow(p, OrbitNow);
                if (window is { } w)
                {
                    // The window bounds are divided by 2.592e6, which is 30 × 86,400: at the 30
                    // ticks a second used for hours below, one day.
                    lines.Add(ClientText.F("Next glitch: in {0:0} to {1:0} days ({2:0}-{3:0} u)", w.From / 2.592e6, w.To / 2.592e6, w.Low, w.High));
                }
            }
            if (ranks.Exotic >= 2)
            {
                (double Inner, double Outer)? ash = So.Sim.Survey.SurveyData.AshBand(p);
                if (ash is not null)
                {
                    (double inner, double outer) = ash.Value;
                    lines.Add(ClientText.F("Jet Ash: fallout {0:0.0} to {1:0.0} km out under the jets", inner / 1000, outer / 1000));
                }
            }
            if (ranks.Exotic >= 3 && stock is not null)
            {
                lines.Add(ClientText.F("Stock: {0:0} of {1:0} u", stock.Stock, stock.Cap));
            }
        }

        if (ranks.Exotic >= 2 && phenomenon == "accreting_black_hole")
        {
            foreach (GravityWell well in system.Wells)
            {
                if (So.Sim.Survey.SurveyData.DiskLane(well) is { } lane)
                {
                    (double peak, double low, double high) = lane;
                    lines.Add(ClientText.F("Disk plasma: densest at {0:0.0} km; worth working from {1:0.0} to {2:0.0} km", peak / 1000, low / 1000, high / 1000));
                }
            }
        }

        if (phenomenon == "interstellar_visitor")
        {
            if (ranks.Comet >= 2 && So.Sim.World.Strangers.In(Galaxy, system.Id, OrbitNow) is { } stranger)
            {
                (Vec2 entry, Vec2 exit, double delta, long leaves) = So.Sim.Survey.SurveyData.Path(stranger, OrbitNow);
                // Ticks become hours at 30 a second, so 324,000 ticks reads 3.0 h. Positions are
                // shown in km.
                lines.Add(ClientText.F("Path: in at ({0:0.0}, {1:0.0}) km, out at ({2:0.0}, {3:0.0}) km, {4:0.0} m/s; leaves in {5:0.0} h", entry.X / 1000, entry.Y / 1000, exit.X / 1000, exit.Y / 1000, delta, leaves / 30.0 / 3600));
            }
            if (ranks.Comet >= 3)
            {
                // ArrivalLines checks Comet rank 3 again itself, so it is also safe to call on its
                // own.
                lines.AddRange(ArrivalLines());
            }
        }
        return lines;
    }


    /// <summary>Comet surveyor 3's arrival roll: who else is heading this way, by ETA.</summary>
    public IReadOnlyList<string> ArrivalLines()
    {
        if (SurveyRanks.Comet < 3)
        {
            return [];
        }
        // Only the first four arrivals are shown, in the order ArrivalsNear gives them. Item3 is
        // in ticks: 108,000 reads 1.0 h.
        return [.. So.Sim.Survey.SurveyData.ArrivalsNear(Galaxy, SystemId, OrbitNow)
            .Take(4)
            .Select(a => ClientText.F("A Stranger arrives at {0} ({1} jumps) in {2:0.0} h", ClientText.Name(Galaxy.Find(a.Item1)?.Name ?? ""), a.Item2, a.Item3 / 30.0 / 3600))];
    }


    /// <summary>What a gas giant's atmosphere reads as, by the giant's own body id.</summary>
    public IReadOnlyList<string> GiantLines(uint systemId, uint bodyId)
    {
        return Galaxy.Find(systemId) is { } system ? GiantLines(system, bodyId) : [];
    }

    /// <summary>What a gas giant's atmosphere reads as: its two open bands, how long a cut's coils last, and what the best scoop takes per hour here.</summary>
    public IReadOnlyList<string> GiantLines(StarSystem system, uint bodyId)
    {
        So.Sim.Survey.SurveyRanks ranks = SurveyRanks;
        // An unknown body, a body that is not a giant, or Atmosphere rank below 1 all give no
        // lines.
        if (ranks.Atmosphere < 1 || system.Bodies.FirstOrDefault(b => b.Id == bodyId) is not { } body || !So.Sim.Survey.SurveyData.IsGiant(body))
        {
            return [];
        }

        var lines = new List<string>();
        AskSurvey(system.Id);
        GiantStockInfo? stock = _surveyData.TryGetValue(system.Id, out SurveyDataView? d)
            ? d.Giants.FirstOrDefault(g => g.BodyId == bodyId)
            : null;
        // Until a read lists this giant, the band line is shown without amounts.
        lines.Add(stock is not null
            ? ClientText.F("Bands: Hydrogen; Helium-3 {0:0} of {1:0} t", stock.Helium3, 2000.0)
            : ClientText.T("Bands: Hydrogen and Helium-3"));
        if (ranks.Atmosphere >= 2 && So.Sim.Survey.SurveyData.Band(body, OwnFit, Skills) is { } reading)
        {
            lines.Add(ClientText.F("Richest band: cloud tops to {0:0.0} km up; your scoop {1:0.#} fuel/h", reading.ToAltitude / 1000, reading.ScoopRate));
        }
        if (ranks.Atmosphere >= 3)
        {
            // Storm times are ticks at 30 a second: 54,000 ticks reads 30 min.
            lines.Add(So.Sim.Survey.SurveyData.StormForecast(system, body, Tick, OrbitNow - Tick) is { } storm
                ? ClientText.F("Storm front over the band in {0:0} min for {1:0} min", storm.InTicks / 30.0 / 60, storm.ForTicks / 30.0 / 60)
                : ClientText.T("No storm over the band in the next 2 h"));
        }
        return lines;
    }

    /// <summary>How far out a holding can reach now, metres; null for all of space.</summary>
    public double? ReachRing(HoldingInfo h)
    {
        // Fort sensors count only when the holding lies in the current system, since FortsHere
        // describes this system alone.
        return ConquestOps.ReachRing(Skills.LiveRank("leadership.conquest_operations"), h.SystemId == SystemId && FortsHere.Any(f => f.Sensors), (HoldingPhase)h.Phase, h.Defenders, h.YouOwn || h.YouAlly);
    }


    // ---- reading and working the books ourselves ----

    /// <summary>The research project that works out this module by reverse engineering; null when there is none.</summary>
    public So.Sim.Crafting.ResearchDef? ReverseProject(string moduleId) =>
        So.Sim.Crafting.ReverseEngineering.ProjectFor(So.Sim.Crafting.CraftingCatalog.Default, moduleId, So.Sim.Crafting.ReverseEngineering.OwnStandard(Origin));

    /// <summary>Starts working out one module, from the bench or the panel; null when there is nothing to work out.</summary>
    public Guid? StartReverseEngineering(string moduleId, int labs = 0) =>
        ReverseProject(moduleId) is { } project ? Command(id => new StartResearch { CommandId = id, Project = project.Id, Labs = labs }) : null;


    /// <summary>Rebuilds a station's lost Survey rigs.</summary>
    public Guid RebuildRig(uint body, int lost) => ColonyCommand(Contracts.ColonyCommandCode.RebuildRig, body, quantity: lost);


    public So.Sim.Combat.DampedDrive? Damped { get; private set; }
    public bool Held { get; private set; }
    public uint TackleTarget { get; private set; }
    public long FieldOnUntilTick { get; private set; }
    public long FieldReadyTick { get; private set; }
    public long ScreenUpUntilTick { get; private set; }
    public long ScreenReadyTick { get; private set; }
    public double ScreenLeft { get; private set; }
    public long BlindedUntilTick { get; private set; }
    public long CorrodedUntilTick { get; private set; }
    public long BurningUntilTick { get; private set; }
    public double BankStored { get; private set; }
    public double BankMax { get; private set; }
    public double VanePu { get; private set; }

    public TacticalRead? Tactical { get; private set; }
    public double FormationBonus { get; private set; }
    public int Latches { get; private set; }


    /// <summary>A Dampener, a Tractor or a Field generator fitted.</summary>
    public bool CanTackle => OwnFit.Dampeners.Count > 0 || OwnFit.Tractors.Count > 0 || So.Sim.Combat.FieldRule.Best(OwnFit) is not null;
    public Guid Tackle(uint target, bool release = false) =>
        Command(id => new TackleCommand { CommandId = id, Target = target, Stop = release });

    // TAB toggles: release the held ship if it is the ticked one or nothing is ticked,
    // otherwise tackle the ticked one.
    public void ToggleTackle()
    {
        if (TackleTarget != 0 && (TackleTarget == Target || Target == 0))
        {
            // Release sends target 0 with Stop set. With nothing held and nothing ticked, the
            // toggle sends nothing.
            Tackle(0, release: true);
        }
        else if (Target != 0)
        {
            Tackle(Target);
        }
    }

    private void ApplyTackleStatus(CombatStatus s)
    {
        // A damped top speed of zero or less means the drive is not damped, so Damped goes back to
        // null.
        Damped = s.DampedTopSpeed > 0 ? new So.Sim.Combat.DampedDrive(s.DampedTopSpeed, s.DampedThrust) : null;
        Held = s.Held;
        TackleTarget = s.TackleTarget;
        FieldOnUntilTick = s.FieldOnUntilTick;
        FieldReadyTick = s.FieldReadyTick;
        ScreenUpUntilTick = s.ScreenUpUntilTick;
        ScreenLeft = s.ScreenLeft;
        ScreenReadyTick = s.ScreenReadyTick;
        FormationBonus = s.FormationBonus;
        BlindedUntilTick = s.BlindedUntilTick;
        BlindSight = s.BlindSight;
        CorrodedUntilTick = s.CorrodedUntilTick;
        Latches = s.Latches;
        BurningUntilTick = s.BurningUntilTick;
        BankStored = s.BankStored;
        BankMax = s.BankMax;
        VanePu = s.VanePu;
    }

    /// <summary>Every state we have heard, keyed by system id.</summary>
    public IReadOnlyDictionary<uint, TerritoryView> TerritoryViews => _territory;

    /// <summary>The last one-system read, with its gates' gravity; null until the Galaxy has answered.</summary>
    public TerritoryMap? TerritoryMap { get; private set; }

    /// <summary>What has been said about territory, oldest first.</summary>
    public IReadOnlyList<TerritoryNotice> TerritoryNotices => _territoryNotices;

    public int TerritoryNoticeCount { get; private set; }

    /// <summary>One holding out of a system we have been told about; null when there is no station there.</summary>
    public HoldingInfo? Holding(uint system, uint body) =>
        _territory.TryGetValue(system, out TerritoryView? v) ? v.Holdings.FirstOrDefault(h => h.BodyId == body) : null;

    /// <summary>Asks the Galaxy about one system; system 0 means the Captain's home.</summary>
    public void QueryTerritory(uint system = 0)
    {
        // Before Welcome the query is dropped, not queued.
        if (Welcome is not null)
        {
            Send(new TerritoryQuery { SystemId = system });
        }
    }

    /// <summary>Sends a territory command and returns its id so the outcome can be matched back.</summary>
     public System.Guid Territory(TerritoryCommandCode kind, uint body, string name = "",
        string item = "", double quantity = 0, DockRuleCode dock = DockRuleCode.Allowed) =>
        Command(id => new TerritoryCommand { CommandId = id, Kind = kind, BodyId = body, Name = name, Item = item, Quantity = quantity, Dock = dock });

    public System.Guid BuildPlatform(uint body, int tier) =>
        Command(id => new TerritoryCommand { CommandId = id, Kind = TerritoryCommandCode.BuildPlatform, BodyId = body, Tier = tier });

    public System.Guid TerritoryPolicy(uint body, DefensePolicyCode policy) =>
        Command(id => new TerritoryCommand { CommandId = id, Kind = TerritoryCommandCode.SetDefensePolicy, BodyId = body, Policy = policy });

    /// <summary>What the Galaxy has told us about the gates here.</summary>
    public GateView? Gates { get; private set; }

    /// <summary>Sends a gate command and returns its id.</summary>
     public System.Guid Gate(GateCommandCode kind, uint gateId = 0, uint targetSystem = 0,
        long toll = 0, string item = "", double quantity = 0, bool fromFund = false, int tier = 0,
        int[]? rows = null, bool huntersFree = true, DefensePolicyCode policy = DefensePolicyCode.Standard, bool viaPocket = false) =>
        Command(id => new GateCommand
        {
            CommandId = id, Kind = kind, GateId = gateId, TargetSystem = targetSystem,
            Toll = toll, Item = item, Quantity = quantity, FromFund = fromFund, Tier = tier,
            OfficerPct = rows is { Length: 4 } ? rows[0] : 0,
            MemberPct = rows is { Length: 4 } ? rows[1] : 0,
            AllyPct = rows is { Length: 4 } ? rows[2] : 0,
            StrangerPct = rows is { Length: 4 } ? rows[3] : 0,
            HuntersFree = huntersFree, Policy = policy, ViaPocket = viaPocket
        });

    public IReadOnlyList<PocketSignal> PocketSignals => _pocketSignals;
    public int PocketSignalCount { get; private set; }

    /// <summary>The current Unravel offered for a Pocket, if one stands and nobody here has answered it.</summary>
    public PocketSignal? PocketPrompt(uint gateId)
    {
        // Once a gate's prompt is answered, that gate never prompts again this session, even for a
        // newer offer.
        if (_pocketAnswered.Contains(gateId))
        {
            return null;
        }
        // Only the newest signal for the gate counts. A later signal of another kind hides an
        // earlier prompt.
        for (var i = _pocketSignals.Count - 1; i >= 0; i--)
        {
            if (_pocketSignals[i].GateId == gateId)
            {
                return _pocketSignals[i].Kind == PocketSignalKind.Prompt ? _pocketSignals[i] : null;
            }
        }
        return null;
    }

    /// <summary>Connect (true) or let it be (false); each at most once per session, so a duplicate prompt never asks twice.</summary>
    public System.Guid AnswerPocket(uint gateId, bool connect)
    {
        // The gate is marked before the command goes out, so the prompt hides at once whatever the
        // outcome.
        _pocketAnswered.Add(gateId);
        return Gate(connect ? GateCommandCode.PocketConnect : GateCommandCode.PocketDecline, gateId);
    }

    /// <summary>Anchors the Throat.</summary>
    public System.Guid ThroatAnchor() => Gate(GateCommandCode.ThroatAnchor);

    /// <summary>
    /// What the brokers will pay now, filled in answer to <see cref="QueryTitleOffers"/>.
    /// </summary>
    public TitleOffers? TitleOffers { get; private set; }

    public void QueryTitleOffers()
    {
        // As with territory, nothing is sent before Welcome. Refresh is always asked for.
        if (Welcome is not null)
        {
            Send(new TitleOffersQuery { Refresh = true });
        }
    }

    /// <summary>One sale's step: a bid or ask by the holder; a counter, accept, decline or withdraw from either side.</summary>
    public System.Guid TitleSale(TitleSaleCommandCode kind, uint system = 0, uint body = 0,
        string buyer = "", long price = 0, int platforms = 0, System.Guid offer = default) =>
        Command(id => new TitleSaleCommand
        {
            CommandId = id, Kind = kind, SystemId = system, BodyId = body, Buyer = buyer,
            Price = price, Platforms = platforms, OfferId = offer
        });

    public System.Guid HoldingBudget(HoldingBudgetCode kind, uint system, uint body, long amount) =>
        Command(id => new HoldingBudgetCommand { CommandId = id, Kind = kind, SystemId = system, BodyId = body, Amount = amount });

    /// <summary>Couriers <c>pods</c> of colonists to a body in another system.</summary>
    public System.Guid CourierColonists(int pods, uint toSystem, uint toBody) =>
        Command(id => new CourierColonists { CommandId = id, Pods = pods, ToSystem = toSystem, ToBody = toBody });


    public System.Guid FoundStation() => Command(id => new FoundStation { CommandId = id });
}
