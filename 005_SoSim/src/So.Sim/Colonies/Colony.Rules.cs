using So.Sim.World;

namespace So.Sim.Colonies;

/// The rules of colonies: founding, terraforming, upkeep, production and trade.
public static class Colony
{
    /// <summary>Founds a colony on a body. A body with natural quality starts
    /// fully terraformed; a flare star caps the quality it can reach.</summary>
    public static ColonyState Found(uint system, SystemBody body, Guid owner,
        long step, ColonyRules rules, bool flareStar = false, string? people = null)
    => new()
    {
        System = system,
        Body = body.Id,
        Owner = owner,
        Class = body.Class,
        Size = ColonyRules.SizeOf(body),
        Thermal = body.Thermal,
        PopCapMult = ColonyRules.PopCapMult(body),
        Step = step,
        Quality = ColonyRules.NaturalQuality(body, people),
        // A body with natural quality needs no terraforming; any other starts
        // before the first stage.
        Stage = ColonyRules.NaturalQuality(body, people) > 0d
            ? TerraformStage.Done : TerraformStage.None,
        AllowancePerWeek = rules.DefaultAllowancePerWeek,
        ReserveDays = rules.ReserveDays,
        Moon = body.Kind == BodyKind.Moon,
        FlareStar = flareStar,
        QualityCap = flareStar ? rules.FlareQualityCap : 1d
    };

    /// <summary>The quality bar this colony can still reach: the flare-star cap
    /// until the storm shield is raised, plus what the ancestor seed adds.</summary>
    public static double CapOf(ColonyState s, ColonyRules rules)
    => Math.Min(1d, (s.FlareStar && !s.StormShield ? rules.FlareQualityCap : 1d)
        + (s.AncestorSeed ? AncestorSeedCap(s, rules) : 0d));

    /// <summary>The quality the ancestor seed adds to the cap; Biosphere
    /// Engineering 3 adds two points more.</summary>
    public static double AncestorSeedCap(ColonyState s, ColonyRules rules)
    => rules.AncestorSeedCap
        + (s.OwnerSkills is { } p && p.BiosphereEngineering >= 3 ? 0.02 : 0d);

    /// <summary>The skill factor on the running stage's length: Seed 1 shortens
    /// the seed stage, Atmosphere Engineering 3 the atmosphere stage, Biosphere
    /// Engineering 2 the biosphere stage.</summary>
    public static double StageSkillTime(ColonyState s)
    {
        // At most one factor applies, the one for the running stage. Without owner skills the
        // length is unscaled.
        if (s.OwnerSkills is not { } p) return 1d;
        if (p.SeedStage >= 1 && s.Stage == TerraformStage.Seed) return 0.9166666666666666;
        if (p.AtmosphereEngineering >= 3 && s.Stage == TerraformStage.Atmosphere)
            return 0.9047619047619048;
        if (p.BiosphereEngineering >= 2 && s.Stage == TerraformStage.Biosphere)
            return 0.8928571428571429;
        return 1d;
    }

    /// <summary>Skill discounts on a stage's inputs: Seed 2 makes power cells
    /// 15% cheaper in the seed and atmosphere stages, Atmosphere Engineering 2
    /// the greenhouse canister 10% cheaper in the atmosphere stage, Biosphere
    /// Engineering 1 seed stock and fertilizer 10% cheaper in the biosphere
    /// stage. Everything else keeps the base quantity.</summary>
    public static double StageSkillInput(ColonyState s, TerraformStage stage, string item)
    {
        if (s.OwnerSkills is not { } p) return 1d;
        // The factor multiplies the item's base quantity.
        if (p.SeedStage >= 2 && stage is (TerraformStage.Seed or TerraformStage.Atmosphere)
                && item == "part.power_cell") return 0.85d;
        if (p.AtmosphereEngineering >= 2 && stage == TerraformStage.Atmosphere
                && item == "part.greenhouse_canister") return 0.90d;
        if (p.BiosphereEngineering >= 1 && stage == TerraformStage.Biosphere
                && (item == "good.seed_stock" || item == "mat.fertilizer")) return 0.90d;
        return 1d;
    }

    /// <summary>The share of water ice the colony draws locally; Atmosphere
    /// Engineering 1 adds 5 points.</summary>
    public static double LocalIceShare(ColonyState s, ColonyRules rules)
    => rules.LocalIceShare + (s.OwnerSkills?.AtmosphereEngineering >= 1 ? 0.05d : 0d);

    /// <summary>Ice, rock, iron, carbon and desert worlds can be terraformed;
    /// other classes can't.</summary>
    public static bool Terraformable(ColonyState s) => s.Class is PlanetClass.Ice
        or PlanetClass.Rock or PlanetClass.Iron or PlanetClass.Carbon
        or PlanetClass.Desert;

    /// <summary>The people this colony can hold at its current quality.</summary>
    public static double PopulationCap(ColonyState s)
    => ColonyRules.PopBase(s.Size) * s.Quality * s.PopCapMult;

    /// <summary>The running stage's length in days: the base duration scaled by
    /// size, lengthened by TN2 nanobots and, in the biosphere stage, by the
    /// ancestor seed, shortened by skills and by extra nanobots.</summary>
    public static double StageLength(ColonyState s, ColonyRules rules)
    => s.Stage is >= TerraformStage.Seed and <= TerraformStage.Biosphere
        ? rules.StageOf(s.Stage).Days * ColonyRules.SizeMult(s.Size).days
          * (s.Tn2 ? 1d + rules.Tn2StageTime : 1d)
          * (s.AncestorSeed && s.Stage == TerraformStage.Biosphere
              ? 1d + rules.AncestorSeedStage3 : 1d)
          * StageSkillTime(s) / (1d + s.ExtraSpeed) : 0d;

