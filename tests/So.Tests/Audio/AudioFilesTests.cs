using So.Audio;

namespace So.Tests.Audio;

public class AudioFilesTests : IDisposable
{
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("so-audio-files-");

    public void Dispose() => _dir.Delete(true);

    /// <summary>
    /// Makes an empty file under the temp folder, creating its folders first.
    /// </summary>
    string Touch(params string[] parts)
    {
        var path = Path.Combine([_dir.FullName, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void TheFirstFolderHoldingAFileWins()
    {
        var repo = Path.Combine(_dir.FullName, "repo");
        var install = Path.Combine(_dir.FullName, "install");
        // Both trees hold night/Slow Orbit.ogg; the assertions below expect the repo copy.
        var night = Touch("repo", "assets", "audio", "ambient", "night", "Slow Orbit.ogg");
        Touch("install", "assets", "audio", "ambient", "night", "Slow Orbit.ogg");
        var drift = Touch("install", "assets", "audio", "ambient", "drift.mp3");
        // Not audio, so it yields no track.
        Touch("install", "assets", "audio", "ambient", "notes.txt");

        var folders = AmbientTracks.Folders(install, repo);
        var tracks = AmbientTracks.Find(folders);
        // A subfolder names the track's group, "" at the top; the title drops the extension.
        Assert.Equal([new AmbientTrack("Slow Orbit", night, "night"), new AmbientTrack("drift", drift, "")], tracks);
        // The path is relative to its folder, with a forward slash.
        Assert.Equal("night/Slow Orbit.ogg", AmbientTracks.RelativeFile(tracks[0], folders));

        // Songs: the install's songs folder, then downloads, then the ambient folders.
        var downloaded = Touch("ondemand", "war", "drums.ogg");
        // The null folder in the list is passed over.
        var songDirs = SongFiles.WithAmbientFallback(install, null, Path.Combine(_dir.FullName, "ondemand"));
        Assert.Equal(downloaded, SongFiles.Resolve(songDirs, "war/drums.ogg", awaitingPick: false));
        // While a pick is awaited no file is answered, even one that exists.
        Assert.Null(SongFiles.Resolve(songDirs, "war/drums.ogg", awaitingPick: true));
        // Found only through the ambient fallback.
        Assert.Equal(drift, SongFiles.Resolve(songDirs, "drift.mp3", false));

        // Effects: the shipped catalogue names the file and the synth standing in for it.
        var clamp = SfxManifest.Current.Find("dock_clamp")!;
        Assert.Equal("DockingClamp", clamp.Synth);
        Assert.False(clamp.Loop);
        Assert.True(SfxManifest.Current.Find("engine_sol")!.Loop);
        Assert.Null(SfxManifest.Current.Find("no_such_key"));
        var local = Touch("local", "sfx", clamp.File);
        Touch("pack", "sfx", clamp.File);
        // The missing folder is skipped, and the local copy wins over the pack's because its
        // folder comes first.
        Assert.Equal(local, SfxManifest.FileIn(clamp,
            [Path.Combine(_dir.FullName, "none"), Path.GetDirectoryName(local)!, Path.Combine(_dir.FullName, "pack", "sfx")]));
    }
}
