namespace So.Contracts;

/// <summary>
/// What one system holds right now: its ships by class and its neighbours.
/// </summary>
[Message(3101)]
public sealed record SectorPicture
{
    /// <summary>
    /// The queried system.
    /// </summary>
    [Field(1)]
    public uint SystemId { get; init; }

    /// <summary>
    /// Total ships in the system.
    /// </summary>
    [Field(2)]
    public int Ships { get; init; }

    /// <summary>
    /// Ship-class names.
    /// </summary>
    [Field(3, MaxLength = 32)]
    public string[] Classes { get; init; } = [];

    /// <summary>
    /// Parallel to classes: how many of that class are in the system.
    /// </summary>
    [Field(4, MaxLength = 32)]
    public uint[] ClassCounts { get; init; } = [];

    /// <summary>
    /// The neighbouring systems.
    /// </summary>
    [Field(5, MaxLength = 16)]
    public uint[] Neighbours { get; init; } = [];

    /// <summary>
    /// Parallel to neighbours: a count per neighbour.
    /// </summary>
    [Field(6, MaxLength = 16)]
    public uint[] NeighbourCounts { get; init; } = [];
}