    /// <summary>A stage's inputs over its whole length: scaled by size, the input
    /// scale and the colony's input multiplier, less the locally drawn ice, with
    /// skill discounts.</summary>
    public static IEnumerable<(string item, double qty)> StageInputs(ColonyState s,
        StageSpec spec, ColonyRules rules)
    {
        // For example, a size multiplier of 1.2, an input scale of 1 and Terraforming 4 (InputMult
        // 0.9) give 1.08.
        var scale = ColonyRules.SizeMult(s.Size).per * rules.InputScale * s.InputMult;
        foreach (var (item, daily) in spec.Inputs)
        {
            // Only the atmosphere stage's water ice is reduced. With a local share of 0.3 and
            // Atmosphere Engineering 1, 0.65 of it is still delivered.
            var localShare = spec.Stage == TerraformStage.Atmosphere && item == "ice.water"
                ? 1d - LocalIceShare(s, rules) : 1d;
            yield return (item, daily * scale * localShare * StageSkillInput(s, spec.Stage, item));
        }
    }

    /// <summary>A stage's one-time deliveries at its start.</summary>
    public static IEnumerable<(string item, double qty)> Upfront(StageSpec spec)
    => spec.Upfront;

    /// <summary>What the running stage consumes per day: its inputs spread over
    /// its length.</summary>
    public static IEnumerable<(string item, double perDay)> StageUse(ColonyState s,
        ColonyRules rules)
    {
        if (s.Stage is < TerraformStage.Seed or > TerraformStage.Biosphere) yield break;
        var days = StageLength(s, rules);
        // StageInputs gives totals for the whole stage, and they are spread over StageLength. A
        // longer stage (TN2, ancestor seed) therefore lowers the daily draw but not the total.
        foreach (var (item, daily) in StageInputs(s, rules.StageOf(s.Stage), rules))
            yield return (item, daily / days);
    }

    /// <summary>What the inhabitants consume per day; nothing while nobody
    /// lives there.</summary>
    public static IEnumerable<(string item, double perDay)> Upkeep(ColonyState s,
        ColonyRules rules, PlanetSkills? skills = null)
    {
        if (s.Population <= 0d) yield break;
        // Colony Administration: machine parts 12.5%/25% less at Level 1/3.
        var parts = (skills?.ColonyAdministration ?? 0) switch
        {
            >= 3 => 0.75d,
            1 or 2 => 0.875d,
            _ => 1d
        };
        (string item, double perDay)? heat = ColonyRules.ThermalUpkeepPer1000(s.Thermal);
        var heatDone = false;
        // An item skipped for local food and water still gets its thermal upkeep, from the line
        // after the loop.
        foreach (var (item, per1000) in rules.UpkeepPer1000)
        {
            // Local food and water fall away once the quality is high enough.
            if (s.Quality >= rules.LocalFoodWaterFrom
                && (item == "good.food" || item == "good.clean_water")) continue;
            // For example, 2000 people at 3 machine parts per 1000, with Administration 1, unrest
            // 0.5 and UnrestUpkeep 0.4, need 3 × 2 × 0.875 × 1.2 = 6.3 per day.
            var growing = item is "good.medical_supplies" or "good.machine_parts"
                ? 1d + rules.UnrestUpkeep * s.Unrest : 1d;
            // Thermal upkeep merges into the base line of the same item, and heatDone keeps it
            // from being added a second time below.
            var heatQty = heat is { } h && h.item == item ? h.perDay : 0d;
            if (heatQty > 0d) heatDone = true;
            yield return (item, per1000 * s.Population / 1000d
                * (item == "good.machine_parts" ? parts : 1d) * growing
                + heatQty * s.Population / 1000d);
        }
        // Thermal upkeep on an item the base list doesn't carry.
        if (heat is { } ht && !heatDone) yield return (ht.item, ht.perDay * s.Population / 1000d);
    }

    /// <summary>What inhabitation yields day to day, as quantity per item.</summary>
    public static IEnumerable<(string item, double perDay)> Produces(ColonyState s,
        ColonyRules rules, Func<string, double> price)
    {
        if (s.Population <= 0d) yield break;
        // This is a money value per day. Blight takes at most 90%, so at least a tenth of the
        // output is always left.
        var value = s.Population / 1000d * rules.OutputPer1000Day * s.Quality
            * s.Output * (1d - Math.Clamp(s.Blight, 0d, 0.9));
        foreach (var (item, share) in ColonyRules.Production(s.Class))
        {
            var p = price(item);
            // Items without a positive price are skipped, which also keeps the division below from
            // being by zero.
            if (p <= 0d) continue;
            // The value is converted into a quantity at today's price.
            yield return (item, value * share / p);
        }
    }

    /// <summary>The days the stock lasts at today's use (infinity if nothing
    /// is consumed).</summary>
    public static double RunwayDays(ColonyState s, ColonyRules rules)
    {
        var runway = double.PositiveInfinity;
        // Each item is compared on its own. For example, a stock of 30 against 2 per day gives 15
        // days.
        foreach (var (item, need) in StageUse(s, rules).Concat(Upkeep(s, rules)))
            if (need > 0d)
                runway = Math.Min(runway,
                    s.Stock.GetValueOrDefault(item) / need);
        return runway;
    }

