using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace So.Assistant;

/// Text handling for the assistant: stripping hostile invisible characters before a line is
/// shown, and folding player-typed words into comparison keys so "Perovskite" and
/// "perovskite" meet in lookup tables. Nothing here decides a command: it only normalizes.
public static class TextNorm
{
    /// Characters that exist only to hide or reorder: zero-width spaces and joiners, the
    /// bidi controls, the word joiner, the soft hyphen and the BOM.
    public static bool IsInvisible(char c) => c is
        '\u200B' or '\u200C' or '\u200D' or '\uFEFF' or '\u2060' or '\u00AD'
        or '\u061C' or '\u200E' or '\u200F'
        || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069');

    /// Normalizes to NFKC and drops invisible and control characters.
    public static string Clean(string text)
    {
        var sb = new StringBuilder(text.Length);
        // Normalizing before filtering means the filter sees folded forms, so fullwidth "Ｉｒｏｎ"
        // arrives as "Iron". Unlike Spaced, dropped characters leave no gap: a zero-width space
        // inside "iron" just disappears. A lone surrogate makes Normalize throw.
        foreach (var c in text.Normalize(NormalizationForm.FormKC))
        {
            if (!IsInvisible(c) && !char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// Invisible and control characters become spaces, never nothing, so removing them can
    /// not join the words around them into a word that reads differently.
    public static string Spaced(string text) =>
        new(text.Select(c => IsInvisible(c) || char.IsControl(c) ? ' ' : c).ToArray());

    /// Identity key for names: case-folded, invisible characters stripped, punctuation that
    /// joins names dropped. Letters and digits are unchanged, so distinct names stay distinct
    /// except where the same name is written two ways ("LHS-1140" to "LHS 1140").
    public static string Fold(string text)
    {
        var sb = new StringBuilder(text.Length);
        var gap = true; // suppress a leading separator
        foreach (var raw in Clean(text).ToLowerInvariant())
        {
            // a typed right single quote (Barnard’s) is the apostrophe (Barnard's)
            var c = raw is '\u2019' or '\u2018' ? '\'' : raw;
            // A dot survives only right after a digit, so "1.5" stays one token while "St. Louis"
            // becomes "st louis".
            if (char.IsLetterOrDigit(c) || (c == '.' && sb.Length > 0 && char.IsDigit(sb[^1])))
            {
                sb.Append(c);
                gap = false;
            }
            else if (c != '\'' && !gap) // hyphen, space, underscore, +, / all separate
            {
                sb.Append(' ');
                gap = true;
            }
            // apostrophes vanish: "Barnard's" stays one word
        }
        // Trim drops the single trailing space that a closing separator leaves, so "iron-" becomes
        // "iron".
        return sb.ToString().Trim();
    }

    /// <summary>Fold then split; the unit of comparison for fuzzy matching.</summary>
    public static string[] Tokens(string text) => Fold(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// Reduce an English plural to its stem so "ores" finds "Ore". Only plain endings: "es"
    /// is dropped from words longer than four letters unless they end in "ses", and a final
    /// single "s" is dropped from words longer than three letters.
    public static string Stem(string token)
    {
        if (token.Length > 4 && token.EndsWith("es", StringComparison.Ordinal)
            && !token.EndsWith("ses", StringComparison.Ordinal))
        {
            // "boxes" gives "box". "ores" is too short for this branch and loses only its "s"
            // below.
            return token[..^2];
        }
        // Words ending in "ss" keep it, so "glass" is unchanged, and "gas" is too short to lose
        // anything.
        return token.Length > 3 && token[^1] == 's' && token[^2] != 's' ? token[..^1] : token;
    }

    /// <summary>
    /// Optimal-string-alignment distance: Damerau's single transpositions cost 1, so
    /// "iorn" reaches "iron" where plain Levenshtein needs two edits.
    /// </summary>
    public static int Distance(string a, string b)
    {
        if (a == b) return 0;
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // Swapped neighbours: "iorn" against "iron" scores 1 here, and would score 2
                // without this step.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                {
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            }
        }
        return d[a.Length, b.Length];
    }

    /// Typo budget by word length: short words have to be exact, or every name is a guess.
    public static int Budget(string token) => token.Length >= 4 ? (token.Length > 6 ? 2 : 1) : 0;

    /// An amount word: a nonnegative number, a small number word, or "a"/"an" for one.
    public static double? Number(string token)
    {
        // Negative values are refused, and IsFinite drops "Infinity" and "NaN", which invariant
        // parsing accepts. Exponents parse ("1e3" is 1000), but thousands separators do not, so
        // "1,000" gives null.
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && value >= 0 && double.IsFinite(value))
        {
            return value;
        }
        var word = Array.IndexOf(Words, token);
        // Matching is exact-case, so tokens should come through Fold first; "Ten" gives null.
        return word >= 0 ? word : token is "a" or "an" ? 1 : null;
    }

    /// <summary>
    /// The array index is the value, so the words must stay in counting order.
    /// </summary>
    private static readonly string[] Words =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve"];
}
