/*
 * Turns a list of simulated fight results into balance checks and text reports. Evaluate filters
 * the results by fight kind, groups them and scores each group with the shared helpers WinShare,
 * Rate, Median and Exchange. It gives each group one row rated Ok, Warn or Breach. Tables reuses
 * the same helpers to print summary tables per fight kind. It then counts states per band from the
 * rows passed in, so Evaluate's output must be handed to it. Csv writes one flat line per result,
 * with the spec fields first and the outcome fields after.
 */
namespace So.Sim.Balance;

using System.Globalization;
using System.Text;

// Report-only bands over the Fight Book: warn and breach bands, never a
// failure. Nothing fails on them yet.
//
// Number notes:
// - Win shares count an unresolved duel as half a win.
public static class FightBands
{
    // ---- shapes ----------------------------------------------------------

    // Classifies a value against nested warn/breach bands.
    public static BandState Between(double v, double warnLo, double warnHi,
        double breachLo, double breachHi) =>
        v < breachLo || v > breachHi ? BandState.Breach
        : v < warnLo || v > warnHi ? BandState.Warn : BandState.Ok;

    // Warn outside 40-60%, breach outside 25-75%.
    public static BandState WinRate(double rate) =>
        Between(rate, 0.4, 0.6, 0.25, 0.75);

    /// <summary>
    /// Fraction of runs that match the predicate; for example, 3 of 4 gives 0.75. An empty
    /// collection gives 0 rather than dividing by zero, so tables print 0% for groups with no runs.
    /// </summary>
    static double Rate<T>(IReadOnlyCollection<T> runs, Func<T, bool> yes) =>
        runs.Count == 0 ? 0 : (double)runs.Count(yes) / runs.Count;

    /// <summary>
    /// Sorts a copy and takes the middle value, or the mean of the two middle values. For example,
    /// {3,1,2} gives 2 and {4,1,3,2} gives (2+3)/2 = 2.5.
    /// </summary>
    public static double Median(IEnumerable<double> values)
    {
        var a = values.OrderBy(x => x).ToArray();
        // Empty input returns -1. Tables print it as "-1s" or "-100%", and Between places it below
        // any positive breach floor.
        if (a.Length == 0) return -1;
        return a.Length % 2 == 1
            ? a[a.Length / 2]
            : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }

    /// <summary>
    /// A's share of the runs. Winner 0 scores 1, Winner 1 scores 0, and any other value scores 0.5.
    /// For example, A, B, unresolved, A gives (1+0+0.5+1)/4 = 0.625. An empty collection gives 0.
    /// </summary>
    public static double WinShare(IReadOnlyCollection<FightResult> runs) =>
        runs.Count == 0 ? 0
        : runs.Sum(r => r.Winner == 0 ? 1.0 : r.Winner == 1 ? 0.0 : 0.5) / runs.Count;

    /// <summary>
    /// Credits B lost divided by credits A lost, that is, what A killed per credit A lost. For
    /// example, B losing 4M against A losing 2M gives 2.
    /// </summary>
    public static double Exchange(IReadOnlyCollection<FightResult> runs)
    {
        var wonRing = runs.Sum(r => r.CreditsLostB);
        var lost = runs.Sum(r => r.CreditsLostA);
        // If A lost nothing, the result is 99 when B lost something and 1 when neither side lost
        // anything. The 99 always lands in Breach.
        return lost > 0 ? wonRing / lost : wonRing > 0 ? 99 : 1;
    }

    // ---- bands over the results -----------------------------------------

