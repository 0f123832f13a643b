using So.Sim.Fitting;
using So.Sim.Flight;

namespace So.Sim;

/// <summary>
/// Drive recharge: tier seconds → class factor → stacked cuts (capped at
/// 40%), never below the 1.5 s floor, ×1.5 while towing.
/// </summary>
public static class JumpCharge
{
    /// <summary>
    /// Base indexes this by hull tier and clamps first, so a tier below 0 charges like tier 0 and a
    /// tier above 6 charges like tier 6.
    /// </summary>
    public static readonly IReadOnlyList<double> BaseSeconds =
        [3.0, 3.0, 3.5, 4.5, 6.0, 7.5, 9.0];

    public const double FastFactor = 0.8;
    public const double NormalFactor = 1.0;
    public const double SlowFactor = 1.25;

    public const double CutCap = 0.4;
    public const double FloorSeconds = 1.5;
    public const int FloorTicks = 45;
    public const double TowFactor = 1.5;
    public const double CoastSeconds = 3.0;
    public const double ArrivalSpeedMax = 100;
    public const double ArrivalShare = 0.8;
    // Slow-jumper chain drive: connected jumps at +25% spin prep, 1.5× fuel
    // per chained hop; a breath after 300 ticks idle at a charger.
    public const double ChainDriveFactor = 1.25;
    public const double ChainHopFuel = 1.5;
    public const int ChainHopTicks = 45;
    public const int ChainIdleTicks = 300;
    /// <summary>Charge ticks when no usable hull is known.</summary>
    public const int FallbackTicks = 90;

    //  Fuel

    /// <summary>A planned route's fuel cost: jump count × per-transit cost,
    /// chain hops at <see cref="ChainHopFuel"/> for the connected stretches.
    /// No jumps, no fuel.</summary>
    public static double RouteFuel(int legs, int chain, double perJump)
    {
        if (legs <= 0) return 0;
        // A chain below 2 never links jumps, so every leg pays the full per-jump cost.
        if (chain < 2) return legs * perJump;
        // One full-cost jump opens each run of chain jumps, and the rest pay ChainHopFuel.
        // Example: 5 legs with chain 2 give 3 full jumps and 2 hops, so 3 + 2 × 1.5 = 6 × perJump.
        int leg = (legs + chain - 1) / chain;
        return perJump * (leg + (legs - leg) * ChainHopFuel);
    }

    //  Charge time

    /// <summary>Drive class straight off the hull definition — the catalog's
    /// fast_jumper/slow_jumper traits decide. Player and NPC charge time both
    /// come from here.</summary>
    public static bool IsFastClass(string className) =>
        HullTraits.Has(className, "fast_jumper");

    public static bool IsSlowClass(string className) =>
        HullTraits.Has(className, "slow_jumper");

    public static JumpClass ClassOf(HullDef hull)
    {
        // Fast is tested first, so a hull carrying both traits charges as fast.
        if (IsFastClass(hull.ClassName)) return JumpClass.Fast;
        if (IsSlowClass(hull.ClassName)) return JumpClass.Slow;
        return JumpClass.Normal;
    }

    /// <summary>
    /// Any value other than Fast or Slow, including an undefined byte, charges at the normal
    /// factor.
    /// </summary>
    public static double Factor(JumpClass c) => c switch
    {
        JumpClass.Fast => FastFactor,
        JumpClass.Slow => SlowFactor,
        _ => NormalFactor,
    };

    /// <summary>Base charge seconds by hull tier (tier 0 3 s … tier 6 9 s).</summary>
    public static double Base(int tier) => BaseSeconds[Math.Clamp(tier, 0, BaseSeconds.Count - 1)];

    /// <summary>Uncut charge seconds for a hull: tier base × class factor.</summary>
    public static double HullSeconds(HullDef hull)
        => Base(hull.Tier) * Factor(ClassOf(hull));

