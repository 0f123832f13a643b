namespace So.Sim.World;

/// <summary>A sphere of darkness: a centre and the radius it reaches.</summary>
public readonly record struct DarkZone(Vec2 Centre, double Radius);
