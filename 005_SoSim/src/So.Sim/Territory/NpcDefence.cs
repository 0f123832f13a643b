namespace So.Sim.Territory;

using System.Collections.Generic;
using System.Linq;
using So.Sim.Strategy;
using So.Sim.World;

/// <summary>The standing ceiling a faction holding rebuilds its defences
/// toward.</summary>
public sealed record NpcDefenceCaps(
    DefenceUnit[] Garrison,
    int Patrols,
    int Platforms,
    FortSize Fort = FortSize.None,
    int PlatformTier = 1)
{
    /// <summary>Nothing to keep standing: anything that is not a claimable faction holding.</summary>
    public static readonly NpcDefenceCaps None = new([], 0, 0);
}

/// <summary>
/// The NPC hold as a construction queue: the ore a faction holding accrues
/// builds its standing defences back up to its caps, one job at a time.
/// </summary>
public static class NpcDefence
{
    /// <summary>The most ships, garrison and patrols together, a holding
    /// stands.</summary>
    public const int MaxShips = 8;

    /// <summary>The catch-up bound: at most a week of accrual is credited
    /// in one step.</summary>
    public const double MaxCatchUpHours = 168;

    /// <summary>An idle holding at its caps re-anchors its accrual after
    /// this many seconds.</summary>
    public const double IdleRefreshSeconds = 600;

    /// <summary>The lowest production factor the caps are scaled by.</summary>
    public const double MinCapFactor = 0.25;

    /// <summary>Cost of one unit, in the same per-hour ore units the faction
    /// accrues.</summary>
    public const double HeavyCost = 8;
    /// <summary>
    /// Cost charges this for any garrison ship whose MaxHp is below the heavy template's.
    /// </summary>
    public const double PicketCost = 3;

    /// <summary>Cost of a patrol and of a tier-one platform.</summary>
    public const double PatrolCost = 4;
    /// <summary>
    /// This is the cost per tier. Build charges PlatformCost times the cap's tier, so a tier-3
    /// platform costs 18.
    /// </summary>
    public const double PlatformCost = 6;

    /// <summary>Cost of the fort a rich holding outside protected space
    /// stands.</summary>
    public const double RedoubtCost = 120;

    /// <summary>The platform tier a system's core depth earns.</summary>
    public static int PlatformTierAt(int coreDepth)
        => coreDepth switch
        {
            <= 20 => 1,
            <= 66 => 2,
            <= 256 => 3,
            _ => 4,
        };

    /// <summary>
    /// Depth 0 or less is home, 1 to 2 is near, 3 to 4 is mid, and 5 or more is edge.
    /// </summary>
    private static int ByDepth(int depth, int home, int near, int mid, int edge)
        => depth switch { <= 0 => home, <= 2 => near, <= 4 => mid, _ => edge };

    /// <summary>
    /// Integer division is used. For full 3 the result is rich 3, moderate 2, otherwise 1. For full
    /// 12 it is 12, 6, 4. For full 1 a poor body gets 0.
    /// </summary>
    private static int ByRichness(Richness r, int full)
        => r switch { Richness.Rich => full, Richness.Moderate => (full + 1) / 2, _ => full / 3 };

