namespace So.Sim.Creatures;

/// <summary>
/// What a creature is worth as *material*: one good, how many tonnes of it,
/// and the chance that it is found.
/// </summary>
public sealed record FaunaReward
{
    public string Good { get; init; } = "";
    public double Tonnes { get; init; }
    /// <summary>
    /// Defaults to 1.0, so a reward that sets no chance counts as certain.
    /// </summary>
    public double Chance { get; init; } = 1.0;
}
