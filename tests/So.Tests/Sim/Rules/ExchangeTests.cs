using System.Text;
using So.Catalog;
using So.Sim.Economy;

namespace So.Tests.Sim.Rules;

public class ExchangeTests
{
    /// <summary>
    /// Arbitrary system and body ids, shared by every pocket in these tests.
    /// </summary>
    private const uint Sys = 4, Body = 2;
    private static readonly Guid Seller = new("00000000-0000-0000-0000-0000000000a1");
    private static readonly Guid Buyer = new("00000000-0000-0000-0000-0000000000b2");

    /// <summary>
    /// A one-file economy whose only figure these tests use is the 5% sale fee.
    /// </summary>
    private static EconomyCatalog Economy() =>
        CatalogSet.From(CatalogFiles.Create(1, "test", [new("economy.json", Encoding.UTF8.GetBytes("""
            {
              "saleFee": 0.05,
              "classes": {
                "Outpost": { "qh": 10, "halfLifeHours": 6, "minDemanded": 1 }, "Colony": { "qh": 20, "halfLifeHours": 6, "minDemanded": 1 },
                "Port": { "qh": 40, "halfLifeHours": 6, "minDemanded": 1 }, "Hub": { "qh": 80, "halfLifeHours": 6, "minDemanded": 1 },
                "Capital": { "qh": 160, "halfLifeHours": 6, "minDemanded": 1 }
              },
              "materials": { "R0": { "qh": 100, "floor": 0.1, "beta": 0.5, "slope": 1, "cap": 1000 } },
              "commodities": [ { "id": "ore.iron", "name": "Iron Ore", "kind": "Ore", "price": 12, "ore": 0, "tier": "R0" } ]
            }
            """))])).Get(EconomyCatalog.Part);

    private static (Exchange Exchange, Book Book, BookView View) Market()
    {
        var book = new Book();
        // Money and goods come out of the NPC pocket: seller 1 000 cr, buyer 500 cr, seller 10 t
        // of iron. The credit total of 1 500 is checked later.
        var seed = new Plan()
            .Money(Pocket.Npc(Sys, Body), Pocket.Bank(Seller), 1_000, "seed")
            .Money(Pocket.Npc(Sys, Body), Pocket.Bank(Buyer), 500, "seed")
            .Goods(Pocket.Npc(Sys, Body), Pocket.Storage(Seller, Sys, Body), "ore.iron", 10, "seed");
        Assert.True(book.TryApply(seed));
        // Both the exchange and the view price everything at 1.
        return (new Exchange(_ => 1, Economy().SaleFee), book, new BookView(book, _ => 1));
    }

    /// <summary>
    /// The book must accept the plan before the exchange records it, so the exchange never holds an
    /// entry the book refused.
    /// </summary>
    private static void Commit(Exchange x, Book book, Outcome o)
    {
        Assert.True(o.Ok, o.Refusal.ToString());
        Assert.True(book.TryApply(o.Plan));
        x.Apply(o);
    }

    [Fact]
    public void ListingAndBuyingMoveGoodsAndMoneyAndRevertUndoesTheEntries()
    {
        var (x, book, view) = Market();
        var listingId = Guid.NewGuid();
        // Lists 10 t at 20 cr. The listing fee is taken on 10 × 20 = 200 cr with the 3 passed to
        // List, and the goods move from storage into the listing's own pocket.
        var list = x.List(book, listingId, Seller, Sys, Body, "ore.iron", 10, 20, 3, false, 0, false, 10, 5, 5, now: 1000);
        Commit(x, book, list);
        long listingFee = MarketRules.ListingFee(200, 3);
        Assert.Equal(0, book.Has(Pocket.Storage(Seller, Sys, Body), "ore.iron"));
        Assert.Equal(10, book.Has(Pocket.Listing(listingId), "ore.iron"));
        Assert.Equal(1_000 - listingFee, book.Has(Pocket.Bank(Seller), Book.Credits));
        var listed = x.Get<Listing>(listingId)!;

        // Buying 4 t costs 4 × 20 = 80 cr, leaving the buyer 500 − 80 = 420. The seller receives
        // 80 less the 5% sale fee.
        var buy = x.Buy(view, Buyer, listingId, 4, Sys, Body, 0, 0, Guid.NewGuid(), now: 2000);
        Commit(x, book, buy);
        long saleFee = MarketRules.SaleFee(80, 0.05);
        Assert.Equal(420, book.Has(Pocket.Bank(Buyer), Book.Credits));
        Assert.Equal(1_000 - listingFee + 80 - saleFee, book.Has(Pocket.Bank(Seller), Book.Credits));
        Assert.Equal(4, book.Has(Pocket.Storage(Buyer, Sys, Body), "ore.iron"));
        Assert.Equal(6, x.Get<Listing>(listingId)!.Quantity);
        // Seller, buyer and sink together still hold the 1 500 cr seeded, so fees only move money.
        Assert.Equal(1_500, book.Has(Pocket.Bank(Seller), Book.Credits) + book.Has(Pocket.Bank(Buyer), Book.Credits)
            + book.Has(Pocket.Sink, Book.Credits));                      // every fee went to the sink, nothing leaked

        // Reverts run newest first. Undoing the buy restores the listing exactly as listed, and
        // undoing the list removes it and every entry.
        x.Revert(buy);
        Assert.Equal(listed, x.Get<Listing>(listingId));
        x.Revert(list);
        Assert.Null(x.Get<Listing>(listingId));
        Assert.Empty(x.Entries);
    }

