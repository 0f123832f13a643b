using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using So.Audio;
using So.ClientCore;

namespace So.Client;

/// Voice lines for the tutorial. A line named by lesson and step plays over
/// the unchanged on-screen tutorial.
///
/// A missing or corrupt line is silence behind the words and fails only that
/// one clip. The words stand either way, so the tutorial is whole without a
/// single line recorded.
internal sealed class TutorialVoice : IDisposable
{
    public static readonly string[] Extensions = [".ogg", ".mp3", ".flac", ".wav"];

    private readonly AudioMixer? _mixer;
    private readonly Track? _track;
    private readonly IReadOnlyList<string> _dirs;
    private readonly Dictionary<string, Sound?> _cache = new(StringComparer.Ordinal);
    private readonly bool _ownsMixer;

    /// Lines waiting for the current one to finish before they may start.
    private readonly System.Collections.Generic.Queue<string> _queue = new();

    private TutorialVoice(AudioMixer? mixer, IReadOnlyList<string> dirs, float gain, bool ownsMixer = true)
    {
        _mixer = mixer;
        _dirs = dirs;
        _ownsMixer = ownsMixer;
        if (mixer == null) return;
        _track = mixer.CreateTrack();
        _track.Gain = gain;
    }

    /// The tutorial's words, read from a mixer the client shares with its speaker.
    public static TutorialVoice OnMixer(AudioMixer mixer, string assetRoot, string repoRoot, float gain) =>
        new(mixer, Folders(assetRoot, repoRoot), gain, ownsMixer: false);

    /// A tutorial line is playing. Reads false when there is no track to play on.
    public bool Playing => _track?.Playing ?? false;

    /// Playing or still waiting in line.
    public bool Busy => Playing || _queue.Count > 0;

    /// Queued lines play back to back as each finishes.
    public void PlayAll(IEnumerable<string> lineIds)
    {
        _queue.Clear();
        foreach (var id in lineIds) _queue.Enqueue(id);
        // A new batch replaces anything still waiting. The first line starts now and the rest wait
        // for Update.
        if (_queue.Count > 0) Play(_queue.Dequeue());
    }

    /// Once the current line has finished, the next queued line starts.
    public void Update()
    {
        // Only this call advances the queue. Without a track, Playing is false, so one queued line
        // is taken per call.
        if (_queue.Count > 0 && !Playing) Play(_queue.Dequeue());
    }

    /// The line last asked for, and whether a recording of it was found.
    public string? Current { get; private set; }
    public bool CurrentVoiced { get; private set; }

    public static string LineId(string lesson, string step) => $"{lesson}.{step}";

    /// The file for a tutorial line, on disk — the folders in order, and in each
    /// the first format that exists wins. Null when no recording is found.
    public static string? FindLine(IEnumerable<string> dirs, string lineId)
    {
        // An id is a few dotted words; this keeps an absolute path or `..`
        // from reaching `Path.Combine` and stepping outside the folders.
        // Letters, digits, `-`, `_` and `.` only.
        if (lineId.Length is 0 or > 120 || lineId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) ||
            lineId.Contains(".."))
            return null;
        foreach (var dir in dirs)
            foreach (var ext in Extensions)
            {
                // The order of Extensions decides which format wins when several exist in one
                // folder.
                var path = System.IO.Path.Combine(dir, lineId + ext);
                if (File.Exists(path)) return path;
            }
        return null;
    }

    /// The folders a tutorial line may be a file in, most authoritative first —
    /// the installed assets, then `art/incoming/voice` and `assets_local/voice`
    /// under the repository root and the asset root.
    public static List<string> Folders(string assetRoot, string repoRoot)
    {
        var dirs = new List<string> { System.IO.Path.Combine(assetRoot, "assets", "voice") };
        // Null roots are dropped, and Distinct keeps equal roots from listing the same folders
        // twice. With separate roots this gives 5 folders; with equal roots, 3.
        foreach (var root in new[] { repoRoot, assetRoot }.OfType<string>().Distinct())
        {
            dirs.Add(System.IO.Path.Combine(root, "art", "incoming", "voice"));
            dirs.Add(System.IO.Path.Combine(root, "assets_local", "voice"));
        }
        return dirs;
    }

    /// The client's voice. An audio device that refuses to open is not a
    /// reason to refuse the tutorial, so the words stand without it, and the
    /// console says why nothing speaks.
    ///
    /// Silent opens no device.
    public static TutorialVoice Create(bool silent, string assetRoot, string repoRoot)
    {
        var dirs = Folders(assetRoot, repoRoot);
        if (silent) return new(null, dirs, 0, ownsMixer: true);
        try
        {
            var mixer = AudioMixer.CreateDevice();
            var audio = AudioSettings.Load(UserFolder.SettingsPath);
            // Effects counts as at least 0.5, so with Master 0.8 and Effects 0.2 the gain is 0.8 ×
            // 0.5 = 0.4.
            return new(mixer, dirs, audio.Master * Math.Max(audio.Effects, 0.5f), ownsMixer: true);
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine($"Tutorial voice off: {e.Message}");
            return new(null, dirs, 0, ownsMixer: true);
        }
    }

    public bool Play(string lineId)
    {
        Current = lineId;
        var path = FindLine(_dirs, lineId);
        // Whether a recording exists for the line being shown.
        CurrentVoiced = path != null;
        // The previous line stops even when the new one has no recording, so an old voice never
        // talks over a silent step.
        _track?.Stop(120);
        if (path == null || _mixer == null || _track == null)
            return CurrentVoiced; // words stand with or without the voice
        if (!_cache.TryGetValue(lineId, out var sfx))
            _cache[lineId] = sfx = _mixer.LoadFile(path, false);
        // The assignment returns false and also marks the current line unvoiced.
        if (sfx == null) return CurrentVoiced = false; // corrupt line stays silent
        _track.Play(sfx, 0, 0);
        return true;
    }

    /// Every line stops together: a voiced line must not keep talking
    /// over the next event.
    public void Stop()
    {
        Current = null;
        CurrentVoiced = false;
        _queue.Clear();
        _track?.Stop(120);
    }

    public void Dispose()
    {
        // The track stops before its mixer is disposed.
        Stop();
        // A mixer passed to OnMixer is shared and left open here.
        if (_ownsMixer) _mixer?.Dispose();
    }
}
