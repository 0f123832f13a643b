using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.ClientCore;
using So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim.Flight;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The escape as the start offers it (<c>RunGame</c>'s decision, screen and record): a new character is
/// offered it, a skip is recorded on this machine and sent to the account through the game-server stand-in,
/// and the saved progress read back ends the offer and gives the debrief.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class EscapeOfferTests : IDisposable
{
    const string DevToken = "dev-token-for-the-escape";
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-escape-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly GameServerStub _server = new(devToken: DevToken);
    readonly GameClient _online;
    readonly UiContext _ui = new() { Audit = true };
    readonly (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) _fonts;

    public EscapeOfferTests()
    {
        UserFolder.UseRoot(_root);
        _ui.Draw.TextLog = new();
        var px = Program.FontPixels(1f);
        var (bold, regular) = (File.ReadAllBytes(Font + "-Bold.ttf"), File.ReadAllBytes(Font + ".ttf"));
        _fonts = (new UiFont(bold, px.Bold), new UiFont(regular, px.Text), new UiFont(regular, px.Small), new UiFont(bold, px.Semibold));
        _online = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: "New Pilot");
    }

    public void Dispose()
    {
        _online.Dispose();
        _server.Dispose();
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!done() && clock.Elapsed.TotalSeconds < 10)
        {
            Thread.Sleep(5);
            _online.Update(clock.Elapsed.TotalSeconds - last, ShipInput.None);
            last = clock.Elapsed.TotalSeconds;
        }
        Assert.True(done(), "timed out");
    }

    /// <summary>One frame of the offer screen; what was picked, and the texts drawn.</summary>
    (bool? Picked, List<string> Texts) Offer(EscapeStory.Offer offer, Vector2? mouse = null, bool down = false)
    {
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        var picked = Program.DrawEscapeOffer(_ui, _fonts, offer);
        return (picked, _ui.Draw.TextLog!.Select(t => t.Text).ToList());
    }

    [Fact]
    public void ANewCharacterIsOfferedTheEscapeAndASkipIsRecordedAndReadBack()
    {
        Until(() => _online.InSession);
        var account = new TutorialProgress { CharacterId = Guid.NewGuid() };
        var offer = Program.EscapeOffer(_online.Origin, account);
        Assert.Equal(EscapeStory.OfferOf("sol"), offer);

        var (_, texts) = Offer(offer!);
        Assert.Contains("The Io Penal Works", texts);
        Assert.Contains("Play the escape", texts);
        var skip = _ui.Controls.Single(c => c.Id == "escape.skip").Rect;
        var at = new Vector2(skip.X + skip.W / 2, skip.Y + skip.H / 2);
        Offer(offer!, at, true);
        Assert.False(Offer(offer!, at).Picked);

        Guid sent = Program.RecordEscape(_online, account, skipped: true);
        Until(() => _online.LastReceipt?.CommandId == sent);
        Assert.True(_online.LastReceipt!.Accepted);
        var (completed, _) = TutorialScreen.LocalProgress();
        var scenario = EscapeStory.Pick("sol", account.CharacterId);
        Assert.Equal(EscapeStory.Completion(scenario.Id, skipped: true), completed);
        var record = EscapeStory.Record(completed, account.CharacterId);
        Assert.Equal((scenario, true), (record.Scenario, record.Skipped));
        Assert.Null(Program.EscapeOffer(_online.Origin, account));
    }

    [Fact]
    public void NoOfferBeforeTheAccountIsHeardNorToACharacterWithALesson()
    {
        Assert.Null(Program.EscapeOffer("sol", null));
        Assert.Null(Program.EscapeOffer("sol", new TutorialProgress { CharacterId = Guid.NewGuid(), Completed = ["look_and_fly"] }));
    }
}
