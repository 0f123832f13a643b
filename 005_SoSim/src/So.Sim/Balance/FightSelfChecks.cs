namespace So.Sim.Balance;

/// <summary>What the suite checks about itself before it is trusted to say anything about the game:
/// that every class of ship and every pilot can actually be built; that the runs are repeatable; that the catch
/// reports an imbalance placed where it must find one; and that a running ship leaves on the tick the jump rule
/// says.</summary>
public static class FightSelfChecks
{
    /// <summary>Every class of every people against every pilot at every skill level. A class a people does not
    /// have fails this check, and so does a plan that is not valid for a line or missile pilot; a plan that is not
    /// valid for any other pilot is reported as a finding.</summary>
    public static List<string> Fits(out List<string> findings)
    {
        var failures = new List<string>();
        findings = new List<string>();
        // The hull check sits inside the archetype and level loops, so a class a people lacks adds
        // one failure for every archetype and level pair.
        foreach (var people in FightBook.Peoples)
            foreach (var hull in FightBook.Classes)
                foreach (Archetype archetype in Enum.GetValues<Archetype>())
                    foreach (SkillLevel level in Enum.GetValues<SkillLevel>())
                        if (FightBook.HullOf(people, hull) is null)
                            failures.Add($"{people} has no {hull}");
                        else
                        {
                            FitPlan plan = FightBook.Plan(people, hull, archetype, level);
                            if (plan.Valid) continue;
                            string what = $"{FightBook.Name(people)} {hull} {archetype} {level}: {plan.Unmet} {plan.Refused}";
                            // Only Line and Missile plans must be valid; an invalid plan for any
                            // other archetype is reported as a finding and does not fail the
                            // check.
                            if (archetype is Archetype.Line or Archetype.Missile) failures.Add(what);
                            else findings.Add(what);
                        }
        return failures;
    }

    /// <summary>Run twice, match by match; null when the whole thing came out the same.</summary>
    public static string? Determinism(IReadOnlyList<FightSpec> matrix, int every = 40)
    {
        // This takes every 40th spec, starting at the first. For example, 1,000 specs give 25
        // matches (0, 40, ..., 960). An empty matrix gives an empty sample and returns null.
        var sample = matrix.Where((_, i) => i % every == 0).ToList();
        var first = FightBook.RunAll(sample, 0);
        var second = FightBook.RunAll(sample, 1);
        for (int i = 0; i < sample.Count; i++)
            if (first[i].Hash != second[i].Hash || first[i].Seconds != second[i].Seconds)
                return $"not deterministic: {sample[i].Key}: {first[i].Hash:x16} after {first[i].Seconds} s, then {second[i].Hash:x16} after {second[i].Seconds} s";
        return null;
    }

    /// <summary>A mirror whose one side was made stronger than it is tuned to, rebuilt and run. The harness is good
    /// news only if it reports a breach of the same-class win rate and the planted side's share clearly moved.</summary>
    public static string? Planted()
    {
        var matches = new List<FightSpec>();
        foreach (SkillLevel level in Enum.GetValues<SkillLevel>())
            foreach (var pair in new[] { (Archetype.Line, Archetype.Line), (Archetype.Missile, Archetype.Missile) })
                for (int v = 0; v < 3; v++)
                    matches.Add(new FightSpec(FightKind.Mirror, "cruiser", "cruiser", "ai", "sol", pair.Item1, pair.Item2, level, level,
                        PilotKind.Fight, PilotKind.Fight, v, 3 + 3 * v, EscapeMode.Clean, PartyKind.Both, 1, 1, 1, false));
        // The `with` copy changes only PlantA, so the clean and planted runs differ in the plant
        // alone.
        var planted = matches.Select(s => s with { PlantA = 4 }).ToList();
        var clean = FightBook.RunAll(matches, 0);
        var loaded = FightBook.RunAll(planted, 0);
        double before = FightBands.WinShare(clean), after = FightBands.WinShare(loaded);
        var verdict = FightBands.Evaluate(loaded).Where(b => b.Band == "Same-class win rate").ToList();
        // A breach counts only when its reading is above one half. A breach reading at or below
        // 0.5 does not pass, and neither does having no same-class row at all.
        if (verdict.Count == 0 || verdict.All(r => r.State != BandState.Breach || r.Value <= 0.5))
            return $"the planted imbalance was not caught: the Calcine win share {after:P0} (clean {before:P0}) read as no breach";
        // The planted share must rise by at least 30 points. For example, a clean share of 50%
        // needs at least 80% planted.
        if (after < before + 0.3)
            return $"the plant did not move the result: {before:P0} clean, {after:P0} planted";
        return null;
    }

    /// <summary>A ship that runs from the start must leave on the tick after its jump charge, as the jump rule
    /// says; null when every hull tried does.</summary>
    public static string? JumpRule()
    {
        foreach (string hull in new[] { "light_fighter", "cruiser", "dreadnought" })
        {
            FitPlan plan = FightBook.Plan("sol", hull, Archetype.Line, SkillLevel.Low);
            var arena = new FightArena();
            FightShip mover = arena.Add(plan, 0, Vec2.Zero, 0, PilotKind.Idle, RunTrigger.ShieldsGone, 0);
            // The other ship is idle, never runs, and sits 500,000 units away, so it does nothing
            // to the mover.
            arena.Add(plan, 1, new Vec2(500_000, 0), 0, PilotKind.Idle, RunTrigger.Never, 0);
            int charge = JumpCharge.Ticks(plan.Hull, plan.JumpCut);
            while (!mover.Jumped && arena.World.Tick < charge + 60) arena.Tick();
            if (!mover.Jumped) return $"{hull}: no jump in {charge + 60} ticks";
            // The tick must be exactly charge + 1; leaving early fails just as leaving late does.
            if (arena.World.Tick != charge + 1) return $"{hull}: left on tick {arena.World.Tick}, the rule says {charge + 1}";
        }
        return null;
    }
}
