using So.Sim.Economy;
using So.Sim.Licences;
using So.Sim.Skills;

namespace So.Sim.Crafting;

/// <summary>
/// What the crafting console asks the planner: the player's knowledge (known recipes), the facilities
/// the order can be worked at, and the procurement context (stock on hand, skills and the live price
/// lookup).
/// </summary>
public sealed record BuildContext(
    IReadOnlySet<string> Known,
    IReadOnlyCollection<string> Facilities,
    Func<string, double> Have,
    SkillSet Skills,
    Func<string, long?> Price)
{
    /// <summary>The hull facility in reach; no hull-assembly plan without one.</summary>
    public HullFacility HullFacility { get; init; } = HullFacility.None;

    /// Multipliers for the step times: KitSpeed 1 = neutral speed for kit steps. RefineryTph 0 = no
    /// declared throughput → owned speed unchanged.
    public double KitSpeed { get; init; } = 1.0;
    public double RefineryTph { get; init; }
}

/// <summary>
/// Turns a crafting order into a plan: the production steps needed for the goal and any extra orders,
/// the materials still missing with their purchase cost, and the expected value lost to failed attempts.
/// </summary>
public static class BuildPlanner
{
    public const int MaxDepth = 8;

    /// <summary>
    /// Checks run in a fixed order and the first one that fails decides the refusal, always with
    /// empty step and missing lists. The run-cap check comes after the skill checks.
    /// </summary>
    public static BuildPlan Plan(CraftingCatalog c, string target, int runs, BuildContext ctx,
        IReadOnlyList<(string Item, int Runs)>? extras = null)
    {
        RecipeDef? r = c.Recipe(target);
        if (r is null || r.Recycle || r.Original) return new(CraftRefusal.Unknown, [], []);
        if (runs < 1 || runs > c.MaxRuns) return new(CraftRefusal.BadRuns, [], []);
        if (!r.Starter && !ctx.Known.Contains(r.Id)) return new(CraftRefusal.NotKnown, [], []);
        if (!CraftingCatalog.CombineAllowed(r, ctx.Skills) || (r.Skill.Length > 0 && (ctx.Skills?.LiveRank(r.Skill) ?? 0) < r.SkillRank) ||
            (r.Kit && !IndustryRules.KitAllowed(r.Tier, ctx.Skills)) ||
            (r.Hull.Length > 0 && !IndustryRules.HullAllowed(r.Tier, ctx.Skills)) || !ModuleLines.Allowed(r, ctx.Skills))
            return new(CraftRefusal.NeedsSkill, [], []);
        if (runs > ModuleLines.RunCap(r, ctx.Skills, c)) return new(CraftRefusal.BadRuns, [], []);
        // Hull recipes need a hull facility in reach. Every other recipe needs its own facility in
        // the given set.
        if (r.Hull.Length > 0 ? ctx.HullFacility == HullFacility.None : !ctx.Facilities.Contains(r.Facility)) return new(CraftRefusal.NoFacility, [], []);

        // A ledger of planned stock, seeded per item on first use. Two branches that draw the same
        // good share one balance instead of each counting the full live stock.
        var stock = new Dictionary<string, double>(StringComparer.Ordinal);
        var order = new List<string>();
        var stepRuns = new Dictionary<string, int>(StringComparer.Ordinal);
        // Sorted with ordinal compare, so the missing list comes out in a stable item order.
        var missing = new SortedDictionary<string, double>(StringComparer.Ordinal);

        // Demand for an item: take what stock holds, produce the rest through a usable recipe
        // (recursing into its inputs), else record it as missing.
        void NeedOver(string item, double qty, int depth)
        {
            // SaveOn seeds the ledger from ctx.Have, clamping a negative reading to zero.
            double have = Math.Min(qty, SaveOn(item));
            stock[item] -= have;
            double gap = qty - have;
            // The tolerance absorbs floating-point residue, so a gap of about 1e-12 makes no extra
            // run.
            if (gap <= 1e-9) return;
            // Past MaxDepth the item counts as missing, which also ends chains of recipes that
            // produce each other.
            RecipeDef? prod = depth > MaxDepth ? null : Producer(c, item, ctx);
            if (prod is null) { missing[item] = missing.GetValueOrDefault(item) + gap; return; }
            double perRun = prod.Outputs.First(o => o.Item == item).Qty;
            // A gap of 5 at 2 per run gives 3 runs. A gap of 4 gives 2 runs: the epsilon keeps 4/2
            // from rounding up to 3 through float error.
            int n = (int)Math.Ceiling(gap / perRun - 1e-9);
            foreach (var (ing, q) in CraftingCatalog.Inputs(prod, n, ctx.Skills)) NeedOver(ing, q, depth + 1);
            // Every output, byproducts included, goes into the ledger so later demand can draw on
            // it. With 3 runs of 2 against a gap of 5, 1 unit is left for others.
            foreach (var (m, q) in prod.Outputs) stock[m] = SaveOn(m) + q * n;
            stock[item] -= gap;             // the needing step consumes exactly the gap (no waste modelled)
            // The step is added after its inputs' recursion, so a producer is listed before the
            // recipe that consumes it.
            AddStep(prod.Id, n);
        }

        void AddStep(string recipe, int n)
        {
            // A recipe keeps the position where it first appeared. Later demand only adds runs to
            // it.
            if (!stepRuns.ContainsKey(recipe)) order.Add(recipe);
            stepRuns[recipe] = stepRuns.GetValueOrDefault(recipe) + n;
        }

        // The goal's inputs first, then the extra work orders — one procurement, one work schedule.
        foreach (var (item, qty) in CraftingCatalog.Inputs(r, runs, ctx.Skills)) NeedOver(item, qty, 1);
        // Extras are planned after the goal's inputs, so the goal draws on stock first. One
        // unusable extra refuses the whole plan.
        foreach (var (item, n) in extras ?? [])
        {
            RecipeDef? ex = c.Recipe(item);
            // Extras may not be hull recipes. A run count below 1 is refused as Unknown.
            if (ex is null || ex.Hull.Length > 0 || ex.Recycle || ex.Original || n < 1) return new(CraftRefusal.Unknown, [], []);
            if (!ex.Starter && !ctx.Known.Contains(ex.Id)) return new(CraftRefusal.NotKnown, [], []);
            if (!ModuleLines.Allowed(ex, ctx.Skills) || (ex.Skill.Length > 0 && (ctx.Skills?.LiveRank(ex.Skill) ?? 0) < ex.SkillRank) ||
                !CraftingCatalog.CombineAllowed(ex, ctx.Skills) || (ex.Kit && !IndustryRules.KitAllowed(ex.Tier, ctx.Skills))) return new(CraftRefusal.NeedsSkill, [], []);
            if (!ctx.Facilities.Contains(ex.Facility)) return new(CraftRefusal.NoFacility, [], []);
            foreach (var (ing, q) in CraftingCatalog.Inputs(ex, n, ctx.Skills)) NeedOver(ing, q, 1);
            AddStep(ex.Id, n);
        }

        // Candidate stock per item: live stock on first sight, then what the planned steps produce
        // and consume.
        double SaveOn(string item) => stock.TryGetValue(item, out double v) ? v : (stock[item] = Math.Max(0, ctx.Have(item)));

        // Steps in order, over-capacity runs split into several steps.
        var steps = new List<BuildStep>();
        // Runs above the module line's cap are split. 25 runs with a cap of 10 become steps of 10,
        // 10 and 5.
        foreach (string rid in order)
        {
            RecipeDef rd = c.Recipe(rid);
            int size = ModuleLines.RunCap(rd, ctx.Skills, c);
            for (int rem = stepRuns[rid]; rem > 0;)
            {
                int n = Math.Min(rem, size);           // ≤ the module line's cap
                // Intermediate steps are timed with the goal hull's family. The goal step below is
                // timed with none.
                steps.Add(new(rid, n, StepSeconds(c, rd, n, ctx, Fitting.Hulls.Find(r.Hull)?.Family)));
                rem -= n;
            }
        }
        // The goal step is never split and is always last. The slip rent below reads it as
        // steps[^1].
        steps.Add(new(r.Id, runs, StepSeconds(c, r, runs, ctx, null)) { Final = true });

        // Expected loss: the input value P(fail)/(1−P) each step adds over an attempt that never fails.
        var value = new Dictionary<string, double>(StringComparer.Ordinal);
        double expectedLoss = 0;
        foreach (BuildStep s in steps)
        {
            RecipeDef rd = c.Recipe(s.Recipe);
            double pf = CraftingCatalog.CombineFailure(rd, ctx.Skills, ctx.RefineryTph > 0 ? 0.8 : 1); // a declared refinery rate scales failure by 0.8
            // A probability of 0 adds nothing, and 1 or NaN would make p/(1−p) undefined, so these
            // steps are left out.
            if (!(pf > 0 && pf < 1)) continue;
            // p/(1−p) is the expected number of failed attempts before one succeeds. For 3 runs,
            // inputs worth 100 and p = 0.2, the loss is 3·100·0.25 = 75.
            expectedLoss += s.Runs * rd.Inputs.Sum(i => i.Qty * Value(c, i.Item, value, 0)) * pf / (1 - pf);
        }

        // This is the goal's direct inputs at full value, whatever stock covers.
        double materialValue = runs * r.Inputs.Sum(i => i.Qty * Value(c, i.Item, value, 0));
        long buy = 0;
        bool all = true;
        var missingList = new List<BuildMissing>();
        foreach (var (item, qty) in missing)
        {
            long? p = ctx.Price(item);
            // Each item is rounded up to whole credits. An unpriced item leaves BuyCredits short
            // and clears AllBuyable.
            if (p is { } price) buy += (long)Math.Ceiling(price * qty - 1e-9); else all = false;
            // The quantity is rounded for display only; the credits above use the unrounded
            // amount. An unpriced item is listed at −1.
            missingList.Add(new(item, Math.Round(qty, 4), p ?? -1));
        }

        // Hull assembly's rent on a slip, priced over the assembly step's time; the commissioning
        // fee is due per hull built.
        Fitting.HullDef? hd = r.Hull.Length > 0 ? Fitting.Hulls.Find(r.Hull) : null;
        BuildStep assembly = steps[^1];
        return new(CraftRefusal.None, steps, missingList)
        {
            Seconds = steps.Sum(s => s.Seconds),
            MaterialValue = Math.Round(materialValue, 2),
            ExpectedLoss = Math.Round(expectedLoss, 2),
            BuyCredits = buy,
            AllBuyable = all,
            SlipRent = hd is not null && ctx.HullFacility == HullFacility.Slip
                ? IndustryRules.SlipRent(r.Tier, assembly.Seconds)
                : 0L,
            CommissioningFee = hd is null ? 0L : IndustryRules.CommissioningFee(hd) * runs,
            Facility = hd is null ? HullFacility.None : ctx.HullFacility,
        };
    }

