using System.Text;

namespace So.UI;

/// <summary>
/// Pseudo-localization: brackets text, swaps plain letters for accented ones and doubles every
/// third letter. Text inside `{...}` is left as it is.
/// </summary>
public static class Pseudo
{
    private const string Plain = "aeiouyAEIOUYcCnNsS";
    /// <summary>
    /// Index-aligned with Plain, so both strings must keep the same length.
    /// </summary>
    private const string Accented = "áéíóúýÅÉÍÓÚÝçÇñÑß§";

    public static bool IsLocalized(string text) => text.Length >= 4 && text[0] == '[' && text.EndsWith(" ~]", System.StringComparison.Ordinal);

    public static string Localize(string text)
    {
        var sb = new StringBuilder(text.Length * 2 + 4);
        sb.Append('[');
        int nest = 0;
        int letters = 0;

        foreach (char c in text)
        {
            // The depth rises before the check and falls after it, so braces are copied raw and
            // nested holes stay intact.
            if (c == '{') { nest++; }

            if (nest == 0)
            {
                int i = Plain.IndexOf(c);
                char r = i >= 0 ? Accented[i] : c;
                sb.Append(r);
                // Counts source letters outside holes. Example: "Hello" becomes "[Héllló ~]", with
                // the third letter doubled.
                if (char.IsLetter(c) && ++letters % 3 == 0) { sb.Append(r); }
            }
            else
            {
                sb.Append(c);
            }

            // A stray '}' outside a hole is ignored, so the depth never goes negative.
            if (c == '}' && nest > 0) { nest--; }
        }

        sb.Append(" ~]");
        return sb.ToString();
    }
}
