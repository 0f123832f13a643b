using System.Numerics;
using So.Client;
using So.ClientCore.Tutorial;
using So.Contracts;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The escape as the start offers it (<c>RunGame</c>'s decision, screen and record): a new character is
/// offered it, a skip is recorded on this machine and sent to the account through the game-server stand-in,
/// and the saved progress read back ends the offer and gives the debrief.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class EscapeOfferTests : ScreenRig
{
    /// <summary>One frame of the offer screen; what was picked, and the texts drawn.</summary>
    (bool? Picked, List<string> Texts) Offer(EscapeStory.Offer offer, Vector2? mouse = null, bool down = false)
    {
        // One frame at 1280 by 800, scale 1, with the pointer position and button state given.
        Ui.BeginFrame(1280, 800, 1f, mouse, down);
        var picked = Program.DrawEscapeOffer(Ui, Fonts, offer);
        return (picked, Ui.Draw.TextLog!.Select(t => t.Text).ToList());
    }

    [Fact]
    public void ANewCharacterIsOfferedTheEscapeAndASkipIsRecordedAndReadBack()
    {
        var online = Connect("New Pilot");
        var account = new TutorialProgress { CharacterId = Guid.NewGuid() };
        var offer = Program.EscapeOffer(online.Origin, account);
        Assert.Equal(EscapeStory.OfferOf("sol"), offer);

        var (_, texts) = Offer(offer!);
        Assert.Contains("The Io Penal Works", texts);
        Assert.Contains("Play the escape", texts);
        var skip = Ui.Controls.Single(c => c.Id == "escape.skip").Rect;
        var at = new Vector2(skip.X + skip.W / 2, skip.Y + skip.H / 2);
        // Pressed on the skip button in this frame and released in the next. The release picks,
        // and a skip reads as false.
        Offer(offer!, at, true);
        Assert.False(Offer(offer!, at).Picked);

        // Returns the id of the command sent, used to wait for its receipt.
        Guid sent = Program.RecordEscape(online, account, skipped: true);
        Until(() => online.LastReceipt?.CommandId == sent);
        Assert.True(online.LastReceipt!.Accepted);
        // The skip is also recorded on this machine, as the completion the picked scenario gives.
        var (completed, _) = TutorialScreen.LocalProgress();
        var scenario = EscapeStory.Pick("sol", account.CharacterId);
        Assert.Equal(EscapeStory.Completion(scenario.Id, skipped: true), completed);
        var record = EscapeStory.Record(completed, account.CharacterId);
        Assert.Equal((scenario, true), (record.Scenario, record.Skipped));
        // Once the escape is recorded, the offer ends.
        Assert.Null(Program.EscapeOffer(online.Origin, account));
    }

    [Fact]
    public void NoOfferBeforeTheAccountIsHeardNorToACharacterWithALesson()
    {
        // No account heard yet gives no offer, and neither does a character with a completed
        // lesson.
        Assert.Null(Program.EscapeOffer("sol", null));
        Assert.Null(Program.EscapeOffer("sol", new TutorialProgress { CharacterId = Guid.NewGuid(), Completed = ["look_and_fly"] }));
    }
}
