using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.ClientCore;
using So.Sim;
using So.Sim.Flight;
using So.Sim.World;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>The settings, the key bindings and the user folder are the process's own: the screen tests run
/// alone, one after another, and share the pilot that stands at Earth Station.</summary>
[CollectionDefinition(nameof(GameScreensTests), DisableParallelization = true)]
public sealed class GameScreensCollection : ICollectionFixture<EarthStationPilot>;

/// <summary>The game-server stand-in and one pilot in it, shared by the screen tests that stand at Earth
/// Station, so the ship flies out there once (the flight takes some twenty seconds); each test docks or
/// launches it as it needs (<see cref="ScreenRig.Dock"/>, <see cref="ScreenRig.Launch"/>).</summary>
public sealed class EarthStationPilot : IDisposable
{
    /// <summary>
    /// Server and clients share the dev token.
    /// </summary>
    public GameServerStub Server { get; } = new(devToken: ScreenRig.DevToken);
    public GameClient Online { get; }

    public EarthStationPilot()
    {
        Online = new GameClient("127.0.0.1", Server.Port, ScreenRig.DevToken, pilotName: "Station Pilot");
        var clock = Stopwatch.StartNew();
        // Up to 10 s to reach the session; a client that has not reached it fails later at the
        // tests' own waits.
        while (!Online.InSession && clock.Elapsed.TotalSeconds < 10)
        {
            Thread.Sleep(5);
            // Stepped by the same 5 ms it slept.
            Online.Update(0.005, ShipInput.None);
        }
    }

    public void Dispose()
    {
        // The client goes before the server it is connected to.
        Online.Dispose();
        Server.Dispose();
    }
}

/// <summary>
/// The game's screens as <c>RunGame</c> builds and drives them, for the screen tests to stand on: one
/// <see cref="GameScreens"/> over a UI context, the DejaVu fonts, the HUD and the menu, in a user folder of
/// its own, with clients of the game-server stand-in (a stand-in of its own, or the shared pilot's); the
/// frame pump (keys, typed text, the mouse, clicks by control id, waiting until a condition holds) and the
/// dock at Earth Station.
/// </summary>
public abstract class ScreenRig : IDisposable
{
    internal const string DevToken = "dev-token-for-screens";
    /// <summary>
    /// The DejaVu fonts must be installed at this path for the rig to start.
    /// </summary>
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";

    /// <summary>
    /// The process's user folder, put back when the rig goes.
    /// </summary>
    readonly string _userRoot = UserFolder.Root;
    readonly bool _ownServer;
    readonly List<GameClient> _clients = [];
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _last;

    /// <summary>
    /// A fresh folder per rig keeps one test's saved settings from reaching the next.
    /// </summary>
    internal string Root { get; } = Path.Combine(Path.GetTempPath(), "so-screens-" + Guid.NewGuid().ToString("N"));
    internal GameServerStub Server { get; }
    internal UiContext Ui { get; } = new() { Audit = true };
    internal GameMenu Menu { get; } = new();
    internal (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) Fonts { get; }
    internal Hud Hud { get; }
    internal GameScreens Screens { get; }
    /// <summary>Every command the server answered with its receipt while this rig stood.</summary>
    internal ConcurrentQueue<object> Answered { get; } = new();
    /// <summary>The flight camera's width, as the sector map's glide moves it.</summary>
    internal double ViewWidth = 2000;

