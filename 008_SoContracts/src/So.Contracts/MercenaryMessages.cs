namespace So.Contracts;

/// <summary>
/// One hireable captain on the station board.
///
/// Locked is the EMPTY STRING when the offer is available to hire; when it's
/// non-empty, it's a human-readable reason why hiring is refused.
/// </summary>
[Message(6669)]
public sealed record MercenaryOfferInfo
{
    [Field(1, MaxLength = 64)]
    public string OfferId { get; init; }

    [Field(2, MaxLength = 64)]
    public string HullId { get; init; }

    [Field(3, MaxLength = 32)]
    public string Name { get; init; }

    [Field(4)]
    public int Tier { get; init; }

    [Field(5)]
    public long Wage { get; init; }

    [Field(6)]
    public bool Agent { get; init; }

    [Field(7, MaxLength = 64)]
    public string Locked { get; init; }

    public MercenaryOfferInfo()
    {
        // Strings start empty instead of null, so every string field has a value to serialise even
        // when unset.
        OfferId = "";
        HullId = "";
        Name = "";
        Locked = "";
    }
}

/// <summary>
/// Request to hire the market offer identified by OfferId.
/// </summary>
[Message(6670)]
public sealed record HireMercenary
{
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// This must match a MercenaryOfferInfo.OfferId, so it keeps the same 64-character limit.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string OfferId { get; init; }

    public HireMercenary()
    {
        OfferId = "";
    }
}

/// <summary>
/// Request to dismiss a mercenary fleet the player owns. FleetId is the
/// mercenary's fleet id, not the offer ID.
/// </summary>
[Message(6671)]
public sealed record DismissMercenary
{
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// This is a uint fleet ID, unlike the string OfferId used for hiring.
    /// </summary>
    [Field(2)]
    public uint FleetId { get; init; }
}
