using System.Diagnostics;
using So.Assistant;
using So.ClientCore;
using So.Contracts;
using So.Sim.Flight;
using So.Sim.Net;
using So.Stub.Server;

namespace So.Tests.Server;

/// <summary>
/// The game's assistant over the wire: the game client asks the game server's stand-in, which hands the
/// question to So.Assistant's engine, and a plan the pilot confirms goes on as its command.
/// </summary>
public sealed class AssistantRoundTripTests : IDisposable
{
    const string DevToken = "dev-token-for-tests";

    readonly GameServerStub _server = new(devToken: DevToken);
    readonly GameClient _client;

    public AssistantRoundTripTests() => _client = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: "Test Pilot");

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    /// <summary>Runs the client's frames as the game's loop does until <paramref name="done"/> holds.</summary>
    void Play(Func<bool> done, Func<GameClient, ShipInput>? input = null, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(5);
            double now = clock.Elapsed.TotalSeconds;
            _client.Update(now - last, input?.Invoke(_client) ?? ShipInput.None);
            last = now;
        }
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void AQuestionGetsTheEnginesAnswerAndAConfirmedBuyLeavesAsItsCommand()
    {
        Play(() => _client.InSession);
        const string question = "how do I mine ore from an asteroid?";
        _client.AskAssistant(question);
        Play(() => _client.AssistantReplies == 1);
        var engine = new AssistantEngine(HelpCorpus.Default, null).AnswerFast(question, new AssistantView(), false);
        Assert.Equal((engine.Reply.Kind, engine.Signature), (_client.Assistant!.Kind, _client.Assistant.Signature));

        // Flown to Earth Station and docked there, at its market.
        var station = _client.Bodies.First(b => b.Name == "Earth Station");
        var frame = 0;
        Play(() => (_client.OwnFlags & ShipFlags.Docked) != 0, c => c.DockableBody is { } at && at.Id == station.Id
            ? ShipInput.None with { Brake = true, Interact = frame++ % 2 == 0 }
            : PilotSteer.Toward(c, station.Position, c.Hull.MaxSpeed), seconds: 90);

        // A cancelled plan is not carried out; a confirmed one is.
        _client.AskAssistant("buy 10 water ice");
        Play(() => _client.AssistantReplies == 2);
        var cancelled = _client.Assistant!;
        Assert.Equal((AssistantReplyKind.Preview, "TradeOrder buy ice.water 10"), (cancelled.Kind, cancelled.Signature));
        _client.CancelAssistant(cancelled.PlanId);
        _client.ConfirmAssistant(cancelled.PlanId);
        _client.AskAssistant("buy 10 water ice");
        Play(() => _client.AssistantReplies == 3);
        var plan = _client.Assistant!;
        Assert.NotEqual(cancelled.CommandId, _client.LastReceipt?.CommandId);

        _client.ConfirmAssistant(plan.PlanId);
        Play(() => _client.AssistantReceipt != null);
        Assert.Equal((plan.CommandId, true), (_client.AssistantReceipt!.CommandId, _client.AssistantReceipt.Accepted));
    }
}
