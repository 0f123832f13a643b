using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.World;

namespace So.Sim.History;

/// <summary>The rhizogenic language forest's parameters and determinisms (doc/02 "Rhizogenic language",
/// doc/05). Similarity decays by exp(-t/3000 yr); every culture family with an old enough split speaks from a
/// proto-language, and an Elder civilisation's prototongue dates from its rise. Pure: the same numbers on
/// every machine, nothing beyond the inputs.</summary>
public static class Tongues
{
    /// <summary>doc/02: similarity = exp(-t/3000 yr).</summary>
    public const int HalfScale = 3000;
    /// <summary>A family's proto-language exists only where its oldest split is older than this: 6000 yr gives
    /// a phonetic similarity of exp(-2) = 0.135 - below the 0.30 understand threshold (doc/09).</summary>
    public const int ProtoAge = 6_000;
    public const int DriftYears = 500;
    public const int SisterYears = 2_000;
    public const int RelativeYears = 10_000;
    public const int DistantYears = 30_000;
    /// <summary>A language with this many non-dialect children takes no dialect (bounds the forest, doc/05
    /// edge policy).</summary>
    public const int MaxChildren = 3;
    /// <summary>outpost: a cultural word outranks a first-contact word from this many cultural jumps on - the
    /// line of sight in systems, since jumps are the only substrate metre (doc/03).</summary>
    public const int OutpostJumps = 6;
    public const int PidginYears = 500;
    public const int LoanYears = 300;
    // Graph edge weights: years scaled into [0.30, 0.50] so the Dijkstra ordering is deterministic and
    // unambiguous (doc/09 shortest path by weight).
    public const double EdgeMin = 0.3;
    public const double EdgeMax = 0.5;

    /// <summary>exp(-1).</summary>
    private const double InverseE = 0.36787944117144233;

    /// <summary>Similarity at an absolute age. Closed form exp(-t/3000) via the series of exp(-f) for the
    /// fractional part, multiplied by 1/e once per whole 3000 years - a fixed computation, unlike Math.Exp's
    /// vendor approximation (doc/06); zero from 42000 years on.</summary>
    public static double Similarity(int years)
    {
        // Zero or negative ages give full similarity.
        if (years <= 0) return 1;
        double t = years / (double)HalfScale;
        int whole = (int)t;
        // At 14 whole periods (42000 yr), exp(-14) is about 8e-7 and is returned as exactly 0.
        if (whole >= 14) return 0;
        double f = t - whole, term = 1, sum = 1;
        // With f in [0, 1), twelve terms leave an error below 1/13!, which is about 1.6e-10.
        for (int k = 1; k <= 12; k++) { term = term * -f / k; sum += term; }
        // For example, 4500 yr gives t = 1.5: exp(-0.5) = 0.6065, times 1/e once, gives 0.2231.
        for (int i = 0; i < whole; i++) sum *= InverseE;
        return sum;
    }

    /// <summary>
    /// The lower bounds are inclusive: exactly 2000 yr is Sister and exactly 10000 yr is Branch.
    /// </summary>
    public static LanguageRelation Relation(int splitYearsAgo) => splitYearsAgo < SisterYears ? LanguageRelation.Dialect
        : splitYearsAgo < RelativeYears ? LanguageRelation.Sister
        : splitYearsAgo < DistantYears ? LanguageRelation.Branch : LanguageRelation.Distant;

    /// <summary>An edge's weight: the years scaled into [EdgeMin, EdgeMax], capped at 3000 years, rounded
    /// to three decimals.</summary>
    public static double EdgeWeight(int years)
    {
        // For example, 1500 yr gives c = 0.5 and a weight of 0.4. From 3000 yr on the weight is
        // 0.5, and negative ages give 0.3.
        double c = years / (double)HalfScale;
        if (c > 1) c = 1;
        if (c < 0) c = 0;
        return Math.Round(EdgeMin + (EdgeMax - EdgeMin) * c, 3);
    }

