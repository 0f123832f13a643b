using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace So.Patcher;

/// <summary>Turns the launcher news feed into validated, plain-text entries.</summary>
public static class NewsFeed
{
    /// <summary>Most entries kept from one feed.</summary>
    public const int MaxItems = 20;

    /// <summary>Reads the <c>items</c> array, keeping string fields only. Unknown keys are ignored
    /// and fields that are missing or not strings count as empty. An entry without a title is
    /// skipped. Every text field is cleaned and capped, and links or images outside
    /// <see cref="LinkPolicy"/> are dropped while the entry stays. A feed that is too large or not
    /// valid JSON yields an empty list.</summary>
    public static IReadOnlyList<NewsItem> Parse(byte[] json) => Parse(json, out _);

    /// <summary>The news as <see cref="Parse(byte[])"/> reads it, and the credits the feed carries: its
    /// <c>credits</c> array, string entries only; null when it has none.</summary>
    public static IReadOnlyList<NewsItem> Parse(byte[] json, out CreditsDoc? credits)
    {
        // Credits start as null so that every early return leaves them null unless the credits
        // array was already read.
        credits = null;
        // An oversized feed is rejected before parsing. It yields an empty list and null credits.
        if (json.Length > FeedHttp.MaxBytes)
            return [];

        var items = new List<NewsItem>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Credits are read before the items check, so a feed with credits but no items array
            // still returns its credits.
            if (doc.RootElement.TryGetProperty("credits", out var lines) && lines.ValueKind == JsonValueKind.Array)
                credits = new CreditsDoc([.. lines.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.String).Select(l => l.GetString()!)]);
            if (!doc.RootElement.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return [];

            foreach (var el in arr.EnumerateArray())
            {
                // The cap counts kept entries only. Skipped elements do not use up any of the 20
                // places.
                if (items.Count >= MaxItems)
                    break;
                if (el.ValueKind != JsonValueKind.Object)
                    continue;

                // The title is cleaned before the emptiness test, so a title made only of spaces
                // or control characters skips the entry.
                var title = Clean(Str(el, "title"), 120, multiline: false);
                if (title.Length == 0)
                    continue;

                // Links and images are not cleaned. They are kept verbatim or dropped whole by
                // LinkPolicy.
                var link = Str(el, "link");
                var image = Str(el, "image");

                items.Add(new NewsItem(
                    Title: title,
                    Date: Clean(Str(el, "date"), 32, multiline: false),
                    Body: Clean(Str(el, "body"), 2000, multiline: true),
                    ImageUrl: LinkPolicy.IsAllowed(image) ? image : null,
                    Link: LinkPolicy.IsAllowed(link) ? link : null));
            }
        }
        catch (JsonException)
        {
            // Invalid JSON throws inside JsonDocument.Parse, before credits are read, so credits
            // stay null here.
            return [];
        }

        return items;
    }

    /// <summary>Reads the feed from a local path, or over HTTP(S) with the body capped at 256 KiB.</summary>
    public static async Task<IReadOnlyList<NewsItem>> FetchAsync(
        HttpClient http, string url, CancellationToken ct) => (await FetchWithCreditsAsync(http, url, ct)).News;

    /// <summary>The news and the credits the feed carries, from one read of it as <see cref="FetchAsync"/> reads it.</summary>
    public static async Task<(IReadOnlyList<NewsItem> News, CreditsDoc? Credits)> FetchWithCreditsAsync(
        HttpClient http, string url, CancellationToken ct)
    {
        CreditsDoc? credits;
        // Any URL not starting with "http" in any case is read as a file path. A file over
        // MaxBytes is still read in full and then rejected by Parse.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return (Parse(await File.ReadAllBytesAsync(url, ct), out credits), credits);

        var response = await FeedHttp.GetAsync(http, url, ct, null, null, FeedHttp.MaxBytes);
        // A null body gives an empty list and null credits.
        return (Parse(response.Body ?? [], out credits), credits);
    }

    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Normalizes line breaks. Newlines are kept only when <paramref name="multiline"/> is
    /// set and become spaces otherwise. Tabs become spaces. Control, format, surrogate and
    /// private-use characters are dropped. The result is capped at <paramref name="max"/>
    /// characters and trimmed.</summary>
    public static string Clean(string s, int max, bool multiline)
    {
        var sb = new StringBuilder(Math.Min(s.Length, max));
        // CRLF is collapsed first, so a Windows break gives one newline or one space. A lone '\r'
        // is a control character and is dropped below.
        var normalized = s.Replace("\r\n", "\n");
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            // The cap is checked before appending and counts kept characters, not input. For
            // example, max 5 turns "  abcdef" into "  abc", which trims to "abc".
            if (sb.Length >= max)
                break;
            if (c == '\n')
            {
                sb.Append(multiline ? '\n' : ' ');
                continue;
            }
            if (c == '\t')
            {
                sb.Append(' ');
                continue;
            }
            // '\n' and '\t' are control characters, so they must be handled above this check.
            // Dropping surrogates removes every character outside the BMP, both halves.
            if (char.GetUnicodeCategory(c) is
                UnicodeCategory.Control or
                UnicodeCategory.Format or
                UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse)
                continue;
            sb.Append(c);
        }

        // Trimming happens after the cap, so the result can be shorter than max.
        return sb.ToString().Trim();
    }
}

/// <summary>Which news links and images are accepted: HTTPS on the site's own domain only.</summary>
public static class LinkPolicy
{
    public const string Domain = "portal.example";

    /// <summary>Apex or any subdomain, exactly https, no userinfo, default port, at most 500
    /// characters.</summary>
    public static bool IsAllowed(string? link)
    {
        if (string.IsNullOrWhiteSpace(link) || link.Length > 500)
            return false;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return false;
        // An explicit ":443" still counts as the default port and passes.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || !uri.IsDefaultPort)
            return false;

        // IdnHost compares internationalized names in their ASCII form. The trailing dot is
        // removed so "portal.example." matches.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        // The leading dot stops "evilportal.example" from matching.
        return host == Domain || host.EndsWith("." + Domain, StringComparison.Ordinal);
    }
}
