/*
 * Mutable record for one grazer as a struct: motion, size, a mood with its end tick, fullness, and
 * a uint Threat.
 */
namespace So.Sim.Creatures;

public struct Grazer {
    public uint Id;
    public uint Seed;
    public Vec2 Position;
    public Vec2 Velocity;
    public double Size;
    public GrazerMood Mood;
    public long MoodUntil;
    public Vec2 Target;
    public double Fullness;
    public long PulseTick;
    public uint Threat;
}
