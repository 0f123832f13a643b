using So.Catalog;
using So.Sim.Mining;

namespace So.Sim.Fleet;

/// <summary>Something that happened to a spacecraft.</summary>
public readonly record struct CraftEvent(CraftEventKind Kind, uint Ship, CraftDef Craft, Guid Owner,
    Guid NewOwner = default, OreHold Ore = default, IReadOnlyList<string>? Items = null, uint Carrier = 0);
