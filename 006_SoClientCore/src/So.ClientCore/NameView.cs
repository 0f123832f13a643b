using So.Sim.Crew;
using So.Sim.Languages;
using So.Sim.Social;

namespace So.ClientCore;

// The name as it sounds to THIS ear: a name in a tongue the ear has not learned is masked,
// and the Calcine and Ossari forms open up rung by rung with the pilot's band.
public static class NameView
{
    // ■ masks a letter; ◆ stands for what the pilot's band cannot render.
    public const char CalcineGlyph = '■';
    public const char OssariGlyph = '◆';

    public static string For(string fullName, string people, LanguageBand band)
    {
        if (fullName.Length == 0)
        {
            return fullName;
        }
        switch (CrewNames.Group(people))
        {
            case "calcine":
            {
                // With no space, LastIndexOf gives -1, so given is "" and family is the whole
                // name. For example, "Ash Ren-42" gives space 3, given "Ash " and family "Ren-42".
                var space = fullName.LastIndexOf(' ');
                var given = fullName[..(space + 1)];
                var family = fullName[(space + 1)..];
                var dash = family.LastIndexOf('-');
                // The family must end in a dash and digits, with something before the dash.
                // "Ren-42" passes; "-42", "Ren-" and "Ren-4a" stay as written.
                if (dash <= 0 || dash == family.Length - 1 || !family[(dash + 1)..].All(char.IsDigit))
                {
                    return fullName;                        // no hull code: already plain
                }
                var seed = CrewNames.SeedOf(family);
                // The ladder runs as follows. Unintelligible masks every letter and digit.
                // Fragments masks only the part before the dash, so "Ren-42" reads "■■■-42".
                // Working and Conversant show it plain. Higher bands add the office drawn from the
                // seed.
                return given + (band switch
                {
                    LanguageBand.Unintelligible => Mask(family, CalcineGlyph),
                    LanguageBand.Fragments => Mask(family[..dash], CalcineGlyph) + family[dash..],
                    LanguageBand.Working or LanguageBand.Conversant => family,
                    _ => family + ", " + CrewNames.CalcineOffice(seed),
                });
            }
            case "ossari":
            {
                var words = fullName.Split(' ');
                // The first taste word starts the family name. Words before it stay plain, each
                // keeping its trailing space.
                var at = Array.FindIndex(words, CrewNames.IsOssariTaste);
                if (at < 0)
                {
                    return fullName;
                }
                var plain = string.Concat(words.Take(at).Select(w => w + " "));
                var taste = string.Join(' ', words.Skip(at));
                var seed = CrewNames.SeedOf(taste);
                var coded = CrewNames.OssariRaw(seed);
                // Working shows the first taste word, then the coded form up to its first
                // apostrophe.
                var family = band switch
                {
                    LanguageBand.Unintelligible => Mask(coded, OssariGlyph),
                    LanguageBand.Fragments => coded,                // the cipher's own spelling
                    LanguageBand.Working => words[at] + " " + coded[..coded.IndexOf('\'')],
                    LanguageBand.Conversant => taste,               // the word for it, plain
                    _ => taste + ", " + CrewNames.OssariLineage(seed),
                };
                return plain + family;
            }
            case "human":
                return fullName;
            default:
                // Groups other than calcine, ossari and human are masked only at the lowest band,
                // using the Calcine glyph.
                return band == LanguageBand.Unintelligible ? Mask(fullName, CalcineGlyph) : fullName;
        }
    }

    // The same letters, dulled (length-preserving).
    private static string Mask(string text, char glyph) =>
        new(text.Select(ch => char.IsLetterOrDigit(ch) ? glyph : ch).ToArray());

    // The ear's band for a person: the band of the text's own tongue when it has one,
    // else of the people's language as the pilot has banked it.
    public static LanguageBand BandFor(GameClient c, string people, uint language = 0)
    {
        // People who are unnamed, the pilot's own or human are never masked.
        if (people.Length == 0 || people == c.Origin || CrewNames.Group(people) == "human")
        {
            return LanguageBand.Mastery;               // yours, or human
        }
        // The text's own tongue wins (when it has one): YOUR reading of IT is the rung.
        if (language != 0)
        {
            // The taught tongue's band wins even when it is lower than the people's own.
            var taught = c.LanguageOf(language);
            if (taught != null)
            {
                return (LanguageBand)taught.Band;
            }
        }
        // Origins.Of is only consulted for a known people. Anything else has no world language.
        var name = Origins.IsKnown(people) ? Origins.Of(people).Language : "";
        if (name.Length == 0)
        {
            // No world language for these people: plain unless the text names a tongue.
            return language == 0 ? LanguageBand.Mastery : LanguageBand.Unintelligible;
        }
        var lang = c.Languages.FirstOrDefault(l => l.Name == name);
        return (LanguageBand?)lang?.Band ?? LanguageBand.Unintelligible;  // no banked record: the lowest rung
    }

    public static string Shown(GameClient c, string fullName, string people, uint language = 0) =>
        For(fullName, people, BandFor(c, people, language));
}
