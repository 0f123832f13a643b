namespace So.Sim.Colonies;

/// <summary>How a pilot stays on a world they land on: walking its ground, or bound to the ship.</summary>
public enum StayKind : byte
{
    Walk, ShipBound,
}
