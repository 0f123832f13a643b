using So.Audio;
using So.Client;
using So.Sim.Music;
using So.Sim.World;

namespace So.Tests.Client;

public class SongShelfTests
{
    [Fact]
    public void TheShelfHoldsTheBaselinesSongsAndTheInstalledBackgroundSongBesideTheProgram()
    {
        string baseDir = AppContext.BaseDirectory;
        var songDirs = SongFiles.WithAmbientFallback(baseDir, null, null);
        string settings = Path.Combine(Path.GetTempPath(), $"so-songs-{Guid.NewGuid():N}.json");
        using (var audio = AudioDirector.ForTest(settings, songDirs))
        {
            var lanterns = audio.Shelf.Find("stars_lanterns");
            Assert.Equal(("Lanterns at the Last Safe Dock", "music"), (lanterns?.Title, lanterns?.Group));
            Assert.True(audio.Shelf.Find("things_lantern_maw")?.HoldsInFight);
        }

        // the shelf as the director builds it on a sound card: the ambient folders beside the program
        var shelf = SongShelf.Build(SongCatalog.Current, AmbientTracks.Folders(baseDir, null), songDirs);
        var drift = Assert.Single(shelf.Background);
        Assert.Equal(("nebula_void_drift", "nebula/void_drift.mp3"), (drift.Id, drift.RelativeFile));
        Assert.True(File.Exists(drift.Path));

        // every home a song names is somewhere in the launch galaxy, its creature among them
        Assert.Empty(SongCoverage.Check(SongCatalog.Current, Galaxy.Launch).Problems);
    }
}
