namespace So.Sim.Balance;

/// <summary>Who comes along in a party escape.</summary>
public enum PartyKind : byte
{
    None,
    Peers,
    Tackle,
    Pinner,
    Both,
}
