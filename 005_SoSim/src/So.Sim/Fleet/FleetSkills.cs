using So.Sim.Licences;
using So.Sim.Skills;
using So.Sim.Fitting;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fleet;

/// <summary>
/// The fleet crew's ranks in the agency skills that shape how many ships a
/// fleet may hold, how far it roams, whether it takes hostile work, and how
/// many workers ride in each ship. Read from the owner's skill set.
/// </summary>
public readonly record struct FleetSkills(
    int RemoteControl, int Survey, int Extraction, int Transport,
    int MachineCoordination,
    int EscortCommand = 0, int GroupCoordination = 0, int HeavyFleet = 0)
{
    // Jumps from home, by remote-control rank.
    private static readonly int[] RangeByRank = { 0, 3, 5, 8, 12, 16 };

    /// <summary>
    /// Only the five positional ranks are set, so every other rank is zero and EscortHullTier keeps
    /// its unlimited default. That gives 5 range jumps and permits hostile work.
    /// </summary>
    public static readonly FleetSkills Development = new(3, 1, 1, 1, 0);

    public const int ManualTier = 1;
    /// <summary>
    /// UsableCargo stops counting rank bonuses past this rank.
    /// </summary>
    public const int RoleDesignedRanks = 7;

    /// <summary>
    /// These ids are the keys From reads ranks by, and some are also catalog board ids passed to
    /// CountAt. Changing one changes both lookups.
    /// </summary>
    public const string RemoteControlId = "remote.control";
    public const string SurveyId = "remote.survey";
    public const string ExtractionId = "remote.extraction";
    public const string TransportId = "remote.transport";
    public const string MachineCoordinationId = "remote.machine_coordination";
    public const string EscortCommandId = "leadership.escort_command";
    public const string GroupCoordinationId = "leadership.group_coordination";
    public const string HeavyFleetId = "leadership.heavy_fleet";
    public const string SalvageId = "remote.salvage";
    public const string ConvoyId = "remote.convoy";
    public const string WorkGroupsId = "remote.work_groups";
    public const string EscortDisciplineId = "leadership.escort_survival";
    public const string RoutePlanningId = "flight.route_planning";
    public const string WingCommandId = "leadership.wing_command";
    public const string SurveyNetworkId = "remote.survey_network";
    public const string FleetRecoveryId = "leadership.fleet_recovery";
    public const string EscortOrdersId = "leadership.escort_orders";
    public const string ArmedWorkersId = "remote.armed_workers";
    public const string HomeHangarsId = "remote.home_hangars";
    public const string PrizeCommandId = "leadership.prize_command";
    public const string StandingOrdersId = "remote.standing_orders";
    public const string HeavyTransportId = "remote.heavy_transport";
    public const string ExplorerDeploymentId = "remote.explorer_deployment";
    public const string DeepSurveyId = "remote.deep_survey";
    public const string ProspectorId = "remote.prospector";
    public const string HazardRoutingId = "remote.hazard_routing";
    public const string ScoutWatchId = "remote.scout_watch";
    public const string PhenomenonWatchId = "remote.phenomenon_watch";
    public const string EscortDrillsId = "leadership.escort_drills";

    /// <summary>Reads the fleet ranks and stats from an owner's skill set.</summary>
    public static FleetSkills From(SkillSet set) =>
        new(set.Rank(RemoteControlId), set.Rank(SurveyId), set.Rank(ExtractionId),
            set.Rank(TransportId), set.Rank(MachineCoordinationId),
            set.Rank(EscortCommandId), set.Rank(GroupCoordinationId), set.Rank(HeavyFleetId))
        {
            EscortHullTier = (int)System.Math.Round(set.Stat("escort_hull_tier"), System.MidpointRounding.AwayFromZero),
            Forked = (int)System.Math.Round(System.Math.Max(0.0, set.Stat("workers_forked")), System.MidpointRounding.AwayFromZero),
            Salvage = set.Rank(SalvageId),
            Convoy = set.Rank(ConvoyId),
            WorkGroups = set.Rank(WorkGroupsId),
            EscortDiscipline = set.Rank(EscortDisciplineId),
            ScoutHandling = set.LiveRank("flight.scout_handling"),
            EscortTracking = set.Stat("escort_tracking"),
            EscortDrills = set.LiveRank(EscortDrillsId),
            HeavyTransport = set.LiveRank(HeavyTransportId),
            ExplorerDeployment = set.LiveRank(ExplorerDeploymentId),
            DeepSurvey = set.LiveRank(DeepSurveyId),
            Prospector = set.LiveRank(ProspectorId),
            HazardRouting = set.LiveRank(HazardRoutingId),
            ScoutWatch = set.LiveRank(ScoutWatchId),
            PhenomenonWatch = set.LiveRank(PhenomenonWatchId),
            PrizeSlots = (int)System.Math.Round(set.Stat("prize_slots"), System.MidpointRounding.AwayFromZero),
            PrizeCommand = set.LiveRank(PrizeCommandId),
            StandingOrders = set.LiveRank(StandingOrdersId),
            HomeHangars = set.LiveRank(HomeHangarsId),
            EscortOrders = set.LiveRank(EscortOrdersId),
            ArmedWorkers = set.LiveRank(ArmedWorkersId),
            ColonySupply = set.LiveRank("remote.colony_supply"),
            TerraformSupply = set.LiveRank("remote.terraform_supply"),
            ColonistRuns = set.LiveRank("remote.colonist_runs"),
            IceWorkers = set.LiveRank("remote.ice_workers"),
            LodeWorkers = set.LiveRank("remote.lode_workers"),
            RigAutomation = set.LiveRank("mining.rig_automation"),
            WingCommand = set.LiveRank(WingCommandId),
            SurveyNetwork = set.LiveRank(SurveyNetworkId),
        };

    public int WingCommand { get; init; }
    public int SurveyNetwork { get; init; }

    /// <summary>Extra ticks the owner's window stays open.</summary>
    public static int OwnerWindowExtraTicks(int carrierOperations, int fleetRecovery)
        => (carrierOperations >= 3 ? 9000 : 0) + (fleetRecovery >= 1 ? 9000 : 0);

    public int ColonySupply { get; init; }
    public int TerraformSupply { get; init; }
    public int ColonistRuns { get; init; }
    public int IceWorkers { get; init; }

    /// <summary>Berths kept for particular orders beyond the shared ones,
    /// one predicate per reserved berth.</summary>
    public IReadOnlyList<System.Func<FleetOrder, HullDef, bool>> Reserved(So.Sim.World.Galaxy galaxy, FleetOrderKind kind)
    {
        var berths = new List<System.Func<FleetOrder, HullDef, bool>>();
        // Role maps supply runs to hauling, so supply orders get the same reserved berths as haul
        // orders.
        if (Role(kind) == FleetOrderKind.Haul)
        {
            if (HeavyTransport >= 3) berths.Add((_, h) => IsFreighterClass(h));
            if (ColonySupply >= 3) berths.Add((o, _) => ColonyRuns.IsColonySupply(o));
            if (TerraformSupply >= 3) berths.Add((o, _) => ColonyRuns.IsTerraformRun(o));
        }
        // This check uses kind itself rather than its role, and only mining orders get the ice
        // berth.
        if (kind == FleetOrderKind.Mine && IceWorkers >= 3)
            berths.Add((o, _) => ColonyRuns.IsIceJob(galaxy, o));
        // Each entry reserves one berth. Fits lets a member take any single berth whose predicate
        // accepts it.
        return berths;
    }

    /// <summary>Whether the members fit the shared berths plus the reserved
    /// ones, each member taking at most one reserved berth that accepts it.</summary>
    public static bool Fits(int shared, IReadOnlyList<System.Func<FleetOrder, HullDef, bool>> reserved,
        IReadOnlyList<(FleetOrder, HullDef)> members)
    {
        // Early exits: when every member fits the shared berths no matching is needed, and when
        // there are more members than shared and reserved berths together, no assignment can
        // succeed.
        if (members.Count <= shared) return true;
        if (members.Count > shared + reserved.Count) return false;

        // holder[d] is the member index currently in reserved berth d, and -1 marks it empty. Each
        // member holds at most one berth.
        var holder = new int[reserved.Count];
        System.Array.Fill(holder, -1);
        var placed = 0;
        for (var i = 0; i < members.Count; i++)
            if (Place(i, new bool[reserved.Count])) placed++;
        // Members with no reserved berth fall back to the shared ones.
        return members.Count - placed <= shared;

        bool Place(int m, bool[] seen)
        {
            for (var d = 0; d < reserved.Count; d++)
            {
                // seen stops one search from entering a berth twice, which prevents endless cycles
                // through the holders.
                if (seen[d] || !reserved[d](members[m].Item1, members[m].Item2)) continue;
                seen[d] = true;
                // An occupied berth is still taken if its current holder can be moved to some
                // other berth that accepts it.
                if (holder[d] < 0 || Place(holder[d], seen))
                {
                    holder[d] = m;
                    return true;
                }
            }
            return false;
        }
    }

    public int EscortOrders { get; init; }
    public int ArmedWorkers { get; init; }

    public int PrizeSlots { get; init; }
    public int PrizeCommand { get; init; }
    public int StandingOrders { get; init; }

    public int ScoutWatch { get; init; }
    public int PhenomenonWatch { get; init; }

    /// <summary>Watch posts the crew may keep at once.</summary>
    public int WatchPosts => ScoutWatch >= 3 || PhenomenonWatch >= 3 ? 2 : 1;

    public int HeavyTransport { get; init; }
    public int ExplorerDeployment { get; init; }
    public int DeepSurvey { get; init; }
    public int Prospector { get; init; }
    public int HazardRouting { get; init; }

    public double EscortTracking { get; init; }
    public int EscortDrills { get; init; }
    public int ScoutHandling { get; init; }
    public int Salvage   { get; init; }
    public int Convoy    { get; init; }
    public int WorkGroups { get; init; }
    public int EscortDiscipline { get; init; }

    /// <summary>Guards per working group: the convoy ladder plus the
    /// work-group ladder; none without a convoy rank.</summary>
    public int GuardsPerGroup => Convoy < 1 ? 0
        : SkillCatalog.Default.CountAt(ConvoyId, "convoy_guards", Convoy)
          + SkillCatalog.Default.CountAt(WorkGroupsId, "group_guards", WorkGroups);

    /// <summary>One cover for the whole fleet's run, or a cover per group.</summary>
    public bool MaySplitGuards => Convoy >= 2;

    /// <summary>Workers per group.</summary>
    public int GroupSize => WorkGroups < 1 ? 1
        : SkillCatalog.Default.CountAt(WorkGroupsId, "group_size", WorkGroups);

    /// <summary>Tier of the group's workers.</summary>
    public int WorkerTier => MachineCoordination < 3 ? 0 : 1;

    /// <summary>Share of escorts lost that breaks off a run.</summary>
    public double EscortBreakOff => EscortDiscipline < 1 ? 0.25 : 0.35;

    /// <summary>Jumps away a break-off path may carry the escort.</summary>
    public int EscortRetreatJumps => EscortDiscipline < 2 ? 6 : 12;

    /// <summary>Hull tier the escorts may fly; unlimited by default.</summary>
    public int EscortHullTier { get; init; } = int.MaxValue;

    /// <summary>Escort ships per run: the leadership ladder plus wing command.</summary>
    public int Escorts =>
        (HeavyFleet >= 4 ? 6 : HeavyFleet >= 2 ? 5
         : GroupCoordination >= 3 ? 4 : EscortCommand >= 3 ? 3 : 2)
        + SkillCatalog.Default.CountAt(WingCommandId, "wing_escorts", WingCommand);

    /// <summary>Jumps a fleet may reach from home, by remote-control rank.</summary>
    public int RangeJumps =>
        RangeByRank[System.Math.Clamp(RemoteControl, 0, RangeByRank.Length - 1)];

    /// <summary>Hostile work needs remote-control rank 3.</summary>
    public bool HostilePermitted => RemoteControl >= 3;

    /// <summary>The crew's rank in a kind of owner-fleet work.</summary>
    public int RoleRank(FleetOrderKind kind) => kind switch
    {
        FleetOrderKind.Mine => Extraction,
        FleetOrderKind.Haul or FleetOrderKind.Supply => Transport,
        FleetOrderKind.Scout => Survey,
        FleetOrderKind.Salvage => Salvage,
        _ => int.MaxValue,
    };

    /// <summary>The working role of an order kind: supply runs are hauling.</summary>
    public static FleetOrderKind Role(FleetOrderKind kind)
        => kind == FleetOrderKind.Supply ? FleetOrderKind.Haul : kind;

    /// <summary>Workers the crew may field for a kind of work.</summary>
    public int Workers(FleetOrderKind kind)
    {
        var team = BaseWorkers(kind);
        // Zero or fewer workers and the int.MaxValue "no rank" value pass through unchanged. A
        // zero ladder therefore gains no bonus, and the sentinel never overflows. For example,
        // scout ladder 3 with survey network 3 and Forked 2 gives 3 + 2 + 0 = 5.
        return team <= 0 || team == int.MaxValue ? team
            : team + (Role(kind) == FleetOrderKind.Scout ? SurveyNetwork switch
                { >= 3 => 2, >= 1 => 1, _ => 0 } : 0) + ForkedWorkers(kind);
    }

    /// <summary>Extra workers forked onto a kind of work: mining from one,
    /// hauling from two, salvage from three.</summary>
    public int Forked { get; init; }

    /// <summary>
    /// Each work role unlocks at its own Forked threshold and adds at most one worker. Scout work
    /// never gets a forked worker.
    /// </summary>
    private int ForkedWorkers(FleetOrderKind kind) => Role(kind) switch
    {
        FleetOrderKind.Mine => Forked >= 1 ? 1 : 0,
        FleetOrderKind.Haul => Forked >= 2 ? 1 : 0,
        FleetOrderKind.Salvage => Forked >= 3 ? 1 : 0,
        _ => 0,
    };

    /// <summary>Workers from the role's own ladder; int.MaxValue for kinds
    /// without a rank.</summary>
    private int BaseWorkers(FleetOrderKind kind)
    {
        var rank = RoleRank(kind);
        // int.MaxValue is the marker for kinds without a ranked ladder. Workers and UsableCargo
        // test for it and treat such kinds as unlimited and full cargo.
        if (rank == int.MaxValue) return int.MaxValue;
        var cell = RoleCell(kind);
        return cell is { } c ? SkillCatalog.Default.CountAt(c.BoardId, c.Name, rank) : 0;
    }

    /// <summary>The ladder a kind of work ranks on.</summary>
    public static (string BoardId, string Name)? RoleCell(FleetOrderKind kind) =>
        Role(kind) switch
        {
            FleetOrderKind.Mine => (ExtractionId, "workers_miner"),
            FleetOrderKind.Haul => (TransportId, "workers_hauler"),
            FleetOrderKind.Scout => (SurveyId, "workers_scout"),
            FleetOrderKind.Salvage => (SalvageId, "workers_salvager"),
            _ => null,
        };

    public int LodeWorkers { get; init; }

    public int RigAutomation { get; init; }

    /// <summary>Share of the cargo bay a crew can use for a kind of work;
    /// full for kinds without a rank.</summary>
    public double UsableCargo(FleetOrderKind kind)
    {
        // Worked example: rank 1 with machine coordination 0 gives 0.25. Rank 7 or higher with
        // coordination 2 gives 0.25 + 0.30 + 0.15 = 0.70. Ranks past RoleDesignedRanks add
        // nothing, a rank of 0 or below counts like rank 1, and the result never exceeds 1.0.
        var rank = RoleRank(kind);
        return rank == int.MaxValue ? 1.0
            : System.Math.Min(1.0,
                0.25 + 0.05 * System.Math.Max(0, System.Math.Min(rank, RoleDesignedRanks) - 1)
                    + 0.075 * MachineCoordination);
    }

    /// <summary>Whether a haul run flies a freighter-class hull.</summary>
    public bool TakesExtra(FleetOrderKind kind, So.Sim.Fitting.HullDef hull)
        => Role(kind) == FleetOrderKind.Haul && FleetSkills.IsFreighterClass(hull);

    /// <summary>Freight slow-jumpers, or freight-family hulls of tier 4 and up.</summary>
    public static bool IsFreighterClass(So.Sim.Fitting.HullDef h) =>
        (h.Has("freight") && h.Has("slow_jumper"))
        || (h.Family == So.Sim.Licences.HullFamily.Freight && h.Tier >= 4);

    /// <summary>
    /// Explorer family from tier 3 counts. ScoutSystems and ClassQualifies both rely on it.
    /// </summary>
    public static bool IsExplorerClass(So.Sim.Fitting.HullDef h) =>
        h.Family == So.Sim.Licences.HullFamily.Explorer && h.Tier >= 3;

    /// <summary>
    /// This matches kind directly, so Supply is listed beside Haul. Freighters need heavy transport
    /// 1 at tier 3 or below and rank 2 at exactly tier 4, and never qualify above tier 4. Explorers
    /// qualify only at tier exactly 3.
    /// </summary>
    public bool ClassQualifies(FleetOrderKind kind, So.Sim.Fitting.HullDef hull, int tier)
        => kind switch
        {
            FleetOrderKind.Haul or FleetOrderKind.Supply
                => FleetSkills.IsFreighterClass(hull)
                && (tier <= 3 ? HeavyTransport >= 1 : tier == 4 && HeavyTransport >= 2),
            FleetOrderKind.Scout => FleetSkills.IsExplorerClass(hull)
                && tier == 3 && ExplorerDeployment >= 1,
            _ => false,
        };

    /// <summary>One extra worker on haul work from heavy-transport rank 3.</summary>
    public int ExtraWorkers(FleetOrderKind kind)
        => Role(kind) == FleetOrderKind.Haul && HeavyTransport >= 3 ? 1 : 0;

    /// <summary>Systems a scout run covers: by deep-survey rank, more for an
    /// explorer-class hull at deployment rank 3, and a fifth more again from
    /// survey-network rank 2.</summary>
    public int ScoutSystems(So.Sim.Fitting.HullDef hull)
    {
        // The explorer reach of 14 wins only when it beats the deep-survey reach. Without the
        // explorer hull and deployment rank 3, it is 0 and has no effect.
        var reach = System.Math.Max(
            DeepSurvey >= 3 ? 12 : DeepSurvey >= 2 ? 10 : 8,
            ExplorerDeployment >= 3 && IsExplorerClass(hull) ? 14 : 0);
        // Rounding goes away from zero: 8 becomes 10, 10 becomes 12, 12 becomes 14 (14.4), and 14
        // becomes 17 (16.8).
        return SurveyNetwork >= 2
            ? (int)System.Math.Round(reach * 1.2, System.MidpointRounding.AwayFromZero)
            : reach;
    }

    // Scout hulls launch twice as fast from scout-handling rank 3.
    public int EscortLaunchTicks(HullDef hull)
        => ScoutHandling >= 3 && HullClassSkills.IsScout(hull) ? 15 : 30;

    /// <summary>Whether a watch post may be kept in the system.</summary>
    public bool MayWatch(So.Sim.World.StarSystem system) =>
        ScoutWatch >= 1 || PhenomenonWatch >= 1 && system.Phenomena.Count > 0;

    /// <summary>
    /// MoreHomes caps the benefit at two extra homes, however high this rank goes.
    /// </summary>
    public int HomeHangars { get; init; }

    /// <summary>Extra homes from the home-hangars rank, at most two.</summary>
    public int MoreHomes => HomeHangars >= 2 ? 2
        : HomeHangars >= 1 ? 1 : 0;
}
