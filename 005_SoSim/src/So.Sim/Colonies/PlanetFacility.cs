using So.Sim.Crafting;
using So.Sim.Skills;

namespace So.Sim.Colonies;

/// <summary>
/// One planetary facility's bill: credits, material inputs, crafting-tier
/// lines, build days and the smallest colony tier that may build it.
/// </summary>
public sealed record FacilityBill(
    PlanetFacility Kind, string Name, long Credits,
    IReadOnlyList<(string Good, double Qty)> Inputs,
    IReadOnlyList<(int Tier, double Qty)> Lines,
    double Days, ColonyTier MinTier);

/// <summary>
/// The planetary facility catalogue: bills, skill gates, build times, and
/// starting and finishing a build.
/// </summary>
public static class PlanetFacilities
{
    /// <summary>
    /// None means the build started; every other value comes back with the colony state untouched.
    /// </summary>
    public enum Refusal : byte { None, Invalid, NeedsSkill, ColonyTooSmall, Limit, Busy, MaterialsNotInGame, MissingInputs, Moon }

    public const string ProductionBaysId = "manufacturing.production_bays";
    public const string OrbitalConstructionId = "manufacturing.orbital_construction";
    public const string ShipyardEngineeringId = "manufacturing.shipyard_engineering";
    public const string GreatSlipId = "manufacturing.great_slip";
    public const string RefineryOperationId = "mining.refinery_operation";

    /// <summary>
    /// A bill's plate inputs: the first amount split evenly between hull steel
    /// and steel, then titanium bar and iridium bar; zero amounts are dropped.
    /// </summary>
    private static (string Good, double Qty)[] R(double r0, double r1, double r2) => new (string, double)[]
    {
        ("mat.hull_steel", r0 / 2), ("mat.steel", r0 / 2),
        ("mat.titanium_bar", r1), ("mat.iridium_bar", r2),
    }.Where(l => l.Item2 > 0).ToArray();

    /// <summary>Every planetary facility and its bill.</summary>
    public static IReadOnlyList<FacilityBill> Bills { get; } =
    [
        new(PlanetFacility.BayI, "Planet Bay I", 1_200_000,
            R(800, 150, 20),
            [], Days: 3, ColonyTier.Outpost),
        new(PlanetFacility.BayII, "Planet Bay II", 6_300_000,
            R(3000, 700, 60),
            [(3, 6d)], Days: 5, ColonyTier.Outpost),
        new(PlanetFacility.Drydock, "Drydock", 31_500_000,
            R(12000, 3000, 300),
            [(3, 40d), (4, 8d)], Days: 10, ColonyTier.Colony),
        new(PlanetFacility.GreatSlip, "Great Slip", 157_000_000,
            R(40000, 10000, 1100),
            [(3, 160d), (4, 60d), (5, 6d)], Days: 30, ColonyTier.Colony),
        new(PlanetFacility.RefineryI, "Refinery I", 600_000,
            R(500, 0, 0),
            [], Days: 2, ColonyTier.Outpost),
        new(PlanetFacility.RefineryII, "Refinery II", 3_000_000,
            R(1500, 300, 0),
            [], Days: 4, ColonyTier.Outpost),
    ];

    /// <summary>
    /// Null for a kind with no bill, such as None; Start reports that as Invalid.
    /// </summary>
    public static FacilityBill? Bill(PlanetFacility kind) =>
        Bills.FirstOrDefault(b => b.Kind == kind);

    /// <summary>Refinery throughput in tonnes of ore processed per hour: 200 at
    /// level 1, 600 at level 2, and 10% more from refinery operation rank 3.</summary>
    public static double RefineryTonnesPerHour(int level, SkillSet skills)
    {
        // Levels above 2 still give 600, and level 0 or below gives 0, so the rank bonus cannot
        // lift it. At level 2 with rank 3 the rate is 660.
        double rate = level >= 2 ? 600d : level == 1 ? 200d : 0d;
        // A null skill set makes the comparison false, so no bonus.
        return rate * (skills?.LiveRank(RefineryOperationId) >= 3 ? 1.1 : 1d);
    }

    /// <summary>Whether a kind is a refinery.</summary>
    public static bool IsRefinery(PlanetFacility kind) =>
        kind is PlanetFacility.RefineryI or PlanetFacility.RefineryII;

    /// <summary>
    /// The skill rank a kind still waits on, or null. Every facility but a
    /// refinery also needs orbital construction.
    /// </summary>
    public static (string Id, int Rank)? NeededCell(PlanetFacility kind, SkillSet skills)
    {
        // With no skill set, every rank reads as 0.
        int R(string id) => skills?.LiveRank(id) ?? 0;
        (string Id, int Rank) need = kind switch
        {
            PlanetFacility.BayI => (ProductionBaysId, 1),
            PlanetFacility.BayII => (ProductionBaysId, 2),
            PlanetFacility.Drydock => (ShipyardEngineeringId, 1),
            PlanetFacility.RefineryI => (RefineryOperationId, 1),
            PlanetFacility.RefineryII => (RefineryOperationId, 2),
            _ => (GreatSlipId, 1),
        };
        // The kind's own skill is reported before orbital construction, so only one need comes
        // back at a time.
        if (R(need.Id) < need.Rank) return need;
        if (IsRefinery(kind)) return null;
        return R(OrbitalConstructionId) < 1 ? (OrbitalConstructionId, 1) : null;
    }

