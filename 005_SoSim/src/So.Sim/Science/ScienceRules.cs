using So.Sim.Skills;
using So.Sim.Survey;

namespace So.Sim.Science;

/// <summary>Every Science lever and the numbers that govern them.</summary>
public static class ScienceRules
{
    /// <summary>The Field family: sampling technique and what an instrument does for it.</summary>
    public const string FieldSampling = "science.field_sampling";

    /// <summary>The Preservation family: grading forgone, held grade, holding.</summary>
    public const string Preservation = "science.preservation";

    /// <summary>Sampling of biomes.</summary>
    public const string BiomeSampling = "science.biome_sampling";

    /// <summary>Sampling of creatures.</summary>
    public const string CreatureSampling = "science.creature_sampling";

    /// <summary>Sampling inside phenomena.</summary>
    public const string PhenomenonSampling = "science.phenomenon_sampling";

    /// <summary>Sampling of residues.</summary>
    public const string ResidueSampling = "science.residue_sampling";

    /// <summary>Sampling of deep, extreme subjects.</summary>
    public const string DeepField = "science.deep_field";

    /// <summary>The Bench family: turning samples into data.</summary>
    public const string BenchAnalysis = "science.bench_analysis";

    /// <summary>The Cataloguing skill.</summary>
    public const string Cataloguing = "science.cataloguing";

    /// <summary>Shipboard Lab: the bench taken along.</summary>
    public const string ShipboardLab = "science.shipboard_lab";

    /// <summary>The Data brokering skill.</summary>
    public const string DataBrokering = "science.data_brokering";

    /// <summary>The Station-research family: taking living work and placed grants.</summary>
    public const string StationContracts = "science.station_contracts";

    /// <summary>The applied-research family: turning one commodity's subjects into a product family.</summary>
    public const string AppliedResearch = "science.applied_research";

    /// <summary>The Relic access family: relic sites surface cells by cause.</summary>
    public const string RuinSurvey = "survey.ruin_survey";

    /// <summary>The Inference family: unattained subject classes shown before proof.</summary>
    public const string ExoticTheory = "science.exotic_theory";

    /// <summary>Analysis of relics.</summary>
    public const string RelicAnalysis = "science.relic_analysis";

    /// <summary>Study of dead biology.</summary>
    public const string DeadBiology = "science.dead_biology";

    /// <summary>Study of ancient machines.</summary>
    public const string AncientMachines = "science.ancient_machines";

    /// <summary>Study of exotic matter.</summary>
    public const string ExoticMatter = "science.exotic_matter";

    /// <summary>The unified theory capstone.</summary>
    public const string UnifiedTheory = "science.unified_theory";

    /// <summary>Capture and keeping of specimens.</summary>
    public const string SpecimenCapture = "science.specimen_capture";

    /// <summary>The Science worlds skill.</summary>
    public const string ScienceWorlds = "science.science_worlds";

    /// <summary>The subject kind of a live specimen.</summary>
    public const string SpecimenKind = "specimen";

    /// <summary>Mark of a cell's attained grade for one subject.</summary>
    public const string CataloguePrefix = "catalogue:";

    /// <summary>Extra data share from analysing a phenomenon's subject with its analysis cell.</summary>
    public const double AnalysisBonus = 0.15;

    /// <summary>Analysis of nebula-dust phenomena.</summary>
    public const string NebulaAnalysis = "survey.nebula_analysis";

    /// <summary>Analysis of gravitational phenomena.</summary>
    public const string GravitationalAnalysis = "survey.gravitational_analysis";

    /// <summary>Analysis of stellar and remnant phenomena.</summary>
    public const string StellarAnalysis = "survey.stellar_analysis";

    /// <summary>The catalogue key of one subject.</summary>
    public static string CatalogueKey(string subject) => CataloguePrefix + subject;

