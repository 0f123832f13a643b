namespace So.Sim.Skills;

/// <summary>
/// Pair-rank gate on a skill: holding any one pair at or above the threshold allows the point.
/// </summary>
/// <param name="AnyOf">(skill id, minimum rank) alternatives.</param>
public sealed record Requirement(IReadOnlyList<(string Skill, int Rank)> AnyOf);
