using So.Sim.Flight;

namespace So.Sim.Net;

public sealed class SimPacketException : Exception
{
    public SimPacketException(string message) : base(message)
    {
    }
}

/// <summary>
/// The player's optional map-pane view rectangle: centre and half-extents (metres).
/// </summary>
public readonly record struct ViewRect(int CenterX, int CenterY, int HalfWidth, int HalfHeight)
{
    /// <summary>The largest half-extent a view may have along either axis (1000 km).</summary>
    public const int MaxHalfExtent = 1_000_000;

    /// <summary>
    /// Edges are inclusive: a point exactly HalfWidth from the centre is inside.
    /// </summary>
    public bool Contains(Vec2 offset) =>
        Math.Abs(offset.X - CenterX) <= HalfWidth && Math.Abs(offset.Y - CenterY) <= HalfHeight;
}

/// <summary>
/// An input packet's contents: the newest frame's tick plus up to <see cref="MaxFrames"/> frames
/// newest first, the acknowledged snapshot tick, the target entity id (0 = none), the optional
/// view rectangle, and a history mask acknowledging earlier snapshots.
/// </summary>
public sealed record InputPacket(
    long NewestTick,
    ShipInput[] Frames,     // newest first
    long AckSnapshotTick,
    uint Target = 0,
    ViewRect? View = null,
    uint AckMask = 0)
{
    /// <summary>
    /// Frames cover NewestTick - 3 through NewestTick, so one packet can refill up to three earlier
    /// ticks whose own packets were lost.
    /// </summary>
    public const int MaxFrames = 4;
}
