using So.Contracts;

namespace So.Contracts;

[Message(3603)]
public sealed record TastingHallBuy
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";   // BEA commodity symbol (e.g. "HYDROGEN")

    [Field(3)]
    public int Quantity { get; init; } = 1;

    [Field(4)]
    public bool UseVoucher { get; init; }
}

[Message(3604)]
public sealed record OriginNotice
{
    [Field(1)]
    public OriginNoticeCode Kind { get; init; }

    [Field(2, MaxLength = 256)]
    public string Text { get; init; } = "";

    [Field(3)]
    public uint SystemId { get; init; }       // BEA system, for click-to-focus; 0 = none

    [Field(4)]
    public uint BodyId { get; init; }         // 0 = none, else a scan id on that system's map
}

[Message(1350)]
public sealed record HazardNotice
{
    [Field(1)]
    public HazardNoticeCode Code { get; init; }

    [Field(2)]
    public uint SystemId { get; init; }       // BEA system, for click-to-focus; 0 = none

    [Field(3)]
    public double Share { get; init; }        // bubble crossing: the faction's share

    [Field(4, MaxLength = 64)]
    public string Detail { get; init; } = "";
}
