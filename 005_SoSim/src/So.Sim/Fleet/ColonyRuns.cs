namespace So.Sim.Fleet;

using So.Sim.Colonies;

/// <summary>Colony supply runs: the remote ministries' ids, which fleet orders count as which run, their validity
/// and skill gates, and how much of each good a colony needs. UI-free.</summary>
public static class ColonyRuns
{

    /// <summary>The remote ministries' ids.</summary>
    public const string ColonySupplyId = "remote.colony_supply";
    public const string TerraformSupplyId = "remote.terraform_supply";
    public const string ColonistRunsId = "remote.colonist_runs";
    public const string IceWorkersId = "remote.ice_workers";

    /// <summary>Days of draw a resupply run tops a colony's stock up to.</summary>
    public const double RunwayDays = 7;

    /// <summary>The rig automation ministry's id.</summary>
    public const string RigAutomationId = "mining.rig_automation";

    /// <summary>The goods a colony's rigs consume and the units per day resupply must deliver: the machine parts
    /// of every rig on a valid claim, then one nanobot packet per runway, half that at rig maintenance level 3 or
    /// higher.</summary>
    public static IEnumerable<(string Good, double PerDay)> RigUse(ColonyState s)
    {
        MiningState? m = s.Mining;
        if (m == null) yield break;
        PlanetSkills k = s.OwnerSkills ?? PlanetSkills.None;
        IReadOnlyList<Deposit> deposits = PlanetaryMining.DepositsOf(s);
        // Rigs whose claim index or deposit index is out of range draw nothing.
        double parts = m.Rigs.Where(r => r.Claim >= 0 && r.Claim < m.Claims.Count && m.Claims[r.Claim].Deposit < deposits.Count)
                              .Sum(r => PlanetaryMining.RigPartsPerDayOf(s, deposits[m.Claims[r.Claim].Deposit], k));
        /* The machine-parts line only when the rigs draw any; the nanobot packets always. */
        if (parts > 0) yield return ("good.machine_parts", parts);
        // Example: with RunwayDays 7 this is 1/7 ≈ 0.143 packets a day. At maintenance 3 or higher
        // it is 1/14 ≈ 0.071.
        yield return ("part.mining_nanobots", 1.0 / (RunwayDays * (k.RigMaintenance >= 3 ? 2 : 1)));
    }

    /// <summary>Whether an order is a rig run to a colony: a haul or supply of the grouped rig goods or of the
    /// nanobot-packet item.</summary>
    public static bool IsRigRun(FleetOrder o) => o.ToColony
        && (o.Kind == FleetOrderKind.Haul || o.Kind == FleetOrderKind.Supply)
        && (o.Item.Length > 0 ? o.Item == "part.mining_nanobots" : o.Goods == ColonyGoods.Rigs);

    /// <summary>Whether an ore is frozen volatile ice (water or nitrogen ice).</summary>
    public static bool IsColonyIce(So.Sim.Mining.OreType ore) => ore is So.Sim.Mining.OreType.WaterIce
        or So.Sim.Mining.OreType.NitrogenIce;

    /// <summary>Whether a mining order works ice: any mine job at a colony, or a belt whose ore mix is at least
    /// half ice.</summary>
    public static bool IsIceJob(So.Sim.World.Galaxy galaxy, FleetOrder o)
    {
        if (o.Kind != FleetOrderKind.Mine) return false;
        if (o.ToColony) return true;
        So.Sim.World.StarSystem? system = galaxy.Find(o.TargetSystem);
        if (system is null || o.Belt < 0 || o.Belt >= system.Belts.Count) return false;
        double[] mix = system.Belts[o.Belt].Mix;
        double total = mix.Sum();
        double ice = 0;
        for (int i = 0; i < mix.Length; i++)
            if (IsColonyIce((So.Sim.Mining.OreType)i)) ice += mix[i];
        // Mix entries are indexed by OreType value. Example: 0.3 water ice and 0.2 nitrogen ice
        // out of 1.0 is exactly half, so it counts. An empty or all-zero mix is never ice.
        return total > 0 && ice / total >= 0.5;
    }

