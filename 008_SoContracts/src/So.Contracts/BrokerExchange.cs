namespace So.Contracts;

/// <summary>
/// Client → server: list every material price at the named body.
/// </summary>
[Message(1400)]
public sealed record BrokerQuery
{
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// Together with BodyId, names the body whose material prices are listed.
    /// </summary>
    [Field(2)]
    public uint SystemId { get; init; }

    [Field(3)]
    public uint BodyId { get; init; }
}
