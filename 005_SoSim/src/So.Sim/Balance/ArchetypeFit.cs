using So.Sim.Fitting;

namespace So.Sim.Balance;

/// <summary>Builds an NPC's fit from its archetype.</summary>
public static class ArchetypeFit
{
    /// <summary>The own side's gun families, tried in rotation over its weapon slots.</summary>
    private static readonly string[] OwnGuns =
        ["sighting_lance", "arc_projector", "interval_battery", "proof_missile", "swarm_launcher",
        "maw_crusher", "corroding_lance", "blinding_spore_pod"];
    /// <summary>
    /// Families for the control module that an Own fit puts on its first weapon slot, matched by
    /// root family.
    /// </summary>
    private static readonly string[] OwnControl = ["census_designator", "barbed_tendril"];

    /// <summary>
    /// Families are compared by the module's root id, so every size and variant of one line counts
    /// as the same family.
    /// </summary>
    private static string FamilyOf(ModuleDef m) => OriginModules.FamilyOf(m.RootId).Family;

    /// <summary>A beam's DPS; a driver's damage over its cooldown at 30 ticks a second;
    /// 0 for a mine or a non-gun.</summary>
    public static double Dps(ModuleDef m) => m.Beam is { } b ? b.Dps
        : m.Driver is { Kind: not ShotKind.Mine } d ? d.Damage * SimConstants.SimulationTickHz / Math.Max(1, d.CooldownTicks) : 0;

    /// <summary>The weapon's reach in world units (a beam's range; a driver's too).</summary>
    public static double Reach(ModuleDef m) => m.Beam?.Range ?? (m.Driver is { Kind: not ShotKind.Mine } d ? d.Range : 0);

    /// <summary>The plan for a hull flown as an archetype at a skill level: the factory layout or the archetype's
    /// picks powered up, the level's skills on it, the jump cut they give, and what the fit refuses or the pilot
    /// cannot meet.</summary>
    public static FitPlan For(HullDef hull, Archetype archetype, SkillLevel level)
    {
        // A Factory plan keeps the hull's native layout exactly as it is. Every other archetype is
        // picked and then passed through PowerUp.
        var entries = archetype == Archetype.Factory ? NativeLoadout.Layout(hull).ToList() : PowerUp(hull, Picked(hull, archetype));
        // A refused fit yields a plan with no skill effects, no jump cut and zero jumps. Its
        // Refused text is the detail when there is one, and otherwise the error's name.
        var refused = Fit.TryCreate(hull, entries, out var fit, out var detail);
        if (refused != FitError.None || fit is null)
            return new FitPlan(hull, archetype, level, entries, Skills.SkillEffects.None, 0, 0, null,
                detail is { Length: > 0 } ? detail : refused.ToString());
        var skills = SkillProfiles.For(hull, fit, level);
        // An unmet gate does not stop the plan from being built. It only makes FitPlan.Valid
        // false.
        var unmet = ModuleGates.FirstUnmet(fit, skills) is { } u ? $"{u.Module.Id} needs {u.Skill} {u.Op}" : null;
        var effects = skills.Effects();
        // A negative ChargeCut counts as a cut. A ChargeCut of -12 gives a jumpCut of 12, and any
        // positive value gives 0.
        var jumpCut = Math.Max(0, -Skills.HullClassSkills.From(skills).ChargeCut(hull, false, false));
        // Jumps are floored, so 2.9 jumps reports as 2.
        return new FitPlan(hull, archetype, level, entries, effects, jumpCut,
            (int)Math.Floor(fit.WithSkills(effects).Jumps), unmet, "");
    }

    /// <summary>The toughest defender's protection at a tier, times 1.5.</summary>
    private static double ToughestProtection(int tier)
        => 20.0 * Math.Pow(1.28, tier) * 1.5;

