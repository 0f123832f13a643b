/*
 * Defines view records and turns alien text runs into a readable string. AlienReading.Of walks the
 * runs in order. It joins words with spaces, attaches punctuation directly, and collapses each
 * stretch of empty word or name runs into one untranslated marker.
 */
using System.Text;
using So.Contracts;

namespace So.Assistant;

public sealed record ViewSocket(string Id, string Name, IReadOnlyList<string> Accepts, string Module,
    IReadOnlyList<string>? Takes = null, bool Outfit = false)
{
    /// <summary>
    /// When Takes is set, only the listed module ids fit and Accepts is ignored.
    /// </summary>
    public bool Fits(ViewModule module) => Takes is null ? Accepts.Contains(module.Type) : Takes.Contains(module.Id);
}

public sealed record ViewLanguage(uint Handle, string Name, string Band, double Effective);

public sealed record ViewTransmission(string Language, string Intent, string Reading);

public static class AlienReading
{
    public const string Untranslated = "[untranslated]";

    public static string Of(AlienText text)
    {
        var output = new StringBuilder();
        var continuing = false;
        foreach (var run in text.Runs)
        {
            var opaque = run.Kind is AlienRunKind.Word or AlienRunKind.Name;
            if (opaque && run.Text.Length == 0)
            {
                // Consecutive empty runs emit a single marker, e.g. empty, empty, "ship" gives
                // "[untranslated] ship".
                if (!continuing) Word(output, Untranslated);
                continuing = true;
                continue;
            }
            continuing = false;
            if (run.Kind == AlienRunKind.Punctuation) output.Append(run.Text);
            else Word(output, run.Text);
        }
        return output.ToString();
    }

    private static void Word(StringBuilder sb, string w)
    {
        if (sb.Length > 0) sb.Append(' ');
        sb.Append(w);
    }
}
