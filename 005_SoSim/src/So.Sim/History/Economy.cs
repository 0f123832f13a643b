/*
 * Declares a value-equal record tying a site, system and region to an item and unit count.
 */
namespace So.Sim.History;

using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Encounters;

public sealed record ElderCache(int SiteId, int System, SiteKind Kind, string Item, int Units, EncounterRegion Region);
