namespace So.Sim.World;

public sealed record FarSite(Vec2 Centre, double Radius, double Envelope,
    IReadOnlyList<(StarClass Class, double Epoch, Vec2 Centre)> Members, int Planets)
{
    /// <summary>
    /// A point closer than Radius + 500 counts as held; exactly that distance does not.
    /// </summary>
    public bool Holds(Vec2 p) => (p - Centre).Length < Radius + 500;

    /// <summary>The ground one world's pool plays to (R03): its own orbit
    /// past the company's field, clear of every other world.</summary>
    public double OrbitOf(int k) => Envelope + 2100 + 2000 * k;
}
