using So.Sim.Fitting;

namespace So.Sim.Skills;

/* Routes, on the assumption a culture holds what it holds and changes nothing else:

       set.Route("impulse")   — everything learning Impulse would teach, cheapest
                                first; what it would teach if it already knew one
                                of the parents is simply not in the list.
       SkillPaths.Cheapest(set, "catalysis")
                              — what that reaction wants, and the order.            */

/// <summary>
/// One skill on the way to the one asked for: at what rank, and what it costs
/// — the learning the skill gives back as it climbs counted out.
/// </summary>
public sealed record PathStep(SkillDef Skill, int FromRank, int ToRank, long Xp);

/// <summary>
/// What it would take to reach one rank of a skill from what a culture has —
/// the road, every rank along it, and what it costs: the rank's own price plus
/// whatever its parents cost, <b>cheapest first</b>, parents once, the cheapest way.
/// </summary>
/// <param name="TotalXp">The whole of it, every teacher summed.</param>
/// <param name="Arrives">The year the teacher opens closest to the skill has — what the
/// manifest tells a young culture it is short, instead of sliding the rank in. 0 when
/// none of the road has one.</param>
public sealed record SkillPath(SkillDef Target, int Rank, IReadOnlyList<PathStep> Steps,
                               long TotalXp, int Arrives)
{
    /// <summary>
    /// The home of the teacher <see cref="Arrives"/> names — where to go, said with the
    /// stats sheet's name for the place, not its catalog id. The empty string when
    /// nothing open-year is on the road.
    /// </summary>
    public string Home { get; init; } = "";

    /// <summary>True when the culture already holds it, and nothing has to be learned.</summary>
    public bool Reached => Steps.Count == 0;
}

/// <summary>
/// Routes through the catalog, in the unit the catalog pays in: learning of
/// one kind (industry, science, engineering, …) among the cultures that have
/// it. There is no pool to draw from and no bank between discoveries — a
/// culture's route is straight from what it knows to what it wants, at the
/// learning it makes.
/// </summary>
public static class SkillPaths
{
    /// <summary>The road to one rank of a skill, cheapest — from what the culture knows.</summary>
    public static SkillPath Cheapest(SkillSet set, string skill, int rank = 0)
    {
        SkillDef target = set.Catalog.Find(skill)
            ?? throw new ArgumentException($"Unknown skill {skill}.", nameof(skill));
        // A rank of 0 or less asks for the next rank above the one held, never past the top.
        // Holding 2 of 5 gives 3. Holding 5 of 5 stays at 5, which the early return then prices at
        // nothing.
        if (rank <= 0) rank = Math.Min(target.MaxRank, set.Rank(skill) + 1);
        // An explicit rank is pulled into 1..MaxRank, so asking for 9 of a 5-rank skill plans rank
        // 5.
        rank = Math.Clamp(rank, 1, target.MaxRank);

        var plan = new Dictionary<string, int>(StringComparer.Ordinal);
        var steps = new List<PathStep>();
        long total = Require(set, target, rank, plan, steps);
        // The latest open year on the road decides both Arrives and Home. With no steps, both keep
        // their empty values.
        SkillDef last = steps.Count == 0 ? null
            : steps.MaxBy(s => s.Skill.Arrives).Skill;
        return new SkillPath(target, rank, steps, total, last?.Arrives ?? 0)
        {
            // H4.34b: where the teacher lives, said with its NAME (the stats sheet's
            // vocabulary), not its home id.
            Home = last?.Home ?? ""
        };
    }

    // What reaching a rank costs from what is already planned: the parents cheapest of
    // their AnyOf pairs, then this rank's own price — the culture's rate.
    private static long Require(SkillSet set, SkillDef skill, int rank,
                                Dictionary<string, int> plan, List<PathStep> steps)
    {
        // Once a skill is planned at or above the rank, any later parent that needs it costs
        // nothing, so a shared parent is paid for once.
        if (Planned(set, skill.Id, plan) >= rank) return 0;
        long cost = 0;
        foreach (Requirement need in skill.Needs)
        {
            // A requirement already met, by the culture or by an earlier step in this plan, is
            // skipped.
            if (need.AnyOf.Any(p => Planned(set, p.Skill, plan) >= p.Rank)) continue;
            // The pair that arrives soonest first — the catalog's order, and what
            // the manifest counts down to: the alternative still out is in the past.
            (string Skill, int Rank) pick = default;
            long pickCost = long.MaxValue;
            bool pickArrives = false;
            bool pickAll = true;                    // nothing in any pair arrives
            foreach ((string Skill, int Rank) p in need.AnyOf)
            {
                SkillDef parent = set.Catalog.Find(p.Skill);
                var tried = new List<PathStep>();
                long local = Require(set, parent, p.Rank,
                    new Dictionary<string, int>(plan, StringComparer.Ordinal), tried);
                bool arrives = tried.Any(s => s.Skill.Arrives > 0);
                bool sameTree = parent.Tree == skill.Tree;
                // Open years are an offer; the rates are the culture's take —
                // within the offer, the soonest pair, then the cheaper.
                if (pickAll && !arrives || arrives == pickAll
                    && (local < pickCost || local == pickCost && sameTree && !pickArrives))
                {
                    pick = p; pickCost = local;
                    pickArrives = sameTree; pickAll = arrives;
                }
            }
            cost += Require(set, set.Catalog.Find(pick.Skill), pick.Rank, plan, steps);
        }
        int from = Planned(set, skill.Id, plan);
        long own = set.Catalog.CostBetween(skill, from, rank);
        // A partly learned rank — banked by the study — counts toward its own price.
        if (from == set.Rank(skill.Id))
            own = Math.Max(0L, own - set.Progress(skill.Id));
        // The plan is written before the step is added, and parents were added before it, so every
        // step comes after the steps it depends on.
        plan[skill.Id] = rank;
        steps?.Add(new PathStep(skill, from, rank, own));
        return cost + own;
    }

    private static int Planned(SkillSet set, string id, Dictionary<string, int> plan)
        => plan.TryGetValue(id, out int r) ? r : set.Rank(id);
}
