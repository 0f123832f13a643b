/*
 * RunBroker fills a broker view by hand with storage stacks, listings and one buy order, sets it
 * on a client and draws the broker tab of a market panel. RunTwoSidedMarket builds the Earth
 * market from the launch galaxy, trades on chosen lines and advances it. It then turns each chosen
 * line into a MarketLine shown on the trade tab, or on the desk tab with routes and trends when
 * desk is set. Both draw three frames and return UiGallery.Finish's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using SUI = So.UI.Theme;
using So.Sim.World;
using So.UI;
using Body = So.Sim.World.Body;

namespace So.Client;

internal static partial class ArtGallery
{
    public static int RunBroker(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        ItemStack S(string item, double q) => new() { Item = item, Quantity = q };
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext();
        ItemIcons.Synchronous = true;
        using var conn = new GameClient("127.0.0.1", 9, "gallery");
        // Listings cover a plain sale, one flagged as the player's own, an auction with top bid,
        // next bid and bid count, and two more sales; each id is a fresh Guid.
        var broker = new BrokerView
        {
            SystemId = 0, BodyId = 1, StorageTonnes = 412, StorageCapacity = 1000,
            OrdersUsed = 3, OrdersLimit = 8, RemoteLimit = 2,
            Storage = [S("ore.iron", 120), S("ore.nickel_iron", 64.5), S("ore.copper", 38),
                       S("ice.water", 90), S("ore.bauxite", 22), S("ore.silica_sand", 41),
                       S("ore.carbon_rock", 17), S("mat.steel", 12), S("scrap.repair", 6),
                       S("good.medical_supplies", 8), S("core:module/cargo_pod_s", 2),
                       S("part.power_cell", 40), S("bp.refine.steel", 1)],
            Listings =
            [
                new BrokerListingInfo { Id = Guid.NewGuid(), Item = "ore.sulphur", Quantity = 30, Price = 88 },
                new BrokerListingInfo { Id = Guid.NewGuid(), Item = "ice.nitrogen", Quantity = 55, Price = 61, Yours = true },
                new BrokerListingInfo { Id = Guid.NewGuid(), Item = "ore.phosphate", Quantity = 18, Auction = true, TopBid = 1150, NextBid = 1210, Bids = 3 },
                new BrokerListingInfo { Id = Guid.NewGuid(), Item = "good.grazer_oil", Quantity = 4, Price = 2400 },
                new BrokerListingInfo { Id = Guid.NewGuid(), Item = "good.machine_parts", Quantity = 10, Price = 430 },
            ],
            Orders = [new BuyOrderInfo { Id = Guid.NewGuid(), Item = "ore.copper", Quantity = 50, Price = 101 }]
        };
        typeof(GameClient).GetProperty("Broker").SetValue(conn, broker);
        var panel = new MarketPanel();
        panel.Show(conn, MarketPanel.Tab.Broker);
        var sky = new SkyConstants { Camera = new System.Numerics.Vector4(0f, 0f, width / 140f, 0f), Screen = new System.Numerics.Vector4(width, height, 0f, 0f) };
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(width, height);
            panel.Draw(ui, title, body, small, TradeScreen.For(conn), "", conn, docked: true);
            uiRenderer.Render(ui.Draw, width, height);
        }
        Console.WriteLine($"Broker icons: {ItemIcons.Loaded} material icons loaded (the rest draw the neutral icon)");
        return UiGallery.Finish(renderer, outPath);
    }

    public static int RunTwoSidedMarket(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath, bool desk, bool capitalFloor = false)
    {
        // capitalFloor overrides desk, so the capital-floor sheet always opens on the trade tab.
        if (capitalFloor) desk = false;
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext();
        ItemIcons.Synchronous = true;
        using var conn = new GameClient("127.0.0.1", 9, "gallery");
        var catalog = EconomyCatalog.Default;
        // Single throws unless exactly one market in system 0 is named Earth; a fresh market on
        // the same data is built again when capitalFloor is set, which drops the trades made
        // below.
        var earth = MarketBuilder.Build(Galaxy.Launch, catalog).Single(m => m.SystemId == 0 && m.Name == "Earth");
        var market = new Market(earth, 0);
        Guid me = Guid.Parse("00000000-0000-0000-0000-0000000ec12a");
        int ironI = earth.IndexOf("ore.iron"), copperI = earth.IndexOf("ore.copper");
        // The ask side (made), the bid side (wanted), and two materials.
        int made = Enumerable.Range(0, earth.Lines.Count).First(i => earth.Lines[i] is { Ask: > 0, BidRef: <= 0, StockMax: <= 0 } a && !a.Commodity.IsMaterial && !a.Commodity.Ammo);
        // made is the first non-material, non-ammo line with an ask but no bid reference or stock
        // maximum; wanted is the first non-material line with a bid reference but no ask or cap;
        // First throws if no line matches.
        int wanted = Enumerable.Range(0, earth.Lines.Count).First(i => earth.Lines[i] is { BidRef: > 0, Ask: <= 0, Cap: <= 0 } b && !b.Commodity.IsMaterial);
        // Each trade is sized from the line's want: iron is bought at 0.7 of want and the made
        // line at twice its want, while the player sells 1.5 times want of the wanted line and 0.3
        // of copper's.
        market.ApplyBuy(ironI, market.Want(ironI) * 0.7);
        market.ApplyBuy(made, market.Want(made) * 2);
        market.ApplySell(wanted, me, market.Want(wanted) * 1.5);
        market.ApplySell(copperI, me, market.Want(copperI) * 0.3);
        // Advances the market to eleven steps past its current step before any price is read.
        market.CatchUp(market.Step + 10 + 1);
        // Six lines: iron, copper, the made line, the next line passing the made rule, the wanted
        // line and the next line passing the wanted rule; the i != checks stop a repeat.
        var lines = new[] { ironI, copperI, made, Enumerable.Range(0, earth.Lines.Count).First(i => i != made && earth.Lines[i] is { Ask: > 0, BidRef: <= 0, StockMax: <= 0 } a && !a.Commodity.IsMaterial && !a.Commodity.Ammo), wanted, Enumerable.Range(0, earth.Lines.Count).First(i => i != wanted && earth.Lines[i] is { BidRef: > 0, Ask: <= 0, Cap: <= 0 } b && !b.Commodity.IsMaterial) };
        if (capitalFloor)
        {
            // Four lines pinned at the capital's trade floor: materials, food and machinery.
            market = new Market(earth, 0);
            // food is the first staple non-material line with a bid reference, machine the first
            // bid line of tier M2, and material falls back to copper when IndexOf gives a negative
            // index for ore.nickel_iron.
            int food = Enumerable.Range(0, earth.Lines.Count).First(i => earth.Lines[i] is { BidRef: > 0 } l && MarketBuilder.IsStaple(l.Commodity) && !l.Commodity.IsMaterial);
            int machine = Enumerable.Range(0, earth.Lines.Count).First(i => earth.Lines[i] is { BidRef: > 0, Commodity.Tier: "M2" });
            int nickel = earth.IndexOf("ore.nickel_iron");
            int material = nickel >= 0 ? nickel : copperI;
            lines = [ironI, material, food, machine, copperI];
            // Only the first four lines are sold, each at 200 times its want; copper stays
            // untouched and is listed last.
            foreach (int i in lines.Take(4))
                market.ApplySell(i, me, market.Want(i) * 200);
            market.CatchUp(market.Step + 10 + 1);
            foreach (int i in lines)
                Console.WriteLine($"capital floor: {earth.Lines[i].Commodity.Id} floor {earth.Lines[i].Floor:0.00}, bid {market.BidPerTonne(i, me, 0, 1) / earth.Lines[i].BidRef:0.000} of ref");
        }
        var marketLines = lines.Select(i => new MarketLine
        {
            Commodity = earth.Lines[i].Commodity.Id,
            Ask = market.AskOf(i), Bid = market.BidPerTonne(i, me, 0, 1),
            Demand = market.Demand(i, me), Stock = market.Stock(i),
            Trend = market.Trend(i),
        }).ToArray();
        foreach ((MarketLine line, int i) in marketLines.Zip(lines))
            Console.WriteLine($"{line.Commodity}: ask {line.Ask:0.00} (ref {earth.Lines[i].Ask:0.00}), bid {line.Bid:0.00} (ref {earth.Lines[i].BidRef:0.00}), level {market.Level(i):0} of want {market.Want(i):0}, demand {line.Demand:0.000}, trend {line.Trend}");
        // The same view feeds both the client's Market property and the TradeScreen built below,
        // with 48250 credits in both places.
        var view = new MarketView { SystemId = 0, BodyId = 1, Class = MarketClassCode.Crossroads, Lines = marketLines, HoldCapacity = 40, SaleFee = catalog.SaleFee };
        typeof(GameClient).GetProperty("Market").SetValue(conn, view);
        typeof(GameClient).GetProperty("Credits").SetValue(conn, 48250L);
        var panel = new MarketPanel();
        if (desk)
        {
            // Trade skill levels, and two desk tables: the best runs and the day's trends.
            conn.Skills.Restore("commerce.trade_routes", 3, 0);
            conn.Skills.Restore("commerce.market_intelligence", 3, 0);
            // hour is the current Unix hour minus five, so hour * 3600 is the start of the hour
            // five hours back; at now = 37800 it gives 18000, which is 5.5 hours earlier.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), hour = now / 3600 - 5;
            var desks = (Dictionary<TradeDeskKind, TradeDeskView>)typeof(GameClient).GetField("_tradeDesk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(conn)!;
            string madeItem = earth.Lines[made].Commodity.Id;
            desks[TradeDeskKind.RoutesWest] = new TradeDeskView { Kind = TradeDeskKind.RoutesWest, Legs =
            [
                new TradeLegInfo { Item = "ore.iron", FromSystem = 0, FromBody = 1, ToSystem = 5, ToBody = 1, Buy = market.AskOf(ironI), Sell = 131, ProfitPerTonne = 117.9 - market.AskOf(ironI), Jumps = 3, SellSeenUnix = hour * 3600 },
                new TradeLegInfo { Item = madeItem, FromSystem = 0, FromBody = 1, ToSystem = 2, ToBody = 1, Buy = market.AskOf(made), Sell = market.AskOf(made) * 1.3, ProfitPerTonne = market.AskOf(made) * 0.17, Jumps = 2 },
                new TradeLegInfo { Item = "ore.copper", FromSystem = 7, FromBody = 1, ToSystem = 0, ToBody = 1, Buy = 88, Sell = 120, ProfitPerTonne = 20, Jumps = 4, BuySeenUnix = now - 26 * 3600 },
            ] };
            desks[TradeDeskKind.Trends] = new TradeDeskView { Kind = TradeDeskKind.Trends, Trends =
            [
                new TrendInfo { SystemId = 0, BodyId = 1, Item = "ore.iron", Direction = 1 },
                new TrendInfo { SystemId = 5, BodyId = 1, Item = "good.food", Direction = -1, SeenUnix = hour * 3600 },
            ] };
        }
        panel.Show(conn, desk ? MarketPanel.Tab.Desk : MarketPanel.Tab.Trade);
        var screen = new TradeScreen(view, 48250, "", SUI.Text);
        var sky = new SkyConstants { Camera = new System.Numerics.Vector4(0f, 0f, width / 140f, 0f), Screen = new System.Numerics.Vector4(width, height, 0f, 0f) };
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(width, height);
            panel.Draw(ui, title, body, small, screen, "Earth", conn, docked: true);
            uiRenderer.Render(ui.Draw, width, height);
        }
        return UiGallery.Finish(renderer, outPath);
    }
}
