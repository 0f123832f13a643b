using So.Catalog;
using So.Sim.Skills;

namespace So.Sim.Science;

/// <summary>Comments 424 + 432 + 441 as rules over the ship's bio state: how hulls age, grow
/// biohacks, heal, and what those change to the ship itself. Pure arithmetic over the authored
/// tables; no ship or world reference.</summary>
public static class LivingHulls
{
    // The skill ladders owned here (ids in the review scheme above).
    public const string GraftTending = "science.graft_tending";
    public const string GelCulture = "science.gel_culture";
    public const string RegrowthCare = "science.regrowth_care";
    public const string GraftSurgery = "science.graft_surgery";
    public const string Biohacks = "science.biohacks";
    public const string Husbandry = "science.husbandry";
    public const string AdapterCraft = "science.adapter_craft";
    public const string DeepGrafting = "science.deep_grafting";
    public const string AppliedResearch = "science.applied_research";

    public const string GraftPrefix = "bio."; // priced parts overlaid onto the ship as "<cat>.<id>"

    /// <summary>The stage a hull has grown to after this long. <see cref="Husbandry"/> is applied
    /// to the <i>age</i>, not to the stage window.</summary>
    public static Maturity StageOf(LivingNumbers n, double minutes) => minutes >= n.MaturityHours[1] * 60 ? Maturity.Old
        : minutes >= n.MaturityHours[0] * 60 ? Maturity.Mature : Maturity.Young;

    /// <summary>Advance a hull one elapsed span. Husbandry rank &ge; 2 speeds the rate up.</summary>
    public static void Age(LivingNumbers n, LivingHull s, double minutes, SkillSet set)
        => s.Minutes += minutes * (set.LiveRank(Husbandry) >= 2 ? 1 + n.HusbandryFaster : 1);

    /// <summary>Open biohack slots this hull has now. Zero for an inorganic ship or with no
    /// <see cref="Biohacks"/> points; one or two from rank 1/2; one more when the hull is Old under
    /// <see cref="Husbandry"/> 3; one more under <see cref="DeepGrafting"/> 1 on tier &ge; 4 hulls.
    /// Capped at <see cref="LivingNumbers.MaxSlots"/>.</summary>
    public static int Slots(LivingNumbers n, LivingHull s, SkillSet set, int hullTier, bool organic)
    {
        // An inorganic ship gets no slots whatever its skills, so the checks below never lift it
        // above zero.
        if (!organic)
        {
            return 0;
        }
        // Biohacks ranks above 2 add nothing; the base is 0, 1 or 2.
        var r = Math.Min(2, set.LiveRank(Biohacks));
        if (r == 0)
        {
            return 0;
        }
        // The stage is read from the aged minutes, so Husbandry's faster ageing brings this bonus
        // sooner.
        if (set.LiveRank(Husbandry) >= 3 && StageOf(n, s.Minutes) == Maturity.Old)
        {
            r++;
        }
        if (set.LiveRank(DeepGrafting) >= 1 && hullTier >= 4)
        {
            r++;
        }
        // Example: rank 2, an Old hull under Husbandry 3 and DeepGrafting on tier 5 give 4, which
        // is then cut to MaxSlots.
        return Math.Min(n.MaxSlots, r);
    }

