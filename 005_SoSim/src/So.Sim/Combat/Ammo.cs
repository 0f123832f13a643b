using System;
using System.Collections.Generic;
using So.Sim.Fitting;

namespace So.Sim.Combat;

/// <summary>Ammunition rules: the item list, the ammunition kind each weapon module loads,
/// magazine and reserve sizes, organic regrowth, and how decoys break missile guidance.</summary>
public static class Ammo
{
    /// <summary>Firing seconds a reserve holds at the module's cycle.</summary>
    public const double ReserveSeconds = 120.0;
    /// <summary>The reload time, in ticks (3 s).</summary>
    public const int ReloadTicks = 90;
    /// <summary>Base regrowth time: a magazine's worth of shots every 90 seconds before the
    /// rank and step bonuses.</summary>
    public const double RegrowSeconds = 90.0;
    /// <summary>Projectile-skill rank's share of regrowth: +5% per rank (rank 5 = 1.25x).</summary>
    public const double RegrowPerRank = 0.05;
    /// <summary>Spinward Alien Chemistry's regrowth share: +15% per step.</summary>
    public const double SacRegrow = 0.15;
    /// <summary>Spinward Alien Chemistry's magazine share: +25% rounds per step, two steps.</summary>
    public const double SacMagazine = 0.25;
    /// <summary>Magazine and regrowth steps Spinward Alien Chemistry can buy (two).</summary>
    public const double SacStepsMax = 2.0;
    /// <summary>The share a top-grade decoy strips from a missile of another guidance family.</summary>
    public const double InherentBreak = 0.1;

    /// <summary>Every ammunition item — magazines, rounds and decoys.</summary>
    public static readonly IReadOnlyList<AmmoItem> Items =
    [
        new AmmoItem("ammo.slug_magazine", AmmoKind.Slug, 1, GuidanceFamily.None, 100, true),
        new AmmoItem("ammo.shard_shells", AmmoKind.Shell, 1, GuidanceFamily.None, 100, true),
        new AmmoItem("ammo.flak_shells", AmmoKind.Slug, 2, GuidanceFamily.None, 50, false) { Flak = true },
        new AmmoItem("ammo.rocket_pack", AmmoKind.Rocket, 1, GuidanceFamily.None, 10, true),
        new AmmoItem("ammo.missile_thermal", AmmoKind.Missile, 1, GuidanceFamily.Thermal, 1, true),
        new AmmoItem("ammo.missile_radar", AmmoKind.Missile, 1, GuidanceFamily.ActiveRadar, 1, true),
        new AmmoItem("ammo.missile_drive", AmmoKind.Missile, 1, GuidanceFamily.DriveSignature, 1, true),
        new AmmoItem("ammo.decoy_thermal", AmmoKind.Decoy, 1, GuidanceFamily.Thermal, 5, true),
        new AmmoItem("ammo.decoy_radar", AmmoKind.Decoy, 1, GuidanceFamily.ActiveRadar, 5, true),
        new AmmoItem("ammo.decoy_drive", AmmoKind.Decoy, 1, GuidanceFamily.DriveSignature, 5, true),
        new AmmoItem("ammo.decoy_thermal_2", AmmoKind.Decoy, 2, GuidanceFamily.Thermal, 5, false),
        new AmmoItem("ammo.decoy_radar_2", AmmoKind.Decoy, 2, GuidanceFamily.ActiveRadar, 5, false),
        new AmmoItem("ammo.decoy_drive_2", AmmoKind.Decoy, 2, GuidanceFamily.DriveSignature, 5, false),
        new AmmoItem("ammo.decoy_thermal_3", AmmoKind.Decoy, 3, GuidanceFamily.Thermal, 5, false),
        new AmmoItem("ammo.decoy_radar_3", AmmoKind.Decoy, 3, GuidanceFamily.ActiveRadar, 5, false),
        new AmmoItem("ammo.decoy_drive_3", AmmoKind.Decoy, 3, GuidanceFamily.DriveSignature, 5, false),
        new AmmoItem("ammo.orebuster_slugs", AmmoKind.Slug, 2, GuidanceFamily.None, 100, true) { OreBuster = true },
        new AmmoItem("ammo.orebuster_rockets", AmmoKind.Rocket, 2, GuidanceFamily.None, 10, true) { OreBuster = true },
        new AmmoItem("ammo.torpedo", AmmoKind.Torpedo, 1, GuidanceFamily.Inertial, 1, false),
        new AmmoItem("ammo.airburst_round", AmmoKind.Airburst, 1, GuidanceFamily.None, 1, false),
    ];

