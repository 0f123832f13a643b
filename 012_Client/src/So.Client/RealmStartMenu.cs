namespace So.Client;

/// <summary>One realm a start may begin in: its id, the origin it
/// starts from and its shown name.</summary>
internal sealed record RealmStartRow(Guid Id, string Origin, string Name);

/// <summary>The starting places a start is offered, read back out of
/// the refusal that asks for an origin.</summary>
internal sealed record OriginChoice(IReadOnlyList<string> Open,
    string Face, IReadOnlyList<RealmStartRow> Realms)
{
    public const string Refusal = "choose_origin";

    /// <summary>The open origins, the face hash and the offered realms
    /// out of the refusal's detail; null when the refusal is not this
    /// one, and the default origin when the detail names none.</summary>
    public static OriginChoice? Parse(string? reason)
    {
        // The refusal may sit anywhere in the reason. Only the words after its first occurrence
        // are read.
        var at = reason?.IndexOf(Refusal, StringComparison.Ordinal) ?? -1;
        if (reason is null || at < 0) return null;
        var words = reason[(at + Refusal.Length)..]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var open = new List<string>();
        var face = "";
        var realms = new List<RealmStartRow>();
        foreach (var word in words)
        {
            // Only the first word that is neither a face nor a valid realm gives the open origins,
            // split on commas. Later plain words are ignored.
            if (word.StartsWith("face=", StringComparison.Ordinal))
            {
                var f = word[5..];
                // Anything but exactly 64 lowercase hex digits clears the face. A later face word
                // replaces an earlier one.
                face = f is { Length: 64 }
                    && f.All(char.IsAsciiHexDigitLower) ? f : "";
            }
            else if (word.StartsWith("realm=", StringComparison.Ordinal)
                && word[6..].Split(':', 3) is [var raw, var origin, var name]
                && Guid.TryParseExact(raw, "N", out var id))
            {
                // Splitting into three keeps any further colons in the name. Unescaping lets it
                // carry spaces, so "New%20Home" shows as "New Home".
                realms.Add(new(id, origin,
                    Uri.UnescapeDataString(name)));
            }
            else if (open.Count == 0)
                open.AddRange(word.Split(',',
                    StringSplitOptions.RemoveEmptyEntries));
        }
        // No origin named: fall back to the default one.
        if (open.Count == 0) open.Add("sol");
        return new(open, face, realms);
    }
}