    /// <summary>Why graft <paramref name="biohack"/> cannot go on, or <see cref="BiohackRefusal.None"/>.
    /// Keeping the refusal split from the effect is what lets a refused install spend nothing.</summary>
    public static BiohackRefusal CanInstall(
        ScienceCatalog c,
        LivingHull s,
        SkillSet set,
        int hullTier,
        bool organic,
        string biohack,
        bool regrowthUnique)
    {
        // The order decides which refusal is reported: ship, then skill, then catalog, then
        // duplicates, stacking and slots.
        if (!organic)
        {
            return BiohackRefusal.NotOrganic;
        }
        if (set.LiveRank(Biohacks) < 1)
        {
            return BiohackRefusal.NoSkill;
        }
        var b = c.Biohack(biohack);
        if (b is null)
        {
            return BiohackRefusal.Unknown;
        }
        // A duplicate is refused even when a slot is free.
        if (s.Biohacks.Contains(biohack))
        {
            return BiohackRefusal.Installed;
        }
        // Only a hack with positive Regrowth is refused here; other hacks pass this check whatever
        // regrowthUnique says.
        if (b.Regrowth > 0 && regrowthUnique)
        {
            // Comment 441: a second regrowth biohack would double the regen bars; that stack is
            // refused.
            return BiohackRefusal.Stacks;
        }

        // The count is compared with >=, so a hull already holding as many hacks as it has slots
        // is full.
        return s.Biohacks.Count >= Slots(c.LivingRules, s, set, hullTier, organic)
            ? BiohackRefusal.NoSlot
            : BiohackRefusal.None;
    }

    /// <summary>Comment 441: hacks held at <see cref="Biohacks"/> rank 3 outlive the adapter
    /// they were grafted through.</summary>
    public static bool KeepsGraftOnRemove(SkillSet set) => set.LiveRank(Biohacks) >= 3;

