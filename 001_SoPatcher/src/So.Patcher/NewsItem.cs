using System.Text.Json;

namespace So.Patcher;

/// <summary>One launcher news entry, cleaned to plain text. The links are null unless
/// <see cref="LinkPolicy"/> allows them.</summary>
public sealed record NewsItem(string Title, string Date, string Body, string? ImageUrl, string? Link);

/// <summary>The credits the launcher's feed carries, one line each.</summary>
public sealed record CreditsDoc(IReadOnlyList<string> Lines);

public static class CreditsFeed
{
    /// <summary>The doc's lines as the credits page shows them: each cleaned like a news title;
    /// a line that cleans to nothing stays as the blank spacer between groups, and a doc of
    /// nothing but blanks is no credits at all.</summary>
    public static IReadOnlyList<string> ToLines(CreditsDoc doc)
    {
        var lines = doc.Lines.Select(l => NewsFeed.Clean(l ?? "", 120, multiline: false)).ToList();
        return lines.All(l => l.Length == 0) ? [] : lines;
    }

    /// <summary>The credits the launcher's news feed carries: its <c>credits</c> array, string
    /// entries only. Null when the feed has none, is too large or is not valid JSON.</summary>
    public static CreditsDoc? Parse(byte[] json)
    {
        if (json.Length > 262_144)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("credits", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? new CreditsDoc([.. arr.EnumerateArray().Where(l => l.ValueKind == JsonValueKind.String).Select(l => l.GetString()!)])
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads the feed's credits from a local path, or over HTTP(S) with the body capped at 256 KiB.</summary>
    public static async Task<CreditsDoc?> FetchAsync(HttpClient http, string url, CancellationToken ct)
    {
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return Parse(await File.ReadAllBytesAsync(url, ct));

        var response = await FeedHttp.GetAsync(http, url, ct, null, null, 262_144);
        return Parse(response.Body ?? []);
    }
}
