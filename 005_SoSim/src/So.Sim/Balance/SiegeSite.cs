namespace So.Sim.Balance;

/// <summary>The kind of holding a siege is fought at.</summary>
public enum SiegeSite : byte
{
    Pickets,
    RichFrontier,
    PlatformsT4,
    ProtectedCore,
}
