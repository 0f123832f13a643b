namespace So.Sim.Skills;

/// <summary>
/// Wording for one skill tree.
/// </summary>
/// <param name="Id">The tree id.</param>
/// <param name="Name">Shown name.</param>
public sealed record SkillTree(string Id, string Name);

/// <summary>
/// Wording for one origin.
/// </summary>
/// <param name="Name">Shown name.</param>
/// <param name="Summary">Summary line.</param>
public sealed record OriginWording(string Name, string Summary);
