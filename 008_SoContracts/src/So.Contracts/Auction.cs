namespace So.Contracts;

/// <summary>
/// Client places a bid on an auction lot.
/// </summary>
[Message(841)]
public sealed record PlaceBid
{
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>
    /// Same lot id that AuctionNotice.LotId carries when a notice names this lot.
    /// </summary>
    [Field(2)]
    public Guid LotId { get; init; }

    /// <summary>Bid amount in Cr.</summary>
    [Field(3)]
    public long Amount { get; init; }

    /// <summary>Bid ceiling in Cr.</summary>
    [Field(4)]
    public long MaxAmount { get; init; }
}

/// <summary>
/// Kind tags for <see cref="AuctionNotice"/>.
/// </summary>
public enum AuctionNoticeCode
{
    /// <summary>
    /// Explicit values fix each code's number whatever the member order, so renumbering changes
    /// what an existing Kind value means. Only this code and GuideYouLose come with SystemId and
    /// BodyId set.
    /// </summary>
    GuideYouWin = 0,

    GuideYouLose = 1,

    Outbid = 2,

    Won = 3,

    Lost = 4,

    Withdrawn = 5,

    LotsSpilled = 6,

    Listed = 7,

    Watched = 8,

    ProxyBid = 9,
}

/// <summary>
/// Message to one pilot about an auction lot. Every variant carries the
/// lot's `Title`. `SystemId`/`BodyId` are set only for the `GuideYou*`
/// codes and are zero otherwise.
/// </summary>
[Message(842)]
public sealed record AuctionNotice
{
    /// <summary>
    /// An unset Kind defaults to 0, which is GuideYouWin, so a notice built without a Kind reads as
    /// that code and expects SystemId and BodyId.
    /// </summary>
    [Field(1)]
    public AuctionNoticeCode Kind { get; init; }

    /// <summary>The auction this notice is about.</summary>
    [Field(2)]
    public Guid LotId { get; init; }

    /// <summary>Lot title the client renders verbatim.</summary>
    [Field(3, MaxLength = 64)]
    public string Title { get; init; } = "";

    /// <summary>Amount in Cr.</summary>
    [Field(4)]
    public long Amount { get; init; }

    /// <summary>Solar system id for Guide* variants; 0 otherwise.</summary>
    [Field(5)]
    public uint SystemId { get; init; }

    /// <summary>Planet (body) id for GuideYou* variants; 0 otherwise.</summary>
    [Field(6)]
    public uint BodyId { get; init; }
}

/// <summary>
/// Client → server: report a destroyed ship. The server fills in the
/// outcome fields.
/// </summary>
[Message(843)]
public sealed record InsuranceClaim
{
    /// <summary>The destroyed ship's fleet-ship id.</summary>
    [Field(1)]
    public uint FleetId { get; init; }

    /// <summary>Ship name for the claim UI.</summary>
    [Field(2, MaxLength = 32)]
    public string ShipName { get; init; } = "";

    /// <summary>Server-decided: the loss was PvP.</summary>
    [Field(3)]
    public bool Pvp { get; init; }

    /// <summary>Server-decided: the payout was deposited.</summary>
    [Field(4)]
    public bool Paid { get; init; }

    /// <summary>The deposit, when paid.</summary>
    [Field(5)]
    public long Payout { get; init; }

    /// <summary>Server-decided: the ship was captured.</summary>
    [Field(6)]
    public bool Captured { get; init; }

    /// <summary>Server-decided: the ship was replaced.</summary>
    [Field(7)]
    public bool Replaced { get; init; }

    /// <summary>Server-decided: the claim is queued for processing.</summary>
    [Field(8)]
    public bool Queued { get; init; }

    /// <summary>Unix seconds when the claim is ready.</summary>
    [Field(9)]
    public long ReadyUnix { get; init; }

    /// <summary>Filler units that could not be covered.</summary>
    [Field(10)]
    public double ShortUnits { get; init; }

    /// <summary>The short filler's material id; empty when nothing is short.</summary>
    [Field(11, MaxLength = 8)]
    public string Material { get; init; } = "";
}