    /// <param name="pilot">The shared pilot at Earth Station, whose stand-in and client the screens use;
    /// without it, a stand-in of this rig's own.</param>
    /// <param name="staff">Pilot names the rig's own stand-in tells they are staff.</param>
    protected ScreenRig(EarthStationPilot? pilot = null, string[]? staff = null)
    {
        // The root is switched before settings load, so a rig starts from the defaults unless a
        // test saved its own.
        UserFolder.UseRoot(Root);
        // With a text log each frame can return the texts it drew.
        Ui.Draw.TextLog = new();
        var (bold, regular) = (File.ReadAllBytes(Font + "-Bold.ttf"), File.ReadAllBytes(Font + ".ttf"));
        var access = AccessibilitySettings.Load(AccessibilitySettings.DefaultPath);
        // The fonts as the start makes them, at the text size chosen, and made again when the sizes are.
        (UiFont, UiFont, UiFont, UiFont) Made()
        {
            var px = Program.FontPixels(access.TextScale);
            return (new UiFont(bold, px.Bold), new UiFont(regular, px.Text), new UiFont(regular, px.Small), new UiFont(bold, px.Semibold));
        }
        Fonts = Made();
        Hud = new Hud(Fonts.Bold, Fonts.Text, Fonts.Small, Fonts.Semibold);
        // The screens rebuild the fonts through this when the text size changes.
        Screens = new GameScreens(Ui, Fonts, Menu, Hud, access) { MakeFonts = () => Made() };
        _ownServer = pilot is null;
        Server = pilot?.Server ?? new GameServerStub(devToken: DevToken, staff: staff);
        // The shared server outlives this rig; the handler is removed on dispose.
        Server.Answered += Answered.Enqueue;
        if (pilot != null)
            (Screens.Online, Screens.Server) = (pilot.Online, "127.0.0.1:" + Server.Port);
    }

    public virtual void Dispose()
    {
        // Only clients this rig joined are disposed.
        foreach (var client in _clients)
            client.Dispose();
        Server.Answered -= Answered.Enqueue;
        if (_ownServer)
            Server.Dispose();
        // Keys, theme and frame cap are process-wide; defaults go back in before the next test.
        new AccessibilitySettings().Apply();
        FrameCap.Current = 0;
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    /// <summary>The client the screens read.</summary>
    internal GameClient Online => Screens.Online!;

    /// <summary>A client of the stand-in, stepped with every frame from here on.</summary>
    internal GameClient Join(string pilot)
    {
        var client = new GameClient("127.0.0.1", Server.Port, DevToken, pilotName: pilot);
        _clients.Add(client);
        return client;
    }

    /// <summary>Into the game as RunGame joins it: a client, the screens on it, in session.</summary>
    internal GameClient Connect(string pilot = "Test Pilot")
    {
        // The joined client is both stepped with the others and read by the screens.
        var online = Screens.Online = Join(pilot);
        Screens.Server = "127.0.0.1:" + Server.Port;
        Until(() => online.InSession);
        return online;
    }

    /// <summary>The time of this frame and the time since the last.</summary>
    internal (double Now, double Dt) Clock()
    {
        // The first frame's step runs from the rig's start, as _last starts at 0.
        double now = _clock.Elapsed.TotalSeconds, dt = now - _last;
        _last = now;
        return (now, dt);
    }

    /// <summary>Steps every client: the screens' own with the flight input, the others with none.</summary>
    internal void Update(double dt, ShipInput input)
    {
        // The screens' own client is left out here so it is stepped only once, with the flight
        // input.
        foreach (var client in _clients.Where(c => c != Screens.Online))
            client.Update(dt, ShipInput.None);
        Screens.Online?.Update(dt, input);
    }

    /// <summary>One frame as RunGame's loop runs it: the flight input (with the sector map's dock key), the
    /// update, the camera through the sector map's glide, the keys, then the HUD in flight, the screens and
    /// the menu (in the front end the menu, the screens over it). The texts drawn.</summary>
    internal List<string> Frame(Vector2? mouse = null, bool down = false, string typed = "", bool enter = false,
        ShipInput? input = null, params int[] keys)
    {
        var (now, dt) = Clock();
        var online = Screens.Online;
        // While the screens ask for it, interact is added to whatever input was given.
        Update(dt, Screens.Interacting ? (input ?? ShipInput.None) with { Interact = true } : input ?? ShipInput.None);
        if (online != null)
            Screens.MapCamera(online.Predicted.Position, ref ViewWidth, dt);
        Ui.BeginFrame(1280, 800, 1f, mouse, down);
        Ui.Keyboard(typed, 0, enter);
        foreach (int key in keys)
            Screens.Key(key);
        if (online is null)
        {
            Screens.DrawMenu();
            Screens.Draw(now);
        }
        else
        {
            if (online.Flying)
                Hud.DrawFlight(Ui, new HudFrame());
            Screens.Draw(now);
            Screens.DrawMenu();
        }
        return Ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    /// <summary>The frame that clicks and waits pump: the screens' frame, unless a test drives another.</summary>
    internal virtual List<string> Pump(Vector2? mouse = null, bool down = false) => Frame(mouse, down);

    internal List<string> Press(params int[] keys) => Frame(keys: keys);

    /// <summary>Presses and lets go over a control the last frame drew; the frame after.</summary>
    internal List<string> Click(string id)
    {
        // Fails unless the last frame drew exactly one control with this id.
        var at = Ui.Controls.Single(c => c.Id == id).Rect;
        return Tap(new Vector2(at.X + at.W / 2, at.Y + at.H / 2));
    }

    /// <summary>Presses and lets go at a point; the frame after.</summary>
    internal List<string> Tap(Vector2 at)
    {
        // Down on one frame, up on the next, then one more so what the click changed is drawn.
        Pump(at, true);
        Pump(at);
        return Pump();
    }

    /// <summary>Frames until <paramref name="done"/> holds, flying with <paramref name="steer"/>'s input
    /// where it is given; fails after <paramref name="seconds"/>.</summary>
    internal void Until(Func<bool> done, double seconds = 10, Func<ShipInput>? steer = null)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(5);
            if (steer is null)
                Pump();
            else
                Frame(input: steer());
        }
        // done is checked once more after the deadline, so a condition met on the last frame
        // passes.
        Assert.True(done(), "timed out");
    }

