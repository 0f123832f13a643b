namespace So.Contracts;

public enum BayCommandCode
{
    /// <summary>
    /// Launch is zero, so a command left at its default reads as Launch.
    /// </summary>
    Launch = 0,
    Recall = 1,
    /// <summary>Switch a bay's salvage filter on or off.</summary>
    SalvageFilter = 2,
}
