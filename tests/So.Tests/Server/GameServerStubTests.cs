using System.Diagnostics;
using So.Client;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.Sim;
using So.Sim.Economy;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;
using So.Stub.Server;
using Program = So.Client.Program;

namespace So.Tests.Server;

/// <summary>
/// The game client's own networking against the game server's stand-in on loopback: connecting, the first
/// snapshots, flying, chat and jumps, and the bot's round of the belt and the port.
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
        // The whole hold is sold, the Nickel-Iron with what was mined (of whichever ore the rock held), the last line for
        // what So.Sim's market at the station quotes for it.
        Play([client], () => client.OwnOre.Total == 0);
        var sale = client.LastTrade!;
        var spec = MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default)
            .First(m => m.SystemId == client.Market!.SystemId && m.BodyId == client.Market.BodyId);
        var quote = new Market(spec).QuoteSell(spec.IndexOf(sale.Commodity), Guid.NewGuid(), sale.Tonnes, EconomyCatalog.Default.SaleFee);
        Assert.Equal((true, quote.Net, sale.Balance), (sale.Sell, sale.Credits, client.Credits));
        Assert.Empty(client.Market!.Hold);
        Assert.Equal(new BotGoal(BotGoalKind.EarnCredits, "", 50000, "file"), bot.Progress.Goal);
    }

    [Fact]
    public void OreAboardBeforeAJumpIsAboardInTheSystemArrivedIn()
    {
        var hold = new OreHold(Iron: 0, NickelIron: 12, Copper: 0);
        using var server = new GameServerStub(devToken: DevToken, hold: hold);
        using var client = new GameClient("127.0.0.1", server.Port, DevToken);
        Flying(client);
        uint next = client.Galaxy.JumpNeighbours(Galaxy.SolId)[0];
        client.RequestJump(next);
        Play([client], () => client.Jump?.State == JumpState.Arrived, seconds: 15);
        long arrived = client.LastSnapshotTick;
        Play([client], () => client.LastSnapshotTick > arrived);

        Assert.Equal((next, hold), (client.SystemId, client.OwnOre));
    }
}
