using So.Patcher;
using PatcherRun = So.Patcher.Patcher;

namespace So.Tests.Patcher;

public class PatcherTests
{
    private static Dictionary<string, string> Files(params (string Path, string Text)[] files)
        => files.ToDictionary(f => f.Path, f => f.Text);

    [Fact]
    public async Task LocalStoreUpdateDownloadsOnlyChangesAndRemovesStaleFiles()
    {
        using var s = new TestStore();
        s.Publish(1, "1.0", Files(("assets/ships/a.txt", "alpha"), ("assets/b.txt", "bravo 1"), ("assets/old/gone.txt", "retired")));
        var first = await new PatcherRun(s.Options(s.Store)).RunAsync();
        Assert.Equal(PatchOutcome.UpToDate, first.Outcome);
        Assert.Equal(3, first.BlobsDownloaded);

        s.Publish(2, "2.0", Files(("assets/ships/a.txt", "alpha"), ("assets/b.txt", "bravo 2"), ("assets/c.txt", "charlie")));
        var patcher = new PatcherRun(s.Options(s.Store));
        var scan = await patcher.ScanAsync();
        Assert.Equal(ScanOutcome.UpdateAvailable, scan.Outcome);
        Assert.Equal(["assets/b.txt", "assets/c.txt"], scan.Needed.Select(f => f.Path));
        Assert.Equal(["assets/old/gone.txt"], scan.Stale);

        var result = await patcher.ApplyAsync(scan);
        Assert.True(result.Playable);
        Assert.Equal((2, 1), (result.BlobsDownloaded, result.Removed));
        Assert.Equal("bravo 2", s.Installed("assets/b.txt"));
        Assert.Equal("charlie", s.Installed("assets/c.txt"));
        Assert.False(Directory.Exists(Path.Combine(s.Install, "assets", "old")));
        Assert.Equal(2, InstallState.Load(s.Install).Serial);
        Assert.Equal(ScanOutcome.UpToDate, (await new PatcherRun(s.Options(s.Store)).ScanAsync()).Outcome);
    }

    [Fact]
    public async Task LoopbackHttpUpdateResumesACutDownloadAndFetchesOnlyWhatChanged()
    {
        using var s = new TestStore();
        var hull = new string('h', 300_000);
        var v1 = s.Publish(1, "1.0", Files(("assets/ships/hull.txt", hull), ("assets/readme.txt", "hello")));
        using var server = new LoopbackServer(s.Store);
        var sha = v1.Files[0].Sha256;
        server.CutPath = $"{sha[..2]}/{sha}";
        server.CutAfter = 100_000;

        var first = await new PatcherRun(s.Options(server.Url)).RunAsync();
        Assert.Equal(PatchOutcome.UpToDate, first.Outcome);
        Assert.Equal(hull, s.Installed("assets/ships/hull.txt"));
        Assert.Contains(server.Requests, r => r.StartsWith($"GET /{server.CutPath} range=bytes="));   // the retry asks for the rest
        Assert.Equal(300_005, first.BytesDownloaded);   // the resumed part is not fetched twice

        var v2 = s.Publish(2, "2.0", Files(("assets/ships/hull.txt", hull), ("assets/readme.txt", "hello again")));
        server.Requests.Clear();
        var second = await new PatcherRun(s.Options(server.Url)).RunAsync();
        Assert.Equal(PatchOutcome.UpToDate, second.Outcome);
        Assert.Equal("hello again", s.Installed("assets/readme.txt"));
        var blob = v2.Files[1].Sha256;
        Assert.Equal(["/manifest.signed", $"/{blob[..2]}/{blob}"], server.Requests.Select(r => r.Split(' ')[1]));
    }

