using So.Client;

namespace So.Tests.Client;

public class AudioDirectorTests
{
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
