using So.Sim.World;
using So.Sim.Mining;

namespace So.Sim.Fleet;

/// <summary>Worker-independent facts for evaluating a pick's full cost, computed
/// once per pick. Colony is which market serves the worker's home;
/// HasMarket names the markets a column can be shipped to.
/// WorkedLode/LodeSiteOf/HoldingPool answer, for a held parcel, whether its lode is being
/// worked, where the worked lode site is, and how many workers a pool absorbs</summary>
public sealed record FleetOrderContext
{
    public required Galaxy Galaxy { get; init; }
    public required IReadOnlySet<uint> Known { get; init; }
    public required Func<uint, uint, bool> HasMarket { get; init; }
    public required FleetSkills Skills { get; init; }
    public required RiskView View { get; init; }
    /// <summary>
    /// A lazy sequence runs again on every enumeration, so a query here may be re-evaluated each
    /// time it is read.
    /// </summary>
    public required IEnumerable<Worker> Others { get; init; }
    public required long Tick { get; init; }
    public uint? LeaderSystem { get; init; }
    /// <summary>
    /// These four are not required and default to null, so a context built without them cannot
    /// answer colony, lode or pool questions.
    /// </summary>
    public Func<uint, uint, bool?> Colony { get; init; }
    public Func<uint, int, bool> WorkedLode { get; init; }
    public Func<uint, int, LodeSite?> LodeSiteOf { get; init; }
    public Func<uint, uint, int> HoldingPool { get; init; }
}
