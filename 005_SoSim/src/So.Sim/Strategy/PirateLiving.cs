using System;

namespace So.Sim.Strategy;

/// <summary>Tuning and small formulas for minor cultures' raiding in the space era: the odds of
/// a raid, the guard a system puts up, and the loot a raid takes home.</summary>
public static class PirateLiving
{
    /// <summary>Holding systems a gang a culture can field in the space era.</summary>
    public const int SystemsPerGang = 60;

    /// <summary>Unrest at which restive worlds make raiders.</summary>
    public const int PowerAt = 300;

    /// <summary>A held culture's first claim.</summary>
    public const int GangStart = 5;

    /// <summary>Remote patrol capacity of a system's order.</summary>
    public const double AllyBaseline = 40;

    /// <summary>Hostile-to-control ratio a raider needs before it will look for backing.</summary>
    public const double RaidThreshold = 0.15;

    /// <summary>Hostile-to-control ratio at which a state backs its own reach.</summary>
    public const double RaidCommit = 0.5;

    /// <summary>Loot one warship sent can carry home: with <see cref="LootShare"/>, the cap on a raid's take.</summary>
    public const double LootPerWarship = 39812.5;

    /// <summary>Share of the victim's treasury a raid can take.</summary>
    public const double LootShare = 0.05;

    /// <summary>Share of the raided system's store tonnage the raiders tow home.</summary>
    public const double StoreShare = 0.05;

    /// <summary>Tonnes of plunder one surviving attacking warship can tow home.</summary>
    public const double TonnesPerWarship = 20;

    /// <summary>Share of the victim's hull a surviving raid can strip.</summary>
    public const double HullShare = 0.02;

    /// <summary>Share of a win's casualties the raiders shed for last refit.</summary>
    public const double Refit = 0.5;

    /// <summary>Hull lost on a won raid.</summary>
    public const double LossOnWin = 0.03;

    /// <summary>Hull lost on a failed raid: the campaign hurts them too.</summary>
    public const double LossOnFail = 0.25;

    /// <summary>Trade harm a takeover leaves its victims.</summary>
    public const double ProsperityHit = 0.05;

    /// <summary>Unrest a takeover adds to its victims.</summary>
    public const double UnrestHit = 0.03;

    /// <summary>Systems a surviving attacking fleet reaches per leg.</summary>
    public const int RaidSystems = 3;

    /// <summary>Weight of a system's police in its guard.</summary>
    public const double PoliceGuard = 0.5;

    /// <summary>Border focus for the lanes a culture's own systems are trying for.</summary>
    public const double BorderFocus = 2;

    /// <summary>How long a live raid reads out on its destination in the system list.</summary>
    public const long RaidShowTicks = 144;

    /// <summary>The squeeze a won raid puts on its victim's security.</summary>
    public const double RaidSecurity = 0.1;

    /// <summary>The trade pull a won raid applies on the live route.</summary>
    public const double RaidPull = 0.5;

    /// <summary>
    /// Raider den tuning. As public consts, these values are copied into each referencing assembly
    /// at compile time, so a change reaches those assemblies only after they are rebuilt.
    /// </summary>
    public const int DenReach = 4;
    public const int MaxRaiderDens = 2;
    public const int DenGuard = 3;
    public const int DenPullJumps = 2;
    /// <summary>
    /// This is a long, like the treasury Loot takes.
    /// </summary>
    public const long DenCost = 50000;
    public const double DenPull = 0.5;

    /// <summary>A raid's chance to succeed, attack against guard, kept between 5% and 95%.</summary>
    public static double Odds(double attack, double guard) =>
        Math.Clamp(attack / (attack + guard + 1e-9), 0.05, 0.95);

    /// <summary>A system's guard: discounted police plus military, thinned when the lanes to
    /// cover outnumber half the weighted presence.</summary>
    public static double Guard(double police, double military, int lanes, double weighted) =>
        (PoliceGuard * police + military) * Math.Min(1.0, 2.0 * lanes / Math.Max(1.0, weighted));

    /// <summary>A raid's take: a share of the victim's treasury, capped by what the warships sent can carry.</summary>
    public static long Loot(long victimTreasury, double warshipsSent) =>
        (long)Math.Min(victimTreasury * LootShare, warshipsSent * LootPerWarship);
}
