using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace So.UI;

/// <summary>
/// String lookup for UI text. Without a catalogue, English is an identity table, so the whole
/// pipeline works with no file present. Pseudo brackets and accents prose, leaving `{...}` holes
/// intact, and doubles every third letter so text that overflows its space shows up early.
/// </summary>
public static class Loc
{
    public static UiLanguage Language { get; set; } = UiLanguage.English;

    private static IReadOnlyDictionary<string, string>? _catalogue;
    // Catalogue overlay of English content names. It falls back to the UI catalogue.
    private static IReadOnlyDictionary<string, string>? _content;

    public static string T(string key)
    {
        // Null and empty keys come back unchanged, so callers need no guard.
        if (string.IsNullOrEmpty(key)) { return key; }
        if (_catalogue is not null && _catalogue.TryGetValue(key, out var hit)) { return hit; }

        // Text that already carries the pseudo brackets is returned as it is, so a pseudo string
        // fed back in is not wrapped twice.
        return Language == UiLanguage.Pseudo && !Pseudo.IsLocalized(key)
            ? PseudoCache.GetOrAdd(key, Pseudo.Localize)
            : key;
    }

    /// <summary>
    /// Keyed by source text and never cleared. It is concurrent because T may be reached from more
    /// than one thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PseudoCache = new();

    public static readonly Func<string, string> Translator = T;

    /// <summary>
    /// Holes are filled after lookup, so a translated or pseudo string must keep its {n} holes.
    /// </summary>
    public static string F(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>A content name (ship, etc). The content catalogue wins, the UI catalogue is the fallback.</summary>
    public static string Name(string englishName)
    {
        if (string.IsNullOrEmpty(englishName)) { return englishName; }

        return _content is not null && _content.TryGetValue(englishName, out var hit) ? hit : T(englishName);
    }

    public static readonly Func<string, string> NameTranslator = Name;

    /// <param name="path">The loader's English catalogue; its .content.json is derived by name.</param>
    public static bool LoadCatalogue(string? path)
    {
        _catalogue = Read(path);
        // A null path clears the content overlay too. A missing content file leaves only the
        // overlay null.
        _content = path is null ? null : Read(Path.ChangeExtension(path, ".content.json"));
        // Success reports only the UI catalogue, because the content file is optional.
        return _catalogue is not null;
    }

    public static bool LoadContentCatalogue(string? path) => (_content = Read(path)) is not null;

    private static Dictionary<string, string>? Read(string? path)
    {
        if (path is null || !File.Exists(path)) { return null; }
        // A missing, unreadable or malformed file gives null instead of throwing, so lookups fall
        // back to the English keys.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
