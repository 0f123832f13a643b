namespace So.Contracts;

/// A published news headline; `SystemId` is meaningful only when `HasSystem` is set.
[Message(1100)]
public sealed record GalaxyHeadline
{
    [Field(1)]
    public long Id { get; init; }

    [Field(2)]
    public long StrategicTick { get; init; }

    [Field(3)]
    public NewsKindCode Kind { get; init; }

    [Field(4, MaxLength = 200)]
    public string Text { get; init; } = "";

    /// <summary>
    /// Ignore unless HasSystem is set; the separate flag, not a sentinel id, marks that no system
    /// applies.
    /// </summary>
    [Field(5)]
    public uint SystemId { get; init; }

    [Field(6)]
    public bool HasSystem { get; init; }
}
