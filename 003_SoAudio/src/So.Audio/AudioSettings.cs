using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.Contracts;

namespace So.Audio;

/// <summary>
/// The user's mix: per-channel volume, the tracks left out of the rotation, and whether to show
/// the player — plus the song bans, keeps and restores, and which of them are still unreported.
/// Read from, and written back to, the app's settings file under an <c>audio</c> object.
/// </summary>
/// <param name="Master">Overall level, 0–1.</param>
/// <param name="Music">Music level, 0–1.</param>
/// <param name="Effects">Sound-effect level, 0–1.</param>
public sealed record AudioSettings(float Master = 0.8f, float Music = 0.6f, float Effects = 0.8f)
{
    /// <summary>The most names the settings file will carry on one axis.</summary>
    public const int MaxSkipped = 256;

    /// <summary>The longest one name can run on disk — longer is dropped as malformed.</summary>
    public const int MaxTrackName = 100;

    /// <summary>The most banned names the settings file will carry.</summary>
    public const int MaxBanned = 256;

    /// <summary>Tracks left out of the rotation, matched case-insensitively.</summary>
    public IReadOnlyList<string> SkippedTracks { get; init; } = [];

    /// <summary>Whether the music player shows. On by default.</summary>
    public bool ShowPlayer { get; init; } = true;

    /// <summary>Songs the human banned — the gate, stronger than <see cref="KeptTracks"/> and than
    /// <see cref="SkippedTracks"/>: a banned song never plays, whatever else is said of it. Same
    /// match keys the skips use.</summary>
    public IReadOnlyList<string> BannedTracks { get; init; } = [];

    /// <summary>The subset of <see cref="BannedTracks"/> the model hasn't looked at yet.</summary>
    public IReadOnlyList<string> UnreportedBans { get; init; } = [];

    /// <summary>Songs the human kept — heard and liked enough to keep. A verdict, not a
    /// gate: nothing leaves the rotation. Same match keys the skips use.</summary>
    public IReadOnlyList<string> KeptTracks { get; init; } = [];

    /// <summary>The subset of <see cref="KeptTracks"/> the model hasn't looked at yet.</summary>
    public IReadOnlyList<string> UnreportedKeeps { get; init; } = [];

    /// <summary>Songs the human restored from the banned drawer whose restore the model hasn't
    /// looked at yet.</summary>
    public IReadOnlyList<string> UnreportedRestores { get; init; } = [];

    /// <summary>Whether <paramref name="track"/> plays in the rotation — in neither drawer.
    /// Case-insensitive: a file name's case survives a round trip through settings.</summary>
    public bool Plays(string track) =>
        !SkippedTracks.Contains(track, StringComparer.OrdinalIgnoreCase) && !IsBanned(track);

