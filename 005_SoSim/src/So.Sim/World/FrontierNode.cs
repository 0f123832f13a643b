/*
 * Holds one frontier map node's data as a sealed positional record.
 */
using So.Catalog;
namespace So.Sim.World;

/// <summary>
/// Generated equality compares the Tags array by reference, so two nodes whose tags merely match
/// are not equal.
/// </summary>
public sealed record FrontierNode(
    uint Id, string Name, Vec2 MapPosition, StarClass Star, string[] Tags,
    int Depth, int Band, double Security, string Faction,
    double StationChance, string? Remnant = null, string? Later = null);
