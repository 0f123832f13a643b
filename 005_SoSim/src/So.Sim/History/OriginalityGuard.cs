/*
 * Decides whether a name or a passage of text may be used by checking its words against two
 * case-insensitive word sets. A name is tested against the fiction set twice: once with every
 * character that is not a letter or digit stripped out, then word by word after splitting on
 * spaces and punctuation, with a trailing s dropped to catch plurals. Text must pass that same
 * name test and then have none of its words in the real-world set. Both sets are exposed through
 * read-only views.
 */
namespace So.Sim.History;

// Names that borrow a species or place from well-known fiction are not
// original: a name is refused when a denied word appears whole, glued
// together, or as a plural.
public static class OriginalityGuard
{
    /// <summary>
    /// OrdinalIgnoreCase lets mixed-case input match these lower-case entries, which the
    /// glued-together check needs because it never lowers its string.
    /// </summary>
    static readonly HashSet<string> Denied = new(StringComparer.OrdinalIgnoreCase)
    {
        "klingon", "vulcan", "romulan", "borg", "ferengi", "cardassian", "bajoran", "andorian", "betazoid", "tribble", "gorn", "tholian", "jemhadar", "vorta",
        "talaxian", "ocampa", "kazon", "hirogen", "breen", "xindi", "suliban", "pakled", "vidiian", "organian", "bynar", "horta", "wookiee", "wookie",
        "ewok", "jawa", "hutt", "twilek", "rodian", "gungan", "mandalorian", "sith", "jedi", "zabrak", "togruta", "chiss", "ithorian", "trandoshan",
        "bothan", "sullustan", "moncalamari", "dalek", "kaled", "skaro", "cybermen", "cyberman", "sontaran", "zygon", "slitheen", "ood", "gallifreyan",
        "minbari", "narn", "vorlon", "asari", "krogan", "turian", "salarian", "quarian", "geth", "batarian", "volus", "elcor", "hanar", "drell", "vorcha",
        "prothean", "zerg", "protoss", "xelnaga", "sangheili", "unggoy", "kigyar", "jiralhanae", "mgalekgolo", "tyranid", "necron", "eldar", "aeldari", "ork", "orks",
        "genestealer", "thargoid", "goauld", "tokra", "lantean", "ori", "xenomorph", "yautja", "kree", "skrull", "chitauri", "shiar", "kryptonian", "thanagarian", "tamaranean", "navi", "kzin", "kzinti", "moties",
        "heechee", "ringworld", "harkonnen", "fremen", "tleilaxu", "gesserit", "shaihulud", "hobbit", "nazgul", "vogon", "magrathean", "idiran", "oankali", "skroderider",
        "scrin", "zentradi", "invid", "taelon", "tralfamadorian", "trisolaran", "trisolaris", "jaridian", "luxan", "sebacean", "scarran", "kalderan",
        "species8472", "sleeper", "maw", "drifter",
    };

    public static bool IsClean(string? name)
    {
        // Null, empty or blank names have nothing to match, so they are accepted.
        if (string.IsNullOrWhiteSpace(name)) return true;
        // For example, "Jem'Hadar" becomes "JemHadar", which matches "jemhadar" even though
        // neither split piece would.
        var whole = new string(name.Where(char.IsLetterOrDigit).ToArray());
        if (whole.Length > 0 && Denied.Contains(whole)) return false;  // a glued-together spelling
        // Apostrophes, including the curly one, split a word, so "Tok'ra" yields "tok" and "ra"
        // here and is caught only by the glued check above.
        foreach (var raw in name.Split([' ', '-', '\'', '’', ',', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
        {
            var w = raw.ToLowerInvariant();
            if (w is "the" or "of") continue;
            if (Denied.Contains(w)) return false;
            // "Daleks" loses its final s and matches "dalek"; plurals already listed, such as
            // "orks", match on the line before.
            if (w.EndsWith('s') && Denied.Contains(w[..^1])) return false;
        }
        return true;
    }
    public static IReadOnlyCollection<string> DenyList => Denied;

    // Real-world words: religions, peoples, nations and rulers that a world's
    // own text should never lean on.
    static readonly HashSet<string> RealWorld = new(StringComparer.OrdinalIgnoreCase)
    {
        "christian", "christians", "christmas", "easter", "church", "churches", "bishop", "pope", "papal",
        "catholic", "protestant", "bible", "biblical", "jesus", "christ", "muslim", "muslims", "islam",
        "islamic", "mosque", "allah", "quran", "koran", "ramadan", "halal", "jewish", "jew", "jews", "torah",
        "sabbath", "kosher", "jubilee", "hindu", "hinduism", "diwali", "buddhist", "buddha", "buddhism",
        "sikh", "shinto", "taoist", "parish", "parishes", "tithe", "tithes", "pilgrim", "pilgrims", "pilgrimage",
        "roman", "romans", "greek", "greeks", "egyptian", "egyptians", "viking", "vikings", "samurai", "aztec", "inca", "maya",
        "mongol", "mongols", "ottoman", "persian", "chinese", "japanese", "indian", "african", "european", "american",
        "english", "french", "german", "italian", "spanish", "russian", "hanseatic", "pharaoh", "caesar", "napoleon",
        "hitler", "nazi", "stalin", "emperor", "tsar", "kaiser", "sultan", "shogun",
    };
    /// <summary>
    /// Words are compared as split, with no plural stripping, so "Romans," matches once the comma
    /// is removed but "Romanesque" does not; semicolons and colons split here but not in the name
    /// test.
    /// </summary>
    public static bool IsCleanText(string? text) => IsClean(text) != false && !(text ?? "").Split([' ', '-', '\'', '’', ',', '.', '(', ')', ';', ':'], StringSplitOptions.RemoveEmptyEntries).Any(w => RealWorld.Contains(w));
    public static IReadOnlyCollection<string> RealWorldList => RealWorld;
}
