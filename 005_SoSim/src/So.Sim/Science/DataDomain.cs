namespace So.Sim.Science;

/// <summary>
/// The domain card reprints per kind: kind to the domain the data union learns.
/// </summary>
public sealed record DataDomain
{
    /// <summary>
    /// The key a sample kind's Domain property names when its scans advance this domain.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// The card reprinted into this domain.
    /// </summary>
    public string Item { get; init; } = "";
    /// <summary>
    /// The first card step's name.
    /// </summary>
    public string First { get; init; } = "";
}