    public static int Count => Items.Count;

    public static int IndexOf(string id)
    {
        // Ordinal id match; the first entry wins if ids repeat. StockItem's fixed indexes 0, 1, 3,
        // 4 and 7 rely on this list's order.
        for(var i = 0; i < Items.Count; i++) if(Items[i].Id == id) return i;
        // -1 for an unknown id, which Fires rejects and IsAmmo reads as false.
        return -1;
    }

    public static bool IsAmmo(string id) => IndexOf(id) >= 0;

    /// <summary>Firing seconds one magazine holds, by ammunition kind; organic mounts go by
    /// their shot kind.</summary>
    public static double MagazineSeconds(AmmoKind kind, ShotKind shot) => kind switch
    {
        AmmoKind.Slug => 20,
        AmmoKind.Shell => 15,
        AmmoKind.Rocket => 16,
        AmmoKind.Missile => 24,
        AmmoKind.Decoy => 24,
        AmmoKind.Torpedo => 30,
        AmmoKind.Airburst => 40,
        AmmoKind.Grown => shot switch
        {
            ShotKind.Rocket or ShotKind.Mine => 16,
            ShotKind.Missile => 24,
            _ => 20,
        },
        _ => 0,
    };

    /// <summary>The ammunition kind a weapon module loads — None for unique modules,
    /// modules without a driver, and energy weapons; Grown for organic mounts.</summary>
    public static AmmoKind KindOf(ModuleDef m)
    {
        // Unique modules load nothing even when they have a decoy or driver, so this check must
        // stay first.
        if(m.Unique != null) return AmmoKind.None;
        // Decoys are tested before the driver, so a decoy module needs no driver to load
        // ammunition.
        if(m.Decoy is not null) return m.Standard == SocketStandard.Organic ? AmmoKind.Grown : AmmoKind.Decoy;
        var driver = m.Driver;
        // Energy and driverless weapons are ruled out before the organic test, so an organic
        // energy weapon loads nothing.
        if(driver is null || driver.Energy) return AmmoKind.None;
        if(m.Standard == SocketStandard.Organic) return AmmoKind.Grown;
        // Mines draw on rocket ammunition.
        return driver.Kind switch
        {
            ShotKind.Slug => CombatSkills.ShardCannonFamily(m) ? AmmoKind.Shell : AmmoKind.Slug,
            ShotKind.Rocket => AmmoKind.Rocket,
            ShotKind.Missile => CombatModules.RootFamily(m) switch
            {
                "torpedo_tube" => AmmoKind.Torpedo,
                "airburst_launcher" => AmmoKind.Airburst,
                _ => AmmoKind.Missile,
            },
            ShotKind.Mine => AmmoKind.Rocket,
            _ => AmmoKind.None,
        };
    }

    /// <summary>Rounds one shot consumes: torpedoes and airburst rounds take two at M and
    /// above, one below; every other module burns its size's outfit units.</summary>
    public static double RoundsPerShot(ModuleDef m) => KindOf(m) switch
    {
        AmmoKind.Torpedo or AmmoKind.Airburst => m.Type.Size >= ModuleSize.M ? 2 : 1,
        _ => OutfitSeu.Of(m.Type.Size),
    };

    /// <summary>The ammunition module's own cycle: decoys fire on their interval;
    /// everything else borrows its driver's cooldown.</summary>
    public static int CycleTicks(ModuleDef m) =>
        m.Decoy is { } d ? d.IntervalTicks : Math.Max(1, m.Driver?.CooldownTicks ?? 1);

    /// <summary>Shots one magazine holds at the module's cycle; organic mounts gain
    /// Spinward Alien Chemistry's magazine share per step.</summary>
    public static int MagazineShots(ModuleDef m, double sacSteps = 0)
    {
        var kind = KindOf(m);
        if(kind == AmmoKind.None) return 0;
        // Without a driver the shot kind falls back to Slug, which only changes grown mounts,
        // giving them 20 seconds.
        var seconds = MagazineSeconds(kind, m.Driver?.Kind ?? ShotKind.Slug);
        // Shots are firing seconds times ticks per second over the cycle, at least one. Example at
        // 30 ticks a second: a slug module on a 10-tick cooldown holds 20 × 30 / 10 = 60 shots.
        var raw = Math.Max(1, (int)Math.Round(seconds * SimConstants.SimulationTickHz / CycleTicks(m),
            MidpointRounding.AwayFromZero));
        // Steps above two count as two; at two steps 60 grown shots become 60 × 1.5 = 90.
        return kind == AmmoKind.Grown ? Math.Max(1,
            (int)Math.Round(raw * (1 + SacMagazine * Math.Min(SacStepsMax, sacSteps)),
                MidpointRounding.AwayFromZero)) : raw;
    }