    /// <summary>Start terraforming: the first stage's one-time deliveries at once.
    /// Refuses a body that can't take it, one already started, or one whose
    /// deliveries and first step's inputs aren't all here.</summary>
    public static (ColonyState state, Refusal refusal) StartTerraform(ColonyState s,
        ColonyRules rules)
    {
        if (!Terraformable(s)) return (s, Refusal.NotTerraformable);
        if (s.Stage != TerraformStage.None) return (s, Refusal.AlreadyStarted);
        var spec = rules.StageOf(TerraformStage.Seed);
        var next = s.Clone();
        // The stage is set on the clone first, so StageUse reports the seed stage's use for the
        // check below.
        next.Stage = TerraformStage.Seed;
        next.StageDays = 0;
        foreach (var (item, qty) in Upfront(spec))
            if (next.Stock.GetValueOrDefault(item) < qty - 1e-9) return (s, Refusal.MissingInputs);
        // The first step's inputs must already be on hand, or the stage would stall at once.
        if (StageUse(next, rules).Any(u =>
                next.Stock.GetValueOrDefault(u.item) < u.perDay * rules.StepDays - 1e-9))
            return (s, Refusal.MissingInputs);
        // Nothing is taken until every check has passed, and a refusal returns the untouched
        // state.
        foreach (var (item, qty) in Upfront(spec)) TakeStock(next, item, qty);
        next.MastUp = true;
        Report(next, new ColonyNote(ColonyReportKind.Terraforming, s.Step, "", 0d), rules);
        return (next, Refusal.None);
    }

    /// <summary>Settles people on a habitable colony; reports the arrival and
    /// any change of tier.</summary>
    public static (ColonyState state, Refusal refusal) Settle(ColonyState s, double people,
        ColonyRules rules)
    {
        // Zero, negative and non-finite arrivals are refused.
        if (people <= 0d || !double.IsFinite(people)) return (s, Refusal.NoColonists);
        if (s.Quality < rules.HabitableMark - 1e-9) return (s, Refusal.NotHabitable);
        var next = s.Clone();
        // The tier is read before and after the arrival, so a crossing is reported after the
        // arrival.
        var oldTier = next.Tier;
        next.Population += people;
        Report(next, new ColonyNote(ColonyReportKind.Settled, s.Step, "", people), rules);
        if (next.Tier != oldTier)
            Report(next, new ColonyNote(ColonyReportKind.Tier, s.Step, next.Tier.ToString(),
                next.Population), rules);
        return (next, Refusal.None);
    }

    /// <summary>Switches trade on or off and sets the weekly allowance and the
    /// reserve in days, both clamped.</summary>
    public static ColonyState SetTrade(ColonyState s, bool on, long allowance, double reserveDays)
    {
        var next = s.Clone();
        next.TradeOn = on;
        next.AllowancePerWeek = Math.Clamp(allowance, 0L, 1_000_000_000L);
        // A non-finite reserve falls back to 7 days.
        next.ReserveDays = Math.Clamp(double.IsFinite(reserveDays) ? reserveDays
            : 7d, 0d, 365d);
        return next;
    }

    /// <summary>How far this colony trades: its own radius capped by its tier's
    /// reach, or the tier's reach if none is set.</summary>
    public static int TradeRadiusOf(ColonyState s, ColonyRules rules)
    {
        var cap = rules.TradeReach(s.Tier);
        // A radius of 0 means the tier's reach, and a set radius never exceeds it.
        return s.TradeRadius > 0 ? Math.Min(s.TradeRadius, cap) : cap;
    }

    /// <summary>Named radius and market count. Radius 0 means the settlement tier's default.</summary>
    public static ColonyState SetTradeRadius(ColonyState s, int jumps, int markets)
    {
        var next = s.Clone();
        next.TradeRadius = Math.Clamp(jumps, 0, 1000);
        // A market count of 0 blocks trade in StepOnce while trade is on.
        next.TradeMarkets = markets;
        return next;
    }

    /// <summary>Steps the colony up to an absolute step; returns the new state, the
    /// net money to post, the sale proceeds, the purchases and the reports written.</summary>
    public static AdvanceResult Advance(ColonyState state, long toStep, ColonyRules rules,
        Func<string, double> price, double bank = double.PositiveInfinity, PlanetSkills? skills =
            null, int miningWorlds = 1)
    {
        // The caller's state is never changed; all stepping happens on the clone.
        var s = state.Clone();
        var k = skills ?? PlanetSkills.None;
        if (skills is not null)
        {
            s.OwnerSkills = skills;
            // Terraforming 2/4: stage inputs 5%/10% lower; eyeball worlds hold
            // half the people, 60% with Terraforming 5.
            s.InputMult = 1d - (k.Terraforming >= 2 ? 0.05d : 0d)
                - (k.Terraforming >= 4 ? 0.05d : 0d);
            if (s.Class == PlanetClass.Eyeball)
                s.PopCapMult = k.Terraforming >= 5 ? 0.6d : 0.5d;
        }
        var seq0 = s.ReportSeq;
        var spent = 0d;
        var funds = 0d;
        // A colony left quiet for long catches up at most a year of steps.
        var backStep = toStep - (long)Math.Ceiling(365d / rules.StepDays);
        var retireStep = Math.Max(s.Step, backStep);
        s.Step = Math.Max(s.Step, retireStep);
        while (s.Step < toStep)
        {
            // StepOnce returns the proceeds and then the purchases. The money a step may spend is
            // therefore the bank plus the proceeds so far minus the purchases so far. With the
            // default infinite bank, only the weekly allowance limits buying.
            var (extraSpent, extraFunds) = StepOnce(s, rules, price,
                bank + spent - funds, k, Math.Max(1, miningWorlds));
            spent += extraSpent;
            funds += extraFunds;
            s.Step++;
        }
        // Only whole money is posted, and Posted remembers what has already gone out, so fractions
        // carry over to later advances. For example, sold 120.7 and bought 50.2 give net 70; with
        // 65 posted, the delta is 5.
        var net = (long)Math.Floor(s.SoldTotal - s.BoughtTotal);
        var delta = net - s.Posted;
        s.Posted += delta;
        // Only the reports written during this advance.
        var suffix = s.Reports.Where(r => r.Seq > seq0).ToArray();
        return new(s, delta, spent, funds, suffix);
    }

