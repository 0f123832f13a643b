using System.Diagnostics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Flight;
using So.Sim.Net;
using So.Sim.World;
using So.Stub.Server;

namespace So.Tests.Server;

/// <summary>
/// The game client's own networking against the game server's stand-in on loopback: connecting, the first
/// snapshots, flying, chat and jumps.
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
}