    /// <summary>Whether the human has banned <paramref name="track"/> — the gate.</summary>
    public bool IsBanned(string track) => BannedTracks.Contains(track, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the human has kept <paramref name="track"/>.</summary>
    public bool IsKept(string track) => KeptTracks.Contains(track, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every title that never plays — the skipped and the banned.</summary>
    public IEnumerable<string> NeverPlayed => SkippedTracks.Concat(BannedTracks);

    /// <summary>Every ban, keep, and restore that still needs a model report, in one list — bans
    /// first, then keeps, then restores.</summary>
    public IEnumerable<(string Track, SongVerdict Verdict)> Unreported =>
        UnreportedBans.Select(t => (t, SongVerdict.Ban))
            .Concat(UnreportedKeeps.Select(t => (t, SongVerdict.Keep)))
            .Concat(UnreportedRestores.Select(t => (t, SongVerdict.Restore)));

    /// <summary>
    /// Returns a fresh list. Matching ignores case, so "Song.mp3" also removes "song.MP3".
    /// </summary>
    private static List<string> Without(IReadOnlyList<string> list, string track) =>
        list.Where(t => !t.Equals(track, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The settings with this song taken out of banned, unreported bans, kept, unreported
    /// keeps, and unreported restores.</summary>
    private AudioSettings Cleared(string track) => this with
    {
        BannedTracks = Without(BannedTracks, track),
        UnreportedBans = Without(UnreportedBans, track),
        KeptTracks = Without(KeptTracks, track),
        UnreportedKeeps = Without(UnreportedKeeps, track),
        UnreportedRestores = Without(UnreportedRestores, track),
    };

    /// <summary>The settings with this song banned: out of kept and unreported restores, onto the
    /// banned stack and the unreported stack. No-op if it is already banned.</summary>
    public AudioSettings WithBan(string track) =>
        IsBanned(track) ? this
        : (Cleared(track) with
        {
            BannedTracks = [.. BannedTracks, track],
            UnreportedBans = [.. Without(UnreportedBans, track), track],
        }).Clamped();

    /// <summary>The settings with this song kept: out of banned and unreported restores, onto the
    /// kept stack and the unreported keeps. No-op if it is already kept.</summary>
    public AudioSettings WithKeep(string track) =>
        IsKept(track) ? this
        : (Cleared(track) with
        {
            KeptTracks = [.. Without(KeptTracks, track), track],
            UnreportedKeeps = [.. Without(UnreportedKeeps, track), track],
        }).Clamped();

    /// <summary>The settings less this song's ban. If the ban was already reported, the song goes
    /// into the unreported-restores drawer; if not, the ban is simply dropped. No-op unless
    /// <paramref name="track"/> is banned.</summary>
    public AudioSettings WithRestore(string track)
    {
        // Restoring a kept or unknown song changes nothing, so its keep is not cleared.
        if (!IsBanned(track)) return this;

        // This must be read before Cleared below strips the track from UnreportedBans, or every
        // ban would look reported. A ban the model never saw just cancels out, so no restore
        // report is queued.
        bool reported = !UnreportedBans.Contains(track, StringComparer.OrdinalIgnoreCase);

        // Cleared also drops any keep, so the song ends up in at most the restores drawer.
        return (Cleared(track) with
        {
            UnreportedRestores = reported
                ? [.. Without(UnreportedRestores, track), track]
                : [.. Without(UnreportedRestores, track)],
        }).Clamped();
    }

    /// <summary>Marks <paramref name="track"/>'s verdict as reported, removing it from the
    /// unreported drawer its <paramref name="verdict"/> names — <c>Ban</c> by default.</summary>
    public AudioSettings WithReported(string track, SongVerdict verdict = SongVerdict.Ban) => (verdict switch
    {
        SongVerdict.Keep => this with { UnreportedKeeps = Without(UnreportedKeeps, track) },
        SongVerdict.Restore => this with { UnreportedRestores = Without(UnreportedRestores, track) },
        _ => this with { UnreportedBans = Without(UnreportedBans, track) },
    }).Clamped();

    /// <summary>The same settings with every remembered name run through
    /// <paramref name="canon"/> — the read-time canon that lets a rename read back as one song.</summary>
    public AudioSettings Renamed(Func<string, string> canon) => (this with
    {
        SkippedTracks = [.. SkippedTracks.Select(canon)],
        BannedTracks = [.. BannedTracks.Select(canon)],
        UnreportedBans = [.. UnreportedBans.Select(canon)],
        KeptTracks = [.. KeptTracks.Select(canon)],
        UnreportedKeeps = [.. UnreportedKeeps.Select(canon)],
        UnreportedRestores = [.. UnreportedRestores.Select(canon)],
    }).Clamped();

    /// <summary>The settings with <paramref name="track"/> in or out of the rotation — deduplicated,
    /// so toggling twice is the same as not toggling at all (also under case-only differences).</summary>
    public AudioSettings WithTrack(string track, bool on) => (this with
    {
        SkippedTracks = on
            ? [.. SkippedTracks.Where(t => !t.Equals(track, StringComparison.OrdinalIgnoreCase))]
            : [.. SkippedTracks, track],
    }).Clamped();

    /// <summary>Normalised for storage: the names deduplicated (case-insensitively), trimmed,
    /// overlong entries dropped, and ordered — so a file's noise cleans up on the next normalisation
    /// and an unchanged rotation compares equal. Keeps at most <paramref name="max"/>.</summary>
    private static List<string> Tidy(IEnumerable<string> names, int max = MaxSkipped) =>
        names.Select(n => n.Trim())
            .Where(n => n.Length > 0 && n.Length <= MaxTrackName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();

    /// <summary>True when the two settings store the same levels and the same names on every
    /// drawer, in the same order, compared case-insensitively.</summary>
    public bool Equals(AudioSettings? other) =>
        other is not null
        && Master.Equals(other.Master)
        && Music.Equals(other.Music)
        && Effects.Equals(other.Effects)
        && ShowPlayer == other.ShowPlayer
        && SkippedTracks.SequenceEqual(other.SkippedTracks, StringComparer.OrdinalIgnoreCase)
        && BannedTracks.SequenceEqual(other.BannedTracks, StringComparer.OrdinalIgnoreCase)
        && UnreportedBans.SequenceEqual(other.UnreportedBans, StringComparer.OrdinalIgnoreCase)
        && KeptTracks.SequenceEqual(other.KeptTracks, StringComparer.OrdinalIgnoreCase)
        && UnreportedKeeps.SequenceEqual(other.UnreportedKeeps, StringComparer.OrdinalIgnoreCase)
        && UnreportedRestores.SequenceEqual(other.UnreportedRestores, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the levels, the flag and two list counts are hashed, because Equals compares names
    /// case-insensitively and hashing the names with the default comparer would split equal
    /// settings. Equal lists always have equal counts, so this stays consistent. Any name hashed
    /// here must use OrdinalIgnoreCase.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Master, Music, Effects, ShowPlayer, SkippedTracks.Count, BannedTracks.Count);

    /// <summary>Each level clamped to 0–1 (a non-finite level falls back to its default), and every
    /// name list tidied.</summary>
    public AudioSettings Clamped() => new(Clamp(Master, 0.8f), Clamp(Music, 0.6f), Clamp(Effects, 0.8f))
    {
        SkippedTracks = Tidy(SkippedTracks),
        ShowPlayer = ShowPlayer,
        BannedTracks = Tidy(BannedTracks, MaxBanned),
        UnreportedBans = Tidy(UnreportedBans, MaxBanned),
        KeptTracks = Tidy(KeptTracks, MaxBanned),
        UnreportedKeeps = Tidy(UnreportedKeeps, MaxBanned),
        UnreportedRestores = Tidy(UnreportedRestores, MaxBanned),
    };

    /// <summary>
    /// NaN would pass through Math.Clamp unchanged, so it and the infinities take the fallback.
    /// Finite values are pinned, e.g. 1.5 → 1 and -0.2 → 0.
    /// </summary>
    private static float Clamp(float v, float fallback) => float.IsFinite(v) ? Math.Clamp(v, 0, 1) : fallback;

    /// <summary>Reads the music section of the settings file at <paramref name="path"/>, falling back
    /// to the defaults for anything missing or malformed — an unreadable file is just a fresh mix.</summary>
    public static AudioSettings Load(string path)
    {
        var defaults = new AudioSettings();
        // Only the listed exception types mean "use defaults"; anything else propagates.
        try
        {
            // A missing file is a first run, not an error.
            if (!File.Exists(path)) return defaults;
            // A top-level array, or an audio key holding a non-object, falls back to the defaults
            // whole.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root ||
                root["audio"] is not JsonObject audio) return defaults;
            // Clamped here tidies whatever the file held: out-of-range levels, duplicates, blanks
            // and overlong names.
            return new AudioSettings(
                    Read(audio, "master", defaults.Master),
                    Read(audio, "music", defaults.Music),
                    Read(audio, "effects", defaults.Effects))
                {
                    SkippedTracks = ReadNames(audio, "skipTracks"),
                    ShowPlayer = ReadBool(audio, "showPlayer", defaults.ShowPlayer),
                    BannedTracks = ReadNames(audio, "bannedTracks"),
                    UnreportedBans = ReadNames(audio, "unreportedBans"),
                    KeptTracks = ReadNames(audio, "keptTracks"),
                    UnreportedKeeps = ReadNames(audio, "unreportedKeeps"),
                    UnreportedRestores = ReadNames(audio, "unreportedRestores"),
                }.Clamped();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException) { return defaults; }
    }

    /// <summary>The names in the array at <paramref name="key"/>, skipping anything that isn't a
    /// string, and empty if there's no array there at all.</summary>
    private static List<string> ReadNames(JsonObject o, string key)
    {
        // A key holding a non-array, such as a string, reads as empty rather than failing the
        // load.
        if (o[key] is not JsonArray names) return [];
        var list = new List<string>();
        // Numbers, nulls and objects inside the array are skipped one by one, so one bad entry
        // doesn't lose the rest.
        foreach (var node in names)
            if (node is JsonValue v && v.TryGetValue(out string? s)) list.Add(s);
        return list;
    }

    private static bool ReadBool(JsonObject o, string key, bool fallback)
    {
        // A non-bool value takes the fallback, and the catch keeps one odd key from discarding the
        // whole load.
        try { return o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback; }
        catch (InvalidOperationException) { return fallback; }
    }

    private static float Read(JsonObject o, string key, float fallback)
    {
        // A number beyond float range narrows to infinity, e.g. 1e300 becomes +∞, and Clamped then
        // swaps it for the default. Anything that isn't a JSON number takes the fallback.
        try { return o[key] is JsonValue v && v.TryGetValue(out double d) ? (float)d : fallback; }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return fallback; }
    }

    /// <summary>Writes the settings, rewriting only the <c>audio</c> object and leaving every other
    /// key of the file untouched. A malformed file is replaced by one that holds nothing but these.
    /// Returns whether the write landed — logging is the caller's concern.</summary>
    public bool Save(string path)
    {
        // Only IO and access failures turn into false. Other exceptions, such as an invalid path,
        // propagate.
        try
        {
            JsonObject root;
            if (File.Exists(path))
            {
                // A file that parses to something other than an object, or doesn't parse, is
                // replaced wholesale, so its other keys are lost. A read failure falls to the
                // outer catch and returns false.
                try { root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? []; }
                catch (JsonException) { root = []; }
            }
            else root = [];

            // Saving clamps again, so an instance built without Clamped still never puts
            // out-of-range levels or untidied names on disk.
            var clamped = Clamped();
            // The whole audio object is replaced, so keys under it that this type doesn't know are
            // dropped. Keys outside it survive.
            root["audio"] = new JsonObject
            {
                ["master"] = Round(clamped.Master),
                ["music"] = Round(clamped.Music),
                ["effects"] = Round(clamped.Effects),
                ["skipTracks"] = new JsonArray(clamped.SkippedTracks.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
                ["showPlayer"] = clamped.ShowPlayer,
                ["bannedTracks"] = new JsonArray(clamped.BannedTracks.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
                ["unreportedBans"] = new JsonArray(clamped.UnreportedBans.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
                ["keptTracks"] = new JsonArray(clamped.KeptTracks.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
                ["unreportedKeeps"] = new JsonArray(clamped.UnreportedKeeps.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
                ["unreportedRestores"] = new JsonArray(clamped.UnreportedRestores.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
            };
            // GetFullPath gives a bare file name a directory to create. GetDirectoryName of just a
            // file name is empty, and CreateDirectory rejects that.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The file is written beside the target and then moved over it, so a failed write
            // leaves the old file whole. A stale .tmp is simply overwritten on the next save.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
            // True only once the move has landed.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Three decimals.</summary>
    private static double Round(float v) => Math.Round(v, 3);

    /// <summary>
    /// Invariant culture keeps the decimal point as '.' whatever the locale. The track lists are
    /// left out.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"master {Master:0.00}, music {Music:0.00}, effects {Effects:0.00}");
}
