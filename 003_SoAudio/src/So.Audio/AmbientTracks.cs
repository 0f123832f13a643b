using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace So.Audio;

/// <summary>One background music file: its name, the file, and the album (the folder it sits in, if any).</summary>
public sealed record AmbientTrack(string Name, string Path, string Album);

/// <summary>
/// The background music on disk: every music file under the ambient folders
/// (<c>assets/audio/ambient</c>), a sub-folder naming its album.
/// </summary>
public static class AmbientTracks
{
    public static readonly string[] Extensions = [".ogg", ".mp3", ".flac", ".wav"];

    /// <summary>The ambient folders, the checkout's first: under the repository root, then beside the executable.</summary>
    public static List<string> Folders(string baseDir, string? repoRoot) =>
        new[] { repoRoot, baseDir }.OfType<string>()
            .Select(root => System.IO.Path.Combine(root, "assets", "audio", "ambient"))
            .Distinct().ToList();

    /// <summary>
    /// Every track in <paramref name="dirs"/>, ordered by file; a file that two folders hold is
    /// taken from the first.
    /// </summary>
    public static List<AmbientTrack> Find(IReadOnlyList<string> dirs)
    {
        var tracks = new List<AmbientTrack>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in dirs.Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                         .Where(f => Extensions.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var relative = System.IO.Path.GetRelativePath(dir, file);
                if (!seen.Add(relative)) continue;
                var folder = System.IO.Path.GetDirectoryName(relative);
                tracks.Add(new AmbientTrack(NameOf(file), file,
                    string.IsNullOrEmpty(folder) ? "" : System.IO.Path.GetFileName(folder)));
            }
        return tracks;
    }

    /// <summary>A track's name: its file name without the extension.</summary>
    public static string NameOf(string file) => System.IO.Path.GetFileNameWithoutExtension(file);

    /// <summary>
    /// The track's file as the catalog names it: relative to the ambient folder holding it,
    /// <c>/</c>-separated; the bare file name for a file in none of them.
    /// </summary>
    public static string RelativeFile(AmbientTrack track, IReadOnlyList<string> dirs)
    {
        var full = System.IO.Path.GetFullPath(track.Path);
        foreach (var dir in dirs)
        {
            var relative = System.IO.Path.GetRelativePath(System.IO.Path.GetFullPath(dir), full);
            if (!relative.StartsWith("..", StringComparison.Ordinal) && !System.IO.Path.IsPathRooted(relative))
                return relative.Replace('\\', '/');
        }
        return System.IO.Path.GetFileName(full);
    }
}

/// <summary>Where the catalog's song files are on disk.</summary>
public static class SongFiles
{
    /// <summary>
    /// The song folders (<c>assets/audio/songs</c>), the checkout's first, then the downloaded
    /// ones, then the ambient folders, which hold the background songs.
    /// </summary>
    public static List<string> WithAmbientFallback(string baseDir, string? repoRoot, string? onDemandSongRoot)
    {
        var dirs = new[] { repoRoot, baseDir }.OfType<string>()
            .Select(root => Path.Combine(root, "assets", "audio", "songs")).ToList();
        if (onDemandSongRoot is not null) dirs.Add(onDemandSongRoot);
        dirs.AddRange(AmbientTracks.Folders(baseDir, repoRoot));
        return dirs.Distinct().ToList();
    }

    /// <summary>
    /// The first of <paramref name="dirs"/> holding <paramref name="file"/>; null when none does,
    /// or while the song still awaits the pick of its file.
    /// </summary>
    public static string? Resolve(IReadOnlyList<string> dirs, string file, bool awaitingPick)
    {
        if (awaitingPick || file.Length == 0) return null;
        return dirs.Select(d => Path.Combine(d, file)).FirstOrDefault(File.Exists);
    }
}
