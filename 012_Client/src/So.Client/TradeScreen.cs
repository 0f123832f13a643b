using So.Contracts;
using So.ClientCore;
using So.Sim.Economy;
using So.UI;

namespace So.Client;

/// <summary>One command the trade screen may emit this frame.</summary>
readonly record struct TradeRequest(string Commodity, double Tonnes, bool Sell);

/// <summary>A price-alert request, with the id of an alert to remove in <see cref="Remove"/>.</summary>
readonly record struct WatchRequest(string Commodity, bool Above, double Price,
    Guid Remove = default);

/// <summary>What the trade screen shows this frame, read from the client: the market, the
/// status line and its colour, alerts, the last receipt and the sell-all state.</summary>
readonly record struct TradeScreen(MarketView View, long? Credits, string Status, uint StatusColour,
    PriceAlertView? Alerts = null, CommandReceipt? Receipt = null,
    IReadOnlyList<CargoLine>? SellAll = null, GameClient.SellAllRun? SellAllRun = null,
    IReadOnlySet<string>? BackRoom = null)
{
    public static TradeScreen For(GameClient online)
    {
        var receipt = online.LastReceipt;
        // A refusal reason is passed on only when the receipt was rejected and belongs to a
        // command other than the last trade.
        var reason = receipt is { Accepted: false } && receipt.CommandId != online.LastTrade?.CommandId
            ? receipt.Reason
            : default;
        var (status, colour) = TradePanel.Status(reason, online.LastTrade);

        var run = online.SellingAll;
        // The sell-all line replaces the normal status while the run is going, and after it ends
        // only while the latest receipt is one of its commands.
        if (run is not null && (!run.Done || run.Owns(online.LastReceipt?.CommandId ?? Guid.Empty)))
        {
            var line = TradePanel.SellAllStatus(run);
            if (!string.IsNullOrEmpty(line))
            {
                // A single refused sale turns the line to the warning colour.
                colour = run.Refused > 0 ? Theme.Warning : Theme.Good;
                status = line;
            }
        }

        // Both stay null when there is no market.
        var sellAll = online.Market is { } market ? GameClient.SellAllLines(market, online.Jobs) : null;
        var backRoom = online.Market is { } here
            ? Fences.BackRoom(online.Galaxy, EconomyCatalog.Default, here.SystemId, here.BodyId)
            : null;
        return new TradeScreen(online.Market, online.Credits, status, colour, online.PriceAlerts,
            online.LastReceipt, sellAll, online.SellingAll, backRoom);
    }
}
