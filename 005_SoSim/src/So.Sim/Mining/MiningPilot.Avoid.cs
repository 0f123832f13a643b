using So.Sim.Flight;
using So.Sim.Traffic;

namespace So.Sim.Mining;

public static partial class MiningPilot
{
    /// <summary>The rocks close enough to matter this tick: within the look-ahead (300 m and six
    /// seconds of the ship's speed) of the hull's edge, in the order given. The span lives in a
    /// per-thread scratch array until the next call.</summary>
    private static ReadOnlySpan<Asteroid> Near(ShipState s, double hitRadius, IReadOnlyList<Asteroid> rocks)
    {
        double look = 300 + s.Speed * 6 + hitRadius;
        _near ??= new Asteroid[16];
        int n = 0;
        foreach (var rock in Span(rocks))
        {
            if (rock.Depleted) continue;
            double reach = look + rock.Radius;
            var d = rock.Position - s.Position;
            if (Math.Abs(d.X) > reach || Math.Abs(d.Y) > reach || d.LengthSquared > reach * reach) continue;
            if (n == _near.Length) Array.Resize(ref _near, n * 2);
            _near[n++] = rock;
        }
        return _near.AsSpan(0, n);
    }

    /// <summary>The wanted velocity with its approach to each near rock capped at what still stops
    /// short of the rock's clearance; inside the clearance the cap turns outward.</summary>
    private static Vec2 Caps(Vec2 v, ShipState s, HullStats hull, double hitRadius, ReadOnlySpan<Asteroid> near)
    {
        foreach (var rock in near)
        {
            var to = rock.Position - s.Position;
            double dist = to.Length;
            if (dist < 1e-9) continue;
            var away = to * (1 / dist);
            double allowed = ClosingLimit(hull, s.CargoMass, dist - rock.Radius - hitRadius - ClearanceAt(s.Speed));
            double along = v.X * away.X + v.Y * away.Y;
            if (along > allowed) v -= away * (along - allowed);
        }
        return v;
    }

    /// <summary>The wanted velocity slid round the near rocks: what it loses heading into a rock is
    /// partly turned sideways, toward the side of the rock the goal lies on, so a ship passes a rock
    /// in its way instead of stopping at it.</summary>
    private static Vec2 Slide(ShipState s, HullStats hull, double hitRadius, Vec2 wanted, ReadOnlySpan<Asteroid> near, Vec2 goal)
    {
        var v = wanted;
        var toGoal = goal - s.Position;
        foreach (var rock in near)
        {
            var to = rock.Position - s.Position;
            double dist = to.Length;
            if (dist < 1e-9) continue;
            var away = to * (1 / dist);
            double allowed = ClosingLimit(hull, s.CargoMass, dist - rock.Radius - hitRadius - ClearanceAt(s.Speed));
            double along = v.X * away.X + v.Y * away.Y;
            if (along <= allowed) continue;
            double excess = along - allowed;
            v -= away * excess;
            var side = new Vec2(-away.Y, away.X);
            int sign = toGoal.X * side.X + toGoal.Y * side.Y >= 0 ? 1 : -1;
            if (Math.Abs(v.X * side.X + v.Y * side.Y) < excess * 0.5) v += side * (sign * excess * 0.5);
        }
        return v;
    }

    /// <summary>The last word on an input near rocks: brake when closing on one faster than the ship
    /// can stop short of it, and stop burning with the nose on a rock a few metres off.</summary>
    public static ShipInput Guard(ShipInput input, ShipState s, HullStats hull, double hitRadius, IReadOnlyList<Asteroid> rocks)
    {
        if (input.Brake) return input;
        foreach (var rock in Near(s, hitRadius, rocks))
        {
            var to = rock.Position - s.Position;
            double dist = to.Length;
            if (dist < 1e-9) continue;
            double gap = dist - rock.Radius - hitRadius;
            var toward = to * (1 / dist);
            double closing = s.Velocity.X * toward.X + s.Velocity.Y * toward.Y;
            if (closing > 1 && gap < closing * 3 && closing > NpcSteering.StoppableSpeed(hull, s.CargoMass, Math.Max(0, gap - SqueezeClearance)))
                return input with { Thrust = false, Turn = 0, Brake = true };
            var nose = s.Forward;
            if (input.Thrust && gap < Clearance && nose.X * toward.X + nose.Y * toward.Y > 0.3)
                input = input with { Thrust = false };
        }
        return input;
    }
}