    /// <summary>Stacked cuts, clamped to 0 … 40%.</summary>
    public static double CappedCut(double cuts) => Math.Clamp(cuts, 0.0, CutCap);

    /// <summary>Seconds to charge the drive: base × drive mods × (1 − cut),
    /// never below the 1.5 s floor, then × tow.</summary>
    public static double Seconds(double baseSeconds, double cuts, double drive = 1.0,
        bool towing = false)
    {
        // The floor is applied before the tow factor, so a towed ship's minimum is 1.5 × 1.5 =
        // 2.25 s. Example: a tier 6 slow hull takes 9 × 1.25 = 11.25 s, a 40% cut leaves 6.75 s,
        // and towing makes it 10.125 s.
        double s = Math.Max(FloorSeconds, baseSeconds * drive * (1.0 - CappedCut(cuts)));
        return towing ? s * TowFactor : s;
    }

    /// <summary>Fixed-tick form the engine spins against (30 Hz sim).</summary>
    public static int ToTicks(double seconds) =>
        Math.Max(1, (int)Math.Round(seconds * SimConstants.SimulationTickHz, MidpointRounding.AwayFromZero));

    /// <summary>Charge ticks for a hull: class/tier charge × current drive
    /// cuts. NPCs may set an override in ticks.</summary>
    public static int Ticks(HullDef hull, double cuts, double drive = 1.0,
        bool towing = false, int? overrideTicks = null)
    {
        // An override replaces the hull's own charge entirely, so the hull is never read on this
        // path.
        if (overrideTicks is { } raw)
        {
            // Overrides take drive + tow cuts on top, but never the 1.5 s
            // floor — table charges are exact; cuts at 0 + neutral drive
            // remain byte-identical.
            int t = cuts == 0 && drive == 1.0
                ? raw
                : Math.Max(1, (int)Math.Round(raw * drive * (1.0 - CappedCut(cuts)),
                    MidpointRounding.AwayFromZero));
            // Tow rounding runs on a tick count that is already rounded, so this path can round
            // twice where the seconds path rounds once.
            return towing
                ? (int)Math.Round(t * TowFactor, MidpointRounding.AwayFromZero)
                : t;
        }
        return ToTicks(Seconds(HullSeconds(hull), cuts, drive, towing));
    }

    /// <summary>A hull's uncut charge in ticks.</summary>
    public static int HullTicks(HullDef hull) => ToTicks(Seconds(HullSeconds(hull), 0, 1, false));

    /// <summary>An NPC's charge ticks on their hull or model; craft, unknown
    /// or empty names fall back to 90.</summary>
    public static int NpcTicks(string hullOrModel)
    {
        if (string.IsNullOrEmpty(hullOrModel)) return FallbackTicks;
        // The name is tried as a hull before it is tried as a model. A craft match, or no match at
        // all, gets FallbackTicks.
        HullDef? hull = Hulls.Find(hullOrModel) ?? HullCatalog.ForModel(hullOrModel);
        return hull is { IsCraft: false } ? HullTicks(hull) : FallbackTicks;
    }

    /// <summary>The ceiling a jump snaps to: nominal top speed eased by the
    /// cargo drag.</summary>
    public static double JumpSpeed(HullStats stats, double cargoMass)
        => stats.MaxSpeed * Math.Exp(-1.5 * stats.DragRate(cargoMass));

    /// <summary>Charging began above the jump-speed ceiling. Fast jumpers
    /// never pause.</summary>
    public static bool Paused(HullDef hull, HullStats stats, double cargoMass, double speed)
        => ClassOf(hull) != JumpClass.Fast && speed > JumpSpeed(stats, cargoMass) + 1e-9;

    /// <summary>Arrivals bind at 80% of the jump-speed ceiling, capped at
    /// 100.</summary>
    public static double ArrivalSpeed(HullStats stats, double cargoMass)
        => Math.Min(ArrivalSpeedMax, ArrivalShare * JumpSpeed(stats, cargoMass));
}
