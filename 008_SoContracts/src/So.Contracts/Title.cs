using System;

namespace So.Contracts;

/// <summary>
/// Members start at 1, so a zero byte, which is the default of Kind, names no command.
/// </summary>
public enum TitleSaleCommandCode : byte
{
    Author = 1,     // create a titled letter on the sender's body
    Offer = 2,      // post a sell offer for the sender's (bodyId, tier)
    Accept = 3,     // accept offer OfferId
    CancelOffer = 4,// retract the sender's offer OfferId
    Remove = 5,     // cascade-drop links to the sender's authored letter
    Blank = 6,      // pull the sender's plain letter off clean
    Decline = 7,
}

/// <summary>
/// TitleSaleCommand carries every kind of sale command; which of Buyer, Price, Platforms and
/// OfferId count depends on Kind, as the field comments mark.
/// </summary>
[Message(2702)]
public sealed record TitleSaleCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public TitleSaleCommandCode Kind { get; init; }
    [Field(3)] public uint SystemId { get; init; }                 // body's system
    [Field(4)] public uint BodyId { get; init; }                   // body's id
    [Field(5, MaxLength = 32)] public string Buyer { get; init; } = ""; // Offer: the intended buyer ("" = any)
    [Field(6)] public long Price { get; init; }                    // Offer: Cr
    [Field(7)] public int Platforms { get; init; }                 // Offer
    [Field(8)] public Guid OfferId { get; init; }                  // Accept / CancelOffer
}

[Message(2700)]
public sealed record TitleOfferInfo
{
    [Field(1)] public Guid OfferId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4, MaxLength = 64)] public string BodyName { get; init; } = "";
    [Field(5, MaxLength = 64)] public string SystemName { get; init; } = "";
    [Field(6, MaxLength = 64)] public string SellerName { get; init; } = "";
    [Field(7, MaxLength = 64)] public string BuyerName { get; init; } = "";
    [Field(8)] public long Price { get; init; }
    [Field(9)] public int Platforms { get; init; }
    [Field(10)] public int PlatformsKept { get; init; }
    [Field(11)] public long ExpiresUnix { get; init; }
    [Field(12)] public bool YouSell { get; init; }
}

[Message(2701)]
public sealed record TitleOffers
{
    /// <summary>
    /// MaxLength here bounds how many offers one TitleOffers message can carry, at most 32.
    /// </summary>
    [Field(1, MaxLength = 32)] public TitleOfferInfo[] Offers { get; init; } = [];
}