    /// <summary>
    /// One simulated step. It returns the sale proceeds first and the purchases second, and Advance
    /// unpacks them in that order. The order inside is fixed: week rollover, raid recovery,
    /// terraforming, mining, upkeep, growth or decline, then production and sales.
    /// </summary>
    private static (double extraSpent, double extraFunds) StepOnce(ColonyState s,
        ColonyRules rules, Func<string, double> price, double funds, PlanetSkills k,
        int miningWorlds)
    {
        var dt = rules.StepDays;

        // The week rolls over.
        var week = (long)Math.Floor(s.Step * dt / 7d);
        if (week != s.Week)
        {
            s.Week = week;
            s.WeekSpent = 0d;
        }

        // A raided throughput recovers.
        s.Throughput = Math.Min(1d, s.Throughput + rules.RaidRecoveryPerDay * dt);

        // While a mining operation runs, terraforming proceeds at its priority,
        // a tenth slower without both free slots.
        var running = PlanetaryMining.Running(s);
        // A priority of 0 stops terraforming, because Terraform returns on dt <= 0.
        var miningPriority = running ? s.Mining!.Priority * (k.BothFree ? 1.0 : 0.9) : 1d;
        Terraform(s, rules, dt * miningPriority);
        // Terraforming runs first, so TerraformShort reflects this step.
        var mining = running && miningPriority > 0d
                     && s.Stage is >= TerraformStage.Seed and <= TerraformStage.Biosphere
                     && !s.TerraformShort;
        PlanetaryMining.Step(s, rules, k, miningWorlds, mining);
        // Terraforming and mining still run on an empty colony.
        if (s.Population <= 0) return (0d, 0d); // nobody to tax, price, or trade with

        var blocked = s.TradeOn && s.TradeMarkets == 0;
        if (blocked != s.TradeBlocked)
        {
            s.TradeBlocked = blocked;
            Report(s, blocked
                ? new ColonyNote(ColonyReportKind.TradeBlocked, s.Step, "", TradeRadiusOf(s, rules))
                : new ColonyNote(ColonyReportKind.TradeOpen, s.Step, "", Math.Max(0, s.TradeMarkets)),
                rules);
        }
        var trading = s.TradeOn && !blocked;

        var boughtStep = 0d;
        string? firstShort = null; // the first good a shortfall turned away
        foreach (var (item, ratePerDay) in Upkeep(s, rules, k).ToArray())
        {
            var need = ratePerDay * dt;
            var onHand = Math.Min(s.Stock.GetValueOrDefault(item), need);
            TakeStock(s, item, onHand);
            var shortfall = need - onHand;
            if (shortfall <= 1e-12) continue;
            // Bought goods cover the need directly and never enter the stock. The untraded rest
            // stays short.
            var wanted = shortfall * TradeShare(s, rules); // the tradeable part of the shortfall
            // For example, a shortfall of 10 at share 0.8, price 5, markup 1.5 and war demand 1.2
            // costs 72.
            var cost = wanted * price(item) * rules.ImportMarkup * s.WarDemand;
            // The purchase is all or nothing per item. Anything over the step's money or the
            // week's allowance, or a zero price, leaves the item short.
            if (trading && cost > 0d &&
                boughtStep + cost <= funds &&
                s.WeekSpent + cost <= s.AllowancePerWeek + 1e-9)
            {
                s.WeekSpent += cost;
                s.BoughtTotal += cost;
                boughtStep += cost;
                if (shortfall - wanted > 1e-12 && firstShort is null) firstShort = item;
            }
            else firstShort ??= item;
        }

        var wasShort = s.UpkeepShort;
        s.UpkeepShort = firstShort is not null;
        var oldTier = s.Tier;
        if (!s.UpkeepShort)
        {
            var cap = PopulationCap(s);
            // Growth only raises the population toward the cap; a population above a lowered cap
            // is not cut.
            if (s.Population < cap)
                s.Population = Math.Min(cap,
                    s.Population * (1d + rules.GrowthPerWeek * dt / 7d));
            s.Output = Math.Min(1d, s.Output + rules.OutputRecoveryPerWeek * dt / 7d);
            if (wasShort) Report(s, new ColonyNote(ColonyReportKind.UpkeepRestored, s.Step, "", 0d), rules);
        }
        else
        {
            // Colony Administration 2 sets the weekly output drop to 0.15.
            var drop = k.ColonyAdministration >= 2 ? 0.15d : rules.OutputDropPerWeek;
            s.Output = Math.Max(rules.OutputFloor, s.Output - drop * dt / 7d);
            if (!wasShort) Report(s, new ColonyNote(ColonyReportKind.UpkeepShort, s.Step, firstShort!, 0d), rules);
        }

        // An upkeep shortage names the item. A terraforming shortage alone keeps the item
        // Terraform set, and with neither the field is cleared.
        s.ShortOf = s.UpkeepShort || s.TerraformShort
            ? (s.UpkeepShort ? firstShort! : s.ShortOf) : "";

        if (s.Tier != oldTier)
            Report(s, new ColonyNote(ColonyReportKind.Tier, s.Step, s.Tier.ToString(), s.Population), rules);

        // Output goes to the stock; with trade on, what lies above the reserve is sold.
        var boughtExtra = 0d;
        foreach (var (item, perDay) in Produces(s, rules, price).ToArray())
        {
            AddStock(s, item, perDay * dt);
            if (!trading) continue;
            // The amount kept is the reserve of production plus that of upkeep. For example, 4 per
            // day over 7 days plus 2 per day of upkeep gives 42.
            boughtExtra += Sell(s, rules, price, item,
                perDay * s.ReserveDays + ReserveOfUpkeep(s, rules, item));
        }
        // What the rigs stored is sold down to a base store per rig.
        if (trading && s.Mining is not null)
            foreach (var item in s.Automated.Keys.ToArray())
                boughtExtra += Sell(s, rules, price, item,
                    Math.Max(1, s.Mining.Rigs.Count) * PlanetaryMining.BaseStore(RigTier.I)
                    * (k.ColonyMining >= 2 ? 0.25 : 0.5));
        return (boughtExtra, boughtStep);
    }

