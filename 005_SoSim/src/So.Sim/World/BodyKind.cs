namespace So.Sim.World;

/// <summary>What a body in a sector is.</summary>
public enum BodyKind : byte
{
    Star, Planet, Moon, Station, TerranWorld, WaterWorld,
}
