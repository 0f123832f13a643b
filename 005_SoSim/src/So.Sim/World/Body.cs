namespace So.Sim.World;

/// <summary>
/// A body the sector's ships fly among: a planet, moon or station, with its keep-out ring (zero
/// for a body that protects nothing), whether it can be set down on, and how.
/// </summary>
public readonly record struct Body(uint Id, string Name, Vec2 Position, double Radius, BodyKind Kind, double KeepOut = 0,
    bool Landable = false, LandingClass Landing = default)
{
    /// <summary>Ships may not dock here, whatever its landing class.</summary>
    public bool NoDock { get; init; }

    /// <summary>Whether a point lies inside this body's keep-out ring, where no weapon fires.</summary>
    public bool Protects(Vec2 point) => KeepOut > 0 && (point - Position).LengthSquared <= KeepOut * KeepOut;
}
