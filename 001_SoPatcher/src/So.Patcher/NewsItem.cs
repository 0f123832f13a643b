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
}
