namespace So.Contracts;

/// <summary>
/// One row of the ban table: a command and its ban.
/// </summary>
[Message(6309u)]
public sealed record BanTableEntry
{
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// Ban stays zero when an initializer leaves it unset.
    /// </summary>
    [Field(2)]
    public int Ban { get; init; }
}
