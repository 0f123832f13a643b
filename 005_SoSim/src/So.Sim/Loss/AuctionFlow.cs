/*
 * Runs timed auctions for lots that are worth a given value. Open starts a lot that runs for 24
 * hours. Bid or SealedBid then change the lot and return a BidEffect that tells the caller how
 * many credits to hold from the bidder and which earlier top bidder to refund. Settle closes the
 * lot once its end time has passed, either as sold to the top bidder or as bought by an NPC for a
 * tenth of its value. Each accepted change increments Revision, and callers pass nowMs on every
 * call.
 */
namespace So.Sim.Loss;

public readonly record struct LotItem(string Item, double Quantity);

public sealed class AuctionLot
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public required uint SystemId { get; init; }
    public required uint BodyId { get; init; }
    public required IReadOnlyList<LotItem> Items { get; init; }
    public string Source { get; init; } = "wreck";
    /// <summary>
    /// True only when Source is "lien", the same text as AuctionRules.LienSource; such lots take
    /// one envelope per bidder through SealedBid.
    /// </summary>
    public bool Sealed => Source == "lien";
    public required long Value { get; init; }
    public required long OpensAtMs { get; init; }
    public long EndsAtMs { get; set; }
    public long TopBid { get; set; }
    public Guid TopBidder { get; set; }
    public int Bids { get; set; }
    public LotStatus Status { get; set; }
    public long Revision { get; set; }
    /// <summary>
    /// Holds each sealed bidder's amount; a key being present is what refuses that bidder's second
    /// envelope.
    /// </summary>
    public Dictionary<Guid, long> Envelopes { get; } = new();
}

/// <summary>
/// Hold is the credits to reserve from the bidder; Refunded and Refund name the displaced top
/// bidder and what they get back, or Guid.Empty and 0 when nobody is displaced.
/// </summary>
public readonly record struct BidEffect(long Hold, Guid Refunded, long Refund, bool Extended);

public readonly record struct Settlement(AuctionLot Lot,
    LotStatus Status,
    Guid Winner,
    long Price,
    long NpcPrice);

/// <summary>Pure auction rules; wall clocks and persistence stay outside.</summary>
public static class AuctionRules
{
    public const long DurationMs = 24 * 3_600_000L;
    public const long FinalMinuteMs = 60_000L;
    public const long ExtensionMs = 60_000L;
    public const long MinStep = 100;
    public const double StepShare = .05;
    public const double OpeningShare = .25;
    public const double NpcBuyoutShare = .10;
    public const string LienSource = "lien";

    public static AuctionLot Open(Guid id,
        string title,
        uint system,
        uint body,
        IReadOnlyList<LotItem> items,
        long value,
        long nowMs,
        string source = "wreck") => new()
    {
        Id = id,
        Title = title,
        SystemId = system,
        BodyId = body,
        Items = items,
        Value = value,
        OpensAtMs = nowMs,
        EndsAtMs = nowMs + DurationMs,
        Source = source
    };

    /// <summary>
    /// A quarter of the value, rounded up to ten and never below 100: a value of 1000 gives 250,
    /// and a value of 123 gives 40, which is raised to 100.
    /// </summary>
    public static long Opening(long value)
        => Math.Max(MinStep, RoundUp(value * OpeningShare));

    /// <summary>
    /// A top bid of 2010 gives 100.5, which rounds up to a step of 110.
    /// </summary>
    public static long Step(long topBid)
        => Math.Max(MinStep, RoundUp(topBid * StepShare));

    /// <summary>
    /// Sealed envelopes need not beat each other, so sealed lots ask only the opening price.
    /// </summary>
    public static long NextBid(AuctionLot lot)
        => lot.Sealed || lot.Bids == 0
            ? Opening(lot.Value)
            : lot.TopBid + Step(lot.TopBid);

    public static (BidRefusal Refusal, BidEffect Effect, bool Replaces) SealedBid(
        AuctionLot lot,
        Guid bidder,
        long amount,
        long nowMs)
    {
        if (!IsOpen(lot, nowMs))
            return (BidRefusal.Closed, default, false);
        if (amount < Opening(lot.Value))
            return (BidRefusal.TooLow, default, false);
        if (lot.Envelopes.ContainsKey(bidder))
            return (BidRefusal.AlreadyBid, default, false);

        lot.Envelopes[bidder] = amount;
        lot.Revision++;
        // A lower or tied envelope is stored but holds nothing, and Bids is not incremented, so
        // Bids counts only envelopes that took the lead, and the earlier envelope wins a tie.
        if (lot.Bids > 0 && amount <= lot.TopBid)
            return (BidRefusal.None, default, false);

        var effect = new BidEffect(amount,
            lot.Bids > 0 ? lot.TopBidder : Guid.Empty,
            lot.Bids > 0 ? lot.TopBid : 0,
            Extended: false);
        lot.TopBid = amount;
        lot.TopBidder = bidder;
        lot.Bids++;
        return (BidRefusal.None, effect, true);
    }

    /// <summary>
    /// Rounds up to the next multiple of ten, so 250 stays 250 and 250.1 becomes 260.
    /// </summary>
    static long RoundUp(double credits)
        => (long)Math.Ceiling(credits / 10d) * 10;

    public static bool IsOpen(AuctionLot lot, long nowMs)
        => lot.Status == LotStatus.Open && nowMs < lot.EndsAtMs;

    public static (BidRefusal Refusal, BidEffect Effect) Bid(AuctionLot lot,
        Guid bidder,
        long amount,
        long nowMs)
    {
        if (!IsOpen(lot, nowMs)) return (BidRefusal.Closed, default);
        if (amount < NextBid(lot)) return (BidRefusal.TooLow, default);

        // A top bidder who raises their own bid holds only the difference, so going from 2000 to
        // 2100 holds 100 and refunds nothing.
        var effect = lot.Bids > 0 && lot.TopBidder == bidder
            ? new BidEffect(amount - lot.TopBid, Guid.Empty, 0, false)
            : new BidEffect(amount,
                lot.Bids > 0 ? lot.TopBidder : Guid.Empty,
                lot.Bids > 0 ? lot.TopBid : 0,
                false);
        // A bid with 30 seconds left moves the end time back 60 seconds, leaving 90, and this can
        // happen again on every late bid.
        bool extended = lot.EndsAtMs - nowMs <= FinalMinuteMs;
        if (extended) lot.EndsAtMs += ExtensionMs;
        lot.TopBid = amount;
        lot.TopBidder = bidder;
        lot.Bids++;
        lot.Revision++;
        return (BidRefusal.None, effect with { Extended = extended });
    }

    /// <summary>
    /// Gives the same hold that Bid computes, so callers can check funds before bidding.
    /// </summary>
    public static long HoldFor(AuctionLot lot, Guid bidder, long amount)
        => lot.Bids > 0 && lot.TopBidder == bidder ? amount - lot.TopBid : amount;

    public static Settlement? Settle(AuctionLot lot, long nowMs)
    {
        // Setting Status below makes any second call return null.
        if (lot.Status != LotStatus.Open || nowMs < lot.EndsAtMs) return null;
        lot.Revision++;
        if (lot.Bids == 0)
        {
            lot.Status = LotStatus.NpcBought;
            return new Settlement(lot, LotStatus.NpcBought, Guid.Empty, 0,
                (long)Math.Round(lot.Value * NpcBuyoutShare));
        }
        lot.Status = LotStatus.Sold;
        return new Settlement(lot, LotStatus.Sold, lot.TopBidder, lot.TopBid, 0);
    }
}
