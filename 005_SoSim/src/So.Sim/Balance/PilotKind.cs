namespace So.Sim.Balance;

/// <summary>How the fight harness flies a ship.</summary>
public enum PilotKind : byte
{
    Idle,
    Hold,
    Close,
    Kite,
    Hunt,
    Chase,
    Flee,
    Npc,
    Fight,
    Standard,
    Fair,
    Player,
}
