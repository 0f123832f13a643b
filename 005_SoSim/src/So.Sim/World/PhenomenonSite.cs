namespace So.Sim.World;

/// <summary>A named wonder pinned to its spot in a system. The catalogue's payload is the
/// site name alone; the sim owns where it lives and shows what it does.</summary>
public sealed record PhenomenonSite(string Phenomenon, Vec2 Position)
{
    /// <summary>
    /// Exact, case-sensitive match on the name; "the_undertow" counts as a black hole.
    /// </summary>
    public bool IsBlackHole => Phenomenon is
        "accreting_black_hole" or "dormant_black_hole" or "micro_black_hole" or "the_undertow";
}
