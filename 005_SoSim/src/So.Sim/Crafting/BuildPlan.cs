namespace So.Sim.Crafting;

/// <summary>
/// One station-built stage.
/// </summary>
public sealed record BuildStep(string Recipe, int Runs, long Seconds)
{
	/// <summary>
	/// Defaults to false unless the initializer sets it.
	/// </summary>
	public bool Final { get; init; }
}

/// <summary>
/// A material a build draws: a purchasable item.
/// </summary>
public sealed record BuildMissing(string Item, double Quantity, long UnitPrice);

/// <summary>
/// What a build costs in time and materials.
/// </summary>
public sealed record BuildPlan(
	CraftRefusal Refusal,
	IReadOnlyList<BuildStep> Steps,
	IReadOnlyList<BuildMissing> Missing)
{
	/// <summary>
	/// The totals are init-only, so they are fixed once the plan is built.
	/// </summary>
	public long Seconds { get; init; }
	public double MaterialValue { get; init; }
	public double ExpectedLoss { get; init; }
	public long BuyCredits { get; init; }
	public bool AllBuyable { get; init; }
	public long SlipRent { get; init; }
	public long CommissioningFee { get; init; }
	public HullFacility Facility { get; init; }
}
