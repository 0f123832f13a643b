namespace So.Sim.World;

/// <summary>
/// An origin capital's flagship model: the origin it belongs to, the model
/// name, its length, and the stand-ins used in its place.
/// </summary>
public sealed record CapitalModel(
    string Origin,
    string Model,
    double Length,
    string[] StandIns);
