/*
 * Maps a faction or an art string to one of the known people names; a faction found in All wins,
 * otherwise the art's underscore-separated parts decide.
 */
namespace So.Contracts;

/// <summary>People derivation from an art string, then the explicit faction override
/// the marking payloads carry.</summary>
public static class MarkingPeople
{
    public static readonly string[] All = ["sol", "pirate", "tithers", "hush", "glints", "raptor", "abyssal", "organic", "ai",
        "minora", "minorb", "minorc", "minord", "minore", "minorf", "minorg", "minorh", "minori", "minorj", "chime", "unattended", "lodgers"];

    public static string? OfArt(string? art)
    {
        if (string.IsNullOrEmpty(art)) return null;
        if (art.StartsWith("bi18", StringComparison.Ordinal) || art.StartsWith("starter", StringComparison.Ordinal)) return "sol";
        var parts = art.Split('_');
        if (parts[0] == "craft")
        {
            // Craft art names its people in the third part only when there are at least four
            // parts, so craft_a_pirate_b gives pirate; exactly three parts gives sol, anything
            // else null.
            if (parts.Length > 3 && Array.Exists(All, p => p == parts[2])) return parts[2];
            return parts.Length == 3 ? "sol" : null;
        }
        return Array.Exists(All, p => p == parts[0]) ? parts[0] : null;
    }

    public static string? Of(string? faction, string? art) =>
        faction is not null && Array.Exists(All, p => p == faction) ? faction : OfArt(art);
}
