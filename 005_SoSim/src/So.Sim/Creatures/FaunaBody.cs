/*
 * Mutable per-creature record kept as a value type: motion vectors, size, health, a FaunaState
 * with tick bounds, and target, prey and timing fields. Copies are made on assignment, so any
 * change must be written back to where the body is stored.
 */
using So.Sim.Economy;
using So.Sim.Flight;

namespace So.Sim.Creatures;

public struct FaunaBody {
    public uint Id;
    public uint Seed;
    public Vec2 Position;
    public Vec2 Velocity;
    public Vec2 Facing;
    public double Size;
    public double Health;
    public FaunaState State;
    public long Since;             // sim-tick, entered state
    public long Until;
    public Vec2 Target;
    public uint Prey;
    public long LastSensed;
    public long LastAct;
    public int ActTicks;
    public bool Gone;
    public uint KilledBy;

    public uint Clung;
    public Vec2 Grip;
    public bool Open;
    public long CycleSince;
    public int ShakeTicks;
}
