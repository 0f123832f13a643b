namespace So.Sim.World;

/// <summary>One row of the live star overlay: a phenomenon raised in a system, with its site
/// (the pin) and the body hint it stands by.</summary>
public readonly record struct OverlayRow(uint System, string Id, int Pin, uint Hint);
