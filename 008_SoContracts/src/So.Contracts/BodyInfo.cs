namespace So.Contracts;

// One planet or structure of a system, as sent with the system info. X/Y are
// the body's global world position, so a client computes a body's local offset
// from the system's position and can draw it or route to it.
[Message(31)]
public sealed record BodyInfo
{
    /// <summary>
    /// Required members must be set at construction. BeltWidth and Tag are optional and default to
    /// 0 and empty.
    /// </summary>
    [Field(1)] public required uint Id { get; init; }
    // The body's catalogue name.
    [Field(2, MaxLength = 64)] public required string Name { get; init; }
    // Global world coordinates.
    [Field(3)] public required double X { get; init; }
    /// <summary>
    /// The local offset is this position minus the system's position, so a body at (1050, 980) in a
    /// system at (1000, 1000) sits at (50, −20).
    /// </summary>
    [Field(4)] public required double Y { get; init; }
    [Field(5)] public required double Radius { get; init; }
    // Body-kind tag (star, planet, station, ...).
    [Field(6)] public required BodyKind Kind { get; init; }
    // Protected-zone radius in engine units (0 = none).
    [Field(7)] public required double ProtectedRadius { get; init; }
    // True when ships cannot dock at this body.
    [Field(8)] public required bool NoDock { get; init; }
    // Landing rules for this body.
    [Field(9)] public required LandingCode Landing { get; init; }
    // A belt's width in engine units (0 for a body that is not a belt).
    [Field(10)] public double BeltWidth { get; init; }
    // The body's short tag, as the galaxy plan names it ("" = none).
    [Field(11, MaxLength = 32)] public string Tag { get; init; } = "";
    // The global world position as one pair.
    public (double X, double Y) Position => (X, Y);
}
