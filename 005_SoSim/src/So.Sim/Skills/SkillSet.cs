using So.Catalog;

namespace So.Sim.Skills;

/// <summary>
/// One pilot's skills: ranks, XP banked toward the next rank, the technologies met, and
/// the current choice per tree.
///
/// The stored form is the rows <see cref="Stored"/>, <see cref="EncounteredRows"/> and
/// <see cref="Choices"/> hand out. The fraction <see cref="Award"/> carries between calls
/// and the gear stats stay off disk.
/// </summary>
public sealed class SkillSet
{
    /// <summary>
    /// Select checks in this order: Unknown, NotYet, Maxed, Locked, NotUnlocked. The first failure
    /// is the one reported.
    /// </summary>
    public enum SelectResult : byte { Ok, Unknown, Locked, Maxed, NotYet, NotUnlocked }

    private SkillCatalog? _catalog;

    /// <summary>The catalog this set was built against, or the default one.</summary>
    public SkillCatalog Catalog => _catalog ?? SkillCatalog.Default;

    /// <summary>
    /// A set may be built against a catalog or bound to one later; without either it uses
    /// <see cref="SkillCatalog.Default"/>.
    /// </summary>
    public SkillSet(SkillCatalog? catalog = null) => _catalog = catalog;
    /// <summary>
    /// The learned-stat cache is keyed by catalog reference, so stats rebuild after binding a
    /// different catalog.
    /// </summary>
    public void Bind(SkillCatalog catalog) => _catalog = catalog;

    /// <summary>Rank and banked XP per skill, keyed by <see cref="SkillDef.Id"/>.</summary>
    private readonly Dictionary<string, (int Rank, long Xp)> _skills = new(StringComparer.Ordinal);

    /// <summary>Tree id → chosen skill id. Unset until the player picks.</summary>
    private readonly Dictionary<string, string> _selected = new(StringComparer.Ordinal);

    /// <summary>Cost multiplier at and above the catalog's high-rank threshold.</summary>
    public double HighRankCostFactor { get; set; } = 1;

    /// <summary>
    /// Fractional XP carried per tree. Deliberately off disk: <see cref="Stored"/> writes
    /// only ranks and XP, so this resets to zero on load.
    /// </summary>
    private readonly Dictionary<string, double> _fraction = new(StringComparer.Ordinal);

    /// <summary>
    /// Equipment effects keyed by skill stat, added on top of the learned ones. Like
    /// <see cref="_fraction"/>, deliberately off disk.
    /// </summary>
    private readonly Dictionary<string, double> _gear = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, double> Gear => _gear;
    /// <summary>
    /// Replaces all gear at once. A stat listed more than once is summed.
    /// </summary>
    public void SetGear(IEnumerable<(string Stat, double V)> gear)
    {
        _gear.Clear();
        foreach (var (stat, v) in gear) _gear[stat] = _gear.GetValueOrDefault(stat) + v;
    }

    /// <summary>
    /// Cost to take this skill from rank-1 to <paramref name="rank"/>: the catalog curve,
    /// scaled by <see cref="HighRankCostFactor"/> at and above the high-rank threshold and
    /// never below one.
    /// </summary>
    public long Cost(SkillDef skill, int rank)
    {
        var cost = Catalog.Cost(skill, rank);
        // A factor of exactly 1 returns the catalog cost untouched. The -1e-9 keeps float error in
        // an exact product from rounding up by one. Cost 100 at factor 1.5 gives 150; factor 0.001
        // gives ceil(0.1) = 1, the floor.
        if (HighRankCostFactor == 1 || rank < Catalog.Curve.HighRankFrom) return cost;
        return Math.Max(1, (long)Math.Ceiling(cost * HighRankCostFactor - 1e-9));
    }

    public int Rank(string skill)
    {
        if (_skills.TryGetValue(skill, out var e)) return e.Rank;
        // A granted skill with no stored entry reads as rank 1; any other unstored skill reads as
        // 0.
        return Catalog.Find(skill) is { Granted: true } ? 1 : 0;
    }

    public long Progress(string skill)
        => _skills.TryGetValue(skill, out var e) ? e.Xp : 0;

    /// <summary>
    /// Every stored entry, including ranks earned in trees this catalog no longer has.
    /// <see cref="Restore"/> drops what the catalog cannot place; writing only live skills
    /// instead would erase a mod's levels on the first save after the mod is removed.
    /// </summary>
    public IEnumerable<(string Id, int Rank, long Xp)> Stored
        => _skills.Select(kv => (kv.Key, kv.Value.Rank, kv.Value.Xp));

    /// <summary>
    /// Prefixes encounter rows so they can share the skill rows' storage without colliding with a
    /// skill id.
    /// </summary>
    public const string SeenPrefix = "seen:";

    /// <summary>
    /// An ordinal SortedSet, so EncounteredRows always come out in the same order.
    /// </summary>
    private readonly SortedSet<string> _encountered = new(StringComparer.Ordinal);
    public IReadOnlyCollection<string> Encountered => _encountered;

    public bool WasEncountered(string skill) => _encountered.Contains(skill);

    /// <summary>
    /// Record that the pilot has met a technology, creature or ore. Idempotent, and a
    /// no-op for an id the catalog does not define: a stale name from a removed mod must
    /// not write a row that only this catalog could ever read back.
    /// </summary>
    public bool Encounter(string skill) => Catalog.Find(skill) != null && _encountered.Add(skill);

