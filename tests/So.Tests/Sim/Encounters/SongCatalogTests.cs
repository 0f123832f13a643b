using So.Sim.Music;

namespace So.Tests.Sim.Encounters;

public class SongCatalogTests
{
    [Fact]
    public void SongsLoadFromTheirCatalogFile()
    {
        // Kind is read without regard to case ("background" and "Landmark" both load). Homes are
        // optional.
        var songs = SongCatalog.Load("""
            { "guardMinutes": 30, "songs": [
              { "id": "dock_lights", "title": "Dock Lights", "album": "Home", "kind": "background", "source": "code",
                "group": "install", "file": "music/dock_lights.ogg" },
              { "id": "first_hull", "title": "First Hull", "album": "Home", "kind": "Landmark", "source": "suno",
                "group": "music", "file": "music/first_hull.mp3", "homes": [ { "moment": "first_hull" } ] } ] }
            """);
        Assert.Equal(30, songs.GuardMinutes);
        Assert.Equal(SongKind.Background, songs.Find("dock_lights")!.Kind);
        var landmark = songs.Find("first_hull")!;
        Assert.Equal("first_hull", Assert.Single(landmark.Homes).Moment);
        // An unknown id gives null rather than throwing.
        Assert.Null(songs.Find("nothing"));
    }

    [Fact]
    public void BrokenRowsAreRefusedTogetherWithTheirReasons()
    {
        // Load gathers every row's faults into one FormatException, each prefixed by the row id.
        // The second row carries three faults and all three must be reported.
        var ex = Assert.Throws<FormatException>(() => SongCatalog.Load("""
            { "songs": [
              { "id": "Bad Id", "title": "One", "album": "A", "kind": "background", "source": "code", "group": "install", "file": "a.ogg" },
              { "id": "two", "title": "Two", "album": "A", "kind": "nope", "source": "code", "group": "music", "file": "../b.wav",
                "homes": [ { "moment": "first_hull", "place": "sol" } ] } ] }
            """));
        Assert.Contains("Bad Id: an id is lower-case", ex.Message);
        Assert.Contains("two: unknown kind 'nope'", ex.Message);
        Assert.Contains("two: bad file '../b.wav'", ex.Message);
        Assert.Contains("two: a home is exactly one of", ex.Message);
    }
}
