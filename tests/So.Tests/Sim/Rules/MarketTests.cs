using System.Text;
using So.Catalog;
using So.Sim.Economy;
using So.Sim.Mining;

namespace So.Tests.Sim.Rules;

public class MarketTests
{
    /// <summary>
    /// Goods under 100 cr fall in the first band (consumer 1.2), and everything else up to 1e9 in
    /// the second.
    /// </summary>
    private const string Economy = """
        {
          "saleFee": 0.04, "npcAskMarkup": 1.25, "npcBidMarkdown": 0.8, "shortagePremium": 0.5, "marketStepSeconds": 60,
          "goodsQhValue": 6000, "goodsFloor": 0.3, "goodsBeta": 0.5,
          "bands": [ { "below": 100, "producer": 0.9, "consumer": 1.2 }, { "below": 1e9, "producer": 0.95, "consumer": 1.1 } ],
          "classes": {
            "Outpost": { "qh": 1, "halfLifeHours": 1, "minDemanded": 1 }, "Colony": { "qh": 2, "halfLifeHours": 2, "minDemanded": 1 },
            "Port": { "qh": 3, "halfLifeHours": 4, "minDemanded": 1 }, "Hub": { "qh": 4, "halfLifeHours": 6, "minDemanded": 1 },
            "Capital": { "qh": 5, "halfLifeHours": 8, "minDemanded": 1 }
          },
          "materials": { "R0": { "qh": 100, "floor": 0.2, "beta": 0.5, "slope": 1, "cap": 1000 } },
          "commodities": [
            { "id": "ore.iron", "name": "Iron Ore", "kind": "Ore", "price": 10, "ore": 0, "tier": "R0" },
            { "id": "good.food", "name": "Food", "class": "Basic", "price": 30, "bought": ["colony"] },
            { "id": "good.lux", "name": "Luxuries", "class": "Consumer", "price": 500 }
          ]
        }
        """;

    private static EconomyCatalog Catalog(string json = Economy) =>
        CatalogSet.From(CatalogFiles.Create(1, "test", [new("economy.json", Encoding.UTF8.GetBytes(json))]))
            .Get(EconomyCatalog.Part);

    /// <summary>A port's ore line and food line, priced the way the market builder prices them from the catalog.</summary>
    private static MarketSpec PortOf(EconomyCatalog c)
    {
        var cls = c.Classes[MarketClass.Port];
        var ore = c.ForOre(OreType.Iron)!;
        var tier = c.Materials[ore.Tier];
        var food = c.Find("good.food")!;
        // A port's 4 h half-life at 60 s steps gives 4 × 3600 / 60 = 240 steps.
        long halfLife = (long)Math.Round(cls.HalfLifeHours * 3600 / c.MarketStepSeconds);
        return new MarketSpec(9, 1, "Port", MarketClass.Port, halfLife,
        [
            new(ore, ore.Price * c.NpcAskMarkup, ore.Price * c.NpcBidMarkdown, tier.Qh * cls.Qh, tier.Floor, tier.Beta, 0),
            new(food, 0, c.BandFor(food.Price).Consumer * food.Price, c.GoodsQhValue / food.Price * cls.Qh, c.GoodsFloor, c.GoodsBeta, 0),
        ]) { ShortagePremium = c.ShortagePremium };
    }

    [Fact]
    public void LinesPriceFromTheCatalogAndMoveWithStock()
    {
        var c = Catalog();
        var market = new Market(PortOf(c));
        Assert.Equal(0, market.Spec.IndexOf("ore.iron"));
        Assert.Equal(12.5, market.AskOf(0), 9);                          // 10 cr × the NPC ask markup, at rest
        Assert.Equal(36, market.BidPerTonne(1, Guid.Empty, 0), 9);        // 30 cr × the consumer band under 100 cr
        Assert.Equal(0, market.AskOf(1));                                 // a demand line sells nothing

        var seller = Guid.NewGuid();
        var quote = market.QuoteSell(0, seller, 50, c.SaleFee);
        // The sale fee rounds up, so any sale with a positive gross pays at least 1 cr.
        Assert.Equal((long)Math.Ceiling(quote.Gross * 0.04), quote.Fee);
        double before = market.BidPerTonne(0, seller, 1);
        market.ApplySell(0, seller, 50);
        Assert.True(market.BidPerTonne(0, seller, 1) < before);          // a glut lowers the bid
        // Buying 400 t against a want of 300 would push the ask past the premium. It stops at 12.5
        // × 1.5 = 18.75.
        market.ApplyBuy(0, 400);                                          // a deficit of more than the whole want
        Assert.Equal(12.5 * (1 + c.ShortagePremium), market.AskOf(0), 9);  // capped at the shortage premium
    }

    [Fact]
    public void StockReturnsHalfwayToRestInOneHalfLife()
    {
        var c = Catalog();
        var spec = PortOf(c);
        var market = new Market(spec);
        // After a sale of 80 t the level halves each half-life: 40 after one, then 80 / 16 = 5 …
        // the test checks 10 after three more from 40.
        market.ApplySell(0, Guid.NewGuid(), 80);
        market.CatchUp(spec.HalfLifeSteps);
        Assert.Equal(40, market.Level(0), 6);
        market.CatchUp(3 * spec.HalfLifeSteps);
        Assert.Equal(10, market.Level(0), 6);
        // An exponent of 0 gives exactly 1, and a large exponent must agree with Math.Pow to 12
        // places.
        Assert.Equal(1.0, MarketMath.PowInt(0.5, 0));
        Assert.Equal(Math.Pow(0.97, 1001), MarketMath.PowInt(0.97, 1001), 12);
    }

    [Fact]
    public void TheCatalogBandsGoodsByPriceAndRefusesABrokenFile()
    {
        var c = Catalog();
        // 30 cr falls under the 100 cr band, 500 cr in the open-ended one.
        Assert.Equal(0.9, c.BandFor(30).Producer);
        Assert.Equal(0.95, c.BandFor(500).Producer);
        Assert.Equal(OreType.Iron, c.ForOre(OreType.Iron)!.OreType);
        Assert.Null(c.ForOre(OreType.Copper));
        Assert.Equal(GoodClass.Consumer, c.Find("good.lux")!.Class);

        // A commodity naming an unknown tier is refused, and so is a misspelt class key.
        Assert.Throws<FormatException>(() => Catalog(Economy.Replace("\"tier\": \"R0\"", "\"tier\": \"R9\"")));
        Assert.Throws<FormatException>(() => Catalog(Economy.Replace("\"Capital\": { \"qh\": 5, \"halfLifeHours\": 8, \"minDemanded\": 1 }",
            "\"Capitol\": { \"qh\": 5, \"halfLifeHours\": 8, \"minDemanded\": 1 }")));
    }
}
