namespace So.Sim.World;

/// <summary>One star-level row a system carries from the live overlay: the phenomenon's id,
/// its site (the pin) and the body hint it stands by.</summary>
public readonly record struct StarLevelRow(string Id, int Pin, uint Hint);
