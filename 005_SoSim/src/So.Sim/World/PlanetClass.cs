namespace So.Sim.World;

/// <summary>What a planet or moon is made of and how it looks; <see cref="None"/> for a station.</summary>
public enum PlanetClass : byte
{
    /// <summary>
    /// Zero, so an unset class reads as a station.
    /// </summary>
    None,
    Desert, Eyeball, Carbon, Rock, Shattered, Lava, Ocean, Steam, ToxicGreenhouse, Garden,
    Ice, Frozen, Methane, Cryo, Iron, Barren, Snowball, Iceteroid, ShiveringWorld, Babel,
    MiniNeptune, HotGiant, PuffyGiant, WarmGiant, Giant, ColdGiant, IceGiant,
}
