using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Economy;
using So.Sim.Mining;
using So.Sim.Skills;

namespace So.Sim.Crafting;

public static class RefiningRules
{
    public const double FieldYield = 0.90, FieldYieldSkilled = 0.92, OwnedYield = 0.05, YieldCap = 0.08;
    public const double FuelUnitsPerTonne = 2.0;
    public const double HydrogenYield = 0.60;
    public const string Hydrogen = "good.hydrogen";

    public readonly record struct FieldResult(OreHold Taken, IReadOnlyList<(string Good, double Amount)> Made)
    { public bool Any => Taken.Total > 0; }

    /// <summary>The skill-free starter recipe that refines an ore's commodity into a single output.</summary>
    public static RecipeDef RecipeFor(OreType ore, CraftingCatalog catalog = null, EconomyCatalog economy = null)
    {
        catalog ??= CraftingCatalog.Default;
        var c = (economy ?? EconomyCatalog.Default).ForOre(ore);
        return c == null ? null : catalog.Recipes.FirstOrDefault(r =>
            CraftingCatalog.IsRefining(r) && r.Starter && r.Skill.Length == 0 && r.Inputs.Count == 1
            && r.Inputs[0].Item == c.Id && r.Outputs.Count == 1);
    }

    /// <summary>An ore family's refining line speeds up its ores: ranks 1–2 run 1.1×, rank 3 and
    /// above adds the line's bonus. Other families are unaffected.</summary>
    public static double FamilyThroughput(OreType ore, SkillSet skills)
    {
        if (skills == null) return 1;
        var (line, bonusPerRank) = Ores.Family(ore) switch
        {
            OreFamily.Structure => ("mining.metal_smelting", 0.2),
            OreFamily.Circuit => ("mining.circuit_refining", 0.1),
            OreFamily.Energy => ("mining.fuel_refining", 0.1),
            OreFamily.Volatile => ("mining.volatile_refining", 0.1),
            _ => ("", 0d),
        };
        if (line.Length == 0) return 1;
        int rk = skills.LiveRank(line);
        // For lines with a 0.1 bonus, rank 3 gives 1.1, the same as ranks 1–2. Only metal smelting
        // rises further, to 1.2.
        return rk <= 0 ? 1 : rk >= 3 ? 1 + bonusPerRank : 1.1;
    }

    /// <summary>A combine is faster when its line is trained to the required rank: its time drops
    /// to 0.85×. Tier-5 combines also take up to two relic-combine steps, and the time-crystal core
    /// one more from its own skill.</summary>
    public static double CombineFamilyFactor(RecipeDef recipe, SkillSet skills)
    {
        if (skills == null || recipe.Combine <= 0) return 1;
        // The line is chosen by the first output only.
        string good = recipe.Outputs.Count > 0 ? recipe.Outputs[0].Item : "";
        var (line, rank) = good switch
        {
            "mat.magnet_alloy" or "mat.tuned_quartz" or "mat.rare_earth_magnet" or "mat.pearl_glass" => ("mining.circuit_refining", 2),
            "mat.ember_charge" or "mat.isotope_cell" or "mat.glow_cell" or "mat.plasma_bottle" => ("mining.fuel_refining", 2),
            "mat.shiver_coolant" or "mat.cryo_gel" => ("mining.volatile_refining", 3),
            "mat.drift_alloy" or "mat.heavy_plate" or "mat.soot_weave" or "mat.dense_foil" => ("mining.metal_smelting", 2),
            _ => ("", 0),
        };
        double f = line.Length > 0 && skills.LiveRank(line) >= rank ? 0.85 : 1;
        if (recipe.Combine == 5)
        {
            // The relic ranks count at most 2, which gives 0.85² ≈ 0.72. With the line trained and
            // the time-crystal skill too, the factor is 0.85⁴ ≈ 0.52.
            f *= Math.Pow(0.85, Math.Min(2, skills.LiveRank("mining.relic_combines")));
            if (good == "mat.time_crystal_core" && skills.LiveRank("mining.time_crystal") >= 3) f *= 0.85;
        }
        return f;
    }

    /// <summary>A refining run's minimum time on an owned rig: all input tonnes must pass through
    /// its throughput, sped up by the best family bonus among the inputs.</summary>
    public static long OwnedSeconds(RecipeDef recipe, int runs, double tonnesPerHour, long baseSeconds,
        SkillSet skills, EconomyCatalog economy = null)
    {
        // With no declared throughput, a non-refining recipe or no inputs, the catalog time
        // stands.
        if (tonnesPerHour <= 0 || !CraftingCatalog.IsRefining(recipe) || recipe.Inputs.Count == 0) return baseSeconds;
        var eco = economy ?? EconomyCatalog.Default;
        double tonnes = 0, fastest = 1;
        foreach (var (good, perRun) in recipe.Inputs)
        {
            var c = eco.Find(good);
            // One non-material input drops the whole recipe back to the catalog time.
            if (c == null || !c.IsMaterial) return baseSeconds;
            tonnes += perRun * runs;
            // This takes the best family bonus among the inputs, not a per-input weighting.
            fastest = Math.Max(fastest, FamilyThroughput(c.OreType, skills));
        }
        // Round up: the run must not end before all input has been processed.
        return Math.Max(baseSeconds, (long)Math.Ceiling(tonnes / (tonnesPerHour * fastest) * 3600.0 - 1e-9));
    }

