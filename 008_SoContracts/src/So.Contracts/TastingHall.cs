/*
 * Declares message records for a tasting hall exchange and two notice types, all tagged with a
 * message number and numbered fields. A query carries a command id and an offset. The view answers
 * with a port, system and body ids, up to 256 lines, a greeting, a voucher flag, and an offset
 * beside a total. A buy names an item, a quantity and whether to use a voucher. The notices carry
 * a kind or code plus optional location ids.
 */
using So.Contracts;

namespace So.Contracts;

[Message(3600)]
public sealed record TastingHallQuery
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public int Offset { get; init; }
}

[Message(3601)]
public sealed record TastingHallView
{
    [Field(1, MaxLength = 64)]
    public string Port { get; init; } = "";

    [Field(2)]
    public uint SystemId { get; init; }

    [Field(3)]
    public uint BodyId { get; init; }

    [Field(4)]
    public bool Stall { get; init; }

    [Field(5, MaxLength = 256)]
    public TastingHallLine[] Lines { get; init; } = [];

    [Field(6, MaxLength = 200)]
    public string Greeting { get; init; } = "";

    [Field(7)]
    public bool HasVoucher { get; init; }

    [Field(8)]
    public int Offset { get; init; }

    [Field(9)]
    public int Total { get; init; }
}

[Message(3602)]
public sealed record TastingHallLine
{
    [Field(1, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(2, MaxLength = 64)]
    public string Name { get; init; } = "";

    [Field(3)]
    public int Tier { get; init; }

    [Field(4)]
    public long Price { get; init; }

    [Field(5)]
    public bool Locked { get; init; }

    /// <summary>
    /// Needs is limited to 24 characters, tighter than the 64 allowed for Item and Name.
    /// </summary>
    [Field(6, MaxLength = 24)]
    public string Needs { get; init; } = "";

    [Field(7)]
    public bool VoucherCovers { get; init; }
}

[Message(3603)]
public sealed record TastingHallBuy
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";   // BEA commodity symbol (e.g. "HYDROGEN")

    /// <summary>
    /// Quantity starts at 1, so a buy built without setting it asks for a single unit.
    /// </summary>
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

/// <summary>
/// HazardNotice takes message number 1350, outside the 3600 range used by the tasting hall records
/// above it.
/// </summary>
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
