namespace So.Sim.World;

/// <summary>The shape of a star system: how busy its sky is and what it is for.</summary>
public enum Archetype : byte
{
    Hub, Passage, Home, Core, Frontier,
    ColdDark, DimStar, BareSystem, LoneGiant, WorkingSystem, TwinSuns, GiantsCourt, LivingWorld,
    Motherlode, Scatter, CrowdedSky, Cloudy, Showpiece,
}
