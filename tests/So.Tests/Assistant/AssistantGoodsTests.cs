using So.Assistant;
using So.Contracts;
using So.Sim.Economy;

namespace So.Tests.Assistant;

public class AssistantGoodsTests
{
    [Fact]
    public void AGoodTheMarketListsOnTwoLinesIsOneGoodToBuy()
    {
        // The UI gallery's docked view, its market carrying water ice on its plain line and on a variant line.
        var view = new AssistantView
        {
            SystemName = "Sol", DockedBodyId = 1, DockedName = "Earth", Credits = 5000, HoldFree = 40,
            Bodies = [new ViewBody(1, "Earth", "planet") { HasMarket = true }],
            Items = [.. EconomyCatalog.Default.Commodities.Select(c => new ViewNamed(c.Id, c.Name))],
            Market =
            [
                new MarketLine { Commodity = "ice.water", Ask = 40, Bid = 30 },
                new MarketLine { Commodity = "ice.water", Ask = 44, Bid = 31, Variant = "sol.polar" },
            ],
        };

        // Both market lines are for ice.water; the plan must treat them as one good.
        var plan = new AssistantEngine(HelpCorpus.Default, null).AnswerFast("buy 10 water ice", view, false);

        // One preview whose signature names the commodity once.
        Assert.Equal((AssistantReplyKind.Preview, "TradeOrder buy ice.water 10"), (plan.Reply.Kind, plan.Signature));
    }
}
