namespace So.Sim.Flight;

/// <summary>One sample of player piloting intent. The sim never reads keys, so replays and bots drive it
/// through exactly these fields. This is raw intent, not a processed vector.</summary>
/// <param name="Thrust">Forward thrust along the nose.</param>
/// <param name="Turn">Signed turn input: -1 port, 0 steady, +1 starboard.</param>
/// <param name="Brake">Retro fire against the heading.</param>
/// <param name="Fire">Sustained use of the fitted turrets.</param>
/// <param name="Interact">Dock/launch/warp prompts.</param>
/// <param name="Mine">Manual mining cycle.</param>
/// <param name="AutoMine">Toggle the automatic mining cycle on the locked rock.</param>
/// <param name="Afterburner">Hold to burn the afterburn bank for extra thrust.</param>
/// <param name="Surge">Surge request.</param>
public record struct ShipInput(
    bool Thrust,
    int Turn,
    bool Brake,
    bool Fire = false,
    bool Interact = false,
    bool Mine = false,
    bool AutoMine = false,
    bool Afterburner = false,
    bool Surge = false)
{
    /// <summary>No intent: coast, hull over, guns cold.</summary>
    public static readonly ShipInput None = new(false, 0, false, false, false, false, false, false, false);
}