    /// <summary>Stitch the forest from the finished record and the decided trade-partner years: a proto
    /// language per genesis family whose oldest split is older than ProtoAge, each native with its parent edge
    /// and the similarity at split time (doc/05), dialect languages, each Elder civilisation's prototongue with
    /// its megasite home, pidgins (sustained trade across families) and loans (conquest across families).</summary>
    public static void Build(HistoryRecord record, IReadOnlyDictionary<(int, int), int> tradeYears)
    {
        // Build rebuilds languages and edges from scratch, so calling it again replaces rather
        // than appends.
        record.Languages.Clear();
        foreach (var e in record.Elders) e.LanguageBase = HistoryLanguage.Bases(record.Species.Count).Item2;

        record.LanguageEdges.Clear();
        // The natives by species id, for the pidgin and loan edges below.
        var native = new Dictionary<int, HistoryLanguage>();
        var proto = new Dictionary<uint, HistoryLanguage>();
        foreach (var fam in record.Species.GroupBy(s => s.Family).OrderBy(g => g.Key))
        {
            var fam_species = fam.OrderBy(s => s.Id).ToList();
            // A family with no descended member gets 0 here and is skipped below.
            int anchorYears = fam_species.Where(s => s.Parent > 0).Select(s => SplitAge(record, s)).DefaultIfEmpty(0).Max();
            // Both conditions are needed: at least two peoples, and an oldest split strictly above
            // 6000 yr.
            if (fam_species.Count < 2 || anchorYears <= ProtoAge) continue;               // no internal split - the people is its own language
            // The root is the member with a negative Parent, or else the lowest id.
            var root = fam_species.FirstOrDefault(s => s.Parent < 0) ?? fam_species[0];
            // The home site prefers a city, then an archive vault, then a ruin, with the lowest id
            // on ties. With no such site it is -1.
            var site = record.Sites
                .Where(p => p.Species == root.Id && p.Kind is SiteKind.CityProper or SiteKind.ArchiveVault or SiteKind.Ruin)
                .OrderBy(p => p.Kind == SiteKind.CityProper ? 0 : p.Kind == SiteKind.ArchiveVault ? 1 : 2).ThenBy(p => p.Id).FirstOrDefault();
            proto[fam.Key] = new HistoryLanguage
            {
                Id = HistoryLanguage.Bases(record.Species.Count).Item1 + fam.Key, Kind = LanguageKind.Proto, Family = fam.Key,
                SplitYearsAgo = Math.Max(anchorYears, root.FoundedYearsAgo),
                Extinct = true, Site = site?.Id ?? -1 };
        }
        foreach (var s in record.Species)
        {
            var lang = new HistoryLanguage { Id = s.Language, Kind = LanguageKind.Native, Family = s.Family, Species = s.Id,
                Extinct = s.Status == SpeciesStatus.Extinct };
            // A parent id that resolves to no species falls through to the family proto, and then
            // to no parent at all.
            if (s.Parent > 0 && record.SpeciesOf(s.Parent) is { } root_of_family)
            {
                lang.Parent = root_of_family.Language;
                lang.SplitYearsAgo = SplitAge(record, s);
                // Anchored peoples keep their stored similarity. The others use the computed
                // decay.
                lang.Similarity = s.Anchored ? s.ToProto : Similarity(lang.SplitYearsAgo);
            }
            else if (proto.TryGetValue(s.Family, out var protoLang))
            {
                lang.Parent = protoLang.Id;
                lang.SplitYearsAgo = protoLang.SplitYearsAgo;
                lang.Similarity = s.ToProto;
            }
            native[s.Id] = lang;
            record.Languages.Add(lang);
        }
        foreach (var p in proto.Values.OrderBy(p => p.Id)) record.Languages.Add(p);
        // Dialects: read after the natives and proto-languages are in, since they count a language's children.
        foreach (var d in Dialects(record).ToList()) record.Languages.Add(d);
        foreach (var e in record.Elders)
            record.Languages.Add(new HistoryLanguage { Id = e.Language, Kind = LanguageKind.ElderProto, Family = e.Language, Elder = e.Id,
                SplitYearsAgo = e.RoseYearsAgo, Extinct = true, Site = e.Megasites.Length > 0 ? e.Megasites[0] : -1 });

        // ---- edges from the decided years ----
        // Pidgin: trade partners in different families, whose sustained corridor lasted at least PidginYears.
        foreach (var ((hi, lo), years) in tradeYears.OrderBy(k => k.Key))
        {
            if (years < PidginYears) continue;
            if (!native.TryGetValue(hi, out var a) || !native.TryGetValue(lo, out var b) || a.Family == b.Family) continue;
            record.LanguageEdges.Add(new HistoryLanguageEdge { A = a.Id, B = b.Id, Link = LanguageLink.Pidgin,
                Weight = EdgeWeight(years), Years = years });
        }
        // Loan: a conquest (Subjugation or War) over a people speaking another family's tongue, counted up to
        // the ruler's fall where the ruler is extinct.
        foreach (var e in record.Events)
        {
            if (e.Kind is not (EventKind.Subjugation or EventKind.War)) continue;
            if (e.A < 1 || e.B < 1) continue;
            if (!native.TryGetValue(e.A, out var ruler) || !native.TryGetValue(e.B, out var ruled) || ruler.Family == ruled.Family) continue;
            var rulerSpecies = record.SpeciesOf(e.A);
            // For example, a conquest 2000 yr ago by a ruler that fell 1500 yr ago counts 500 yr
            // and passes LoanYears. A living ruler counts the full YearsAgo.
            int rulerFellAt = rulerSpecies is { Status: SpeciesStatus.Extinct } ? rulerSpecies.FellYearsAgo : 0;
            int years = e.YearsAgo - rulerFellAt;
            if (years < LoanYears) continue;
            // One loan edge per (ruled, ruler) pair. The first qualifying event in record order
            // sets its weight.
            if (record.LanguageEdges.Any(x => x.Link == LanguageLink.Loan && x.A == ruled.Id && x.B == ruler.Id)) continue;
            record.LanguageEdges.Add(new HistoryLanguageEdge { A = ruled.Id, B = ruler.Id, Link = LanguageLink.Loan,
                Weight = EdgeWeight(years), Years = years });
        }
    }

