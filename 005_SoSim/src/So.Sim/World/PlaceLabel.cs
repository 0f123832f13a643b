namespace So.Sim.World;

/// <summary>
/// What a place is called, and why. Shown is the name put down;
/// AlsoCalled are the other names it carries; Why is the reason for
/// the name. Stem is the core the name is built on, when one shows.
/// </summary>
public sealed record PlaceLabel(
    string Shown,
    IReadOnlyList<string> AlsoCalled,
    string Why,
    string? Stem);
