using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>
/// Hacking's pure mechanics (§18.4.5, §18.4.6): the security curve, the suite/chip strengths, the
/// fit-derived node and ship security, the verdict, and the deterministic roll. No components or IO here.
/// </summary>
public static class Hacking
{
    /// <summary>The intrusion skill's id (§18.4.5.1).</summary>
    public const string IntrusionId = "survey.intrusion";

    /// <summary>The intrusion-defence skill's id (§18.4.5.3) — +10%/rank to node strength.</summary>
    public const string FirewallsId = "survey.intrusion_defense";

    /// <summary>The advanced intrusion skill's id (§18.4.6.1).</summary>
    public const string StationIntrusionId = "survey.advanced_intrusion";

    /// <summary>Data Lifting's id (§18.4.6.4) — +2% play-batch output per rank to 30%.</summary>
    public const string DataLiftingId = "survey.data_lifting";

    /// <summary>Forged Clearance's id (§18.4.6.5) — 1h access timer per rank to 12h.</summary>
    public const string ForgedClearanceId = "survey.forged_clearance";

    /// <summary>Overclocking's id (§18.4.6.7) — +1% industry yield per rank.</summary>
    public const string OverclockingId = "survey.overclocking";

    /// <summary>Distress Cutting's id (§18.4.6.8) — interdiction neutralisation, login-gated.</summary>
    public const string DistressCuttingId = "survey.distress_cutting";

    /// <summary>False Colours' id (§18.4.6.9) — standing-as-their-own, login-gated and consented.</summary>
    public const string FalseColoursId = "survey.false_colours";

    /// <summary>Boarding Override's id (§18.4.6.10) — 4h revoked berthing, login-gated.</summary>
    public const string BoardingOverrideId = "survey.boarding_override";

    /// <summary>Vault Cracking's id (§18.4.6.11).</summary>
    public const string VaultCrackingId = "survey.vault_cracking";

    /// <summary>The withdrawing vault-heist skill's id (§18.4.6.12) — the Vault Cracking chain's child.</summary>
    public const string MegavaultId = "survey.megavault_breaching";

    /// <summary>The security curve's base T, step 1.28, tier 0..18 (§18.4.5.2).</summary>
    public const double CurveBase = 30;

    /// <summary>The curve's growth factor per tier (§18.4.5.2).</summary>
    public const double CurveGrowth = 1.28;

    /// <summary>What an un-suited console counts as (§18.4.5.2).</summary>
    public const double NoSuitePoints = 20;

    /// <summary>The fit-derived suite strength's ceiling, +50% (§18.4.5.2).</summary>
    public const double StrengthCap = 1.5;

    /// <summary>A firewalled target's T step per firewall (§18.4.5.3) — firewalls only deepen, never flip.</summary>
    public const double FirewallStep = 0.1;

    /// <summary>Firewalls count up to two (§18.4.5.3).</summary>
    public const int FirewallRanks = 2;

    /// <summary>The floor's odds when self-security outscores the suite (§18.4.5.3, on the ship row).</summary>
    public const double SelfFailFloor = 0.05;

    /// <summary>An active intrusion node's T, half its suite's (§18.4.5.2).</summary>
    public const double NodeBase = 15;

    /// <summary>A hardened hull's (or system's) own-faction T factor (§18.4.5.3): +25% over the nameless tier.</summary>
    public const double HardenedFactor = 1.25;

    /// <summary>A veteran ship's own-faction T factor (§18.4.5.3): +20%.</summary>
    public const double VeteranFactor = 1.2;

    /// <summary>A dock's T per service (§18.4.6.2): plants, works, markets, bars.</summary>
    public const double PointsPerService = 5;

    /// <summary>The best and second-best core fortress tiers count (§18.4.6.2).</summary>
    public const int CoresCounted = 2;

    /// <summary>The Elder Cache's seal's T (§18.4.5.6) — trips the ship's blood-money flag on breach.</summary>
    public const double ElderCacheSeal = 70;

    /// <summary>The Concord Archive's seal outside its in-window delivery (§18.4.5.6).</summary>
    public const double ArchiveOutsideWindow = 140;

    /// <summary>The megavault's seal, inside the megasite too (§18.4.5.6).</summary>
    public const double MegasiteVault = 200;

    /// <summary>Seconds between plays on one ship-seal target (§18.4.5.7); ship-caused only.</summary>
    public const int CooldownSeconds = 30;

    /// <summary>An idle ship's intrusion nodes go quiet after this window (§18.4.5.5).</summary>
    public const int HardenedSeconds = 30;

