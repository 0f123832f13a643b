/*
 * Keeps a ship's circle out of non-depleted asteroid circles after a move between two positions.
 * Resolve tests each rock in turn, projects the ship onto that rock's combined-radius surface and
 * lets Bounce rework the velocity, and later rocks see the updated state. Pushing out of one rock
 * can land the ship inside another, so any contact is followed by Clear. Clear moves the ship to
 * the nearest free candidate point and strips velocity aimed into rocks it still touches.
 */
using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Mining;

public static class RockCollision
{
    public const bool Solid = true;
    public const double Bump = 0.12;
    public const double BumpMax = 8;
    public const double BounceMinSpeed = 3;
    public const double Friction = 0.35;
    public const double MinSurfaceSpeed = 6;
    public const double MaxSurfaceSpeed = 10;
    /// <summary>
    /// Skin is the small gap added beyond contact distance, so a repositioned ship does not count
    /// as overlapping in the strict less-than tests.
    /// </summary>
    public const double Skin = 1.0 / 1024;

    public static ShipState Resolve(Vec2 from, ShipState s, double radius,
        IReadOnlyList<Asteroid> rocks) => Resolve(from, s, radius, rocks, out _);

    public static ShipState Resolve(Vec2 from, ShipState s, double radius,
        IReadOnlyList<Asteroid> rocks, out RockContact contact)
    {
        contact = default;
        bool entered = false;
        for (int i = 0; i < rocks.Count; i++)
        {
            var r = rocks[i];
            if (r.Depleted) continue;
            double group = r.Radius + radius;
            Vec2 c = r.Position;
            if (!Near(from, s.Position, c, group)) continue;

            Vec2 v = s.Position - from;
            Vec2 p = s.Position - c;
            // t is used as the fraction of this step at which the path meets the combined-radius
            // circle; only t in (0, 1] counts as a crossing during this step.
            double t = SectorWorld.SegmentEntry(from, v, c, group);
            bool already_inside = p.LengthSquared < group * group;
            if (already_inside)
            {
                // If the ship crossed the surface this step and ended inside, the entry point
                // replaces the end offset only when it lies across the centre from it (dot product
                // ≤ 0). A ship that ran past the centre is then pushed out on the side it came in.
                if (t > 0 && t <= 1)
                {
                    Vec2 back = from + v * t - c;
                    if (back.X * p.X + back.Y * p.Y <= 0) p = back;
                }
            }
            else
            {
                if (!(t > 0 && t <= 1)) continue;
                p = from + v * t - c;
            }
            Vec2 n = Unit(p);
            var clear = s;
            clear = clear with { Position = c + n * (group + Skin) };
            // Rock spin times the combined radius gives the surface speed that friction drags the
            // ship toward.
            s = Bounce(clear, n, Asteroid.SpinFor(r.Id) * group, out var speed);
            entered = true;
            if (speed > contact.Speed)
                contact = new(r.Id, c + n * r.Radius, speed);
        }
        if (!entered) return s;
        return Clear(s, radius, rocks);
    }

    static ShipState Bounce(ShipState s, Vec2 n, double surface, out double speed)
    {
        Vec2 v = s.Velocity;
        double d = v.X * n.X + v.Y * n.Y;
        speed = 0;
        if (d >= 0) return s;
        speed = -d;
        // The magnitude is clamped to 6..10 and the sign is kept; a zero surface speed counts as
        // positive and becomes 6.
        surface = Math.Clamp(Math.Abs(surface), MinSurfaceSpeed, MaxSurfaceSpeed)
                * (surface < 0 ? -1 : 1);

        // Example: velocity (0,-10) on normal (0,1) gives d = -10, speed 10, push = min(8, 1.2) =
        // 1.2 and pull = 0.35 × 11.2 = 3.92. With a surface speed of 7 and no sliding, shear
        // clamps to 3.92 and the velocity becomes (-3.92, 1.2). Hits slower than 3 get no push.
        double push = speed >= BounceMinSpeed ? Math.Min(BumpMax, speed * Bump) : 0;
        Vec2 tangent = new(-n.Y, n.X);
        double along = v.X * tangent.X + v.Y * tangent.Y;
        double pull = Friction * (speed + push);
        double shear = Math.Clamp(surface - along, -pull, pull);

        var r = s;
        r = r with { Velocity = v + n * (push - d) + tangent * shear };
        return r;
    }