    /// <summary>
    /// Encounters as the same (Skill, Rank, Xp) shape every other row in this file uses,
    /// with the meaningless columns fixed and the id namespaced: a bare id must never
    /// collide with a skill id. Unconditional, like <see cref="Stored"/>: an encounter
    /// from a mod this session is not running is still one the pilot has.
    /// </summary>
    public IEnumerable<(string Skill, int Rank, long Xp)> EncounteredRows
        => _encountered.Select(id => (SeenPrefix + id, 1, 0L));

    /// <summary>Tree id → chosen skill id; a tree with no entry has no pick yet.</summary>
    public IReadOnlyDictionary<string, string> Choices => _selected;

    /// <summary>
    /// Hand over the XP banked past each skill's ceiling, ordered by skill id; ids the
    /// catalog no longer defines drop silently. The pending set is taken, not copied: a
    /// second call returns nothing.
    /// </summary>
    public IReadOnlyList<(SkillDef Skill, long Xp)> TakeOverMax()
    {
        var owed = new List<(SkillDef Skill, long Xp)>();
        // Ordered by id so the handover is the same on every run. Ids the catalog cannot find are
        // still cleared below.
        foreach (var (id, over) in _overMax.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            if (Catalog.Find(id) is { } skill) owed.Add((skill, over));
        _overMax.Clear();
        return owed;
    }

    /// <summary>Skills marked as lowered.</summary>
    private readonly SortedSet<string> _lowered = new(StringComparer.Ordinal);

    public void MarkLowered(string skill) => _lowered.Add(skill);

    /// <summary>
    /// A marked skill that exists and is not retired reads at its MaxRank. A retired granted skill
    /// reads 1. A retired non-granted skill or an unknown id reads 0.
    /// </summary>
    public IEnumerable<(string Skill, int Rank)> Lowered => _lowered.Select(id =>
    {
        var def = Catalog.Find(id);
        return (id, def is { Retired: false } ? def.MaxRank : (def is { Granted: true } ? 1 : 0));
    });

    /// <summary>
    /// Restore a saved entry. Seen rows record an encounter; unknown skills drop. A retired
    /// skill with anything above its base, or a paid-back skill past its MaxRank, banks the
    /// surplus XP for <see cref="TakeOverMax"/>. The rank is then clamped and the banked XP
    /// re-applied against the current curve.
    /// </summary>
    public void Restore(string skill, int rank, long xp = 0)
    {
        // Seen rows are handled before the catalog lookup, so a prefixed id never resolves as a
        // skill.
        if (skill.StartsWith(SeenPrefix, StringComparison.Ordinal))
        {
            Encounter(skill[SeenPrefix.Length..]);
            return;
        }
        var def = Catalog.Find(skill);
        if (def is null) return;
        // A retired skill banks everything paid above its base, plus the leftover xp. For a
        // non-granted skill at rank 2 with xp 30, and costs of 100 and 200 for ranks 1 and 2, 330
        // is banked. Costs use the current HighRankCostFactor.
        if (def.Retired && (rank > (def.Granted ? 1 : 0) || xp > 0))
        {
            long over = Math.Max(0, xp);
            for (var r = def.Granted ? 2 : 1; r <= rank; r++) over += Cost(def, r);
            if (over > 0) _overMax[skill] = over;
            else _overMax.Remove(skill);
        }
        else if (PaidBack.Contains(skill))
        {
            // A paid-back skill banks only the ranks past MaxRank, plus the xp. Sitting exactly at
            // MaxRank with xp above 0 banks the xp alone. MaxRank 5, rank 6, xp 10 and Cost(6) =
            // 500 bank 510.
            if (rank > def.MaxRank || (rank == def.MaxRank && xp > 0))
            {
                long over = Math.Max(0, xp);
                for (var r = def.MaxRank + 1; r <= rank; r++) over += Cost(def, r);
                if (over > 0) _overMax[skill] = over;
                else _overMax.Remove(skill);
            }
            else _overMax.Remove(skill);
        }
        else _overMax.Remove(skill);
        // A granted skill never drops below rank 1.
        rank = Math.Clamp(rank, def.Granted ? 1 : 0, def.MaxRank);
        xp = Math.Max(0, xp);
        // Re-spends banked XP against the current curve, so a cheaper curve can lift the rank.
        // Rank 2 with xp 150, Cost(3) = 100 and Cost(4) = 200 ends at rank 3 with xp 50.
        while (rank < def.MaxRank && xp >= Cost(def, rank + 1))
        {
            xp -= Cost(def, rank + 1);
            rank++;
        }
        // XP held at MaxRank is stored as 0; only the banking above keeps any surplus.
        _skills[skill] = (rank, rank >= def.MaxRank ? 0 : xp);
        // Rank may have changed, so the learned-stat cache is dropped.
        _learned = null;
    }

    /// <summary>
    /// Ignored unless the skill exists and belongs to that tree. Trainability is not checked here;
    /// Selected checks it on every read.
    /// </summary>
    public void RestoreChoice(string tree, string skill)
    {
        var def = Catalog.Find(skill);
        if (def is not null && def.Tree == tree) _selected[tree] = skill;
    }

    /// <summary>
    /// Apply every catalog <see cref="SkillDef.HeadStart"/> row for a chosen origin.
    /// Idempotent and never backwards: a rank the pilot has already reached is not touched.
    /// Returns whether anything moved.
    /// </summary>
    public bool GrantHeadStart(string origin)
    {
        var any = false;
        foreach (var def in Catalog.Skills)
            if (def.HeadStart.TryGetValue(origin, out var rank) && Rank(def.Id) < rank)
            {
                // Passing the current progress keeps banked XP, which Restore may then spend to
                // climb past the head-start rank. Restore also clamps the rank to MaxRank.
                Restore(def.Id, rank, Progress(def.Id));
                any = true;
            }
        return any;
    }

    public bool Maxed(SkillDef skill) => Rank(skill.Id) >= skill.MaxRank;

    /// <summary>Every prerequisite line is met; weights are irrelevant to this question.</summary>
    public bool Meets(SkillDef skill)
        => skill.Needs.All(need => need.AnyOf.Any(p => Rank(p.Skill) >= p.Rank));

    /// <summary>The pilot's standing in the piracy line; unset reads as zero.</summary>
    public Func<int>? LineAccess { get; set; }

    /// <summary>Listed skills, plus unlisted ones the pilot already holds unless retired.</summary>
    public bool Shown(SkillDef skill) => skill.Listed || !skill.Retired && Rank(skill.Id) > 0;

    /// <summary>
    /// Whether the skill's unlock rule lets it be trained. A rank already held always
    /// counts as unlocked.
    /// </summary>
    public bool Unlocked(SkillDef skill)
    {
        switch (skill.Unlock)
        {
            case "piracy":
                // A rank already held skips the line check, so the pilot keeps access to what they
                // have.
                if (Rank(skill.Id) > 0) return true;
                // With no LineAccess set, the level is 0.
                var level = LineAccess == null ? 0 : LineAccess();
                return level >= PiracySkills.LevelOf(skill);
            case "machine":
            case "living":
                if (Rank(skill.Id) > 0) return true;
                // Counts as unlocked when TechReason returns a non-null string.
                return TechReason(skill.Unlock) != null;
            // Any other unlock value is unrestricted.
            default:
                return true;
        }
    }

    /// <summary>The pilot's technology standing; unset reads as <see cref="TechLines.Pilot.None"/>.</summary>
    public Func<TechLines.Pilot>? TechAccess { get; set; }

    /// <summary>
    /// Falls back to "sol" when TechAccess is unset or returns no active tech.
    /// </summary>
    public string ActiveTech => TechAccess?.Invoke().ActiveTech ?? "sol";

    public string NameOf(SkillDef skill) => skill.NameFor(ActiveTech);

    public string SummaryOf(SkillDef skill) => skill.SummaryFor(ActiveTech);

    public string TechReason(string line)
    {
        var pilot = TechAccess?.Invoke() ?? TechLines.Pilot.None;
        // Organic knowledge earned through the skills themselves is set on a copy of the pilot;
        // the value TechAccess returns is untouched.
        if (!pilot.OrganicKnowledge && TechLines.HasOrganicKnowledge(this))
            pilot = pilot with { OrganicKnowledge = true };
        return TechLines.Reason(line, pilot);
    }

    public bool Trainable(SkillDef skill) => skill.Live && !Maxed(skill) && Meets(skill) && Unlocked(skill);

    /// <summary>The chosen skill of a tree, or the cheapest trainable line root; null when none fits.</summary>
    public SkillDef? Selected(string tree)
    {
        // The saved choice holds only while it is trainable. Otherwise the pick is the trainable
        // skill with no Line whose next rank costs least. On a tie the first in InTree order wins,
        // because the comparison is strict.
        if (_selected.TryGetValue(tree, out var id) && Catalog.Find(id) is { } chosen && Trainable(chosen)) return chosen;
        SkillDef? best = null;
        var bestCost = long.MaxValue;
        foreach (var def in Catalog.InTree(tree))
            if (def.Line.Length == 0 && Trainable(def) && Cost(def, Rank(def.Id) + 1) is var c && c < bestCost)
                (best, bestCost) = (def, c);
        return best;
    }

    public SelectResult Select(string skill)
    {
        var def = Catalog.Find(skill);
        if (def is null) return SelectResult.Unknown;
        if (!def.Live) return SelectResult.NotYet;
        if (Maxed(def)) return SelectResult.Maxed;
        if (!Meets(def)) return SelectResult.Locked;
        if (!Unlocked(def)) return SelectResult.NotUnlocked;
        // Keyed by the skill's own tree, so selecting replaces that tree's previous choice.
        _selected[def.Tree] = def.Id;
        return SelectResult.Ok;
    }

    /// <summary>
    /// Spend XP on the tree's selected skill, scaled by the catalog weight. Whole points
    /// carry on across levels, so a single burst may cross several; the fraction waits for
    /// the next award. When a skill stops being trainable, the rest goes to the tree's next
    /// selection.
    /// </summary>
    public List<XpAward> Award(string tree, double xp, int tier)
    {
        var log = new List<XpAward>();
        // The negated test also rejects NaN.
        if (!(xp > 0)) return log;
        var current = Selected(tree);
        if (current is null) return log;
        // The weight comes from the current skill's next rank only, and the whole burst uses it
        // even where it spills into other skills. A carried fraction of 0.4 plus xp 10 at weight
        // 0.25 gives 2.9: 2 whole points, and 0.9 carried.
        var bottom = _fraction.GetValueOrDefault(tree) + xp * Catalog.Weight(current, Rank(current.Id) + 1, tier);
        var whole = (long)Math.Floor(bottom);
        // The carried fraction belongs to the tree, not to the skill.
        _fraction[tree] = bottom - whole;
        while (whole > 0 && current is not null)
        {
            var rank = Rank(current.Id);
            var xpInto = Progress(current.Id);
            var cost = Cost(current, rank + 1);
            // Spends at most what is left of the current rank; the rest goes round the loop again.
            var used = Math.Min(whole, cost - xpInto);
            whole -= used;
            xpInto += used;
            int gained = 0;
            // gained holds the new rank, or 0 when no rank was reached.
            if (xpInto >= cost) { rank++; xpInto = 0; gained = rank; }
            _skills[current.Id] = (rank, xpInto);
            if (gained > 0) _learned = null;
            log.Add(new XpAward(tree, current.Id, used, gained));
            // When no next selection exists, the loop ends and the remaining whole points are
            // lost. The fraction stays carried.
            if (!Trainable(current)) current = Selected(tree);
        }
        return log;
    }

    /// <summary>
    /// Summed bonus in one named stat, gear included, capped where the catalog says so.
    /// Only ranks count, never progress toward the next one. The learned part is cached per
    /// catalog behind one walk of every live skill.
    /// </summary>
    public double Stat(string stat)
    {
        // Gear is added before the cap, so gear cannot push a stat past it.
        var total = LearnedStats().GetValueOrDefault(stat);
        if (_gear.TryGetValue(stat, out var g)) total += g;
        return Catalog.Caps.TryGetValue(stat, out var cap) ? Math.Min(total, cap) : total;
    }

    /// <summary>
    /// Whether the stat and its cap partner together have reached the catalog's cap.
    /// The skill page reads this to grey a pick out.
    /// </summary>
    public bool AtLimit(string stat)
    {
        if (Catalog.CapOf(stat) is not (var partner, var cap)) return false;
        // The stat and its partner share one budget of summed absolute values. When the partner is
        // the stat itself, it is counted once. The 1e-9 lets float error still count as reaching
        // the cap.
        return Math.Abs(Stat(partner)) + (partner == stat ? 0 : Math.Abs(Stat(stat))) >= cap - 1e-9;
    }

    /// <summary>
    /// Ties a cached table to the catalog it was built from.
    /// </summary>
    private sealed record LearnedTable(SkillCatalog Catalog, Dictionary<string, double> Table);
    private LearnedTable? _learned;

    private Dictionary<string, double> LearnedStats()
    {
        var catalog = Catalog;
        // A different catalog instance rebuilds the table; rank changes clear _learned directly.
        if (_learned is { } cached && ReferenceEquals(cached.Catalog, catalog)) return cached.Table;
        var table = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var skill in catalog.Skills)
        {
            if (skill.Effects.Count == 0 || !skill.Live) continue;
            // Only live skills count, and only up to MaxRank.
            var rank = Math.Min(Rank(skill.Id), skill.MaxRank);
            if (rank <= 0) continue;
            foreach (var e in skill.Effects)
                table[e.Stat] = table.GetValueOrDefault(e.Stat) + e.At(rank);
        }
        _learned = new(catalog, table);
        return table;
    }

