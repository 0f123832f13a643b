namespace So.Sim.Balance;

/// <summary>
/// A dynamic alliance of holders with a pooled treasury.
/// </summary>
public sealed class AgentAlliance
{
    public int Id;
    public string Tag = "";
    public int Origin, Home, FoundedDay;
    public bool Dissolved;
    /// <summary>
    /// readonly fixes the list instance only; members are added and removed in place.
    /// </summary>
    public readonly List<int> Members = new();
    /// <summary>Claims, as agent indices.</summary>
    public readonly List<int> Claims = new();
    public long Treasury;                                // pooled capital, spendable
    /// <summary>
    /// The alliance's patron; -1 = no patron.
    /// </summary>
    public int Patron = -1;
}
