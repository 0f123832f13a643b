using So.Audio;
using So.Client;
using So.Sim.Music;
using So.Sim.World;

namespace So.Tests.Client;

public class SongShelfTests
{
    [Fact]
    public void TheShelfHoldsTheBaselinesSongs()
    {
        string baseDir = AppContext.BaseDirectory;
        var songDirs = SongFiles.WithAmbientFallback(baseDir, null, null);
        // The settings file gets a fresh name for each run, so no choice saved by an earlier run
        // carries over.
        string settings = Path.Combine(Path.GetTempPath(), $"so-songs-{Guid.NewGuid():N}.json");
        using (var audio = AudioDirector.ForTest(settings, songDirs))
        {
            var lanterns = audio.Shelf.Find("stars_lanterns");
            Assert.Equal(("Lanterns at the Last Safe Dock", "music"), (lanterns?.Title, lanterns?.Group));
            Assert.True(audio.Shelf.Find("things_lantern_maw")?.HoldsInFight);
        }

        // every home a song names is somewhere in the launch galaxy, its creature among them
        Assert.Empty(SongCoverage.Check(SongCatalog.Current, Galaxy.Launch).Problems);
    }
}
