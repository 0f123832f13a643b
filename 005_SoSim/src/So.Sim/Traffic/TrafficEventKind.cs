namespace So.Sim.Traffic;

/// <summary>What a <see cref="TrafficEvent"/> records.</summary>
public enum TrafficEventKind : byte
{
    /// <summary>
    /// Stored as a byte.
    /// </summary>
    Delivered,
    HaulerLost,
    HaulerEscaped,
    PirateDown,
    Replaced,
}