    /// <summary>
    /// The skill's rank for behaviour it has to be there for: a skill scores zero until
    /// it is live, and never above its MaxRank.
    /// </summary>
    public int LiveRank(string skill)
        => Catalog.Find(skill) is { Live: true } def ? Math.Min(Rank(skill), def.MaxRank) : 0;

    /// <summary>
    /// The drone bay's numbers: how many of each craft fly, their endurance, leash and
    /// launch timing, and the ship effects the drones mine and salvage with.
    /// </summary>
    public DroneSkills Drones()
    {
        // Zero seconds maps to a fixed 10 ticks. Any other value gets a third of a second added,
        // at 30 ticks per second, with a floor of 1. So 1 s gives 40 ticks, 0.5 s gives 25, and
        // -0.3 s gives 1.
        static int LaunchTicks(double seconds)
        {
            if (seconds == 0) return 10;
            return Math.Max(1, (int)Math.Round((1.0 / 3 + seconds) * SimConstants.SimulationTickHz, MidpointRounding.AwayFromZero));
        }

        var fx = Effects();
        var droneRate = Stat("drone_rate");
        if (droneRate > 0)
        {
            // The drone lift only fills what the ship's own mining bonuses leave under the cap.
            bool hasCap = Catalog.Caps.TryGetValue("mining_rate", out var cap);
            // Spent room is the ship's own mining bonus above 1, plus the larger of its small and
            // medium bonuses. With cap 0.5, MiningRate 1.2, Small 1.1 and Medium 1.15, spent is
            // 0.35, so a drone rate of 0.3 lifts only 0.15.
            var spent = Math.Max(fx.MiningRate - 1, 0)
                        + Math.Max(Math.Max(fx.SmallMiningRate, fx.MediumMiningRate) - 1, 0);
            var lift = hasCap ? Math.Max(0, Math.Min(droneRate, cap - spent)) : droneRate;
            fx = fx with { MiningRate = fx.MiningRate + lift };
        }
        if (LiveRank("mining.medium_drones") >= 3)
            fx = fx with { MediumMiningRate = fx.MediumMiningRate + 0.05 };
        // Heavy salvage drones grant one large scoop only with recovery tools at rank 2 or above
        // and no large scoop already.
        if (LiveRank("salvage.heavy_salvage_drones") >= 1 && fx.RecoveryTools >= 2 && fx.LargeScoops == 0)
            fx = fx with { LargeScoops = 1 };
        int handling = LiveRank("mining.drone_handling"),
            carrier = LiveRank("leadership.carrier_operations");
        // Every salvage drone count needs recovery tools at rank 2; below that they are 0.
        var salvageBay = fx.RecoveryTools >= 2;
        return new DroneSkills((int)Math.Round(Stat("mining_drones_out")),
                               (int)Math.Round(Stat("medium_drones_out")),
                               (int)Math.Round(Stat("heavy_drones_out")),
                               salvageBay ? (int)Math.Round(Stat("salvage_drones_out")) : 0,
                               fx,
                               handling >= 1 ? 0.7 : 1,
                               handling >= 2 ? 1.1 : 1,
                               handling >= 3)
        {
            // Squadrons never fall below 8 craft. Endurance stats in seconds are converted to
            // ticks, and leash stats are multiplied by 1000.
            CombatDrones = (int)Math.Round(Stat("combat_drones_out")),
            Interceptors = (int)Math.Round(Stat("interceptors_out")),
            Squadrons = (int)Math.Round(Stat("squadrons")),
            SquadronSize = Math.Max(8, (int)Math.Round(Stat("squadron_size"))),
            InterceptorEnduranceTicks = (int)Math.Round(Stat("interceptor_endurance") * SimConstants.SimulationTickHz),
            InterceptorLeash = Stat("interceptor_leash") * 1000,
            EnduranceFactor = (carrier >= 1 ? 1.2 : 1) * (LiveRank("leadership.air_group") >= 3 ? 1.15 : 1),
            RelaunchFactor = carrier >= 2 ? 0.7 : 1,
            OwnerWindowExtraTicks = So.Sim.Fleet.FleetSkills.OwnerWindowExtraTicks(carrier, LiveRank("leadership.fleet_recovery")),
            DroneLeash = Stat("drone_leash_km") * 1000,
            DroneEndurance = LiveRank("remote.drone_link") >= 4 ? 1.2 : 1,
            Coordination = LiveRank("mining.drone_coordination"),
            GradeOrder = LiveRank("mining.lode_cutting") >= 2,
            MediumSalvage = salvageBay ? (int)Math.Round(Stat("salvage_drones_m_out")) : 0,
            HeavySalvage = salvageBay ? Math.Min(2, LiveRank("salvage.heavy_salvage_drones")) : 0,
            CombatDroneEnduranceTicks = (int)Math.Round(Stat("drone_endurance") * SimConstants.SimulationTickHz),
            CombatDroneLeash = Stat("drone_leash") * 1000,
            LandingSpeedFactor = LiveRank("flight.carrier_handling") >= 2 ? 1.2 : 1,
            ClaimOthers = LiveRank("salvage.craft_recovery") >= 1,
            SalvageHandling = LiveRank("salvage.drone_salvage_handling"),
            PickupReach = LiveRank("salvage.craft_recovery") >= 2 ? 300 : 150,
            LaunchIntervalTicks = LaunchTicks(Stat("bay_launch_interval")),
            GrownLaunchIntervalTicks = LaunchTicks(Stat("bay_launch_interval") + Stat("bay_launch_grown")),
        };
    }