    /// <summary>Sells the tradeable share of an item's stock above the kept amount;
    /// returns the proceeds.</summary>
    private static double Sell(ColonyState s, ColonyRules rules, Func<string, double> price,
        string item, double keep)
    {
        var sellable = (s.Stock.GetValueOrDefault(item) - keep) * TradeShare(s, rules);
        if (sellable <= 1e-12 || price(item) <= 0d) return 0d;
        // TakeStock draws the automated share first. AutomatedSold gets the proceeds in proportion
        // to it.
        var fromStored = TakeStock(s, item, sellable); // the automated build-up first
        // For example, 10 units at price 5, ExportRealized 0.8 and fee 0.05 give 38.
        var proceeds = sellable * price(item) * rules.ExportRealized * (1d - rules.SaleFee);
        s.SoldTotal += proceeds;
        s.AutomatedSold += proceeds * fromStored / sellable;
        return proceeds;
    }

    /// <summary>What is needed to stay (per day) held as this colony's reserve, of one item.</summary>
    private static double ReserveOfUpkeep(ColonyState s, ColonyRules rules, string item)
    {
        // The reserve is the first matching upkeep line times ReserveDays.
        foreach (var (i, perDay) in Upkeep(s, rules))
            if (i == item) return perDay * s.ReserveDays;
        return 0d;
    }

    /// <summary>Advances the running stage by dt days when the mast stands and its
    /// inputs are on hand; otherwise reports what is short.</summary>
    private static void Terraform(ColonyState s, ColonyRules rules, double dt)
    {
        if (s.Stage is < TerraformStage.Seed or > TerraformStage.Biosphere)
        {
            // Outside a running stage there is nothing to be short of.
            s.TerraformShort = false;
            return;
        }
        if (dt <= 0d) return;
        var length = StageLength(s, rules);
        // The use is read once, so the check and the draw use the same rates.
        var feed = StageUse(s, rules).ToArray();
        // With the mast down, the mast kit is the missing item. Otherwise the first input not
        // covered for dt days is missing. When every input is covered, FirstOrDefault gives a
        // default tuple whose item is null.
        var missing = s.MastUp
            ? feed.FirstOrDefault(u => s.Stock.GetValueOrDefault(u.item) < u.perDay * dt - 1e-9).item
            : "kit.control_mast";
        if (missing is not null)
        {
            // Reported only on the first step of a shortage, like the restored note below.
            if (!s.TerraformShort) Report(s, new ColonyNote(ColonyReportKind.UpkeepShort, s.Step, missing, 0d), rules);
            s.TerraformShort = true;
            s.ShortOf = missing;
            return;
        }
        if (s.TerraformShort) { Report(s, new ColonyNote(ColonyReportKind.UpkeepRestored, s.Step, "", 0d), rules); s.TerraformShort = false; }
        if (!s.UpkeepShort) s.ShortOf = "";
        // Inputs are taken only once all of them are on hand, so a step advances either fully or
        // not at all.
        foreach (var (item, perDay) in feed) TakeStock(s, item, perDay * dt);

        var spec = rules.StageOf(s.Stage);
        var wasHabitable = s.Quality >= rules.HabitableMark - 1e-9;
        s.StageDays = Math.Min(length, s.StageDays + dt);
        // Quality never rises above the cap.
        s.Quality = Math.Min(s.QualityCap,
            spec.Q0 + (spec.Q1 - spec.Q0) * s.StageDays / length);
        if (!wasHabitable && s.Quality >= rules.HabitableMark - 1e-9)
            Report(s, new ColonyNote(ColonyReportKind.NewlyHabitable, s.Step, "", s.Quality), rules);

        // A stage ends only once it has reached its full length.
        if (s.StageDays < length - 1e-9) return;
        Report(s, new ColonyNote(ColonyReportKind.TerraformStage, s.Step, spec.Name, (byte)s.Stage), rules);
        // This relies on the stages being consecutive values with Done right after Biosphere.
        s.Stage = (TerraformStage)((byte)s.Stage + 1);
        s.StageDays = 0d;
        // Extra nanobot speed lasts for one stage only.
        s.ExtraSpeed = 0d;
        if (s.Stage == TerraformStage.Done)
            Report(s, new ColonyNote(ColonyReportKind.TerraformDone, s.Step, "", s.Quality), rules);
    }