    /// <summary>The command of this kind the server answered, once it has, and its receipt back at the client.</summary>
    internal T AnsweredCommand<T>(Func<T, bool> which)
    {
        T? sent = default;
        // The command may be answered some frames after the click.
        Until(() => (sent = Answered.OfType<T>().FirstOrDefault(which)) != null);
        // Every command type awaited must have a Guid CommandId property.
        var id = (Guid)typeof(T).GetProperty("CommandId")!.GetValue(sent)!;
        // The command is answered only once the client's last receipt accepts that id.
        Until(() => Online.LastReceipt is { Accepted: true } r && r.CommandId == id);
        return sent!;
    }

    /// <summary>Flies the ship to Earth Station until the dock is in reach; the texts drawn then.</summary>
    internal List<string> FlyIntoReach()
    {
        var online = Online;
        Body Station() => online.Bodies.Single(b => b.Name == "Earth Station");
        bool InReach() => Piloting.DockableBody(online.Predicted, online.Bodies, null, online.Hull.DockSpeed)?.Id == Station().Id;
        // Up to 60 s of steering toward the station until it can be docked.
        Until(InReach, 60, () => FlightAssist.Steer(AssistMode.Approach, online.Predicted, online.Hull, Station().Position, Vec2.Zero, 50));
        return Frame();
    }

    /// <summary>Presses the interact key, frame on frame off, until <paramref name="done"/>: a dock or a launch.</summary>
    internal void Interact(Func<bool> done)
    {
        int frame = 0;
        // The key alternates between pressed and released, so each press is a new one.
        Until(done, steer: () => ShipInput.None with { Interact = frame++ % 2 == 0 });
    }

    /// <summary>The ship docked at Earth Station: flown there and docked where it is not.</summary>
    internal GameClient Dock()
    {
        var online = Online;
        Until(() => online.InSession);
        // The shared pilot may still be docked from an earlier test.
        if (online.DockedBody == null)
        {
            FlyIntoReach();
            Interact(() => online.DockedBody != null);
        }
        return online;
    }

    /// <summary>The ship in flight: launched where a test before left it docked.</summary>
    internal GameClient Launch()
    {
        var online = Online;
        Until(() => online.InSession);
        // Already in flight, this returns at once.
        Interact(() => online.DockedBody == null);
        return online;
    }
}
