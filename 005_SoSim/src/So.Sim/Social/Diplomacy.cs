namespace So.Sim.Social;
/// Diplomacy layer H (12b): a pact between an empire and another empire's crown, or the
/// Peoples. Tribute is the only consideration that moves money, and only when both sides signed (P1).
public sealed class Pact
{
    public Guid Id { get; set; }
    public PactParty Party { get; set; }
    public Guid With { get; set; }      // alliance id, or the Peoples' instance
    public string WithTag { get; set; } = "";
    public string People { get; set; } = "";   // preset key when Party == Peoples
    public PactTerms Terms { get; set; }
    public bool WePay { get; set; }            // tribute direction: we pay, or we're paid
    public double TributeRate { get; set; }    // of income, per UTC day
    public bool Pending { get; set; }
    public bool OfferedByUs { get; set; }
    public DateTimeOffset Since { get; set; }
    public bool Active => !Pending;
    public bool Has(PactTerms t) => Active && (Terms & t) == t;
}

public static class PactLaw
{
    public static string Check(PactTerms terms, double rate, EmpireRules r)
    {
        // Rejects an empty set and any bit outside All.
        if (terms == PactTerms.None || terms != (terms & PactTerms.All)) return "a pact needs at least one known term";
        // The negated test also fails NaN. The 1e-9 slack lets a rate equal to the cap pass
        // despite rounding.
        if ((terms & PactTerms.Tribute) != 0 && !(rate > 0 && rate <= r.TributeCap + 1e-9)) return $"tribute must be above 0 and at most {r.TributeCap:P0}";
        // Without the tribute term the rate must be exactly zero.
        if ((terms & PactTerms.Tribute) == 0 && rate != 0) return "a rate needs the tribute term";
        return "";
    }

    /// The daily payment this pact calls for: floored, never more than the payer's fund holds.
    public static long Tribute(long income, double rate, long fund, EmpireRules r)
        => income > 0 && fund > 0 && rate > 0 ? Math.Min(fund, (long)Math.Floor(income * Math.Min(rate, r.TributeCap) + 1e-9)) : 0;

    /// Lapsed offers free the seat for a new one (same lazy discipline as crown pledges).
    public static bool Lapsed(Pact p, DateTimeOffset now, EmpireRules r) => p.Pending && now - p.Since > TimeSpan.FromDays(r.PactOfferDays);

    public static string PeopleRefusal(bool strategicLayerOn) => strategicLayerOn
        ? "pacts with the peoples arrive with the empire as a civ (E6)"
        : "the peoples hear no envoys while the living galaxy sleeps";

    /// "tribute 10% paid, non-aggression" — stable order so a terms change is one glance.
    public static string Words(PactTerms t, double rate, bool wePay)
    {
        var parts = new List<string>();
        if ((t & PactTerms.Tribute) != 0) parts.Add($"tribute {rate:P0} {(wePay ? "paid" : "received")}");
        if ((t & PactTerms.NonAggression) != 0) parts.Add("non-aggression");
        if ((t & PactTerms.Access) != 0) parts.Add("access");
        if ((t & PactTerms.Standing) != 0) parts.Add("standing");
        return string.Join(", ", parts);
    }

    /// Reads terms separated by ',' or '+'; an unknown word marks the result as unknown.
    public static PactTerms Parse(string text)
    {
        var t = PactTerms.None;
        // Matching is case-insensitive and empty pieces are skipped, so empty text yields None.
        foreach (var w in text.Split([',', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            t |= w.ToLowerInvariant() switch
            {
                "tribute" => PactTerms.Tribute, "na" or "nonaggression" or "non-aggression" or "peace" => PactTerms.NonAggression,
                "access" => PactTerms.Access, "standing" => PactTerms.Standing, "all" => PactTerms.All, _ => PactTerms.Unknown,
            };
        // Known and unknown bits can come back together, and Check turns away any bit outside All.
        return t;
    }
}