    /// <summary>The build for an archetype on a hull: picks by role, falling back to the
    /// hull's native module where nothing is picked.</summary>
    private static List<LayoutEntry> Picked(HullDef hull, Archetype archetype)
    {
        // Every combat module except the deliberately-excluded families, by id.
        var pool = NativeLoadout.NativeModules(hull)
            .Where(m => CombatModules.RootFamily(m) is not ("cinder_thrower" or "torpedo_tube" or "airburst_launcher" or "remote_repair_beam"))
            .OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        // Native modules are keyed by socket name. A free socket falls back to this at the end
        // when nothing is picked for it.
        var native = NativeLoadout.Layout(hull).ToDictionary(e => e.Socket, e => e.Module, StringComparer.Ordinal);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Only Put marks a socket as used. The native fallback at the end writes to result without
        // marking it.
        void Put(SocketDef s, ModuleDef m) { result[s.Name] = m.Id; used.Add(s.Name); }

        // One best fit per slot: the largest size class first (downgrading while
        // entries are absent), id as tie-break.
        ModuleDef? Best(SocketDef s, ModuleKind kind, Func<ModuleDef, bool> which, Func<ModuleDef, double> score)
        {
            // These are the accepted sizes of this kind, largest first.
            var sizes = s.Accepts.Where(t => t.Kind == kind).Select(t => t.Size)
                .OrderByDescending(z => z).ToList();
            // Each size is tried, then each size one step down, with duplicates removed. A socket
            // taking sizes 3 and 2 tries 3, 2, 1. Size 0 has no step down.
            foreach (var size in sizes.Concat(sizes.Where(z => z > 0).Select(z => z - 1)).Distinct())
            {
                var cands = pool.Where(m => m.Type.Kind == kind && m.Type.Size == size && s.Takes(m) && which(m)).ToList();
                // The highest score wins and the ordinal id breaks ties. With a constant score
                // this means the lowest id.
                if (cands.Count > 0) return cands.OrderByDescending(score).ThenBy(m => m.Id, StringComparer.Ordinal).First();
            }
            return null;
        }
        // Utility sockets are ordered largest first, by their largest accepted utility size.
        var utilities = hull.Sockets.Where(s => s.Accepts.Any(t => t.Kind == ModuleKind.Utility))
            .OrderByDescending(s => s.Accepts.Where(t => t.Kind == ModuleKind.Utility).Max(t => t.Size)).ToList();
        // Weapon sockets are ordered smallest first. The EMP, tendril, point-defence and control
        // picks below depend on this order.
        var weapons = hull.Sockets.Where(s => s.Accepts.Any(t => t.Kind == ModuleKind.Weapon))
            .OrderBy(s => s.Accepts.Where(t => t.Kind == ModuleKind.Weapon).Max(t => t.Size)).ToList();

        // One Utility by family, keeping its downgrading ladder inside one family.
        void Util(params string[] families)
        {
            foreach (var family in families)
            {
                // Interdiction, dampeners and a Chaser's tractor go largest slot first. Other
                // tractors follow TractorOrder, and every other family goes smallest slot first.
                var ordered = family is "interdiction_field" or "drive_dampener" || (family == "tractor_beam" && archetype == Archetype.Chaser)
                    ? utilities
                    : family == "tractor_beam" ? TractorOrder(hull, utilities) : utilities.AsEnumerable().Reverse().ToList();
                // The first free socket that yields a module takes it, so each family places at
                // most one module per call.
                foreach (var s in ordered.Where(s => !used.Contains(s.Name)))
                {
                    var m = Best(s, ModuleKind.Utility, x => FamilyOf(x) == family, _ => 0);
                    if (m is not null) { Put(s, m); break; }
                }
            }
        }

        if (archetype is Archetype.Hunter or Archetype.Chaser)
        {
            // The EMP burst first: the first weapon slot whose best burst reaches 2× the
            // toughest defender at this tier, else the last slot's.
            var need = 2 * ToughestProtection(hull.Tier);
            // Worked need at tier 2: 20 × 1.28² × 1.5 = 49.152, doubled to 98.304.
            var bursts = weapons.Select(s => (s, m: Best(s, ModuleKind.Weapon, m => m.Emp is not null, m => m.Emp!.Strength)))
                .Where(x => x.m is not null).ToList();
            if (bursts.Count > 0)
            {
                // FirstOrDefault on the tuples gives a null m when no burst reaches the need.
                // Since the slots run smallest first, the fallback is the largest slot that has
                // any burst.
                var burst = bursts.FirstOrDefault(x => x.m!.Emp!.Strength >= need);
                if (burst.m is null) burst = bursts[^1];
                Put(burst.s, burst.m!);
            }
            // The control plan: a Hunter adds the interdiction set at tier 2 and up;
            // a Chaser takes Tractor and drives.
            if (archetype == Archetype.Hunter)
            {
                // A Barbed Tendril on the first free weapon slot when two are free.
                if (weapons.Count(s => !used.Contains(s.Name)) >= 2)
                {
                    // This is the smallest free weapon slot. If no tendril fits there, the slot
                    // stays free for the generic pass.
                    var slot = weapons.First(s => !used.Contains(s.Name));
                    var barbed = Best(slot, ModuleKind.Weapon, m => FamilyOf(m) == "barbed_tendril", _ => 0);
                    if (barbed is not null) Put(slot, barbed);
                }
                // Earlier families claim sockets first, so the order of this list sets which
                // family gets the better slot.
                Util(hull.Tier >= 2 ? ["interdiction_field", "tractor_beam", "drive_dampener", "afterburner", "surge_drive"]
                    : ["drive_dampener", "afterburner"]);
            }
            else Util("tractor_beam", "afterburner", "surge_drive");
        }
        if (archetype == Archetype.Screen)
        {
            // The first half of the weapon slots take point defence.
            foreach (var s in weapons.Take((weapons.Count + 1) / 2))
            {
                // (Count + 1) / 2 rounds up, so five weapon slots give three, the smallest first.
                var m = Best(s, ModuleKind.Weapon, m => m.PointDefence is not null, _ => 0);
                if (m is not null) Put(s, m);
            }
        }
        if (archetype == Archetype.Own)
        {
            // A control module on the first weapon slot.
            if (weapons.Count >= 2)
            {
                // This is skipped on a single-weapon hull, so that slot stays free for a gun.
                var control = Best(weapons[0], ModuleKind.Weapon, m => OwnControl.Contains(FamilyOf(m)), _ => 0);
                if (control is not null) Put(weapons[0], control);
            }
            // Guns in rotation over the free weapon slots.
            int turn = 0;
            foreach (var s in weapons.Where(s => !used.Contains(s.Name)))
                for (int k = 0; k < OwnGuns.Length; k++)
                {
                    // The rotation resumes after the last family placed. If slot 1 takes family 0,
                    // turn becomes 1. If slot 2 then skips family 1 and takes family 2, turn
                    // becomes 3. A slot fitting none of the families stays free.
                    var m = Best(s, ModuleKind.Weapon, m => FamilyOf(m) == OwnGuns[(turn + k) % OwnGuns.Length], _ => 0);
                    if (m is { } p) { Put(s, p); turn += k + 1; break; }
                }
            Util("shard_screen");
        }
        // These Util calls run in order, and each one sees the sockets the earlier calls took.
        if (archetype == Archetype.Standoff) Util("afterburner", "surge_drive", "vernier_ring");
        if (archetype is Archetype.Line or Archetype.Hunter or Archetype.Chaser or Archetype.Brawler or Archetype.Standoff)
            Util("survey_scanner", "sensor_suite"); // common rule
        if (archetype is Archetype.Line or Archetype.Screen or Archetype.Own) Util("armour_plating");

        // The remaining free slots by role; the native module where nothing is picked.
        foreach (var s in hull.Sockets.Where(s => !used.Contains(s.Name)))
        {
            ModuleDef? m = null;
            // Only Brawler, scored by DPS, and Standoff, scored by reach among damage dealers,
            // fill leftover weapon slots. Other archetypes keep the native weapon.
            if (s.Accepts.Any(t => t.Kind == ModuleKind.Weapon))
            {
                m = archetype switch
                {
                    Archetype.Brawler => Best(s, ModuleKind.Weapon, x => Dps(x) > 0, Dps),
                    Archetype.Standoff => Best(s, ModuleKind.Weapon, x => Dps(x) > 0, Reach),
                    _ => null,
                };
            }
            else if (s.Accepts.Any(t => t.Kind == ModuleKind.Utility))
                m = archetype is Archetype.Brawler
                    ? Best(s, ModuleKind.Utility, m => FamilyOf(m) == "armour_plating", _ => 0)
                      ?? Best(s, ModuleKind.Utility, m => FamilyOf(m) == "shield_emitter", _ => 0)
                    : Best(s, ModuleKind.Utility, m => FamilyOf(m) == "shield_emitter", _ => 0);
            else if (s.Accepts.Any(t => t.Kind == ModuleKind.Engine))
                m = Best(s, ModuleKind.Engine, x => x.ThrustKn > 0 && x.LongJumpSkip == 0 && x.ChainJumps == 0, x => x.ThrustKn);

            // A socket with neither a pick nor a native module is left out of the layout.
            if (m is not null) Put(s, m);
            else if (native.TryGetValue(s.Name, out var kept)) result[s.Name] = kept;
        }

        // Entries come out in the hull's socket order, covering only sockets that got a module.
        return hull.Sockets.Where(s => result.ContainsKey(s.Name))
            .Select(s => new LayoutEntry(s.Name, result[s.Name])).ToList();
    }

