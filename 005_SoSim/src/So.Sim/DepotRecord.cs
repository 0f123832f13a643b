namespace So.Sim;

/// <summary>A deployed fuel depot: where it sits, who owns it, when it
/// expires and how much fuel is left in its pot.</summary>
public sealed record DepotRecord(Guid Id, uint System, double X, double Y, Guid Owner,
    long PlacedAtUnix, long ExpiresAtUnix, double FuelUnits);
