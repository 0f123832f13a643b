using System;

namespace So.Contracts;

/// <summary>
/// An order for the item with the given id at the given cash price.
/// </summary>
[Message(1004u)]
public sealed record StoreOrder
{
    /// <summary>Idempotency token of the command that placed the order.</summary>
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// StoreAuthorize and StoreCancel refer to the order by this id, not by CommandId.
    /// </summary>
    [Field(2)] public Guid OrderId { get; init; }
    [Field(3, MaxLength = 64)] public string ItemId { get; init; } = "";
    [Field(4)] public StoreOrderStatus Status { get; init; }
    /// <summary>
    /// Whole minor units of Currency in a long, so 1999 with "USD" is 19.99.
    /// </summary>
    [Field(5)] public long PriceCents { get; init; }
    /// <summary>
    /// Three characters fit an ISO 4217 code such as the default.
    /// </summary>
    [Field(6, MaxLength = 3)] public string Currency { get; init; } = "USD";
    /// <summary>Epoch millis at which the order expires.</summary>
    [Field(7)] public long ExpiresMs { get; init; }
    /// <summary>Payment provider label.</summary>
    [Field(8, MaxLength = 32)] public string Provider { get; init; } = "";
    /// <summary>Provider-side reference.</summary>
    [Field(9, MaxLength = 64)] public string ProviderRef { get; init; } = "";
}

/// <summary>
/// Backend → server: settle a pending order as approved or not.
/// </summary>
[Message(1005u)]
public sealed record StoreAuthorize
{
    /// <summary>Idempotency token.</summary>
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public Guid OrderId { get; init; }
    /// <summary>
    /// A bool left unset is false, so a message built without it settles the order as not approved.
    /// </summary>
    [Field(3)] public bool Approved { get; init; }
}

/// <summary>
/// Backend → server: cancel a pending order.
/// </summary>
[Message(1006u)]
public sealed record StoreCancel
{
    /// <summary>Idempotency token.</summary>
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public Guid OrderId { get; init; }
}
