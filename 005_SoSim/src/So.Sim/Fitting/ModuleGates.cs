namespace So.Sim.Fitting;

using So.Sim.Skills;

/// <summary>
/// The skills a module demands before a crew can operate it. GateOf names a module family's
/// single gate. Gates adds three more kinds of gate. The first is the adapter gate for adapted
/// modules. The second is the size line for mining lasers. The third is the weapon-line and
/// heavy-gunnery steps for weapons.
/// </summary>
public static class ModuleGates {
    /// <summary>
    /// One family module's operation gate. Weapons climb their own line, some by module size.
    /// Shields and screens step from the defensive skill to heavy and capital shielding as
    /// the module grows. Null for families without a gate of their own.
    /// </summary>
    public static (string Skill, int Op)? GateOf(ModuleDef m) {
        var size = m.Type.Size;
        switch (Family(m)) {
            // ---- weapons ----
            case "guided_missile_launcher":
            case "proof_missile":
            case "swarm_launcher":
                // Size comparisons rely on ModuleSize ordering S through XXL. L and larger need
                // heavy missiles, and smaller sizes need guided.
                return size >= ModuleSize.L ? ("weapons.heavy_missiles", 1) : ("weapons.guided", 1);
            case "decoy_launcher":
            case "guided_missile_launcher_compact":
                return ("weapons.guided", 1);
            case "point_defence_turret":
                return ("weapons.point_defence", 1);
            case "emp_projector":
            case "emp_projector_compact":
                return ("weapons.emp", 1);
            case "shield_emitter":
            case "shard_screen":
                // S needs defensive rank 1 and M rank 2. L needs heavy shielding, and every larger
                // size falls to capital shielding.
                return size switch {
                    ModuleSize.S => ("weapons.defensive", 1),
                    ModuleSize.M => ("weapons.defensive", 2),
                    ModuleSize.L => ("weapons.heavy_shielding", 1),
                    _ => ("weapons.capital_shielding", 1)
                };
            case "hull_bracing":
                return ("weapons.armour_engineering", 3);
            case "shard_cannon":
            case "maw_crusher":
                return ("weapons.shard_cannons", 1);

            // ---- flight ----
            case "vernier_ring":
                return ("flight.basic", 1);
            case "surge_drive":
                return ("flight.burn_control", 1);

            // ---- mining and interdiction ----
            case "ore_scoop":
                return ("mining.blast_salvage", 1);
            case "interdiction_field":
                return ("survey.interdiction", 1);

            // ---- weapons: ordnance + anti-boarding ----
            case "torpedo_tube":
            case "airburst_launcher":
                // Only XXL raises the torpedo rank to 2.
                return ("weapons.torpedoes", size >= ModuleSize.XXL ? 2 : 1);
            case "remote_repair_beam":
                return ("leadership.fleet_logistics", 1);
            case "hatch_guard_post":
                return ("weapons.anti_boarding", 1);

            // ---- survey: ship kit ----
            case "cargo_scanner":
                return ("survey.ship_scanning", 3);
            case "outfit_scanner":
                return ("survey.ship_scanning", 2);
            case "tactical_scanner":
                return ("survey.target_indexing", 1);
            case "dock_assist":
                return ("flight.approach", 1);
            case "false_floor":
                return ("commerce.concealed_cargo", 1);
            case "drive_dampener":
                return ("survey.drive_dampening", 1);
            case "light_long":
                return ("survey.long_beam", 1);
            case "light_wide":
                return ("survey.wide_beam", 1);
            case "light_360":
                return ("survey.ring_beam", 1);
            // Null here does not mean the module is ungated: Gates may still add adapter,
            // mining-line, weapon-line or heavy-gunnery steps.
            default:
                return null;
        }
    }

