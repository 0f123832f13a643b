using So.Catalog;
using So.Patcher;

namespace So.Tests.Patcher;

public class LiveContentTests
{
    [Fact]
    public async Task LiveContentFetchesACatalogsArtIntoItsCache()
    {
        using var s = new TestStore();
        s.Publish(3, "3.0", new Dictionary<string, string>
        {
            ["assets/ships/corvette/hull.glb"] = "corvette mesh",
            ["assets/stations/dock.glb"] = "dock mesh",
            ["assets/audio/songs/menu.ogg"] = "on demand only",
            ["config.json"] = "core, not art",
        });
        using var server = new LoopbackServer(s.Store);
        var live = new LiveContent(new LiveContentOptions
        {
            ContentUrl = server.Url,
            PublicKey = s.PublicKey,
            InstallDir = s.Install,
            CacheRoot = Path.Combine(s.Root, "cache"),
            SimBuild = "test",
        });

        var ready = await live.FetchArtAsync(7, new CatalogHeader { Serial = 7, Art = ["ships/corvette"] });

        Assert.NotNull(ready);
        Assert.Equal((LiveReadyKind.Art, live.LiveDir(7), 7L), (ready.Kind, ready.Path, ready.Serial));
        Assert.Equal("corvette mesh", File.ReadAllText(InstallState.FullPath(ready.Path, "assets/ships/corvette/hull.glb")));
        Assert.Equal("dock mesh", File.ReadAllText(InstallState.FullPath(ready.Path, "assets/stations/dock.glb")));
        Assert.False(File.Exists(InstallState.FullPath(ready.Path, "assets/audio/songs/menu.ogg")));
        Assert.True(File.Exists(Path.Combine(ready.Path, LiveContent.CompleteMarker)));
        Assert.Equal([ready], live.TakeReady());
        Assert.Equal([ready], live.ExistingArt());
    }
}
