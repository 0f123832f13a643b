/*
 * Resolves art names to files and picks stable per-entity pictures for the client. Find is the one
 * file lookup: live content roots, then the shipped asset root, then the repository's compressed
 * .dds or source .png, whichever is newer. The presence checks built on it are memoised in
 * IconProbe, Exists and _facePools. IconFor turns an item id into an icon stem through a long
 * chain of prefix rules, tables and suffix stripping, then uses IconFallbacks when the chosen art
 * is absent. Portraits and faces come from hashes of a place, ship id or key, so one entity keeps
 * one picture across runs. AddContentRoot and ResetContentRoots clear all three memos.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.History;
using So.Sim.Mining;
using So.Sim.Science;
using So.Sim.Survey;
using So.Sim.Territory;
using So.Sim.World;

namespace So.Client;

public static class GameArt
{
    /// <summary>
    /// Leading text of every name KitIconName builds; KitIconFor only ever probes names that start
    /// with it.
    /// </summary>
    internal const string KitIconPrefix = "modkit_";
    /// <summary>
    /// Role words are joined to a faction bank in RolePortrait, giving names such as "clerk_sol"
    /// that RoleFaces uses as keys for their variant counts.
    /// </summary>
    public const string RoleRepresentative = "rep";
    public const string RoleClerk = "clerk";
    public const string RoleMissions = "missions";

    /// <summary>
    /// A packed colour with every byte at 255. SpeciesTint returns it for an empty palette, and
    /// SpeciesFace pairs the same value with faces drawn untinted.
    /// </summary>
    private const uint White = 0xFFFFFFFFu;

    /// <summary>The development repository root, or null in a shipped build.</summary>
    public static string? RepoRoot { get; private set; }

    /// <summary>Points the resolver at the shipped asset root and the development repository.</summary>
    public static void Configure(string? assetRoot, string? repoRoot)
    {
        // A null asset root switches off both the live roots and the shipped folder in Find,
        // leaving only the repository.
        AssetRoot = assetRoot;
        RepoRoot = repoRoot;
        // Only the face pool memo is dropped here. IconProbe keeps answers found under the
        // previous roots until AddContentRoot or ResetContentRoots runs, and Exists keeps them
        // until one of those or ForgetFound runs.
        _facePools = null;
    }

    /// <summary>
    /// Uses the roots set by Configure, plus the live roots; every memoised presence probe in this
    /// class goes through this form.
    /// </summary>
    public static ArtFile? Find(string kind, string name) => Find(kind, name, AssetRoot, RepoRoot);

    /// <summary>Looks a picture up by kind and name: live content roots first, then the shipped
    /// assets, then the repository's compressed art or its source PNGs, whichever is newer.</summary>
    public static ArtFile? Find(string kind, string name, string? assetRoot, string? repoRoot)
    {
        // Live roots are searched only when an asset root is set, so they sit in front of the
        // shipped assets and never in front of a repository-only setup.
        if (assetRoot is not null)
        {
            // The foreach reads the volatile array once. AddContentRoot replaces the array instead
            // of changing it, so an add from another thread never disturbs this walk.
            foreach (var liveRoot in _liveRoots)
            {
                // Live and shipped trees share the layout assets/art/<kind>/<name>.dds, and only
                // .dds files are looked for there, never .png.
                var live = Path.Combine(liveRoot, "assets", "art", kind, name + ".dds");
                if (File.Exists(live)) return new ArtFile(live, true);
            }
            var shipped = Path.Combine(assetRoot, "assets", "art", kind, name + ".dds");
            if (File.Exists(shipped)) return new ArtFile(shipped, true);
        }
        // Without a repository root the lookup ends here, so a build with no repository only ever
        // returns .dds files.
        if (repoRoot is null) return null;
        var local = Path.Combine(repoRoot, "assets_local");
        // Source folders for the kind come from ArtMaps and are relative to assets_local; their
        // order decides which .png wins when a name exists in several of them.
        IEnumerable<string> folders = So.Assets.ArtMaps.ResolveSourceFolders(local, kind);
        // Asteroid art also searches two older texture folders. They are appended after the
        // resolved folders, so a file of the same name in a resolved folder shadows them.
        if (kind == "asteroids") folders = folders.Concat(OlderAsteroidFolders);
        // The first folder that holds name.png wins. Folder names use '/', which is converted to
        // the platform separator before joining.
        var png = folders
            .Select(f => Path.Combine(local, f.Replace('/', Path.DirectorySeparatorChar), name + ".png"))
            .FirstOrDefault(p => File.Exists(p));
        // The compressed copy lives under compressed_art/<kind>, outside the source folders.
        var dds = Path.Combine(local, "compressed_art", kind, name + ".dds");
        // The .dds wins when no .png exists or when it is at least as new, ties included. A .png
        // saved after its .dds is returned instead, so edited art shows without being recompressed
        // first.
        if (File.Exists(dds) && (png == null || File.GetLastWriteTimeUtc(dds) >= File.GetLastWriteTimeUtc(png)))
            return new ArtFile(dds, true);
        // The ArtFile flag is true for every .dds result and false only for this .png path; null
        // when neither file exists.
        return png != null ? new ArtFile(png, false) : null;
    }

    /// <summary>
    /// The two static sets answer without touching disk. Only names outside both fall through to
    /// ItemIconExists, which probes Find once per name and memoises the answer.
    /// </summary>
    public static bool HasIcon(string file) =>
        IconSet.Contains(file) || ItemIconSet.Contains(file) || ItemIconExists(file);

    /// <summary>
    /// Resource glyph stems. OwnIconFor matches an id's last segment against them, either directly
    /// or with "_ore" appended, and several MaterialIcons and IconFallbacks targets point into this
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> IconFiles =
    [
        "ancestor_seed", "archive_glass", "bauxite", "black_hole_plasma", "carbon_rock", "cobalt_ore", "comet_tail_ice", "copper_ore", "driftmetal",
        "ember_salt", "glow_gas", "grazer_oil", "green_amber", "helium_3", "hydrogen", "iridium_ore", "iron_ore", "jet_ash", "lithium_salt", "magnetar_lattice",
        "nickel_iron_ore", "nitrogen_ice", "nursery_pearls", "old_maker_alloy", "pattern_shard", "phosphate_rock", "platinum_ore", "pulsar_crust", "quark_matter",
        "radiation_belt_isotopes", "rare_earth_ore", "relic_core", "repair_scrap", "sailback_film", "seam_residue", "shiver_rock", "silica_sand",
        "singing_quartz", "star_soot", "sulphur", "supernova_heavy_ore", "time_crystal", "titanium_ore", "tungsten_ore", "undertow_dust",
        "uranium_ore", "visitor_core", "water_ice",
    ];

    /// <summary>Item icons, named with the prefixes item ids carry (mat_, part_, module_, craft_, pod_, …),
    /// so they need their own set.</summary>
    public static readonly IReadOnlyList<string> ItemIconFiles =
    [
        "mat_steel", "mat_hull_steel", "mat_copper_wire", "mat_purified_water", "mat_magnet_alloy", "mat_aluminium", "mat_glass", "mat_silicon_stock", "mat_carbon_fibre", "mat_refined_sulphur", "mat_fertilizer", "mat_clean_silicon",
        "good_food", "good_clean_water", "good_fresh_produce", "good_textiles", "good_household_goods", "good_spirits", "good_industrial_chemicals", "good_seed_stock", "good_machine_parts",
        "good_medical_supplies", "good_consumer_electronics", "good_data_cartridges", "good_precision_clocks", "good_saltmarsh_gin", "good_grazer_sample", "good_untaxed_spirits", "good_banned_stims",
        "good_algae_culture", "good_seedbank_air_plant", "good_scrubbed_ledgers", "good_unregistered_weapons", "good_unscreened_cultures", "good_mirrorback_silver",
        "part_power_cell", "ammo_slug_magazine", "module_cargo_pod", "module_survey_scanner", "module_broker_link",
        "module_translator_mk1", "module_translator_mk2", "module_translator_mk3", "module_mining_laser_cx20", "module_laser_turret", "module_mass_driver", "module_ion_thruster", "module_afterburner", "module_technology_adapter", "module_arc_projector", "module_drone_bay", "module_drone_laser", "module_drone_mining_laser", "module_drone_scoop", "module_salvage_scoop", "module_tractor_beam", "module_long_jump_drive",
        "kit_claim", "kit_control_mast",
        "part_biome_nanobots", "part_mining_nanobots",
        // Drop pods and drill kits.
        "kit_drill_rig_1", "kit_drill_rig_2", "kit_drill_rig_3", "part_greenhouse_canister", "part_soil_microbes", "pod_colonists",
        // Drones.
        "craft_combat_drone", "craft_interceptor", "craft_mining_drone", "craft_mining_drone_m", "craft_mining_drone_l", "craft_salvage_drone",
        // Augment interfaces — one root glyph per family.
        "aug_survey_interface_a1", "aug_extraction_interface_a1", "aug_fabrication_interface_a1", "aug_tactical_interface_a1", "aug_fleet_interface_a1",
        "dev_integration_1", "aug_translator_implant_a1",
        "part_blank_cartridge", "blueprint",
        // Frigate modules.
        "module_pulse_laser", "module_rocket_rack", "module_guided_missile_launcher",
        "module_emp_projector", "module_point_defence_turret", "module_decoy_launcher", "module_shield_emitter",
        "module_armour_plating", "module_hull_bracing", "module_emp_shielding", "module_boarding_clamp",
        "module_regrowth_graft", "mat_nutrient_gel", "mat_graft_culture",
        "good_tide_salt",
        // Scanner suites and gatherers.
        "module_sensor_suite", "module_sensor_array", "module_jump_tracker", "module_jump_jammer", "module_intrusion_suite",
        "module_scan_baffle", "module_cloak_generator", "module_isotope_sieve", "module_volatile_scoop", "module_dust_net",
        "module_gas_scoop", "module_plasma_collector", "module_shock_sieve", "module_radiation_shielding", "module_field_hardening",
        "module_inertial_compensator", "module_storm_baffle", "module_heat_sink", "module_jump_stabilizer", "module_sensor_filter",
        "module_fuel_scoop", "module_mining_laser_cx30", "module_rock_drill", "module_field_refinery", "ammo_cracking_charge", "dev_deep_recall_1",
        // Manufactured ship parts.
        "kit_frame", "kit_plate", "kit_systems", "kit_reactor", "kit_jumpcoil",
        "mat_titanium_bar", "mat_tungsten_rod", "mat_reactor_fuel", "mat_battery_lithium",
        "mat_platinum_foil", "mat_iridium_bar", "mat_rare_earth_magnet",
        "mat_tuned_quartz", "mat_shiver_coolant", "mat_ember_charge",
        // Organic modules.
        "module_gut_hold", "module_sense_organ", "module_grazer_maw", "module_acid_lance",
        "module_thorn_spitter", "module_thrust_bladder", "module_carapace_plate", "module_brine_membrane",
        "module_cartilage_bracing", "module_stinger_battery",
        // Protocol refits.
        "module_protocol_laser_turret", "module_protocol_shield_emitter", "module_protocol_ion_thruster",
        "module_protocol_cargo_pod", "module_protocol_survey_scanner", "module_protocol_mining_laser",
    ];

    /// <summary>What a material is drawn with, keyed by resource id.</summary>
    public static readonly IReadOnlyDictionary<string, string> MaterialIcons = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ore.iron"] = "iron_ore",
        ["ore.nickel_iron"] = "nickel_iron_ore",
        ["ore.copper"] = "copper_ore",
        ["ice.water"] = "water_ice",
        ["scrap.repair"] = "repair_scrap",

        ["ore.bauxite"] = "bauxite",
        ["ore.silica_sand"] = "silica_sand",
        ["ore.carbon_rock"] = "carbon_rock",
        ["ice.nitrogen"] = "nitrogen_ice",
        ["ore.sulphur"] = "sulphur",
        ["ore.phosphate"] = "phosphate_rock",
        ["good.grazer_oil"] = "grazer_oil",

        ["gas.helium3"] = "helium_3",
        ["gas.hydrogen"] = "hydrogen",
        ["gas.glow"] = "glow_gas",
        ["ice.comet_tail"] = "comet_tail_ice",
        ["ore.supernova_heavy"] = "supernova_heavy_ore",
        ["ore.radiation_belt_isotopes"] = "radiation_belt_isotopes",

        ["singular.quark_matter"] = "quark_matter",
        ["exotic.dimensional_tear"] = "seam_residue",
        ["exotic.echo_field_light"] = "time_crystal",
        ["exotic.singing_glass"] = "archive_glass",
        ["exotic.sentient_nebula"] = "nursery_pearls",
        ["exotic.pulsating_variable"] = "star_soot",
    };

    /// <summary>
    /// Ordinal, case-sensitive sets built once from the public lists for constant-time membership
    /// tests; the lists stay available for enumeration.
    /// </summary>
    private static readonly HashSet<string> IconSet = new(IconFiles, StringComparer.Ordinal);
    private static readonly HashSet<string> ItemIconSet = new(ItemIconFiles, StringComparer.Ordinal);

    /// <summary>
    /// Strips a trailing "_adapted" or "_adapted_ai". SizeSuffix only strips at the very end, so
    /// this must run first when a size tag sits before the adapted suffix:
    /// "module_pulse_laser_m_adapted_ai" becomes "module_pulse_laser_m", then "module_pulse_laser".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Adapted =
        new("_adapted(_ai)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Maps an item id to its icon file stem, or null when the shipped art has no icon for
    /// it — callers then draw their own glyph. A resolved glyph that isn't drawn yet falls back
    /// through <see cref="IconFallbacks"/>.</summary>
    public static string? IconFor(string itemId)
    {
        // OwnIconFor decides the glyph name. The rest of the method only handles a name listed in
        // IconFallbacks whose file is absent.
        string? icon = OwnIconFor(itemId);
        // The name is returned unchanged when it is null, when it has no fallback entry, or when
        // its own file exists. A glyph drawn later therefore replaces its fallback with no table
        // edit.
        if (icon == null || !IconFallbacks.TryGetValue(icon, out var fallback) || ItemIconExists(icon)) return icon;
        // A non-null fallback is returned as is, without checking that its own file exists.
        if (fallback != null) return fallback;
        // A null fallback means the glyph comes from the module definition. A module with a BaseId
        // resolves that base recursively, a module without one gets "module_pulse_laser", and an
        // id that is no module gets null.
        var m = Modules.Find(itemId);
        if (m != null) return m.BaseId is { } baseId ? IconFor(baseId) : "module_pulse_laser";
        return null;
    }

    /// <summary>A kit glyph's name: people, module class and size, plus an optional family word.</summary>
    internal static string KitIconName(string people, ModuleClass c, ModuleSize size, string? family = null)
        => $"{KitIconPrefix}{people}_{ModuleVisuals.Word(c)}_{size.ToString().ToLowerInvariant()}" + (family == null ? "" : "_" + family);

    /// <summary>
    /// Gives a generated kit glyph for a catalogue module, or null whenever the module should take
    /// another route through OwnIconFor.
    /// </summary>
    internal static string? KitIconFor(string itemId)
    {
        // Only core module ids qualify; any other id skips kit glyphs entirely.
        if (!itemId.StartsWith("core:module/", StringComparison.Ordinal)) return null;
        var m = Modules.Find(itemId);
        if (m == null) return null;
        // A module with no visual class, or whose class is not shown, gets no kit glyph.
        if (ModuleVisuals.ClassOf(m) is not { } c || !ModuleVisuals.Visible(c)) return null;
        // Modules with art of their own step aside here, so the stem lookups later in OwnIconFor
        // can find that art.
        if (UniqueHasOwnIcon(m) || PaintedVariant(m)) return null;
        // The people word and the optional family word become parts of the glyph name, laid out by
        // KitIconName.
        string people = ModuleKits.IconPeople(m);
        string? fam = ModuleVisuals.FamilyWord(m.Id);
        // The family glyph is tried at every size before the generic one, so a small family glyph
        // beats a large generic glyph. Example: for an L module whose family glyph exists only at
        // S, Pick(fam) steps L, M, S and returns the S family glyph before any generic name is
        // tried.
        if (fam != null) { var icon = Pick(fam); if (icon != null) return icon; }
        return Pick(null);
        // Steps down through smaller sizes until a glyph exists.
        string? Pick(string? fam)
        {
            // Starts at the module's own size and only ever moves down.
            ModuleSize size = m.Type.Size;
            while (true)
            {
                string icon = KitIconName(people, c, size, fam);
                // Each probe is memoised by ItemIconExists, so repeated lookups for one module
                // cost no further disk access.
                if (ItemIconExists(icon)) return icon;
                // S is the last size tried; reaching it without a hit yields null for this family
                // word.
                if (size == ModuleSize.S) return null;
                // Moves one enum value down through the byte value; the loop ends only by a hit or
                // by reaching S.
                size = (ModuleSize)((byte)size - 1);
            }
        }
    }

    /// <summary>True when a module with a catalogue value has a glyph of its own under its
    /// size-less id.</summary>
    internal static bool PaintedVariant(ModuleDef m) =>
        m.ValueF > 0 && ItemIconExists(SizeSuffix.Replace(m.Id.Substring("core:".Length).Replace('/', '_'), ""));

    /// <summary>True when a unique module carries its own icon.</summary>
    internal static bool UniqueHasOwnIcon(ModuleDef m) =>
        m.Unique != null && (ItemIconExists(m.Id.Substring("core:".Length).Replace(':', '_').Replace('/', '_').Replace('.', '_'))
                             // an adapted module wears its base glyph too
                             || ItemIconExists(SizeSuffix.Replace(Adapted.Replace(
                                 m.Id.Substring("core:".Length).Replace(':', '_').Replace('/', '_').Replace('.', '_'), ""), "")));

    /// <summary>
    /// A precedence chain that runs from specific to general: kit glyphs, bespoke landed files, the
    /// material table, charts, lexicons, samples, blueprints, kit prefixes, fort parts, exact
    /// stems, size-less stems, borrowed stems, exact-id substitutes, resource names, then base
    /// module and unique family. The first rule that matches returns, so reordering rules changes
    /// which glyph wins.
    /// </summary>
    private static string? OwnIconFor(string itemId)
    {
        // Every canister wears one glyph.
        if (BlightRules.IsCanister(itemId)) itemId = "blight.canister";

        // Runs first, so for the modules that qualify a generated kit glyph beats every table
        // below.
        if (KitIconFor(itemId) is { } own) return own;

        // A landed glyph counts only when its file exists; otherwise lookup continues.
        // "exotic.dimensional_tear" shows "icon_dimensional_tear" when that file is drawn and
        // falls to MaterialIcons' "seam_residue" when it is not.
        if (LandedIcons.TryGetValue(itemId, out var landed) && ItemIconExists(landed)) return landed;
        // Material entries return without any file check.
        if (MaterialIcons.TryGetValue(itemId, out var mat)) return mat;
        // Matches chart ids themselves and the item ids that SiteCharts pairs with them (the
        // second element of each tuple).
        if (SiteCharts.IsChart(itemId) || SiteCharts.Items.Any(c => c.Item2 == itemId))
        {
            // Ids beginning "chart.throat" get their own reading glyph and every other chart
            // shares one; both fall back to the blank cartridge when their file is absent.
            string chart = itemId.StartsWith("chart.throat", StringComparison.Ordinal) ? "item_throat_reading" : "item_site_chart";
            return ItemIconExists(chart) ? chart : "part_blank_cartridge";
        }
        // Every "lexicon:" id shares one cartridge glyph, with the blank cartridge behind it.
        if (itemId.StartsWith("lexicon:", StringComparison.Ordinal))
            return ItemIconExists("item_lexicon_cartridge") ? "item_lexicon_cartridge" : "part_blank_cartridge";
        // Samples wear their subject kind's glyph.
        if (ScienceCatalog.IsSampleId(itemId) && ScienceCatalog.Default.Sample(itemId) is { } sample)
        {
            // The sample glyph is named after the subject's Kind. A kind without art falls through
            // to the generic rules below instead of returning here.
            string sub = "icon_sample_" + sample.Item1.Kind;
            if (ItemIconExists(sub)) return sub;
        }
        // "bp.", "bpo." and "bpc." ids all return "blueprint" with no file check.
        if (itemId.StartsWith("bp.", StringComparison.Ordinal)) return "blueprint";
        // Original drawings and copies share the blueprint glyph.
        if (itemId.StartsWith("bpo.", StringComparison.Ordinal) || itemId.StartsWith("bpc.", StringComparison.Ordinal))
            return "blueprint";
        // Prefix match against KitIcons, so "kit.plate_xl" gives "kit_plate". With no match
        // FirstOrDefault yields a pair whose Value is null, which the property pattern rejects.
        if (itemId.StartsWith("kit.", StringComparison.Ordinal)
            && KitIcons.FirstOrDefault(k => itemId.StartsWith(k.Key, StringComparison.Ordinal)) is { Value: { } kitIcon })
            return kitIcon;
        // Star fort parts: standard, grown and protocol kits each have their own glyph set.
        if (StarForts.IsPart(itemId))
        {
            // The third dot-separated segment of the id is the part kind. The id's leading prefix
            // chooses protocol, grown or standard art, so a "fort_g." id whose kind is "reactor"
            // probes "fort_grown_reactor".
            string kind = itemId.Split('.')[2];
            string icon = (itemId.StartsWith("fort_p.", StringComparison.Ordinal) ? "fort_protocol_"
                         : itemId.StartsWith("fort_g.", StringComparison.Ordinal) ? "fort_grown_" : "fort_standard_") + kind;
            if (ItemIconExists(icon)) return icon;
            // A part without art of its own falls back to the kit it is made from.
            if (kind is "frame" or "dock" or "mod_dock") return "kit_frame";
            if (kind is "armour" or "bulwark" or "mod_armour") return "kit_plate";
            if (kind == "reactor") return "kit_reactor";
            return "kit_systems";
        }
        // The general stem drops "core:" and turns ':', '/' and '.' into '_'. Example:
        // "core:module/pulse_laser_m" becomes "module_pulse_laser_m".
        string stem = (itemId.StartsWith("core:", StringComparison.Ordinal) ? itemId[5..] : itemId)
            .Replace(':', '_').Replace('/', '_').Replace('.', '_');
        // An exact stem in the drawn list returns with no disk probe.
        if (ItemIconSet.Contains(stem)) return stem;
        // The adapted suffix is removed first, then one size tag: "module_pulse_laser_m" becomes
        // "module_pulse_laser", which is in the list and returns on the next line.
        string noSize = SizeSuffix.Replace(Adapted.Replace(stem, ""), "");
        if (noSize != stem && ItemIconSet.Contains(noSize)) return noSize;
        // Every size of the plain mining laser maps to the cx20 glyph.
        if (noSize == "module_mining_laser") return "module_mining_laser_cx20";
        // BorrowedIcons is keyed by the size-less stem. The item's own file wins over the borrowed
        // glyph once it exists.
        if (BorrowedIcons.TryGetValue(noSize, out var borrowed))
            return ItemIconExists(noSize) ? noSize : borrowed;
        // StandIns is keyed by the exact item id and is only reached after the set lookups above
        // fail. Files named after the item's own stems still take precedence over the table entry.
        if (StandIns.TryGetValue(itemId, out var borrowIcon))
        {
            if (ItemIconExists(stem)) return stem;
            if (noSize != stem && ItemIconExists(noSize)) return noSize;
            // A "_first" find without art of its own wears its root's glyph.
            if (stem.EndsWith("_first", StringComparison.Ordinal)
                && ItemIconExists(stem[..^6])) return stem[..^6];
            // Example: "data.biology_first" gives the stem "data_biology_first". With no art for
            // it or for "data_biology", the table's "good_data_cartridges" is returned.
            return borrowIcon;
        }
        // Takes the text after the final '.' or '/', or the whole id when there is neither.
        // "ore.cobalt" gives "cobalt", which misses the list, but "cobalt_ore" hits on the next
        // check.
        string key = itemId[(itemId.LastIndexOfAny(['.', '/']) + 1)..];
        if (IconSet.Contains(key)) return key;
        if (IconSet.Contains(key + "_ore")) return key + "_ore";
        // Disk probes for stems not listed in ItemIconFiles, so art added to the icon folders is
        // picked up by name alone.
        if (ItemIconExists(stem)) return stem;
        if (noSize != stem && ItemIconExists(noSize)) return noSize;
        // Modules can borrow their base module's glyph.
        if (Modules.Find(itemId)?.BaseId is { } bm) return IconFor(bm);
        // A unique module without art falls back to its family's glyph.
        if (Modules.Find(itemId)?.Unique?.Family is { } fam) return IconFor(fam);
        // Reached only after the base module and unique family lookups fail; IconFor then passes
        // the null on unchanged.
        return null;
    }

    /// <summary>Whether an icon file exists, probed once per name and cached.</summary>
    private static bool ItemIconExists(string key) =>
        IconProbe.GetOrAdd(key, k => Find("icons", k) is not null);

    /// <summary>Glyphs drawn in place of a resolved icon whose art is not there yet; null means
    /// the module falls back to its base module's glyph.</summary>
    internal static readonly System.Collections.Generic.IReadOnlyDictionary<string, string?> IconFallbacks =
        new System.Collections.Generic.Dictionary<string, string?>(System.StringComparer.Ordinal)
        {
            ["module_sensor_suite"] = "module_survey_scanner",
            ["module_sensor_array"] = "module_survey_scanner",
            ["module_jump_tracker"] = "module_survey_scanner",
            ["module_jump_jammer"] = "module_survey_scanner",
            ["module_intrusion_suite"] = "module_survey_scanner",
            ["module_sensor_filter"] = "module_survey_scanner",
            ["module_scan_baffle"] = "module_technology_adapter",
            ["module_cloak_generator"] = "module_technology_adapter",
            ["module_radiation_shielding"] = "module_technology_adapter",
            ["module_field_hardening"] = "module_technology_adapter",
            ["module_inertial_compensator"] = "module_technology_adapter",
            ["module_storm_baffle"] = "module_technology_adapter",
            ["module_heat_sink"] = "module_technology_adapter",
            ["module_jump_stabilizer"] = "module_technology_adapter",
            ["module_isotope_sieve"] = "module_mining_laser_cx20",
            ["module_volatile_scoop"] = "module_mining_laser_cx20",
            ["module_dust_net"] = "module_mining_laser_cx20",
            ["module_gas_scoop"] = "module_mining_laser_cx20",
            ["module_plasma_collector"] = "module_mining_laser_cx20",
            ["module_shock_sieve"] = "module_mining_laser_cx20",
            ["module_fuel_scoop"] = "module_salvage_scoop",
            ["module_mining_laser_cx30"] = "module_mining_laser_cx20",
            ["module_rock_drill"] = "module_mining_laser_cx20",
            ["module_field_refinery"] = "module_drone_bay",
            ["ammo_cracking_charge"] = "ammo_slug_magazine",
            ["dev_deep_recall_1"] = "dev_integration_1",
            ["mat_nutrient_gel"] = "mat_fertilizer",
            ["mat_graft_culture"] = "grazer_oil",
            ["good_tide_salt"] = "good_saltmarsh_gin",
            ["mat_titanium_bar"] = "titanium_ore",
            ["mat_tungsten_rod"] = "tungsten_ore",
            ["mat_reactor_fuel"] = "uranium_ore",
            ["mat_battery_lithium"] = "lithium_salt",
            ["mat_platinum_foil"] = "platinum_ore",
            ["mat_iridium_bar"] = "iridium_ore",
            ["mat_rare_earth_magnet"] = "rare_earth_ore",
            ["mat_tuned_quartz"] = "singing_quartz",
            ["mat_shiver_coolant"] = "shiver_rock",
            ["mat_ember_charge"] = "ember_salt",
            // Manufactured ship parts.
            ["kit_frame"] = "mat_hull_steel",
            ["kit_plate"] = "mat_aluminium",
            ["kit_systems"] = "mat_copper_wire",
            ["kit_reactor"] = "part_power_cell",
            ["kit_jumpcoil"] = "mat_magnet_alloy",
            // Organic modules.
            ["module_gut_hold"] = null,
            ["module_sense_organ"] = null,
            ["module_grazer_maw"] = null,
            ["module_acid_lance"] = null,
            ["module_thorn_spitter"] = null,
            ["module_thrust_bladder"] = null,
            ["module_carapace_plate"] = null,
            ["module_brine_membrane"] = null,
            ["module_cartilage_bracing"] = null,
            ["module_stinger_battery"] = null,
            // Protocol refits.
            ["module_protocol_laser_turret"] = null,
            ["module_protocol_shield_emitter"] = null,
            ["module_protocol_ion_thruster"] = null,
            ["module_protocol_cargo_pod"] = null,
            ["module_protocol_survey_scanner"] = null,
            ["module_protocol_mining_laser"] = null,
        };

    /// <summary>
    /// Memo of icon-file presence keyed by name, and false answers are kept too. An icon added
    /// mid-session appears only after AddContentRoot or ResetContentRoots clears this memo;
    /// ForgetFound does not clear it. SpecialtyIcon shares the memo.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> IconProbe
        = new(StringComparer.Ordinal);

    /// <summary>Art stand-ins by size-less stem: each module reuses the glyph of its closest root
    /// until a glyph of its own exists. Stand-ins by exact id live in <see cref="StandIns"/>.</summary>
    private static readonly IReadOnlyDictionary<string, string> BorrowedIcons =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["module_guided_missile_launcher_compact"] = "module_guided_missile_launcher",
            ["module_emp_projector_compact"] = "module_emp_projector",
            ["module_translator_mk4"] = "module_translator_mk3",
            ["module_translator_mk1_open"] = "module_translator_mk1",
            ["module_chemosensory_array_mk4"] = "module_translator_mk3",
            ["module_chemosensory_array_mk1_open"] = "module_translator_mk1",
            ["module_passenger_cabin"] = "module_cargo_pod",
            ["module_guest_chamber"] = "module_gut_hold",
            ["module_protocol_passenger_cabin"] = "module_protocol_cargo_pod",
            ["module_cold_pod"] = "module_cargo_pod",
            ["module_brine_cyst"] = "module_gut_hold",
            ["module_protocol_cold_pod"] = "module_protocol_cargo_pod",
            ["module_field_lab"] = "module_survey_scanner",
            ["module_assay_gland"] = "module_sense_organ",
            ["module_protocol_field_lab"] = "module_protocol_survey_scanner",
            ["module_sickbay"] = "module_cargo_pod",
            ["module_suture_gland"] = "module_gut_hold",
            ["module_protocol_sickbay"] = "module_protocol_cargo_pod",
            ["module_containment_pod"] = "module_cargo_pod",
            ["module_holding_cyst"] = "module_gut_hold",
            ["module_protocol_containment_pod"] = "module_protocol_cargo_pod",
            ["module_fuel_tank"] = "module_cargo_pod",
            ["module_sap_bladder"] = "module_gut_hold",
            ["module_protocol_fuel_tank"] = "module_protocol_cargo_pod",
            ["module_reactor"] = "module_technology_adapter",
            ["module_glow_gland"] = "module_gut_hold",
            ["module_protocol_reactor"] = "module_protocol_shield_emitter",
            ["module_fuel_transfer_hose"] = "module_tractor_beam",
            ["module_feeding_tendril"] = "module_gut_hold",
            ["module_protocol_fuel_transfer_hose"] = "module_protocol_cargo_pod",
            ["module_ore_hopper"] = "module_cargo_pod",
            ["module_crop_sac"] = "module_gut_hold",
            ["module_protocol_ore_hopper"] = "module_protocol_cargo_pod",
            ["module_colonist_berth"] = "module_cargo_pod",
            ["module_brood_hold"] = "module_gut_hold",
            ["module_protocol_colonist_berth"] = "module_protocol_cargo_pod",
            ["module_escort_berth"] = "module_drone_bay",
            ["module_brood_berth"] = "module_gut_hold",
            ["module_protocol_escort_berth"] = "module_protocol_cargo_pod",
            ["module_shard_cannon"] = "module_mass_driver",
            ["module_thorn_scatter"] = "module_thorn_spitter",
            ["module_protocol_shard_cannon"] = "module_protocol_laser_turret",
            ["ammo_shard_shells"] = "ammo_slug_magazine",
            ["module_magazine_rack"] = "module_cargo_pod",
            ["module_quiver_sac"] = "module_gut_hold",
            ["module_protocol_magazine_rack"] = "module_protocol_cargo_pod",
            ["ammo_flak_shells"] = "ammo_slug_magazine",
            ["ammo_rocket_pack"] = "ammo_slug_magazine",
            ["ammo_missile_thermal"] = "ammo_slug_magazine",
            ["ammo_missile_radar"] = "ammo_slug_magazine",
            ["ammo_missile_drive"] = "ammo_slug_magazine",
            ["ammo_decoy_thermal"] = "ammo_slug_magazine",
            ["ammo_decoy_radar"] = "ammo_slug_magazine",
            ["ammo_decoy_drive"] = "ammo_slug_magazine",
            ["ammo_decoy_thermal_2"] = "ammo_slug_magazine",
            ["ammo_decoy_radar_2"] = "ammo_slug_magazine",
            ["ammo_decoy_drive_2"] = "ammo_slug_magazine",
            ["ammo_decoy_thermal_3"] = "ammo_slug_magazine",
            ["ammo_decoy_radar_3"] = "ammo_slug_magazine",
            ["ammo_decoy_drive_3"] = "ammo_slug_magazine",
            ["module_interdiction_field"] = "module_shield_emitter",
            ["module_snare_bloom"] = "module_gut_hold",
            ["module_protocol_interdiction_field"] = "module_protocol_shield_emitter",
            ["module_barbed_tendril"] = "module_gut_hold",
            ["module_blinding_spore_pod"] = "module_gut_hold",
            ["module_swarm_launcher"] = "module_gut_hold",
            ["module_corroding_lance"] = "module_acid_lance",
            ["module_maw_crusher"] = "module_thorn_spitter",
            ["module_sighting_lance"] = "module_arc_projector",
            ["module_census_designator"] = "module_arc_projector",
            ["module_interval_battery"] = "module_pulse_laser",
            ["module_proof_missile"] = "module_guided_missile_launcher",
            ["module_shard_screen"] = "module_shield_emitter",
            ["module_drive_dampener"] = "module_tractor_beam",
            ["module_mire_tendril"] = "module_gut_hold",
            ["module_protocol_drive_dampener"] = "module_protocol_shield_emitter",
            ["module_drive_stabiliser"] = "module_emp_shielding",
            ["module_sinew_brace"] = "module_gut_hold",
            ["module_protocol_drive_stabiliser"] = "module_protocol_shield_emitter",
            ["module_survey_scanner_mk2"] = "module_survey_scanner",
            ["module_sense_organ_mk2"] = "module_sense_organ",
            ["module_protocol_survey_scanner_mk2"] = "module_protocol_survey_scanner",
            ["module_cinder_thrower"] = "module_laser_turret",
            ["module_vent_spitter"] = "module_gut_hold",
            ["module_protocol_cinder_thrower"] = "module_protocol_shield_emitter",
            ["module_torpedo_tube"] = "module_mass_driver",
            ["module_protocol_torpedo_tube"] = "module_protocol_shield_emitter",
            ["module_airburst_launcher"] = "module_mass_driver",
            ["module_spore_burst_pod"] = "module_gut_hold",
            ["module_protocol_airburst_launcher"] = "module_protocol_shield_emitter",
            ["module_capacitor_bank"] = "module_technology_adapter",
            ["module_charge_bladder"] = "module_gut_hold",
            ["module_protocol_capacitor_bank"] = "module_protocol_shield_emitter",
            ["module_sun_vane"] = "module_technology_adapter",
            ["module_basking_sail"] = "module_gut_hold",
            ["module_protocol_sun_vane"] = "module_protocol_shield_emitter",
            ["module_mender_cradle"] = "module_technology_adapter",
            ["module_protocol_mender_cradle"] = "module_protocol_shield_emitter",
            ["module_remote_repair_beam"] = "module_tractor_beam",
            ["module_mending_spitter"] = "module_gut_hold",
            ["module_protocol_remote_repair_beam"] = "module_protocol_shield_emitter",
            ["module_brig"] = "module_cargo_pod",
            ["module_cell_cyst"] = "module_gut_hold",
            ["module_protocol_brig"] = "module_protocol_shield_emitter",
            ["module_cargo_scanner"] = "module_survey_scanner",
            ["module_scent_reader"] = "module_sense_organ",
            ["module_protocol_cargo_scanner"] = "module_protocol_survey_scanner",
            ["module_outfit_scanner"] = "module_survey_scanner",
            ["module_protocol_outfit_scanner"] = "module_protocol_survey_scanner",
            ["module_tactical_scanner"] = "module_survey_scanner",
            ["module_protocol_tactical_scanner"] = "module_protocol_survey_scanner",
            ["module_hatch_guard_post"] = "module_technology_adapter",
            ["module_antibody_bloom"] = "module_gut_hold",
            ["module_protocol_hatch_guard_post"] = "module_protocol_shield_emitter",
            ["module_dock_assist"] = "module_afterburner",
            ["module_mooring_tendrils"] = "module_gut_hold",
            ["module_protocol_dock_assist"] = "module_protocol_shield_emitter",
            ["module_false_floor"] = "module_cargo_pod",
            ["module_hidden_crop"] = "module_gut_hold",
            ["module_protocol_false_floor"] = "module_protocol_shield_emitter",
            ["module_vernier_ring"] = "module_afterburner",
            ["module_fin_bud"] = "module_gut_hold",
            ["module_protocol_vernier_ring"] = "module_protocol_shield_emitter",
            ["module_retro_jets"] = "module_afterburner",
            ["module_counter_fin"] = "module_gut_hold",
            ["module_protocol_retro_jets"] = "module_protocol_shield_emitter",
            ["module_surge_drive"] = "module_ion_thruster",
            ["module_pulse_gland"] = "module_gut_hold",
            ["module_protocol_surge_drive"] = "module_protocol_shield_emitter",
            ["module_ore_scoop"] = "module_salvage_scoop",
            ["module_gleaning_maw"] = "module_gut_hold",
            ["module_protocol_ore_scoop"] = "module_protocol_cargo_pod",
            ["ammo_orebuster_slugs"] = "ammo_slug_magazine",
            ["ammo_orebuster_rockets"] = "ammo_slug_magazine",
            ["module_chain_drive"] = "module_long_jump_drive",
            ["module_armour_coating"] = "module_armour_plating",
            ["module_lacquer_gland"] = "module_gut_hold",
            ["module_protocol_armour_coating"] = "module_protocol_shield_emitter",
            ["module_light_long"] = "module_survey_scanner",
            ["module_light_wide"] = "module_survey_scanner",
            ["module_light_360"] = "module_survey_scanner",
            ["module_lantern_gland"] = "module_gut_hold",
            ["module_lantern_flood"] = "module_gut_hold",
            ["module_lantern_ring"] = "module_gut_hold",
            ["module_protocol_light_long"] = "module_protocol_survey_scanner",
            ["module_protocol_light_wide"] = "module_protocol_survey_scanner",
            ["module_protocol_light_360"] = "module_protocol_survey_scanner",
        };

    /// <summary>Kit glyphs by item id prefix.</summary>
    private static readonly IReadOnlyDictionary<string, string> KitIcons =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kit.frame_"] = "kit_frame",
            ["kit.plate_"] = "kit_plate",
            ["kit.systems_"] = "kit_systems",
            ["kit.reactor_"] = "kit_reactor",
            ["kit.jumpcoil_"] = "kit_jumpcoil",
            ["kit.construction_drones"] = "kit_systems",
        };

    /// <summary>Stand-ins by exact item id, used when the item's own stem has no glyph.</summary>
    private static readonly IReadOnlyDictionary<string, string> StandIns =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kit.light_drone"] = "module_survey_scanner",
            ["mat.drift_alloy"] = "mat_magnet_alloy",
            ["part.drive_core"] = "part_power_cell",
            ["mat.amber_resin"] = "mat_graft_culture",
            ["core:module/drift_frame_drone_bay_l"] = "module_drone_bay",
            ["core:module/drift_frame_drone_bay_xl"] = "module_drone_bay",
            ["core:module/drift_railed_mass_driver_xl"] = "module_mass_driver",
            ["core:module/drift_railed_mass_driver_xxl"] = "module_mass_driver",
            ["ammo.torpedo"] = "ammo_slug_magazine",
            ["ammo.airburst_round"] = "ammo_slug_magazine",
            ["ammo.assault_kit_1"] = "ammo_slug_magazine",
            ["ammo.assault_kit_2"] = "ammo_slug_magazine",
            ["ammo.assault_kit_3"] = "ammo_slug_magazine",
            ["ammo.dissolving_charge"] = "ammo_cracking_charge",
            ["core:craft/salvage_drone_m"] = "craft_salvage_drone",
            ["core:craft/salvage_drone_l"] = "craft_salvage_drone",
            ["item.throat_anchor"] = "kit_control_mast",
            ["ammo.exploit_chip_t2"] = "part_blank_cartridge",
            ["ammo.exploit_chip_t3"] = "part_blank_cartridge",
            ["ammo.exploit_chip_t4"] = "part_blank_cartridge",
            ["core:module/firewall_node_s"] = "module_technology_adapter",
            ["core:module/firewall_node_m"] = "module_technology_adapter",
            ["core:module/firewall_node_l"] = "module_technology_adapter",
            ["core:module/firewall_node_xl"] = "module_technology_adapter",
            ["aug.intrusion_interface_a1"] = "aug_survey_interface_a1",
            // Interface levels ride their family's level-1 glyph.
            ["aug.survey_interface_a2"] = "aug_survey_interface_a1",
            ["aug.survey_interface_a3"] = "aug_survey_interface_a1",
            ["aug.survey_interface_a4"] = "aug_survey_interface_a1",
            ["aug.extraction_interface_a2"] = "aug_extraction_interface_a1",
            ["aug.extraction_interface_a3"] = "aug_extraction_interface_a1",
            ["aug.extraction_interface_a4"] = "aug_extraction_interface_a1",
            ["aug.fabrication_interface_a2"] = "aug_fabrication_interface_a1",
            ["aug.fabrication_interface_a3"] = "aug_fabrication_interface_a1",
            ["aug.fabrication_interface_a4"] = "aug_fabrication_interface_a1",
            ["aug.tactical_interface_a2"] = "aug_tactical_interface_a1",
            ["aug.tactical_interface_a3"] = "aug_tactical_interface_a1",
            ["aug.tactical_interface_a4"] = "aug_tactical_interface_a1",
            ["aug.fleet_interface_a2"] = "aug_fleet_interface_a1",
            ["aug.fleet_interface_a3"] = "aug_fleet_interface_a1",
            ["aug.fleet_interface_a4"] = "aug_fleet_interface_a1",
            ["aug.intrusion_interface_a2"] = "aug_survey_interface_a1",
            ["aug.intrusion_interface_a3"] = "aug_survey_interface_a1",
            ["aug.intrusion_interface_a4"] = "aug_survey_interface_a1",
            ["good.tick_hooks"] = "good_grazer_sample",
            ["good.moth_dust"] = "grazer_oil",
            ["good.scrawl_ink"] = "good_unscreened_cultures",
            ["good.lattice_node"] = "part_blank_cartridge",
            ["good.veil_membrane"] = "mat_graft_culture",
            ["good.weaver_silk"] = "mat_graft_culture",
            ["good.maw_bile"] = "good_unscreened_cultures",
            ["good.swimmer_fin_ray"] = "good_grazer_sample",
            ["good.mirror_scale"] = "archive_glass",
            ["good.throat_tooth"] = "good_grazer_sample",
            ["good.breaker_core"] = "part_blank_cartridge",
            ["data.lifted_records"] = "part_blank_cartridge",
            ["data.hauler_manifests"] = "part_blank_cartridge",
            ["data.vault_transcripts"] = "part_blank_cartridge",
            ["core:craft/throat_probe"] = "craft_combat_drone",
            ["core:module/drone_scoop_m"] = "module_drone_scoop",
            ["core:module/drone_scoop_l"] = "module_drone_scoop",
            ["keep.personal_effect"] = "good_household_goods",
            ["keep.petition"] = "good_data_cartridges",
            ["keep.seed_shell"] = "good_seed_stock",
            ["keep.exile"] = "good_household_goods",
            ["keep.tool_animal"] = "good_grazer_sample",
            ["keep.reef_dead"] = "mat_graft_culture",
            ["keep.sour_sample"] = "good_unscreened_cultures",
            ["keep.winter_stores"] = "good_food",
            ["keep.graft_voucher"] = "good_data_cartridges",
            ["keep.commissioner_record"] = "archive_glass",
            ["keep.sealed_vial"] = "good_unscreened_cultures",
            ["keep.unshared_vial"] = "good_unscreened_cultures",
            ["mat.grazer_gland"] = "good_grazer_sample",
            ["keep.lantern_cargo"] = "good_unscreened_cultures",
            ["keep.unsated_sac"] = "good_unscreened_cultures",
            ["keep.unsated_rib"] = "good_grazer_sample",
            ["mission.archive_text"] = "good_data_cartridges",
            ["good.black_clinic_implants"] = "aug_survey_interface_a1",
            ["good.stray_fork_cores"] = "part_blank_cartridge",
            ["good.memory_brine"] = "good_unscreened_cultures",
            ["keep.unmarked_box"] = "good_household_goods",
            ["mission.depot_kit"] = "module_fuel_tank",
            ["object.fuel_depot"] = "module_fuel_tank",
            ["mission.pump_assemblies"] = "good_machine_parts",
            ["mat.ash_ceramic"] = "mat_hull_steel", ["mat.cryo_gel"] = "mat_shiver_coolant", ["mat.dense_foil"] = "mat_platinum_foil",
            ["mat.glow_cell"] = "part_power_cell", ["mat.heavy_plate"] = "mat_steel", ["mat.isotope_cell"] = "mat_reactor_fuel",
            ["mat.lattice_coil"] = "mat_copper_wire", ["mat.pearl_glass"] = "mat_glass", ["mat.plasma_bottle"] = "mat_battery_lithium",
            ["mat.relic_weave"] = "mat_carbon_fibre", ["mat.seam_stabilizer"] = "mat_rare_earth_magnet", ["mat.soot_weave"] = "mat_carbon_fibre",
            ["mat.time_crystal_core"] = "mat_tuned_quartz",
            ["good.lure_gland"] = "good_grazer_sample", ["good.bone_glass"] = "archive_glass", ["good.brood_sac"] = "mat_graft_culture",
            ["good.tun_seed"] = "good_seed_stock", ["good.singing_glass"] = "archive_glass", ["good.leviathan_tallow"] = "mat_graft_culture",
            ["data.biology"] = "good_data_cartridges", ["data.exotic"] = "good_data_cartridges", ["data.machine"] = "good_data_cartridges",
            ["data.materials"] = "good_data_cartridges", ["data.biology_first"] = "good_data_cartridges", ["data.exotic_first"] = "good_data_cartridges",
            ["data.machine_first"] = "good_data_cartridges", ["data.materials_first"] = "good_data_cartridges",
            ["aug.crew_implant"] = "aug_translator_implant_a1",
            ["bio.thick_carapace"] = "mat_graft_culture", ["bio.long_sinew"] = "mat_graft_culture", ["bio.deep_lung"] = "mat_graft_culture",
            ["bio.hunger_glands"] = "mat_graft_culture", ["blight.canister"] = "part_greenhouse_canister",
        };

    /// <summary>Bespoke glyphs the shipped names don't reach, used when the file exists.</summary>
    internal static readonly IReadOnlyDictionary<string, string> LandedIcons =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["singular.quark_matter"] = "icon_quark_matter", ["relic.old_maker_alloy"] = "icon_shell_rib_alloy",
            ["exotic.dimensional_tear"] = "icon_dimensional_tear",
            ["exotic.echo_field_light"] = "icon_echo_field_light",
            ["kit.light_drone"] = "module_light_drone",
            ["core:module/lantern_gland_s"] = "module_light_lantern_gland",
            ["core:module/lantern_flood_s"] = "module_light_lantern_gland",
            ["core:module/lantern_ring_s"] = "module_light_lantern_gland",
            ["exotic.singing_glass"] = "icon_singing_glass_resonance",
            ["exotic.sentient_nebula"] = "icon_sentient_nebula_answer",
            ["exotic.pulsating_variable"] = "icon_pulsating_variable",
            ["ammo.exploit_chip_t2"] = "ammo_exploit_chip",
            ["ammo.exploit_chip_t3"] = "ammo_exploit_chip",
            ["ammo.exploit_chip_t4"] = "ammo_exploit_chip",
        };

    /// <summary>
    /// Strips one trailing size tag: _s, _m, _l, _xl, _xxl, or "lj"/"cd" followed by a single
    /// digit. "module_long_jump_drive_lj2" becomes "module_long_jump_drive"; only the last tag is
    /// removed.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SizeSuffix =
        new(@"_(s|m|l|xl|xxl|lj[0-9]|cd[0-9])$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Planet surface textures keyed by ore.</summary>
    public static readonly IReadOnlyList<OreArt> OreTextures = new OreArt[]
    {
        new("iron", OreType.Iron, "iron", 0.22f),
        new("nickel_iron", OreType.NickelIron, "nickel_iron", 0.38f),
        new("copper", OreType.Copper, "copper", 0.16f),
        new("water_ice", OreType.WaterIce, "water_ice", 0.40f),
        new("bauxite", OreType.Bauxite, "bauxite", 0.20f),
        new("silica_sand", OreType.SilicaSand, "silica_sand", 0.34f),
        new("carbon_rock", OreType.CarbonRock, "carbon_rock", 0.07f),
        new("nitrogen_ice", OreType.NitrogenIce, "nitrogen_ice", 0.42f),
        new("sulphur", OreType.Sulphur, "sulphur", 0.34f),
        new("phosphate_rock", OreType.PhosphateRock, "phosphate_rock", 0.24f),
        new("titanium", OreType.Titanium, "titanium", 0.26f),
        new("cobalt", OreType.Cobalt, "cobalt", 0.18f),
        new("tungsten", OreType.Tungsten, "tungsten", 0.15f),
        new("uranium", OreType.Uranium, "uranium", 0.15f),
        new("platinum", OreType.Platinum, "platinum", 0.34f),
        new("iridium", OreType.Iridium, "iridium", 0.24f),
        new("rare_earth", OreType.RareEarth, "rare_earth", 0.18f),
        new("singing_quartz", OreType.SingingQuartz, "singing_quartz", 0.38f),
        new("shiver_rock", OreType.ShiverRock, "shiver_rock", 0.20f),
        new("ember_salt", OreType.EmberSalt, "ember_salt", 0.26f),
        new("lithium_salt", OreType.LithiumSalt, "silica_sand", 0.38f),
    };

    /// <summary>
    /// Returns the first entry whose Ore matches, or null when the ore has no row.
    /// </summary>
    public static OreArt? OreTexture(So.Sim.Mining.OreType ore) => OreTextures.FirstOrDefault(o => o.Ore == ore);

    /// <summary>The planet-map name for a body, or null when there is no map (the caller then
    /// draws its own stand-in body).</summary>
    public static string? PlanetMapFor(string bodyName)
        => SolMapSet.Contains(bodyName) ? "sol_" + bodyName.ToLowerInvariant() : null;

    /// <summary>Sol's named bodies with shipped planet maps.</summary>
    public static readonly IReadOnlyList<string> SolMapBodies =
        ["Mercury", "Venus", "Luna", "Mars", "Phobos", "Deimos", "Ceres",
         "Jupiter", "Io", "Europa", "Ganymede", "Callisto", "Saturn", "Titan",
         "Uranus", "Neptune", "Triton", "Pluto", "Charon", "Enceladus", "Iapetus"];

    /// <summary>
    /// Case-sensitive, so "Mars" maps to "sol_mars" while "mars" gets null.
    /// </summary>
    private static readonly HashSet<string> SolMapSet = new(SolMapBodies, StringComparer.Ordinal);

    /// <summary>
    /// Memo for FirstFound, keyed "kind/name", holding misses as well as hits.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Exists = new(StringComparer.Ordinal);

    /// <summary>The first of <paramref name="names"/> with shipped art — names are file stems and a file's
    /// presence is its authorisation. Null when none exists; every caller falls back to something
    /// of its own. Memoised per (kind, name).</summary>
    public static string? FirstFound(string kind, params IEnumerable<string> names)
    {
        // Names are tried in the caller's order and the first with a file wins, so callers list
        // their preferred names first.
        foreach (var name in names)
        {
            // Null and empty names are skipped rather than probed, so callers can pass optional
            // candidates without checking them.
            if (name is not { Length: > 0 }) continue;
            // Only the first probe for each kind and name reaches Find; later calls read the memo.
            // The '/' in the key keeps kinds apart, so "icons/x" and "portraits/x" are cached
            // separately.
            if (Exists.GetOrAdd(kind + "/" + name, _ => Find(kind, name) != null))
                return name;
        }
        // Null when no name has a file; the memo still records each miss.
        return null;
    }

    /// <summary>Drop memoised presence checks. Only for art changes while the game stays open;
    /// normal play never needs it.</summary>
    public static void ForgetFound()
    {
        // Clears Exists and the face pools but not IconProbe, so item icons probed earlier keep
        // their cached answers.
        Exists.Clear();
        _facePools = null;
    }

    /// <summary>Snake_cases a display name: lowercase, runs of anything else collapsed to one '_',
    /// leading and trailing '_' trimmed. <c>Curator-Adjacent Lab</c> → <c>curator_adjacent_lab</c>,
    /// <c>Glints</c> → <c>glints</c>.</summary>
    public static string Snake(string text)
    {
        // The extra capacity allows a few inserted underscores without growing the builder.
        var sb = new System.Text.StringBuilder(text.Length + 8);
        for (var i = 0; i < text.Length; i++)
        {
            // Underscores are inserted only where a lowercase letter is followed by an uppercase
            // one, so acronyms stay joined: "HTTPServer" becomes "httpserver".
            var c = text[i];
            // camelCase boundary: ResonanceAssist → resonance_assist
            if (char.IsUpper(c) && i > 0 && char.IsLower(text[i - 1])) sb.Append('_');
            // Letters and digits, Unicode ones included, are kept and lowercased by invariant
            // rules; every other character becomes '_'.
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        }
        // Collapses runs of '_' left by spaces, punctuation and inserted boundaries, then trims
        // both ends. "Curator-Adjacent Lab" passes through "curator_adjacent_lab" unchanged here,
        // and text with no letters or digits yields "".
        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
    }

    /// <summary>A station's picture names: its own named picture first, then its model keys.</summary>
    public static IEnumerable<string> StationPictures(string bodyName, params IEnumerable<string> modelKeys)
    {
        // Only a trailing " Station", leading space included, is removed. "Old Dock Station" gives
        // "station_old_dock", while a name that is just "Station" stays whole and gives
        // "station_station".
        string named = bodyName.EndsWith(" Station", StringComparison.Ordinal)
            ? bodyName[..^" Station".Length] : bodyName;
        // A body name of exactly " Station" leaves nothing, so only the model keys are yielded.
        if (named.Length > 0) yield return "station_" + Snake(named);
        foreach (var key in modelKeys)
            yield return key;
    }

    /// <summary>A world's picture names: people+stage+group, then people+stage, then group, then
    /// the caller's own names.</summary>
    public static IEnumerable<string> WorldPictures(WorldPictureKey key, IEnumerable<string> today)
    {
        // Both people and stage must be non-empty for the people-specific names; otherwise only
        // the group name and the caller's names are offered.
        if (key is { People: { Length: > 0 } people, Stage: { Length: > 0 } stage })
        {
            // Example: people "ossari", stage "o2" and group "wet" yield "world_ossari_o2_wet",
            // "world_ossari_o2", "world_wet", then the caller's names. FirstFound takes the first
            // of these that is drawn.
            if (key.Group is { Length: > 0 } g) yield return $"world_{people}_{stage}_{g}";
            yield return "world_" + people + "_" + stage;
        }
        if (key.Group is { Length: > 0 } group) yield return "world_" + group;
        // The iterator is lazy, so FirstFound stops reading at the first hit and never enumerates
        // the caller's names after it.
        foreach (var d in today) yield return d;
    }

    /// <summary>The picture group of a planet class, or null.</summary>
    public static string? WorldGroup(PlanetClass cls) => cls switch
    {
        PlanetClass.Rock or PlanetClass.Iron
            or PlanetClass.Barren => "rocky",
        PlanetClass.Desert => "desert",
        PlanetClass.Ice => "icy",
        PlanetClass.Ocean => "wet",
        PlanetClass.Garden => "deck",
        PlanetClass.Lava => "lava",
        PlanetClass.Giant or PlanetClass.HotGiant or PlanetClass.MiniNeptune or PlanetClass.WarmGiant
            or PlanetClass.ColdGiant or PlanetClass.IceGiant => "giant",
        _ => null,
    };

    /// <summary>A holder name's people band (<c>world_&lt;people&gt;_…</c>) — null keeps the generic
    /// ladder.</summary>
    public static string? WorldPeople(string? holder) => (holder ?? "").ToLowerInvariant() is { Length: > 0 } h
        ? h is "ai" || h.Contains("calcine", StringComparison.Ordinal)
              || h.Contains("artificial", StringComparison.Ordinal) ? "calcine"
        : h.Contains("ossari", StringComparison.Ordinal) || h.Contains("organic", StringComparison.Ordinal) ? "ossari"
        : h == "sol" ? "sol"
        : null : null;

    /// <summary>The stage word of a people's world at <paramref name="tier"/>, else null.</summary>
    public static string? WorldStage(string? people, ColonyTierCode tier) => people is null || tier == ColonyTierCode.None ? null
        : (people, tier) switch
        {
            ("calcine", ColonyTierCode.Outpost) => "c1",
            ("calcine", _) => "c2",
            ("ossari", ColonyTierCode.Outpost) => "o1",
            ("ossari", ColonyTierCode.Colony) => "o2",
            ("ossari", _) => "o3",
            ("sol", ColonyTierCode.Town) => "s2",
            ("sol", _) => "s1",
            _ => null,
        };

    /// <summary>An NPC role's portrait bank for a faction, or null when the faction has none.</summary>
    public static string? RolePortrait(string role, string? faction)
    {
        // Hush and Glints always get their species picture, whatever the role, without the
        // PortraitFactions check below.
        if (faction == "hush") return "species_hush";
        if (faction == "glints") return "species_glints";
        // Pirate and rebel factions share the tithers and independent banks; a null or empty
        // faction gives no bank.
        string? bank = faction switch
        {
            "pirate" => "tithers",
            "rebel" => "independent",
            "" or null => null,
            _ => faction,
        };
        // The mapped bank must be in PortraitFactions, so unknown factions get null. ("clerk",
        // "pirate") gives "clerk_tithers" and ("clerk", "rebel") gives "clerk_independent".
        return bank != null && PortraitFactions.Contains(bank) ? role + "_" + bank : null;
    }

    /// <summary>FNV-1a over the characters of <paramref name="text"/> — stable across processes.</summary>
    public static uint StableHash(string text)
    {
        // FNV-1a is applied per UTF-16 char, not per byte. Unlike string.GetHashCode, which .NET
        // randomises per process, the result is the same on every run, so a place keeps its
        // portrait between sessions.
        uint h = 2166136261u;
        // uint multiplication wraps silently in the default unchecked context, which the hash
        // depends on.
        foreach (var ch in text) { h = (h ^ ch) * 16777619u; }
        return h;
    }

    /// <summary>A role portrait picked per place from its numbered variants, falling back to the
    /// plain portrait.</summary>
    public static string? RolePortrait(string role, string? faction, string? place)
    {
        // A null bank covers unknown factions. The hush and glints banks have no RoleFaces entry,
        // so they go straight to FirstFound.
        var bank = RolePortrait(role, faction);
        if (bank == null) return null;
        // With no place, no count entry or a single variant, the plain bank name is the only
        // candidate.
        if (place is not { Length: > 0 } || !RoleFaces.TryGetValue(bank, out var count) || count < 2)
            return FirstFound("portraits", [bank]);
        // Example: "missions_sol" has 5 variants, so a place hashing to 13 gives pick 3 and the
        // name "missions_sol_4". The plain bank counts as variant 1, so numbered files start at
        // _2.
        int pick = (int)(StableHash(place) % (uint)count);
        // A pick of 0 means the plain name. Any other pick tries the numbered name first, with the
        // plain name behind it for when that file is absent.
        return FirstFound("portraits", [pick == 0 ? bank : $"{bank}_{pick + 1}", bank]);
    }

    /// <summary>Every portrait name a role can draw, over all factions.</summary>
    public static IEnumerable<string> AllRoleFaces(string role) =>
        PortraitFactions.Select(f => RolePortrait(role, f)).OfType<string>()
            .SelectMany(bank => Enumerable.Range(1, RoleFaces.GetValueOrDefault(bank, 1))
                .Select(i => i == 1 ? bank : $"{bank}_{i}"));

    /// <summary>A pilot portrait for an NPC ship, picked per ship from the role's bank.</summary>
    public static string? PilotPortrait(NpcRoleCode role, string? faction, uint shipId)
    {
        // Navy pilots split by faction; any faction outside the listed ones, null included, uses
        // the Sol patrol bank.
        string? bank = role switch
        {
            NpcRoleCode.Freighter => "pilot_hauler",
            NpcRoleCode.Miner => "pilot_miner",
            NpcRoleCode.Salvager => "pilot_salvager",
            NpcRoleCode.Pirate => "pilot_pirate",
            NpcRoleCode.Navy => faction switch
            {
                "tithers" or "pirate" => "pilot_pirate",
                "league" => "pilot_patrol_league",
                "independent" or "rebel" => "pilot_patrol_independent",
                _ => "pilot_patrol_sol",
            },
            _ => null,
        };
        // The bank also needs a PilotFaces count; roles outside the switch give null.
        if (bank == null || !PilotFaces.TryGetValue(bank, out var count)) return null;
        // The ship id is hashed as invariant decimal text, giving n from 1 to count. For
        // pilot_hauler, with a count of 3, that is pilot_hauler_1 to pilot_hauler_3.
        int n = (int)(StableHash(shipId.ToString(System.Globalization.CultureInfo.InvariantCulture)) % (uint)count) + 1;
        // If that variant has no file, "_1" is tried; unlike role banks, pilot banks have no
        // unnumbered name.
        return FirstFound("portraits", [$"{bank}_{n}", bank + "_1"]);
    }

    /// <summary>Every pilot portrait name.</summary>
    public static IEnumerable<string> AllPilotFaces() =>
        PilotFaces.SelectMany(kv => Enumerable.Range(1, kv.Value).Select(i => $"{kv.Key}_{i}"));

    /// <summary>The face pool people for a faction, else the hull's family.</summary>
    public static string? FacePeople(string? faction, string? hull) => faction switch
    {
        "pirate" => "tithers",
        "rebel" => "independent",
        not null when FacePeoples.Contains(faction) => faction,
        _ => FamilyOfHull(hull),
    };

    /// <summary>
    /// Maps a display name to its owner and captain portrait file names.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Owner, string Captain)> CelebrityPortraits =
        new System.Collections.Generic.Dictionary<string, (string Owner, string Captain)>(StringComparer.Ordinal)
        {
            ["Gilded Heron"] = ("celebrity_gilded_heron_owner", "celebrity_gilded_heron_captain"),
        };

    /// <summary>
    /// The banks RolePortrait accepts and AllRoleFaces enumerates. "pirate" and "rebel" are absent
    /// because RolePortrait maps them to other banks first.
    /// </summary>
    public static readonly IReadOnlyList<string> PortraitFactions =
        ["sol", "league", "independent", "tithers", "ai", "organic"];

    /// <summary>How many numbered variants each role portrait bank has.</summary>
    public static readonly IReadOnlyDictionary<string, int> RoleFaces =
        new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["missions_sol"] = 5,
            ["missions_league"] = 5,
            ["missions_independent"] = 4,
            ["missions_tithers"] = 4,
            ["clerk_sol"] = 4,
            ["clerk_league"] = 4,
        };

    /// <summary>
    /// Variant counts per pilot bank. Names run from _1 to the count, as AllPilotFaces lists them,
    /// so a count of 1 means only "_1".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> PilotFaces =
        new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["pilot_hauler"] = 3,
            ["pilot_miner"] = 3,
            ["pilot_salvager"] = 2,
            ["pilot_pirate"] = 3,
            ["pilot_patrol_sol"] = 2,
            ["pilot_patrol_league"] = 2,
            ["pilot_patrol_independent"] = 1,
        };

    /// <summary>Peoples with face pools of their own.</summary>
    public static readonly IReadOnlyList<string> FacePeoples =
        ["sol", "league", "independent", "tithers", "ai", "organic", "glints", "hush", "abyssal", "raptor"];

    /// <summary>
    /// The role words produced by FaceRole and CrewFaceRole; face pool names place them after the
    /// people word.
    /// </summary>
    public static readonly IReadOnlyList<string> FaceRoles =
        ["hauler", "miner", "salvager", "pirate", "patrol", "trader"];

    /// <summary>
    /// Peoples recognised as a hull's leading word by FamilyOfHull, and checked by SpeciesPortrait
    /// and SitePicture.
    /// </summary>
    public static readonly IReadOnlyList<string> Families =
        ["glints", "hush", "abyssal", "raptor", "organic", "tithers", "ai"];

    /// <summary>Face file names: face_&lt;people&gt;_&lt;role&gt;[_&lt;sex&gt;]_&lt;n&gt;.</summary>
    private static readonly System.Text.RegularExpressions.Regex FaceName = new(
        @"^(face_[a-z0-9-]+_[a-z]+(?:_[fm])?)_(\d+)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Per-pool memo of the face picked for each key.</summary>
    private static readonly ConditionalWeakTable<string[], ConcurrentDictionary<string, string>>
        FacePicks = new();

    /// <summary>Face files grouped by pool (face_&lt;people&gt;_&lt;role&gt;[_&lt;sex&gt;]), each pool
    /// ordered by its number.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string[]> FacePoolsOf(
        System.Collections.Generic.IEnumerable<string> names)
        => names.Distinct(StringComparer.Ordinal)
            .Select(n => (n, m: FaceName.Match(n))).Where(x => x.m.Success)
            .GroupBy(x => x.m.Groups[1].Value, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.m.Groups[2].Value.TrimStart('0').Length)
                .ThenBy(x => x.m.Groups[2].Value.TrimStart('0'), StringComparer.Ordinal)
                .ThenBy(x => x.n, StringComparer.Ordinal).Select(x => x.n).ToArray(), StringComparer.Ordinal);

    /// <summary>
    /// Built on first read from every face file under all roots. Names are grouped by the part
    /// before the final number and ordered numerically, so "_2" precedes "_10", and "_007" ties
    /// with "_7" until the full name breaks the tie. Two threads reading at once may both build it,
    /// and the later assignment stands.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string[]> FacePools
        => _facePools ?? (_facePools = FacePoolsOf(FaceFiles(AssetRoot, RepoRoot)));

    /// <summary>Memo for <see cref="FacePools"/>; cleared by <see cref="ForgetFound"/> after edits.</summary>
    private static volatile System.Collections.Generic.IReadOnlyDictionary<string, string[]>? _facePools;

    /// <summary>Every shipped face file — live roots and the runtime root first, then the repo.</summary>
    private static System.Collections.Generic.IEnumerable<string> FaceFiles(
        string? assetRoot, string? repoRoot)
    {
        // Live roots and shipped art are scanned only when an asset root is set, matching Find's
        // order.
        if (assetRoot is not null)
        {
            foreach (var liveRoot in _liveRoots)
                foreach (var live in FaceStems(Path.Combine(liveRoot, "assets", "art", "portraits"), ".dds"))
                    yield return live;
            foreach (var dds in FaceStems(Path.Combine(assetRoot, "assets", "art", "portraits"), ".dds"))
                yield return dds;
        }
        // With no repository, enumeration ends after the shipped art.
        if (repoRoot is null) yield break;
        var local = Path.Combine(repoRoot, "assets_local");
        // Compressed originals first, then the source PNGs.
        foreach (var c in FaceStems(Path.Combine(local, "compressed_art", "portraits"), ".dds")) yield return c;
        // Source PNG folders come after the compressed files. Stems repeated across roots are
        // merged by FacePoolsOf's Distinct, because pools hold names and Find chooses the actual
        // file later.
        foreach (var folder in So.Assets.ArtMaps.ResolveSourceFolders(local, "portraits"))
            foreach (var png in FaceStems(Path.Combine(local, folder.Replace('/', Path.DirectorySeparatorChar)), ".png"))
                yield return png;
    }

    /// <summary>The face file stems in a folder, or none when the folder is missing.</summary>
    internal static IEnumerable<string> FaceStems(string dir, string ext) =>
        Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "face_*" + ext).Select(f => Path.GetFileNameWithoutExtension(f)).OfType<string>()
            : Array.Empty<string>();

    /// <summary>A tint drawn from the first palette colour, lifted towards light grey.</summary>
    public static uint SpeciesTint(IReadOnlyList<uint> palette)
    {
        // An empty palette means plain white, with no tint.
        if (palette.Count == 0) return White;
        uint first = palette[0];
        // Channels are read as 0xRRGGBB from the low 24 bits; the top byte is ignored.
        float r = (first >> 16) & 255u, g = (first >> 8) & 255u, b = first & 255u;
        // The floor of 1 avoids dividing by zero for black, which then gives 140 in every channel.
        float max = MathF.Max(1f, MathF.Max(r, MathF.Max(g, b)));
        // The brightest channel maps to 140.25 + 114.75 = 255 and a zero channel to 140, so every
        // tint stays light while keeping the palette's channel ratios. Example: 0x204080 gives r
        // 169, g 198 and b 255.
        uint Mix(float v) => (uint)Math.Clamp(MathF.Round(140.25f + v / max * 255f * 0.45f), 0f, 255f);
        // Red goes to the low byte and blue to bits 16–23, the reverse of the input layout, with
        // alpha fixed at 255; the example packs to 0xFFFFC6A9.
        return Mix(r) | Mix(g) << 8 | Mix(b) << 16 | 0xFF000000u;
    }

    /// <summary>
    /// Ship ids become invariant decimal text keys, so a ship draws the same face as the string key
    /// of its digits would.
    /// </summary>
    public static string? PoolFace(string? people, string? role, uint shipId, char sex = 'n')
        => PoolFace(people, role, shipId.ToString(System.Globalization.CultureInfo.InvariantCulture), sex);

    /// <summary>A stable face from the first non-empty pool of <see cref="FaceChain"/>.</summary>
    public static string? PoolFace(string? people, string? role, string key, char sex = 'n')
    {
        // Without people or role there is no chain to walk.
        if (people == null || role == null) return null;
        // Read once, so every chain step sees the same snapshot even if the memo is dropped in the
        // meantime.
        var pools = FacePools;
        foreach (var face in FaceChain(people, role, sex))
        {
            // A "_*" entry stands for both sexes of that stem together.
            if (face.EndsWith("_*", StringComparison.Ordinal))
            {
                // Any-sex wildcard: the _f and _m pools joined.
                var stem = face[..^2];
                var fvar = pools.GetValueOrDefault(stem + "_f") ?? [];
                var mvar = pools.GetValueOrDefault(stem + "_m") ?? [];
                // A new array is built on every call, so PickFace's per-pool memo never hits for
                // it. The choice is still stable because FaceScore depends only on the key and the
                // file names.
                var joint = new string[fvar.Length + mvar.Length];
                var jn = 0;
                fvar.CopyTo(joint.AsSpan(jn)); jn += fvar.Length;
                mvar.CopyTo(joint.AsSpan(jn)); jn += mvar.Length;
                // When neither sex pool exists, the walk moves on to the next chain entry.
                if (joint.Length == 0) continue;
                return PickFace(joint, key);
            }
            // Empty or absent pools are skipped the same way.
            if (pools.TryGetValue(face, out var pool) && pool.Length > 0)
                return PickFace(pool, key);
        }
        return null;
    }

    /// <summary>The pool keys tried for one role at one sex, in order: the role's own pool, then
    /// the people's "any" pool.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> FaceChain(string people, string role, char sex)
    {
        // Example: people "sol", role "miner" and sex 'n' give face_sol_miner, face_sol_miner_*,
        // face_sol_any, face_sol_any_*.
        var special = "face_" + people + "_" + role;
        var walk = "face_" + people + "_any";
        // With a known sex, only that sex's pools and the unsexed pools are tried, never the other
        // sex: 'f' gives face_sol_miner_f, face_sol_miner, face_sol_any_f, face_sol_any. Any other
        // char puts the unsexed pool before the joined _f/_m pool. When the role is "any", the
        // role pool and the "any" pool coincide, so only the walk entries are listed.
        return (sex is 'f' or 'm') switch
        {
            true when role is "any" => [walk + "_" + sex, walk],
            true => [special + "_" + sex, special, walk + "_" + sex, walk],
            false when role is "any" => [walk, walk + "_*"],
            _ => [special, special + "_*", walk, walk + "_*"],
        };
    }

    /// <summary>One arbitrary but stable face for a key from <paramref name="pool"/>: the highest
    /// <see cref="FaceScore"/>, ties to the ordinal-first name.</summary>
    public static string PickFace(string[] pool, string key)
    {
        // A one-face pool needs no scoring or memo.
        if (pool.Length == 1) return pool[0];
        // ConditionalWeakTable: the cache stops pinning pools that have since been dropped.
        var cache = FacePicks.GetOrCreateValue(pool);
        if (cache.TryGetValue(key, out var remembered)) return remembered;
        // The highest score wins, with ties going to the ordinal-smaller name, so the result does
        // not depend on pool order. Adding a face to a pool changes only the keys for which the
        // new face scores higher than their old best.
        var best = pool[0];
        var score = FaceScore(key, best);
        for (var i = 1; i < pool.Length; i++)
        {
            var s = FaceScore(key, pool[i]);
            if (s > score || (s == score && string.CompareOrdinal(pool[i], best) < 0))
            { best = pool[i]; score = s; }
        }
        // The memo is capped at 8192 keys per pool. Keys beyond that are scored on every call but
        // still get the same answer.
        if (cache.Count < 8192) cache[key] = best;
        return best;
    }

    /// <summary>FNV-1a over key, a separator byte, then the file name, followed by the splitmix64
    /// finaliser so the low bits are well mixed.</summary>
    public static ulong FaceScore(string key, string file)
    {
        // 64-bit FNV-1a offset basis and prime, applied per UTF-16 char.
        ulong h = 14695981039346656037UL;
        foreach (var ch in key) { h = (h ^ ch) * 1099511628211UL; }
        h = (h ^ 0x1F) * 1099511628211UL;  // separator keeps (key,file) splits from colliding
        foreach (var ch in file) { h = (h ^ ch) * 1099511628211UL; }
        // These finaliser steps spread every input bit across the result, so the ranking between
        // faces is not decided mainly by the last characters hashed.
        h += 0x9E3779B97F4A7C15UL;
        h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
        h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
        return h ^ (h >> 31);
    }

    /// <summary>The face pool people of a biology ("bio-&lt;biology&gt;").</summary>
    public static string BioPeople(Biology biology) => "bio-" + biology.ToString().ToLowerInvariant();

    /// <summary>The face pool people of a library species — showcases have their own.</summary>
    public static string SpeciesPeople(HistorySpecies species) => species.Showcase > 0
        ? "showcase-" + species.Showcase.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "species-" + species.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A civilian's face: its own people's pool, else its biology's (tinted by its
    /// palette), else the independent pool.</summary>
    public static (string File, uint Tint)? SpeciesFace(string? ownPeople, Biology biology,
            IReadOnlyList<uint> palette, string role, string key, char sex = 'n') =>
        ownPeople is { Length: > 0 } own && PoolFace(own, role, key, sex) is { } own_
            ? (own_, 0xFFFFFFFFu)
        : PoolFace(BioPeople(biology), role, key, sex) is { } file ? (file, SpeciesTint(palette))
        : PoolFace("independent", role, key, sex) is { } any ? (any, 0xFFFFFFFFu) : null;

    /// <summary>The convenience form — a library species' own people pool, then
    /// its biology's, then Independent's.</summary>
    public static (string File, uint Tint)? SpeciesFace(HistorySpecies species, string role,
            string key, char sex = 'n') =>
        SpeciesFace(SpeciesPeople(species), species.Biology, species.Dna.Palette, role, key, sex);

    /// <summary>The face pool role a crew role draws from.</summary>
    public static string CrewFaceRole(string role, string? people) => role switch
    {
        "gunner" or "marine" => people == "tithers" ? "pirate" : "patrol",
        "engineer" => "miner",
        "salvager" => "salvager",
        "quartermaster" => "hauler",
        _ => "trader",
    };

    /// <summary>A crew member's face: their own portrait, else a pool face.</summary>
    public static string? CrewFace(string? portrait, string? people, string role, string key, string? name = null) =>
        CrewPortrait(portrait) ?? PoolFace(people, CrewFaceRole(role, people), key,
            So.Sim.Crew.CrewNames.SexOf(name));

    /// <summary>An NPC ship's face: the people's pool, then the pilot portraits, then the
    /// species portrait. Traders have none.</summary>
    public static string? TrafficFace(NpcRoleCode role, string? faction, string hull, uint shipId, string? name = null)
    {
        // Ships in the Hauler role get no face at all.
        if (role == NpcRoleCode.Hauler) return null;
        // The faction's people, else the hull's family.
        var people = FacePeople(faction, hull);
        // Pool face first. FaceRole gives null for roles it does not map, and PoolFace then
        // returns null.
        var pooled = PoolFace(people, FaceRole(role, people), shipId, So.Sim.Crew.CrewNames.SexOf(name));
        if (pooled is not null) return pooled;
        // Alien factions skip pilot portraits.
        if (faction != "alien" && PilotPortrait(role, faction, shipId) is { } pilot) return pilot;
        // Non-alien ships use the people word, which yields a species picture only when it is one
        // of Families. Otherwise the name is null, FirstFound skips it, and the result is null.
        var species = faction == "alien" ? SpeciesPortrait(FamilyOfHull(hull))
            : SpeciesPortrait(people);
        return FirstFound("portraits", [species!]);
    }

    /// <summary>A job's category glyph ("job_" + snake-cased kind).</summary>
    public static string JobIcon(JobKindCode kind) => kind switch
    {
        JobKindCode.StoryMission => ItemIconExists("job_mission") ? "job_mission" : "job_craft",
        JobKindCode.StoryStep => "job_story_step",
        _ => "job_" + Snake(kind.ToString()),
    };

    /// <summary>A news item's glyph; some kinds share the glyph of a related kind.</summary>
    public static string NewsIcon(NewsKindCode kind) =>
        "news_" + Snake((kind is NewsKindCode.HostileSealForming ? NewsKindCode.Pursued
            : kind is NewsKindCode.SealSwell or NewsKindCode.SealHeartened or NewsKindCode.Sealed
                ? NewsKindCode.HostileMoved : kind is NewsKindCode.KeeperOutreach
                    ? NewsKindCode.TiesWrongPresence : kind is NewsKindCode.SleeperWoke or NewsKindCode.AnomalyForming
                        ? NewsKindCode.SleeperDetected
                        : kind is NewsKindCode.KeeperRefusal or NewsKindCode.KeeperDistress
                            ? NewsKindCode.KeeperNeed : kind).ToString());

    /// <summary>
    /// Takes the leading word of a hull name, up to the first '_', and accepts it only when it is
    /// listed in Families. "glints_frigate" gives "glints"; a hull that starts with '_' keeps its
    /// whole name and gives null.
    /// </summary>
    public static string? FamilyOfHull(string? hull)
    {
        if (hull == null) return null;
        var i = hull.IndexOf('_');
        var fam = i > 0 ? hull[..i] : hull;
        return Families.Contains(fam, StringComparer.Ordinal) ? fam : null;
    }

    /// <summary>
    /// Prefixes the key with "character_" and returns the name only when that picture exists.
    /// </summary>
    public static string? CharacterPortrait(string? key) =>
        key is { Length: > 0 }
            ? FirstFound("portraits", [ "character_" + key ])
            : null;

    /// <summary>
    /// The key itself is the portrait file stem; it is returned only when that file exists.
    /// </summary>
    public static string? CrewPortrait(string? key) =>
        key is { Length: > 0 }
            ? FirstFound("portraits", [ key ])
            : null;

    /// <summary>
    /// No file check is made; callers pass the result through FirstFound.
    /// </summary>
    public static string? SpeciesPortrait(string? family) =>
        family is not null && Families.Contains(family, StringComparer.Ordinal)
        ? "species_" + family
        : null;

    /// <summary>A culture stage's picture; Nascent has none.</summary>
    public static string? StagePicture(CivStageCode stage) => stage == CivStageCode.Nascent ? null
        : "stage_" + Snake(stage.ToString());

    /// <summary>A history site's picture: its own by kind, else a stand-in; station sites wear
    /// their family's station picture.</summary>
    public static string? SitePicture(HistorySiteKindCode kind, string? model = null)
    {
        // Kinds whose numeric value is below 20 have pictures named after the kind; all other
        // kinds depend on the station model instead.
        if ((int)kind < 20)
        {
            // A kind named ArchiveVault gives "site_archive_vault".
            string own = "site_" + Snake(kind.ToString());
            // The table entry is used only when the kind's own picture is absent. Kinds without an
            // entry return their own name even when no file exists.
            return SiteStandIns.TryGetValue(kind, out var standIn) && FirstFound("pictures", [own]) == null
                ? standIn : own;
        }
        if (model is { Length: > 0 } && model.StartsWith("station_", StringComparison.Ordinal))
        {
            // The family is the word after "station_" up to the next '_'. "station_hush_ring"
            // gives "station_hush" because hush is in Families.
            string family = model["station_".Length..].Split('_')[0];
            return Families.Contains(family) ? "station_" + family : null;
        }
        return null;
    }

    /// <summary>
    /// Consulted only for the low-numbered kinds in SitePicture.
    /// </summary>
    private static readonly IReadOnlyDictionary<HistorySiteKindCode, string> SiteStandIns = new Dictionary<HistorySiteKindCode, string>
    {
        [HistorySiteKindCode.ArchiveVault] = "site_archive_vault",
        [HistorySiteKindCode.Monument] = "site_monument",
        [HistorySiteKindCode.Probe] = "site_probe",
        [HistorySiteKindCode.DebrisRing] = "site_debris_ring",
    };

    /// <summary>A language-graph row's picture — its own when drawn, else a site stand-in.</summary>
    public static string LanguageGraphPicture(string key) => FirstFound("pictures", [key])
        ?? LanguageGraphStandIns.GetValueOrDefault(key, "site_monument");

    /// <summary>
    /// Keys not listed fall back to "site_monument" in LanguageGraphPicture.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LanguageGraphStandIns =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["language_proto"] = "site_archive_vault",
            ["language_pidgin"] = "site_monument",
            ["language_loan"] = "site_monument",
            ["guest_star"] = "site_probe",
            ["language_dialect"] = "site_monument",
            ["register_formal"] = "site_archive_vault",
            ["register_trade"] = "site_probe",
            ["register_ritual"] = "site_monument",
            ["code_key"] = "site_probe",
            ["captain_memory"] = "site_monument",
            ["language_family"] = "site_archive_vault",
            ["translator_offline"] = "site_probe",
        };

    /// <summary>A shelter row's picture — its own when drawn, else a site stand-in.</summary>
    public static string ShelterPicture(string key) => FirstFound("pictures", [key])
        ?? ShelterStandIns.GetValueOrDefault(key, "site_abandoned_colony");

    /// <summary>
    /// Keys not listed fall back to "site_abandoned_colony". The keys cover every name
    /// ShelterOccupantKey returns, plus a few others.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ShelterStandIns =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["shelter"] = "site_abandoned_colony",
            ["holdfast"] = "site_archive_vault",
            ["shelter_pad"] = "site_probe",
            ["hidden_colony"] = "site_buried_city", ["shelter_nest"] = "site_buried_city",
            ["shelter_squatters"] = "site_battle_wrecks", ["shelter_old_guard"] = "site_archive_vault",
            ["shelter_hunger"] = "site_dead_homeworld", ["shelter_survivors"] = "site_abandoned_colony",
            ["shelter_captives"] = "site_abandoned_colony", ["shelter_predator"] = "site_dead_homeworld",
        };

    /// <summary>The picture key of a shelter's occupant.</summary>
    public static string ShelterOccupantKey(ShelterOccupantCode occupant) => occupant switch
    {
        ShelterOccupantCode.Nest => "shelter_nest",
        ShelterOccupantCode.Squatters => "shelter_squatters",
        ShelterOccupantCode.OldGuard => "shelter_old_guard",
        ShelterOccupantCode.Hunger => "shelter_hunger",
        ShelterOccupantCode.Survivors => "shelter_survivors",
        ShelterOccupantCode.Captives => "shelter_captives",
        ShelterOccupantCode.Predator => "shelter_predator",
        _ => "shelter",
    };

    /// <summary>A ring row's picture — its own when drawn, else a site stand-in.</summary>
    public static string RingPicture(string key) => FirstFound("pictures", [key])
        ?? RingStandIns.GetValueOrDefault(key, "site_debris_ring");

    /// <summary>
    /// Keys not listed fall back to "site_debris_ring". The default string comparer is ordinal,
    /// like the explicit comparers on the other tables.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RingStandIns = new System.Collections.Generic.Dictionary<string, string>
    {
        ["ring_awake"] = "site_debris_ring",
        ["old_rings_research"] = "site_archive_vault",
    };

    /// <summary>Stand-in icons for mineral formations.</summary>
    public static readonly IReadOnlyDictionary<string, string> SpecialtyStandIns =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["vent_chimney"] = "singing_quartz", ["nodules"] = "cobalt_ore",
            ["evaporite"] = "ember_salt", ["geode"] = "rare_earth_ore",
            ["fulgurite"] = "silica_sand", ["tektite"] = "tungsten_ore",
            ["banded_iron"] = "titanium_ore", ["reef_carbonate"] = "phosphate_rock",
            ["amber"] = "green_amber", ["nacre"] = "iridium_ore",
            ["aerogel"] = "shiver_rock", ["spring_sinter"] = "sulphur",
        };

    /// <summary>
    /// Only formations listed in SpecialtyStandIns get a glyph: a drawn
    /// "specialty_&lt;formation&gt;" file, else the mapped substitute. Other formations get null
    /// even when art exists. "geode" gives "specialty_geode" when present, else "rare_earth_ore".
    /// </summary>
    public static string? SpecialtyIcon(string formation) =>
        SpecialtyStandIns.TryGetValue(formation, out var with)
            ? IconProbe.GetOrAdd("specialty_" + formation, k => Find("icons", k) is not null)
                ? "specialty_" + formation : with
            : null;

    /// <summary>Skill-tree glyphs ("skill_" + snake-cased key). The science row wears Survey's
    /// glyph until skill_science exists.</summary>
    public static string SkillTreeIcon(string tree) => tree == "science"
        ? (ItemIconExists("skill_science") ? "skill_science" : "skill_survey")
        : "skill_" + Snake(tree);

    /// <summary>The shipped asset root.</summary>
    public static string? AssetRoot { get; private set; } = AppContext.BaseDirectory;

    /// <summary>
    /// Paths are relative to assets_local and are used only for the kind "asteroids".
    /// </summary>
    private static readonly string[] OlderAsteroidFolders = ["textures_from_chatgpt", "textures_sdxl"];

    /// <summary>Adds a live content root in front of the others. The array swaps whole so
    /// lock-free readers never walk a half-grown view.</summary>
    public static void AddContentRoot(string root)
    {
        // The duplicate check ignores case. A root added twice is kept once, in its first
        // position.
        if (_liveRoots.Contains(root, StringComparer.OrdinalIgnoreCase)) return;
        // New roots go in front, so the latest root shadows earlier ones. The array is replaced,
        // not grown.
        _liveRoots = [root, .. _liveRoots];
        // All memos are cleared, because any miss cached earlier could now be a hit under the new
        // root.
        IconProbe.Clear();
        Exists.Clear();
        _facePools = null;
    }

    /// <summary>Drops all live content roots again.</summary>
    internal static void ResetContentRoots()
    {
        // Back to shipped and repository art only; the memos are cleared because cached hits may
        // have come from the dropped roots.
        _liveRoots = System.Array.Empty<string>();
        IconProbe.Clear();
        Exists.Clear();
        _facePools = null;
    }

    // Volatile: roots may be added from worker threads while others walk the array.
    private static volatile string[] _liveRoots = System.Array.Empty<string>();

    /// <summary>The face pool role an NPC role draws from.</summary>
    public static string? FaceRole(NpcRoleCode role, string? people) => role switch
    {
        NpcRoleCode.Freighter => "hauler",
        NpcRoleCode.Miner => "miner",
        NpcRoleCode.Salvager => "salvager",
        NpcRoleCode.Pirate => "pirate",
        NpcRoleCode.Navy => people == "tithers" ? "pirate" : "patrol",
        _ => null,
    };
}