    /// <summary>Utility slots for a tractor: those of at least the tier's wanted size
    /// class, smallest first, then the rest.</summary>
    private static List<SocketDef> TractorOrder(HullDef hull, List<SocketDef> utilities)
    {
        // Worked example: tier 4 gives need 3, so Want is 1. Tier 1 or 2 gives need 1, so Want is
        // 0. Tier 6 and up gives Want 3.
        var need = Math.Max(1, hull.Tier - 1);
        int Want() => need switch { 1 => 0, <= 3 => 1, 4 => 2, _ => 3 };
        static int Size(SocketDef s) => World.SectorWorld.SizeClassOf(s.Accepts.Where(t => t.Kind == ModuleKind.Utility).Max(t => t.Size));
        var order = new List<SocketDef>();
        // Adequate slots come smallest first, so a tractor does not take a larger slot than the
        // tier needs. Undersized slots follow in their incoming order.
        order.AddRange(utilities.Where(s => Size(s) >= Want()).OrderBy(Size));
        order.AddRange(utilities.Where(s => Size(s) < Want()));
        return order;
    }

    /// <summary>Raises an underpowered fit: the strongest reactor for each outfit bay
    /// where it adds power, then shields traded for plating from the back until the
    /// fit is powered.</summary>
    private static List<LayoutEntry> PowerUp(HullDef hull, List<LayoutEntry> entries)
    {
        var modules = NativeLoadout.NativeModules(hull).ToList();
        // A fit that TryCreate refuses counts as zero power. This also makes any accepted fit beat
        // a refused one.
        double Power(List<LayoutEntry> e) => Fit.TryCreate(hull, e, out var fit, out _) != default ? 0 : fit.PowerFactor;

        // A fit that is already powered is returned unchanged.
        if (Power(entries) >= 1) return entries;
        foreach (var bay in hull.Sockets.Where(s => s.IsOutfit))
        {
            var reactors = modules.Where(m => FamilyOf(m) == "reactor" && bay.Takes(m))
                .OrderByDescending(m => m.GridPu).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();
            if (reactors.Count == 0) continue;
            // The strongest reactor is added to a copy as an extra entry for the bay. The copy is
            // kept only when it raises power.
            var upgraded = new List<LayoutEntry>(entries) { new LayoutEntry(bay.Name, reactors[0].Id) };
            if (Power(upgraded) > Power(entries)) entries = upgraded;
        }

        // Shields are traded from the back, and the loop stops as soon as power reaches 1. A fit
        // still underpowered after this is returned as it is, and For reports what TryCreate says.
        for (var i = entries.Count - 1; i >= 0 && Power(entries) < 1; i--)
        {
            var m = Modules.Find(entries[i].Module);
            if (m is null || FamilyOf(m) != "shield_emitter") continue;
            var socket = hull.Sockets.First(s => s.Name == entries[i].Socket);
            // A plate must have the same Type as the shield it replaces and be one the socket
            // takes. The lowest id wins.
            var plate = modules.Where(p => FamilyOf(p) == "armour_plating" && p.Type == m.Type && socket.Takes(p))
                .OrderBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault();
            if (plate is not null) entries[i] = new LayoutEntry(entries[i].Socket, plate.Id);
        }
        return entries;
    }
}
