using System.Diagnostics;
using So.Client;

namespace So.Tests.Client;

public class AudioDirectorTests
{
    [Fact]
    public void CreatePlaysTheShippedSongThroughThePlaybackDeviceToItsEnd()
    {
        // The director the game builds with sound on, over the songs installed beside the program.
        using var director = AudioDirector.Create(silent: false, repoRoot: null, AppContext.BaseDirectory)!;
        var flying = new AudioFrame(Flying: true, Thrust: false, Brake: false, SpeedFraction: 0, Mining: false, Docked: false,
            Target: 0, HullFraction: 1, Sector: "Sol");
        director.Update(0.02, flying);
        Assert.Equal(("Nebula", "Void Drift"), director.NowPlaying);

        // Nothing but the playback device drains the mix: the quarter second song plays out and the player hears it end.
        string? ended = null;
        var clock = Stopwatch.StartNew();
        // The song is a quarter second long. The five-second cap makes the test fail instead of
        // hanging if the end never comes.
        while (ended is null && clock.Elapsed.TotalSeconds < 5)
        {
            Thread.Sleep(20);
            director.Update(0.02, flying);
            ended = director.TakeEndedSong();
        }
        Assert.Equal("nebula_void_drift", ended);
    }
}
