
/*
 * Turns a song moderation verdict into multi-line "key: value" text and parses that text back into
 * a Ban. The header prefix and the timestamp key both come from the verdict, so Describe and Parse
 * must use the same Head and When words.
 */
namespace So.Contracts;

/// <summary>
/// Moderation records for songs. A verdict (ban, keep or restore) is
/// written as a plain-text description and can be parsed back.
/// </summary>
public static class SongBans
{
    /// <summary>The record a verdict leaves behind.</summary>
    public sealed record Ban(
        string Id,
        string Title,
        string Album,
        string File,
        string Source,
        string Pilot,
        DateTime AtUtc,
        SongVerdict Verdict = SongVerdict.Ban)
    {
        /// <summary>
        /// Only Keep gives true; Ban and Restore both give false.
        /// </summary>
        public bool Keep => Verdict == SongVerdict.Keep;
    }

    /// <summary>
    /// Parse matches these prefixes against the start of the text, and none is a prefix of another.
    /// The default arm covers Ban and any other value.
    /// </summary>
    private static string Head(SongVerdict v) => v switch
    {
        SongVerdict.Keep => "Song keep:",
        SongVerdict.Restore => "Song restore:",
        _ => "Song ban:"
    };

    /// <summary>
    /// This word is the timestamp key, e.g. "kept: …", and Parse looks it up by the verdict it
    /// detected.
    /// </summary>
    private static string When(SongVerdict v) => v switch
    {
        SongVerdict.Keep => "kept",
        SongVerdict.Restore => "restored",
        _ => "banned"
    };



    /// <summary>The description text for a verdict, readable by <see cref="Parse"/>.</summary>
    public static string Describe(Ban ban) =>
        Head(ban.Verdict) + " " + ban.Title +
        "\nid: " + ban.Id +
        "\ntitle: " + ban.Title +
        "\nalbum: " + ban.Album +
        "\nfile: " + ban.File +
        "\nsource: " + (ban.Source.Length > 0 ? ban.Source : "-") +
        "\npilot: " + ban.Pilot +
        "\n" + When(ban.Verdict) + ": " + ban.AtUtc.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                     System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for null input, text with no known header, or a missing or empty title.
    /// </summary>
    public static Ban? Parse(string description)
    {
        if (description is null) return null;
        SongVerdict? v = null;
        foreach (var candidate in new[] { SongVerdict.Ban, SongVerdict.Keep, SongVerdict.Restore })
            if (description.StartsWith(Head(candidate), StringComparison.Ordinal))
                v = candidate;
        if (v is not SongVerdict verdict) return null;

        var fields = new System.Collections.Generic
        .Dictionary<string, string>(StringComparer.Ordinal);
        string Get(string key) =>
            fields.TryGetValue(key, out var s) ? s : "";

        // Skips the header line and splits each line at its first colon, so "album: Side: B" gives
        // album = "Side: B". Lines without a colon, or starting with one, are ignored, and a
        // repeated key keeps its last value.
        foreach (var line in description.Split('\n').Skip(1))
        {
            var idx = line.IndexOf(':');
            if (idx > 0) fields[line[..idx].Trim()] = line[(idx + 1)..].Trim();
        }

        if (!fields.TryGetValue("title", out var title) || title.Length == 0)
            return null;

        // A missing or unparsable timestamp becomes default(DateTime). The styles read a zone-less
        // value as UTC and return it as UTC.
        DateTime at = fields.TryGetValue(When(verdict), out var atIso) &&
                      DateTime.TryParse(
                          atIso,
                          System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.AdjustToUniversal |
                          System.Globalization.DateTimeStyles.AssumeUniversal,
                          out var parsed)
            ? parsed
            : default;

        var src = Get("source");
        // An empty id falls back to the title, and "-" (written for an empty source) maps back to
        // "".
        return new Ban(
            Get("id").Length > 0 ? Get("id") : title,
            title,
            Get("album"),
            Get("file"),
            src == "-" ? "" : src,
            Get("pilot"),
            at,
            verdict);
    }
}
