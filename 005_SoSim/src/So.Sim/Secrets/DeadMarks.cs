namespace So.Sim.Secrets;

/// <summary>
/// A dead-mark phrase, by INDEX into the fixed lists.
/// Conj == 0 (no second clause) means Template2/Word2 are 0.
/// </summary>
public readonly record struct DeadPhrase(int Template1, int Word1, int Conj = 0, int Template2 = 0, int Word2 = 0);

/// <summary>The dead-mark phrase machinery: templates, words and conjunctions.</summary>
public static class DeadMarks
{
    /// <summary>
    /// 7 days × 24 h × 3600 s = 604,800 seconds.
    /// </summary>
    public const long LifeSeconds = 604_800L; // a week
    public const int PerPilot = 3;
    public const int PerSystem = 12;

    /// <summary>Are this phrase's indices in range.</summary>
    public static bool Valid(DeadPhrase p)
        => In(p.Template1, Templates) && In(p.Word1, Words) && In(p.Conj, Conjunctions)
        && (p.Conj == 0 ? p.Template2 == 0 && p.Word2 == 0
                        : In(p.Template2, Templates) && In(p.Word2, Words));

    /// <summary>
    /// Index 0 passes, so Conj 0 (the lone-phrase marker) counts as in range.
    /// </summary>
    private static bool In(int i, string[] list) => i >= 0 && i < list.Length;

    /// <summary>The display text, each piece passed through <paramref name="content"/> when given;
    /// empty for an invalid phrase.</summary>
    public static string Text(DeadPhrase p, Func<string, string>? content = null)
    {
        // With no filter, or a filter that returns null, the raw piece is used.
        string C(string s) => content?.Invoke(s) ?? s;
        // An out-of-range phrase yields "" and is never indexed.
        if (!Valid(p)) return "";
        // The filter sees the template with {0} still in it, and the word is filtered on its own.
        // Example: Template 0 with Word 0 gives "{0} ahead" → "cache ahead" → "Cache ahead".
        var first = Capital(C(Templates[p.Template1]).Replace("{0}", C(Words[p.Word1])));
        if (p.Conj == 0) return first + ".";
        // Example: (1, 0, 2, 0, 1) reads "Beware the cache, but wreck ahead." The second clause
        // goes through Lower, not Capital.
        return $"{first}, {C(Conjunctions[p.Conj])} {Lower(C(Templates[p.Template2]).Replace("{0}", C(Words[p.Word2])))}.";
    }

    /// <summary>
    /// An empty string is returned as it is, so s[0] is never read on it.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Lower(string s)
    {
        // Lower only a sentence opener — never a capitalised word ('Graveyard') and never 'I'.
        if (s.Length <= 1 || !char.IsUpper(s[0]) || char.IsUpper(s[1]) || s.StartsWith("I ", StringComparison.Ordinal)) return s;
        // Reached only when the first letter is upper case, the second is not, and the clause does
        // not open with "I ". Example: "Beware the cache" → "beware the cache".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// <summary>Templates, {0} the word.</summary>
    public static readonly string[] Templates =
    {
        "{0} ahead", "Beware the {0}", "No {0} here", "Try the {0}", "The {0} lies",
        "{0} waits below", "Turn back: {0}", "Do not trust the {0}", "I lost everything to the {0}", "They came for the {0}",
        "{0} was here", "Search the {0}", "Listen for the {0}", "Pray for the {0}", "If only I had {0}", "The {0} is still warm", "Leave the {0} alone", "Follow the {0}",
    };

    /// <summary>Words filled into a template's {0}.</summary>
    public static readonly string[] Words =
    {
        "cache", "wreck", "ambush", "pirates", "dark", "beacon", "floor",
        "dead", "liar", "salvage",
        "fuel", "hope", "silence", "hunger", "friend", "manifest", "false wall", "signal", "star", "Graveyard", "courier", "treasure", "nothing", "drive", "hold", "way out", "trap", "crew", "voice", "ledger", "lamp", "lie",
    };

    /// <summary>
    /// Conjunctions joining a second clause; '' marks the lone phrase.
    /// </summary>
    public static readonly string[] Conjunctions =
    {
        "", "and then", "but", "therefore", "so", "or",
    };
}