    /// <summary>Reserve shots: 120 firing seconds at the module's cycle; none for an
    /// unloaded or organic mount.</summary>
    public static int ReserveShots(ModuleDef m)
    {
        var kind = KindOf(m);
        // Organic mounts carry no reserve; they regrow instead.
        if(kind == AmmoKind.None || kind == AmmoKind.Grown) return 0;
        // The 120 is written out here, so changing ReserveSeconds alone leaves reserves unchanged.
        // Example at 30 ticks a second on a 10-tick cycle: 3600 / 10 = 360 shots.
        return (int)Math.Round(SimConstants.SimulationTickHz * 120.0 / CycleTicks(m), MidpointRounding.AwayFromZero);
    }

    /// <summary>The stock item an ammunition kind defaults to (slug magazine, shard shells,
    /// rocket pack, thermal missile, thermal decoy, torpedo, airburst round); -1 for an
    /// unloaded or organic mount.</summary>
    public static int StockItem(AmmoKind kind) => kind switch
    {
        AmmoKind.Slug => 0,
        AmmoKind.Shell => 1,
        AmmoKind.Rocket => 3,
        AmmoKind.Missile => 4,
        AmmoKind.Decoy => 7,
        AmmoKind.Torpedo => IndexOf("ammo.torpedo"),
        AmmoKind.Airburst => IndexOf("ammo.airburst_round"),
        _ => -1,
    };

    /// <summary>Whether one ammunition item supplies what the kind loads.</summary>
    public static bool Fires(AmmoKind kind, int item) => item >= 0 && item < Items.Count && Items[item].Kind == kind;

    /// <summary>Rounds per tick an organic mount regrows: the shots over the base regrowth
    /// time, raised by projectile rank and Spinward Alien Chemistry steps.</summary>
    public static double RegrowPerTick(int shots, int projectileRank, double sacSteps) =>
        shots / (RegrowSeconds * SimConstants.SimulationTickHz)
            * (1 + RegrowPerRank * Math.Clamp(projectileRank, 0, 5)
                + SacRegrow * Math.Min(SacStepsMax, sacSteps));

    /// <summary>The share a decoy strips from one missile strike: on the missile's own
    /// guidance family, or against an unguided missile, 20/30/45% by grade; against another
    /// family 0/5/10%; less the guidance cut, never below zero.</summary>
    public static double DecoyBreak(int grade, GuidanceFamily decoy, GuidanceFamily missile, double guidanceCut)
    {
        // Grades below 1 count as grade 1 and grades above 3 count as grade 3.
        var g = Math.Clamp(grade, 1, 3);
        // The off-family grade-2 figure is RegrowPerRank (0.05) and grade 3 is InherentBreak
        // (0.1), so changing the regrowth rank share also changes decoy breaks.
        var full = decoy == missile || missile == GuidanceFamily.None
            ? (g switch { 1 => 0.20, 2 => 0.30, _ => 0.45 })
            : g switch { 1 => 0.00, 2 => RegrowPerRank, _ => InherentBreak };
        // Example: a grade-3 decoy on its own family against a 0.10 guidance cut strips 0.45 −
        // 0.10 = 0.35; any cut at or above the full share gives zero.
        return Math.Max(0, full - guidanceCut);
    }

    /// <summary>The guidance family a hull standard counters on its own: AI hulls
    /// ActiveRadar, organic hulls DriveSignature, others none.</summary>
    public static GuidanceFamily InherentCounter(SocketStandard hull) => hull switch
    {
        SocketStandard.Ai => GuidanceFamily.ActiveRadar,
        SocketStandard.Organic => GuidanceFamily.DriveSignature,
        _ => GuidanceFamily.None,
    };
}