    /// <summary>T_0, growing ×1.28 per tier (§18.4.5.2).</summary>
    public static double T(int tier)
    {
        // This is 30 × 1.28^tier, so T(2) = 30 × 1.6384 = 49.152. A zero or negative tier runs no
        // loop and gives 30.
        var t = CurveBase;
        for (var i = 0; i < tier; i++)
        {
            t *= CurveGrowth;
        }

        return t;
    }

    /// <summary>A suite's tier cap by its module size (§18.4.5.4): M 3, L 5, XL and up 6, else 1.</summary>
    public static int SuiteCap(ModuleSize size) => size switch
    {
        ModuleSize.M => 3,
        ModuleSize.L => 5,
        >= ModuleSize.XL => 6,
        _ => 1,
    };

    /// <summary>The tier a suite counts as on this hull (§18.4.5.4): the hull's, clamped into the size cap.</summary>
    public static int SuiteTier(int hullTier, ModuleSize suiteSize) => System.Math.Clamp(hullTier, 0, SuiteCap(suiteSize));

    /// <summary>A sub-payload chip's flat-T bonus by tier (§18.4.5.4): 2 = +10, 3 = +20, 4+ = +30, else none.</summary>
    public static double ChipPoints(int chipTier) => chipTier switch
    {
        >= 4 => 30,
        3 => 20,
        2 => 10,
        _ => 0,
    };

    /// <summary>The read's strength S (§18.4.5.2): the suite's T times (1 + own skill, cap +50%), minus 10% per
    /// target firewall (counted to two), plus the flat chip bonus.</summary>
    public static double Strength(double suitePoints, double hackingStrength, int targetFirewalls, double chip = 0)
        => suitePoints
            * System.Math.Min(StrengthCap, 1.0 + System.Math.Max(0, hackingStrength))
            * (1.0 - FirewallStep * System.Math.Clamp(targetFirewalls, 0, FirewallRanks))
            + System.Math.Max(0, chip);

    /// <summary>An intrusion node's T by node module tier (§18.4.5.2): half the matching suite's.</summary>
    public static double NodePoints(int tier) => 0.5 * T(tier);

    /// <summary>The suite in a fit (§18.4.5.2): its scaled T and its Range, or zeros.</summary>
    public static (double Points, double Range) Suite(Fit fit)
    {
        // Only modules with a positive IntrusionRange count. Strict greater-than keeps the first
        // strongest suite's range. With no suite, both values are zero.
        double best = 0;
        double range = 0;
        foreach (var m in fit.Modules)
        {
            if (m.Module.IntrusionRange > 0)
            {
                // The hull tier is clamped to the suite's size cap before the curve. An M suite on
                // a tier-5 hull reads as T(3), then the fit's scaling applies.
                var points = fit.Scaled(T(SuiteTier(fit.Hull.Tier, m.Module.Type.Size)));
                if (points > best)
                {
                    (best, range) = (points, m.Module.IntrusionRange);
                }
            }
        }

        return (best, range);
    }

    /// <summary>The active intrusion nodes in a fit (§18.4.5.2): the strongest <c>FirewallPoints</c> module (none = 0).</summary>
    public static double NodeOf(Fit fit)
    {
        // Starting at 0 means negative FirewallPoints never count. The fit's scaling is applied
        // once, to the strongest value.
        double best = 0;
        foreach (var m in fit.Modules)
        {
            best = System.Math.Max(best, m.Module.FirewallPoints);
        }

        return fit.Scaled(best);
    }

    /// <summary>Launchers (the missile fit's class): guided, missile, bomb, or torpedo shots (§18.4.5.3).</summary>
    public static bool IsLauncher(DriverStats d)
        => d.Guided || d.Kind is ShotKind.Missile or ShotKind.Bomb or ShotKind.Torpedo;

    /// <summary>The hack system a module carries (§18.4.5.3): null when it carries none.</summary>
    public static HackSystem? SystemOf(ModuleDef m)
    {
        // Order decides a module that carries several systems. Sensor gear wins over a driver, a
        // driver over a beam, and the cloak counts only when nothing else matched.
        if (m.Dampener is not null || m.Tractor is not null || m.Interdiction is not null || m.JammerStrength > 0)
        {
            return HackSystem.Sensors;
        }

        if (m.Driver is { } d)
        {
            return IsLauncher(d) ? HackSystem.Missiles : HackSystem.Guns;
        }

        if (m.Beam is not null)
        {
            return HackSystem.Lasers;
        }

        return m.CloakStrength > 0 ? HackSystem.CloakingRig : (HackSystem?)null;
    }

