namespace So.Sim.Science;

/// <summary>
/// One pool of scannable samples — a body, or a named anomaly kind.
/// </summary>
public sealed record SampleSubject
{
    /// <summary>
    /// Must hold at least one dot. Kind is recomputed from it on every read and takes the text
    /// before the first dot, so "a.b.c" gives kind "a". An id with no dot makes reading Kind throw.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Where drive sweeps of the named kind turn up more of these ("" for worldside-only subjects).
    /// </summary>
    public string Source { get; init; } = "";
    /// <summary>
    /// Data cards a scan of one is worth; the union keeps the highest any colony seen, head rule on a tie.
    /// </summary>
    public int Tier { get; init; }
    /// <summary>
    /// Depth of the step the cards open. Set by the step that links the subject for first study — recorded in the sim, unread by it.
    /// </summary>
    public int Rank { get; init; }
    /// <summary>
    /// Whether surveying finds more of it than surveying Ceres does. Entry only, unread by the sim, like Rank.
    /// </summary>
    public bool Deep { get; init; }
    /// <summary>
    /// What read it: "element:" for a substance with its name, "instrument:" for one that needs a certain cell, else an engine:// address the manuscript's door plate is.
    /// </summary>
    public string Needs { get; init; } = "";
    /// <summary>
    /// The kind every sample of this subject yields — the prefix before the first dot in the id.
    /// </summary>
    public string Kind => Id[..Id.IndexOf('.')];
}
