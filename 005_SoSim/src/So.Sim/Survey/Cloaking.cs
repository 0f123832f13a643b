using System.Linq;
using So.Catalog;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>The cloaking rules (§18.5): what a cloak suppresses, how size/skills fit, and the reveal.</summary>
public static class Cloaking
{
    /// <summary>The reveal floor (§18.5.2 / §20.5.5.2): an approach inside this distance shows the ship.</summary>
    public const double RevealKm = 2;

    /// <summary>The short-range floor (§26.2.6 / §20.5.5.2) — 500 m.</summary>
    public const double AlwaysSeenMetres = 500;

    /// <summary>Cloaking's base grid share (§18.5.2).</summary>
    public const double GridShare = 0.45;

    /// <summary>What Cloaking Tactics III lowers the grid share to (§18.5.2).</summary>
    public const double TacticsGridShare = 0.40;

    /// <summary>Cloaking Operation I's cloaked speed, under cruise (§18.5.2).</summary>
    public const double CloakedSpeed = 0.70;

    /// <summary>Cloaking Operation IV's cloaked speed (§18.5.2).</summary>
    public const double SkilledCloakedSpeed = 0.75;

    /// <summary>The flat recloak time in seconds (base rank I; rank II shortens it) (§18.5.2).</summary>
    public const double RecloakSeconds = 6;

    /// <summary>Cloaking Operation II's recloak time (§18.5.2).</summary>
    public const double SkilledRecloakSeconds = 5;

    /// <summary>The cloak-strength bonus inside the deepest dark nebulae (§18.5.4): +50%.</summary>
    public const double DarkNebulaBonus = 1.5;

    /// <summary>The base breaker's hit chance per cloaked second inside a storm's depth (§35.6 N11).</summary>
    public const double StormBreakPerSecond = 0.25;

    /// <summary>What Cloaking Tactics I raises the dark-nebula bonus to (§18.5.4).</summary>
    public const double TacticsNebulaBonus = 1.6;

    /// <summary>The cloaked ship's hull: max speed scaled by the cloaked speed factor.</summary>
    public static HullStats CloakedStats(HullStats stats, double speedFactor)
        => stats with { MaxSpeed = stats.MaxSpeed * speedFactor };

    /// <summary>Frigate 1, cruiser 2, battleship 3 (§18.1.2): the authored size ledger — a craft carries none.</summary>
    public static int SizeClass(HullDef hull) => System.Math.Max(1, hull.Tier);

    /// <summary>The hull size classes a module size can pilot (§18.5.2): M→2, L→3, XL→4.</summary>
    public static int Covers(ModuleSize size) => size switch
    {
        ModuleSize.M => 2,
        ModuleSize.L => 3,
        ModuleSize.XL => 4,
        _ => 0,
    };

    /// <summary>The Cloaking Operation rank a module size asks (§18.5.2): M/L/XL → I/III/V.</summary>
    public static int RankFor(ModuleSize size) => size switch
    {
        ModuleSize.M => 1,
        ModuleSize.L => 3,
        _ => 5,
    };

    /// <summary>The fit's cloaking generator — the strongest <c>CloakStrength</c> fit (§18.5.2).</summary>
    public static Mounted? Generator(Fit fit)
    {
        // Strict greater-than keeps the first of several equally strong modules; modules with zero
        // or negative strength never count, so a fit without one gives null.
        Mounted? best = null;
        foreach (var m in fit.Modules)
        {
            if (m.Module.CloakStrength > 0
                && (best is null || m.Module.CloakStrength > best.Value.Module.CloakStrength))
            {
                best = m;
            }
        }

        return best;
    }

