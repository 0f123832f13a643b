using System.Globalization;

namespace So.Sim.Licences;

/// <summary>One row of a hull's ready-to-fly check: what kind of requirement, whether it is met,
/// the cell and rank it names, and for counted rows what is held against what is needed.</summary>
public sealed record ReadyRow(
    ReadyRowKind Kind, bool Met, string Skill, int Rank, HullFamily Family, int Tier,
    long Have = 0, long Need = 0, string Faction = "");

/// <summary>
/// A pilot's hull training and papers: training xp per hull family (a tier is trained once the
/// family's xp reaches <see cref="Needed"/>), the capital papers each faction has granted, its
/// flag, and when the pilot first flew a tier-4 hull of the faction. Saved as rows
/// (<c>training:</c>, <c>papers:</c>, <c>flown:</c>) beside the skill rows.
/// </summary>
public sealed class HullTraining
{
    /// <summary>The training xp of tier one; each tier above asks three times the one before.</summary>
    public const long FirstTierXp = 1000;
    public const int MaxTier = 6;

    /// <summary>The factions with no capital service of their own: logistics lines only.</summary>
    public static readonly IReadOnlySet<string> LogisticsFactions = new HashSet<string>(StringComparer.Ordinal) { "rebel" };

    private readonly Dictionary<HullFamily, long> _xp = [];
    private readonly Dictionary<(string Faction, int Tier), long> _papers = [];
    private readonly Dictionary<string, long> _flags = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _flown = new(StringComparer.Ordinal);

    /// <summary>The family xp a tier's training asks, all told.</summary>
    public static long Needed(int tier)
    {
        long need = FirstTierXp;
        // Each tier triples the one before: 1000, 3000, 9000, and so on up to 243,000 at tier 6.
        // Tiers below 1 ask 1000, and tiers above 6 ask the tier 6 amount.
        for (int t = 1; t < Math.Clamp(tier, 1, MaxTier); t++) need *= 3;
        return need;
    }

    /// <summary>The family's xp counted toward a tier: capped at what the tier asks.</summary>
    public long Xp(HullFamily family, int tier) => Math.Min(_xp.GetValueOrDefault(family), Needed(tier));

    /// <summary>
    /// A tier of 0 or below always counts as held, with no xp needed.
    /// </summary>
    public bool Has(HullFamily family, int tier) => tier <= 0 || _xp.GetValueOrDefault(family) >= Needed(tier);

    /// <summary>Adds training xp to a family; yields each tier the award completes.</summary>
    public IReadOnlyList<int> Award(HullFamily family, double xp)
    {
        var done = new List<int>();
        // Xp is rounded half away from zero, and a non-positive result adds nothing. One award can
        // complete several tiers at once.
        long add = (long)Math.Round(xp, MidpointRounding.AwayFromZero);
        if (add <= 0) return done;
        long before = _xp.GetValueOrDefault(family);
        long after = before + add;
        _xp[family] = after;
        for (int tier = 1; tier <= MaxTier; tier++)
            if (before < Needed(tier) && after >= Needed(tier)) done.Add(tier);
        return done;
    }

    public bool LogisticsOnly(string faction) => LogisticsFactions.Contains(faction);

    public bool HasGrantedPapers(string faction, int tier) => _papers.ContainsKey((faction, tier));

    /// <summary>When a faction issued the papers of a tier (unix seconds); 0 when it has not.</summary>
    public long PapersIssued(string faction, int tier) => _papers.GetValueOrDefault((faction, tier));

    /// <summary>
    /// Times are stored as at least 1, because PapersIssued reads 0 as not issued.
    /// </summary>
    public void GrantPapers(string faction, int tier, long seconds) => _papers[(faction, tier)] = Math.Max(1, seconds);

    public bool HasFlag(string faction) => _flags.ContainsKey(faction);

    public void GrantFlag(string faction, long seconds) => _flags[faction] = Math.Max(1, seconds);

    /// <summary>When the pilot first flew a tier-4 hull of the faction (unix seconds); 0 when never.</summary>
    public long T4FirstFlown(string faction) => _flown.GetValueOrDefault(faction);

    /// <summary>The saved rows: id, rank and xp (or seconds).</summary>
    public IEnumerable<(string Id, int Rank, long Xp)> Rows()
    {
        foreach (var (family, xp) in _xp.OrderBy(p => p.Key))
            yield return ("training:" + family, TierOf(xp), xp);
        // Ordinal sorting makes the rows come out in the same order every time.
        foreach (var ((faction, tier), at) in _papers.OrderBy(p => p.Key.Faction, StringComparer.Ordinal).ThenBy(p => p.Key.Tier))
            yield return ("papers:" + faction, tier, at);
        // Flags share the papers: prefix and carry rank 0, and Restore reads rank 0 back as a
        // flag. Papers granted at tier 0 would restore as a flag too.
        foreach (var (faction, at) in _flags.OrderBy(p => p.Key, StringComparer.Ordinal))
            yield return ("papers:" + faction, 0, at);
        // Flown rows always carry rank 4, and Restore ignores that rank.
        foreach (var (faction, at) in _flown.OrderBy(p => p.Key, StringComparer.Ordinal))
            yield return ("flown:" + faction, 4, at);
    }

    /// <summary>Reads one saved row back; an id this record does not write is ignored.</summary>
    public void Restore(string id, int rank, long xp)
    {
        // The id splits at its first colon, so a key may itself contain colons. An id with no
        // prefix is skipped.
        int colon = id.IndexOf(':');
        if (colon <= 0) return;
        string key = id[(colon + 1)..];
        switch (id[..colon])
        {
            // An unknown family name is skipped, and negative xp restores as 0.
            case "training" when Enum.TryParse<HullFamily>(key, out var family):
                _xp[family] = Math.Max(0, xp);
                break;
            case "papers" when rank == 0:
                _flags[key] = xp;
                break;
            case "papers":
                _papers[(key, rank)] = xp;
                break;
            case "flown":
                _flown[key] = xp;
                break;
        }
    }

    private static int TierOf(long xp)
    {
        // Returns the highest tier whose total is met, from 0 through 6.
        int tier = 0;
        while (tier < MaxTier && xp >= Needed(tier + 1)) tier++;
        return tier;
    }

    /// <summary>
    /// Only ids and ranks are written; xp and times are left out.
    /// </summary>
    public override string ToString() =>
        string.Join(";", Rows().Select(r => r.Id + "|" + r.Rank.ToString(CultureInfo.InvariantCulture)));
}
