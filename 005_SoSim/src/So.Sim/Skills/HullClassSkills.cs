using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Licences;
using So.Sim.World;

namespace So.Sim.Skills;

/// <summary>
/// The pilot's dial on a hull class — read off a hull's classification at the point of use (<see
/// cref="From"/> resolves the live set once), never cached on the hull: cargo share, charge and fuel
/// cuts, turn and settle factors, hazard resists, and the docking and station-traffic dials.
/// </summary>
public sealed record HullClassSkills
{
    public const string CourierId = "flight.courier_handling";
    public const string ScoutId = "flight.scout_handling";
    public const string FreighterId = "flight.freighter_handling";
    public const string HeavyIndustrialId = "flight.heavy_industrial_handling";
    public const string ExpeditionId = "flight.expedition_piloting";
    public const string EventHorizonId = "flight.event_horizon";
    public const string IndustrialId = "flight.industrial_handling";
    public const string EscortFlyingId = "flight.escort_flying";
    public const string CarrierHandlingId = "flight.carrier_handling";
    public const string FlightMasteryId = "flight.flight_mastery";
    public const string CapitalWarshipId = "flight.dreadnought_handling";
    public const string PathfinderId = "flight.pathfinder";
    public const string DockingId = "flight.docking";
    public const string StationTrafficId = "flight.station_traffic";

    public int Industrial { get; init; }
    public int EscortFlying { get; init; }
    public int CarrierHandling { get; init; }
    /// <summary>
    /// Settle multipliers default to 1.0, not 0, so None and a fresh instance leave Settle
    /// unchanged. From yields 1.0 for a zero stat, which keeps an untrained set equal to None.
    /// </summary>
    public double ApproachSettle { get; init; } = 1.0;
    public double AssistSettle { get; init; } = 1.0;
    public int CapitalWarship { get; init; }
    public double ExplorerFuel { get; init; }
    public int Courier { get; init; }
    public int Scout { get; init; }
    public int Freighter { get; init; }
    public int HeavyIndustrial { get; init; }
    public int Expedition { get; init; }
    public int Docking { get; init; }
    public int StationTraffic { get; init; }

    /// <summary>No hull-class skills at all.</summary>
    public static HullClassSkills None { get; } = new();

    /// <summary>
    /// Courier and scout match the exact class name. The other lines match a hull tag, so one hull
    /// can qualify for several of them.
    /// </summary>
    public static bool IsCourier(HullDef h) => h.ClassName == "courier";
    public static bool IsScout(HullDef h) => h.ClassName == "scout";
    public static bool IsFreight(HullDef h) => h.Has("freight");
    public static bool IsHeavyIndustrial(HullDef h) => h.Has("heavy_industrial");
    public static bool IsExpedition(HullDef h) => h.Has("expedition");
    public static bool IsIndustrial(HullDef h) => h.Has("light_industrial");
    public static bool IsGunshipOrFrigate(HullDef h) => h.Has("warship") && h.Has("flight_escort");
    public static bool IsCarrier(HullDef h) => h.Has("carrier");
    /// <summary>
    /// Capital warship goes by family and tier rather than by a tag, and a craft never counts.
    /// </summary>
    public static bool IsCapitalWarship(HullDef h) => !h.IsCraft && h.Family == HullFamily.Warship && h.Tier >= 5;

    /// <summary>The escort-flying turn: 3% more turn on the gunship/frigate line from rank III.</summary>
    public double TurnFactor(HullDef hull)
    {
        // Below rank III, or off the gunship/frigate line, the turn is left at 1.0.
        if (EscortFlying < 3 || !IsGunshipOrFrigate(hull)) return 1.0;
        return 1.03;
    }

    /// <summary>The settle factor: escort flying II steadies the keep-at-range and screen legs on the
    /// gunship/frigate line by 20%, carrier handling III a carrier by 10%, industrial handling III a working
    /// industrial by 15%, then the approach and assist settle stats, then capital warship III a capital
    /// warship by 15%.</summary>
    public double Settle(HullDef hull, AssistMode mode, bool working)
    {
        // Every factor multiplies in. A gunship keeping at range with escort flying II and an
        // assist settle of 0.9 gets 0.8 × 0.9 = 0.72.
        double f = 1.0;
        if (EscortFlying >= 2 && IsGunshipOrFrigate(hull) && mode is AssistMode.KeepAtRange or AssistMode.Screen)
            f *= 0.8;
        if (CarrierHandling >= 3 && IsCarrier(hull)) f *= 0.9;
        // Industrial handling steadies the settle while a haul is being worked: 15% less.
        if (Industrial >= 3 && IsIndustrial(hull) && working) f *= 0.85;
        // Approach takes both stats. An approach settle of 0.9 and an assist settle of 0.9 give
        // 0.81, on top of any class factors.
        if (mode == AssistMode.Approach && ApproachSettle != 1.0) f *= ApproachSettle;
        if (AssistSettle != 1.0 && mode is AssistMode.Approach or AssistMode.Orbit or AssistMode.KeepAtRange or AssistMode.Screen)
            f *= AssistSettle;
        if (CapitalWarship >= 3 && IsCapitalWarship(hull)) f *= 0.85;
        return f;
    }

