using System.Diagnostics;
using System.Text;
using System.Text.Json;
using So.Sim.Loss;

namespace So.Sim.Balance;

/// <summary>One fight's outcome shares, a row of the fight tables.</summary>
public sealed record FightOutcome(
    double Win,
    double Escape,
    double Loss,
    double DamageOnWin,
    double Seconds,
    int Runs);

/// <summary>
/// The table the combat uses: how a fight between a vessel of one class and a named
/// nationality's standard armour running a standing instruction goes on these
/// mechanics, read from FightSim rather than guessed. Rows key on both nationalities,
/// agent skill and whether the enemy is patrolling or standing on a habitat; a missing
/// row falls back to the gunship row for the class and skill, so the resolver always
/// answers something.
/// </summary>
public sealed class FightTables
{
    /// <summary>The rows, keyed by hunt-or-ambush|people|enemy|class|level.</summary>
    public Dictionary<string, FightOutcome> Rows { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Hash of the results the rows were built from, hex.</summary>
    public string Hash { get; set; } = "";

    /// <summary>Wall seconds the build took.</summary>
    public double BuildSeconds { get; set; }

    /// <summary>
    /// Build, Outcome and Tables all key through this method. The field order must not change, or
    /// saved tables stop matching.
    /// </summary>
    private static string Key(string a, string b, string cls, SkillLevel level, bool hunting) =>
        $"{(hunting ? "hunt" : "ambush")}|{a}|{b}|{cls}|{level}";

    /// <summary>The outcome this nationality's agent of this class should expect against that nationality at this skill.</summary>
    /// <param name="people">The agent's Folk key.</param>
    /// <param name="enemy">The other party's Folk key.</param>
    /// <param name="cls">The agent's class id.</param>
    /// <param name="level">Agent piloting level.</param>
    /// <param name="hunting">On patrol (engages) rather than standing on a habitat (the enemy breaks off when shields go).</param>
    public FightOutcome Outcome(string people, string enemy, string cls, SkillLevel level, bool hunting) =>
        Rows.GetValueOrDefault(Key(people, enemy, cls, level, hunting))
        ?? Rows.GetValueOrDefault(Key(people, enemy, "gunship", level, hunting))
        ?? new FightOutcome(0.5, 0.2, 0.3, 0.3, 60, 0);

    /// <summary>Every agent fight the tables are built from: both nationalities, agent and enemy of the same class, a duel and a cornered escape, two skill levels, three seeds.</summary>
    public static List<FightSpec> AgentMatrix()
    {
        var list = new List<FightSpec>();
        // Seed i runs its duel at scales[i], so the seed loop bound must stay equal to this
        // array's length.
        var scales = new[] { 3.0, 6.0, 15.0 };
        foreach (var cls in FightBook.Classes)
            foreach (var level in new[] { SkillLevel.Low, SkillLevel.Max })
                foreach (var people in FightBook.Peoples)
                    foreach (var enemy in FightBook.Peoples)
                        for (int seed = 0; seed < 3; seed++)
                        {
                            // Same people on both sides becomes a Mirror rather than a Duel. Build
                            // counts both kinds in the hunting rows, but the gate table in Tables
                            // reads only Duel.
                            list.Add(new FightSpec(
                                people == enemy ? FightKind.Mirror : FightKind.Duel, cls, cls,
                                people, enemy, Archetype.Own, Archetype.Own, level, level,
                                PilotKind.Standard, PilotKind.Standard, seed, scales[seed]));
                            // The cornered escape always uses scale 3 and the Line, Hunter, Fair
                            // and Hunt settings. Only the seed varies it.
                            list.Add(new FightSpec(
                                FightKind.Escape, cls, cls, people, enemy, Archetype.Line, Archetype.Hunter,
                                level, level, PilotKind.Fair, PilotKind.Hunt, seed, 3, EscapeMode.Cornered));
                        }

        return list;
    }

    /// <summary>Runs the whole agent matrix and returns both the tables and the flyables result rows the section tabulates from.</summary>
    public static FightTables Build(int threads, out FightResult[] results)
    {
        // Started before RunAll, so BuildSeconds includes the simulations, not just the
        // tabulation.
        var timer = Stopwatch.StartNew();
        results = FightBook.RunAll(AgentMatrix(), threads);

        var tables = new FightTables();
        foreach (var g in results.Where(r => r.Spec.Kind == FightKind.Escape)
                                 .GroupBy(r => Key(r.Spec.PeopleA, r.Spec.PeopleB, r.Spec.ClassA, r.Spec.LevelA, false)))
        {
            var runs = g.ToList();
            // Escape runs fill only the ambushed rows, keyed with hunting false. Win here means
            // the enemy was driven off: neither escaped nor lost. With 6 runs, 2 escaped and 1
            // lost, escape is 0.33, loss 0.17 and win 0.5.
            double escape = (double)runs.Count(r => r.Escaped) / runs.Count;
            double loss = (double)runs.Count(r => !r.Escaped && r.LostA > 0) / runs.Count;
            var wins = runs.Where(r => !r.Escaped && r.LostA == 0).ToList();
            // DamageOnWin is one minus the average share left on a win. An average left of 0.6
            // gives 0.4. With no wins it uses 0.3, the same as the default row in Outcome.
            tables.Rows[g.Key] = new FightOutcome(
                1 - escape - loss, escape, loss,
                wins.Count == 0 ? 0.3 : Math.Clamp(1 - wins.Average(r => r.LeftA), 0, 1),
                runs.Average(r => r.Seconds), runs.Count);
        }

        var fights = results.Where(r => r.Spec.Kind != FightKind.Escape).ToList();
        foreach (var cls in FightBook.Classes)
            foreach (var level in new[] { SkillLevel.Low, SkillLevel.Max })
                foreach (var people in FightBook.Peoples)
                    foreach (var enemy in FightBook.Peoples)
                    {
                        // Hunting row is for the key's people; its runs on either side count.
                        var runs = fights.Where(r => r.Spec.ClassA == cls && r.Spec.LevelA == level &&
                            ((r.Spec.PeopleA == people && r.Spec.PeopleB == enemy) ||
                             (r.Spec.PeopleA == enemy && r.Spec.PeopleB == people)))
                            .ToList();
                        // Skipping avoids a division by zero. Outcome then falls back to the
                        // gunship row or the default row for this key.
                        if (runs.Count == 0) continue;
                        double win = 0, loss = 0;
                        var wins = new List<double>();
                        foreach (var r in runs)
                        {
                            // -1 marks a mirror, where the key's people sit on both sides.
                            // Otherwise this is the side index the key's people hold in this run,
                            // since runs are drawn in both orientations.
                            int sideA = people == enemy ? -1
                                : r.Spec.PeopleA == people ? 0 : 1;
                            if (sideA < 0)
                            {
                                // Same people both sides: a decided fight counts a half win and a half loss.
                                if (r.Winner >= 0) { win += 0.5; loss += 0.5; wins.Add(r.Winner == 0 ? r.LeftA : r.LeftB); }
                            }
                            else if (r.Winner == sideA) { win++; wins.Add(sideA == 0 ? r.LeftA : r.LeftB); }
                            else if (r.Winner == 1 - sideA) loss++;
                        }

                        // A run with no winner on either side is neither a win nor a loss, so it
                        // lands in the Escape share as a break-off. The three shares always sum to
                        // 1.
                        tables.Rows[Key(people, enemy, cls, level, true)] = new FightOutcome(
                            win / runs.Count, 1 - (win + loss) / runs.Count, loss / runs.Count,
                            wins.Count == 0 ? 0.3 : Math.Clamp(1 - wins.Average(), 0, 1),
                            runs.Average(r => r.Seconds), runs.Count);
                    }

        // Hashed over every result, escape and duel alike. x16 gives a 16-digit hex string padded
        // with zeros.
        tables.Hash = FightBook.HashOf(results).ToString("x16");
        tables.BuildSeconds = timer.Elapsed.TotalSeconds;
        return tables;
    }

    /// <summary>Writes tables to JSON.</summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Reads tables back, null when the file is missing.</summary>
    public static FightTables? Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<FightTables>(File.ReadAllText(path)) : null;

    /// <summary>
    /// The markdown the DataBook's combat section prints: the outcome rows, how duel
    /// share moves with fit and class, what the tackle does to a runner, how holdings
    /// fare under attack, and the boarding odds that close the fight.
    /// </summary>
    public string Tables(IReadOnlyList<FightResult> gate, IReadOnlyList<SiegeResult>? sieges)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### Agent outcome rows (hunting: the agent engages; ambushed: caught, leaves when shields go)");
        sb.AppendLine("| People | Enemy | Class | Skill | Hunting win / break-off / loss | Ambushed driven off / escaped / lost | Damage on a win |");
        sb.AppendLine("|---|---|---|---|---|---|---:|");
        foreach (var people in FightBook.Peoples)
            foreach (var enemy in FightBook.Peoples)
                foreach (var cls in FightBook.Classes)
                    foreach (var level in new[] { SkillLevel.Low, SkillLevel.Max })
                    {
                        var hunt = Rows.GetValueOrDefault(Key(people, enemy, cls, level, true));
                        var ambush = Rows.GetValueOrDefault(Key(people, enemy, cls, level, false));
                        // A line is printed only when both its hunting and ambushed rows exist.
                        if (hunt == null || ambush == null) continue;
                        sb.AppendLine($"| {FightBook.Name(people)} | {FightBook.Name(enemy)} | {cls} | {level} | " +
                            $"{hunt.Win:P0} / {hunt.Escape:P0} / {hunt.Loss:P0} | " +
                            $"{ambush.Win:P0} / {ambush.Escape:P0} / {ambush.Loss:P0} | {hunt.DamageOnWin:P0} |");
                    }

        if (gate != null && gate.Count > 0)
        {
            // Per people, class and own fit: the share of its duels under that fit.
            sb.AppendLine();
            sb.AppendLine("### Win share by people, class and fit (FightSim gate matrix, duels; draws count half)");
            sb.AppendLine("| People | Class | Factory | Line | Brawler | Standoff | Hunter | Own | runs |");
            sb.AppendLine("|---|---|---:|---:|---:|---:|---:|---:|---:|");
            var duels = gate.Where(r => r.Spec.Kind == FightKind.Duel).ToList();
            foreach (var p in FightBook.Peoples)
                foreach (var cls in FightBook.Classes)
                {
                    string Sam(Archetype f)
                    {
                        var rs = duels.Where(r => r.Spec.ClassA == cls &&
                            ((r.Spec.PeopleA == p && r.Spec.FitA == f) || (r.Spec.PeopleB == p && r.Spec.FitB == f))).ToList();
                        if (rs.Count == 0) return "-";
                        // A run where both sides match p and f is scored once, from side A. A draw
                        // scores 0.5.
                        double v = rs.Sum(r => r.Spec.PeopleA == p && r.Spec.FitA == f
                            ? (r.Winner == 0 ? 1.0 : r.Winner == 1 ? 0.0 : 0.5)
                            : (r.Winner == 1 ? 1.0 : r.Winner == 0 ? 0.0 : 0.5)) / rs.Count;
                        // Outside 30% to 70% counts as too weak or too strong, as the legend line
                        // below states.
                        return v < 0.3 || v > 0.7 ? $"**{v:P0}**" : $"{v:P0}";
                    }

                    // Counts every duel of this people and class whatever the fit, so it can
                    // exceed any single column's sample.
                    int n = duels.Count(r => r.Spec.ClassA == cls && (r.Spec.PeopleA == p || r.Spec.PeopleB == p));
                    sb.AppendLine($"| {FightBook.Name(p)} | {cls} | {Sam(Archetype.Factory)} | {Sam(Archetype.Line)} " +
                        $"| {Sam(Archetype.Brawler)} | {Sam(Archetype.Standoff)} | {Sam(Archetype.Hunter)} " +
                        $"| {Sam(Archetype.Own)} | {n} |");
                }

            sb.AppendLine("Bold: under 30% or over 70% (too weak / too strong against the field).");

            // Tackle and pin: how a runner fares against a prepared party, from the party runs.
            var parties = gate.Where(r => r.Spec.Kind == FightKind.Party).ToList();
            if (parties.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("### Tackle and pin (FightSim party runs: a runner against a prepared party)");
                sb.AppendLine("| Party | Runs | Runner escaped | Pinned | Runner lost |");
                sb.AppendLine("|---|---:|---:|---:|---:|");
                foreach (var g in parties.GroupBy(r => r.Spec.Party))
                    sb.AppendLine($"| {g.Key} | {g.Count()} | {(double)g.Count(r => r.Escaped) / g.Count():P0} " +
                        $"| {(double)g.Count(r => r.PinOnRunner) / g.Count():P0} | {(double)g.Count(r => r.LostA > 0) / g.Count():P0} |");
            }
        }

        if (sieges != null && sieges.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### Holdings under siege (HoldingSiege)");
            sb.AppendLine("| Site | People | Sol attackers | Skill | Defences down | Attackers gone | Share left | Credits lost |");
            sb.AppendLine("|---|---|---:|---|---:|---:|---:|---:|");
            foreach (var s in sieges)
                sb.AppendLine($"| {s.Spec.Site} | {FightBook.Name(s.Spec.People)} | {s.Spec.SolAttackers} | {s.Spec.Level} " +
                    $"| {s.DefencesDown:P0} | {s.AttackersGone:P0} | {s.ShareLeft:P0} | {s.CreditsLost:N0} |");
        }

        sb.AppendLine();
        sb.AppendLine("### Boarding odds (BoardingRules.Odds, a disabled target, first attempt)");
        sb.AppendLine("| Action | ranks 0, same tier | ranks 3, same tier | ranks 0, target 2 tiers up | ranks 5, target 2 tiers up |");
        sb.AppendLine("|---|---:|---:|---:|---:|");
        // Each action gets four columns. Only the two arguments that match the header's ranks and
        // target tier change between columns.
        foreach (var action in Enum.GetValues<BoardAction>())
            sb.AppendLine($"| {action} | {BoardingRules.Odds(action, 0, 3, 3, 0, false, 0).Percent}% | " +
                $"{BoardingRules.Odds(action, 3, 3, 3, 0, false, 0).Percent}% | " +
                $"{BoardingRules.Odds(action, 0, 3, 5, 0, false, 0).Percent}% | " +
                $"{BoardingRules.Odds(action, 5, 3, 5, 0, false, 0).Percent}% |");

        sb.AppendLine();
        sb.AppendLine("Not in FightSim, so not tabled here: bay craft and carriers (ADR 0203: craft launch only in the host), mercenaries, fauna (TF6 host bots).");
        return sb.ToString();
    }
}
