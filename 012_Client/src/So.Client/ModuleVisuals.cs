using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// How a module reads in three dimensions. The word for a module is its id with the namespace
/// prefix and any size suffix stripped, so a family's whole range of sizes is one row.
/// </summary>
internal static class ModuleVisuals
{
    /// <summary>
    /// Ids without this exact, case-sensitive prefix get null from both ClassOf and FamilyWord,
    /// before any table lookup or ancestry search.
    /// </summary>
    private const string Prefix = "core:module/";

    /// <summary>
    /// Keys are stems with no size suffix. Some keys, such as mining_laser_cx20 or translator_mk1,
    /// keep a trailing tag; the exact lookup tries them whole before any suffix is stripped. The
    /// comparer is ordinal, so case must match.
    /// </summary>
    private static readonly Dictionary<string, ModuleClass> Families = new(StringComparer.Ordinal)
    {
        ["mass_driver"] = ModuleClass.Kinetic,
        ["drift_railed_mass_driver"] = ModuleClass.Kinetic,
        ["drift_frame_drone_bay"] = ModuleClass.Airframe,
        ["laser_turret"] = ModuleClass.Energy,
        ["arc_projector"] = ModuleClass.Energy,
        ["barbed_tendril"] = ModuleClass.Tractor,
        ["blinding_spore_pod"] = ModuleClass.Missile,
        ["swarm_launcher"] = ModuleClass.Missile,
        ["corroding_lance"] = ModuleClass.Energy,
        ["maw_crusher"] = ModuleClass.Kinetic,
        ["sighting_lance"] = ModuleClass.Energy,
        ["interval_battery"] = ModuleClass.Energy,
        ["census_designator"] = ModuleClass.Beam,
        ["proof_missile"] = ModuleClass.Missile,
        ["shard_screen"] = ModuleClass.Field,
        ["mining_laser_cx20"] = ModuleClass.Mining,
        ["mining_laser_cx30"] = ModuleClass.Mining,
        ["rock_drill"] = ModuleClass.Mining,
        ["mining_laser"] = ModuleClass.Mining,
        ["isotope_sieve"] = ModuleClass.Collector,
        ["volatile_scoop"] = ModuleClass.Collector,
        ["dust_net"] = ModuleClass.Collector,
        ["gas_scoop"] = ModuleClass.Collector,
        ["plasma_collector"] = ModuleClass.Collector,
        ["shock_sieve"] = ModuleClass.Collector,
        ["salvage_scoop"] = ModuleClass.Scoop,
        ["fuel_scoop"] = ModuleClass.Scoop,
        ["ore_scoop"] = ModuleClass.Scoop,
        ["tractor_beam"] = ModuleClass.Tractor,
        ["survey_scanner"] = ModuleClass.Sensor,
        ["survey_scanner_mk2"] = ModuleClass.Sensor,
        ["sensor_suite"] = ModuleClass.Sensor,
        ["sensor_array"] = ModuleClass.Sensor,
        ["jump_tracker"] = ModuleClass.Sensor,
        ["cloak_generator"] = ModuleClass.Field,
        ["jump_jammer"] = ModuleClass.Field,
        ["interdiction_field"] = ModuleClass.Field,
        ["drive_dampener"] = ModuleClass.Tractor,
        ["drive_stabiliser"] = ModuleClass.Field,
        ["intrusion_suite"] = ModuleClass.Beam,
        ["firewall_node"] = ModuleClass.Airframe,
        ["immune_ganglion"] = ModuleClass.Airframe,
        ["ion_thruster"] = ModuleClass.Engine,
        ["long_jump_drive_lj1"] = ModuleClass.Engine,
        ["long_jump_drive_lj2"] = ModuleClass.Engine,
        ["chain_drive_cd2"] = ModuleClass.Engine,
        ["chain_drive_cd3"] = ModuleClass.Engine,
        ["cargo_pod"] = ModuleClass.Cargo,
        ["passenger_cabin"] = ModuleClass.Cargo,
        ["cold_pod"] = ModuleClass.Cargo,
        ["field_lab"] = ModuleClass.Sensor,
        ["sickbay"] = ModuleClass.Cargo,
        ["containment_pod"] = ModuleClass.Cargo,
        ["fuel_tank"] = ModuleClass.Cargo,
        ["reactor"] = ModuleClass.Airframe,
        ["fuel_transfer_hose"] = ModuleClass.Tractor,
        ["ore_hopper"] = ModuleClass.Cargo,
        ["magazine_rack"] = ModuleClass.Cargo,
        ["colonist_berth"] = ModuleClass.Cargo,
        ["escort_berth"] = ModuleClass.Airframe,
        ["shard_cannon"] = ModuleClass.Kinetic,
        ["vernier_ring"] = ModuleClass.Engine,
        ["retro_jets"] = ModuleClass.Engine,
        ["surge_drive"] = ModuleClass.Engine,
        ["cinder_thrower"] = ModuleClass.Energy,
        ["torpedo_tube"] = ModuleClass.Missile,
        ["airburst_launcher"] = ModuleClass.Missile,
        ["remote_repair_beam"] = ModuleClass.Beam,
        ["sun_vane"] = ModuleClass.Field,
        ["capacitor_bank"] = ModuleClass.Airframe,
        ["mender_cradle"] = ModuleClass.Airframe,
        ["brig"] = ModuleClass.Cargo,
        ["cargo_scanner"] = ModuleClass.Airframe,
        ["outfit_scanner"] = ModuleClass.Airframe,
        ["tactical_scanner"] = ModuleClass.Airframe,
        ["hatch_guard_post"] = ModuleClass.Airframe,
        ["dock_assist"] = ModuleClass.Airframe,
        ["false_floor"] = ModuleClass.Airframe,
        ["radiation_shielding"] = ModuleClass.Counter,
        ["field_hardening"] = ModuleClass.Counter,
        ["inertial_compensator"] = ModuleClass.Counter,
        ["sensor_filter"] = ModuleClass.Counter,
        ["storm_baffle"] = ModuleClass.Counter,
        ["heat_sink"] = ModuleClass.Counter,
        ["jump_stabilizer"] = ModuleClass.Counter,
        ["armour_coating"] = ModuleClass.Counter,
        ["pulse_laser"] = ModuleClass.Energy,
        ["point_defence_turret"] = ModuleClass.Kinetic,
        ["rocket_rack"] = ModuleClass.Missile,
        ["guided_missile_launcher"] = ModuleClass.Missile,
        ["guided_missile_launcher_compact"] = ModuleClass.Missile,
        ["decoy_launcher"] = ModuleClass.Missile,
        ["emp_projector"] = ModuleClass.Beam,
        ["emp_projector_compact"] = ModuleClass.Beam,
        ["boarding_clamp"] = ModuleClass.Tractor,
        ["shield_emitter"] = ModuleClass.Field,
        ["armour_plating"] = ModuleClass.Armour,
        ["hull_bracing"] = ModuleClass.Armour,
        ["emp_shielding"] = ModuleClass.Armour,
        ["regrowth_graft"] = ModuleClass.Armour,
        ["stinger_battery"] = ModuleClass.Kinetic,
        ["translator_mk1"] = ModuleClass.Airframe,
        ["translator_mk2"] = ModuleClass.Airframe,
        ["translator_mk3"] = ModuleClass.Airframe,
        ["translator_mk4"] = ModuleClass.Airframe,
        ["translator_mk1_open"] = ModuleClass.Airframe,
        ["broker_link"] = ModuleClass.Airframe,
        ["technology_adapter"] = ModuleClass.Airframe,
        ["afterburner"] = ModuleClass.Airframe,
        ["scan_baffle"] = ModuleClass.Airframe,
        ["field_refinery"] = ModuleClass.Airframe,
        ["light_long"] = ModuleClass.Airframe,
        ["light_wide"] = ModuleClass.Airframe,
        ["light_360"] = ModuleClass.Airframe,
        ["drone_laser"] = ModuleClass.DroneGear,
        ["drone_mining_laser"] = ModuleClass.DroneGear,
        ["drone_scoop"] = ModuleClass.DroneGear,
    };