    /// <summary>Seconds a sample takes, by skill, hazard and extremity.</summary>
    public static double SampleSeconds(ScienceNumbers n, SkillSet set, bool insideHazard, bool extreme = false)
    {
        // Field rank 2 swaps in the skilled base time. The hazard and deep-field cuts multiply
        // together, so both together leave 0.8 × 0.8 = 0.64 of the base.
        double s = set.LiveRank(FieldSampling) >= 2 ? n.SampleSecondsSkilled : n.SampleSeconds;
        if (insideHazard && set.LiveRank("science.phenomenon_sampling") >= 2)
            s *= 0.8;
        if (extreme && set.LiveRank("science.deep_field") >= 2)
            s *= 0.8;
        return s;
    }

    /// <summary>Samples of one subject the player may take from one object.</summary>
    public static int SamplesPerObject(SkillSet set) =>
        set.LiveRank(FieldSampling) >= 3 ? 2 : 1;

    /// <summary>Whether the player's skills leave a subject sampleable, and why not.</summary>
    public static SampleRefusal CanSample(ScienceCatalog c, SampleSubject s, SkillSet set)
    {
        // The checks run in a fixed order and only the first failure is reported: field skill,
        // deep field, relic access, the Needs code, then the cell rank.
        if (set.LiveRank(FieldSampling) < 1) return SampleRefusal.NoSkill;
        if (s.Deep && set.LiveRank("science.deep_field") < 1) return SampleRefusal.Extreme;
        if (s.Kind == "relic" && set.LiveRank(RuinSurvey) < 1)
            return SampleRefusal.NeedsRuinSurvey;
        // A missing Needs code is reported as NeedsCell, the same refusal as a short cell rank.
        if (NeedsMissing(s, set) is not null) return SampleRefusal.NeedsCell;
        string cell = c.KindOf(s)?.Cell ?? "";
        // A ranked subject whose kind has no cell can never be sampled. Rank 0 subjects skip the
        // cell check entirely.
        if (s.Rank > 0 && (cell.Length == 0 || set.LiveRank(cell) < s.Rank))
            return SampleRefusal.NeedsCell;
        return SampleRefusal.None;
    }

    /// <summary>The Needs code the player still lacks, or null when they may sample it.</summary>
    public static string? NeedsMissing(SampleSubject s, SkillSet set)
    {
        var parts = s.Needs.Split(':');
        // Only a "code:rank" shape with an integer rank is a requirement. Any other shape counts
        // as none, so the subject is not refused here.
        if (parts.Length != 2 || !int.TryParse(parts[1], out int rank)) return null;
        return set.LiveRank(parts[0]) < rank ? s.Needs : null;
    }

    /// <summary>The literal "cell:rank" a subject demands.</summary>
    public static string NeedText(ScienceCatalog c, SampleSubject s, SkillSet set)
    {
        // An unmet Needs code wins. Otherwise the cell text prints with a blank name when the kind
        // has no cell.
        return NeedsMissing(s, set) ?? $"{c.KindOf(s)?.Cell}:{s.Rank}";
    }

    /// <summary>
    /// Whether the console's subject lists or world hint should show a subject's
    /// class. Exotic, relic, dead-biology and machine classes need the inference cell.
    /// </summary>
    public static bool ClassShown(SampleSubject s, SkillSet? set) => s.Kind switch
    {
        "exotic" or "relic" or "dead_biology" or "machine" => (set?.LiveRank(ExoticTheory)
            ?? 0) >= 1,
        _ => true,
    };

    /// <summary>A real sample's data-unit yield: units x tier x grade factor + exotic bonuses.</summary>
    /// <param name="set">The sampler's skills (null for rules-only callers).</param>
    public static double DataYield(ScienceCatalog c, SampleSubject s, SampleGrade g, SkillSet? set)
    {
        double raw = DataUnits(c, s, g, set);
        // Rules-only callers get the plain unit count, with no bonus and no rounding.
        if (set is null) return raw;
        ExoticNumbers x = c.Exotic;
        double bonus = 0;
        bool exotic = s.Kind is "exotic" or "relic" or "machine";
        if (exotic && set.LiveRank(ExoticTheory) >= 2) bonus += x.ExoticTheoryBonus;
        if (s.Kind == "exotic" && set.LiveRank("science.exotic_matter") >= 1) bonus += x.ExoticMatterBonus;
        if (exotic && set.LiveRank("science.unified_theory") >= 1) bonus += x.UnifiedBonus;
        bonus += PhenomenonAnalysisBonus(s, set);
        // The specimen factor scales the raw units before the bonus. The bonuses add first and
        // then multiply once: 0.10 + 0.15 gives raw × 1.25, rounded to two places.
        if (s.Kind == "specimen" && set.LiveRank("science.specimen_capture") >= 3) raw *= x.SpecimenFactor;
        return Math.Round(raw * (1 + bonus), 2);
    }

