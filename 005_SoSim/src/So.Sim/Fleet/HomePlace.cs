using System.Collections.Immutable;
using So.Catalog;

namespace So.Sim.Fleet;

/// <summary>
/// A home place: the system and the body within it.
/// </summary>
public readonly record struct HomePlace(uint System, uint Body);