/// <summary>A body's defense maxima — shield and its regen per second, armour, hull and hit
/// radius — plus the modifiers on shield delay and regrowth. The starter carries 150 shield,
/// 100 armour and 150 hull. Disabled at six percent hull. <seealso cref="Damage"/>.</summary>
public record struct DefenseStats(double ShieldMax, double ShieldRegenPerSecond,
    double ArmourMax, double HullMax, double HitRadius)
{
    /// <summary>
    /// Starter: 150 shield regenerating 1.2 per second, 100 armour, 150 hull, hit radius 7.
    /// </summary>
    public static readonly DefenseStats Starter = new(150, 1.2, 100, 150, 7);

    /// <summary>Post-hit delay ticks cut away: the shield regenerates at full rate once no
    /// more than this much delay remains.</summary>
    public int ShieldDelayCut { get; init; }
    /// <summary>In-combat regrowth per second, as a fraction of the armour and hull maxima;
    /// zero for none.</summary>
    public double RegrowthPerSecond { get; set; }
    /// <summary>Flat armour regrowth per second, on top of the fractional share.</summary>
    public double ArmourRegrowPerSecond { get; set; }
    /// <summary>Ticks cut from the delay between regrowth ticks.</summary>
    public int RegrowthDelayCut { get; set; }

    /// <summary>Whether this body regrows armour or hull at all.</summary>
    public bool Regrows => RegrowthPerSecond > 0 || ArmourRegrowPerSecond > 0;
}

/// <summary>A body's defenses as they stand: shield, armour, hull, and the ticks since the
/// shield last took a hit. Plain values; <see cref="DefenseStats"/> holds the maxima.</summary>
public readonly record struct Defenses(double Shield, double Armour, double Hull, int ShieldHitTicks)
{
    /// <summary>A full set for <paramref name="s"/>.</summary>
    public static Defenses Full(DefenseStats s) => new(s.ShieldMax, s.ArmourMax, s.HullMax, 0);

    /// <summary>Whether hull is low enough that combat disables the ship — six percent of
    /// <paramref name="s"/>'s hull maximum.</summary>
    public bool IsDisabled(DefenseStats s) => Hull <= s.HullMax * Damage.DisableFraction;

    /// <summary>Whether hull has reached zero.</summary>
    public bool IsDestroyed => Hull <= 0;
}

/// <summary>Layered damage and regeneration: a strike hits the shield, then armour, then
/// hull, each scaled by its multiplier, and re-arms the shield's post-hit delay.</summary>
public static class Damage
{
    /// <summary>Whether hull is low enough that combat disables the ship.</summary>
    public const double DisableFraction = 0.06;

    /// <summary>A strike's shield post-hit delay: three seconds.</summary>
    public const int ShieldDelayTicks = 90;

    /// <summary>A shield regeneration rate, as a fraction of its maximum.</summary>
    public const double RegeneratingRate = 4.0 / 5.0 / 160.0;

    /// <summary>The delay between regrowth ticks: one minute.</summary>
    public const int RegrowthDelayTicks = 1800;

    /// <summary>The gas strike's hull floor: one percent of the maximum hull.</summary>
    public const double GasHullFloor = 0.01;

    /// <summary>Applies one strike, but never takes hull below one percent of its maximum,
    /// nor below where it already stood.</summary>
    public static Defenses ApplyGas(Defenses d, double amount, double vsShield, double vsArmour,
        double vsHull, double hullMax)
    {
        var after = Apply(d, amount, vsShield, vsArmour, vsHull);
        // Taking the smaller of current hull and the one-percent floor holds a hull already under
        // one percent where it stands, never raising it. Example: hull max 150 gives a 1.5 floor;
        // at 1.0 hull the floor is 1.0.
        var floor = Math.Min(d.Hull, hullMax * GasHullFloor);
        // Only hull is floored; shield and armour take the strike in full.
        return after.Hull < floor ? after with { Hull = floor } : after;
    }

    /// <summary>Applies one strike: layered absorb with the multiplier scaling and under
    /// spill, the hit re-arming the shield's post-hit delay.</summary>
    public static Defenses Apply(Defenses d, double amount, double vsShield, double vsArmour, double vsHull)
    {
        var remaining = amount;
        var (shield, armour, hull) = (d.Shield, d.Armour, d.Hull);
        Absorb(ref shield, ref remaining, vsShield);
        Absorb(ref armour, ref remaining, vsArmour);
        Absorb(ref hull, ref remaining, vsHull);
        // Every strike, even one of zero amount, resets the shield delay to the full 90 ticks
        // rather than adding to it.
        return new(shield, armour, hull, ShieldDelayTicks);
    }

    private static void Absorb(ref double layer, ref double remaining, double multiplier)
    {
        // An empty layer or a zero multiplier passes all remaining damage through untouched.
        if(remaining <= 0 || layer <= 0 || multiplier <= 0) return;
        var toKill = remaining * multiplier;
        // An exact match takes the other branch, which also empties the layer and leaves nothing
        // to spill.
        if(toKill < layer)
        {
            layer -= toKill;
            remaining = 0;
        }
        else
        {
            // Spill is kept in raw strike units: the layer's worth is divided back by its
            // multiplier, so the next layer applies its own multiplier afresh. Example: 100 raw at
            // ×1.25 against 50 shield empties it for 40 raw, leaving 60 for armour.
            remaining -= layer / multiplier;
            layer = 0;
        }
    }

