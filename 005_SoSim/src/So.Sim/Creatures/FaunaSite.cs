namespace So.Sim.Creatures;

/// <summary>
/// One sited group of creatures: its key, species, system, position, facing, seed and optional body.
/// </summary>
public sealed record FaunaSite(
    string Key, FaunaSpecies Species, uint System, Vec2 At, double Facing, ulong Seed, uint Body = 0);
