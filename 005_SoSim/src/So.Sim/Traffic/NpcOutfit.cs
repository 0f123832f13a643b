using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Sim.Traffic;

/// <summary>A captain's outfit: the hull he was handed, with the native modules his skills can fit swapped in where
/// they serve his role better. Same modules the player has.</summary>
public static class NpcOutfit
{
    /// <summary>
    /// A beam counts as energy. A module with no driver, or one that fires mines, is no gun family
    /// (null).
    /// </summary>
    public static string FamilyOf(ModuleDef m) =>
        m.Beam != null ? "weapons.energy" :
        m.Driver is null || m.Driver.Kind == ShotKind.Mine ? null :
        m.Driver.Guided ? "weapons.guided" : "weapons.projectile";

    /// <summary>The gunnery family whose cells the captain holds the most ranks in, null while he holds none.</summary>
    public static string BestFamily(SkillSet skills)
    {
        string best = null;
        int bestRanks = 0;
        // The order is fixed and only a strictly higher total wins, so a tie keeps the earlier
        // family.
        foreach (var f in new[] { "weapons.energy", "weapons.projectile", "weapons.guided" })
        {
            // Counts the family skill itself plus its cells, at live rank.
            int ranks = skills.Stored.Where(s => s.Id == f || IsCellOf(s.Id, f)).Sum(s => skills.LiveRank(s.Id));
            if (ranks > bestRanks)
            {
                best = f;
                bestRanks = ranks;
            }
        }
        return best;
    }

    /// <summary>Whether a skill is one of a gun family's cells.</summary>
    private static bool IsCellOf(string skill, string family) => family switch
    {
        "weapons.energy" => skill is "weapons.small_energy" or "weapons.large_energy" or "weapons.pulse_lasers"
                            or "weapons.medium_energy" or "weapons.capital_energy" or "weapons.beam_focus"
                            or "weapons.twin_lasers",
        "weapons.projectile" => skill is "weapons.small_projectile" or "weapons.large_projectile"
                            or "weapons.medium_projectile" or "weapons.capital_projectile"
                            or "weapons.mass_driver_technique" or "weapons.shard_cannons" or "weapons.rockets"
                            or "weapons.rocket_barrages",
        _ => skill == "weapons.missile_guidance" || skill == "weapons.heavy_missiles"
                            || skill == "weapons.missile_salvos" || skill == "weapons.torpedoes",
    };

    /// <summary>
    /// A module with no mining section yields 0, so it never counts as a drill.
    /// </summary>
    private static double MiningRate(ModuleDef m) =>
        m.Mining?.TonnesPerMinute ?? 0;

    private static double Defence(ModuleDef m) =>
        m.ShieldBoost + m.ArmourBoost + m.HullBoost;

    /// <summary>The entries for a captain's hull with its sockets' modules bettered for his role, null where nothing
    /// changes.</summary>
    public static List<LayoutEntry> For(HullDef hull, NpcRole role, SkillSet skills, string guns = null)
    {
        // Craft hulls are never refitted.
        if (hull.IsCraft) return null;
        var starter = HullCatalog.NpcFit(hull);
        // Sorted by id so that MaxBy picks the same module among equals every run, whatever order
        // the catalog gives.
        var native = NativeLoadout.NativeModules(hull).Where(m => ModuleGates.Unmet(m, skills) == null)
                                  .OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        var entries = starter.Layout.Entries.ToList();
        bool isCombat = role is NpcRole.Pirate or NpcRole.Patrol;
        bool isMiner = role is NpcRole.Miner or NpcRole.Worker;
        // An explicit family wins, then the captain's best-ranked family, then the starter fit's.
        guns ??= BestFamily(skills) ?? Threat.GunFamily(starter);
        bool refit = false;
        foreach (var socket in hull.Sockets)
        {
            if (socket.IsOutfit) continue;
            var cur = entries.FindIndex(e => e.Socket == socket.Name);
            var now = cur >= 0 ? Modules.Find(entries[cur].Module) : null;
            ModuleDef better = null;
            if (isMiner)
            {
                var drill = native.Where(m => MiningRate(m) > 0 && socket.Takes(m)).MaxBy(MiningRate);
                // Strict: a laser already fitted is kept at equal yield, not churned by an id tiebreak.
                if (drill != null && MiningRate(drill) > (now == null ? 0 : MiningRate(now)))
                    better = drill;
            }
            // Combat refits only touch empty sockets or sockets holding a gun, never a defence or
            // other module.
            if (isCombat && better == null && (now == null || FamilyOf(now) != null))
            {
                double Key(ModuleDef m) => Balance.ArchetypeFit.Dps(m);
                var gun = native.Where(m => FamilyOf(m) == guns && socket.Takes(m)).MaxBy(Key);
                // An equal-DPS gun is accepted here, within 1e-9. That lets a socket move to the
                // chosen family without a DPS gain, and the id check skips refitting the same
                // module.
                if (gun != null && Key(gun) > (now == null ? 0 : Key(now)) - 1e-9 && gun.Id != now?.Id)
                    better = gun;
            }
            if (better == null && now != null && Defence(now) > 0)
            {
                // A replacement must match shield against non-shield and the module type's kind of
                // the fitted one.
                var defence = native.Where(m => socket.Takes(m) &&
                    ((m.ShieldBoost > 0) == (now.ShieldBoost > 0)) && m.Type.Kind == now.Type.Kind && Defence(m) > 0)
                                    .MaxBy(Defence);
                // Strictly better only: a module already fitted is kept at equal defence, not churned by an id tiebreak.
                if (defence != null && Defence(defence) > Defence(now)) better = defence;
            }
            if (better == null || better.Id == now?.Id) continue;
            var entry = new LayoutEntry(socket.Name, better.Id);
            // Each swap is tried on a copy and kept only if the whole layout still fits. A refused
            // swap leaves earlier ones in place.
            var next = entries.ToList();
            if (cur >= 0) next[cur] = entry;
            else next.Add(entry);
            if (Fit.TryCreate(hull, next, out _, out _) == FitError.None)
            {
                entries = next;
                refit = true;
            }
        }
        // Null means no socket changed.
        return refit ? entries : null;
    }

    /// <summary>One captain's entries in the saved form.</summary>
    public static string Write(IReadOnlyList<LayoutEntry> entries) =>
        string.Concat(entries.Select(e => e.Socket + "=" + e.Module + ";"));

    /// <summary>The saved form read back: rows with no socket or no module are nobody's and are dropped.</summary>
    public static List<LayoutEntry> Read(string text) =>
        text.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split('=')).Where(f => f.Length == 2)
            .Select(f => new LayoutEntry(f[0], f[1])).ToList();
}
