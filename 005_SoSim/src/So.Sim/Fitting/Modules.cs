using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Economy;

namespace So.Sim.Fitting;

/// <summary>
/// Static front over the current catalog set. No module is cached here, so every property reads
/// CatalogSet.Current again and sees a swapped set on the next call.
/// </summary>
public static class Modules
{
    /// <summary>
    /// The fit-module catalog part, loaded from the set's modules.json. Every
    /// lookup forwards to the current set.
    /// </summary>
    public static readonly CatalogPart<ModuleSet> Part = new("modules",
        set => new ModuleSet(ModuleCatalog.Load(set.Files.Text("modules.json"))));

    /// <summary>A shared module the game code names, from the current catalog set;
    /// a missing one throws.</summary>
    internal static ModuleDef Named(string id) =>
        Current.SharedById.TryGetValue(id, out var m) ? m
            : throw new InvalidOperationException($"the content catalog's modules.json has no {id}, which the game code names");

    /// <summary>
    /// Resolved on every access. Keeping the result past a set change would serve the old set's
    /// modules.
    /// </summary>
    internal static ModuleSet Current => CatalogSet.Current.Get(Part);

    // The plain sizes the game code names. A name the content catalog lacks
    // throws, so no fallback here can stand in for a row that has gone missing.
    public static ModuleDef LaserTurret      => Named("core:module/laser_turret_s");
    public static ModuleDef MassDriver       => Named("core:module/mass_driver_s");
    public static ModuleDef MiningLaserCx20  => Named("core:module/mining_laser_cx20");
    public static ModuleDef MiningLaserCx30  => Named("core:module/mining_laser_cx30");
    public static ModuleDef RockDrill        => Named("core:module/rock_drill_s");
    public static ModuleDef FieldRefineryL   => Named("core:module/field_refinery_l");
    public static ModuleDef FieldRefineryXL  => Named("core:module/field_refinery_xl");
    public static ModuleDef IonThruster      => Named("core:module/ion_thruster_s");
    public static ModuleDef SurveyScanner    => Named("core:module/survey_scanner_s");
    public static ModuleDef BrokerLink       => Named("core:module/broker_link_s");
    public static ModuleDef CargoPod         => Named("core:module/cargo_pod_s");
    public static ModuleDef TranslatorMk1    => Named("core:module/translator_mk1_s");
    public static ModuleDef TranslatorMk2    => Named("core:module/translator_mk2_s");
    public static ModuleDef TranslatorMk3    => Named("core:module/translator_mk3_m");
    public static ModuleDef TranslatorMk4    => Named("core:module/translator_mk4_l");
    public static ModuleDef TranslatorMk1Open => Named("core:module/translator_mk1_open_s");
    public static ModuleDef IonThrusterL     => Named("core:module/ion_thruster_l");
    public static ModuleDef DroneBayM        => Named("core:module/drone_bay_m");
    public static ModuleDef DroneBayL        => Named("core:module/drone_bay_l");
    public static ModuleDef DroneBayXL       => Named("core:module/drone_bay_xl");
    public static ModuleDef DroneLaser       => Named("core:module/drone_laser");
    public static ModuleDef SalvageScoop     => Named("core:module/salvage_scoop_s");
    public static ModuleDef OreScoop         => Named("core:module/ore_scoop_s");
    public static ModuleDef TractorBeam      => Named("core:module/tractor_beam_s");
    public static ModuleDef SalvageScoopM    => Named("core:module/salvage_scoop_m");
    public static ModuleDef SalvageScoopL    => Named("core:module/salvage_scoop_l");
    public static ModuleDef TractorBeamM     => Named("core:module/tractor_beam_m");
    public static ModuleDef TractorBeamL     => Named("core:module/tractor_beam_l");
    public static ModuleDef DroneMiningLaserS => Named("core:module/drone_mining_laser_s");
    public static ModuleDef DroneMiningLaserM => Named("core:module/drone_mining_laser_m");
    public static ModuleDef DroneMiningLaserL => Named("core:module/drone_mining_laser_l");
    public static ModuleDef LongJumpDrive1   => Named("core:module/long_jump_drive_lj1");
    public static ModuleDef LongJumpDrive2   => Named("core:module/long_jump_drive_lj2");
    public static ModuleDef ChainDrive2      => Named("core:module/chain_drive_cd2");
    public static ModuleDef ChainDrive3      => Named("core:module/chain_drive_cd3");
    public static ModuleDef DroneScoop       => Named("core:module/drone_scoop_s");
    public static ModuleDef DroneScoopM      => Named("core:module/drone_scoop_m");
    public static ModuleDef DroneScoopL      => Named("core:module/drone_scoop_l");
    public static ModuleDef AfterburnerS     => Named("core:module/afterburner_s");
    public static ModuleDef TechnologyAdapterS => Named("core:module/technology_adapter_s");
    public static ModuleDef TechnologyAdapterM => Named("core:module/technology_adapter_m");
    public static ModuleDef TechnologyAdapterL => Named("core:module/technology_adapter_l");
    public static ModuleDef ArcProjector     => Named("core:module/arc_projector_s");
    // The plain ION THRUSTER tree.
    public static ModuleDef IonThrusterM       => Named("core:module/ion_thruster_m");
    public static ModuleDef IonThrusterXL      => Named("core:module/ion_thruster_xl");
    public static ModuleDef IonThrusterXXL     => Named("core:module/ion_thruster_xxl");
    // The plain LASER TURRET tree.
    public static ModuleDef LaserTurretM      => Named("core:module/laser_turret_m");
    public static ModuleDef LaserTurretL      => Named("core:module/laser_turret_l");
    public static ModuleDef LaserTurretXL     => Named("core:module/laser_turret_xl");
    public static ModuleDef LaserTurretXXL    => Named("core:module/laser_turret_xxl");
    // The plain MASS DRIVER tree.
    public static ModuleDef MassDriverM       => Named("core:module/mass_driver_m");
    public static ModuleDef MassDriverL       => Named("core:module/mass_driver_l");
    public static ModuleDef MassDriverXL      => Named("core:module/mass_driver_xl");
    public static ModuleDef MassDriverXXL     => Named("core:module/mass_driver_xxl");
    // The plain MINING LASER tree.
    public static ModuleDef MiningLaserM      => Named("core:module/mining_laser_m");
    public static ModuleDef MiningLaserL      => Named("core:module/mining_laser_l");
    public static ModuleDef MiningLaserXL     => Named("core:module/mining_laser_xl");
    public static ModuleDef MiningLaserXXL    => Named("core:module/mining_laser_xxl");
    // The plain CARGO POD tree.
    public static ModuleDef CargoPodM         => Named("core:module/cargo_pod_m");
    public static ModuleDef CargoPodL         => Named("core:module/cargo_pod_l");
    public static ModuleDef CargoPodXL        => Named("core:module/cargo_pod_xl");
    public static ModuleDef CargoPodXXL       => Named("core:module/cargo_pod_xxl");