    /// <summary>Applies a TN2 nanobot pack to the running stage, once.</summary>
    public static (ColonyState state, Refusal refusal) UseTn2(ColonyState s, ColonyRules rules)
    {
        if (s.Stage is < TerraformStage.Seed or > TerraformStage.Biosphere || s.Tn2)
            return (s, Refusal.Invalid);
        var count = StageNanobots(s, rules);
        if (s.Stock.GetValueOrDefault("part.tn2_nanobots") < count - 1e-9)
            return (s, Refusal.MissingInputs);
        var next = s.Clone();
        TakeStock(next, "part.tn2_nanobots", count);
        // The pack count is read before Tn2 is set. Rescale then converts the progress already
        // made to the new length.
        Rescale(next, rules, () => next.Tn2 = true);
        return (next, Refusal.None);
    }

    /// <summary>Applies the one-use ancestor seed: it lengthens the biosphere
    /// stage and raises the quality cap.</summary>
    public static (ColonyState state, Refusal refusal) UseAncestorSeed(ColonyState s,
        ColonyRules rules)
    {
        if (s.AncestorSeed || !Terraformable(s)) return (s, Refusal.Invalid);
        if (s.Stock.GetValueOrDefault("mat.ancestor_seed")
                < 1d - 1e-9) return (s, Refusal.MissingInputs);
        var next = s.Clone();
        TakeStock(next, "mat.ancestor_seed", 1d);
        Rescale(next, rules, () => next.AncestorSeed = true);
        // The cap is recomputed after the flag is set, so the seed's bonus counts.
        next.QualityCap = CapOf(next, rules);
        return (next, Refusal.None);
    }

    /// <summary>Adds extra nanobots to speed the running stage, one speed step per
    /// quarter of the stage's own nanobot need, up to the rules' ceiling, or 35%
    /// with Terraforming 3.</summary>
    public static (ColonyState state, Refusal refusal) AddExtraNanobots(ColonyState s,
        double count, ColonyRules rules, PlanetSkills? skills = null)
    {
        if (s.Stage is < TerraformStage.Seed or > TerraformStage.Biosphere || !(count > 0d))
            return (s, Refusal.Invalid);
        if (s.Stock.GetValueOrDefault("part.biome_nanobots") < count - 1e-9)
            return (s, Refusal.MissingInputs);
        // The floor at 1e-9 prevents a division by zero when the stage takes no nanobots.
        var baseNano = Math.Max(1e-9, StageNanobots(s, rules));
        var cap = skills?.Terraforming >= 3 ? 0.35d : rules.ExtraNanobotCap;
        // This converts the current speed back into the nanobots already counted. For example,
        // 0.10 with step 0.05 and base 40 equals 20.
        var packs = s.ExtraSpeed / rules.ExtraNanobotStep * 0.25 * baseNano;
        // One speed step is granted per whole quarter of the base need. With base 40, step 0.05
        // and 20 nanobots, the speed is floor(20/10) × 0.05 = 0.10. The 1e-9 keeps floor from
        // losing a step to rounding.
        var speed = Math.Min(cap, Math.Floor((packs + count) / baseNano / 0.25 + 1e-9)
            * rules.ExtraNanobotStep);
        var next = s.Clone();
        // The full count is always taken, even when the speed does not rise because of the cap or
        // a part quarter.
        TakeStock(next, "part.biome_nanobots", count);
        Rescale(next, rules, () => next.ExtraSpeed = speed);
        return (next, Refusal.None);
    }

    /// <summary>Destroys the mast; with Seed 3, during a running stage, a mast kit
    /// on hand is used up instead and the mast keeps standing.</summary>
    public static ColonyState DestroyMast(ColonyState s, ColonyRules rules)
    {
        // Destroying a mast that is already down changes nothing and reports nothing.
        if (!s.MastUp) return s;
        var next = s.Clone();
        Report(next, new ColonyNote(ColonyReportKind.MastDestroyed, s.Step, "", 0d), rules);
        // With Seed 3 the destruction is still reported, but the kit is used up and the mast
        // stays.
        if (s.OwnerSkills is { SeedStage: >= 3 }
            && s.Stage is >= TerraformStage.Seed and <= TerraformStage.Biosphere
            && next.Stock.GetValueOrDefault("kit.control_mast") >= 1d - 1e-9)
        {
            TakeStock(next, "kit.control_mast", 1d);
            return next;
        }
        next.MastUp = false;
        return next;
    }

    /// <summary>Raise a destroyed mast by consuming a mast kit.</summary>
    public static (ColonyState state, Refusal refusal) RaiseMast(ColonyState s)
    {
        if (s.MastUp) return (s, Refusal.Invalid);
        if (s.Stock.GetValueOrDefault("kit.control_mast") < 1d - 1e-9)
            return (s, Refusal.MissingInputs);
        var next = s.Clone();
        TakeStock(next, "kit.control_mast", 1d);
        next.MastUp = true;
        return (next, Refusal.None);
    }

    /// <summary>Raise the shield on a flare star, with Colony Engineering 3: the
    /// flare-star cap no longer applies.</summary>
    public static (ColonyState state, Refusal refusal) BuildStormShield(ColonyState s,
        PlanetSkills skills, ColonyRules rules)
    {
        if (!s.FlareStar || s.StormShield || skills.ColonyEngineering < 3)
            return (s, Refusal.Invalid);
        if (s.Stock.GetValueOrDefault("kit.storm_shield") < 1d - 1e-9)
            return (s, Refusal.MissingInputs);
        var next = s.Clone();
        TakeStock(next, "kit.storm_shield", 1d);
        next.StormShield = true;
        // The cap is recomputed after the shield is set, which lifts the flare limit.
        next.QualityCap = CapOf(next, rules);
        return (next, Refusal.None);
    }