    /// <summary>
    /// Every skill effect folded into one record, built from the current ranks and gear.
    /// </summary>
    public SkillEffects Effects()
    {
        double mining = Stat("mining_rate"),
               small = Stat("small_mining_rate");
        // A size bonus may use only the room the shared mining rate leaves under the cap. With cap
        // 0.5, mining 0.3 and small 0.4, it gets 0.2; once mining reaches the cap, it gets 0.
        bool hasCap = Catalog.Caps.TryGetValue("mining_rate", out var mcap);
        // Size-specific bonuses only fill what the shared mining rate leaves under the cap.
        double SizeCapped(double bonus) =>
            !hasCap ? bonus : Math.Max(0, Math.Min(bonus, mcap - mining));

        // Multipliers are 1 + stat, so a stat of 0 leaves a rate unchanged.
        var fx = new SkillEffects(1 + mining,
                                    1 + Stat("beam_draw"),
                                    1 + Stat("shield_regen"),
                                    1 + Stat("turret_tracking"),
                                    1 + SizeCapped(small))
        {
            StructureOreRate = 1 + Stat("mining_rate_m0_structure"),
            CircuitOreRate = 1 + Stat("mining_rate_m0_circuit"),
            IceRate = 1 + Stat("mining_rate_ice"),
            EnergyTrackingS = 1 + Stat("tracking_energy_s"),
            EnergyRangeS = 1 + Stat("range_energy_s"),
            BeamVsShield = Stat("beam_vs_shield"),
            BeamVsArmour = Stat("beam_vs_armour"),
            ShieldCapacity = 1 + Stat("shield_capacity"),
            ShieldDelay = 1 + Stat("shield_delay"),
            Armour = 1 + Stat("armour"),
            ThrustS = 1 + Stat("thrust_s"),
            ThrustL = 1 + Stat("thrust_l"),
            ThrustM = 1 + Stat("thrust_m"),
            ThrustXL = 1 + Stat("thrust_xl"),
            Detection = 1 + Stat("detection_range"),
            PickupRadius = 1 + Stat("pickup_radius"),
            VolatileOreRate = 1 + Stat("mining_rate_volatile_m0"),
            PhosphateRate = 1 + Stat("mining_rate_phosphate"),
            // A catalog without the mineral line leaves every ore open.
            OreAccess = Catalog.Find("mining.mineral") is null
                ? int.MaxValue : LiveRank("mining.mineral"),
        };
        // The m_plus stat feeds the medium, large, XL and XXL rates alike.
        var mPlus = Stat("mining_rate_m_plus");
        double mCalc = SizeCapped(Stat("mining_rate_m") + mPlus),
               lCalc = SizeCapped(Stat("mining_rate_l") + mPlus);
        // When both are zero, the medium and large rates keep the record's defaults.
        if (mCalc != 0 || lCalc != 0)
            fx = fx with { MediumMiningRate = 1 + mCalc, LargeMiningRate = 1 + lCalc };
        // XL and XXL rates build on the L rate, each capped like the rest.
        var varXl = Stat("mining_rate_xl");
        var varXxl = Stat("mining_rate_xxl");
        // XL stacks L + m_plus + XL, and XXL adds its own stat on top. Each total is capped on its
        // own.
        if (varXl != 0 || varXxl != 0)
            fx = fx with
            {
                XLMiningRate = 1 + SizeCapped(Stat("mining_rate_l") + mPlus + varXl),
                XXLMiningRate = 1 + SizeCapped(Stat("mining_rate_l") + mPlus + varXl + varXxl),
            };
        int rt = LiveRank("salvage.recovery_tools");
        if (rt > 0)
        {
            int disc = LiveRank("salvage.small_scoop_efficiency"),
                towing = LiveRank("salvage.tractor_handling");
            fx = fx with
            {
                RecoveryTools = rt,
                ScoopRateS = 1 + Stat("salvage_rate_s"),
                ScoopDrawS = disc >= 2 ? 0.9 : 1,
                ScoopReachS = disc >= 3 ? 1.1 : 1,
                TractorReachS = towing >= 1 ? 1.1 : 1,
                TractorPullS = towing >= 2 ? 7.0 / 6.0 : 1,
                TractorHolds = towing >= 3 ? 2 : 1,
                TractorCargo = rt >= 3 ? 1.2 : 1,
            };
        }
        int survey = LiveRank("survey.adapters"),
            foreignWeapons = LiveRank("weapons.foreign_weapons"),
            fighters = LiveRank("flight.fighter_handling");
        // Any one trigger sets every field in this block, each to its rank-derived value.
        if (survey >= 2 || foreignWeapons >= 1 || fighters >= 1
            || LiveRank("flight.light_hulls") >= 2 || LiveRank("flight.medium_hulls") >= 2
            || LiveRank("flight.heavy_hulls") >= 2 || LiveRank("flight.line_handling") >= 2)
            fx = fx with
            {
                AdapterDraw = survey >= 4 ? 0.81 : survey >= 2 ? 0.9 : 1,
                ForeignTracking = foreignWeapons >= 1,
                ForeignWeaponDraw = foreignWeapons >= 2 ? 0.9 : 1,
                FighterTurn = fighters >= 1 ? 1.03 : 1,
                FighterAfterburnerCut = fighters >= 2 ? 30 : 0,
                LightHullTurn = SkillEffects.HullTurnFor(LiveRank("flight.light_hulls")),
                MediumHullTurn = SkillEffects.HullTurnFor(LiveRank("flight.medium_hulls")),
                HeavyHullTurn = SkillEffects.HullTurnFor(LiveRank("flight.heavy_hulls")),
                LineTurn = LiveRank("flight.line_handling") >= 2 ? 1.04 : 1,
            };
        int radiationFlying = LiveRank("flight.radiation_flying"),
            stormFlying = LiveRank("flight.storm_flying");
        if (radiationFlying > 0 || stormFlying > 0)
            fx = fx with
            {
                Hazard = new(radiationFlying >= 2 ? 0.8 : radiationFlying >= 1 ? 0.9 : 1,
                             stormFlying >= 2 ? 0.8 : 1,
                             stormFlying >= 3 ? 0.85 : 1)
                {
                    ForecastTicks = stormFlying >= 1 ? 54000L : 0L,
                    DosePath = radiationFlying >= 3,
                },
            };
        // Must run after the Hazard block above, because it edits e.Hazard with `with`; assigning
        // a new Hazard afterwards would discard these changes.
        fx = PhenomenaFlight(fx);
        var sensors = So.Sim.Survey.SensorSkills.From(this);
        // Only a result other than None replaces the record's default.
        if (!ReferenceEquals(sensors, So.Sim.Survey.SensorSkills.None)) fx = fx with { Sensors = sensors };
        // Runs after RecoveryTools is set, because its salvage part reads that value.
        fx = MiningDepth(fx);
        var combat = So.Sim.Combat.CombatSkills.From(this);
        if (!ReferenceEquals(combat, So.Sim.Combat.CombatSkills.None)) fx = fx with { Combat = combat };
        var classes = HullClassSkills.From(this);
        if (!ReferenceEquals(classes, HullClassSkills.None)) fx = fx with { Classes = classes };
        var warship = Stat("turn_capital_warship");
        if (warship != 0) fx = fx with { CapitalWarshipTurn = 1 + warship };
        int precision = LiveRank("mining.precision_blasting");
        if (precision > 0) fx = fx with { PrecisionBlasting = precision };
        int salvage = LiveRank("mining.blast_salvage");
        if (salvage > 0) fx = fx with { BlastSalvage = salvage, OreScoopRate = 1 + Stat("ore_scoop_rate") };
        int grab = LiveRank("mining.blast_and_grab");
        if (grab > 0) fx = fx with { BlastAndGrab = grab };
        if (LiveRank("salvage.stripping") > 0)
        {
            var loot = PiracySkills.Of(this);
            fx = fx with { StripTime = loot.StripTime, StripIntact = loot.StripIntact };
        }
        int ab = LiveRank("flight.afterburner");
        if (ab >= 2)
            fx = fx with
            {
                AfterburnerCooldownCut = 60,
                AfterburnerExtraBurn = ab >= 3 ? 30 : 0,
            };
        int burn = LiveRank("flight.burn_control");
        if (burn > 0) fx = fx with { BurnControl = burn };
        int battlefield = LiveRank("salvage.battlefield");
        if (battlefield > 0) fx = fx with { Battlefield = battlefield };
        int foreign = LiveRank("salvage.foreign_recovery");
        if (foreign > 0) fx = fx with { ForeignRecovery = foreign };
        // MiningCap is set only when a cap exists and some ore-specific rate has moved off its
        // neutral value, 1 for multipliers and 0 for added rates. It must follow MiningDepth,
        // which sets most of those rates.
        if (hasCap && (fx.StructureOreRate != 1 || fx.CircuitOreRate != 1 || fx.IceRate != 1
                       || fx.VolatileOreRate != 1 || fx.PhosphateRate != 1
                       || fx.M1StructureRate != 0 || fx.CobaltRate != 0 || fx.UraniumRate != 0
                       || fx.LithiumRate != 0 || fx.RareEarthRate != 0 || fx.QuartzRate != 0
                       || fx.EmberRate != 0 || fx.ShiverRate != 0 || fx.LodeRate != 0
                       || fx.IridiumRate != 0 || fx.PlatinumRate != 0))
            fx = fx with { MiningCap = mcap };
        return fx;
    }

