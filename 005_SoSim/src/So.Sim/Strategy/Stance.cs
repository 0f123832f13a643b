namespace So.Sim.Strategy;

/// <summary>How two civs stand, from their relation and wars.</summary>
public enum Stance : byte
{
    Allied,
    Friendly,
    Neutral,
    Tense,
    ColdWar,
    War,
}
