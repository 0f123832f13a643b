using So.Catalog;

namespace So.Sim.Territory;

/// <summary>
/// The build state of one station gate: stage progress, the material stock and deliveries per good, the material/time
/// factors, the budget-funded portion of the bill and the log of contributions.
/// </summary>
public sealed record GateBuild
{
    public int Stage { get; init; }
    public double StageSeconds { get; init; }
    /// <summary>
    /// Record equality compares these dictionaries and Log by reference, not by content.
    /// </summary>
    public Dictionary<string, double> Stock { get; init; } = new();      // material available per good
    public Dictionary<string, double> Delivered { get; init; } = new();  // delivery per good
    /// <summary>
    /// Defaults to 1.0, which also stays when the JSON lacks this property.
    /// </summary>
    public double MaterialFactor { get; init; } = 1.0;
    /// <summary>
    /// A missing property deserializes to 0, so leaving out the zero value round-trips unchanged.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public long CreditBill { get; init; }                                // territory-budget portion of the bill; omitted from JSON when 0
    public double TimeFactor { get; init; } = 1.0;
    public double ExtraSeconds { get; init; }
    public double LastHit { get; init; }
    public GateContribution[] Log { get; init; } = Array.Empty<GateContribution>();
}
