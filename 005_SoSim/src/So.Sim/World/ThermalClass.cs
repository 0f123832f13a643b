namespace So.Sim.World;

/// <summary>A body's thermal band, hottest first; <see cref="Unknown"/> (the default) for none.</summary>
public enum ThermalClass : byte
{
    Unknown, HyperThermo, Thermo, Meso, CryoMeso, Psychro, HypoPsychro,
}
