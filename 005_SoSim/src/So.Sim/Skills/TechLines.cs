using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Social;

namespace So.Sim.Skills;

/// <summary>
/// The two tech lines and the rule for reading one. A pilot is read in layers — origin,
/// active tech, memberships, standing, and for the living line organic know-how — and a
/// line's modules fit on the FIRST layer that speaks of it.
/// </summary>
public static class TechLines
{
    public const string Machine = "machine";
    public const string Living = "living";

    /// <summary>The people a line is.</summary>
    public static string PeopleOf(string line) => line == Machine ? "ai" : "organic";

    /// <summary>The line a people is, or null for any other people.</summary>
    public static string LineOf(string people) => people switch
    {
        "ai" => Machine,
        "organic" => Living,
        _ => null,
    };

    /// <summary>A hull's tech: its origin, "sol" when there is no hull.</summary>
    public static string TechOf(HullDef hull) => hull is null ? "sol" : Licensing.HullOrigin(hull);

    public static bool IsTechLine(string line) => line == Machine || line == Living;

    /// <summary>The layer that admits the line: "origin" / "ship" / "member" / "standing" — and LIVING alone has "knowledge".</summary>
    public static string Reason(string line, Pilot p)
    {
        if (!IsTechLine(line)) return null;                             // no line, no gate
        var people = PeopleOf(line);
        // The layers are tried in order and the first match wins. An "ai"-origin pilot who is also
        // an "ai" member reports "origin".
        if (p.Origin == people) return "origin";
        if (p.ActiveTech == people) return "ship";
        if (p.Members.Contains(people)) return "member";
        if (p.Known.Contains(people)) return "standing";
        // Organic know-how is checked last and only for the living line; it never admits the
        // machine line.
        if (line == Living && p.OrganicKnowledge) return "knowledge";
        return null;
    }

    /// <summary>
    /// True when any organic know-how skill is ranked above 0.
    /// </summary>
    public static bool HasOrganicKnowledge(SkillSet skills) =>
        OrganicKnowledge.Any(id => skills.Rank(id) > 0);

    /// <summary>
    /// The society reading of a pilot: members are the tech societies the pilot is a
    /// member of; known are those the pilot stands at friendly or above.
    /// </summary>
    public static Pilot From(
        string origin, string activeTech,
        IEnumerable<(string Society, StandingLevel Level, bool Member)> standing,
        bool organicKnowledge)
    {
        var members = new List<string>();
        var known = new List<string>();
        foreach (var (society, level, member) in standing)
        {
            // Only "ai" and "organic" count, so Members and Known never hold any other society.
            if (LineOf(society) is null) continue;
            if (member) members.Add(society);
            // Membership and standing are independent: a member below Known is in Members but not
            // in Known.
            if (level >= StandingLevel.Known) known.Add(society);
        }
        return new Pilot(origin, activeTech, members, known, organicKnowledge);
    }

    /// <summary>
    /// Machine locks: the rounded locks_machine stat, only when the active tech is "ai"; else 0.
    /// </summary>
    public static int MachineLocks(SkillSet s, string activeTech) =>
        activeTech == "ai"
            ? (int)Math.Round(Math.Max(0d, s.Stat("locks_machine")), MidpointRounding.AwayFromZero)
            : 0;

    /// <summary>
    /// The same reading as <see cref="From(string, string, IEnumerable{ValueTuple{string, StandingLevel, bool}}, bool)"/>,
    /// taken from a standing book for the two tech societies.
    /// </summary>
    public static Pilot From(
        string origin, string activeTech, StandingBook book, bool organicKnowledge)
        => From(origin, activeTech,
            new[] { "ai", "organic" }.Select(f => (f, book.LevelOf(f), book.IsMember(f))),
            organicKnowledge);

    public static readonly string[] All = [Machine, Living];

    /// <summary>The living know-how skills; any held at rank > 0 admits the living line.</summary>
    public static readonly string[] OrganicKnowledge = ["science.graft_tending", "science.gel_culture", "science.regrowth_care"];

    /// <summary>
    /// One pilot, read the way the fitter reads it: origin layer, active layer, member
    /// layer, known layer, and whether the pilot holds organic know-how.
    /// </summary>
    public sealed record Pilot(
        string Origin,
        string ActiveTech,
        IReadOnlyCollection<string> Members,
        IReadOnlyCollection<string> Known,
        bool OrganicKnowledge)
    {
        /// <summary>The sol baseline: no secondaries.</summary>
        public static Pilot None { get; } =
            new("sol", "sol", Array.Empty<string>(), Array.Empty<string>(), false);
    }
}