    /// <summary>Why a cloak will not engage (§18.5.2), or null: size, skill, or grid reserve.</summary>
    public static string? Refusal(Fit fit, SensorSkills skills)
    {
        if (Generator(fit) is not { } cloak)
        {
            return "none";
        }

        // A craft is always refused. Otherwise the hull's class must not exceed what the module
        // size covers: a tier-3 hull with an M cloak (covers 2) gets "size".
        if (fit.Hull.IsCraft || SizeClass(fit.Hull) > Covers(cloak.Module.Type.Size))
        {
            return "size";
        }

        // Any size other than M or L asks rank V. A size that covers nothing has already been
        // refused above, since every hull is at least class 1.
        if (skills.CloakOperation < RankFor(cloak.Module.Type.Size))
        {
            return "skill";
        }

        // Beams and drivers are left out of the draw: the reserve guard weighs the rest of the fit
        // against the cloak's grid share.
        var effectors = 0.0;
        // Only modules carrying a beam or a driver are subtracted. A module with both is still
        // subtracted once.
        foreach (var m in fit.Modules)
        {
            if (m.Module.Beam is not null || m.Module.Driver is not null)
            {
                effectors += m.Module.DrawPu;
            }
        }

        // The rest of the fit plus the cloak's share of the grid must fit the grid. On a 100 PU
        // grid at share 0.45, the other draw may be at most 55. The 1e-9 slack lets an exact 55
        // pass despite rounding.
        var other = fit.DrawPu - effectors;
        return other + Share(skills) * fit.Hull.GridPu > fit.Hull.GridPu + 1e-9 ? "power" : null;
    }

    /// <summary>The cloak's grid share (§18.5.2): 0.40 from Cloaking Tactics III, else 0.45.</summary>
    public static double Share(SensorSkills skills)
        => skills.CloakTactics >= 3 ? TacticsGridShare : GridShare;

    /// <summary>The cloaked speed (§18.5.2): 0.70 under cruise, 0.75 from Cloaking Operation IV.</summary>
    public static double SpeedFactor(SensorSkills skills)
        => skills.CloakOperation < 4 ? CloakedSpeed : SkilledCloakedSpeed;

    /// <summary>The recloak timer in ticks (§18.5.2): 6 seconds base, 5 from Cloaking Operation II.</summary>
    public static long RecloakTicks(SensorSkills skills)
        => (long)((skills.CloakOperation >= 2 ? SkilledRecloakSeconds : RecloakSeconds) * SimConstants.SimulationTickHz);

    /// <summary>The effective cloak rating in a dark-ink field (§18.5.4): +50%/+60% scaled by ink depth.</summary>
    public static double Strength(Fit fit, SensorSkills skills, FieldEffect env)
    {
        if (Generator(fit) is not { } cloak)
        {
            return 0;
        }

        var bonus = (skills.CloakTactics >= 1 ? TacticsNebulaBonus : DarkNebulaBonus) - 1.0;
        return fit.Scaled(cloak.Module.CloakStrength) * (1.0 + bonus * System.Math.Clamp(env.Ink, 0.0, 1.0));
    }

    /// <summary>
    /// One gone-watcher's hit trial for one second cloaked inside a storm's depth (§35.6 N11). Per-cloaker,
    /// per-second, keyed on (ship, second) — a shipState-free pure function (§42.7): replays and the
    /// autopilot's forecast (§23.4.8) agree. Cloaking Tactics II softens it. False outside every storm.
    /// </summary>
    public static bool StormBreaks(double stormDepth, SensorSkills skills, uint ship, long second)
    {
        // No random number is drawn outside a storm, so the result depends only on the arguments.
        if (stormDepth <= 0)
        {
            return false;
        }

        // Tactics II multiplies the chance by the 0.75 held in SkilledCloakedSpeed. At depth 0.8
        // with Tactics II: 0.25 × 0.8 × 0.75 = 0.15.
        var chance = StormBreakPerSecond * System.Math.Clamp(stormDepth, 0.0, 1.0)
            * (skills.CloakTactics >= 2 ? SkilledCloakedSpeed : 1.0);
        // The same fixed salt, second and ship always give the same draw, so replays repeat the
        // outcome.
        return new SplitMix(SplitMix.Mix(0xC10A_C10A, (ulong)second, ship)).NextDouble() < chance;
    }

    /// <summary>The sight range (§20.5.5.2): 2000 × detect strength / cloak × range factor, capped at detection, floored at 500 m.</summary>
    public static double SightRange(double detectStrength, double rangeFactor, double cloak, double detection)
    {
        // A zero or negative cloak rating leaves the full detection range.
        if (cloak <= 0)
        {
            return detection;
        }

        // Detect 1, cloak 4 and factor 1 give 500. Detect 3 and cloak 2 give 3000, cut to the
        // detection range. The 500 m floor is applied last, so it wins even when detection is
        // below 500.
        var range = 2000.0 * detectStrength / cloak * rangeFactor;
        return System.Math.Max(AlwaysSeenMetres, System.Math.Min(detection, range));
    }
}