    /// <summary>The extra share a phenomenon's subject yields to a player holding that phenomenon's analysis cell.</summary>
    public static double PhenomenonAnalysisBonus(SampleSubject s, SkillSet set)
    {
        const string prefix = "phenomenon:";
        // Only sources of the form "phenomenon:<id>" qualify. The id after the prefix picks the
        // category, and Stellar and Remnant share one cell.
        if (!s.Source.StartsWith(prefix, StringComparison.Ordinal)) return 0;
        string? cell = PhenomenonKnowledge.CategoryOf(s.Source[prefix.Length..]) switch
        {
            ScanCategory.NebulaDust => NebulaAnalysis,
            ScanCategory.Gravitational => GravitationalAnalysis,
            ScanCategory.Stellar or ScanCategory.Remnant => StellarAnalysis,
            _ => null,
        };
        // The bonus needs rank 2 in the matching cell and is a flat AnalysisBonus, not scaled by
        // rank.
        return cell is null || set.LiveRank(cell) < 2 ? 0 : AnalysisBonus;
    }

    /// <summary>Hours a specimen lasts, open or in a pod.</summary>
    public static double SpecimenLossHours(ExoticNumbers x, SkillSet? set, bool inPod) =>
        !inPod ? x.SpecimenOpenHours
            : x.SpecimenPodHours * ((set?.LiveRank(SpecimenCapture) ?? 0) >= 2 ? 2 : 1);

    /// <summary>The player's rank in a subject's cell, zero where it has none.</summary>
    public static int CellRank(ScienceCatalog c, SampleSubject s, SkillSet set)
    {
        string? cell = c.KindOf(s)?.Cell;
        return string.IsNullOrEmpty(cell) ? 0 : set.LiveRank(cell);
    }

    /// <summary>The best grade the player may reach on a subject.</summary>
    public static SampleGrade Cap(ScienceCatalog c, SampleSubject s, SkillSet set)
    {
        string? cell = c.KindOf(s)?.Cell;
        // A subject without a cell can reach A. With a cell, rank 0 caps it at B.
        return string.IsNullOrEmpty(cell) || CellRank(c, s, set) >= 1 ? SampleGrade.A : SampleGrade.B;
    }

    /// <summary>The grade a sample rolls, bumped by field skill and capped by cell.</summary>
    public static SampleGrade Grade(ScienceCatalog c, SampleSubject s, SkillSet set, double roll, double bump)
    {
        ScienceNumbers n = c.Rules;
        int rank = CellRank(c, s, set);
        double a = n.BaseA + n.CellA * rank;
        double b = rank > 0 ? n.UncappedB : n.BaseB;
        // Rolls fall into bands: below a is A, below a + b is B, else C. With a = 0.3 and b = 0.4,
        // a roll of 0.5 gives B.
        SampleGrade grade = roll < a ? SampleGrade.A : roll < a + b ? SampleGrade.B : SampleGrade.C;
        // The bump needs field rank 3 and lifts a grade by one step. The cap is applied after it,
        // so the bump never passes the cap.
        if (set.LiveRank(FieldSampling) >= 3 && bump < 0.1 && grade < SampleGrade.A)
            grade++;
        SampleGrade cap = Cap(c, s, set);
        return grade <= cap ? grade : cap;
    }

    /// <summary>Data units one sample is worth by grade and tier.</summary>
    public static int DataUnits(ScienceCatalog c, SampleSubject s, SampleGrade g, SkillSet? set)
    {
        int[] tiers = c.Rules.TierUnits;
        // Tiers outside the table are clamped to its first or last entry.
        int units = c.Rules.UnitsOf(g) * tiers[Math.Clamp(s.Tier, 0, tiers.Length - 1)];
        // Bench rank 3 adds one unit to A grades only.
        if (g == SampleGrade.A && set is not null && set.LiveRank(BenchAnalysis) >= 3)
            units++;
        return units;
    }

