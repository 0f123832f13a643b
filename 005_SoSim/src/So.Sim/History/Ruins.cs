/*
 * Rules for salvaging ruin sites: which kinds can be searched, which model each shows, how much
 * stock a site holds and what goods a search yields. A site's remaining amount is worked out from
 * its RuinState when asked: Left adds refill since AtMs, Take writes back Taken and AtMs and
 * stamps the account's search time, and WaitMs checks that stamp against a one-hour cooldown.
 */
namespace So.Sim.History;

using System;
using System.Collections.Generic;
using So.Catalog;

public static class Ruins
{
    public const double SearchRange = 1500;
    public const long SearchCooldownMs = 3600000;
    public const double PerSearch = 5;
    /// <summary>
    /// Fraction of full stock regained per day, so a fully emptied site is full again after ten
    /// days.
    /// </summary>
    public const double RefillPerDay = 0.1;
    public const int InscriptionDataUnits = 2;

    public static bool Searchable(SiteKind k) =>
        k is not (SiteKind.Monument or SiteKind.ElderMegasite or SiteKind.ElderBeacon
            or SiteKind.LivingColony or SiteKind.Homeworld or SiteKind.PeopleStation);

    /// <summary>
    /// Kinds whose byte value is at most 19, with elder kinds excluded even inside that range.
    /// </summary>
    public static bool Inscribed(SiteKind k) => (byte)k <= 19 && !IsElder(k);

    public static bool IsElder(SiteKind k) =>
        k is SiteKind.ElderMegasite or SiteKind.ElderWork or SiteKind.ElderBeacon or SiteKind.GateRing;

    public static string Model(SiteKind k, int size) => k switch
    {
        SiteKind.LoneDerelict => size >= 2 ? "ruin_derelict_l" : "ruin_derelict_s",
        SiteKind.AbandonedColony => "ruin_abandoned_colony",
        SiteKind.ArchiveVault => "ruin_archive_vault",
        SiteKind.Monument => "ruin_monument",
        SiteKind.Probe => "ruin_probe",
        SiteKind.BattleWrecks => "ruin_wreck_piece_01",
        SiteKind.DebrisRing => "ruin_debris_01",
        _ => "",
    };

    /// <summary>
    /// Monuments of size 1 or less use the shrine and size 3 or more the fallen monolith; size 2
    /// splits by site id, e.g. id 8 gives the contact marker and id 9 the plain monument.
    /// </summary>
    public static string ModelFor(SiteKind k, int size, int siteId, string style = "") =>
        k switch
        {
            SiteKind.BattleWrecks when style == "organic" => "ruin_organic_wreck_01",
            SiteKind.DebrisRing when style == "organic" => "ruin_bone_debris_01",
            SiteKind.Monument => size <= 1 ? "ruin_shrine"
                : size >= 3 ? "ruin_fallen_monolith"
                : siteId % 4 == 0 ? "ruin_contact_marker"
                : "ruin_monument",
            _ => Model(k, size),
        };

    /// <summary>
    /// Folds variant model names onto a base ruin model; names not listed here go to
    /// Elders.StandInOf.
    /// </summary>
    public static string StandIn(string model) => model switch
    {
        "ruin_shrine" or "ruin_contact_marker" or "ruin_fallen_monolith"
            or "site_grave_ladder_car" or "station_hollow_congregation" => "ruin_monument",
        "site_hollow_sun_riser" or "site_clock_under_the_ice" => "ruin_monument",
        "prop_dead_lantern_beacon" or "site_wrong_probe" => "ruin_probe",
        "site_quiet_library_keel" or "site_sexton_vault" or "site_seed_vault_makers"
            => "ruin_archive_vault",
        "prop_cryo_pod_row" => "ruin_abandoned_colony",
        "site_cradle_ship" or "site_ferryman_tug" or "site_stranded_wake" => "ruin_derelict_s",
        "ruin_nest_growth_01" or "ruin_organic_wreck_01" => "ruin_wreck_piece_01",
        "ruin_bone_debris_01" => "ruin_debris_01",
        _ => Elders.StandInOf(model),
    };

    public static bool Relic(SiteKind k) => k is SiteKind.LostTechCache or
        SiteKind.GraveFleet or SiteKind.GraveFleetOutboundPath;

    /// <summary>
    /// Twelve per size step, with size floored at 1, doubled for wrecks and debris; e.g. battle
    /// wrecks of size 3 hold 12*3*2 = 72.
    /// </summary>
    public static double Stock(SiteKind k, int size) =>
        IsElder(k) ? 0 : 12d * Math.Max(1, size) * (k is SiteKind.BattleWrecks or SiteKind.DebrisRing ? 2 : 1);

    public static IReadOnlyList<(string Id, double Amount)> Yield(SiteKind k) => k switch
    {
        SiteKind.BattleWrecks or SiteKind.LoneDerelict or SiteKind.Probe or SiteKind.DebrisRing
            => [("scrap.repair", 0.7), ("good.machine_parts", 0.3)],
        SiteKind.ArchiveVault => [("good.data_cartridges", 1.0)],
        SiteKind.ElderMegasite or SiteKind.ElderWork or SiteKind.ElderBeacon or SiteKind.GateRing => [],
        _ => [("scrap.repair", 0.8), ("good.household_goods", 0.2)],
    };

    public static bool HasCache(SiteKind k) => k is
        SiteKind.DeadHomeworld or SiteKind.BattleWrecks
        or SiteKind.ArchiveVault or SiteKind.BuriedCity;

    public static (string Id, double Amount) Cache(Stage peak)
    {
        double d = 2;
        // Multiplies by 1.6 once per step above 1, so byte value 3 gives 2*1.6*1.6 = 5.12, rounded
        // to 5.1; values 0 and 1 stay at 2.
        for (int i = 1; i < (byte)peak; i++) d *= 1.6;
        return ("good.precision_clocks", Math.Round(d, 1));
    }

    public static double Left(RuinState? s, double stock, long nowMs)
    {
        if (s is null) return stock;
        double days = Math.Max(0, nowMs - s.AtMs) / 86400000.0;
        // Refill offsets Taken at RefillPerDay of stock per day; e.g. stock 12, Taken 10, two
        // days: 10 - 2.4 = 7.6 taken, so 4.4 left.
        return Math.Clamp(stock - Math.Max(0, s.Taken - RefillPerDay * stock * days), 0, stock);
    }

    public static long WaitMs(RuinState? s, Guid account, long nowMs)
    {
        if (s is null || !s.Searched.TryGetValue(account, out long at)) return 0;
        return Math.Max(0, at + SearchCooldownMs - nowMs);
    }

    public static double Take(RuinState s, double stock, Guid account, double room, long nowMs)
    {
        double left = Left(s, stock, nowMs), yield = Math.Max(0, Math.Min(PerSearch, Math.Min(left, room)));
        // Rebasing Taken on the refilled level keeps past refill, and AtMs restarts the refill
        // clock; e.g. 4.4 left with room 10 takes 4.4 and Taken becomes 12.
        s.Taken = stock - left + yield;
        s.AtMs = nowMs;
        s.Searched[account] = nowMs;
        return yield;
    }
}
