namespace So.Contracts;

/// <summary>
/// One system's bodies.
/// </summary>
[Message(30)]
public sealed record SectorInfo
{
    /// <summary>The system's own name.</summary>
    [Field(1, MaxLength = 64)]
    public required string Name { get; init; } = "";

    /// <summary>
    /// Required, so every initializer must set this; the empty default remains only when
    /// construction bypasses required-member checks.
    /// </summary>
    [Field(2, MaxLength = 256)]
    public required BodyInfo[] Bodies { get; init; } = [];

    [Field(3)]
    public required uint SystemId { get; init; }

    [Field(4)]
    public required double Security { get; init; }

    /// <summary>The owning government, when somebody holds it.</summary>
    [Field(5, MaxLength = 64)]
    public required string Faction { get; init; } = "";
}
