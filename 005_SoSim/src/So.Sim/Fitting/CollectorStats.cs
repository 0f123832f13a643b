using System.Collections.Generic;
using System.Linq;
using So.Sim.Mining;

namespace So.Sim.Fitting;

/// <summary>The collecting cadence of one fleet ship — raw units taken per hour while it works an
/// ore source.</summary>
public sealed record CollectorStats(CollectorFamily Family, int Grade, double UnitsPerHour);

/// <summary>Collector and fuel scoop modules read from the current module set.</summary>
public static class CollectorModules
{
    /// <summary>
    /// Each read goes through Modules.Current, so a swapped module set shows at the next access
    /// rather than as a cached copy.
    /// </summary>
    public static IReadOnlyList<ModuleDef> FuelScoops => Modules.Current.FuelScoops;
    public static IReadOnlyList<ModuleDef> All => Modules.Current.Collectors;
}
