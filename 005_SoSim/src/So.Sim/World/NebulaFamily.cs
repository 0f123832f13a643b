namespace So.Sim.World;

/// <summary>The family a nebula belongs to: its colour, its effect and its contents.</summary>
public enum NebulaFamily : byte
{
    Ink, Ember, Static, Caustic, Spore, Fog, Veil, Pyre, Lanes,
    Pale, Shadow, Mire,
    Emission, Reflection, Planetary, Supernova, Aurora,
    Dust, Clear, Void, Tide,
}