    /// <summary>The data-unit item one subject's analysis yields, the first-of-kind item for a first.</summary>
    public static string? DataItem(ScienceCatalog c, SampleSubject s, bool firstOfKind)
    {
        DataDomain? d = c.DomainOf(s);
        if (d == null) return null;
        if (!firstOfKind) return d.Item;
        return d.First;
    }

    /// <summary>Seconds a batch of samples of one subject takes at the bench.</summary>
    /// <param name="labSize">The carried lab's size class (0 = none).</param>
    public static long BenchSeconds(ScienceCatalog c, SampleSubject s, int count, SkillSet? set, int labSize = 0)
    {
        ScienceNumbers n = c.Rules;
        // A negative tier counts as 0 and a count below 1 counts as 1. Tier 2 with 3 samples costs
        // 3 × 3 = 9 bench-minute units.
        double minutes = n.BenchMinutes * (1 + Math.Max(0, s.Tier)) * Math.Max(1, count);
        if (set is not null && set.LiveRank(BenchAnalysis) >= 2)
            minutes *= 1 - n.BenchSkilledCut;
        if (labSize > 0)
            minutes /= Math.Max(0.01, n.FieldLabSpeed[Math.Clamp(labSize, 0, 3)]);
        // The epsilon stops float error from pushing an exact whole second up to the next one.
        return (long)Math.Ceiling(minutes * 60 - 1e-9);
    }

    /// <summary>The rent of a bench session, already rounded for the ledger.</summary>
    public static long BenchFee(ScienceCatalog c, long seconds) =>
        (long)Math.Round(c.Rules.BenchRentPerHour * seconds / 3600.0,
            MidpointRounding.AwayFromZero);

    /// <summary>The cases a field lab adds to the cargo, by sizes used.</summary>
    public static int FieldLabSlots(ScienceCatalog c, int labSize, SkillSet set)
    {
        // The slots follow the smaller of the carried lab size and the ShipboardLab rank.
        int used = Math.Min(labSize, set.LiveRank(ShipboardLab));
        return used <= 0 ? 0 : c.Rules.FieldLabSlots[Math.Clamp(used, 0, 3)];
    }

    /// <summary>The lab size the player can carry, capped by skill.</summary>
    public static int UsableLab(int labSize, SkillSet set) =>
        Math.Min(labSize, set.LiveRank(ShipboardLab));

    /// <summary>Hours a sample's grade lasts under cabin day/night warmth and skill.</summary>
    public static double GradeLossHours(ScienceNumbers n, SkillSet set, bool cold)
    {
        double cabin = n.GradeLossHours * (cold ? n.ColdFactor : 1);
        int rank = set?.LiveRank(Preservation) ?? 0;
        // Preservation rank 1 or 2 doubles the hours and rank 3 quadruples them.
        double held = cabin * (rank >= 3 ? 4 : rank >= 1 ? 2 : 1);
        double rate = set?.Stat("perish_rate") ?? 0;
        // A perish_rate of 0.25 divides by 1.25. The floor of 0.1 caps the gain at 10x for rates
        // of -0.9 or less.
        return held / Math.Max(0.1, 1 + rate);
    }

    /// <summary>Specimen cases a set affords; zero below Preservation rank 2.</summary>
    public static int CaseSlots(ScienceNumbers n, SkillSet? set, bool coldPod)
    {
        int rank = set?.LiveRank(Preservation) ?? 0;
        if (rank < 2) return 0;
        return coldPod ? n.CaseSlots[Math.Clamp(rank, 0, 3)] : n.PocketCaseSlots;
    }

    /// <summary>One grade worse, or null at C — unsampled work is not a sample.</summary>
    public static SampleGrade? Lower(SampleGrade g) =>
        g == SampleGrade.C ? null : (SampleGrade)((byte)g - 1);