    [Fact]
    public async Task ManifestSignedWithAnotherKeyIsRefusedAndTheInstallPlaysOn()
    {
        using var s = new TestStore();
        s.Publish(1, "1.0", Files(("assets/a.txt", "one")));
        await new PatcherRun(s.Options(s.Store)).RunAsync();

        s.Publish(2, "2.0", Files(("assets/a.txt", "forged")), signWith: TestStore.NewKey().Private);
        var scan = await new PatcherRun(s.Options(s.Store)).ScanAsync();
        Assert.Equal(ScanOutcome.Offline, scan.Outcome);
        Assert.Contains("signature does not match", scan.Message);
        Assert.True(scan.Playable);
        Assert.Equal("one", s.Installed("assets/a.txt"));

        // With nothing installed there is nothing to fall back on.
        Directory.Delete(s.Install, true);
        Assert.Equal(PatchOutcome.Failed, (await new PatcherRun(s.Options(s.Store)).RunAsync()).Outcome);
    }

    [Fact]
    public async Task RollbackToAnOlderSerialIsRefused()
    {
        using var s = new TestStore();
        s.Publish(5, "5.0", Files(("assets/a.txt", "five")));
        await new PatcherRun(s.Options(s.Store)).RunAsync();

        s.Publish(4, "4.0", Files(("assets/a.txt", "four")));
        var result = await new PatcherRun(s.Options(s.Store)).RunAsync();
        Assert.Equal(PatchOutcome.Offline, result.Outcome);
        Assert.Contains("older content", result.Message);
        Assert.Equal("five", s.Installed("assets/a.txt"));
        Assert.Equal(5, InstallState.Load(s.Install).Serial);
    }

    [Theory]
    [InlineData("1.9.3", PatchOutcome.NeedsClientUpdate)]
    [InlineData("2.0.0-beta.1", PatchOutcome.UpToDate)]   // pre-release tags compare as their x.y.z
    public async Task ContentNeedingANewerClientIsNotInstalled(string client, PatchOutcome expected)
    {
        using var s = new TestStore();
        s.Publish(1, "1.0", Files(("assets/a.txt", "new")), minClient: "2.0.0");
        var result = await new PatcherRun(s.Options(s.Store, client)).RunAsync();
        Assert.Equal(expected, result.Outcome);
        Assert.Equal(expected == PatchOutcome.UpToDate, File.Exists(Path.Combine(s.Install, "assets", "a.txt")));
    }

    [Fact]
    public async Task ABlobThatDoesNotMatchItsHashNeverLands()
    {
        using var s = new TestStore();
        var m = s.Publish(1, "1.0", Files(("assets/a.txt", "genuine")));
        var sha = m.Files[0].Sha256;
        File.WriteAllText(Path.Combine(s.Store, sha[..2], sha), "tampers");

        var result = await new PatcherRun(s.Options(s.Store, retries: 0)).RunAsync();
        Assert.Equal(PatchOutcome.Failed, result.Outcome);
        Assert.Contains("does not match its hash", result.Message);
        Assert.False(File.Exists(Path.Combine(s.Install, "assets", "a.txt")));
        Assert.False(File.Exists(InstallState.InstalledManifestPath(s.Install)));
    }

    [Fact]
    public async Task UnreachableServerPlaysTheInstalledContentOffline()
    {
        using var s = new TestStore();
        s.Publish(1, "1.0", Files(("assets/a.txt", "one")));
        await new PatcherRun(s.Options(s.Store)).RunAsync();

        var result = await new PatcherRun(s.Options(Path.Combine(s.Root, "nowhere"))).RunAsync();
        Assert.Equal(PatchOutcome.Offline, result.Outcome);
        Assert.True(result.Playable);
        Assert.Equal("1.0", result.Manifest.Version);
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("assets\\..\\x.txt")]
    public void ASignedManifestNamingAPathOutsideTheInstallIsRefused(string path)
    {
        var (priv, pub) = TestStore.NewKey();
        var manifest = new ContentManifest { Serial = 1, Version = "1.0" };
        manifest.Files.Add(new ContentFile(path, 1, new string('a', 64)));
        Assert.Throws<ManifestException>(() => SignedManifest.Verify(TestStore.Sign(manifest, priv), pub));
        manifest.Files[0] = new ContentFile("assets/x.txt", 1, new string('a', 64));
        Assert.Equal("assets/x.txt", SignedManifest.Verify(TestStore.Sign(manifest, priv), pub).Files[0].Path);
    }
}
