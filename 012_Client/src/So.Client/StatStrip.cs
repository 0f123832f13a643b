namespace So.Client;

/// <summary>
/// One figure with the difference a fit makes: what that figure reads after
/// it, and whether that is better.
/// </summary>
internal sealed record StatChange(
    string Name,
    string Now,
    string After,
    string Delta,
    int Direction,
    bool Better,
    bool Changed);