    /// <summary>A raid cuts the trade throughput, never below the raid floor.
    /// Recovery is the ordinary climb per day.</summary>
    public static ColonyState Raid(ColonyState s, ColonyRules rules)
    {
        var next = s.Clone();
        next.Throughput = Math.Max(rules.RaidFloor, next.Throughput - rules.RaidCut);
        next.LastRaidStep = s.Step;
        Report(next, new ColonyNote(ColonyReportKind.Raided, s.Step, "", next.Throughput), rules);
        return next;
    }

    /// <summary>Whether the colony can be raided at a step: trading, inhabited,
    /// owned, and the raid spacing passed since the last raid.</summary>
    public static bool Raidable(ColonyState s, ColonyRules rules, long step)
    => s.TradeOn && s.Population > 0 && s.Owner != Guid.Empty
        && (step - s.LastRaidStep) * rules.StepDays >= rules.RaidSpacingDays - 1e-9;

    /// <summary>Conditions: unrest, the war's pull on essentials, the front line and
    /// a blockade. Reports when a blockade or front begins or ends, so the change is
    /// never silent.</summary>
    public static ColonyState SetConditions(ColonyState s, double unrest, double warDemand,
        bool front, bool blockaded, ColonyRules rules)
    {
        // Non-finite unrest counts as none, and war demand never falls below 1.
        unrest = Math.Clamp(double.IsFinite(unrest) ? unrest : 0d, 0d, 1d);
        warDemand = Math.Max(1d, double.IsFinite(warDemand) ? warDemand : 1d);
        // Unchanged conditions return the same instance, with no clone and no report.
        if (s.Unrest == unrest && s.WarDemand == warDemand && s.Front == front
            && s.Blockaded == blockaded) return s;
        var next = s.Clone();
        next.Unrest = unrest;
        next.WarDemand = warDemand;
        // Only a change is reported; restating the same condition says nothing.
        if (next.Population > 0 && blockaded != s.Blockaded)
            Report(next, blockaded
                ? new ColonyNote(ColonyReportKind.Blockaded, s.Step, "", rules.RaidFloor)
                : new ColonyNote(ColonyReportKind.BlockadeLifted, s.Step, "", 0d), rules);
        if (next.Population > 0 && front != s.Front)
            Report(next, front
                ? new ColonyNote(ColonyReportKind.FrontLine, s.Step, "", warDemand)
                : new ColonyNote(ColonyReportKind.FrontLifted, s.Step, "", 0d), rules);
        next.Front = front;
        next.Blockaded = blockaded;
        return next;
    }

    /// <summary>Sets the share of output a blight takes, at most 90%.</summary>
    public static ColonyState SetBlight(ColonyState s, double cut)
    {
        // A non-finite cut counts as no blight.
        cut = Math.Clamp(double.IsFinite(cut) ? cut : 0d, 0d, 0.9);
        if (s.Blight == cut) return s;
        var next = s.Clone();
        next.Blight = cut;
        return next;
    }

    /// <summary>Its traded reach today: held throughput under local unrest, and while
    /// blockaded, no more than the raid floor.</summary>
    public static double TradeShare(ColonyState s, ColonyRules rules)
    {
        // For example, throughput 0.8, an unrest cut of 0.5 and unrest 0.4 give 0.64. A blockade
        // with a floor of 0.3 lowers that to 0.3.
        var open = s.Throughput * (1d - rules.UnrestTradeCut * s.Unrest);
        return s.Blockaded ? Math.Min(open, rules.RaidFloor) : open;
    }

    /// <summary>The biome nanobots the running stage takes over its length.</summary>
    private static double StageNanobots(ColonyState s, ColonyRules rules)
    => StageInputs(s, rules.StageOf(s.Stage), rules)
        .Where(i => i.item == "part.biome_nanobots").Sum(i => i.qty);

    /// <summary>Keeps the stage's fractional progress across a change that alters
    /// its length.</summary>
    private static void Rescale(ColonyState s, ColonyRules rules, Action change)
    {
        var length0 = StageLength(s, rules);
        var progress = length0 > 0 ? s.StageDays / length0 : 0d;
        change();
        // Fractional progress is kept. For example, 10 of 40 days, with TN2 making the stage 50
        // days, becomes 12.5 days.
        s.StageDays = progress * StageLength(s, rules);
    }

    /// <summary>This colony's services at its tier: bay slots and how fully they
    /// are staffed, and with Colony Engineering 1 a yard, bank, shipyard and
    /// storage by tier, plus its market class.</summary>
    public static ColonyServices Services(ColonyState s, PlanetSkills skills)
    {
        var tier = s.Tier;
        var slots = ColonyRules.BaySlots(tier);
        var headroom = skills.ColonyAdministration >= 3 ? 2000 : 2500;
        // Outposts get a fixed share. Other tiers fill by population, up to 1. For example, 6000
        // people in 3 slots at 2500 each gives 0.8. With zero slots the share is 0, which also
        // avoids a division by zero.
        var headcount = tier == ColonyTier.Outpost
            ? skills.ColonyFounding >= 3 ? 0.6d : 0.5d
            : slots == 0 ? 0d : Math.Min(1d, s.Population / (headroom * slots));
        var engine = skills.ColonyEngineering >= 1;
        return new(tier, slots, headcount,
            FuelAndRepairs: engine && tier >= ColonyTier.Outpost,
            Refinery: engine && tier >= ColonyTier.Settlement,
            LabSlot: engine && tier == ColonyTier.Colony,
            Drydock: engine && tier == ColonyTier.Colony,
            ColonyRules.MarketClassOf(tier)?.ToString() ?? "");
    }