    [Fact]
    public void TooLittleMoneyIsRefusedAndChangesNothing()
    {
        var (x, book, view) = Market();
        var listingId = Guid.NewGuid();
        Commit(x, book, x.List(book, listingId, Seller, Sys, Body, "ore.iron", 10, 100, 3, false, 0, false, 10, 5, 5, now: 0));

        // A refusal carries no changes and an empty plan, so committing nothing leaves the listing
        // at 10 t.
        var buy = x.Buy(view, Buyer, listingId, 10, Sys, Body, 0, 0, Guid.NewGuid(), now: 10);   // 1 000 cr, holds 500
        Assert.Equal(ExchangeRefusal.NotEnoughCredits, buy.Refusal);
        Assert.Empty(buy.Changes);
        Assert.Empty(buy.Plan.Moves);
        Assert.Equal(10, x.Get<Listing>(listingId)!.Quantity);

        // Placing this order needs 50 × 10 = 500 cr escrow plus a fee, and the buyer holds exactly
        // 500.
        var order = x.PlaceOrder(book, Guid.NewGuid(), Buyer, Sys, Body, "ore.iron", 50, 10, 3, false, 10, 5, now: 10);
        Assert.Equal(ExchangeRefusal.NotEnoughCredits, order.Refusal);    // escrow 500 and the fee on top
        // 11 t is more than the seller's storage holds; the first listing already moved its 10 t
        // out.
        var tooMuch = x.List(book, Guid.NewGuid(), Seller, Sys, Body, "ore.iron", 11, 1, 3, false, 0, false, 10, 5, 5, now: 10);
        Assert.Equal(ExchangeRefusal.NotEnoughCargo, tooMuch.Refusal);
    }

    [Fact]
    public void AuctionBidsMustBeatTheNextBidAndRefundTheIncumbent()
    {
        var (x, book, _) = Market();
        var id = Guid.NewGuid();
        // An auction listing with an opening price of 100, which is the first acceptable bid.
        Commit(x, book, x.List(book, id, Seller, Sys, Body, "ore.iron", 5, 100, 3, true, 0, false, 10, 5, 5, now: 0));
        Assert.Equal(100, MarketRules.NextBid(x.Get<Listing>(id)!));
        Assert.Equal(ExchangeRefusal.BidTooLow, x.Bid(book, Buyer, id, 99, now: 5).Refusal);

        var third = Guid.NewGuid();
        // A third party with 400 cr to outbid the buyer.
        Assert.True(book.TryApply(new Plan().Money(Pocket.Npc(Sys, Body), Pocket.Bank(third), 400, "seed")));
        Commit(x, book, x.Bid(book, Buyer, id, 100, now: 5));
        // Once a bid stands, the next acceptable bid is strictly above it, and one below is
        // refused.
        var next = MarketRules.NextBid(x.Get<Listing>(id)!);
        Assert.True(next > 100);
        Assert.Equal(ExchangeRefusal.BidTooLow, x.Bid(book, third, id, next - 1, now: 6).Refusal);
        Commit(x, book, x.Bid(book, third, id, next, now: 6));
        // The outbid buyer gets all 100 cr back, and the listing pocket holds only the top bid.
        Assert.Equal(500, book.Has(Pocket.Bank(Buyer), Book.Credits));       // outbid: refunded in full
        Assert.Equal(next, book.Has(Pocket.Listing(id), Book.Credits));
        Assert.Equal(third, x.Get<Listing>(id)!.TopBidder);
    }
}
