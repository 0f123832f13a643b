using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using So.Client;
using So.ClientCore;
using So.Patcher;
using So.Stub.Sso;
using So.Tests.Patcher;
using So.UI;
using Program = So.Client.Program;

namespace So.Tests.Start;

/// <summary>The start-up prompt as <c>Program.Launcher</c> joins it: the view the start builds, drawn by
/// <see cref="LauncherScreen"/> and pressed as a player would, the account buttons and the feeds.</summary>
public sealed class PromptTests : IDisposable
{
    /// <summary>
    /// The fonts are read from this system folder when the class loads, so these tests need DejaVu
    /// installed there.
    /// </summary>
    const string Fonts = "/usr/share/fonts/truetype/dejavu/";
    static readonly UiFont Bold = new(File.ReadAllBytes(Fonts + "DejaVuSans-Bold.ttf"), 20f);
    static readonly UiFont Body = new(File.ReadAllBytes(Fonts + "DejaVuSans.ttf"), 16f);
    static readonly UiFont Small = new(File.ReadAllBytes(Fonts + "DejaVuSans.ttf"), 13f);
    static readonly UiFont Logo = new(File.ReadAllBytes(Fonts + "DejaVuSans-Bold.ttf"), 40f);

    /// <summary>
    /// Each test gets its own folder under the temp path, and Dispose deletes it with everything in
    /// it.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "so-prompt-" + Guid.NewGuid().ToString("N"));
    readonly CancellationTokenSource _deadline = new(TimeSpan.FromSeconds(20));

    public PromptTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        _deadline.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The token vault lives in the test's folder; the sign-out test checks that this very file is
    /// gone.
    /// </summary>
    PlatformAccount Account(Uri sso) => new(sso, new DpapiTokenVault(Path.Combine(_root, "arcade_tokens.bin")));

    /// <summary>
    /// Already complete with two empty lists, so a view built without feeds never waits on one.
    /// </summary>
    static readonly Task<(IReadOnlyList<NewsItem> News, IReadOnlyList<FeaturedItem> Featured)> NoFeeds = Task.FromResult<(IReadOnlyList<NewsItem>, IReadOnlyList<FeaturedItem>)>(([], []));

    /// <summary>
    /// No scan gives an empty message, and only an UpdateAvailable outcome marks an update as
    /// waiting; "1.0.0" is the client version the scan's minimum is held against.
    /// </summary>
    static LauncherView Shows(PlatformAccount account, ScanResult? content = null, Task? signIn = null,
        Task<(IReadOnlyList<NewsItem> News, IReadOnlyList<FeaturedItem> Featured)>? feeds = null) =>
        Program.LauncherShows(content?.Message ?? "", false, content is { Outcome: ScanOutcome.UpdateAvailable }, "1.0.0", content,
            new LauncherSettings(), account, signIn, feeds ?? NoFeeds);

    /// <summary>Draws the launcher three frames, the mouse moving onto the control <paramref name="id"/> and
    /// clicking it; what the screen answered and the texts of the last frame.</summary>
    static (LauncherAction Action, List<DrawnText> Texts) Press(LauncherView view, string? id, int tab = 0)
    {
        // Three frames: the first lays the controls out with the mouse off screen at (-1, -1), the
        // second presses on the control's centre, the third releases; the action returned is the
        // last frame's.
        var ui = new UiContext { Audit = true };
        ui.Draw.TextLog = new();
        float origin = 0f, end = 0f;
        var mouse = new Vector2(-1, -1);
        var action = LauncherAction.None;
        foreach (bool down in new[] { false, true, false })
        {
            ui.BeginFrame(1280, 800, 1f, mouse, down);
            (action, _) = LauncherScreen.Draw(ui, (Bold, Body, Small, Bold), Logo, view, Loc.Translator, ref origin, ref end, ref tab);
            // A null id matches nothing, because the pattern wants a non-null Id, so the mouse
            // stays off screen and nothing is pressed.
            if (ui.Controls.FirstOrDefault(c => c.Id == id) is { Id: not null } control)
                mouse = new Vector2(control.Rect.X + control.Rect.W / 2, control.Rect.Y + control.Rect.H / 2);
        }
        return (action, ui.Draw.TextLog);
    }

