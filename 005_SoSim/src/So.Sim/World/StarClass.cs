namespace So.Sim.World;

/// <summary>
/// A system's star. The main-sequence letters come first, hottest to coolest, so
/// <c>star &lt;= StarClass.M</c> reads "a main-sequence star"; the remnants, dwarfs,
/// giants and the starless follow, then the rarer classes some rules name.
/// </summary>
public enum StarClass : byte
{
    O, B, A, F, G, K, M,
    WhiteDwarf, NeutronStar, BrownDwarf, Giant, BlackHole, Starless,
    HotSupergiant, Supergiant,
    StellarMass, IntermediateMass, Supermassive, StellarRemnant, AncientRemnant,
    Vor, Outlaw,
}
