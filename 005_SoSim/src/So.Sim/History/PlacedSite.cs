using So.Sim.World;

namespace So.Sim.History;

/// <summary>A site an ancient people left in the galaxy: its system, kind, species, body, position, when it
/// was built and when it fell, the event behind it and its size.</summary>
public sealed record PlacedSite(int Id, int System, SiteKind Kind, int Species, uint BodyId, Vec2 Position,
    int BuiltYearsAgo, int FellYearsAgo, int Event, int Size)
{
    /// <summary>True for the site kinds numbered below 20 — the remains a people left behind.</summary>
    public bool Remains => (byte)Kind < 20;
}