    /// <summary>The systems a fit carries (§18.4.5.3), tie-break order, de-duplicated.</summary>
    public static List<HackSystem> FittedSystems(Fit fit)
    {
        var systems = new List<HackSystem>();
        foreach (var m in fit.Modules)
        {
            if (SystemOf(m.Module) is { } s && !systems.Contains(s))
            {
                systems.Add(s);
            }
        }

        // Sorting by the enum's order makes the list independent of module order; callers rely on
        // this for the tie-break.
        systems.Sort();
        return systems;
    }

    /// <summary>A ship's own security (§18.4.5.3) for a system: its node, its hull tier, and this system's
    /// hardened and veteran factors, times the career factors.</summary>
    public static double ShipSecurity(Fit fit, HackSystem system, bool veteran)
    {
        // One hardened module of the matching system is enough. A hardened module of another
        // system does not count.
        var hardened = false;
        foreach (var m in fit.Modules)
        {
            if (m.Module.Hardened && SystemOf(m.Module) == system)
            {
                hardened = true;
            }
        }

        // At tier 1 with node 10, veteran and hardened: (38.4 + 10) × 1.2 × 1.25 = 72.6.
        return ShipSecurity(fit.Hull.Tier, NodeOf(fit), veteran) * (hardened ? HardenedFactor : 1.0);
    }

    /// <summary>The pure ship-security helper (§18.4.5.3) — node+hull T times the career factors only; the
    /// per-system hardened factor lives in <see cref="ShipSecurity(Fit, HackSystem, bool)"/>.</summary>
    public static double ShipSecurity(int hullTier, double nodePoints, bool veteran = false)
        => (T(hullTier) + System.Math.Max(0, nodePoints)) * (veteran ? VeteranFactor : 1.0);

    /// <summary>The best and second-best core contributors summed (§18.4.6.2): one lonely core counts once;
    /// a core equal to the best takes the second slot.</summary>
    public static double CorePoints(System.Collections.Generic.IEnumerable<double> cores)
    {
        // Both slots start at 0, so negative cores never count and an empty list gives 0. Cores
        // 30, 30 and 10 give 30 + 30 = 60.
        double best = 0;
        double second = 0;
        foreach (var core in cores)
        {
            // The displaced best drops into the second slot, so the pair stays ordered whatever
            // the input order.
            if (core > best)
            {
                (best, second) = (core, best);
            }
            else if (core > second)
            {
                second = core;
            }
        }

        return best + second;
    }

    /// <summary>A dock's security (§18.4.6.2): T of the colony tier plus the fortress size, plus five per
    /// service, plus the core points.</summary>
    public static double DockSecurity(int colonyTier, int fortSize, int services, double corePoints)
        => T(System.Math.Max(0, colonyTier) + System.Math.Max(0, fortSize))
            + PointsPerService * System.Math.Max(0, services)
            + System.Math.Max(0, corePoints);

    /// <summary>A Sentry Gun's security (§18.4.6.6): its module tier's T, raised by half with the implant.</summary>
    public static double SelfSecurity(int moduleTier, bool implant) => T(moduleTier) * (implant ? StrengthCap : 1.0);

    /// <summary>The verdict (§18.4.5.6): the scan-contest ladder's verdict on security and strength — visible
    /// or labelled, never hidden from the reader.</summary>
    public static ScanOutcome Verdict(double security, double strength) => ScanContest.Outcome(security, strength);

    /// <summary>Whether the verdict came up <see cref="ScanResult.Caught"/> — the human port's "beyond the abilities" row (§18.4.5.6).</summary>
    public static bool Beyond(ScanOutcome o) => o.Result == ScanResult.Caught;

    /// <summary>The per-attempt failure chance (§18.4.5.7): a row's <c>Pass</c> never fails, <c>Caught</c> always.</summary>
    public static double FailChance(ScanOutcome o) => o.Result switch
    {
        ScanResult.Pass => 0.0,
        ScanResult.Odds => o.Chance,
        _ => 1.0,
    };

    /// <summary>A ship-caused attempt's effective fail chance (§18.4.5.5): the verdict's, floored at 5%.</summary>
    public static double SelfFailChance(ScanOutcome o) => System.Math.Max(SelfFailFloor, FailChance(o));

    /// <summary>The single roll's outcome (§18.4.5.7): the attempt lands when the roll clears the fail chance.</summary>
    public static bool Lands(double fail, double roll) => roll >= fail;

    /// <summary>The deterministic [0,1) roll (§18.4.5.7): a shipState-free pure function of (salt,
    /// target, tick) — never replay-divergent.</summary>
    public static double Roll(ulong salt, ulong target, long tick)
        => new SplitMix(SplitMix.Mix(salt, target, (ulong)tick)).NextDouble();
}
