using So.Client.Gfx;
using So.Sim.Colonies;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The classification and suitability lines for stars and bodies, worded
/// one way for every panel that shows them.
/// </summary>
internal static class ClassificationText
{
    /// <summary>
    /// The star's classification line: its spectral code, where there is
    /// one, then its words.
    /// </summary>
    public static string Star(So.Sim.World.StarClass star, Spectral spectral)
    {
        var code = Classification.StarCode(spectral);
        var words = Loc.T(Classification.StarWords(star, spectral));
        // Without a spectral code the words stand alone, so the line never starts with a stray
        // space.
        return Loc.F("Classification: {0}", new object[] { code.Length > 0 ? code + " " + words : words });
    }

    /// <summary>The body's classification line, or null where it has no words.</summary>
    public static string? Body(SystemBody b)
    {
        var parts = Classification.BodyWords(b);
        return parts.Count == 0
            ? null
            : Loc.F("Classification: {0}", new object[] { string.Join(", ", System.Linq.Enumerable.Select(parts, w =>
            // Only the word "Sudarsky" is translated; the class after it stays as it is.
            w.StartsWith("Sudarsky ", StringComparison.Ordinal) ? Loc.T("Sudarsky") + w.Substring(8): Loc.T(w))) });
    }

    /// <summary>
    /// The suitability line: each people's name and the word for how well
    /// the body suits them; null for stars and unclassed bodies.
    /// </summary>
    public static string? Suitability(SystemBody b)
    {
        // Stars and unclassed bodies get no suitability line at all, not an empty one.
        if (b.Kind == BodyKind.Star || b.Class == PlanetClass.None)
        {
            return null;
        }

        // One entry per people, in the order WorldFit.Peoples gives them.
        var parts = System.Linq.Enumerable.Select(WorldFit.Peoples, p =>
            PeopleName(p) + " " + Loc.T(WorldFit.Word(WorldFit.WordOf(WorldFit.For(p, b)))));
        return Loc.F("Suitability: {0}", new object[] { string.Join("  ·  ", parts) });
    }

    /// <summary>
    /// Every line this read puts in a panel, in place order.
    /// </summary>
    public static IReadOnlyList<string> Lines(
        IReadOnlyDictionary<uint, SystemBody> system, uint bodyId)
    {
        // An id not in the system yields an empty list rather than an error.
        return system.TryGetValue(bodyId, out var b) ? Lines(b) : Array.Empty<string>();
    }

    /// <summary>
    /// The same lines for a body read on its own.
    /// </summary>
    public static IReadOnlyList<string> Lines(SystemBody b)
    {
        // At most two lines, always classification before suitability; either is left out when
        // null.
        var lines = new List<string>(2);
        var cls = Body(b);
        if (cls != null) lines.Add(cls);
        var suit = Suitability(b);
        if (suit != null) lines.Add(suit);
        return lines;
    }

    /// <summary>
    /// The planet's Earth Similarity Index line, or null where the index
    /// is not used (a Star, no Thermal band) — so the panel simply omits
    /// it rather than printing a number that means nothing.
    /// </summary>
    public static string? Esi(SystemBody b)
    {
        return b.Kind != BodyKind.Star && b.Thermal != ThermalClass.Unknown
            ? Loc.F("Earth Similarity Index {0:0.00}", new object[] { Classification.Esi(b.Radius, b.Thermal) })
            : null;
    }

    private static string PeopleName(string people)
    {
        // A people with no known name is shown under the Sol origin's short name.
        return Loc.T(So.Sim.Social.Origins.PeopleName(people) ?? So.Sim.Social.Origins.SolOrigin.ShortPeople);
    }
}
