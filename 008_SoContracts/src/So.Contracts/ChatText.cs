using System.Globalization;
using System.Text;

namespace So.Contracts;

/// <summary>
/// The one writing of free text (mandate rules 1–2): display strings and
/// chat bodies as the server sanitizes them.
/// </summary>
public static class ChatText
{
    /// <summary>
    /// The body cap the SERVER enforces — the defined truncation site
    /// (invariant 13).
    /// </summary>
    public const int MaxLength = 200;

    public const int MaxNameLength = 32;

    /// <summary>
    /// Chat-spelling sanitization: what the player said. Format, private-use
    /// and unassigned characters are DROPPED outright (nobody said them);
    /// control characters and any whitespace become a single space. Line
    /// breaks therefore never survive — a whole message is one line.
    /// </summary>
    public static string Sanitize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var output = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Surrogate pairs pass through WHOLE or not at all.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    output.Append(c).Append(text[i + 1]);
                    i++;
                }
                // A high surrogate without its low half is dropped.
                continue;
            }
            if (char.IsLowSurrogate(c))
                continue;
            if (char.IsControl(c) || char.IsWhiteSpace(c))
                c = ' ';
            else
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category is UnicodeCategory.Format
                    or UnicodeCategory.PrivateUse
                    or UnicodeCategory.OtherNotAssigned)
                {
                    // Dropped characters leave no space, so their neighbours join.
                    continue;
                }
            }
            // Collapse runs: one space, never two.
            if (c == ' ' && (output.Length == 0 || output[^1] == ' '))
                continue;
            output.Append(c);
        }
        // At most one trailing space can remain here; a leading space is never appended.
        return output.ToString().TrimEnd();
    }

    /// <summary>
    /// Name spelling for display (the connect spelling's name): sanitize,
    /// then NFC-normalize, and hold the name to <see cref="MaxNameLength"/>
    /// UTF-16 code units. Surrogate pairs never split.
    /// </summary>
    public static string Name(string name)
    {
        // NFC runs after sanitizing and can change the length, so the cap is measured on its
        // result.
        var normalized = NameRules.Nfc(Sanitize(name));
        if (normalized.Length <= MaxNameLength)
            return normalized;
        // A high surrogate at index 31 would lose its low half to the cap, so the cut moves to 31
        // and drops the whole pair. A 33-unit name with a pair at 31–32 keeps 31 units.
        var cut = char.IsHighSurrogate(normalized[MaxNameLength - 1])
            ? MaxNameLength - 1
            : MaxNameLength;
        // The cut can land just after a space; trimming stops a name ending in one.
        return normalized[..cut].TrimEnd();
    }
}