    // Flying through phenomena: currents, nebulae, comets, slingshots, event horizons,
    // dust lanes and caustic clouds.
    private SkillEffects PhenomenaFlight(SkillEffects e)
    {
        var starRead = Rank("flight.hazard_navigation");
        var assistLine = LiveRank("flight.current_riding");
        if (starRead >= 3 || assistLine >= 1)
            e = e with
            {
                Hazard = e.Hazard with
                {
                    CurrentGain = 1 + (starRead >= 3 ? 0.1 : 0)
                                    + (assistLine >= 1 ? 0.1 : 0),
                    DiskHeat = assistLine >= 2 ? 0.85 : 1,
                },
            };
        if (LiveRank("flight.nebula_flying") >= 1)
            e = e with { Hazard = e.Hazard with { NebulaClutter = 0.5 } };
        // Only a negative Spore Sense stat lowers the clutter further, by at most half.
        var foulSense = Stat("spore_sense");
        // Spore sense of -0.2 scales the clutter by 0.8. Spore sense of -0.8 is held to -0.5 and
        // scales it by 0.5.
        if (foulSense < 0)
            e = e with
            {
                Hazard = e.Hazard with
                {
                    NebulaClutter = e.Hazard.NebulaClutter
                                    * (1 + Math.Max(-0.5, foulSense)),
                },
            };
        if (LiveRank("mining.comet_chasing") >= 1)
            e = e with { Hazard = e.Hazard with { Drag = 0.7 } };
        var slingshot = LiveRank("flight.slingshots");
        if (slingshot >= 2)
            e = e with
            {
                SlingshotGain = 1 + Stat("slingshot_gain"),
                SlingshotEase = slingshot >= 3 ? 3 : 1,
            };
        // Rank 2 shortens the tidal reach; rank 3 adds to the slingshot gain.
        var horizonLine = LiveRank("flight.event_horizon");
        if (horizonLine >= 2) e = e with { Hazard = e.Hazard with { TidalReach = 0.8 } };
        // Adds to whatever SlingshotGain holds after the slingshot block, so it must stay after
        // it.
        if (horizonLine >= 3) e = e with { SlingshotGain = e.SlingshotGain + 0.15 };
        var lane = LiveRank("flight.dust_lane_flying");
        if (lane >= 1)
            e = e with
            {
                Hazard = e.Hazard with
                {
                    LaneDrag = lane >= 3 ? 0.65 : lane >= 2 ? 0.75 : 0.85,
                },
            };
        var caustic = LiveRank("flight.caustic_flying");
        if (caustic >= 1)
            e = e with
            {
                Hazard = e.Hazard with
                {
                    Corrosion = caustic >= 2 ? 0.75 : 0.85,
                    CorrosionClock = caustic >= 3,
                },
            };
        return e;
    }