    /// <summary>The dialects of the record's unanchored spacefaring peoples: seeded from the culture, about one
    /// in four, each on one of the people's sphere worlds other than its home.</summary>
    public static IEnumerable<HistoryLanguage> Dialects(HistoryRecord record)
    {
        foreach (var s in record.Species.OrderBy(x => x.Id))
        {
            if (s.Anchored || !s.Spacefaring) continue;
            var spheres = s.Sphere.Where(x => x != s.Home).OrderBy(x => x).ToList();
            if (spheres.Count == 0) continue;
            // No dialect for a language that already has MaxChildren non-dialect children.
            if (record.Languages.Count(l => l.Parent == s.Language && l.Kind != LanguageKind.Dialect) >= MaxChildren) continue;
            // Seeded only from the culture seed and the people's id, so the same people always
            // draws the same dialect.
            var it = new SplitMix(SplitMix.Mix(s.CultureSeed, 0xD1A1EC7ul, (ulong)s.Id));
            if (it.Next() % 4 != 0) continue;
            // The age falls in [150, 480] yr inclusive. Similarity runs from exp(-0.05) = 0.951
            // down to exp(-0.16) = 0.852, just above DialectFloor.
            int age = DialectMinYears + (int)(it.Next() % (DialectMaxYears - DialectMinYears + 1));
            // At most one dialect per people, with id 1,000,000 plus the species id.
            yield return new HistoryLanguage { Id = (uint)(1_000_000 + s.Id), Kind = LanguageKind.Dialect, Family = s.Family,
                Species = s.Id, Parent = s.Language, SplitYearsAgo = age, Similarity = Math.Round(Similarity(age), 3),
                Home = spheres[(int)(it.Next() % (ulong)spheres.Count)] };
        }
    }

    /// <summary>A native's split age: its own founding descent off the parent culture (doc/02 the forest).</summary>
    private static int SplitAge(HistoryRecord record, HistorySpecies s) => s.Parent <= 0 ? 0 : s.FoundedYearsAgo;

    public const int DialectShare = 4, DialectMinYears = 150, DialectMaxYears = 480;
    /// <summary>The dialect floor: roughly 85% mutual intelligibility, small enough to stay inside band one -
    /// "stable enough for a short incomprehension sequence".</summary>
    public const double DialectFloor = 0.85;
}
