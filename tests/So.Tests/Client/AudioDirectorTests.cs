using So.Client;
using static SDL.SDL3;

namespace So.Tests.Client;

public class AudioDirectorTests
{
    // CI has no sound card: SDL's dummy driver gives the playback device.
    static AudioDirectorTests() => SDL_SetHint(SDL_HINT_AUDIO_DRIVER, "dummy");

    [Fact]
    public void CreateBuildsTheDirectorOnThePlaybackDevice()
    {
        var baseDir = Directory.CreateTempSubdirectory("so-audio-");
        try
        {
            using var director = AudioDirector.Create(silent: false, repoRoot: null, baseDir.FullName);
            Assert.NotNull(director);
            Assert.Same(director, AudioDirector.Current);
        }
        finally { baseDir.Delete(true); }
    }
}
