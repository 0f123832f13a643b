namespace So.Sim.Combat;

/// <summary>
/// A stocked round: its kind, grade, guidance family, rounds per item and flags.
/// </summary>
public sealed record AmmoItem(
    string Id,
    AmmoKind Kind,
    int Grade,
    GuidanceFamily Family,
    double RoundsPerItem,
    bool Port)
{
    /// <summary>
    /// Init-only, outside the positional constructor, but still part of record equality.
    /// </summary>
    public bool Flak { get; init; }
    public bool OreBuster { get; init; }
}