    [Fact]
    public async Task PlayFollowsTheScansVerdict()
    {
        using var store = new TestStore();
        var patcher = new So.Patcher.Patcher(store.Options(store.Store));
        var account = Account(new Uri("http://127.0.0.1:9/connect/"));
        var files = new Dictionary<string, string> { ["assets/a.txt"] = "alpha" };

        // Signed with a fresh key rather than the store's, so the scan fails and Play does
        // nothing.
        store.Publish(1, "1.0", files, signWith: TestStore.NewKey().Private);
        var (_, forged) = await LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
        Assert.Equal(ScanOutcome.Failed, forged.Outcome);
        Assert.Equal(LauncherAction.None, Press(Shows(account, forged), "launcher.play").Action);

        // The content asks for client 9.0.0, above the 1.0.0 the view is given.
        store.Publish(1, "1.0", files, minClient: "9.0.0");
        var (_, tooNew) = await LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
        Assert.Equal(ScanOutcome.NeedsClientUpdate, tooNew.Outcome);
        Assert.Equal(LauncherAction.None, Press(Shows(account, tooNew), "launcher.play").Action);

        // Version 2 is found but not yet installed: Play stays inert until the update has run and
        // a fresh scan says current.
        store.Publish(2, "2.0", files);
        var (game, waiting) = await LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
        Assert.Equal(LauncherAction.None, Press(Shows(account, waiting), "launcher.play").Action);
        Assert.True((await LauncherTasks.Update(patcher, game, waiting, [], _ => { })).Playable);
        var (_, current) = await LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
        Assert.Equal(LauncherAction.Play, Press(Shows(account, current), "launcher.play").Action);
    }

    [Fact]
    public async Task ThePromptShowsTheAccountAndSignsInAndOutThroughThePlatform()
    {
        using var sso = new SsoStub();
        var account = Account(sso.Base);
        var (action, texts) = Press(Shows(account), "launcher.signin");
        Assert.Contains(texts, t => t.Text == "Sign in");
        Assert.Equal(LauncherAction.SignIn, action);

        Task<HttpStatusCode>? browser = null;
        // The browser callback follows the sign-in URL against the stub; its status shows the
        // platform finished the exchange.
        var signIn = Program.AccountPressed(action, account, url => browser = SsoStub.FollowAsync(url, _deadline.Token))!;
        await signIn.WaitAsync(_deadline.Token);
        Assert.Equal(HttpStatusCode.OK, await browser!);

        (action, texts) = Press(Shows(account, signIn: signIn), "launcher.signout");
        Assert.Contains(texts, t => t.Text == sso.Player);
        Assert.Equal(LauncherAction.SignOut, action);
        // Signing out must not open a browser, so the callback throws if it is ever called.
        await Program.AccountPressed(action, account, _ => throw new InvalidOperationException("no browser for a sign-out"))!;

        // Signing out deletes the stored tokens.
        Assert.False(File.Exists(Path.Combine(_root, "arcade_tokens.bin")));
        texts = Press(Shows(account), null).Texts;
        Assert.Contains(texts, t => t.Text == "Sign in");
        Assert.DoesNotContain(texts, t => t.Text == sso.Player);
    }