    /// <summary>
    /// The size suffixes a module id may carry. <c>_xxl</c> is tried before <c>_xl</c>, so the
    /// longer suffix wins.
    /// </summary>
    private static readonly string[] Sizes = ["_xxl", "_xl", "_s", "_m", "_l"];

    /// <summary>The class a module names on its three dimensions, read from its id.</summary>
    public static ModuleClass? ClassOf(ModuleDef module) => ClassOf(module.Id);

    /// <summary>
    /// The class a module id names on its three dimensions, or <c>null</c> when it has none.
    /// Drone bays read from the id itself rather than from the family table.
    /// </summary>
    public static ModuleClass? ClassOf(string id)
    {
        // This check comes first, so an ancestor id that lacks the prefix also ends its branch of
        // the recursion with null.
        if (!id.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        // For example, "core:module/mass_driver_xl" gives the word "mass_driver_xl".
        string word = id[Prefix.Length..];

        // A medium bay reads as a bay; the large ones are part of the airframe.
        if (word.StartsWith("drone_bay_", StringComparison.Ordinal))
            return word == "drone_bay_m" ? ModuleClass.Bay
                : word is "drone_bay_l" or "drone_bay_xl" ? ModuleClass.Airframe : null;

        // Only words outside the drone_bay_ family reach this line; those have already returned
        // above, even drone_bay_s with its null. The exact match comes before suffix stripping, so
        // a key that itself ends in a suffix-like tail is kept whole. At most one suffix is
        // stripped. Order matters: for "mass_driver_xl", "_xl" is tried before "_l", which would
        // have left "mass_driver_x". For a word ending "_xxl", "_xxl" is tried before "_xl", which
        // would have left a stray "_x".
        if (Families.TryGetValue(word, out var family)) return family;
        foreach (var size in Sizes)
            if (word.EndsWith(size, StringComparison.Ordinal)
                && Families.TryGetValue(word[..^size.Length], out family))
                return family;

        // A variant carries its ancestor (<c>BaseId</c>); a unique carries the family it was
        // spawned under (<c>Unique.Family</c>). Either one names the class it reads as.
        var def = Sim.Fitting.Modules.Find(id);
        // BaseId wins over Unique.Family when a def has both. When Find gives null, both are null
        // and the id falls through to null. The ancestor goes through the same prefix, table and
        // ancestry steps, so the class comes from the first ancestor that reaches the table.
        if ((def?.BaseId ?? def?.Unique?.Family) is { } ancestor) return ClassOf(ancestor);

        // No prefix match, no table row after one suffix strip, and no ancestry.
        return null;
    }

    /// <summary>
    /// The word a module's id reduces to — its prefix and size suffix stripped — when that word is
    /// in the family table; otherwise the word of its ancestor, or <c>null</c>.
    /// </summary>
    public static string? FamilyWord(string id)
    {
        // Unlike ClassOf, there is no drone-bay special case here. drone_bay_m has a class but
        // gets a word only if its ancestry gives one.
        if (!id.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var word = id[Prefix.Length..];
        // The word is returned whole, not stripped, when it is a key in its own right.
        if (Families.ContainsKey(word)) return word;
        foreach (var size in Sizes)
            if (word.EndsWith(size, StringComparison.Ordinal) && Families.ContainsKey(word[..^size.Length]))
                return word[..^size.Length];

        // A variant or unique has no stem of its own, but its ancestry names one.
        var def = Sim.Fitting.Modules.Find(id);
        // The ancestor != id test stops a def that names itself as its own ancestor from recursing
        // without end.
        return (def?.BaseId ?? def?.Unique?.Family) is { } ancestor && ancestor != id
            ? FamilyWord(ancestor) : null;
    }

    /// <summary>Whether a word is in the family table.</summary>
    public static bool IsFamily(string word) => Families.ContainsKey(word);

    /// <summary>Every class that reads as a shape of its own — everything but the engine, the airframe and drone gear.</summary>
    public static bool Visible(ModuleClass c) => c is not (ModuleClass.Engine or ModuleClass.Airframe or ModuleClass.DroneGear);

    /// <summary>The class's name on the wire and in a locator — its enum name, lowercased.</summary>
    public static string Word(ModuleClass c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// A word back into a class, refusing anything that doesn't round-trip <see cref="Word"/> or
    /// isn't <see cref="Visible"/>.
    /// </summary>
    public static ModuleClass? FromWord(string word)
        => Enum.TryParse<ModuleClass>(word, ignoreCase: true, out var c) && Visible(c) && Word(c) == word ? c : null;

    /// <summary>True for the classes mounted as turrets.</summary>
    public static bool IsTurret(ModuleClass c)
        => c is ModuleClass.Kinetic or ModuleClass.Energy or ModuleClass.Missile or ModuleClass.Beam
            or ModuleClass.Mining or ModuleClass.Tractor;

    /// <summary>The classes that may mount in place of the given one.</summary>
    public static IReadOnlyList<ModuleClass> Neighbours(ModuleClass c) => c switch
    {
        ModuleClass.Kinetic      => [ModuleClass.Energy, ModuleClass.Missile],
        ModuleClass.Energy       => [ModuleClass.Kinetic, ModuleClass.Missile],
        ModuleClass.Missile      => [ModuleClass.Kinetic, ModuleClass.Energy],
        ModuleClass.Beam         => [ModuleClass.Tractor],
        ModuleClass.Tractor      => [ModuleClass.Beam],
        ModuleClass.Collector    => [ModuleClass.Scoop, ModuleClass.Mining],
        ModuleClass.Scoop        => [ModuleClass.Collector, ModuleClass.Mining],
        ModuleClass.Mining       => [ModuleClass.Collector, ModuleClass.Scoop],
        ModuleClass.Sensor       => [ModuleClass.Field, ModuleClass.Counter],
        ModuleClass.Field        => [ModuleClass.Sensor, ModuleClass.Counter],
        ModuleClass.Counter      => [ModuleClass.Sensor, ModuleClass.Field, ModuleClass.Armour],
        ModuleClass.Armour       => [ModuleClass.Counter, ModuleClass.Field, ModuleClass.Sensor],
        ModuleClass.Cargo        => [ModuleClass.Bay],
        ModuleClass.Bay          => [ModuleClass.Cargo],
        _                        => [],
    };

    /// <summary>
    /// A module's scale factor: each step of the size ladder multiplies the extent by 1.5, compounded
    /// once per size step.
    /// </summary>
    public static float Ladder(ModuleSize size) => MathF.Pow(1.5f, (int)size);

    /// <summary>
    /// The ladder's band for a module of this size — <c>"s"</c> for the two smallest sizes,
    /// <c>"l"</c> for the rest.
    /// </summary>
    public static string BandOf(ModuleSize size) => (int)size > 1 ? "l" : "s";

    /// <summary>The band name of the capital-sized <c>_xl</c> models.</summary>
    public const string Capital = "xl";

    /// <summary>True for the sizes that wear the <see cref="Capital"/> models.</summary>
    public static bool UsesCapital(ModuleSize size) => (int)size >= 3;

    /// <summary>
    /// A band's size — the inverse of <see cref="BandOf"/>/<see cref="Capital"/>; an unknown band
    /// reads as the small end.
    /// </summary>
    public static ModuleSize BandSize(string band) => band switch
    {
        Capital => ModuleSize.XL,
        "l"     => ModuleSize.L,
        "m"     => ModuleSize.M,
        _       => ModuleSize.S,
    };

    /// <summary>True for the band names a kit spells out — <c>s</c>, <c>m</c>, <c>l</c> and <see cref="Capital"/>.</summary>
    public static bool IsBand(string band) => band is "s" or "m" or "l" or Capital;
}