    /// <summary>A step's time by its kind: hull assembly at the hull facility, kits at the context's
    /// kit speed, everything else at owned speed, where a refinery's declared throughput steps in.</summary>
    public static long StepSeconds(CraftingCatalog c, RecipeDef r, int runs, BuildContext ctx,
        HullFamily? orderFamily = null) => r.Hull.Length > 0
        ? IndustryRules.AssemblySeconds(r, ctx.HullFacility, ctx.Skills, runs)
        : r.Kit
            ? IndustryRules.KitSeconds(r, runs, ctx.KitSpeed, ctx.Skills, orderFamily)
            : RefiningRules.OwnedSeconds(r, runs, ctx.RefineryTph, IndustryRules.CargoSeconds(c, r, runs, ctx.Skills, orderFamily), ctx.Skills);

    /// <summary>The first usable recipe in catalog order whose output is the item. Skill-locked recipes
    /// are never chosen, so a commodity the pilot cannot yet refine shows as missing, not as a plan the
    /// order would then fail.</summary>
    public static RecipeDef? Producer(CraftingCatalog c, string item, BuildContext ctx) =>
        c.Recipes.Where(r => !r.Recycle && !r.Original && r.Hull.Length == 0 && r.Outputs.Any(o => o.Item == item))
            .Where(r => r.Starter || ctx.Known.Contains(r.Id))
            .Where(r => ctx.Facilities.Contains(r.Facility) && CraftingCatalog.CombineAllowed(r, ctx.Skills)
                && !(r.Skill.Length > 0 && (ctx.Skills?.LiveRank(r.Skill) ?? 0) < r.SkillRank) && (!r.Kit || IndustryRules.KitAllowed(r.Tier, ctx.Skills)) && ModuleLines.Allowed(r, ctx.Skills) && !RetiredRows.Current.Is(CatalogKind.Recipe, r.Id))
            .FirstOrDefault();

    /// <summary>Best-known credit value of an item: the economy catalog price, else the value of the
    /// first recipe that makes it, per unit of output. Depth-capped and memoised.</summary>
    private static double Value(CraftingCatalog c, string item, Dictionary<string, double> memo, int depth)
    {
        if (memo.TryGetValue(item, out double v)) return v;
        var com = Economy.EconomyCatalog.Default.Find(item);
        if (com is not null) return memo[item] = com.Price;
        // The zero is stored before recursing, so a cycle back to this item reads 0 instead of
        // looping.
        memo[item] = 0;                      // cycle guard for unbuyable items
        if (depth > MaxDepth) return 0;
        // Any non-recycling, non-hull recipe counts here, known or not and usable or not, unlike
        // Producer.
        var r = c.Recipes.FirstOrDefault(x => !x.Recycle && x.Hull.Length == 0 && x.Outputs.Any(o => o.Item == item));
        if (r is null) return 0;
        double q = r.Outputs.First(o => o.Item == item).Qty;
        // Per unit of output: inputs 2×50 + 1×30 = 130 with an output of 2 give 65.
        return memo[item] = r.Inputs.Sum(i => i.Qty * Value(c, i.Item, memo, depth + 1)) / q;
    }
}