    /// <summary>Usable bay slots for the colony's tier.</summary>
    public static int BaySlots(ColonyState s) => ColonyRules.BaySlots(s.Tier);

    /// <summary>
    /// Days to build, cut by 10% for a bay at production bays rank 3 and by
    /// 10% for a bay or drydock at orbital construction rank 2. The great slip
    /// takes 26 days at great slip rank 2.
    /// </summary>
    public static double Days(PlanetFacility kind, SkillSet skills)
    {
        int R(string id) => skills?.LiveRank(id) ?? 0;
        // The kind must have a bill; None throws here.
        var bill = Bill(kind)!;
        double f = 0;
        if (kind is PlanetFacility.BayI or PlanetFacility.BayII && R(ProductionBaysId) >= 3) f += 0.1;
        if (kind is not (PlanetFacility.GreatSlip or PlanetFacility.RefineryI or PlanetFacility.RefineryII)
            && R(OrbitalConstructionId) >= 2) f += 0.1;
        // Neither cut reaches the great slip, so its 26 days stay whole.
        return (kind == PlanetFacility.GreatSlip && R(GreatSlipId) >= 2 ? 26d : bill.Days) * (1 - f);
    }

    /// <summary>
    /// Begin one facility. Refuses while another is building, while the
    /// colony is below the bill's tier, on a moon without orbital construction
    /// rank 3 (refineries excepted), and while inputs are missing. On success
    /// the inputs are taken from stock and the build's ready time is set.
    /// </summary>
    public static (ColonyState State, Refusal Refusal) Start(
        ColonyState s, PlanetFacility kind, SkillSet skills, bool moon, double now, double secondsPerDay)
    {
        var bill = Bill(kind);
        if (bill == null) return (s, Refusal.Invalid);               // kind: None is not a building
        // Checks run in order, and the first that fails is the refusal reported.
        if (NeededCell(kind, skills) != null) return (s, Refusal.NeedsSkill);
        if (moon && !IsRefinery(kind) && (skills?.LiveRank(OrbitalConstructionId) ?? 0) < 3)
            return (s, Refusal.Moon);
        if (s.Building != PlanetFacility.None) return (s, Refusal.Busy);
        // T0 is no installation at all.
        if (s.Tier < bill.MinTier || s.Tier == ColonyTier.None) return (s, Refusal.ColonyTooSmall);
        switch (kind)
        {
            // Bay II counts against the slots because each one replaced a Bay I.
            case PlanetFacility.BayI when s.Bays + s.Bays2 >= BaySlots(s): return (s, Refusal.Limit);
            case PlanetFacility.BayII when s.Bays < 1: return (s, Refusal.Limit);
            case PlanetFacility.Drydock when s.Drydock: return (s, Refusal.Limit);
            case PlanetFacility.GreatSlip when s.GreatSlip: return (s, Refusal.Limit);
            case PlanetFacility.RefineryI when s.Refinery >= 1: return (s, Refusal.Limit);
            // Refinery II only upgrades a level 1 refinery; none or level 2 is refused.
            case PlanetFacility.RefineryII when s.Refinery != 1: return (s, Refusal.Limit);
        }
        // The 1e-9 slack lets a stock a rounding error short of the amount still pass.
        if (bill.Inputs.Any(i => s.Stock.GetValueOrDefault(i.Good, 0) < i.Qty - 1e-9))
            return (s, Refusal.MissingInputs);
        // Lines are resolved against the stock before any inputs are taken; null is refused.
        var lines = TierLines.ResolveAll(bill.Lines, x => s.Stock.GetValueOrDefault(x, 0));
        if (lines == null) return (s, Refusal.MissingInputs);
        // Work on a clone so every refusal path leaves the caller's state as it was.
        var next = s.Clone();
        foreach (var (good, q) in bill.Inputs.Concat(lines))
        {
            double have = next.Stock.GetValueOrDefault(good, 0) - q;
            // Near-zero remainders are dropped rather than kept as tiny entries.
            if (have <= 1e-9) next.Stock.Remove(good);
            else next.Stock[good] = have;
        }
        next.Building = kind;
        next.BuildingReady = now + Days(kind, skills) * secondsPerDay;
        return (next, Refusal.None);
    }

    /// <summary>
    /// Resolve a finished build into the colony, or null while nothing is
    /// ready. A Bay II converts one Bay I.
    /// </summary>
    public static ColonyState? Finish(ColonyState s, double now)
    {
        // A build finishes once now reaches the ready time, equality included.
        if (s.Building == PlanetFacility.None || now < s.BuildingReady) return null;
        var next = s.Clone();
        switch (s.Building)
        {
            case PlanetFacility.BayI: next.Bays++; break;
            case PlanetFacility.BayII:
                next.Bays = Math.Max(0, next.Bays - 1);
                next.Bays2++;
                break;
            case PlanetFacility.Drydock: next.Drydock = true; break;
            case PlanetFacility.GreatSlip: next.GreatSlip = true; break;
            case PlanetFacility.RefineryI: next.Refinery = 1; break;
            case PlanetFacility.RefineryII: next.Refinery = 2; break;
        }
        // Clearing the build lets the next Start pass its busy check.
        next.Building = PlanetFacility.None;
        next.BuildingReady = 0;
        return next;
    }
}
