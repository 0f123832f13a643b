/*
 * Maps each skill to the client screen where it is practised, decides whether that screen can open
 * given the session and docking state, and hands open requests to the app through a one-slot
 * static field. Of resolves a skill in a fixed order: exclusions first, then the explicit id
 * table, then any licensing role cell that names the skill, then a fallback by branch name. Label,
 * DockedOnly, Offline and Blocked only read a SkillLink value, so callers resolve with Of first
 * and then ask whether or how to show the result. RequestOpen and TakeOpen share the _openSkill
 * slot, and a later request replaces one not yet taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Licences;
using So.Sim.Skills;

namespace So.Client;

/// <summary>
/// Which screen practices a skill, and when that screen may open. The single
/// source both the skill detail page and the action bar read, so a skill names
/// a real screen instead of a generic click.
/// </summary>
internal static class SkillLinks
{
    /// <summary>
    /// Keyed by exact skill id with ordinal comparison, so case and spacing must match. It is only
    /// consulted after the exclusion check in Of, so an id listed both here and in NoScreen
    /// resolves to None. The indexer initializer form means a repeated key would keep its later
    /// value instead of throwing.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, SkillLink> Explicit =
        new Dictionary<string, SkillLink>(StringComparer.Ordinal)
        {
            // Navigation and charting go to the charts where the bars live.
            ["flight.hull_qualification"] = SkillLink.HangarReady,
            ["flight.route_planning"] = SkillLink.MapGalaxy,
            ["flight.hazard_navigation"] = SkillLink.MapSector,
            ["flight.wormhole"] = SkillLink.MapSector,
            ["flight.gate_navigation"] = SkillLink.MapGalaxy,
            ["flight.long_range"] = SkillLink.MapGalaxy,
            ["flight.depot_planning"] = SkillLink.Missions,

            // Weapons outfit and act from the hull that carries them. The
            // sector view has no cockpit and tutorial flight ticks nothing.
            ["weapons.operation"] = SkillLink.HangarFit,
            ["weapons.heavy_gunnery"] = SkillLink.HangarFit,
            ["flight.afterburner"] = SkillLink.HangarFit,

            // Commerce.
            ["commerce.alien_trade"] = SkillLink.Market,
            ["commerce.route_risk"] = SkillLink.MapGalaxy,
            ["commerce.passenger_service"] = SkillLink.Jobs,
            ["commerce.smuggling"] = SkillLink.Jobs,

            // Survey, salvage, storms.
            ["flight.storm_flying"] = SkillLink.MapSector,
            ["survey.long_baseline"] = SkillLink.MapSector,
            ["survey.ftl_analysis"] = SkillLink.MapGalaxy,
            ["survey.chart_sharing"] = SkillLink.YouCharts,
            ["mining.belt_rotation"] = SkillLink.MapSector,
            ["mining.field_refining"] = SkillLink.HangarFit,
            ["mining.refinery_operation"] = SkillLink.Territory,
            ["salvage.rare_hull_recovery"] = SkillLink.MapGalaxy,
            ["commerce.contract_work"] = SkillLink.Jobs,
            ["commerce.hauling_contracts"] = SkillLink.Jobs,
            ["commerce.shipping_desk"] = SkillLink.Jobs,
            ["salvage.salvage_contracts"] = SkillLink.Jobs,
            ["commerce.broker"] = SkillLink.MarketBroker,
            ["commerce.order_management"] = SkillLink.MarketBroker,
            ["commerce.ore_trading"] = SkillLink.Market,
            ["commerce.negotiation"] = SkillLink.Market,
            ["commerce.direct"] = SkillLink.Market,

            // Science, active survey, charting and orders.
            ["science.field_medicine"] = SkillLink.Crew,
            ["survey.analysis"] = SkillLink.MapSector,
            ["survey.planetary_survey"] = SkillLink.MapSector,
            ["survey.deep_scanning"] = SkillLink.MapSector,
            ["survey.cartography"] = SkillLink.YouCharts,
            ["survey.xenolinguistics"] = SkillLink.YouLanguages,
            ["survey.language_families"] = SkillLink.YouLanguages,
            ["survey.lexicography"] = SkillLink.YouLanguages,
            ["leadership.crew_command"] = SkillLink.Crew,
            ["leadership.crisis_leadership"] = SkillLink.Crew,
            ["leadership.crew_training"] = SkillLink.Crew,
            ["leadership.marine_command"] = SkillLink.Crew,
            ["leadership.away_teams"] = SkillLink.Crew,
            ["leadership.recovery_ops"] = SkillLink.Crew,
            ["commerce.crew_recruitment"] = SkillLink.Crew,
            ["commerce.specialist_recruiting"] = SkillLink.Crew,
            ["manufacturing.yard_standards"] = SkillLink.HangarYard,
            ["manufacturing.hangar_engineering"] = SkillLink.HangarYard,
            ["weapons.platform_gunnery"] = SkillLink.Territory,
        };

    /// <summary>
    /// Ids that always resolve to None, whatever Explicit, the role cells or the branch table say,
    /// because Of tests this set before any of them. The collection initializer calls Add, so a
    /// duplicate entry is ignored rather than raising an error.
    /// </summary>
    internal static readonly IReadOnlySet<string> NoScreen = new HashSet<string>(StringComparer.Ordinal)
    {
        "mining.auto_mine", "mining.hard_rock", "mining.heat_tolerance",
        "mining.prospecting", "mining.ore_survey", "mining.lode_cutting",
        "flight.silent_running", "flight.combat_jumps", "flight.manual_override",
        "flight.escort_flying", "flight.line_handling", "flight.carrier_handling",
        "flight.precise_arrival", "flight.jump_drive",
        "weapons.power_management", "weapons.area_defence",
        "weapons.layer_hardening", "weapons.emp_hardening",
        "survey.field", "survey.scan_routines", "survey.wake_reading",
        "survey.cloak_hunting", "survey.cloak_tactics", "survey.intrusion_defense",
        "salvage.auto_salvage", "salvage.craft_recovery", "salvage.towing",
        "salvage.heavy_towing", "commerce.cold_chain", "commerce.bulk_freight",

        // Capstone finishes dock at no single screen.
        "flight.flight_mastery", "flight.jump_mastery", "flight.dreadnought_handling",
        "weapons.sustained_fire", "weapons.mount_engineering", "weapons.gunnery_master",
        "weapons.beam_mastery", "weapons.ripple_fire", "weapons.missile_mastery",
        "weapons.layered_defence", "weapons.pd_grid", "weapons.bastion_hull",
        "weapons.assault_doctrine", "survey.tactical_analysis",
    };

    // Fallback by the row's own name.
    private static readonly IReadOnlyDictionary<string, SkillLink> ByRow =
        new Dictionary<string, SkillLink>(StringComparer.Ordinal)
        {
            ["Hull licences"] = SkillLink.HangarReady,
            ["Engines and jumps"] = SkillLink.HangarFit,
            ["Energy weapons"] = SkillLink.HangarFit,
            ["Projectile weapons"] = SkillLink.HangarFit,
            ["Rockets and missiles"] = SkillLink.HangarFit,
            ["Defences"] = SkillLink.HangarFit,
            ["Scanners"] = SkillLink.HangarFit,
            ["Computers, stealth and jamming"] = SkillLink.HangarFit,
            ["Lasers and blasting"] = SkillLink.HangarFit,
            ["Mining drones"] = SkillLink.HangarFit,
            ["Ices, gases and collectors"] = SkillLink.HangarFit,
            ["Recovery tools"] = SkillLink.HangarFit,
            ["Refining"] = SkillLink.Crafting,
            ["Recycling and rebuilds"] = SkillLink.Crafting,
            ["Workshop and planning"] = SkillLink.Crafting,
            ["Weapon and armour fabrication"] = SkillLink.Crafting,
            ["Systems and engine fabrication"] = SkillLink.Crafting,
            ["Blueprints and research"] = SkillLink.Crafting,
            ["Laboratory and stations"] = SkillLink.Crafting,
            ["Hulls and shipyards"] = SkillLink.HangarYard,
            ["Facilities, colonies, forts and gates"] = SkillLink.Territory,
            ["Prospecting and planet rigs"] = SkillLink.Territory,
            ["Defence and conquest"] = SkillLink.Territory,
            ["Colony trade"] = SkillLink.Territory,
            ["Markets"] = SkillLink.Market,
            ["Brokers and supply"] = SkillLink.MarketBroker,
            ["Crew hiring"] = SkillLink.Crew,
            ["Crew"] = SkillLink.Crew,
            ["Escorts"] = SkillLink.Fleet,
            ["Fleets and capital command"] = SkillLink.Fleet,
            ["Drones and carriers"] = SkillLink.Fleet,
            ["Orders and range"] = SkillLink.Fleet,
            ["Mining workers"] = SkillLink.Fleet,
            ["Scouts"] = SkillLink.Fleet,
            ["Haulers"] = SkillLink.Fleet,
            ["Salvagers"] = SkillLink.Fleet,
            ["Languages and ruins"] = SkillLink.YouLanguages,
            ["Worlds and resources"] = SkillLink.MapSector,
            ["Charts and phenomena"] = SkillLink.MapSector,
        };

    /// <summary>What the skill practices. <see cref="SkillLink.None"/> when
    /// nothing does: a tutorial row, a retired one, or one driven by instinct.</summary>
    public static SkillLink Of(SkillDef skill)
    {
        // Any non-empty Line, a retired skill, or an id in NoScreen ends the lookup here. Because
        // this test runs first, these exclusions win over every table below.
        if (skill.Line.Length > 0 || skill.Retired || NoScreen.Contains(skill.Id))
        {
            return SkillLink.None;
        }

        // An explicit entry outranks both the role-cell test and the branch fallback. For example,
        // "commerce.broker" returns MarketBroker even if its branch would map somewhere else.
        if (Explicit.TryGetValue(skill.Id, out SkillLink link))
        {
            return link;
        }

        // A role it crews answers where the crewing happens.
        if (Licensing.RoleCells.Values.SelectMany(g => g).SelectMany(g => g)
            .Any(c => c.Item1 == skill.Id))
        {
            // Reached when some cell in Licensing.RoleCells has Item1 equal to the skill id, after
            // its values are flattened across two levels of nesting. Such a skill opens the
            // ready-to-fly hangar even when its branch would give another screen in ByRow. The
            // whole table is scanned on every call that gets this far.
            return SkillLink.HangarReady;
        }

        // The last resort is the skill's Branch, matched exactly against the ByRow keys. A skill
        // with Branch "Refining" and no earlier match gives Crafting. "refining" or an unlisted
        // branch gives None.
        return ByRow.GetValueOrDefault(skill.Branch, SkillLink.None);
    }

    /// <summary>The link's wording, in the page's language.</summary>
    public static string Label(SkillLink link, System.Func<string, string> t) => link switch
    {
        SkillLink.HangarReady => t("Hangar, Ready to fly"),
        SkillLink.HangarFit => t("Hangar, Fit"),
        SkillLink.HangarYard => t("Hangar, Yard"),
        SkillLink.Crafting => t("Crafting"),
        SkillLink.Market => t("Market"),
        SkillLink.MarketBroker => t("Market, broker"),
        SkillLink.Jobs => t("Jobs board"),
        SkillLink.Missions => t("Missions"),
        SkillLink.YouLanguages => t("You, Learning"),
        SkillLink.YouStanding => t("You, Standing"),
        SkillLink.Crew => t("Crew"),
        SkillLink.Fleet => t("Fleet orders"),
        SkillLink.Territory => t("Territory"),
        SkillLink.MapSector => t("Sector map"),
        SkillLink.MapGalaxy => t("Galaxy map"),
        SkillLink.SettingsControls => t("Settings, Controls"),
        SkillLink.YouCharts => t("You, Charts"),
        _ => "",
    };

    /// <summary>Whether the screen is only reachable docked or away-teaming.</summary>
    public static bool DockedOnly(SkillLink link) =>
        link is SkillLink.HangarYard or SkillLink.Crafting or SkillLink.Market
            or SkillLink.Jobs;

    /// <summary>Whether the screen is open with no session at all.</summary>
    public static bool Offline(SkillLink link) =>
        link is SkillLink.MapGalaxy or SkillLink.SettingsControls or SkillLink.YouCharts;

    /// <summary>Why the screen cannot open now, or null when it can.</summary>
    public static string Blocked(SkillLink link, bool online, bool docked, System.Func<string, string> t)
    {
        // The offline test comes before the docking test. With online false, a Market link
        // therefore reports the join-the-game message, not the dock message. An Offline link such
        // as MapGalaxy passes this test while offline, and none of the Offline links is
        // DockedOnly, so it then returns null.
        if (!online && !Offline(link))
        {
            return t("Join the game to open this");
        }

        // The docked flag matters only for the four DockedOnly links. For example, online with
        // Jobs and docked false gives the dock message, while online with Crew gives null whatever
        // docked is.
        return DockedOnly(link) && !docked ? t("Dock at a port to open this") : null;
    }

    /// <summary>Asks the app to open the screen a skill names. One slot, taken
    /// once: this is a client question, so no simulation write hangs off it.</summary>
    public static void RequestOpen(string skillId)
    {
        // The slot holds only the latest id. Two requests before a TakeOpen leave just the second
        // one pending.
        _openSkill = skillId;
    }

    /// <summary>
    /// Returns the pending skill id, or null when nothing is pending, and empties the slot so each
    /// request is delivered once. A second call with no new RequestOpen in between returns null.
    /// </summary>
    public static string TakeOpen()
    {
        string skill = _openSkill;
        // The slot is cleared before returning, which is what stops a repeat call from opening the
        // same screen again.
        _openSkill = null;
        return skill;
    }

    /// <summary>
    /// Shared by RequestOpen and TakeOpen for the whole client. It starts as null, and null means
    /// no open request is waiting.
    /// </summary>
    private static string _openSkill;
}