    /// <summary>The grade one turn's exposure costs each conserved sample, in units held.</summary>
    /// <remarks>
    /// The caller supplies the exposed and needed hours each sample accrued this turn.
    /// <paramref name="acc"/> carries the remainders between turns; items are visited in
    /// ordinal key order.
    /// </remarks>
    public static List<(string Location, string Lost, double Units)> GradeLoss(
        ScienceCatalog c, IReadOnlyDictionary<string, double> units, IDictionary<string, double> acc,
        double hours, Func<string, IReadOnlyList<(double Exposed, double Need)>> exposed)
    {
        var lost = new List<(string Location, string Lost, double Units)>();
        // Ordinal key order keeps the loss list and the remainder updates deterministic.
        foreach ((string item, double have) in units.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (have <= 1e-9 || c.Sample(item) is not var (s, g)) continue;
            double part = 0;
            foreach ((double ex, double need) in exposed(item))
                if (ex > 0 && need > 0) part += ex / need;
            if (part <= 0) continue;
            double total = (acc.TryGetValue(item, out double prev) ? prev : 0) + hours * part;
            double gone = 0;
            // A remainder of float dust must count as a whole unit rotting.
            while (total >= 1 - 1e-9 && have - gone > 1e-9)
            {
                double rotting = Math.Min(1, have - gone);
                gone += rotting;
                total -= 1;
            }
            // An emptied holding drops its remainder so it cannot rot stock that arrives later.
            if (have - gone <= 1e-9) total = 0;
            acc[item] = total;
            if (gone <= 1e-9) continue;
            SampleGrade? next = Lower(g);
            // At grade C the lost item is null: the units vanish instead of moving down a grade.
            lost.Add((item, next is { } ng ? ScienceCatalog.SampleItem(s.Id, ng) : null, gone));
        }
        return lost;
    }

    /// <summary>The share of recipe inputs applied research saves at a rank.</summary>
    public static double AppliedShare(int rank) => rank switch
    {
        >= 3 => 0.2,
        2 => 0.15,
        1 => 0.1,
        _ => 0,
    };

    /// <summary>
    /// The recipe's inputs with the applied-research share of each non-data input
    /// replaced by biology data units of equal value. Null when nothing applies or
    /// the data held falls short.
    /// </summary>
    public static IReadOnlyList<(string Item, double Qty)>? AppliedInputs(
        IReadOnlyList<(string Item, double Qty)> inputs, string? domain,
        int rank,
        Func<string, double> price, string? dataItem, double dataPrice, double dataHave)
    {
        double analysisShare = AppliedShare(rank);
        // Savings apply only to the biology domain, with a positive share and a positive data
        // price.
        if (analysisShare <= 0 || domain != "biology" || dataPrice <= 0) return null;
        double savedValue = 0;
        var bought = new List<(string Item, double Qty)>();
        foreach ((string item, double qty) in inputs)
        {
            // Data inputs pass through whole and are never discounted.
            if (ScienceCatalog.IsData(item))
            {
                bought.Add((item, qty));
                continue;
            }
            // The share is rounded to four places: a quantity of 3 at 0.15 saves 0.45.
            double saved = Math.Round(qty * analysisShare, 4);
            savedValue += saved * price(item);
            bought.Add((item, qty - saved));
        }
        // The delivered data is whole units rounded up: a saved value of 45 at price 20 needs 3.
        double deliver = Math.Ceiling(savedValue / dataPrice - 1e-9);
        if (deliver <= 0) return null;
        // The holding must cover both the delivered units and any of the same data item the recipe
        // already asks for.
        if (dataHave + 1e-9 < deliver + inputs.Where(i => i.Item == dataItem).Sum(i => i.Qty)) return null;
        int at = bought.FindIndex(l => l.Item == dataItem);
        // Delivered units merge into an existing line for that item rather than adding a second
        // line.
        if (at >= 0) bought[at] = (dataItem!, bought[at].Qty + deliver);
        else bought.Add((dataItem!, deliver));
        return bought;
    }

    /// <summary>A sample's share of the body's XP on the first of its subject and after it.</summary>
    /// <param name="newSubject">True for the first of that world's subject.</param>
    public static double SampleXpShare(ScienceNumbers n, bool newSubject) =>
        newSubject ? n.XpFirstSampleShare : n.XpSampleShare;
}