    /// <summary>The hull's effect on the ship (comments 432/441). Mods are multipliers so the
    /// ship's own stats and this compose. Scarred slots sort into a fingerprint string.</summary>
    public static LivingMods Mods(
        ScienceCatalog c,
        LivingHull s,
        SkillSet set,
        bool organic,
        bool regrowthUnique,
        long now)
    {
        var n = c.LivingRules;
        var m = LivingMods.None;
        // The adapter output applies before the organic check, so inorganic ships keep it too.
        if (set.LiveRank(AdapterCraft) >= 1)
        {
            m = m with { StarvedOutput = n.AdapterStarvedOutput };
        }

        // An inorganic ship keeps every other multiplier at the None values.
        if (!organic)
        {
            return m;
        }

        double armour = 0, regen = 0, turn = 0, speed = 0, draw = 0, hazard = 0;
        double delay = 0;
        if (set.LiveRank(GraftTending) >= 1)
        {
            delay = n.GraftTendingDelaySeconds;
        }

        // Ranks above 3 read entry 3, so RegrowthCareRate needs at least four entries.
        var care = Math.Clamp(set.LiveRank(RegrowthCare), 0, 3);
        regen += n.RegrowthCareRate[care];
        if (care >= 3)
        {
            // The longer of the two delays wins; they do not add.
            delay = Math.Max(delay, n.RegrowthCareDelaySeconds);
        }

        if (s is not null)
        {
            var costCut = set.LiveRank(DeepGrafting) >= 2 ? 1 - n.DeepGraftingCostCut : 1;
            // Only the harmful side of each stat is scaled. With a cost cut of 0.25, Draw +0.2
            // becomes +0.15 and Armour -0.1 becomes -0.075, while helpful values pass unchanged.
            double Part(double x, bool goodWhenPositive) => goodWhenPositive ? x < 0 ? x * costCut : x : x > 0 ? x * costCut : x;
            foreach (var id in s.Biohacks)
            {
                var b = c.Biohack(id);
                // An id missing from the catalog stays installed but adds nothing.
                if (b is null)
                {
                    continue;
                }
                armour += Part(b.Armour, true);
                // While regrowthUnique is set, positive hack regrowth is dropped but negative
                // regrowth still counts.
                regen += b.Regrowth > 0 && regrowthUnique ? 0 : Part(b.Regrowth, true);
                turn += Part(b.Turn, true);
                speed += Part(b.TopSpeed, true);
                draw += Part(b.Draw, false);
                hazard += Part(b.Hazard, false);
            }
        }

        // The ordinal sort makes the fingerprint the same whatever the dictionary order. No scars
        // gives an empty string, which leaves ScarOutput at 1.
        var scarred = s is null
            ? ""
            : string.Join('|', s.Scars.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // Bonuses add before the 1 is added, so two +10% hacks give 1.2, not 1.21. Regrowth is
        // floored at 0 and Draw and Hazard at 0.1, while Armour, Turn and TopSpeed are not
        // floored.
        return m with
        {
            Armour = 1 + armour,
            Regrowth = Math.Max(0, 1 + regen),
            RegrowthDelayTicks = (int)Math.Round(delay * SimConstants.SimulationTickHz),
            Turn = 1 + turn,
            TopSpeed = 1 + speed,
            Draw = Math.Max(0.1, 1 + draw),
            Hazard = Math.Max(0.1, 1 + hazard),
            Scarred = scarred,
            ScarOutput = scarred.Length > 0 ? n.ScarOutput : 1,
        };
    }

    /// <summary>Reconcile scars after a setup write (comment 441): scars whose slot no longer
    /// carries a grown part clear; a grown part newly set into a slot scars it, or with
    /// <paramref name="surgery"/> clears the slot's scar instead. Returns whether the ledger
    /// changed. <paramref name="grown"/> answers "is this id a grown part?".
    /// </summary>
    public static bool Refitted(
        LivingHull s,
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after,
        Func<string, bool> grown,
        bool surgery,
        long now)
    {
        var changed = false;
        // The keys are copied first because scars are removed while looping.
        foreach (var slot in s.Scars.Keys.ToArray())
        {
            // A slot that is now empty or holds a non-grown part loses its scar, even under
            // surgery.
            if (!after.TryGetValue(slot, out var id) || !grown(id))
            {
                s.Scars.Remove(slot);
                changed = true;
            }
        }

        foreach (var (slot, id) in after)
        {
            // A slot missing from before reads as null, so any grown part placed there counts as
            // new. A slot whose id did not change is left alone.
            if (!grown(id) || before.GetValueOrDefault(slot) == id)
            {
                continue;
            }
            if (surgery)
            {
                // Surgery reports a change only if a scar was actually removed.
                changed |= s.Scars.Remove(slot);
            }
            else
            {
                // Setting a new part over an existing scar restamps it, which restarts its heal
                // timer.
                s.Scars[slot] = now;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>One tending pulse (comment 441): a basin clears every scar; docked care with
    /// <see cref="RegrowthCare"/> 2 heals scars older than the heal hours. Returns how many
    /// cleared.</summary>
    public static int Heal(LivingNumbers n, LivingHull s, SkillSet set, bool docked, bool basin, long now)
    {
        // Healing only happens while docked, basin or not.
        if (!docked || s.Scars.Count == 0)
        {
            return 0;
        }
        // A basin needs no skill and ignores scar age.
        if (basin)
        {
            var all = s.Scars.Count;
            s.Scars.Clear();
            return all;
        }

        if (set.LiveRank(RegrowthCare) < 2)
        {
            return 0;
        }

        // Scar stamps are compared in seconds. Example: 8 heal hours gives 28800 s, or 14400 s at
        // GraftSurgery 2.
        var stepSeconds = n.ScarHealHours * (set.LiveRank(GraftSurgery) >= 2 ? 0.5 : 1) * 3600;
        var cleared = 0;
        // The entries are copied first because scars are removed while looping.
        foreach (var (slot, age) in s.Scars.ToArray())
        {
            if (now - age >= stepSeconds)
            {
                s.Scars.Remove(slot);
                cleared++;
            }
        }

        return cleared;
    }

    /// <summary>Fraction of starved output once keeping layers circulate (comment 441).</summary>
    public static double FeedingShare(LivingNumbers n, SkillSet set) =>
        1 - (set.LiveRank(GraftTending) >= 2 ? n.FeedingCut : 0) - (set.LiveRank(AdapterCraft) >= 3 ? n.FeedingCut : 0);

    /// <summary>Fraction of gel decay that survives <see cref="GelCulture"/> training
    /// (comment 424). <paramref name="set"/> may be null for a pilot with no ledger yet.</summary>
    public static double GelPerishShare(LivingNumbers n, SkillSet? set) =>
        1 - n.GelPerishCut[Math.Clamp(set?.LiveRank(GelCulture) ?? 0, 0, 3)];
}
