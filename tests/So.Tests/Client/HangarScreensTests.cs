using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>A pilot of the game-server stand-in flown to Earth Station and docked there, once for the
/// hangar screens' tests (the flight takes some twenty seconds).</summary>
public sealed class DockedPilot : IDisposable
{
    public const string DevToken = "dev-token-for-hangar";
    public GameServerStub Server { get; } = new(devToken: DevToken);
    public GameClient Online { get; }
    public ConcurrentQueue<object> Answered { get; } = new();

    public DockedPilot()
    {
        Server.Answered += Answered.Enqueue;
        Online = new GameClient("127.0.0.1", Server.Port, DevToken, pilotName: "Hangar Pilot");
        var clock = Stopwatch.StartNew();
        double last = 0;
        bool press = false;
        while (Online.DockedBody == null && clock.Elapsed.TotalSeconds < 60)
        {
            Thread.Sleep(5);
            var input = ShipInput.None;
            if (Online.InSession && Online.Bodies.FirstOrDefault(b => b.Name == "Earth Station") is { } station)
                input = Online.DockableBody?.Id == station.Id ? new ShipInput(false, 0, true, Interact: press = !press)
                    : PilotSteer.Toward(Online, station.Position, Online.Hull.MaxSpeed);
            double now = clock.Elapsed.TotalSeconds;
            Online.Update(now - last, input);
            last = now;
        }
        Assert.NotNull(Online.DockedBody);
    }

    public void Dispose()
    {
        Online.Dispose();
        Server.Dispose();
    }
}