    /// <summary>Goods into the stock — a dispatch delivered here.</summary>
    public static ColonyState Supply(ColonyState s, string item, double quantity)
    {
        var next = s.Clone();
        AddStock(next, item, quantity);
        return next;
    }

    /// <summary>Takes goods out of the stock for a shipment; null if not enough is on hand.</summary>
    public static ColonyState? Collect(ColonyState s, string item, double quantity)
        => CollectTagged(s, item, quantity) is { } c ? c.state : null;

    public static (ColonyState state, double automated)? CollectTagged(ColonyState s,
        string item, double quantity)
    {
        if (s.Stock.GetValueOrDefault(item) < quantity - 1e-9) return null;
        var next = s.Clone();
        // The amount taken is capped at the stock, so a shortfall within the tolerance never goes
        // negative.
        var taken = TakeStock(next, item,
            Math.Min(quantity, next.Stock.GetValueOrDefault(item)));
        // The second value is the automated part taken.
        return (next, taken);
    }

    /// <summary>A captured colony passes to its conqueror; trade is switched off
    /// and the allowance goes back to the default.</summary>
    public static ColonyState Captured(ColonyState s, Guid conqueror, ColonyRules rules)
    {
        var next = s.Clone();
        next.Owner = conqueror;
        next.TradeOn = false;
        next.AllowancePerWeek = rules.DefaultAllowancePerWeek;
        Report(next, new ColonyNote(ColonyReportKind.Captured, s.Step, "", 0d), rules);
        return next;
    }

    /// <summary>Adds an amount to an item's stock, and the part of it that is
    /// automated collection.</summary>
    internal static void AddStock(ColonyState s, string item, double q, double automated = 0d)
    {
        if (q <= 0d) return;
        s.Stock[item] = s.Stock.GetValueOrDefault(item) + q;
        // The automated share never exceeds the amount added.
        if (automated > 0d)
            s.Automated[item] = s.Automated.GetValueOrDefault(item) + Math.Min(q, automated);
    }

    /// <summary>Removes stock, taking first from its automated share; returns the
    /// automated part taken.</summary>
    internal static double TakeStock(ColonyState s, string item, double q)
    {
        if (q <= 0d) return 0d;
        var on = s.Stock.GetValueOrDefault(item) - q;
        // Traces at or below 1e-9 are dropped from the stock.
        if (on <= 1e-9) s.Stock.Remove(item);
        else s.Stock[item] = on;
        var stored = s.Automated.GetValueOrDefault(item);
        if (stored <= 0d) return 0d;
        var taken = Math.Min(stored, q);
        // The automated share is kept no larger than the stock left. For example, with stock 10
        // and 6 automated, taking 4 returns 4 and keeps 2; taking 9 returns 6 and removes the
        // entry.
        var keep = Math.Min(stored - taken, Math.Max(0d, on));
        if (keep <= 1e-9) s.Automated.Remove(item); else s.Automated[item] = keep;
        return taken;
    }

    internal static void Note(ColonyState s, ColonyNote r, ColonyRules rules) => Report(s, r,
        rules);

    /// <summary>Appends a numbered report, keeping at most the rules' count.</summary>
    private static void Report(ColonyState s, ColonyNote r, ColonyRules rules)
    {
        // The note is copied, so the caller's note never gets a Seq.
        var note = r with { };
        // Numbers keep rising even when old reports are dropped; the oldest go first.
        note.Seq = ++s.ReportSeq;
        s.Reports.Add(note);
        while (s.Reports.Count > rules.MaxReports) s.Reports.RemoveAt(0);
    }

    /// <summary>A pool of would-be colonists: how many were drawn and on which day;
    /// the draw fades with a half-life.</summary>
    public readonly record struct Pool(double Drained, double AtDay)
    {
        /// <summary>
        /// The draw halves every half-life. For example, 100 drawn with a 10-day half-life is 25
        /// after 20 days.
        /// </summary>
        public double DrainedAt(double day, ColonyRules rules) => Drained
            * Math.Pow(0.5, Math.Max(0d, day - AtDay) / rules.PoolHalfLifeDays);

        /// <summary>The colonists on offer today and the colonist fee, which rises
        /// from the base fee toward the maximum the more has recently been drawn.</summary>
        public (double stock, long fee) Offer(double day, ColonyRules rules)
        {
            var drained = DrainedAt(day, rules);
            var stock = Math.Max(0d, rules.PoolPerDay - drained);
            // For example, with 200 per day and 50 drawn, tightness is 0.25. A fee from 100 to 500
            // then gives 200.
            var tightness = Math.Clamp(drained / rules.PoolPerDay, 0d, 1d);
            return (stock, (long)Math.Round(rules.ColonistFee
                + (rules.ColonistFeeMax - rules.ColonistFee) * tightness));
        }

        /// <summary>
        /// The earlier draw decays to this day, the new people are added, and the clock restarts.
        /// </summary>
        public Pool Drain(double people, double day, ColonyRules rules)
        => new(DrainedAt(day, rules) + people, day);
    }

    /// <summary>Why an order was refused.</summary>
    public enum Refusal : byte
    {
        /// <summary>
        /// None is 0, the default value of a Refusal.
        /// </summary>
        None = 0,
        NotTerraformable,
        AlreadyStarted,
        MissingInputs,
        NotHabitable,
        NoColonists,
        Invalid
    }
}