    /// <summary>The undock push: half again as strong from docking II.</summary>
    public double UndockPushFactor => Docking < 2 ? 1.0 : 1.5;

    /// <summary>The docking clamp: 20% quicker from docking III.</summary>
    public double ClampFactor => Docking < 3 ? 1.0 : 0.8;

    /// <summary>The share of launch heading the pilot plots: half from station traffic III.</summary>
    public double LaunchHeadingShare => StationTraffic < 3 ? 0.0 : 0.5;

    /// <summary>The hull class a character flies on: each listed skill's live rank and the settle and
    /// explorer-fuel stats; <see cref="None"/> when nothing differs from it.</summary>
    public static HullClassSkills From(SkillSet set)
    {
        // Both settle stats are floored at 0.1, so a stat of −1 or below cannot zero or flip the
        // factor. A stat of −0.95 gives 0.1.
        var skills = new HullClassSkills
        {
            Courier = set.LiveRank(CourierId), Scout = set.LiveRank(ScoutId), Freighter = set.LiveRank(FreighterId),
            HeavyIndustrial = set.LiveRank(HeavyIndustrialId), Expedition = set.LiveRank(ExpeditionId), Industrial = set.LiveRank(IndustrialId),
            EscortFlying = set.LiveRank(EscortFlyingId), CarrierHandling = set.LiveRank(CarrierHandlingId), ApproachSettle = Math.Max(0.1, 1 + set.Stat("settle_time")),
            AssistSettle = Math.Max(0.1, 1 + set.Stat("assist_settle")), CapitalWarship = set.LiveRank(CapitalWarshipId), ExplorerFuel = set.Stat("jump_fuel_explorer"),
            Docking = set.LiveRank(DockingId), StationTraffic = set.LiveRank(StationTrafficId),
        };
        // Record equality compares every value, so an untrained set hands back the shared None
        // instance.
        return skills == None ? None : skills;
    }

    /// <summary>The cargo share: 80% on a courier from courier handling II, or on a freight, heavy
    /// industrial or industrial hull from rank I of its line.</summary>
    public double CargoShare(HullDef hull)
    {
        // && binds before ||, so each rank test pairs only with its own hull check.
        if (Courier >= 2 && IsCourier(hull) || Freighter >= 1 && IsFreight(hull)
            || HeavyIndustrial >= 1 && IsHeavyIndustrial(hull) || Industrial >= 1 && IsIndustrial(hull))
            return 0.8;
        return 1.0;
    }

    /// <summary>The Freighter line's loaded align — from level three on a freight hull: 1.04.</summary>
    public double LoadedTurn(HullDef hull) => Freighter >= 3 && IsFreight(hull) ? 1.04 : 1.0;

    /// <summary>
    /// Each resist is a multiplier, with 1.0 meaning no resist. The hull must match the line and
    /// the rank must be at least II.
    /// </summary>
    public HazardResist Hazard(HullDef hull)
    {
        // Starting from None means an untrained pilot, or a hull of neither line, gets no resist.
        HazardResist h = HazardResist.None;
        // Rank II grants gravity only. Tidal stays 1.0 until rank III.
        if (IsHeavyIndustrial(hull) && HeavyIndustrial >= 2) { h = h with { Gravity = 0.9, Tidal = HeavyIndustrial >= 3 ? 0.85 : 1.0 }; } // -10/-15%
        if (IsExpedition(hull) && Expedition >= 2) h = h with { AllDrag = 0.85 };                                          // drag resist -15%
        return h;
    }

    /// <summary>The charge cut in the stacked form: each cut ADDS its delta (courier −5%, quiet scout
    /// −10%, loaded freighter −10%) — never chained multiplications.</summary>
    public double ChargeCut(HullDef hull, bool quiet, bool loaded) => (Courier >= 1 && IsCourier(hull) ? -0.05 : 0)
            + (Scout >= 2 && IsScout(hull) && quiet ? -0.10 : 0)
            + (Freighter >= 2 && IsFreight(hull) && loaded ? -0.10 : 0);

    /// <summary>The fuel cut, summed: scout −4%, expedition −5%, plus the explorer fuel stat on an
    /// explorer hull.</summary>
    public double FuelCut(HullDef hull) => (Scout >= 1 && IsScout(hull) ? -0.04 : 0)
        + (Expedition >= 1 && IsExpedition(hull) ? -0.05 : 0)
        + (ExplorerFuel != 0 && !hull.IsCraft && hull.Family == HullFamily.Explorer ? ExplorerFuel : 0);

    /// <summary>Ticks added to a courier ride carrying contract cargo from courier handling III: +30.</summary>
    public int ArrivalExtraTicks(HullDef hull, bool contractCargo) => Courier >= 3 && IsCourier(hull) && contractCargo ? 30 : 0;

    /// <summary>Expedition III on a deep explorer: the long jump's native cut applies.</summary>
    public bool NativeLongJumpCut(HullDef hull) => Expedition >= 3 && hull.ClassName == "deep_explorer";
}