    static ShipState Clear(ShipState s, double radius, IReadOnlyList<Asteroid> rocks)
    {
        if (Inside(s.Position, radius, rocks) < 0) return s;

        Vec2 p = s.Position;
        Vec2 best = p;
        double bestDistance = double.PositiveInfinity;
        void Try(Vec2 q)
        {
            double d = (q - p).LengthSquared;
            if (d >= bestDistance) return;
            if (Inside(q, radius, rocks) >= 0) return;
            bestDistance = d;
            best = q;
        }

        var nearby = new List<int>();
        for (int i = 0; i < rocks.Count; i++)
        {
            if (rocks[i].Depleted) continue;
            double reach = rocks[i].Radius + 5 * radius;
            if ((rocks[i].Position - p).LengthSquared < reach * reach) nearby.Add(i);
        }
        foreach (int i in nearby)
        {
            Vec2 c = rocks[i].Position;
            Vec2 away = Unit(p - rocks[i].Position);
            Try(c + away * (rocks[i].Radius + radius + Skin));
        }
        // Each pair of inflated circles adds its two intersection points as candidates, which are
        // places touching two rocks at once, such as a gap between them.
        for (int a = 0; a < nearby.Count; a++)
        for (int b = a + 1; b < nearby.Count; b++)
        {
            Vec2 ca = rocks[nearby[a]].Position;
            double ra = rocks[nearby[a]].Radius + radius + Skin * 2;
            Vec2 cb = rocks[nearby[b]].Position;
            double rb = rocks[nearby[b]].Radius + radius + Skin * 2;
            Vec2 between = cb - ca;
            double d = between.Length;
            if (d <= 0 || d >= ra + rb || d <= Math.Abs(ra - rb)) continue;

            // For ra = rb = 5 and d = 6, along = 3 and across = 4, so the candidates sit 4 units
            // either side of the centre line, 3 along it from ca.
            double along = (ra * ra - rb * rb + d * d) / (2 * d);
            double across = Math.Sqrt(Math.Max(0, ra * ra - along * along));
            Vec2 u = between * (1 / d);
            Vec2 mid = ca + u * along;
            Vec2 v = new(-u.Y, u.X);
            Try(mid + v * across);
            Try(mid - v * across);
        }
        // With no free candidate, the ship is pushed out of only the first rock it overlaps; the
        // early return above guarantees i is not -1 here.
        if (double.IsPositiveInfinity(bestDistance))
        {
            int i = Inside(p, radius, rocks);
            Vec2 c = rocks[i].Position;
            Vec2 away = Unit(p - rocks[i].Position);
            best = c + away * (rocks[i].Radius + radius + Skin);
        }

        var o = s;
        o = o with { Position = best };
        s = o;
        // Each nearby rock within four skins of the new position has the inward velocity component
        // removed, so the next step does not drive straight back in.
        foreach (int i in nearby)
        {
            double group = rocks[i].Radius + radius + Skin * 4;
            Vec2 away = best - rocks[i].Position;
            if (away.LengthSquared > group * group) continue;
            Vec2 n = Unit(away);
            double into = s.Velocity.X * n.X + s.Velocity.Y * n.Y;
            if (into >= 0) continue;
            o = s;
            o = o with { Velocity = s.Velocity - n * into };
            s = o;
        }
        return s;
    }

    static int Inside(Vec2 p, double radius, IReadOnlyList<Asteroid> rocks)
    {
        for (int i = 0; i < rocks.Count; i++)
        {
            if (rocks[i].Depleted) continue;
            double group = rocks[i].Radius + radius;
            if ((p - rocks[i].Position).LengthSquared < group * group) return i;
        }
        return -1;
    }

    static bool Near(Vec2 from, Vec2 to, Vec2 c, double reach)
        => !(Math.Min(from.X, to.X) - reach > c.X ||
             Math.Max(from.X, to.X) + reach < c.X ||
             Math.Min(from.Y, to.Y) - reach > c.Y ||
             Math.Max(from.Y, to.Y) + reach < c.Y);

    static Vec2 Unit(Vec2 v)
    {
        double m = v.Length;
        return m > 0 ? v * (1 / m) : new(0, 1);
    }
}