    /// <summary>The per-tick shield regen: the regen per second over the tick rate, halved
    /// while more post-hit delay remains than the stats cut; the delay counts down a tick.</summary>
    public static Defenses Regen(Defenses d, DefenseStats s)
    {
        // A destroyed body neither regenerates nor counts down its shield delay.
        if(d.IsDestroyed) return d;
        // While the post-hit delay is above ShieldDelayCut the rate is halved; with no cut that
        // lasts the full 90 ticks. Example at 30 ticks a second: the starter's 1.2 per second is
        // 0.04 a tick, or 0.02 while delayed.
        var rate = s.ShieldRegenPerSecond * (1.0 / SimConstants.SimulationTickHz)
                   * (d.ShieldHitTicks > s.ShieldDelayCut ? 0.5 : 1.0);
        return d with
        {
            Shield = Math.Min(s.ShieldMax, d.Shield + rate),
            ShieldHitTicks = Math.Max(0, d.ShieldHitTicks - 1),
        };
    }

    /// <summary>One regrowth tick, scaled by <paramref name="rate"/>: armour gains its
    /// fractional share of the maximum plus the flat share, hull its fractional share, each
    /// capped at its maximum.</summary>
    public static Defenses Regrow(Defenses d, DefenseStats s, double rate = 1.0)
    {
        // A zero or negative rate, or stats with no regrowth, returns the body unchanged.
        if(!s.Regrows || rate <= 0 || d.IsDestroyed) return d;
        // This fractional share feeds both armour and hull; the flat share feeds only armour.
        var hullAccrual = s.RegrowthPerSecond * (1.0 / SimConstants.SimulationTickHz) * rate;
        var plateAccrual = s.ArmourRegrowPerSecond * (1.0 / SimConstants.SimulationTickHz) * rate;
        // Shield and its delay counter are left as they were.
        return d with
        {
            Armour = Math.Min(s.ArmourMax, d.Armour + s.ArmourMax * hullAccrual + plateAccrual),
            Hull = Math.Min(s.HullMax, d.Hull + s.HullMax * hullAccrual),
        };
    }
}

/// <summary>An offset from an anchor's hull centre in its own frame: Ahead along the heading,
/// Starboard across it.</summary>
public readonly record struct Mount(double Ahead, double Starboard)
{
    /// <summary>The world position the mount's offset names on <paramref name="s"/>'s
    /// hull.</summary>
    public Vec2 At(So.Sim.Flight.ShipState s) => s.Position + s.Forward * Ahead + s.Right * Starboard;
}

/// <summary>The starter weapons' figures: a beam laser and a turreted driver cannon.</summary>
public static class Weapons
{
    /// <summary>Beam laser: damage per second, range and multipliers.</summary>
    public const double LaserDps = 10;
    public const double LaserRange = 900;
    public const double LaserVsShield = 1.25;
    public const double LaserVsArmour = 0.75;
    public const double LaserVsHull = 0.75;

    /// <summary>Turret: the 150° half-arc either side of the ship's forward, slewing 8° per
    /// tick, on target inside 2° of its aim.</summary>
    public static readonly int TurretHalfArc = FixedAngle.FromDegrees(150);
    public static readonly int TurretTrackPerTick = FixedAngle.FromDegrees(8);
    public static readonly int TurretOnTarget = FixedAngle.FromDegrees(2);

    public const double DriverDamage = 5;
    public const int DriverCooldownTicks = 10;
    public const double DriverSpeed = 1300;
    /// <summary>
    /// DriverLifeTicks derives from range over speed: at 30 ticks a second, ceil(30 × 1500 / 1300)
    /// = ceil(34.6) = 35 ticks.
    /// </summary>
    public const double DriverRange = 1500;
    /// <summary>The driver cannon's damage multipliers against shield, armour and hull.</summary>
    public const double DriverVsShield = 0.8;
    public const double DriverVsArmour = 1.25;
    public const double DriverVsHull = 1.0;
    /// <summary>Ticks of free flight before a round is spent: the range over its speed.</summary>
    public static readonly int DriverLifeTicks =
        (int)Math.Ceiling(SimConstants.SimulationTickHz * DriverRange / DriverSpeed);
}
