namespace So.Sim.Encounters;

/// <summary>One job handed off: the delivered work rides the continuation.
/// <see cref="Kind"/> is the shipment sold, since a buyer is shown the kind they
/// will receive.</summary>
public sealed record JobHandOff(string Kind, double Qty, double K, bool Rush, int Index, string Name = "");

/// <summary>One role a spawn asks for, and how many.</summary>
public sealed record SpawnOrder(string Role, int Count);

/// <summary>Whether a job was issued, and its reward.</summary>
public readonly record struct IssuedJob(bool Issued, long Reward);

/// <summary>A rider's order as it stands: <see cref="Nature"/> is the material that moves
/// the outcome tone, and <see cref="Qty"/>/<see cref="K"/>/<see cref="Index"/> are the
/// per-instance inputs it is scored on.</summary>
public sealed record RiderOrder(string Nature, string Pay, double Qty, double K, int Index, string Ref);

/// <summary>The people a cast is bound to.</summary>
public sealed record CastBinding(string Cast, LocalPeople People);
