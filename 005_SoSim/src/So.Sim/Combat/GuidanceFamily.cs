namespace So.Sim.Combat;

/// <summary>How a guided round (or the decoy that spoofs it) finds its mark. A shot's packed byte
/// carries the family in its high nibble beside the flak bit (bit 6), so the four families a round
/// flies with sit in bits 4-5; <see cref="MassLock"/> never rides the wire and
/// <see cref="Inertial"/> takes bit 7.</summary>
public enum GuidanceFamily : byte
{
    None = 0,
    Thermal = 1,
    ActiveRadar = 2,
    DriveSignature = 3,
    MassLock = 4,
    Inertial = 8,
}
