
/*
 * Holds small value records for the world and computes starlight at a point. Light picks the star
 * closest to the point, returns zero if any body's disc blocks the straight line from that star,
 * and otherwise scales the star's light factor down as the point moves from the star's glare
 * radius towards the given edge. Hulk exposes null-safe views of its optional lists and a radius
 * derived from its tonnage.
 */
namespace So.Sim.World;

public readonly record struct ScreenView(long UpUntil, double Left, long ReadyAt);

public readonly record struct CombatEvent(CombatEventKind Kind, uint Ship, uint Other, Vec2 At, int Value = 0);

public readonly record struct ShipId(uint Value);

public readonly record struct FieldStock(
    int Field, double Tonnes, double StartTonnes, int RefillSeconds, bool Lode, int Rocks, long CrackedUntil);

/// <summary>
/// How much starlight reaches a point: the nearest star lights it, any body
/// standing between the two shades it out, and past the star's glare the
/// light fades towards the sector edge.
/// </summary>
public static class SunVane
{
    public const double EdgeShare = 0.35;

    public static double Light(StarSystem system, IReadOnlyList<StarBody> stars, IReadOnlyList<Body> bodies, Vec2 at, double edge, long tick)
    {
        if (stars.Count == 0)
        {
            return 0;
        }

        // Compares squared distances to avoid roots; on a tie the earlier star is kept.
        var nearest = stars[0];
        foreach (var star in stars)
        {
            if ((at - star.Centre).LengthSquared < (at - nearest.Centre).LengthSquared)
            {
                nearest = star;
            }
        }

        var distance = (at - nearest.Centre).Length;

        foreach (var body in bodies)
        {
            if (Shades(nearest.Centre, at, distance, body))
            {
                return 0;
            }
        }

        // With glare 100, edge 500 and distance 300, fade is 0.5, so light is scaled by 1 - 0.5 ×
        // 0.65 = 0.675. At or past the edge it bottoms out at 0.35. If edge is not beyond the
        // glare radius, there is no fade.
        var fade = edge > nearest.GlareRadius
            ? System.Math.Clamp((distance - nearest.GlareRadius) / (edge - nearest.GlareRadius), 0, 1)
            : 0;

        return StarLight.Factor(system, at, 1, tick) * (1 - fade * 0.65);
    }

    private static bool Shades(Vec2 star, Vec2 at, double distance, Body body)
    {
        // A point sitting on the star centre has no direction, so nothing shades it.
        if (body.Radius <= 0 || distance <= 0)
        {
            return false;
        }

        var direction = (at - star) * (1 / distance);
        var offset = body.Position - star;
        var along = offset.X * direction.X + offset.Y * direction.Y;

        // Only bodies whose centre projects strictly between the star and the point can shade it.
        if (along <= 0 || along >= distance)
        {
            return false;
        }

        // Shades when the body centre's perpendicular distance to the line is less than its
        // radius.
        return (offset - direction * along).LengthSquared < body.Radius * body.Radius;
    }
}

public readonly record struct Hulk(
    uint Id,
    Vec2 Position,
    Vec2 Velocity,
    double Tonnes,
    int SizeClass,
    string HullId,
    uint FromShip,
    int TicksLeft,
    uint TowedBy = 0,
    IReadOnlyList<string> Modules = null,
    IReadOnlyList<uint> By = null,
    bool Returned = false)
{
    public double Fuel { get; init; } = 0;

    /// <summary>
    /// False when By is null.
    /// </summary>
    public bool BroughtDownBy(uint ship) => By is { } by && by.Contains(ship);

    public IReadOnlyList<string> Aboard => Modules ?? Array.Empty<string>();

    /// <summary>
    /// Never smaller than 4.
    /// </summary>
    public double Radius => System.Math.Max(4, So.Sim.Mining.Asteroid.RadiusFor(Tonnes) / 3);
}