    /// <summary>The current set's shared modules.</summary>
    public static IReadOnlyList<ModuleDef> Shared => Current.Shared;

    /// <summary>The whole set — the shared modules and the origin modules built from them.</summary>
    public static IReadOnlyList<ModuleDef> All => Current.All;

    /// <summary>Resolves an id against the current set: a catalog module, a rigged id,
    /// or a suffixed composite; null when none resolves.</summary>
    public static ModuleDef Find(string id)
    {
        // Catalog rows are looked up first, so a row whose id would also parse as rigged or
        // suffixed always wins.
        if (Current.ById.TryGetValue(id, out var m)) return m;
        // A '~' marks a suffixed composite id; anything without one can only be a rigged id or
        // nothing.
        if (!id.Contains('~'))
        {
            // An id without a suffix resolves only as a rigged id.
            return RigsDef.PlainOf(id) is null ? null
                : Current.Rigged(id, CraftingCatalog.Default.Rigs);
        }

        // A suffixed id is composed by SpecialtyBuilds. None resolves → null,
        // the way every unknown id reads.
        return SpecialtyBuilds.Resolve(
            id, i => Current.ById.TryGetValue(i, out var d) ? d : null);
    }

    /// <summary>Resolution against an explicit set — the same rules as
    /// <see cref="Find(string)"/>, read from that set's catalog.</summary>
    public static ModuleDef Find(string id, CatalogSet set)
    {
        // Only the given set is read, never CatalogSet.Current. The rigs come from that same set's
        // crafting part, so modules and rigs stay matched.
        var m = set.Get(Part);
        if (m.ById.TryGetValue(id, out var d)) return d;
        if (!id.Contains('~'))
            return RigsDef.PlainOf(id) is null ? null
                : m.Rigged(id, set.Get(CraftingCatalog.Part).Rigs);
        // Composite parts resolve only against the set's ById, so a rigged id cannot serve as a
        // part.
        return SpecialtyBuilds.Resolve(
            id, i => m.ById.TryGetValue(i, out var dep) ? dep : null);
    }

