using So.Catalog;

namespace So.Sim.Strategy;

/// <summary>One held system and what the occupier has there.</summary>
public readonly record struct PlayerHolding(int System, uint Body, Guid Side, string Tag, bool Protected);
