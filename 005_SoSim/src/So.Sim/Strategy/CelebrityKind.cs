namespace So.Sim.Strategy;

/// <summary>The kind of celebrity ship a civ sends round its route.</summary>
public enum CelebrityKind : byte
{
    Yacht,
    Procession,
    Delegation,
    Racer,
    RoyalBarge,
}
