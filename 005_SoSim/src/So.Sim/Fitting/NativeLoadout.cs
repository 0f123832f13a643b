namespace So.Sim.Fitting;

/// <summary>
/// An origin hull's module layout. It uses modules of the hull's own standard and no adapters,
/// placed in the hull's own sockets. Each socket tries weapons, then engines, then cargo, then
/// utility, then bays, then mining.
/// </summary>
public static class NativeLoadout {
    /// <summary>A module's family, read from its root id - the ordering key.</summary>
    static string FamilyOf(ModuleDef m) => OriginModules.FamilyOf(m.RootId).Item1;

    /// <summary>The hull's own standard's native pool the sockets draw from.</summary>
    public static IEnumerable<ModuleDef> NativeModules(HullDef hull)
        => Modules.All.Where(m => m.Standard == hull.Standard && m.AdaptedFrom is null && m.AdapterModules == 0
            && !OriginModules.IsDroneTool(m) && Fit.NativeOnlyAllows(hull, m));

    /// <summary>
    /// The native layout as socket.Name to module.Id pairs. Each socket gets one module from
    /// the native pool, ordered by id. A socket with no fitting module stays empty.
    /// </summary>
    public static IReadOnlyList<LayoutEntry> Layout(HullDef hull) {
        // Sorting by ordinal id makes Prefer's first match and its fits[0] fallback the same on
        // every run.
        var pool = NativeModules(hull).OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        var layout = new List<LayoutEntry>();
        // Shared across sockets so weapon families alternate over the hull. The first weapon
        // socket prefers laser_turret, the second mass_driver, the third laser_turret again.
        var weapons = 0;
        foreach (var socket in hull.Sockets) {
            var fit = Pick(hull, socket, pool, ref weapons);
            if (fit is not null)
                layout.Add(new LayoutEntry(socket.Name, fit.Id));
        }
        return layout;
    }

    /// <summary>
    /// The hull's native fit. It starts from the native layout. Each refused entry named by the
    /// refusal is dropped until the fit is accepted. When a refusal names no entry, the hull
    /// ships empty.
    /// </summary>
    public static Fit For(HullDef hull) {
        // Each failed round removes one entry, so the loop ends within entries.Count + 1 rounds.
        var entries = Layout(hull).ToList();
        while (true) {
            if (Fit.TryCreate(hull, entries, out var ship, out var detail) is FitError.None)
                return ship;
            // Drop the entry the refusal names; a refusal naming none leaves an empty ship.
            var at = entries.FindIndex(e => e.Socket == detail || e.Module == detail);
            // The refusal detail matched neither a socket name nor a module id, so there is
            // nothing left to drop.
            if (at < 0)
                return Fit.Create(hull, []);
            entries.RemoveAt(at);
        }
    }

    /// <summary>
    /// This order decides which kind a socket that accepts several kinds receives.
    /// </summary>
    static readonly ModuleKind[] KindOrder =
        [ModuleKind.Weapon, ModuleKind.Engine, ModuleKind.Cargo, ModuleKind.Utility, ModuleKind.Bay, ModuleKind.Mining];

    // Weapon families the native fit alternates between, socket by socket.
    static readonly string[] WeaponFamilies = ["laser_turret", "mass_driver"];

    // Utility families the native fit prefers, in order.
    static readonly string[] UtilityFamilies = ["shield_emitter", "armour_plating", "survey_scanner", "sensor_suite"];

    // The first module kind the socket accepts with a module in the pool. Each accepted size is
    // tried largest first, then each one size step down, and the preferred family is taken.
    static ModuleDef Pick(HullDef hull, SocketDef socket, IReadOnlyList<ModuleDef> pool, ref int weapons) {
        foreach (var kind in KindOrder) {
            var sizes = socket.Accepts.Where(t => t.Kind == kind).Select(t => t.Size).OrderByDescending(s => s).ToList();
            if (sizes.Count == 0)
                continue;
            // Sizes are tried largest first, then one step down each. For a socket accepting L and
            // M the order is L, M, S, with the repeated M removed by Distinct. S has no step below
            // it.
            foreach (var size in sizes.Concat(sizes.Where(s => s > ModuleSize.S).Select(s => (ModuleSize)((int)s - 1)))
                         .Distinct()) {
                var fits = pool.Where(m => m.Type.Kind == kind && m.Type.Size == size && socket.Takes(m)).ToList();
                if (fits.Count == 0)
                    continue;
                var fit = kind switch {
                    ModuleKind.Weapon => Prefer(fits,
                        WeaponFamilies[weapons % WeaponFamilies.Length], WeaponFamilies[(weapons + 1) % WeaponFamilies.Length]),
                    ModuleKind.Engine => Prefer(fits, "ion_thruster"),
                    ModuleKind.Cargo => Prefer(fits, "cargo_pod"),
                    ModuleKind.Utility => Prefer(fits, UtilityFamilies),
                    ModuleKind.Bay => Prefer(fits, "drone_bay"),
                    _ => Prefer(fits, "mining_laser", "mining_laser_cx20")
                };
                // The counter moves only when a weapon was actually placed, so sockets that got
                // other kinds don't break the alternation.
                if (kind == ModuleKind.Weapon)
                    weapons++;
                return fit;
            }
        }
        return null;
    }

    // The first module of the first preferred family present, else the first fit.
    static ModuleDef Prefer(IReadOnlyList<ModuleDef> fits, params string[] families) {
        // The caller only passes a non-empty fits list, so the fits[0] fallback always has a
        // module to return.
        foreach (var family in families)
            if (fits.FirstOrDefault(m => FamilyOf(m) == family) is { } best)
                return best;
        return fits[0];
    }
}