    /// <summary>Whether an order is a colony-supply run: a haul or supply to a colony of the grouped upkeep good or
    /// of one upkeep item.</summary>
    public static bool IsColonySupply(FleetOrder o) => o.ToColony
        && (o.Kind == FleetOrderKind.Haul || o.Kind == FleetOrderKind.Supply)
        && (o.Item.Length > 0 ? Upkeep.Contains(o.Item) : o.Goods == ColonyGoods.Upkeep);

    /// <summary>Whether an order is a terraform run: a haul or supply to a colony of the grouped terraform good or
    /// of one terraform item that is not also an upkeep item (machine parts belong to colony supply).</summary>
    public static bool IsTerraformRun(FleetOrder o) => o.ToColony
        && (o.Kind == FleetOrderKind.Haul || o.Kind == FleetOrderKind.Supply)
        && (o.Item.Length > 0 ? Terraform.Contains(o.Item) && !Upkeep.Contains(o.Item) : o.Goods == ColonyGoods.Terraform);

    /// <summary>Whether a fresh order is valid and its crew qualified: Invalid for cargo the lane can't carry or a
    /// colony the player doesn't own (for terraform goods, one that isn't terraforming); NotQualified below the
    /// ministry's skill rank. `colony` answers null for a body the player holds no colony on.</summary>
    public static OrderRefusal Check(FleetOrder o, FleetSkills skills, Func<uint, uint, bool?> colony)
    {
        // The colony must exist. When terraforming is required, the lookup must also answer true.
        bool Owned(bool terraforming) => colony(o.DestSystem, o.DestBody) is {} c && (!terraforming || c);
        // AnyWorld and grouped goods only mean something on colony runs.
        if (!o.ToColony) return o.AnyWorld || o.Goods != ColonyGoods.None ? OrderRefusal.Invalid : OrderRefusal.None;
        return o.Kind switch
        {
            FleetOrderKind.Mine => o.AnyWorld || o.Goods != ColonyGoods.None || !Owned(true) ? OrderRefusal.Invalid
                : skills.IceWorkers < 2 ? OrderRefusal.NotQualified : OrderRefusal.None,
            FleetOrderKind.Haul or FleetOrderKind.Supply => o.Item == "pod.colonists"
                ? o.AnyWorld || !Owned(false) ? OrderRefusal.Invalid
                    : skills.ColonistRuns < (o.Kind == FleetOrderKind.Supply ? 2 : 1) ? OrderRefusal.NotQualified : OrderRefusal.None
                : o.Item.Length == 0
                    ? o.Goods == ColonyGoods.None || (o.AnyWorld && o.Goods != ColonyGoods.Terraform) || o.Kind == FleetOrderKind.Supply
                        ? OrderRefusal.Invalid
                        : !o.AnyWorld && !Owned(o.Goods == ColonyGoods.Terraform) ? OrderRefusal.Invalid
                        : o.Goods == ColonyGoods.Rigs
                            // Parts and nanobots are the same grouped buy as the item route.
                            ? skills.RigAutomation < 1 ? OrderRefusal.NotQualified : OrderRefusal.None
                            : (o.Goods == ColonyGoods.Upkeep ? skills.ColonySupply : skills.TerraformSupply) < 2
                                ? OrderRefusal.NotQualified : OrderRefusal.None
                : o.Goods != ColonyGoods.None ? OrderRefusal.Invalid
                : o.Item == "part.mining_nanobots" // rig automation: the nanobot item routes here
                    ? o.AnyWorld || !Owned(false) ? OrderRefusal.Invalid
                        : skills.RigAutomation < 1 ? OrderRefusal.NotQualified : OrderRefusal.None
                : (!Upkeep.Contains(o.Item) || o.AnyWorld) && !Terraform.Contains(o.Item) ? OrderRefusal.Invalid
                : !o.AnyWorld && !Owned(!Upkeep.Contains(o.Item)) ? OrderRefusal.Invalid
                : Upkeep.Contains(o.Item) && !o.AnyWorld && (skills.ColonySupply >= 1
                    || (o.Item == "good.machine_parts" && skills.RigAutomation >= 1))
                    || (Terraform.Contains(o.Item) && skills.TerraformSupply >= 1) ? OrderRefusal.None
                    : OrderRefusal.NotQualified,
            _ => OrderRefusal.Invalid,
        };
    }