/// <summary>
/// The hangar (fit, fleet, yard, looks, crew), the workshop and the jobs board as <c>RunGame</c> opens and
/// draws them through <see cref="GameScreens"/>, for a pilot docked at a port of the game-server stand-in:
/// each opens from its row or its key, draws what the client holds, and what is chosen on it leaves as
/// the panel's command and is answered with its receipt.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class HangarScreensTests : IDisposable, IClassFixture<DockedPilot>
{
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
    static readonly int F2 = KeyBindings.Default(GameAction.Fleet).Primary, Dot = KeyBindings.Default(GameAction.Crew).Primary;

    readonly DockedPilot _pilot;
    readonly string _root = Path.Combine(Path.GetTempPath(), "so-hangar-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly UiContext _ui = new() { Audit = true };
    readonly GameMenu _menu = new();
    readonly Hud _hud;
    readonly GameScreens _screens;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _last;

    public HangarScreensTests(DockedPilot pilot)
    {
        _pilot = pilot;
        UserFolder.UseRoot(_root);
        _ui.Draw.TextLog = new();
        var px = Program.FontPixels(1f);
        var (bold, regular) = (File.ReadAllBytes(Font + "-Bold.ttf"), File.ReadAllBytes(Font + ".ttf"));
        var fonts = (new UiFont(bold, px.Bold), new UiFont(regular, px.Text), new UiFont(regular, px.Small), new UiFont(bold, px.Semibold));
        _hud = new Hud(fonts.Item1, fonts.Item2, fonts.Item3, fonts.Item4);
        _screens = new GameScreens(_ui, fonts, _menu, _hud, AccessibilitySettings.Load(AccessibilitySettings.DefaultPath))
        {
            Online = pilot.Online,
            Server = "127.0.0.1:" + pilot.Server.Port,
        };
        _pilot.Answered.Clear();
    }

    public void Dispose()
    {
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    GameClient Online => _screens.Online!;

    /// <summary>One frame as RunGame's loop draws it: the keys pressed, the screens, the menu. The texts drawn.</summary>
    List<string> Frame(Vector2? mouse = null, bool down = false, params int[] keys)
    {
        double now = _clock.Elapsed.TotalSeconds;
        Online.Update(now - _last, ShipInput.None);
        _last = now;
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        _ui.Keyboard("", 0, false);
        foreach (int key in keys)
            _screens.Key(key);
        _screens.Draw(now);
        _screens.DrawMenu();
        return _ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    List<string> Press(params int[] keys) => Frame(keys: keys);

    /// <summary>Presses and lets go over a control the last frame drew; the frame after.</summary>
    List<string> Click(string id)
    {
        var at = _ui.Controls.Single(c => c.Id == id).Rect;
        var centre = new Vector2(at.X + at.W / 2, at.Y + at.H / 2);
        Frame(centre, true);
        Frame(centre);
        return Frame();
    }

    void Until(Func<bool> done, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(5);
            Frame();
        }
        Assert.True(done(), "timed out");
    }

    /// <summary>The command of this kind the server answered, once it has, and its receipt back at the client.</summary>
    T AnsweredCommand<T>(Func<T, bool> which)
    {
        T? sent = default;
        Until(() => (sent = _pilot.Answered.OfType<T>().FirstOrDefault(which)) != null);
        var id = (Guid)typeof(T).GetProperty("CommandId")!.GetValue(sent)!;
        Until(() => Online.LastReceipt is { Accepted: true } r && r.CommandId == id);
        return sent!;
    }

    string? ControlStarting(string prefix) => _ui.Controls.Select(c => c.Id).FirstOrDefault(id => id.StartsWith(prefix, StringComparison.Ordinal));

    [Fact]
    public void TheHangarOpensFromItsRowAndItsKeysOnTheFlownShipAndItsFit()
    {
        Press(KeyBindings.Esc);
        Assert.Contains("Hangar  ·  Earth Station", Click("gamemenu.hangar"));
        Assert.Contains("Loading your fleet…", Frame());
        Assert.Equal("hangar", _screens.OpenWindow());
        Press(KeyBindings.Esc);
        Assert.Equal("menu", _screens.OpenWindow());
        Press(KeyBindings.Esc);
        Assert.Contains("Hangar  ·  Earth Station", Press(F2));
        Assert.DoesNotContain("Hangar  ·  Earth Station", Press(F2));

        // The fit tab draws the ship the client flies, with what each socket holds.
        Assert.True(_screens.OpenForAssistant("panel:fitting"));
        var drawn = Frame();
        var fit = Online.OwnFit;
        Assert.Contains("Your ship: " + Loc.Name(fit.Hull.Name), drawn);
        // A name too long for its label is cut short with an ellipsis.
        Assert.All(fit.Modules, m => Assert.Contains(drawn, t => t == m.Module.Name || t.EndsWith('…') && m.Module.Name.StartsWith(t[..^1], StringComparison.Ordinal)));
    }

    [Fact]
    public void AModuleChosenOnTheFitTabLeavesAsFitModuleAndIsAnswered()
    {
        _screens.OpenForAssistant("panel:fitting");
        Frame();
        var fit = Online.OwnFit;
        // A module the socket takes that the pilot may fit, other than the one in it.
        var (socket, module) = fit.Hull.Sockets.Where(k => !k.IsOutfit && !k.IsLight)
            .SelectMany(k => Modules.All.Where(m => k.Takes(m) && m.Id != fit.In(k.Name)?.Id && !m.AdaptedFrom.HasValue && m.Unique is null
                && ModuleGates.Unmet(m, Online.Skills) is null).Select(m => (k.Name, m.Id))).First();
        Click("fit.socket." + socket);
        Click("fit.module." + module);
        AnsweredCommand<FitModule>(f => f.Socket == socket && f.Module == module);
    }

    [Fact]
    public void TheCrewKeyOpensTheRosterAndACandidateHiredOffThePortsBoardJoinsIt()
    {
        Assert.Contains("Hangar  ·  Earth Station", Press(Dot));
        Until(() => Online.Crew != null);
        Assert.Contains("Crew are never required: a ship with no crew flies normally.", Frame());
        Click("crew.tab.hiring");
        var key = ControlStarting("crew.hire.")!["crew.hire.".Length..];
        var name = Online.Crew!.Board.Single(c => c.Key == key).Name;
        Click("crew.hire." + key);
        AnsweredCommand<CrewCommand>(c => c.Kind == CrewCommandCode.Hire && c.Key == key);
        Until(() => Online.Crew!.Members.Any(m => m.Name == name));
        Click("crew.tab.roster");
        Assert.Contains(name, Frame());
        Assert.DoesNotContain("Hangar  ·  Earth Station", Press(Dot));
    }

    [Fact]
    public void TheLooksTabListsWhatThePilotOwns()
    {
        var go = _screens.Run(new QaStep("hangar.tab.looks", "Hangar / Looks tab", QaWhere.Docked, 1));
        Assert.Contains("Everything you own, worn where it fits", Frame());
        Assert.True(go.Showing!());
        Assert.Contains("You own no looks yet. The store is at any port.", Frame());
    }

    [Fact]
    public void TheWorkshopRowIsOfferedAtThePortAndABuildOrderLeavesAsItsCostingQuestion()
    {
        Press(KeyBindings.Esc);
        Assert.Contains("Workshop  ·  Earth Station", Click("gamemenu.crafting"));
        Until(() => ControlStarting("craft.build.") != null);
        var recipe = ControlStarting("craft.build.")!["craft.build.".Length..];
        Click("craft.build." + recipe);
        AnsweredCommand<BuildPreviewQuery>(q => q.Job == recipe && q.Runs == 1);
        Assert.Contains("Working out the order...", Frame());
    }

    [Fact]
    public void AJobTakenOffThePortsBoardLeavesAsAcceptJobAndIsAnswered()
    {
        Assert.Null(_screens.OpenPanel("jobs"));
        Until(() => ControlStarting("job.take.") != null);
        var job = ControlStarting("job.take.")!["job.take.".Length..];
        Click("job.take." + job);
        AnsweredCommand<AcceptJob>(a => a.JobId == job);
    }

    [Fact]
    public void InFlightTheWorkshopDoesNotOpen()
    {
        using var flying = new GameClient("127.0.0.1", _pilot.Server.Port, DockedPilot.DevToken, pilotName: "Flying Pilot");
        _screens.Online = flying;
        Until(() => flying.InSession);
        Assert.Equal("crafting: no such screen in this game", _screens.OpenPanel("crafting"));
        Assert.DoesNotContain(_pilot.Answered, c => c is CraftingQuery);
    }
}
