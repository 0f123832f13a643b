using So.Client;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The game's screens as <c>RunGame</c> builds and drives them (one <see cref="GameScreens"/> over a UI
/// context, the DejaVu fonts, the HUD and the menu), against a client of the game-server stand-in:
/// each opens from its menu row and its key and draws, the report and the start over reach the
/// server, and saved settings come back through the start's own load.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class GameScreensTests() : ScreenRig(staff: ["Staff"])
{
    static readonly int F8 = KeyBindings.Default(GameAction.BugReport).Primary, F10 = KeyBindings.Default(GameAction.Settings).Primary,
        F11 = KeyBindings.Default(GameAction.Admin).Primary;

    [Fact]
    public void EachScreenOpensFromItsMenuRowAndItsKeyAndDraws()
    {
        Connect("Staff");
        Screens.Bot = new BotDriver();
        foreach (var (row, key, title) in new[] { ("settings", F10, "Settings"), ("report", F8, "Report"), ("startover", 0, "Start over"), ("bot", 0, "Automation") })
        {
            Press(KeyBindings.Esc);
            Assert.Contains(title, Click("gamemenu." + row));
            Assert.Equal((row, false), (Screens.OpenWindow(), Menu.Open));
            Press(KeyBindings.Esc);
            Assert.Equal("menu", Screens.OpenWindow());
            Press(KeyBindings.Esc);
            if (key == 0)
                continue;
            Assert.Contains(title, Press(key));
            Press(KeyBindings.Esc);
            Assert.Null(Screens.OpenWindow());
        }
        // A key opens its screen and, pressed again, closes it; the staff window has its key alone.
        Assert.Contains("Settings", Press(F10));
        Assert.DoesNotContain("Settings", Press(F10));
        Until(() => Screens.Online!.Admin != null);
        Assert.Contains("Admin tools: Admin", Press(F11));
        Frame();
        Assert.DoesNotContain("Admin tools: Admin", Press(F11));
        Assert.Null(Screens.OpenPanel("notices"));
        Assert.Contains("Notices (N to close)", Frame());
        Assert.True(Screens.OpenForAssistant("panel:settings"));
        Assert.Contains("Settings", Frame());
    }

    [Fact]
    public void EscClosesTheTopScreenThenTheMenuItCameFromAndARebindTakesEscFirst()
    {
        Connect();
        Press(KeyBindings.Esc);
        Click("gamemenu.settings");
        Click("settings.tab.Controls");
        Click("access.key.Fire.1");
        Assert.Contains(Press(KeyBindings.Esc), t => t.StartsWith("Click an input", StringComparison.Ordinal));
        Assert.Equal("settings", Screens.OpenWindow());

        Press(KeyBindings.Esc);
        Frame();
        Assert.Equal("menu", Screens.OpenWindow());
        Press(KeyBindings.Esc);
        Assert.Null(Screens.OpenWindow());
        Assert.False(Screens.Covered);
    }

    [Fact]
    public void TheBugReportIsSentAndItsReceiptComesBack()
    {
        Connect();
        Press(F8);
        // Typing goes to the form: a bound key in the text is text, not a screen.
        Frame(typed: "the menu hides my ship", keys: [F10]);
        Assert.Equal("report", Screens.OpenWindow());
        Frame(enter: true);
        Assert.Null(Screens.OpenWindow());
        Until(() => Frame().Contains("Bug report sent. Thank you."));
    }

    [Fact]
    public void StartOverSendsItsConfirmWithTheManifestsStampAndThePilotIsWiped()
    {
        var online = Connect();
        Press(KeyBindings.Esc);
        Click("gamemenu.startover");
        Until(() => online.StartOver != null);
        for (int step = 1; step < StartOverPanel.StepCount; step++)
            Click("startover.next");
        long first = online.StartOver!.Stamp;
        Until(() => online.StartOver.Stamp != first && Ui.Controls.Any(c => c.Id == "startover.phrase"));
        Click("startover.phrase");
        Frame(typed: StartOverPanel.Phrase);
        Click("startover.confirm");
        Until(() => online.DisconnectReason != null);
        Assert.Contains(Program.PilotResetReason, online.DisconnectReason);
    }

    [Fact]
    public void SavedAccessibilityAndGameplaySettingsAreInForceAtTheNextStart()
    {
        Press(F10);
        Click("settings.frame_cap.2");
        Click("settings.render_scale.1");
        Click("settings.fullscreen");
        Click("settings.tab.Controls");
        Click("access.key.NextTarget.0");
        Press(F11 + 1);
        Click("settings.tab.Accessibility");
        Click("access.colour_blind");

        new AccessibilitySettings().Apply();
        using var renderer = new Renderer(0, 1280, 800);
        var (access, gameplay) = Program.SavedSettings(renderer);
        Assert.Equal(F11 + 1, KeyBindings.Current.Primary(GameAction.NextTarget));
        Assert.Same(access.Keys, KeyBindings.Current);
        Assert.True(Theme.ColourBlind);
        Assert.Equal((30, true), (gameplay.FrameCapFps, gameplay.Fullscreen));
        Assert.Equal((30, 0.75f), (FrameCap.Current, renderer.RenderScale));
    }

    [Fact]
    public void AChoiceOnTheSettingsScreenIsInForceInThePartThatReadsIt()
    {
        var online = Connect();
        string name = online.PlaceName(online.SystemId).ToUpperInvariant();
        Press(KeyBindings.Default(GameAction.SectorMap).Primary);
        Until(() => Frame().Any(t => t.StartsWith(name + "   ·", StringComparison.Ordinal)), 15);
        Press(F10);
        // The sector map's orbit lines, drawn in their own colour.
        int OrbitLines()
        {
            Frame();
            uint orbit = Theme.Rgba(150, 170, 200, 0);
            return Ui.Draw.Vertices.ToArray().Count(v => (v.Color & 0x00FFFFFF) == orbit);
        }
        Assert.NotEqual(0, OrbitLines());
        Click("settings.orbit_lines");
        Assert.Equal(0, OrbitLines());

        float Title() => Ui.Draw.TextLog!.First(t => t.Text == "Settings").Box.H;
        Click("settings.tab.Accessibility");
        float normal = Title();
        Click("access.text.large");
        Assert.True(Title() > normal);
    }

    /// <summary>The Account tab's phone alerts, as the server reported them, and the command a control sends.</summary>
    AlertCommandCode AlertSent(string control)
    {
        Connect();
        Server.Tell("Test Pilot", new AlertSettings { PushAvailable = true, PushDevices = 1, EmailAvailable = true, EmailEnabled = true, EmailPerDay = 3 });
        Until(() => Online.AlertSettings != null);
        Press(F10);
        Click("settings.tab.Account");
        Click(control);
        return AnsweredCommand<AlertCommand>(_ => true).Code;
    }

    [Fact]
    public void UntickingAlertEmailsTurnsThemOff() => Assert.Equal(AlertCommandCode.EmailOff, AlertSent("settings.alert_email"));

    [Fact]
    public void UnsubscribeStopsEveryAlertNotOnlyTheEmails() => Assert.Equal(AlertCommandCode.StopAll, AlertSent("settings.alert_stop_all"));

    [Fact]
    public void AMissingOrUnreadableSettingsFileStartsOnTheDefaults()
    {
        string path = Path.Combine(Root, "accessibility.json");
        Assert.Equal(KeyBindings.Default(GameAction.Fire).Primary, AccessibilitySettings.Load(path).Keys.Primary(GameAction.Fire));
        Directory.CreateDirectory(Root);
        File.WriteAllText(path, "{ \"keys\": { \"fire\": [41, 9] }, \"uiScale\": ");
        Assert.Equal(1f, AccessibilitySettings.Load(path).UiScale);
        // A key that may not be bound (Esc) keeps its default; the other slot is read.
        File.WriteAllText(path, "{ \"keys\": { \"fire\": [41, 9] }, \"text\": \"Large\" }");
        var read = AccessibilitySettings.Load(path);
        Assert.Equal((KeyBindings.Default(GameAction.Fire).Primary, 9, TextSize.Large),
            (read.Keys.Primary(GameAction.Fire), read.Keys.Secondary(GameAction.Fire), read.Text));
    }

    [Fact]
    public void TheFrontEndOpensSettingsAndABugReportThatIsKeptOfflineWithNoServer()
    {
        Menu.Show();
        Frame();
        Assert.Contains("Settings", Click("gamemenu.settings"));
        Assert.True(Menu.Open);
        Press(KeyBindings.Esc);
        Press(F8);
        Frame(typed: "no server yet", enter: true);
        Assert.Single(Directory.GetFiles(ReportDialog.OfflineFolder, "*.json"));
    }

    [Fact]
    public void TheAgentOpensTheScreensByNameAndIsToldWhichAreNotInTheGame()
    {
        Connect();
        Assert.Null(Screens.OpenPanel("menu"));
        Assert.Equal("menu", Screens.OpenWindow());
        Assert.NotNull(Screens.OpenPanel("bot"));   // no bot in this start: no Bot row
    }
}