    public static List<BandRow> Evaluate(IReadOnlyList<FightResult> results)
    {
        var rows = new List<BandRow>();
        // Collects every band's rows into one list, in the order the blocks below run. The last
        // argument is the number of runs behind the value.
        void Add(string band, string key, double value, BandState state, string rule, int runs)
            => rows.Add(new BandRow(band, key, value, state, rule, runs));

        // Filtered once and reused by the same-class, best-answer and unresolved bands.
        var duels = results.Where(r => r.Spec.Kind == FightKind.Duel).ToList();

        // S1: same-class win shares.
        foreach (var g in duels.GroupBy(r => (r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.ClassA, r.Spec.LevelA)))
        {
            // The group key holds both peoples plus A's class and level, but no fits. Every fit
            // pairing for that matchup therefore pools into one share. For example, 0.62 rates
            // Warn and 0.2 rates Breach.
            var w = WinShare(g.ToList());
            Add("Same-class win rate",
                $"{FightBook.Name(g.Key.PeopleA)} v {FightBook.Name(g.Key.PeopleB)} {g.Key.ClassA} {g.Key.LevelA}",
                w, WinRate(w), "warn 40-60%, breach outside 25-75%", g.Count());
        }

        // S0: for each other people, its best fit against a Line fit, by class
        // and skill level.
        foreach (var cls in duels.Select(r => r.Spec.ClassA).Distinct())
            foreach (var level in new[] { SkillLevel.Low, SkillLevel.Max })
            foreach (var line in FightBook.Peoples)
            foreach (var answer in FightBook.Peoples.Where(p => p != line))
            {
                // Turns each duel around so the "answer" people is the subject. If answer is A
                // against a Line-fit B of the line people, it takes A's fit and A's score. In the
                // mirrored case it takes B's fit and flips the score. Any other duel gets a null
                // fit and is dropped. The rest are grouped by the answer's fit and averaged. Only
                // LevelA is checked against the level.
                var best = duels.Where(r => r.Spec.ClassA == cls && r.Spec.LevelA == level)
                    .Select(r => r.Spec.PeopleA == answer && r.Spec.PeopleB == line && r.Spec.FitB == Archetype.Line
                        ? (fit: (Archetype?)r.Spec.FitA, win: r.Winner == 0 ? 1.0 : r.Winner == 1 ? 0.0 : 0.5)
                        : r.Spec.PeopleB == answer && r.Spec.PeopleA == line && r.Spec.FitA == Archetype.Line
                            ? (fit: (Archetype?)r.Spec.FitB, win: r.Winner == 1 ? 1.0 : r.Winner == 0 ? 0.0 : 0.5)
                            : (fit: (Archetype?)null, win: 0.0))
                    .Where(x => x.fit != null)
                    .GroupBy(x => x.fit)
                    .Select(f => (fit: f.Key, wins: f.Average(x => x.win), n: f.Count()))
                    .ToList();
                // No duel pairs these two peoples at this class and level, so no row is added.
                if (best.Count == 0)
                    continue;
                // The fit with the highest average wins. The row reports only that fit's run
                // count. For example, 0.5 rates Warn because it is at least 0.45 and below 0.55.
                var top = best.MaxBy(f => f.wins);
                Add("Best answer", $"{FightBook.Name(answer)} against {FightBook.Name(line)} Line, {cls} {level}: {top.fit}",
                    top.wins, top.wins < 0.45 ? BandState.Breach : top.wins < 0.55 ? BandState.Warn : BandState.Ok,
                    "warn under 55%, breach under 45%", top.n);
            }

        // S5: mirror duel length over resolved fights; warn outside 10-45 s,
        // breach outside 8-75 s.
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Mirror && !r.Unresolved)
            .GroupBy(r => (r.Spec.PeopleA, r.Spec.ClassA, r.Spec.LevelA)))
        {
            // Only resolved mirror fights reach here, and groups are never empty, so the -1 case
            // never reaches Between. For example, a median of 30 s is Ok, 9 s is Warn and 7 s is
            // Breach.
            var m = Median(g.Select(r => r.FightSeconds));
            Add("Mirror duel length", $"{FightBook.Name(g.Key.PeopleA)} {g.Key.ClassA} {g.Key.LevelA}",
                m, Between(m, 10, 45, 8, 75), "warn 10-45 s, breach 8-75 s", g.Count());
        }

        // S6: long-game skill gap, same hull. Max should beat Low 70-90% of the time.
        var sg = results.Where(r => r.Spec.Kind == FightKind.Skill).ToList();
        // One share per people: A's win share across its skill-gap runs, counting unresolved runs
        // as half.
        var groups = sg.GroupBy(r => r.Spec.PeopleA)
            .Select(g => (g: g.Key, w: WinShare(g.ToList()), n: g.Count()))
            .ToList();
        foreach (var g in groups)
        {
            // The largest distance from this people's share to any people's share, including its
            // own distance of zero. For shares 0.70, 0.78 and 0.85, the middle one gets 0.08 and
            // no breach. The two ends each get 0.15 and Breach.
            var worst = groups.Max(x => Math.Abs(x.w - g.w));
            // Breach is checked first. Otherwise a share outside 0.7-0.9 warns; the bounds
            // themselves are Ok.
            Add("Max beats Low, same hull", FightBook.Name(g.g), g.w,
                worst > 0.10 ? BandState.Breach
                : g.w is < 0.7 or > 0.9 ? BandState.Warn : BandState.Ok,
                "warn outside 70-90%, breach more than 10 points from another people", g.n);
        }

        // S4: equal-credit fleets. Exchange 0.67-1.5, breach 0.5-2.
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Fleet)
            .GroupBy(r => (r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.ClassA, r.Spec.FitA)))
        {
            // The key includes A's fit but not B's fit or the fleet sizes, so those pool together.
            // Because Between uses strict comparisons, 1.5 is Ok, 1.6 is Warn and 2.1 is Breach.
            var ex = Exchange(g.ToList());
            Add("Fleet exchange at equal credits", $"{FightBook.Name(g.Key.PeopleA)} v {FightBook.Name(g.Key.PeopleB)} {g.Key.ClassA} {g.Key.FitA}",
                ex, Between(ex, 0.67, 1.5, 0.5, 2), "warn outside 0.67-1.5, breach outside 0.5-2", g.Count());
        }

        // S2: escape with no warning from a lone same-class hunter of another
        // people; the warn band depends on the runner's people.
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Escape
                    && r.Spec.Mode == EscapeMode.Cold && r.Spec.FitB == Archetype.Hunter
                    && r.Spec.ClassA == r.Spec.ClassB && r.Spec.PeopleA != r.Spec.PeopleB)
            .GroupBy(r => r.Spec.PeopleA))
        {
            // Escape rate for each runner people (A) in cold escapes from a same-class hunter of a
            // different people.
            var e = Rate(g.ToList(), r => r.Escaped);
            // The warn band is picked by the raw people key. Any key other than the two listed
            // gets 0.3-0.65, while the breach band stays fixed. For example, a "sol" rate of 0.8
            // is Warn: it is above 0.75 but not above 0.9.
            var (dx, dy) = g.Key switch { "ai" => (0.6, 0.85), "sol" => (0.4, 0.75), _ => (0.3, 0.65) };
            Add("Escape from a lone hunter (no warning)", FightBook.Name(g.Key),
                e, Between(e, dx, dy, 0.15, 0.9),
                $"warn outside {dx:P0}-{dy:P0}, breach below 15% or above 90%", g.Count());
        }
        // Unlike the lone-hunter band, this one applies no class or other-people filter. It only
        // requires cold mode and a Hunter fit on B.
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Party && r.Spec.Mode == EscapeMode.Cold
                    && r.Spec.FitB == Archetype.Hunter)
            .GroupBy(r => r.Spec.PeopleA))
        {
            // Only an upper band applies, so a low escape rate is always Ok.
            var e = Rate(g.ToList(), r => r.Escaped);
            Add("Escape from a prepared party (no warning)", FightBook.Name(g.Key), e,
                e > 0.65 ? BandState.Breach : e > 0.5 ? BandState.Warn : BandState.Ok,
                "warn above 50%, breach above 65%", g.Count());
        }

        // S3: kite finish — Standoff against Screen; warn 60%, breach 80%.
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Chase
                    && r.Spec.FitB == Archetype.Screen && r.Spec.FitA == Archetype.Standoff
                    && r.Spec.PeopleA != r.Spec.PeopleB).GroupBy(r => r.Spec.PeopleA))
        {
            // Counts only A's outright wins; unresolved runs count as losses here, unlike
            // WinShare.
            var w = Rate(g.ToList(), r => r.Winner == 0);
            Add("Kite finish against an answer fit", FightBook.Name(g.Key), w,
                w > 0.8 ? BandState.Breach : w > 0.6 ? BandState.Warn : BandState.Ok,
                "warn above 60%, breach above 80%", g.Count());
        }

        // Unresolved duels are a rate to know about, not a result; warn from 10%.
        foreach (var g in duels.GroupBy(r => r.Spec.ClassA))
        {
            // Grouped by A's class across all duels. 10% exactly warns, and 25% exactly is still
            // Warn.
            var un = Rate(g.ToList(), r => r.Unresolved);
            Add("Unresolved duels", g.Key, un, un > 0.25 ? BandState.Breach : un >= 0.1 ? BandState.Warn : BandState.Ok,
                "warn from 10%, breach above 25%", g.Count());
        }

        // S1b: cross-tier upsets. Warn from 15%, breach above 30%.
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Tier)
            .GroupBy(r => (r.Spec.PeopleA, r.Spec.ClassA, r.Spec.ClassB)))
        {
            // A's outright win rate in tier fights. 15% exactly warns, and 30% exactly is still
            // Warn.
            var w = Rate(g.ToList(), r => r.Winner == 0);
            Add("Cross-tier upset", $"{FightBook.Name(g.Key.PeopleA)} {g.Key.ClassA} over {g.Key.ClassB}", w,
                w > 0.3 ? BandState.Breach : w >= 0.15 ? BandState.Warn : BandState.Ok,
                "warn from 15%, breach above 30%", g.Count());
        }

        // A band with no matching results adds no rows.
        return rows;
    }

    // ---- the tables ------------------------------------------------------

    public static string Tables(IReadOnlyList<FightResult> results, IReadOnlyList<BandRow> bands)
    {
        var o = new StringBuilder();
        // Every table line goes through L. OutsideTable is a local function declared after the
        // return, which C# allows to be called earlier.
        void L(string s = "") => o.AppendLine(s);

        var duels = results.Where(r => r.Spec.Kind == FightKind.Duel).ToList();
        if (duels.Count > 0)
        {
            L("S1 same-class duels: A's win share (unresolved count half), median seconds from first hit to disable, % unresolved");
            // One block per ordered pair of peoples, with one table line per A class inside it.
            foreach (var g in duels.GroupBy(r => (r.Spec.PeopleA, r.Spec.PeopleB)))
            {
                L($"  {FightBook.Name(g.Key.PeopleA)} (A) v {FightBook.Name(g.Key.PeopleB)} (B)");
                L($"    {"class",-14} {"Factory low",-16} {"Factory max",-16} {"Line low",-16} {"Line max",-16} {"all fits low",-14} {"all fits max",-14}");
                foreach (var cls in g.GroupBy(r => r.Spec.ClassA))
                {
                    // Uses only runs where both sides flew the same fit at A's level. It shows A's
                    // win share and the median time over resolved runs. No runs gives "-", and
                    // all-unresolved gives "-1s".
                    string Cell(Archetype fit, SkillLevel l)
                    {
                        var runs = cls.Where(r => r.Spec.FitA == fit && r.Spec.FitB == fit && r.Spec.LevelA == l).ToList();
                        return runs.Count == 0 ? "-"
                            : $"{WinShare(runs):P0} {Median(runs.Where(r => !r.Unresolved).Select(r => r.FightSeconds)):F0}s";
                    }
                    // Every fit at this level: A's win share and the share of unresolved runs. An
                    // empty set prints 0% for both.
                    string All(SkillLevel l)
                    {
                        var r = cls.Where(x => x.Spec.LevelA == l).ToList();
                        return $"{WinShare(r):P0} un {Rate(r, x => x.Unresolved):P0}";
                    }
                    L($"    {cls.Key,-14} {Cell(Archetype.Factory, SkillLevel.Low),-16} {Cell(Archetype.Factory, SkillLevel.Max),-16} {Cell(Archetype.Line, SkillLevel.Low),-16} {Cell(Archetype.Line, SkillLevel.Max),-16} {All(SkillLevel.Low),-14} {All(SkillLevel.Max),-14}");
                }
            }
            L("");
        }

        OutsideTable("S2 escape from a lone same-class hunter (other peoples)",
            results.Where(r => r.Spec.Kind == FightKind.Escape && r.Spec.ClassA == r.Spec.ClassB
                && r.Spec.PeopleA != r.Spec.PeopleB));
        // Any escape with differing classes. No people filter is applied, despite the title.
        OutsideTable("S2 escape from a lone hunter a tier up (other peoples)",
            results.Where(r => r.Spec.Kind == FightKind.Escape && r.Spec.ClassA != r.Spec.ClassB));
        // Run-mode party results are left out here; they appear in the speed test below.
        OutsideTable("S3 escape from a party",
            results.Where(r => r.Spec.Kind == FightKind.Party && r.Spec.Mode != EscapeMode.Run));

        var sight = results.Where(r => r.Spec.Kind == FightKind.Escape && r.Spec.Mode == EscapeMode.Sight
            && r.Spec.PeopleA != r.Spec.PeopleB).ToList();
        if (sight.Count > 0)
        {
            L($"S7 first sight: warning = seconds from the runner seeing the hunter to the hunter having it in reach; spare = seconds of that left when it jumped");
            // First-sight times use the earliest run in the group (Min); the other timings use
            // medians. A hit counts when FirstHitSeconds is zero or more, so a negative value
            // means no hit landed.
            foreach (var g in sight.GroupBy(r => (r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.ClassA)))
                L($"  {FightBook.Name(g.Key.PeopleA),-8} sees {FightBook.Name(g.Key.PeopleB),-8} {g.Key.ClassA,-14} saw it {g.Min(r => r.FirstSightA),5:F1} s in (hunter saw runner {g.Min(r => r.FirstSightB),5:F1} s); warning {Median(g.Select(r => r.WarningSeconds)),5:F1} s; jump took {Median(g.Select(r => r.ChargeSeconds)),4:F1} s; spare {Median(g.Select(r => r.SpareSeconds)),5:F1} s; hit {Rate(g.ToList(), r => r.FirstHitSeconds >= 0):P0}; escaped {Rate(g.ToList(), r => r.Escaped):P0}");
            L("");
        }

        // S2 speed test: 90 s of running with no jump. Seconds the hunter held
        // the runner in reach, and whether it brought it down.
        var run = results.Where(r => r.Spec.Mode == EscapeMode.Run).ToList();
        if (run.Count > 0)
        {
            L("S2 speed test (no jump): 90 s of running; seconds the hunter had the runner in reach, and whether it brought it down");
            // Run mode is taken from any fight kind. Peoples are ordered with ordinal comparison,
            // so the line order does not depend on culture.
            foreach (var g in run.Where(r => r.Spec.PeopleA != r.Spec.PeopleB)
                .GroupBy(r => (r.Spec.Kind, r.Spec.Party, r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.FitB))
                .OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Party).ThenBy(g => g.Key.PeopleA, StringComparer.Ordinal).ThenBy(g => g.Key.PeopleB, StringComparer.Ordinal))
            {
                var pairRuns = g.ToList();
                // A counts as downed when DisableA is zero or more, the same test OutsideTable
                // uses.
                L($"  {g.Key.Party,-7} {FightBook.Name(g.Key.PeopleA),-8} runs from {FightBook.Name(g.Key.PeopleB),-8} {g.Key.FitB,-7} in reach {Median(pairRuns.Select(r => r.InReachB)),5:F0} s  downed {Rate(pairRuns, r => r.DisableA >= 0),4:P0}  ({pairRuns.Count} runs)");
            }
            L("");
        }

        var kite = results.Where(r => r.Spec.Kind == FightKind.Chase).ToList();
        if (kite.Count > 0)
        {
            L("Kite finish: A kites B for 300 s");
            // Same-people chases are skipped. Each line is one kiter and target fit pairing.
            foreach (var g in kite.Where(r => r.Spec.PeopleA != r.Spec.PeopleB).GroupBy(r => (r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.FitA, r.Spec.FitB)))
            {
                var runs = g.ToList();
                // The two reach figures are the medians of InReachA and InReachB.
                L($"  {FightBook.Name(g.Key.PeopleA),-8} {g.Key.FitA,-8} kites {FightBook.Name(g.Key.PeopleB),-8} {g.Key.FitB,-7} kiter wins {Rate(runs, r => r.Winner == 0),4:P0}  loses {Rate(runs, r => r.Winner == 1),4:P0}  unresolved {Rate(runs, r => r.Unresolved),4:P0}  kiter dry {Rate(runs, r => r.DryA),4:P0}  reach s {Median(runs.Select(r => r.InReachA)),4:F0}/{Median(runs.Select(r => r.InReachB)),4:F0}  ({runs.Count} runs)");
            }
            L("");
        }

        var fleets = results.Where(r => r.Spec.Kind == FightKind.Fleet).ToList();
        if (fleets.Count > 0)
        {
            L("S4 equal-credit fleets: credits A killed per credit A lost; ships; A's win share");
            // Sizes are in the key, so each fleet size pairing gets its own line.
            foreach (var g in fleets.GroupBy(r => (r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.ClassA, r.Spec.LevelA, r.Spec.FitA, r.Spec.SizeA, r.Spec.SizeB)))
            {
                var runs = g.ToList();
                // Credits come from the group's first run only, divided by 1,000,000 to print in
                // millions.
                L($"  {FightBook.Name(g.Key.PeopleA),-8} v {FightBook.Name(g.Key.PeopleB),-8} {g.Key.ClassA,-11} {g.Key.FitA,-8}{g.Key.LevelA,-4} {g.Key.SizeA,2} v {g.Key.SizeB,2}  exchange {Exchange(runs),5:F2}  wins {WinShare(runs):P0}  seconds {Median(runs.Select(r => r.Seconds)):F0}  credits {runs[0].CreditsA / 1_000_000:F1}M v {runs[0].CreditsB / 1_000_000:F1}M");
            }
            L("");
        }

        L("Bands (report only, nothing fails on them yet; scope §2.7): OK / WARN / BREACH by band");
        // Bands print in the order they first appear in the rows. Each line shows how many rows
        // hold each state.
        foreach (var g in bands.GroupBy(b => b.Band))
            L($"  {g.Key,-44} ok {g.Count(b => b.State == BandState.Ok),3}  warn {g.Count(b => b.State == BandState.Warn),3}  breach {g.Count(b => b.State == BandState.Breach),3}");
        return o.ToString();

        void OutsideTable(string title, IEnumerable<FightResult> runs)
        {
            // Materialised once because the list is counted, grouped and filtered several times.
            // An empty list prints nothing, not even the title.
            var list = runs.ToList();
            if (list.Count == 0) return;
            L(title);
            foreach (var g in list.GroupBy(r => (r.Spec.Mode, r.Spec.FitB, r.Spec.PeopleA, r.Spec.Party))
                .OrderBy(g => g.Key.Mode).ThenBy(g => g.Key.Party).ThenBy(g => g.Key.FitB).ThenBy(g => g.Key.PeopleA, StringComparer.Ordinal))
            {
                var r = g.ToList();
                // Armour and hull left is the median over escaped runs only. If no run escaped,
                // Median returns -1, which P0 prints as "-100%".
                L($"  {g.Key.Mode,-6} {g.Key.Party,-7} hunter {g.Key.FitB,-8} runner {FightBook.Name(g.Key.PeopleA),-8} escaped {Rate(r, x => x.Escaped),4:P0}  downed {Rate(r, x => x.DisableA >= 0),4:P0}  won {Rate(r, x => x.Winner == 0),4:P0}  EMP landed {Rate(r, x => x.EmpOnRunner),4:P0}  pinned {Rate(r, x => x.PinOnRunner),4:P0}  armour+hull left {Median(r.Where(x => x.Escaped).Select(x => x.HullLeftA)),5:P0}  ({r.Count} runs)");
            }
            L("");
        }
    }

    // One row per run, self-describing: the spec and its seed are in every row.
    public static string Csv(IEnumerable<FightResult> results)
    {
        // The header's column order must match the value array below one for one.
        var o = new StringBuilder("kind,classA,classB,peopleA,peopleB,fitA,fitB,levelA,levelB,pilotA,pilotB,seed,rangeKm,mode,party,sizeA,sizeB,winner,seconds,fightSeconds,disableA,disableB,shieldGoneA,shieldGoneB,inReachA,inReachB,dryA,dryB,unresolved,escaped,empOnRunner,pinOnRunner,damped,fieldHeld,hullLeftA,warning,spare,charge,firstHit,firstSightA,firstSightB,leftA,leftB,creditsA,creditsB,creditsLostA,creditsLostB,lostA,lostB,shipTicks\n");
        foreach (var r in results)
        {
            var s = r.Spec;
            // Booleans are written as 1/0. Every value is formatted with the invariant culture, so
            // decimals always use '.' and cannot be mistaken for column commas.
            o.Append(string.Join(',', new object[]{s.Kind, s.ClassA, s.ClassB, s.PeopleA, s.PeopleB, s.FitA, s.FitB, s.LevelA, s.LevelB,
                s.PilotA, s.PilotB, s.Seed, s.RangeKm, s.Mode, s.Party, s.SizeA, s.SizeB, r.Winner, r.Seconds, r.FightSeconds,
                r.DisableA, r.DisableB, r.ShieldGoneA, r.ShieldGoneB, r.InReachA, r.InReachB, r.DryA ? 1 : 0,
                r.DryB ? 1 : 0, r.Unresolved ? 1 : 0, r.Escaped ? 1 : 0, r.EmpOnRunner ? 1 : 0, r.PinOnRunner ? 1 : 0,
                r.Damped ? 1 : 0, r.FieldHeld ? 1 : 0, r.HullLeftA, r.WarningSeconds, r.SpareSeconds, r.ChargeSeconds,
                r.FirstHitSeconds, r.FirstSightA, r.FirstSightB, r.LeftA, r.LeftB, r.CreditsA, r.CreditsB, r.CreditsLostA,
                r.CreditsLostB, r.LostA, r.LostB, r.ShipTicks}.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            // A bare '\n' keeps the line ending the same on every platform, unlike AppendLine.
            o.Append('\n');
        }
        return o.ToString();
    }
}