    /// <summary>
    /// The drone rate per point, one for each of the seven grades.
    /// </summary>
    public static readonly double[] DroneRatePerPoint = [1.75, 2.24, 2.87, 3.67, 4.7, 6.01, 7.7];
}

/// <summary>
/// One catalog set's modules, with the lookups built over them.
/// </summary>
public sealed class ModuleSet
{
    // Rigged ids already composed.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ModuleDef>
        _rigged = new(StringComparer.Ordinal);

    /// <summary>
    /// Construction order matters: origin modules are grown from the shared ones, and adapted
    /// modules are built from those origin modules plus the Sol-standard shared ones.
    /// </summary>
    internal ModuleSet(IReadOnlyList<ModuleDef> shared)
    {
        Shared = shared;
        // ToDictionary throws on a duplicate key, so a repeated id in modules.json fails the load
        // here.
        SharedById = shared.ToDictionary(m => m.Id, StringComparer.Ordinal);
        var origin = OriginModules.GrownFrom(shared)
            .Concat(OriginModules.ProtocolFrom(shared))
            .ToArray();
        // Only origin modules and Sol-standard shared modules get adapted variants; other
        // standards get none.
        All = shared.Concat(origin)
            .Concat(OriginModules.AdaptedFrom(origin.Concat(shared.Where(m => m.Standard == SocketStandard.Sol)).ToArray()))
            .ToArray();
        // An id clash among shared, origin and adapted modules throws here. Named uses SharedById
        // and never returns origin or adapted modules.
        ById = All.ToDictionary(m => m.Id, StringComparer.Ordinal);
        // These three lists are drawn from the shared modules only; origin and adapted modules
        // never appear in them.
        FuelScoops = shared.Where(m => m.FuelScoop > 0).ToArray();
        Collectors = shared.Where(m => m.Collector is not null).ToArray();
        Counters = shared.Where(m => m.Counter is not null).ToArray();
    }

    /// <summary>The shared modules the set was built from.</summary>
    public IReadOnlyList<ModuleDef> Shared { get; }
    internal Dictionary<string, ModuleDef> SharedById { get; }
    /// <summary>The whole set — the shared modules and the origin modules built from them.</summary>
    public IReadOnlyList<ModuleDef> All { get; }
    internal Dictionary<string, ModuleDef> ById { get; }
    internal IReadOnlyList<ModuleDef> FuelScoops { get; }
    internal IReadOnlyList<ModuleDef> Collectors { get; }
    internal IReadOnlyList<ModuleDef> Counters { get; }

    /// <summary>
    /// Cache of rigged ids, safe for concurrent callers. ConcurrentDictionary.GetOrAdd may run the
    /// factory more than once for one id under contention, and the stored value wins. Past the
    /// bound nothing is stored, so repeated calls for one id can return different instances.
    /// </summary>
    internal ModuleDef Rigged(string id, RigsDef rigs)
    {
        // A bound, not an eviction policy: past it every miss composes afresh.
        const int Bound = 20000;
        return _rigged.Count < Bound
            ? _rigged.GetOrAdd(id, i => rigs.Resolve(i, p => ById.TryGetValue(p, out var d) ? d : null))
            : rigs.Resolve(id, p => ById.TryGetValue(p, out var d) ? d : null);
    }
}
