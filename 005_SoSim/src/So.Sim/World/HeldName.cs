namespace So.Sim.World;

/// <summary>A name held in a system: the name, its code, why, and which people holds it.</summary>
public sealed record HeldName(
    uint System,
    string? People,
    string Name,
    string Code,
    string? Nickname,
    string Why);