    /// <summary>Plain refining recipes with a volatile-ore input run in batches two thirds as long
    /// once the volatile line reaches rank 2.</summary>
    public static double C0BatchFactor(RecipeDef recipe, SkillSet skills, EconomyCatalog economy = null)
    {
        // Only plain refining recipes (Combine == 0) qualify.
        if (skills == null || recipe.Combine != 0 || skills.LiveRank("mining.volatile_refining") < 2) return 1;
        var eco = economy ?? EconomyCatalog.Default;
        bool volatileLine = recipe.Inputs.Any(i => eco.Find(i.Item) is { IsMaterial: true } c
            && Ores.Family(c.OreType) == OreFamily.Volatile);
        return volatileLine ? 2.0 / 3 : 1;
    }

    /// <summary>One field-refining step: spends tonnesPerHour·seconds/3600 of throughput on the
    /// hold's tier-1 ores (optionally only those in <paramref name="order"/>), at 90% yield, 92% from rank 2.</summary>
    public static FieldResult FieldStep(OreHold hold, double tonnesPerHour, double seconds, SkillSet skills,
        IReadOnlyCollection<OreType> order = null)
    {
        int rank = skills?.LiveRank("mining.field_refining") ?? 0;
        // Without the field-refining skill nothing is taken or made.
        if (rank < 1 || tonnesPerHour <= 0 || seconds <= 0) return new FieldResult(default, Array.Empty<(string, double)>());
        // The throughput budget in tonnes. At 30 t/h for 120 s and rank 3 it is 30·1.1·120/3600 =
        // 1.1 t.
        double eff = tonnesPerHour * (rank >= 3 ? 1.10 : 1.0) * seconds / 3600.0;
        double yield = rank >= 2 ? FieldYieldSkilled : FieldYield;
        OreHold taken = default;
        var made = new List<(string Good, double Amount)>();
        // Ore types are visited in enum order, so earlier types are served first. The loop stops
        // once the budget is spent.
        for (int t = 0; t < 22 && eff > 1e-9; t++)
        {
            var ore = (OreType)t;
            if (hold[ore] <= 1e-9 || Ores.Tier(ore) > 1) continue;
            if (order is { Count: > 0 } && !order.Contains(ore)) continue;
            var rec = RecipeFor(ore);
            if (rec == null || rec.Tier > 1) continue;
            double tput = FamilyThroughput(ore, skills);
            double take = Math.Min(hold[ore], eff * tput);
            // A family speed-up lets more tonnes through than it charges. At 1.2, taking 1.2 t
            // costs 1 t of budget.
            eff -= take / tput;
            taken = taken.Add(ore, take);
            // The recipe's output-per-input ratio, scaled by the field yield.
            made.Add((rec.Outputs[0].Item, take * rec.Outputs[0].Qty / rec.Inputs[0].Qty * yield));
        }
        return new FieldResult(taken, made);
    }

    /// <summary>Turns hydrogen into fuel, taking no more than the tank has room for and no more than
    /// the rig can process in `seconds`. → (hydrogen tonnes taken, fuel units made).</summary>
    public static (double Taken, double Fuel) HydrogenToFuel(double hydrogen, double room, double tonnesPerHour,
        double seconds, SkillSet skills)
    {
        int rank = skills?.LiveRank("mining.field_refining") ?? 0;
        // This needs fuel refining at rank 3 or more and field refining at rank 1 or more.
        if (skills == null || skills.LiveRank("mining.fuel_refining") < 3 || rank < 1 || hydrogen <= 1e-9
            || room <= 1e-9 || tonnesPerHour <= 0) return (0, 0);
        // Fuel units per hydrogen tonne. At rank 2 it is 0.6·0.92·2 = 1.104.
        double yield = HydrogenYield * (rank >= 2 ? FieldYieldSkilled : FieldYield) * FuelUnitsPerTonne;
        // The extra 1.10 always applies here. room / yield turns tank room into the hydrogen
        // tonnes that would fill it.
        double taken = Math.Min(hydrogen, Math.Min(tonnesPerHour * (rank >= 3 ? 1.10 : 1.0) * 1.10 * seconds / 3600.0, room / yield));
        return (taken, taken * yield);
    }
}
