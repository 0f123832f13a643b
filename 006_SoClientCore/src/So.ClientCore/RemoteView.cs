/*
 * Keeps one remote ship's previous and present snapshot states plus visual offsets; drawing blends
 * the two states by alpha and adds the offsets.
 */
namespace So.ClientCore;

using So.Sim;
using So.Sim.Flight;
using So.Sim.Net;

public sealed class RemoteView
{
    public required uint Id { get; init; }
    public ShipState Present { get; internal set; }
    public ShipState PreviousPresent { get; internal set; }
    public ShipInput LastInput { get; internal set; }
    public long SnapshotTick { get; internal set; }
    public Vec2 VisualError { get; internal set; }
    public double VisualHeadingError { get; internal set; }
    public CombatView Combat { get; internal set; }
    public bool Detailed { get; internal set; }
    public Vec2 DrawnAt(double alpha) => PreviousPresent.Position + (Present.Position - PreviousPresent.Position) * alpha + VisualError;
    /// <summary>
    /// Heading blends through FixedAngle.Delta, so a turn across the wrap point stays a small turn.
    /// </summary>
    public double DrawnHeading(double alpha) => PreviousPresent.Heading + FixedAngle.Delta(PreviousPresent.Heading, Present.Heading) * alpha + VisualHeadingError;
}
