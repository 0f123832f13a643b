using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Traffic;

/// The separation pass over a whole sector: every other ship and every body a steering pass has not been told to
/// leave out.
public static partial class Avoidance
{
    /// The wanted velocity with every contact's cap applied in turn.
    public static Vec2 Wanted(SectorWorld world, int self, Vec2 wanted, Vec2 goal, Ignore ignore = default)
    {
        ShipState s = world.StateAt(self);
        HullStats hull = world.HullAt(self);
        double hit = world.DefenseStatsAt(self).HitRadius;
        if (!ignore.Ships)
            for (int i = 0; i < world.Count; i++)
            {
                if (i == self || world.IdAt(i).Value == ignore.Ship) continue;
                wanted = AvoidShip(s, hull, hit, wanted, world.StateAt(i), world.DefenseStatsAt(i).HitRadius, goal);
            }
        foreach (Body b in world.Bodies)
            if (b.Id != ignore.Body)
                wanted = AvoidBody(s, hull, hit, wanted, b, goal);
        return wanted;
    }

    /// The input with every other ship's goal guard applied in turn.
    public static ShipInput Guard(SectorWorld world, int self, ShipInput input, Ignore ignore = default)
    {
        if (ignore.Ships) return input;
        ShipState s = world.StateAt(self);
        HullStats hull = world.HullAt(self);
        double hit = world.DefenseStatsAt(self).HitRadius;
        for (int i = 0; i < world.Count; i++)
        {
            if (i == self || world.IdAt(i).Value == ignore.Ship) continue;
            input = GuardShip(input, s, hull, hit, world.StateAt(i), world.DefenseStatsAt(i).HitRadius);
        }
        return input;
    }
}
