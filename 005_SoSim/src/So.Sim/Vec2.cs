namespace So.Sim;

/// <summary>
/// A point or direction in a system's plane, in world units (doubles, so the
/// deterministic flight model and the galaxy layout share one type).
/// </summary>
public readonly record struct Vec2(double X, double Y)
{
    public static readonly Vec2 Zero = new(0, 0);

    /// <summary>
    /// Comparing squared lengths avoids a square root, as the keep-out test in Body does.
    /// </summary>
    public double LengthSquared => X * X + Y * Y;

    public double Length => Math.Sqrt(LengthSquared);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);

    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);

    public static Vec2 operator *(Vec2 v, double k) => new(v.X * k, v.Y * k);
}