    // Ore-specific mining, laser draw and reach, and the salvage lines that need
    // recovery tools.
    private SkillEffects MiningDepth(SkillEffects e)
    {
        var depth = Stat("under_grade_rate");
        if (depth != 0) e = e with { UnderGrade = depth };
        var keep = LiveRank("mining.titanium_tungsten");
        if (keep >= 2) e = e with { HardMetalUnderGradeBonus = 0.1 };
        if (Stat("mining_heat_rate") != 0) e = e with { HeatKeep = Stat("mining_heat_rate") };
        var m1 = Stat("mining_rate_m1_structure");
        if (m1 != 0) e = e with { M1StructureRate = m1 };
        int circuit = LiveRank("mining.crystal_ore");
        if (circuit >= 1)
            e = e with { CobaltRate = circuit >= 3 ? 0.07 : 0.04 };
        var uranium = Stat("mining_rate_uranium");
        if (uranium != 0) e = e with { UraniumRate = uranium };
        var lithiumLine = Stat("mining_rate_lithium");
        if (lithiumLine != 0) e = e with { LithiumRate = lithiumLine };
        var rare = Stat("mining_rate_rare_earth");
        if (rare != 0) e = e with { RareEarthRate = rare };
        var quart = Stat("mining_rate_quartz");
        if (quart != 0) e = e with { QuartzRate = quart };
        var ember = Stat("mining_rate_ember");
        if (ember != 0) e = e with { EmberRate = ember };
        var shiver = Stat("mining_rate_shiver");
        if (shiver != 0) e = e with { ShiverRate = shiver };
        var lode = Stat("mining_rate_lode");
        if (lode != 0) e = e with { LodeRate = lode };
        var irid = Stat("mining_rate_iridium");
        if (irid != 0) e = e with { IridiumRate = irid };
        var plat = Stat("mining_rate_platinum");
        if (plat != 0) e = e with { PlatinumRate = plat };
        var wreckLight = Stat("salvage_rate_wreck_t1");
        if (wreckLight != 0) e = e with { WreckRateLight = wreckLight };
        var wreckMedium = Stat("salvage_rate_wreck_t3");
        if (wreckMedium != 0) e = e with { WreckRateMedium = wreckMedium };
        var wreckHeavy = Stat("salvage_rate_wreck_t4");
        if (wreckHeavy != 0) e = e with { WreckRateHeavy = wreckHeavy };
        // Crystal fracture applies only below 0.10.
        var fracture = Stat("crystal_fracture");
        // A fracture of 0.10 or more is ignored and leaves both fractures unset.
        if (fracture != 0 && fracture < 0.10)
        {
            e = e with { RareEarthFracture = fracture, QuartzFracture = fracture };
        }
        var sharpFault = LiveRank("mining.rare_earth");
        if (sharpFault >= 2)
            e = e with
            {
                RareEarthFracture = Math.Min(e.RareEarthFracture == 0 ? 0.1 : e.RareEarthFracture, 0.03),
            };
        var clean = LiveRank("mining.singing_quartz");
        if (clean >= 2)
            e = e with
            {
                QuartzFracture = Math.Min(e.QuartzFracture == 0 ? 0.1 : e.QuartzFracture, 0.02),
            };
        if (LiveRank("mining.lithium_salt") >= 1)
            e = e with { SaltIsSoft = true };
        if (LiveRank("mining.volatile_ices") >= 2)
            e = e with { SulphurCool = true };
        var harvesting = LiveRank("mining.ice_harvesting");
        if (harvesting >= 1)
            e = e with { DrillOperation = true, DrillReach = harvesting >= 3 };
        // Medium and large mining lasers: draw, reach and the large-laser line's rank 3.
        var mDraw = Stat("mining_draw_m");
        if (mDraw != 0) e = e with { MediumLaserDraw = mDraw };
        var mReach = Stat("mining_reach_m");
        if (mReach != 0) e = e with { MediumLaserReach = mReach };
        var lDraw = Stat("mining_draw_l");
        if (lDraw != 0) e = e with { LargeLaserDraw = lDraw };
        if (LiveRank("mining.large_laser_efficiency") >= 3)
            e = e with { LargeLaserReach = 0.1 };
        // Every scoop, tractor, module and towing line below needs recovery tools of rank 1 or
        // more.
        if (e.RecoveryTools > 0)
        {
            var scoops = LiveRank("salvage.medium_scoops");
            var largeScoops = LiveRank("salvage.large_scoops");
            var tractors = LiveRank("salvage.medium_tractors");
            var largeTractors = LiveRank("salvage.large_tractors");
            if (scoops > 0 || largeScoops > 0 || tractors > 0 || largeTractors > 0)
                e = e with
                {
                    MediumScoops = scoops,
                    LargeScoops = largeScoops,
                    MediumTractors = tractors,
                    LargeTractors = largeTractors,
                    ScoopRateM = 1 + Stat("salvage_rate_m"),
                };
            int system = LiveRank("salvage.system_recovery"),
                modSmall = LiveRank("salvage.small_module_recovery"),
                modMedium = LiveRank("salvage.medium_module_recovery"),
                modLarge = LiveRank("salvage.large_module_recovery");
            if (system > 0 || modSmall > 0 || modMedium > 0 || modLarge > 0)
                e = e with
                {
                    SystemRecovery = system,
                    SmallRecovery = modSmall,
                    MediumRecovery = modMedium,
                    LargeRecovery = modLarge,
                };
            int towing = LiveRank("salvage.towing"),
                heavyTow = LiveRank("salvage.heavy_towing");
            if (towing > 0 || heavyTow > 0)
                e = e with
                {
                    TowClass = heavyTow >= 1 ? 2 : towing >= 2 ? 1 : 0,
                    TowSpeed = heavyTow >= 3 ? 0.6 : towing >= 3 ? 0.5 : 0.4,
                    HeavyTowing = heavyTow,
                };
        }
        return e;
    }

    /// <summary>
    /// Skills whose XP past MaxRank is banked for <see cref="TakeOverMax"/> on restore
    /// rather than dropped.
    /// </summary>
    public static readonly IReadOnlySet<string> PaidBack = new HashSet<string>(StringComparer.Ordinal)
    {
        "science.exotic_theory", "science.relic_analysis",
        "science.exotic_matter", "science.dead_biology",
    };

    /// <summary>
    /// XP banked past a skill's ceiling, pending <see cref="TakeOverMax"/>; keyed by skill id.
    /// </summary>
    private readonly Dictionary<string, long> _overMax = new(StringComparer.Ordinal);
}
