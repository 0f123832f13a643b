namespace So.Sim.World;

public static partial class StrangeKinds
{
	/// <summary>The legal predicate <see cref="Pick"/> shares: below <see cref="BelowSecurity"/>,
	/// not a reserved landmark's name, and not a system a black hole already holds.</summary>
	public static bool Eligible(string name, StarClass star, Archetype archetype,
		IReadOnlyCollection<string> tags, double security)
		=> security < BelowSecurity && !Reserved.Contains(name) && !BlackHoleTags.Any(tags.Contains);
}
