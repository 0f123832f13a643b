namespace So.Sim.Crafting;

/// <summary>
/// A craftable item: a raw extraction resource, a refined material, or a fitting or
/// cargo good. <see cref="UnitTonnes"/> is the carry weight of one unit.
/// </summary>
public sealed record ItemDef(string Id, string Name, ItemKind Kind, double UnitTonnes)
{
    /// <summary>True for a good that perishes while stocked.</summary>
    public bool Perishable { get; init; }
}
