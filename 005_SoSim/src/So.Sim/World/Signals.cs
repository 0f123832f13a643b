using So.Catalog;

namespace So.Sim.World;

/// <summary>
/// How a repeating signal keeps its beat - a wreck still humming, a ruin unwinding, the odd living one.
/// The kind changes nothing in play - the pulse is the same - it's a line of prose and a colour in the sky.
/// </summary>
public enum SignalSource
{
    Pulsar,
    Wreck,
    Ruin,
    Living,
}

/// <summary>
/// The pulsing thing in a system. One per system that says so, where, how it beats, when a phase first lowers.
/// Nothing on it is saved - the whole cycle is arithmetic off the tick (`(tick + Phase) mod Period < PulseTicks`) -
/// so the simulation has nothing to move.
/// </summary>
/// <param name="Source">How the signal keeps its beat - the grounded-in-the-cosmos reason, for prose and the sky.</param>
public sealed record SignalSite(
    uint System,
    Vec2 Position,
    long Period,
    long PulseTicks,
    long Phase,
    SignalSource Source,
    uint Seed
)
{
    /// <summary>Whether the pulse is lit at this tick.</summary>
    public bool PulsingAt(long tick) => Period > 0 && Mod(tick + Phase, Period) < PulseTicks;

    /// <summary>The next tick the pulse lights - this tick itself if it's already pulsing. What the tapper sells.</summary>
    public long NextPulse(long tick)
    {
        // Mod gives the tick's place in the cycle. Inside the pulse the answer is the tick it lit,
        // at or before this one; otherwise it is the next cycle's start. With Period 100 and
        // PulseTicks 10, place 95 gives tick+5 and place 3 gives tick-3.
        var mod = Mod(tick + Phase, Period);
        return mod < PulseTicks ? tick - mod : tick - mod + Period;
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so adding m and folding again keeps the result in [0, m)
    /// for negative ticks: Mod(-3, 10) = 7.
    /// </summary>
    private static long Mod(long a, long m) => ((a % m) + m) % m;
}

/// <summary>
/// Repeating signals: a steady pulsing light in some systems that a ship can sell the location of at a beacon tapper.
/// The source is the beacon of a wreck or ruin, the odd one the shape of a far-off living signal.
/// Pure function of the system, like the jump stones - regenerated on demand, nothing saved.
/// </summary>
public static class Signals
{
    /// <summary>How long the light is lit, real seconds - what a tapper cares about is when the next one lights, on the timer.</summary>
    public const int PulseSeconds = 6;

    // A whole cycle takes 4-12 minutes, whole minutes so the next pulse lands on the tapped minute's mark.
    public const int MinCycleMinutes = 4;
    public const int MaxCycleMinutes = 12;

    /// <summary>How close you have to be to the signal for a ship tap to know its position - the mind-to-mind range.</summary>
    public const double SeenWithin = 2500;

    // Folded with the system id, so each system draws its own stream ("TICK" twice).
    private const ulong Salt = 0x5449_434B_5449_434B;

    public static SignalSite? Of(StarSystem s)
    {
        if (!s.Phenomena.Contains("repeating_signal"))
            return null;
        // The order of these draws is part of the world. Reordering them moves every system's
        // signal.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id));
        // floor(9 × [0,1)) picks 0..8, so the cycle is a whole 4..12 minutes. A draw of 0.5 gives
        // 8 minutes.
        var cycle = (MinCycleMinutes + (long)Math.Floor((MaxCycleMinutes - MinCycleMinutes + 1) * rng.NextDouble())) * 60L * SimConstants.SimulationTickHz;
        var phase = (long)Math.Floor(cycle * rng.NextDouble());
        // Ruin 40%, Wreck 25%, Living 35%. Pulsar is never drawn here.
        var roll = rng.NextDouble();
        var source =
            roll < 0.4 ? SignalSource.Ruin
            : roll < 0.65 ? SignalSource.Wreck
            : SignalSource.Living;
        var seed = (uint)(rng.Next() & 0xFF_FF_FF_FF);
        return new SignalSite(s.Id, SpaceFields.ClearPoint(s, 800, seed), cycle, PulseSeconds * SimConstants.SimulationTickHz, phase, source, seed);
    }
}
