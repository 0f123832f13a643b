using So.Sim.Flight;

namespace So.ClientCore;

/// <summary>
/// The ON/OFF "safe firing" mode: while it is on, fire pulses are dropped while
/// the friendly fire check holds the fire. Every other input passes straight
/// through, so the player can keep flying and cutting while the guns wait.
/// </summary>
public sealed class SafeFire
{
    /// <summary>True while safe firing held fire this frame</summary>
    public bool Holding { get; private set; }

    /// <summary>Hold fire while this mode is on, Blast mode is on and the alarm
    /// is red: a ship is in the line of fire.</summary>
    public ShipInput Apply(ShipInput input, bool enabled, bool blastMode, BlastAlarm alarm)
    {
        // This is recomputed every call. Amber never holds fire, and only a frame with a fire
        // pulse sets Holding.
        Holding = enabled && blastMode && input.Fire && alarm == BlastAlarm.Red;
        if (!Holding) return input;
        var held = input;
        held.Fire = false;
        return held;
    }
}