    /// <summary>The standing caps a holding is raised to. Anything but a
    /// claimable faction holding gets <see cref="NpcDefenceCaps.None"/>.</summary>
    public static NpcDefenceCaps Caps(StarSystem s, SystemBody b, Holder holder, bool protectedSpace)
    {
        if (holder.Kind != HolderKind.Faction || !TerritoryRules.Claimable(b)) return NpcDefenceCaps.None;
        var high = TerritoryRules.RichnessOf(b);
        if (!protectedSpace)
            // Outside protected space: the body's own garrison, platforms by
            // richness, and a fort at a rich body that is not a station.
            return new(TerritoryRules.Garrison(b, holder), 0,
                high switch { Richness.Rich => 4, Richness.Moderate => 2, _ => 1 },
                high == Richness.Rich && b.Kind != BodyKind.Station ? FortSize.Redoubt : FortSize.None,
                PlatformTierAt(s.CoreDepth));
        var depth = s.CoreDepth;
        // Scaled by the richness of the body and by its depth from the core.
        var heavies = ByRichness(high, ByDepth(depth, 3, 2, 1, 1));
        // Every garrison slot uses the same template: heavies at a rich body, pickets elsewhere.
        var warship = high == Richness.Rich ? TerritoryRules.Heavy : TerritoryRules.Picket;
        var patrols = high == Richness.Rich ? ByDepth(depth, 4, 2, 1, 0) : 0;
        // Patrols are trimmed so that garrison plus patrols stays within MaxShips. Platforms keep
        // the default tier 1 and there is no fort.
        return new(
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(warship, heavies)),
            System.Math.Min(patrols, MaxShips - heavies),
            ByRichness(high, ByDepth(depth, 12, 8, 4, 2)));
    }

    /// <summary>The caps at a production <paramref name="factor"/>, clamped
    /// to [<see cref="MinCapFactor"/>, 1]. At a full factor the caps are
    /// their own; below it every count shrinks, the platform tier is kept
    /// and no fort is asked for.</summary>
    public static NpcDefenceCaps Scale(NpcDefenceCaps cap, double factor)
    {
        // A non-finite factor counts as full. For example, 0.1 is raised to 0.25.
        var f = System.Math.Clamp(double.IsFinite(factor) ? factor : 1.0, MinCapFactor, 1.0);
        // The 1e-9 keeps an exact product from rounding up. With the 0.25 floor any nonzero count
        // stays at least 1: 12 at 0.5 gives 6, and 3 at 0.4 gives 2.
        int Of(int n) => (int)System.Math.Ceiling(n * f - 1e-9);
        return f >= 1.0 ? cap : new(
            WarEconomy.Thin(cap.Garrison, f),
            Of(cap.Patrols), Of(cap.Platforms), FortSize.None, cap.PlatformTier);
    }

    /// <summary>What a holding's own works yield per hour at a production
    /// <paramref name="factor"/>: 3 for a rich body, 2 for a moderate one,
    /// 1 otherwise, raised in protected space near the core (2x at the core,
    /// 1.5x within two jumps, 1.25x within four).</summary>
    public static double Output(StarSystem s, SystemBody b, bool protectedSpace, double factor)
    {
        // The richness yield is 3, 2 or 1 per hour.
        var moderate = TerritoryRules.RichnessOf(b) switch
        {
            Richness.Rich => 3d,
            Richness.Moderate => 2d,
            _ => 1d,
        };
        var byDepth = protectedSpace
            ? s.CoreDepth switch { <= 0 => 2d, <= 2 => 1.5, <= 4 => 1.25, _ => 1d }
            : 1d;
        // Unlike Scale, the factor may fall to 0, which yields nothing. For example, a rich core
        // body in protected space yields 3 × 2 = 6 per hour.
        return moderate * byDepth * System.Math.Clamp(double.IsFinite(factor) ? factor : 1.0, 0, 1);
    }

    /// <summary>The ore one unit costs to stand back up.</summary>
    public static double Cost(DefenceUnit u) => u.Kind switch
    {
        DefenceKind.Platform => PlatformCost,
        DefenceKind.Patrol => PatrolCost,
        _ => u.MaxHp >= TerritoryRules.Heavy.MaxHp ? HeavyCost : PicketCost,
    };

    /// <summary>Whether a holding builds at all: a claimable faction holding
    /// in a settlement.</summary>
    public static bool Builds(Holding h)
        => h.Owner.Kind == HolderKind.Faction && h.Phase == HoldingPhase.Open && h.Claimable;

    /// <summary>The next instant the holding's accrual at
    /// <paramref name="perHour"/> pays for its next job.
    /// <see cref="double.NegativeInfinity"/> when the holding does not build
    /// or a job is due now; <see cref="double.PositiveInfinity"/> when there
    /// is no income or the job lies beyond the catch-up bound; the idle
    /// refresh instant when the caps are met.</summary>
    public static double QuietUntil(Holding h, NpcDefenceCaps cap, double perHour)
    {
        // Returning NegativeInfinity wakes the holding now, so Step can anchor it, reset it or
        // leave it alone.
        if (!Builds(h) || h.BuiltAt <= 0 || h.Occupier.IsPlayer
            || !double.IsFinite(perHour)) return double.NegativeInfinity;
        var next = Next(h.Defences.ToList(), cap);
        // At the cap the holding only wakes to re-anchor its accrual.
        if (next is not { } job) return h.BuiltAt + IdleRefreshSeconds - 1;
        // A stand-down costs nothing and is always due at once.
        if (job.StandsDown || job.Cost <= h.Built + 1e-9) return double.NegativeInfinity;
        if (perHour <= 0) return double.PositiveInfinity;
        // For example, a job of 8 with 2 banked at 3 per hour is 2 hours away, giving BuiltAt +
        // 7199.
        var hours = (job.Cost - h.Built) / perHour;
        // Step never credits more than a week, so a job further off gets no wake time.
        return hours > MaxCatchUpHours ? double.PositiveInfinity
                                       : h.BuiltAt + hours * 3600 - 1;
    }

    /// <summary>Advance one holding's works from when it was last built to
    /// <paramref name="now"/>, at <paramref name="perHour"/>. Jobs are bought
    /// in queue order (<see cref="Next"/>) until the budget will not take the
    /// next one, with at most one stand-down per pass.</summary>
    public static Holding Step(Holding h, NpcDefenceCaps cap, double perHour, double now, bool underAttack)
    {
        if (!Builds(h) || !double.IsFinite(now) || !double.IsFinite(perHour)) return h;
        // On first sight, or when the clock runs behind, the accrual is anchored at now with
        // nothing banked, and nothing is bought.
        if (h.BuiltAt <= 0 || now < h.BuiltAt)
            return h with { BuiltAt = now, Built = 0 };
        // A holding under attack or occupied by the player accrues nothing.
        if (underAttack || h.Occupier.IsPlayer)
        {
            // The same instance is returned when the holding is already anchored at now with
            // nothing banked.
            if (h.BuiltAt != now || h.Built != 0)
                return h with { BuiltAt = now, Built = 0 };
            return h;
        }

        // The job closures mutate this copy. The holding's own defences are replaced only if
        // something is bought.
        var units = h.Defences.ToList();
        // Credit is capped at a week, and a negative rate adds nothing. For example, 3 per hour
        // over ten days credits 504, not 720.
        var built = h.Built + System.Math.Max(0, perHour) * System.Math.Min(MaxCatchUpHours, (now - h.BuiltAt) / 3600.0);
        var spent = false;
        var stoodDown = false;
        // The number of purchases per call is bounded.
        for (var bought = 0; bought < 64; bought++)
        {
            var next = Next(units, cap);
            if (next is not { } job) break;
            // Only one stand-down is allowed per pass. The 1e-9 tolerance lets an exact budget buy
            // the job.
            if (built + 1e-9 < job.Cost || job.StandsDown && stoodDown) break;
            stoodDown |= job.StandsDown;
            built -= job.Cost;
            job.Apply(units);
            spent = true;
        }
        var still = Next(units, cap);
        // Nothing bought: keep accruing, or re-anchor an idle holding at its caps.
        if (!spent)
            return still is null && now - h.BuiltAt >= IdleRefreshSeconds
                ? h with { BuiltAt = now, Built = 0 }
                : h;
        // The leftover is kept only up to the next job's cost, so no more than one job is banked.
        // At the caps it is zeroed.
        return h with {
            Defences = units.ToArray(),
            Built = still is null ? 0 : System.Math.Clamp(built, 0, still.Value.Cost),
            BuiltAt = now,
        };
    }

    /// <summary>
    /// Only garrison and patrol ships count toward MaxShips; platforms and forts do not.
    /// </summary>
    private static bool IsShip(DefenceUnit u) => u.Kind is DefenceKind.Garrison or DefenceKind.Patrol;

    private readonly record struct Job(double Cost, System.Action<List<DefenceUnit>> Apply, bool StandsDown = false);

    /// <summary>What a holding still wants, in queue order: stand down a
    /// live unit of a class over its cap, revive a dead unit of a class
    /// under its cap, then raise the least-filled class (garrison, then
    /// platforms, then patrols on a tie), then the fort. Null when the caps
    /// are met.</summary>
    static Job? Next(List<DefenceUnit> units, NpcDefenceCaps cap)
    {
        // Only live units count against the caps. Dead ones are revived or replaced.
        int Count(DefenceKind k) => units.Count(u => u.Kind == k && u.Alive);
        var g = Count(DefenceKind.Garrison);
        var p = Count(DefenceKind.Patrol);
        var t = Count(DefenceKind.Platform);
        // Over-cap classes shrink before anything is built.
        if (g > cap.Garrison.Length) return StandDown(units, DefenceKind.Garrison);
        if (p > cap.Patrols) return StandDown(units, DefenceKind.Patrol);
        if (t > cap.Platforms) return StandDown(units, DefenceKind.Platform);
        if (g < cap.Garrison.Length
            && units.Exists(u => u.Kind == DefenceKind.Garrison && !u.Alive))
            return Build(units, cap, DefenceKind.Garrison);
        if (p < cap.Patrols && units.Exists(u => u.Kind == DefenceKind.Patrol && !u.Alive))
            return Build(units, cap, DefenceKind.Patrol);
        if (t < cap.Platforms && units.Exists(u => u.Kind == DefenceKind.Platform && !u.Alive))
            return Build(units, cap, DefenceKind.Platform);
        var need = new List<(double Fill, int Rank, DefenceKind Kind)>();
        // A class is only listed while under a positive cap, so no divisor is zero. For example,
        // garrison 1 of 3 (0.33) yields to platforms 2 of 12 (0.17). Rank breaks ties.
        if (g < cap.Garrison.Length) need.Add(((double)g / cap.Garrison.Length, 0, DefenceKind.Garrison));
        if (t < cap.Platforms) need.Add(((double)t / cap.Platforms, 1, DefenceKind.Platform));
        if (p < cap.Patrols) need.Add(((double)p / cap.Patrols, 2, DefenceKind.Patrol));
        foreach (var (_, _, kind) in need.OrderBy(w => w.Fill).ThenBy(w => w.Rank))
            if (Build(units, cap, kind) is { } job) return job;
        // Any fort unit, alive or not, counts as standing.
        if (cap.Fort != FortSize.None && !units.Exists(u => u.Kind == DefenceKind.Fort))
            return new(RedoubtCost, list => list.AddRange(
                StarForts.Make(cap.Fort, 0, 0)), StandsDown: false);
        return null;    // caps met
    }

    /// <summary>Stands down the last live unit of a class, at no cost: a
    /// platform is removed, a ship is left dead where it stood.</summary>
    static Job StandDown(List<DefenceUnit> units, DefenceKind kind)
    {
        // The index is taken now. Apply must run on this same list, unchanged since Next.
        var at = units.FindLastIndex(u => u.Kind == kind && u.Alive);
        return new(0, list =>
        {
            // A dead ship keeps its slot so it can be revived in place.
            if (kind == DefenceKind.Platform) list.RemoveAt(at);
            else list[at] = list[at] with { Hp = 0 };
        }, StandsDown: true);
    }

    /// <summary>A job that raises one unit of a class. A platform is built
    /// at the cap's tier, replacing the dead ones, ahead of any fort. A dead
    /// ship of the class is revived where it stood. At the total ship cap a
    /// dead ship of any class is replaced; otherwise a fresh ship is
    /// inserted after the last ship. Null when the ship cap leaves no room.</summary>
    static Job? Build(List<DefenceUnit> units, NpcDefenceCaps cap, DefenceKind kind)
    {
        if (kind == DefenceKind.Platform)
        {
            // Dead platforms are cleared, and the new one goes before the first fort, so forts
            // stay last.
            return new(PlatformCost * cap.PlatformTier, list =>
            {
                list.RemoveAll(u => u.Kind == DefenceKind.Platform && !u.Alive);
                var fort = list.FindIndex(u => u.Kind == DefenceKind.Fort);
                list.Insert(fort < 0 ? list.Count : fort,
                    cap.PlatformTier <= 1 ? TerritoryRules.Platform : PlatformRules.Make(cap.PlatformTier));
            });
        }
        var dead = units.FindIndex(u => u.Kind == kind && !u.Alive);
        // The garrison slot is chosen by the count of garrison units, dead ones included, capped
        // at the last slot.
        var template = kind == DefenceKind.Patrol ? TerritoryRules.Patrol
            : cap.Garrison[System.Math.Min(units.Count(u => u.Kind == DefenceKind.Garrison), cap.Garrison.Length - 1)];
        if (dead >= 0)
        {
            // The unit is revived with its own stats, and the cost is priced by that unit.
            var revived = units[dead] with { Hp = units[dead].MaxHp };
            return new(Cost(revived), list => list[dead] = revived);
        }
        // Dead ships count toward MaxShips here.
        if (units.Count(IsShip) >= MaxShips)
        {
            // At the total ship cap only a dead ship's place can be taken.
            var other = units.FindIndex(u => IsShip(u) && !u.Alive);
            if (other < 0) return null;
            // When another class's dead slot is taken, the first garrison template fills it.
            var fresh = kind == DefenceKind.Patrol ? TerritoryRules.Patrol : cap.Garrison[0];
            return new(Cost(fresh), list => list[other] = fresh);
        }
        // A fresh ship goes in right after the last ship.
        return new(Cost(template), list => list.Insert(list.FindLastIndex(IsShip) + 1, template));
    }
}
