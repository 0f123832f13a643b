using So.Audio;
using So.Contracts;

namespace So.Tests.Audio;

public class AudioSettingsTests : IDisposable
{
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("so-audio-settings-");
    string SettingsFile => Path.Combine(_dir.FullName, "settings.json");

    public void Dispose() => _dir.Delete(true);

    [Fact]
    public void SettingsSaveAndLoadAndABannedSongStaysBanned()
    {
        // Settings outside the audio object must survive a save.
        File.WriteAllText(SettingsFile, """{ "window": { "width": 1280 } }""");
        // The constructor takes master, music and effects, in that order.
        var settings = new AudioSettings(0.5f, 0.25f, 1f) { ShowPlayer = false }
            .WithTrack("Night Drift", on: false)
            .WithBan("Rust Choir");
        Assert.True(settings.Save(SettingsFile));

        var loaded = AudioSettings.Load(SettingsFile);
        Assert.Equal(settings, loaded);
        Assert.Equal(0.25f, loaded.Music);
        Assert.False(loaded.ShowPlayer);
        // Bans match without regard to case.
        Assert.True(loaded.IsBanned("rust choir"));
        Assert.False(loaded.Plays("Rust Choir"));
        // A track switched off is not played, though it is not banned.
        Assert.False(loaded.Plays("Night Drift"));
        // A fresh ban waits in Unreported until WithReported clears it.
        Assert.Contains(("Rust Choir", SongVerdict.Ban), loaded.Unreported);
        // Only the audio object is rewritten.
        Assert.Contains("\"width\": 1280", File.ReadAllText(SettingsFile));

        // Reported, the ban still holds; keeping or toggling the song into the rotation does not lift it.
        var reported = loaded.WithReported("Rust Choir").WithTrack("Rust Choir", on: true);
        Assert.True(reported.Save(SettingsFile));
        var again = AudioSettings.Load(SettingsFile);
        Assert.True(again.IsBanned("Rust Choir"));
        Assert.Empty(again.Unreported);
        Assert.False(again.Plays("Rust Choir"));
    }

    [Fact]
    public void RestoringABanDependsOnWhetherItWasReported()
    {
        var banned = new AudioSettings().WithBan("Glass Tide");
        // Never reported: the ban simply goes.
        var quiet = banned.WithRestore("Glass Tide");
        Assert.False(quiet.IsBanned("Glass Tide"));
        Assert.Empty(quiet.Unreported);
        // Reported: the restore itself needs reporting.
        var restored = banned.WithReported("Glass Tide").WithRestore("Glass Tide");
        Assert.True(restored.Plays("Glass Tide"));
        // Only a restore of a reported ban joins Unreported.
        Assert.Equal([("Glass Tide", SongVerdict.Restore)], restored.Unreported);
        // A keep replaces the ban as the verdict.
        var kept = banned.WithKeep("Glass Tide");
        Assert.False(kept.IsBanned("Glass Tide"));
        Assert.True(kept.IsKept("Glass Tide"));
    }

    [Fact]
    public void AMalformedOrOutOfRangeFileReadsAsDefaultsAndClamped()
    {
        File.WriteAllText(SettingsFile, "{ not json");
        // Unreadable JSON gives the plain defaults, not an error.
        Assert.Equal(new AudioSettings(), AudioSettings.Load(SettingsFile));

        File.WriteAllText(SettingsFile, """
            { "audio": { "master": 3, "music": "loud", "effects": -1,
                         "skipTracks": [" a ", "A", 7, ""], "showPlayer": "yes" } }
            """);
        var read = AudioSettings.Load(SettingsFile);
        // 3 clamps to 1 and -1 to 0; "loud" is no number, so music falls back to 0.6.
        Assert.Equal(1f, read.Master);
        Assert.Equal(0.6f, read.Music);
        Assert.Equal(0f, read.Effects);
        // Names are trimmed and deduplicated without regard to case; the number and the empty
        // string are dropped.
        Assert.Equal(["a"], read.SkippedTracks);
        // "yes" is no boolean, so the default, true, stands.
        Assert.True(read.ShowPlayer);
    }
}
