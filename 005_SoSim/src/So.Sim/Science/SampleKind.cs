namespace So.Sim.Science;

/// <summary>
/// The kinds of thing that yields scannable samples.
/// </summary>
public sealed record SampleKind
{
    /// <summary>
    /// The kind's key; a subject's Kind is the part of that subject's own id before its first dot.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// The domain scanning these samples advances.
    /// </summary>
    public string Domain { get; init; } = "";
    /// <summary>
    /// Whether each sample keeps getting staler as it waits — anomalies only.
    /// </summary>
    public bool Perishes { get; init; }
    /// <summary>
    /// The cell that recovers them, empty when the wreck does.
    /// </summary>
    public string Cell { get; init; } = "";
}
