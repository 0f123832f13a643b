using System.Diagnostics;
using So.Client;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.Sim;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;
using So.Stub.Server;
using Program = So.Client.Program;

namespace So.Tests.Server;

/// <summary>
/// The game client's own networking against the game server's stand-in on loopback: connecting, the first
/// snapshots, flying, chat and jumps, the bot's round of the belt and the port, and a sale of repair scrap.
/// </summary>
public sealed class GameServerStubTests : IDisposable
{
    const string DevToken = "dev-token-for-tests";

    readonly GameServerStub _server = new(devToken: DevToken);
    readonly List<GameClient> _clients = [];

    public void Dispose()
    {
        foreach (var client in _clients) client.Dispose();
        _server.Dispose();
    }

    GameClient Join(string pilotName = "Test Pilot")
    {
        var client = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: pilotName);
        _clients.Add(client);
        return client;
    }

    /// <summary>Runs the clients' frames as the game's loop does until <paramref name="done"/> holds.</summary>
    static void Play(GameClient[] clients, Func<bool> done, Func<GameClient, ShipInput>? input = null, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(5);
            double now = clock.Elapsed.TotalSeconds;
            foreach (var client in clients) client.Update(now - last, input?.Invoke(client) ?? ShipInput.None);
            last = now;
        }
        Assert.True(done(), "timed out");
    }

    static void Flying(params GameClient[] clients) => Play(clients, () => clients.All(c => c.InSession));

    [Fact]
    public void AClientIsWelcomedIntoASystemOfItsGalaxyAndFliesAtTheSpawn()
    {
        var client = Join();
        Play([client], () => client.InSession && client.SectorName.Length > 0);

        Assert.Null(client.DisconnectReason);
        Assert.Equal(30, client.Welcome.TickRate);
        Assert.NotEqual(0u, client.Welcome.YourShipId);
        Assert.Equal(Galaxy.SolId, client.SystemId);
        Assert.Equal(client.Galaxy.Find(Galaxy.SolId)!.Name, client.SectorName);
        Assert.True(client.LastSnapshotTick > 0);
        Assert.InRange((client.Predicted.Position - Galaxy.SolSpawn).Length, 0, 400);
        Assert.Equal(ShipFlags.None, client.OwnFlags & (ShipFlags.Docked | ShipFlags.Destroyed | ShipFlags.Disabled));
        Assert.True(client.OwnDefenses.Hull > 0);
    }

    [Fact]
    public void ThrustMovesTheShipInTheSnapshotsAnotherPilotSees()
    {
        var pilot = Join();
        var watcher = Join(pilotName: "Watcher");
        Flying(pilot, watcher);
        uint id = pilot.Welcome.YourShipId;
        Play([pilot, watcher], () => watcher.Remotes.Any(r => r.Id == id));
        var before = watcher.Remotes.First(r => r.Id == id).Present.Position;

        // Heading zero: the nose, and the thrust, point along +Y.
        RemoteView Seen() => watcher.Remotes.First(r => r.Id == id);
        // The watcher carries a remote forward on its last input, so it may see the move before the pilot's own
        // prediction does: both are waited for.
        Play([pilot, watcher], () => Seen().LastInput.Thrust && Seen().Present.Position.Y - before.Y > 20
            && pilot.Predicted.Position.Y - before.Y > 20,
            c => c == pilot ? new ShipInput(Thrust: true, Turn: 0, Brake: false) : ShipInput.None);
    }

    [Fact]
    public void ChatLinesAndJumpRequestsAreAnswered()
    {
        var client = Join();
        Flying(client);
        Assert.Equal(GameClient.ChatSendResult.Sent, client.SendChat("hello out there"));
        Play([client], () => client.ChatReceived > 0);
        var line = client.ChatHistory[^1];
        Assert.Equal(("Test Pilot", "hello out there"), (line.Sender, line.Text));
        Assert.Equal(0, client.ChatRefusals);

        uint next = client.Galaxy.JumpNeighbours(Galaxy.SolId)[0];
        client.RequestJump(next);
        Play([client], () => client.Jump != null);
        Assert.Equal((JumpState.Charging, next), (client.Jump!.State, client.Jump.DestinationSystemId));
        Assert.True(client.Jump.DepartTick > client.LastSnapshotTick);

        uint far = client.Galaxy.Systems.Select(s => s.Id).First(s => s != Galaxy.SolId && !client.Galaxy.JumpLinked(Galaxy.SolId, s));
        client.RequestJump(far);
        Play([client], () => client.Jump!.State == JumpState.Refused);
        Assert.Equal((JumpRefusal.NoLane, far), (client.Jump!.Refusal, client.Jump.DestinationSystemId));
    }

    [Fact]
    public void TheBotMinesTheBeltDocksAtEarthStationSellsTheOreAndReadsItsGoal()
    {
        // A hold all but full of Nickel-Iron, what the belts by Earth Station mostly hold, so that a short spell at the belt by
        // the spawn fills it (the starter's laser mines 2 t a minute).
        using var server = new GameServerStub(devToken: DevToken, hold: new OreHold(Iron: 0, NickelIron: 33.9, Copper: 0));
        string folder = Path.Combine(Path.GetTempPath(), "so-bot-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "goal.json"), """{"kind":"earn_credits","amount":50000}""");
        using var client = new GameClient("127.0.0.1", server.Port, DevToken, pilotName: "Bot Pilot");
        var bot = Program.Bot(true, false, folder)!;
        var (autoMine, assist) = (new AutoMine(), new FlightAssistPilot());
        double mined = 0;
        var clock = Stopwatch.StartNew();
        double last = 0;
        // The frame as RunGame runs it with --bot: the bot's input, then the client's update.
        while (bot.Brain.Sales == 0 && clock.Elapsed.TotalSeconds < 90)
        {
            Thread.Sleep(5);
            double now = clock.Elapsed.TotalSeconds;
            var input = BotDriver.InGame(client) ? bot.Apply(client, ShipInput.None, autoMine, assist, now) : ShipInput.None;
            client.Update(now - last, input);
            last = now;
            if (client.DockedBody is null) mined = Math.Max(mined, client.OwnOre.Total);
        }
        Directory.Delete(folder, true);

        Assert.Equal(1, bot.Brain.Sales);
        Assert.True(mined > 33.9 + 0.01, $"mined to {mined} t");
        Assert.Contains(client.Rocks, rock => rock.Tonnes < rock.StartTonnes);
        // The rocks are the ones the client's own chart of the system places, under the same ids.
        var charted = SectorBeltFields.Generated(client.Galaxy.Find(client.SystemId)!).ToDictionary(rock => rock.Id, rock => rock.Position);
        Assert.All(client.Rocks, rock => Assert.Equal(charted[rock.Id], rock.Position));
        Assert.Equal("Earth Station", client.DockedBody?.Name);
        // The whole hold is sold, the Nickel-Iron with what was mined, as Nickel-Iron, and the wallet holds what the sale left.
        Play([client], () => client.OwnOre.Total == 0);
        var sale = client.LastTrade!;
        Assert.Equal((true, "ore.nickel_iron", sale.Balance), (sale.Sell, sale.Commodity, client.Credits));
        Assert.Empty(client.Market!.Hold);
        Assert.Equal(new BotGoal(BotGoalKind.EarnCredits, "", 50000, "file"), bot.Progress.Goal);
    }

    [Fact]
    public void RepairScrapAboardSellsAtEarthStationAsScrap()
    {
        using var server = new GameServerStub(devToken: DevToken, hold: new OreHold(Iron: 0, NickelIron: 0, Copper: 0, Scrap: 3));
        using var client = new GameClient("127.0.0.1", server.Port, DevToken);
        Flying(client);
        var station = client.Bodies.Single(b => b.Name == "Earth Station");
        Play([client], () => client.DockableBody?.Id == station.Id,
            c => FlightAssist.Steer(AssistMode.Approach, c.Predicted, c.Hull, station.Position, Vec2.Zero, 50), seconds: 60);
        int frame = 0;
        Play([client], () => client.DockedBody?.Id == station.Id, _ => ShipInput.None with { Interact = frame++ % 2 == 0 });

        // The market screen's Sell all, from the board the station sends.
        client.QueryMarket();
        Play([client], () => client.Market is { Hold.Length: > 0 });
        Assert.True(client.SellAll(GameClient.SellAllLines(client.Market!, client.Jobs)));
        Play([client], () => client.SellingAll!.Done && client.OwnOre.Total == 0);
        Assert.Equal(("scrap.repair", 3.0, client.Credits), (client.LastTrade!.Commodity, client.LastTrade.Tonnes, client.LastTrade.Balance));
    }
}
