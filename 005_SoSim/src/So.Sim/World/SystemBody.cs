namespace So.Sim.World;

/// <summary>One body inside a <see cref="StarSystem.Bodies"/> catalogue: planet, moon, star,
/// ring or the jump-gate payload. The system catalogue carries the same shape the UI
/// consumes, so the bodies a player lands on are the bodies they loaded.</summary>
public sealed record SystemBody(
    uint Id,
    string Name,
    BodyKind Kind,
    PlanetClass Class,
    Vec2 Position,
    double Radius,
    bool Protected,
    uint Parent = 0,
    bool Rings = false,
    bool Restricted = false)
{
    public Body ToBody()
    {
        var landing = Landing;
        // Protected bodies keep ships out to 1500 past their surface: radius 600 gives 2100.
        // Unprotected bodies get 0. Any landing class but NoLanding counts as landable.
        return new Body(
            Id, Name, Position, Radius, Kind,
            // # RULE: keepout_scales_with_body
            Protected ? Radius + 1500 : 0, landing != LandingClass.NoLanding, landing);
    }

    /// <summary>Whether and how this body can be set down on.</summary>
    public LandingClass Landing => LandingRules.Of(this);

    /// <summary>
    /// Only a port docks; other landable classes can still be set down on.
    /// </summary>
    public bool Dockable => Landing == LandingClass.Port;

    /// <summary>Persisted by the catalogue. Packaged catalogues predate these fields and
    /// read them as the default value.</summary>
    public ThermalClass Thermal { get; init; }
    public SizeClass Size { get; init; }
    public SudarskyClass Sudarsky { get; init; }
}
