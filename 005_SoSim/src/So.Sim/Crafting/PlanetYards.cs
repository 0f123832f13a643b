namespace So.Sim.Crafting;

/// <summary>
/// The yards a body has, by origin — one <see cref="CraftingCatalog.TypeRoute"/>'s worth of
/// capability. Taken as a value rather than read from the planets table in place.
/// </summary>
/// <param name="Bays">Ordinary drydocks.</param>
/// <param name="Bays2">Drydocks of the second design.</param>
/// <param name="Drydock">True: the Drydock facility.</param>
/// <param name="GreatSlip">True: the Great Slip.</param>
/// <param name="MobileYard">True: the Shipyard.</param>
/// <param name="Refinery">Ordinary refineries.</param>
public readonly record struct PlanetYards(
    int Bays,
    int Bays2,
    bool Drydock,
    bool GreatSlip,
    bool MobileYard,
    int Refinery = 0)
{
    /// <summary>Whether the body has any yard at all — false admits nothing.</summary>
    public bool Any => Bays > 0 || Bays2 > 0 || Drydock || GreatSlip || MobileYard || Refinery > 0;
}