    /// <summary>
    /// Every gate a fit with this module demands. The list starts with the adapter gate for
    /// adapted modules, which grows with module size. Next comes the module's own family gate.
    /// Mining lasers above S add their size line. Weapons from tier 2 up add their weapon line.
    /// Weapons of size XL or XXL add the heavy-gunnery step.
    /// </summary>
    public static IEnumerable<(string Skill, int Op)> Gates(ModuleDef m) {
        // The adapter gate is yielded first, so FitGate and Unmet report it ahead of the family
        // gate. The rank is 1 at S, 3 at M, and 5 at L and above.
        if (m.AdapterModules > 0) {
            var d = m.Type.Size switch {
                ModuleSize.S => 1,
                ModuleSize.M => 3,
                _ => 5
            };
            yield return ("survey.adapters", d);
        }
        if (GateOf(m) is { } gate)
            yield return gate;
        var size = m.Type.Size;
        // Mining lasers above S climb their size line.
        if (m.Type.Kind == ModuleKind.Mining && Family(m) == "mining_laser" && size > ModuleSize.S) {
            yield return size switch {
                ModuleSize.M => ("mining.medium_laser_efficiency", 1),
                ModuleSize.L => ("mining.heavy_extraction", 1),
                ModuleSize.XL => ("mining.capital_laser_efficiency", 1),
                _ => ("mining.mountain_laser", 1)
            };
        }
        // Non-weapons stop here, so the weapon line and heavy gunnery never apply to them.
        if (m.Type.Kind != ModuleKind.Weapon)
            yield break;
        var lineTier = ModuleTier.Of(m);
        // Tier 2 asks for line rank 1 and tier 3 for rank 2. Below tier 2, or for a family outside
        // WeaponLine, there is no line gate.
        var line = lineTier >= 2 ? WeaponLine(m) : null;
        if (line is not null)
            yield return (line, lineTier - 1);
        // The heavy-gunnery rank is 1 at XL and 3 at XXL; smaller weapons add none.
        if (size == ModuleSize.XL)
            yield return ("weapons.heavy_gunnery", 1);
        else if (size == ModuleSize.XXL)
            yield return ("weapons.heavy_gunnery", 3);
    }

    /// <summary>First gate of Gates(m) - kept for callers that need one.</summary>
    public static (string Skill, int Op)? FitGate(ModuleDef m) {
        foreach (var g in Gates(m))
            return g;
        return null;
    }

    /// <summary>The first of a module's gates the skill set does not meet, or null.</summary>
    public static (string Skill, int Op)? Unmet(ModuleDef m, SkillSet skills) {
        // Gates are checked in the order Gates yields them, so the reported gate is the first
        // unmet one in that order.
        foreach (var g in Gates(m))
            if (skills.LiveRank(g.Skill) < g.Op)
                return g;
        return null;
    }

    /// <summary>
    /// The first module of a fit whose gates the skill set does not meet, with that gate. When
    /// Before is given, the modules it already holds are skipped by count. This means a new or
    /// changed module is reported itself, and not a module the crew already runs.
    /// </summary>
    public static (ModuleDef Module, string Skill, int Op)? FirstUnmet(Fit fit, SkillSet skills, Fit? before = null) {
        // Count Before's modules by id. A module already counted is skipped and uses up one
        // of its count, so only modules beyond Before's quantities are checked.
        var counted = before is null
            ? null
            : before.Modules.GroupBy(m => m.Module.Id).ToDictionary(g => g.Key, g => g.Count());
        foreach (var m in fit.Modules) {
            // Copies are skipped in fit order rather than by which copy is new. Copies share an id
            // and so share gates, so the result is the same. With two copies in Before and three
            // in the fit, only the third is checked.
            if (counted is not null && counted.TryGetValue(m.Module.Id, out var left) && left > 0) {
                counted[m.Module.Id] = left - 1;
                continue;
            }
            if (Unmet(m.Module, skills) is { } gate)
                return (m.Module, gate.Skill, gate.Op);
        }
        return null;
    }

    /// <summary>The module's family name: its unique family when it has one, else its combat root family.</summary>
    static string Family(ModuleDef m)
        => m.Unique is { Family.Length: > 0 } u ? OriginModules.FamilyOf(u.Family).Item1 : CombatModules.RootFamily(m);

    /// <summary>Whether a weapon module belongs to the projectile weapon line.</summary>
    public static bool IsProjectile(ModuleDef m)
        => m.Type.Kind == ModuleKind.Weapon && WeaponLine(m) == "weapons.projectile";

    /// <summary>The weapon line a family climbs - energy or projectile - or null.</summary>
    static string? WeaponLine(ModuleDef m) => Family(m) switch {
        "laser_turret" or "pulse_laser" or "arc_projector" or "sighting_lance"
            or "cinder_thrower" or "interval_battery" or "census_designator"
            or "corroding_lance" => "weapons.energy",
        "shard_cannon" or "mass_driver" or "rocket_rack" or "maw_crusher"
            or "barbed_tendril" or "blinding_spore_pod" => "weapons.projectile",
        _ => null
    };
}
