using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.ClientCore;

namespace So.Client;

/// <summary>The gameplay half of settings.json. These are the options a pilot would reach
/// for mid-run, kept separate from the launcher's own section (LauncherSettings).
///
/// <para>Immutable + pure load/save, same contract as LauncherSettings: read only
/// "gameplay"'s own keys, write only "gameplay"'s own keys, and leave the other sections
/// of the file in place.</para></summary>
internal sealed record GameplaySettings(
    int LensQuality = 2,
    int DepthLayers = 2,
    bool Fullscreen = false,
    bool AutoCrashReports = false,
    bool Guidance = true,
    int FrameCapFps = 0,
    int RenderScale = 100,
    bool MissionMarkers = true,
    bool TopDown = false,
    bool SafeFire = true,
    bool OrbitLines = true)
{
    /// <summary>Render scale in percent of the window's pixel dimensions, and the only
    /// values the settings page's GRAPHICS cycle offers. 100 = native; 75 / 50 render at
    /// that fraction while the window keeps presenting at full resolution.</summary>
    public static readonly int[] RenderScales = [100, 75, 50];

    /// <summary>Keeps <paramref name="percent"/> when it is a member of
    /// <see cref="RenderScales"/>, and falls back to native (100) for any other value, so a
    /// hand-edited or half-written file's stray value can never leave the render path
    /// outside the supported configurations.</summary>
    public static int SanitiseScale(int percent)
        => Array.IndexOf(RenderScales, percent) < 0 ? RenderScales[0] : percent;

    /// <summary>Where settings.json lives: the user folder, not beside the exe, because the
    /// installed build's install folder is replaced wholesale by updates.</summary>
    public static string DefaultPath => UserFolder.SettingsPath;

    /// <summary>The shared LENS x DEPTH value when both carry the same level (the only
    /// state <see cref="WithGraphicsLevel"/> can produce), or -1 (rendered "MIXED") when
    /// they've drifted apart by hand.</summary>
    public int GraphicsLevel => LensQuality == DepthLayers ? LensQuality : -1;

    /// <summary>The GRAPHICS dial: one step moves LENS and DEPTH in lockstep, clamped to
    /// 0..2. LOW (0) also drops render scale to <c>75</c>; any other level sets it back to
    /// <c>100</c>.</summary>
    public GameplaySettings WithGraphicsLevel(int level)
    {
        // Out-of-range steps land on the ends (e.g. 3 becomes 2 and -1 becomes 0), so
        // GraphicsLevel never reads back a level outside 0..2.
        int l = Math.Clamp(level, 0, 2);
        // Both become equal, so GraphicsLevel reads the level back. LOW gives 75, which is in
        // RenderScales, so SanitiseScale keeps it on the next load.
        return this with { LensQuality = l, DepthLayers = l, RenderScale = l == 0 ? 75 : 100 };
    }

    /// <summary>Parse the "gameplay" section of the settings file at <paramref name="path"/>.
    /// Missing/blank/unreadable-file/section-not-an-object/unparseable -> the default for
    /// every one of the 11 properties. Only the concrete failure modes (file-missing via
    /// <c>File.Exists</c>, <c>IOException</c>, <c>UnauthorizedAccessException</c>,
    /// <c>JsonException</c>, <c>InvalidOperationException</c>) are caught; a bare
    /// <c>catch (Exception)</c> would mask a genuine logic bug behind a silent default.</summary>
    public static GameplaySettings Load(string path)
    {
        try
        {
            // A blank or malformed file throws JsonException, and a non-object root throws
            // InvalidOperationException when indexed by name; the catch below turns both into
            // defaults. A literal null root yields null here and returns defaults.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path))?["gameplay"] is not JsonObject section)
                return new GameplaySettings();
            // Only a JSON true counts; a missing key, a string "true" or a number all read as
            // false.
            static bool Flag(JsonNode? n)
                => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            // Clamped, so 7 reads as 2 and -3 as 0. A missing key or a non-integer falls back to
            // 2.
            int lens = section["lensQuality"] is JsonValue lq && lq.TryGetValue<int>(out var lqv) ? Math.Clamp(lqv, 0, 2) : 2;
            int depth = section["depthLayers"] is JsonValue dq && dq.TryGetValue<int>(out var dqv) ? Math.Clamp(dqv, 0, 2) : 2;
            // Guidance defaults ON: a settings file can predate the field entirely.
            bool guidance = section["guidance"] is not JsonValue guidanceNode
                || !guidanceNode.TryGetValue<bool>(out bool guidanceOn) || guidanceOn;
            // A missing key or a non-integer leaves the cap at 0.
            int frameCap = section["frameCap"] is JsonValue cap && cap.TryGetValue<int>(out var capfps)
                ? FrameCap.Sanitise(capfps) : 0;
            // Any value outside RenderScales, e.g. 60, reads as 100.
            int scale = section["renderScale"] is JsonValue scaleNode
                && scaleNode.TryGetValue<int>(out var scaleValue)
                    ? SanitiseScale(scaleValue) : RenderScales[0];
            // MissionMarkers defaults ON: a file without the key must not turn the
            // feature off.
            bool markers = section["missionMarkers"] is not JsonValue markersNode
                || !markersNode.TryGetValue<bool>(out bool markersValue) || markersValue;
            // SafeFire defaults ON, same first-run-default posture as MissionMarkers.
            // Fullscreen, AutoCrashReports and TopDown are plain Flag reads, default false.
            bool safeFire = section["safeFire"] is not JsonValue safeFireNode
                || !safeFireNode.TryGetValue<bool>(out bool safeFireValue) || safeFireValue;
            // OrbitLines defaults ON for the same reason as MissionMarkers: a setting
            // saved before the field existed mustn't silently turn the guide off.
            bool orbit = section["orbitLines"] is not JsonValue orbitNode
                || !orbitNode.TryGetValue<bool>(out bool orbitValue) || orbitValue;
            // Positional arguments must follow the record's parameter order; swapping two bools
            // still compiles and silently moves a setting.
            return new GameplaySettings(
                lens, depth,
                Flag(section["fullscreen"]),
                Flag(section["autoCrashReports"]),
                guidance, frameCap, scale, markers,
                Flag(section["topDown"]),
                safeFire, orbit);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Any caught failure returns all defaults, discarding values already read from the
            // section.
            return new GameplaySettings();
        }
    }

    /// <summary>Merge these settings into the file at <paramref name="path"/>, replacing only
    /// the "gameplay" section and keeping every other top-level section, the same contract
    /// as the launcher and panel settings, so however many sections the one file holds,
    /// each feature writes only its own.
    ///
    /// <para>Read-modify-write, then written through <see cref="SettingsFile.Write"/>
    /// (write-to-temp, then rename). Takes a destination path so a caller can point it at
    /// a file other than the per-user one.</para></summary>
    public bool Save(string path)
    {
        try
        {
            JsonObject root;
            try
            {
                // A root that is not an object, or text that fails to parse, is replaced by an
                // empty object, so its other sections are lost on this write.
                root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
            }
            catch (JsonException) { root = new JsonObject(); }
            // The section is rebuilt from scratch. A key the loader reads must also be listed
            // here, or each save drops it and the next load falls back to its default.
            root["gameplay"] = new JsonObject
            {
                ["lensQuality"] = LensQuality,
                ["depthLayers"] = DepthLayers,
                ["fullscreen"] = Fullscreen,
                ["autoCrashReports"] = AutoCrashReports,
                ["guidance"] = Guidance,
                ["frameCap"] = FrameCapFps,
                ["renderScale"] = RenderScale,
                ["missionMarkers"] = MissionMarkers,
                ["topDown"] = TopDown,
                ["safeFire"] = SafeFire,
                ["orbitLines"] = OrbitLines,
            };
            // GetFullPath first, so a bare file name still yields its folder rather than an empty
            // string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            return SettingsFile.Write(path,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // This also catches the exception SettingsFile.Write lets through after its last
            // attempt.
            return false;
        }
    }
}
