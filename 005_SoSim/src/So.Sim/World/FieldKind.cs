namespace So.Sim.World;

/// <summary>The kind of a space field: the shape and rules a phenomenon takes in a sector.</summary>
public enum FieldKind : byte
{
    Nebula, Gas, Cloud, RadiationBelt, IonStorm, Seam, Magnetar, Flare, Beam, CometTail, Blastwall,
    Eclipse, Gate, GateNetwork, Tube, Spear, NullZone, TearingBand, Echo, Replay, Fountain, Ribs, Arc,
    Pinwheel, Lattice, Pulse, Eddy, Lens, LensGhost, Ring, TimePocket, WhiteHole,
}