    /// <summary>Per-day draw of one item, summed over the rig line and the colony-upkeep line.</summary>
    private static double RigPerDay(ColonyState s, ColonyRules rules, string item)
    {
        // Machine parts can appear in both the rig line and colony upkeep, so both lines are
        // summed.
        return RigUse(s).Where(u => u.Good == item).Sum(u => u.PerDay)
             + Colony.Upkeep(s, rules, null).Where(u => u.item == item).Sum(u => u.perDay);
    }

    /// <summary>Units of one good a colony still needs: rig goods and upkeep goods their per-day draw over the
    /// runway, a stage input its draw over the stage's remaining days; the stock on hand is subtracted, never
    /// below 0.</summary>
    public static double Need(ColonyState s, ColonyRules rules, string item, ColonyGoods goods)
    {
        double have = s.Stock.GetValueOrDefault(item);
        if (goods == ColonyGoods.Rigs || (goods == ColonyGoods.None && item == "part.mining_nanobots"))
            return RigGoods.Contains(item) ? Math.Max(0, RigPerDay(s, rules, item) * RunwayDays - have) : 0;
        if (goods == ColonyGoods.Upkeep || (goods == ColonyGoods.None && Upkeep.Contains(item)))
            return Math.Max(0, Colony.Upkeep(s, rules, null).Where(u => u.item == item).Sum(u => u.perDay) * RunwayDays - have);
        double rate = Colony.StageUse(s, rules).Where(u => u.item == item).Sum(u => u.perDay);
        // A stage already past its length clamps to 0 remaining days, so the need is 0.
        return rate <= 0 ? 0
            : Math.Max(0, rate * Math.Max(0, Colony.StageLength(s, rules) - s.StageDays) - have);
    }

    /// <summary>The good a colony needs most among the candidates of `goods` that the carrier can take
    /// (`available`): the lowest ratio of stock on hand to daily draw among goods with an open need, candidates
    /// taken in ordinal order; null when none qualifies.</summary>
    public static string? Neediest(ColonyState s, ColonyRules rules, ColonyGoods goods, Func<string, bool> available)
    {
        IEnumerable<(string Good, double PerDay)> stage = goods == ColonyGoods.Upkeep ? Colony.Upkeep(s, rules, null)
            : goods == ColonyGoods.Rigs ? RigGoods.Select(i => (i, RigPerDay(s, rules, i))).ToArray()
            : Colony.StageUse(s, rules);
        string? best = null; double bestRatio = double.PositiveInfinity;
        // Candidates go in ordinal order and only a strictly lower ratio replaces the best, so a
        // tie goes to the first name.
        foreach ((string item, double d) in stage.OrderBy(u => u.Good, StringComparer.Ordinal))
        {
            // Needs at or below 1e-6 count as met, so rounding residue never picks a good.
            if (d <= 0 || Need(s, rules, item, goods) <= 1e-6 || !available(item)) continue;
            double r = s.Stock.GetValueOrDefault(item) / d; // finite: d > 0
            if (r < bestRatio) { best = item; bestRatio = r; }
        }
        return best;
    }

    /// <summary>
    /// Read once from a default ColonyRules when the type initialises. Rules built with another pod
    /// mass do not change it.
    /// </summary>
    public static readonly double PodTonnes = new ColonyRules().PodTonnes; // the one pod mass

    /// <summary>
    /// Machine parts sit in both Upkeep and RigGoods. IsTerraformRun and Check test Upkeep before
    /// Terraform, so an item in both takes the upkeep route.
    /// </summary>
    public static readonly IReadOnlySet<string> Upkeep = new SortedSet<string>(StringComparer.Ordinal)
        { "good.food", "good.clean_water", "good.medical_supplies", "good.machine_parts" };

    /// <summary>The terraform goods: every input of the colony rules' stages, plus nitrogen ice.</summary>
    public static readonly IReadOnlySet<string> Terraform = new SortedSet<string>(
        new ColonyRules().Stages.SelectMany(s => s.Inputs.Select(i => i.Item1)).Append("ice.nitrogen"), StringComparer.Ordinal);

    /// <summary>The goods the rig line demands: machine parts and the nanobot packets. Ordinal-sorted.</summary>
    public static readonly IReadOnlySet<string> RigGoods = new SortedSet<string>(StringComparer.Ordinal)
        { "good.machine_parts", "part.mining_nanobots" };
}
