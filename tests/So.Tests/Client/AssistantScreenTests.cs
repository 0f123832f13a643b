using So.Assistant;
using So.Client;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The assistant in the game, as <c>RunGame</c> builds and drives it (one <see cref="GameScreens"/> over a UI
/// context, the DejaVu fonts, the HUD and the menu), against a client of the game-server stand-in: a question
/// typed in its box goes out through the connection, its answer is drawn, a confirmed plan leaves as its
/// command, and an action the game does itself is done.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class AssistantScreenTests(EarthStationPilot pilot) : ScreenRig(pilot)
{
    /// <summary>
    /// The key that opens the box is whatever the default bindings give the assistant action as
    /// primary.
    /// </summary>
    static readonly int Slash = KeyBindings.Default(GameAction.Assistant).Primary;

    [Fact]
    public void AQuestionTypedInTheBoxComesBackAsTheEnginesAnswerAndAConfirmedBuyLeavesAsItsCommand()
    {
        var online = Dock();

        // The key opens the box with its input focused; typed text is the question, Enter asks it.
        Assert.Contains("Ask the assistant · Enter asks · Esc closes", Frame(keys: [Slash]));
        Assert.Equal("assistant", Screens.OpenWindow());
        Frame(typed: "buy 10 water ice", enter: true);
        // Asking sets a pending request id, and it must not be empty.
        Guid asked = online.AssistantPending;
        Assert.NotEqual(Guid.Empty, asked);
        Assert.Contains("Working it out...", Frame());

        // From here on the stand-in's answers: the engine's buy preview comes
        // back and is drawn, and its confirm leaves as the buy the receipt names.
        Until(() => online.AssistantPending == default);
        var reply = online.Assistant!;
        // The reply carries the question's request id, so it answers that question.
        Assert.Equal((asked, AssistantReplyKind.Preview, "title.buy"), (reply.RequestId, reply.Kind, reply.Title.Key));
        Assert.Contains(Strings.Render(reply.Title, Loc.Translator), Frame());
        Click("assistant.confirm");
        Until(() => online.AssistantReceipt != null);
        // Confirming sends the command id the preview named, not a new one, and the server accepts
        // it.
        Assert.Equal((reply.CommandId, true), (online.AssistantReceipt!.CommandId, online.AssistantReceipt.Accepted));
        Assert.Contains("Done.", Frame());

        // An action the game does itself: the escape, played again by the shell.
        Click(AssistantPanel.InputId);
        Frame(typed: "play the tutorial again", enter: true);
        Until(() => online.AssistantPending == default);
        Assert.Contains("Play the escape again", Frame());
        Click("assistant.open");
        // The shell opens the tutorial itself and the assistant window closes.
        Assert.True(Screens.OpenTutorial);
        Assert.Null(Screens.OpenWindow());
    }
}