    [Fact]
    public async Task NewsAndCreditsComeFromTheFileBesideTheContentStore()
    {
        string store = Path.Combine(_root, "content");
        Directory.CreateDirectory(store);
        File.WriteAllText(Path.Combine(_root, "news.json"), """
            {"items":[{"title":"Patch 2 is out","date":"2026-12-01","body":"Drills no longer stall."}],
             "credits":["# Something Online","Made by the crew",7]}
            """);
        using var http = new HttpClient();

        // A local store path ending in a separator puts news.json in its parent folder, as the URL
        // form does for "…/content/".
        string news = Program.NewsUrl(store + Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(_root, "news.json"), news);
        Assert.Equal("https://cdn.portal.example/news.json", Program.NewsUrl("https://cdn.portal.example/content/"));
        // One read of the file gives the launcher its news and the front end its credits.
        var read = NewsFeed.FetchWithCreditsAsync(http, news, CancellationToken.None);
        var feeds = Program.LauncherFeeds(http, news, read, Account(new Uri("http://127.0.0.1:9/connect/")));
        await feeds;

        var texts = Press(Shows(Account(new Uri("http://127.0.0.1:9/connect/")), feeds: feeds), null).Texts;
        Assert.Contains(texts, t => t.Text == "Patch 2 is out");
        Assert.Contains(texts, t => t.Text == "Drills no longer stall.");
        // Signed out, the featured list is empty and no Store tab is drawn.
        Assert.DoesNotContain(texts, t => t.Text == "Store");
        // The credits keep only the string entries; the 7 is dropped.
        Assert.Equal(["# Something Online", "Made by the crew"], (await Program.FrontEndCredits(read, FrontEndText.Default)).Credits);

        // No news file: the launcher says why instead of showing an empty page, and the credits stay.
        File.Delete(news);
        read = NewsFeed.FetchWithCreditsAsync(http, news, CancellationToken.None);
        feeds = Program.LauncherFeeds(http, news, read, Account(new Uri("http://127.0.0.1:9/connect/")));
        // The feeds task faults with the file error, and the view's news state names the missing
        // path.
        await Assert.ThrowsAsync<FileNotFoundException>(() => feeds);
        Assert.Contains(news, Shows(Account(new Uri("http://127.0.0.1:9/connect/")), feeds: feeds).NewsState);
        await Assert.ThrowsAsync<FileNotFoundException>(() => Program.FrontEndCredits(read, FrontEndText.Default));
    }

    [Fact]
    public async Task TheFeaturedListBesideTheNewsIsAskedForWithTheSignedInAccount()
    {
        Directory.CreateDirectory(Path.Combine(_root, "store", "v1"));
        File.WriteAllText(Path.Combine(_root, "news.json"), """{"items":[{"title":"Paint for sale"}]}""");
        File.WriteAllText(Path.Combine(_root, "store", "v1", "featured"), """{"items":[{"itemId":"skin.red","name":"Red Paint","priceCents":499,"currency":"USD"}]}""");
        using var key = RSA.Create(2048);
        // Valid from a day before to a day after now, so small clock differences do not matter.
        using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var server = new LoopbackServer(_root, certificate);
        // Only this certificate's thumbprint is accepted, which lets the self-signed loopback
        // server through.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == certificate.Thumbprint });
        using var sso = new SsoStub();
        var account = Account(sso.Base);

        // Signed out: the news only, and the store is not asked.
        var read = NewsFeed.FetchWithCreditsAsync(http, server.Url + "news.json", CancellationToken.None);
        var feeds = await Program.LauncherFeeds(http, server.Url + "news.json", read, account);
        Assert.Equal(("Paint for sale", 0), (feeds.News[0].Title, feeds.Featured.Count));
        Assert.DoesNotContain(server.Requests, r => r.StartsWith("GET /store/"));

        await account.SignInAsync(url => _ = SsoStub.FollowAsync(url, _deadline.Token), _deadline.Token);
        // The same read task is passed again, so the news file is not fetched a second time.
        var signedIn = Program.LauncherFeeds(http, server.Url + "news.json", read, account);
        await signedIn;

        // The featured list is asked for with an empty range and the account's current access
        // token as a Bearer header.
        Assert.Contains(server.Requests, r => r == "GET /store/v1/featured range= auth=Bearer " + account.AccessTokenAsync().Result);
        Assert.Single(server.Requests, r => r.StartsWith("GET /news.json", StringComparison.Ordinal));
        // Tab 2 is where the featured items are drawn.
        var texts = Press(Shows(account, feeds: signedIn), null, tab: 2).Texts;
        Assert.Contains(texts, t => t.Text == "Store");
        Assert.Contains(texts, t => t.Text == "Red Paint");
    }

    [Fact]
    public void OnlyTheNoLauncherSwitchSkipsThePrompt()
    {
        Assert.False(StartArgs.SkipsLauncher(["--bot"]));
        Assert.False(StartArgs.SkipsLauncher(["--no-update", "--hidden", "--join", "127.0.0.1:7777"]));
        // Only --no-launcher skips the prompt, matched without regard to case.
        Assert.True(StartArgs.SkipsLauncher(["--bot", "--NO-LAUNCHER"]));
    }
}
