using System.Diagnostics;
using System.Text;
using System.Text.Json;
using So.Client;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.Patcher;
using So.Sim.Flight;
using So.Sim.Skills;
using So.Stub.Server;
using So.Stub.Sso;
using So.Tests.Patcher;
using Program = So.Client.Program;

namespace So.Tests.Start;

/// <summary>What <c>RunGame</c> sets up before its frame loop, through the start's own pieces: the server
/// remembered, the session with its install id and renewal, the upkeep pass, the bot's folder and
/// Switch account; against the game server's and the sign-in platform's stand-ins on loopback.</summary>
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// The stubs and the client share these, so a dev token and a platform-signed token both reach
    /// the server.
    /// </summary>
    const string DevToken = "dev-token-for-start-tests";
    static readonly byte[] SsoKey = Encoding.UTF8.GetBytes("sign-in key for start tests");

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-session-" + Guid.NewGuid().ToString("N"));
    readonly CancellationTokenSource _deadline = new(TimeSpan.FromSeconds(20));
    readonly List<IDisposable> _running = [];

    public SessionTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Disposed in reverse order, so clients close before the servers they were started
        // against.
        foreach (var running in Enumerable.Reverse(_running)) running.Dispose();
        _deadline.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Registers what was started so Dispose stops it.
    /// </summary>
    T Run<T>(T running) where T : IDisposable
    {
        _running.Add(running);
        return running;
    }

    string Folder(string name) => Path.Combine(_root, name);

    /// <summary>Runs the client's frames as the game's loop does until <paramref name="done"/> holds.</summary>
    static void Frames(GameClient client, Func<double, bool> done)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!done(last) && clock.Elapsed.TotalSeconds < 10)
        {
            Thread.Sleep(5);
            double now = clock.Elapsed.TotalSeconds;
            // The step is the seconds since the last frame, e.g. 0.005 after a 5 ms sleep.
            client.Update(now - last, ShipInput.None);
            last = now;
        }
        Assert.True(done(last), "timed out");
    }

    async Task<PlatformAccount> SignedIn(SsoStub sso)
    {
        var account = new PlatformAccount(sso.Base, new DpapiTokenVault(Path.Combine(_root, "arcade_tokens.bin")));
        await account.SignInAsync(url => _ = SsoStub.FollowAsync(url, _deadline.Token), _deadline.Token);
        return account;
    }

    [Fact]
    public void TheLastServerJoinedIsRememberedAcrossTwoStarts()
    {
        string settings = Folder("settings.json");
        // One file holds both the launcher's and the front end's settings; autoUpdate false must
        // survive Joined writing to it.
        File.WriteAllText(settings, """{"launcher":{"autoUpdate":false}}""");

        var first = FrontEndPrefs.Load(settings);
        Assert.False(first.Seen);
        // On a first start no server is remembered and none was given.
        Assert.Equal(((string?)null, "live", false), Program.ServerFor(null, first));
        Program.Joined(first, "live", settings);

        var second = FrontEndPrefs.Load(settings);
        Assert.True(second.Seen);
        // After a join, live is remembered; an address on the command line still wins, as custom
        // and flagged true.
        Assert.Equal(((string?)ServerList.Live, "live", false), Program.ServerFor(null, second));
        Assert.Equal(((string?)"127.0.0.1:7777", "custom", true), Program.ServerFor("127.0.0.1:7777", second));
        Assert.False(LauncherSettings.Load(settings).AutoUpdate);
    }

    [Fact]
    public void TwoStartsOfOneInstallSayTheSameInstallIdInTheirHellos()
    {
        var server = Run(new GameServerStub(devToken: DevToken));
        string address = "127.0.0.1:" + server.Port;
        // Both starts share one install-id folder; the id is written there as a "D"-format Guid.
        var first = Run(Program.Connect(address, DevToken, null, null, null, Folder("install-id")));
        Frames(first, _ => first.Welcome != null);
        var second = Run(Program.Connect(address, DevToken, null, null, null, Folder("install-id")));
        Frames(second, _ => second.Welcome != null);

        Assert.Equal(first.InstallId, second.InstallId);
        Assert.Equal(first.InstallId.ToString("D"), File.ReadAllText(Path.Combine(Folder("install-id"), InstallIdentity.FileName)));
        // Another folder gives another id.
        Assert.NotEqual(first.InstallId, Run(Program.Connect(address, DevToken, null, null, null, Folder("other"))).InstallId);
    }

    [Fact]
    public async Task ASessionDeadlineIsAnsweredWithThePlatformsRenewal()
    {
        using var sso = new SsoStub(key: SsoKey);
        var server = Run(new GameServerStub(ssoKey: SsoKey, devToken: DevToken));
        var account = await SignedIn(sso);
        string token = (await account.AccessTokenAsync(_deadline.Token))!;
        // The renewal reads this hand-advanced clock, while the frame loop keeps real time.
        var clock = new Clock();
        var client = Run(Program.Connect("127.0.0.1:" + server.Port, token, null, account, null, Folder("install-id")));
        client.RenewalClock = clock;
        Thread.Sleep(300);   // the loop's first frame comes after the rest of the session's setup, connected by then

        Frames(client, _ => client.Deadline != null);
        Frames(client, seconds => seconds > 0.5);   // nothing is renewed before it is due
        Assert.Equal((SessionRenewOutcome.Started, 0), (client.Deadline!.Outcome, client.RenewalsSent));
        // Moving the renewal clock on 14 minutes makes the renewal due.
        clock.Now += TimeSpan.FromMinutes(14);
        Frames(client, _ => client.RenewalsAccepted == 1);
        Assert.Equal((SessionRenewOutcome.Renewed, 1), (client.Deadline!.Outcome, client.RenewalsSent));
        // A renewal rotates the platform's access token.
        Assert.NotEqual(token, await account.AccessTokenAsync(_deadline.Token));

        // Signed out meanwhile: the renewal is refused, and the server hears so.
        await account.SignOutAsync(_deadline.Token);
        clock.Now += TimeSpan.FromMinutes(14);
        Frames(client, _ => client.Deadline!.Outcome == SessionRenewOutcome.Refused);
        // Still one sent: a refused renewal sends no second one.
        Assert.Equal(1, client.RenewalsSent);

        // A dev-token session has nothing to renew with.
        var dev = Run(Program.Connect("127.0.0.1:" + server.Port, DevToken, null, null, null, Folder("install-id")));
        Frames(dev, _ => dev.Welcome != null);
        // Without a platform account there is no renew token.
        Assert.Null(dev.RenewToken);
    }

    [Fact]
    public async Task TheUpkeepPassMeasuresTheCachesAgainstTheInstalledContent()
    {
        using var store = new TestStore();
        store.Publish(3, "3.0", new Dictionary<string, string> { ["assets/packs/ships.sop"] = "sealed" });
        Assert.True((await new So.Patcher.Patcher(store.Options(store.Store)).RunAsync()).Playable);
        string cache = Folder("cache"), crashes = Folder("crashes"), logs = Folder("logs");
        // With serial 3 installed and ships.sop its pack: catalogs/2 goes, catalogs/3 stays; of
        // the art folders, retired and ships~1 go, ships and ships~5 stay.
        foreach (var dir in new[] { "catalogs/2", "catalogs/3", "live/5", "art/ships", "art/ships~5", "art/retired", "art/ships~1" })
            Directory.CreateDirectory(Path.Combine(cache, dir));
        Directory.CreateDirectory(crashes);
        // Forty days old, past the 30-day limit; the new report stays.
        File.WriteAllText(Path.Combine(crashes, "crash-old.json"), JsonSerializer.Serialize(new CrashReport { Id = "crash-old", CreatedUtc = DateTime.UtcNow.AddDays(-40) }));
        File.WriteAllText(Path.Combine(crashes, "crash-new.json"), JsonSerializer.Serialize(new CrashReport { Id = "crash-new", CreatedUtc = DateTime.UtcNow }));
        Directory.CreateDirectory(logs);
        // One byte over 1 MiB, so the log is rolled to update.1.log.
        File.WriteAllText(Path.Combine(logs, "update.log"), new string('x', 1024 * 1024 + 1));

        string line = Program.Upkeep(cache, store.Install, crashes, logs);

        Assert.Equal("Cache hygiene: 1 old catalog and art folders, 2 unused art-pack folders and 1 crash files over 30 days removed; 1 logs rolled.", line);
        Assert.Equal(["3"], Directory.GetDirectories(Path.Combine(cache, "catalogs")).Select(Path.GetFileName));
        Assert.Equal(["ships", "ships~5"], Directory.GetDirectories(Path.Combine(cache, "art")).Select(Path.GetFileName).Order());
        Assert.Equal(["crash-new.json"], Directory.GetFiles(crashes).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(logs, "update.1.log")));
    }

    [Fact]
    public void TheBotReadsGoalJsonInItsFolderAndWritesItsNotesThere()
    {
        string folder = Folder("bot");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "goal.json"), """{"kind":"earn_credits","amount":5000}""");
        var bot = Program.Bot(true, false, folder)!;
        // A goal read from goal.json carries "file" as its source.
        Assert.Equal(new BotGoal(BotGoalKind.EarnCredits, "", 5000, "file"), bot.Progress.Goals.Next(new SkillSet(), "miner"));

        var server = Run(new GameServerStub(devToken: DevToken));
        var client = Run(Program.Connect("127.0.0.1:" + server.Port, DevToken, null, null, null, Folder("install-id")));
        var (autoMine, assist) = (new AutoMine(), new FlightAssistPilot());
        Frames(client, now =>
        {
            if (BotDriver.InGame(client))
                bot.Apply(client, ShipInput.None, autoMine, assist, now);
            return File.Exists(Path.Combine(folder, "state.json"));
        });
        using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "state.json")));
        Assert.Equal(client.OwnFit.Hull.Name, state.RootElement.GetProperty("fitting").GetProperty("hull").GetString());

        // The pirate ladder stays on top of the file; no bot without --bot.
        Assert.IsType<PirateGoalSource>(Program.Bot(true, true, folder)!.Progress.Goals);
        Assert.Null(Program.Bot(false, true, folder));
    }

    [Fact]
    public async Task SwitchAccountSignsOutAndStartsAgainAtThePrompt()
    {
        using var sso = new SsoStub();
        var account = await SignedIn(sso);

        // The switch keeps the other arguments in order, drops --no-launcher and appends the
        // sign-in option, so the next start stops at the prompt.
        string[] next = Program.SwitchAccount(account, ["--no-launcher", "--mute", "--join", "127.0.0.1:7777", "--catalog-key", "a2V5"]);

        Assert.False(account.SignedIn);
        Assert.False(File.Exists(Path.Combine(_root, "arcade_tokens.bin")));
        Assert.Equal(["--mute", "--join", "127.0.0.1:7777", "--catalog-key", "a2V5", StartArgs.SignInOption], next);
        Assert.False(StartArgs.SkipsLauncher(next));
    }

    sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
