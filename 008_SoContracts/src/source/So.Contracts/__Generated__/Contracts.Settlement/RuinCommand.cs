namespace So.Contracts;

/// <summary>In, ruin rummage intent for one site.</summary>
[Message(2205u)]
public sealed record RuinCommand
{
    [Field(1)]
    public Guid CommandId { get; set; }

    [Field(2)]
    public RuinCommandCode Code { get; set; }

    [Field(3)]
    public uint SiteId { get; set; }
}
