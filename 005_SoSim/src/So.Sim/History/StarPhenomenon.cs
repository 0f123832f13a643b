using So.Sim.World;

namespace So.Sim.History
{
	/// <summary>
	/// An arm's star phenomenon: its id, system, web, site and elder.
	/// </summary>
	public sealed record StarPhenomenon(string Id, int System, int Web, int Site, int Elder);
}
