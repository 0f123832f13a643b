using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Flight;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Loss;

/// <summary>Boarding success odds. A *cell* is a board action against a specific target:
///   odds = clamp(base[action] + 2·ranks + bonus(boarder, target, action)
///                − penalty_per_tier · max(0, target_tier − boarder_tier)
///                − 10·attempts·rerisk, 0, 100)
/// Base odds: fuel 110, cargo 105, money 85, everything else 45. A capture of a hull
/// already captured never succeeds.</summary>

public static class BoardingRules
{
    /// <summary>Largest hull-to-hull gap at which boarding is possible.</summary>
    public const double Reach = 40.0;
    /// <summary>+2 success odds per Boarding rank.</summary>
    public const int SkillPointsPerRank = 2;
    /// <summary>10 points lost per earlier attempt on the target.</summary>
    public const int RiskPerAttempt = 10;
    /// <summary>Tier difference reduces odds.</summary>
    public const int SizePenaltyPerTier = 15;
    /// <summary>Capture-specific size penalty.</summary>
    public const int CaptureSizePenaltyPerTier = 25;
    /// <summary>Capital boarding rank that admits the capital take bonus.</summary>
    public const int CapitalTakeRank = 2;
    /// <summary>+odds for a take against a capital target.</summary>
    public const int CapitalTakePoints = 5;
    /// <summary>Cap on the capital capture skill's lift against tier-4 targets.</summary>
    public const int CapitalCaptureOnT4 = 3;
    private const string CapitalBoarding = "weapons.capital_boarding";
    /// <summary>Skill stat that lifts the odds of every boarding action.</summary>
    public const string AssaultOdds = "assault_odds";
    /// <summary>From this rank, fuel and cargo takes on a target no bigger than the boarder
    /// always succeed.</summary>
    public const int SureTakeRank = 3;
    /// <summary>From this rank the per-attempt risk is scaled by 0.9.</summary>
    public const int SteadyRiskRank = 5;

    /// <summary>The boarder's skill lifts to the success odds of one cell.</summary>
    public static int SkillBonus(SkillSet boarder, BoardAction action, SocketStandard targetStandard, int targetTier)
        => CellBonus(boarder, action, targetStandard, targetTier)
         + (int)Math.Round(boarder.Stat(AssaultOdds), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Capture odds sum the general capture stat, a stat for the target's socket standard, and the
    /// capital stat. The capital stat applies in full from tier 5 and is capped at 3 on tier 4. The
    /// sum is rounded half away from zero. Only fuel and cargo takes get the fixed capital bonus.
    /// </summary>
    private static int CellBonus(SkillSet boarder, BoardAction action, SocketStandard targetStandard, int targetTier)
    {
        if (action == BoardAction.Capture)
            return (int)Math.Round(boarder.Stat("capture_odds")
                + (targetStandard switch
                {
                    SocketStandard.Ai => boarder.Stat("capture_odds_ai"),
                    SocketStandard.Organic => boarder.Stat("capture_odds_organic"),
                    _ => 0d,
                })
                + (targetTier >= SteadyRiskRank ? boarder.Stat("capture_odds_capital")
                    : targetTier >= 4 ? Math.Min(boarder.Stat("capture_odds_capital"), CapitalCaptureOnT4) : 0),
                MidpointRounding.AwayFromZero);
        // This needs a tier-4-or-larger target and capital boarding rank 2. Money takes and other
        // actions get nothing here.
        if (action is BoardAction.TakeFuel or BoardAction.TakeCargo && targetTier >= 4 && boarder.LiveRank(CapitalBoarding) >= CapitalTakeRank)
            return CapitalTakePoints;
        return 0;
    }

    /// <summary>Odds lift from the boarder's language band with the target's crew.</summary>
    public static int LanguageBonus(So.Sim.Languages.LanguageBand band) => band switch
    {
        So.Sim.Languages.LanguageBand.Working => 2,
        So.Sim.Languages.LanguageBand.Conversant => 4,
        >= So.Sim.Languages.LanguageBand.Technical => 6,
        _ => 0,
    };

    /// <summary>
    /// Base odds above 100 let fuel and cargo absorb losses before dropping below certain. For
    /// example, fuel 110 minus one tier's 15 leaves 95 before skill.
    /// </summary>
    public static int BaseOdds(BoardAction a) => a switch
    {
        BoardAction.TakeFuel => 110,
        BoardAction.TakeCargo => 105,
        BoardAction.TakeMoney => 85,
        _ => 45,
    };

    public static int DurationTicks(BoardAction a) => a switch
    {
        BoardAction.TakeFuel => 120,
        BoardAction.TakeCargo or BoardAction.TakeMoney => 180,
        _ => 360,
    };

    public static BoardOdds Odds(BoardAction action, int ranks, int boarderTier, int targetTier,
        int attempts, bool capturedBefore, int bonus = 0)
    {
        int @base = BaseOdds(action);
        int skill = ranks * SkillPointsPerRank + bonus;
        // The penalty is negative and applies only when the target outranks the boarder. Capture
        // loses 25 per tier and other actions lose 15. For example, two tiers up on a capture
        // gives −50.
        int penalty = -Math.Max(0, targetTier - boarderTier)
            * (action == BoardAction.Capture ? CaptureSizePenaltyPerTier : SizePenaltyPerTier);
        // From rank 5 each earlier attempt costs 9 instead of 10. For example, 3 attempts give −27
        // at rank 5 and −30 below it.
        int risk = -(int)Math.Round(attempts * RiskPerAttempt * (ranks >= 5 ? 0.9 : 1.0),
            MidpointRounding.AwayFromZero);
        // An earlier capture zeroes only the capture action; takes are still computed normally.
        int percent = action == BoardAction.Capture && capturedBefore ? 0
            : Math.Clamp(@base + skill + penalty + risk, 0, 100);
        // At rank 3 and up, fuel and cargo takes on a target no bigger than the boarder succeed at
        // 100, overriding attempt risk.
        bool sure = ranks >= SureTakeRank
            && action is BoardAction.TakeFuel or BoardAction.TakeCargo
            && targetTier <= boarderTier;
        if (sure) percent = 100;
        // The parts are returned alongside the percent so the card can show how the odds were
        // built.
        return new BoardOdds(action, percent, @base, skill, penalty, risk, capturedBefore);
    }

    public static readonly long NpcCarriedCredits = (long)Math.Round(FleetRules.WorkboatPrice * 0.02);

    /// <summary>
    /// The roll is deterministic from target, boarder, attempt and tick, and lands in 0–99. Since
    /// success needs roll &lt; percent, 100 always succeeds and 0 never does.
    /// </summary>
    public static int Roll(uint target, uint boarder, int attempt, long tick)
        => (int)(new SplitMix(SplitMix.Mix(target, (ulong)boarder << 32 | (uint)attempt, (ulong)tick)).Next() % 100);

    public static bool InReach(SectorWorld w, ShipId boarder, ShipId target)
    {
        // Hit radii are subtracted, so overlapping hulls give a negative gap and still count as in
        // reach.
        var gap = w.Get(boarder).Position - w.Get(target).Position;
        // Reach is the gap between the two hulls' hit radii, and the relative speed cap
        // keeps this a chase rather than a streak past.
        var contactGap = gap.Length - w.GetDefenseStats(boarder).HitRadius - w.GetDefenseStats(target).HitRadius;
        return contactGap <= Reach
            && (w.Get(boarder).Velocity - w.Get(target).Velocity).Length <= 30.0;
    }

    /// <summary>Boarding rights: while the target's top damager is still around and alive,
    /// only it and its allies may board; otherwise anyone may.</summary>
    public static bool HasRights(SectorWorld w, ShipId boarder, ShipId target, BoardingContext ctx)
    {
        uint top = w.TopDamager(target);
        // Rights are open to all when nobody has damaged the target, when the target damaged
        // itself, or when the top damager is gone or destroyed.
        if (top == 0 || top == target.Value || !w.Contains(new ShipId(top)) || w.GetDefenses(new ShipId(top)).IsDestroyed)
            return true;
        return ctx.Allied(boarder.Value, top);
    }
}

/// <summary>Who may be boarded right now — live table for commands and HUD.</summary>
public sealed class BoardingTable
{
    /// <summary>
    /// Sorted keys give Step and Hash a fixed iteration order, so replays stay deterministic.
    /// </summary>
    private readonly SortedDictionary<uint, BoardAttempt> _active = [];
    private readonly SortedDictionary<uint, int> _attempts = []; // total attempts ever made per target
    public IEnumerable<BoardAttempt> Active => _active.Values;
    public int Attempts(uint target) => _attempts.GetValueOrDefault(target);
    public BoardAttempt? On(uint target) => _active.TryGetValue(target, out var a) ? a : null;

    /// <summary>The boarding a boarder is running, if any.</summary>
    public BoardAttempt? By(uint boarder)
    {
        // This is a linear scan; Start keeps each boarder on at most one boarding.
        foreach (var a in _active.Values) if (a.Boarder == boarder) return a;
        return null;
    }

    /// <summary>The action card: per verb, the success odds now against this target,
    /// given the attempts already made on it.</summary>
    public BoardOdds[] Card(ShipId boarder, ShipId target, BoardingContext ctx)
    {
        int attempts = Attempts(target.Value);
        // A target that refuses boarding is treated as already captured, so its capture odds show
        // 0.
        bool captured = ctx.WasCaptured(target.Value) || ctx.RefusesBoarding(target.Value);
        // The card has one entry per action, in enum declaration order.
        return Enum.GetValues<BoardAction>().Select(a => BoardingRules.Odds(a,
            ctx.RanksOf(boarder.Value), ctx.TierOf(boarder.Value), ctx.TierOf(target.Value), attempts, captured,
            ctx.BonusOf(boarder.Value, target.Value, a))).ToArray();
    }

    /// <summary>Whether a boarding of <paramref name="target"/> by <paramref name="boarder"/>
    /// may start (not: is already running).</summary>
    public BoardRefusal Check(SectorWorld w, ShipId boarder, ShipId target, BoardingContext ctx)
    {
        if (!w.Contains(boarder) || !w.Contains(target) || boarder == target) return BoardRefusal.CannotAct;
        var bd = w.GetDefenses(boarder);
        if (bd.IsDestroyed || bd.IsDisabled(w.GetDefenseStats(boarder)) || w.GetPilot(boarder).Docked)
            return BoardRefusal.CannotAct;
        var td = w.GetDefenses(target);
        // The target must be disabled but not destroyed, and not docked.
        if (td.IsDestroyed || !td.IsDisabled(w.GetDefenseStats(target))
            || w.GetPilot(target).Docked) return BoardRefusal.NotDisabled;
        if (w.InProtectedZone(w.Get(boarder).Position) || w.InProtectedZone(w.Get(target).Position))
            return BoardRefusal.ProtectedSpace;
        if (ctx.Allied(boarder.Value, target.Value)) return BoardRefusal.SameSide;
        if (ctx.RefusesBoarding(target.Value)) return BoardRefusal.NotCapturable;
        if (!BoardingRules.InReach(w, boarder, target)) return BoardRefusal.OutOfReach;
        if (!BoardingRules.HasRights(w, boarder, target, ctx)) return BoardRefusal.NoRights;
        return BoardRefusal.None;
    }

    public BoardRefusal Start(SectorWorld w, ShipId boarder, ShipId target, BoardAction action, BoardingContext ctx)
    {
        // One board per target and one action per boarder: a team works ONE ship.
        var refusal = Check(w, boarder, target, ctx);
        if (refusal != BoardRefusal.None) return refusal;
        // Busy is checked after Check, so a start that is also invalid reports the Check reason
        // instead.
        if (_active.ContainsKey(target.Value) || By(boarder.Value) != null) return BoardRefusal.Busy;
        // The attempt stores the count of earlier attempts at start; that count drives the risk
        // term when it completes.
        _active[target.Value] = new BoardAttempt(boarder.Value, target.Value, action,
            w.Tick, w.Tick + ctx.TicksFor(boarder.Value, action), Attempts(target.Value));
        // Every path that removes an active boarding goes through End, which clears this hold.
        w.SetRecoveryHold(target, true); // the crew defence stops regenerating while boarded
        return BoardRefusal.None;
    }

    public bool Cancel(SectorWorld w, uint boarder)
    {
        if (By(boarder) is not { } a) return false;
        End(w, a);
        return true;
    }

    private void End(SectorWorld w, BoardAttempt a)
    {
        _active.Remove(a.Target);
        // The target may already be gone, so the hold is released only if it still exists.
        if (w.Contains(new ShipId(a.Target))) w.SetRecoveryHold(new ShipId(a.Target), false);
    }

    /// <summary>Complete due boardings; boardings that may no longer proceed are cancelled first.</summary>
    public List<BoardOutcome> Step(SectorWorld w, BoardingContext ctx)
    {
        var results = new List<BoardOutcome>();
        // A snapshot is needed because End removes entries during the loop.
        foreach (var a in _active.Values.ToArray())
        {
            // Boardings are re-checked every step. A cancellation does not add to the attempt
            // counter.
            if (Check(w, new ShipId(a.Boarder), new ShipId(a.Target), ctx) is not BoardRefusal.None)
            {
                End(w, a);
                results.Add(new BoardOutcome(a, false, 0, 0, Cancelled: true, false));
                continue;
            }
            if (w.Tick < a.EndTick) continue;
            // Odds are recomputed at completion, so skill or tier changes during the boarding
            // count, but the attempt number is the one stored at start.
            var odds = BoardingRules.Odds(a.Action, ctx.RanksOf(a.Boarder), ctx.TierOf(a.Boarder),
                ctx.TierOf(a.Target), a.Attempt, ctx.WasCaptured(a.Target),
                ctx.BonusOf(a.Boarder, a.Target, a.Action));
            int roll = BoardingRules.Roll(a.Target, a.Boarder, a.Attempt, w.Tick);
            // The success test is roll < percent.
            bool ok = roll < odds.Percent;
            End(w, a);
            _attempts[a.Target] = a.Attempt + 1;
            // A failed boarding destroys the hull; a successful non-capture action on an
            // already captured hull destroys it too and is reported as such.
            bool destroyPossible = false;
            // A failed roll destroys the target and credits the boarder.
            if (!ok) w.Destroy(new ShipId(a.Target), a.Boarder);
            else if (a.Action != BoardAction.Capture && ctx.WasCaptured(a.Target))
            { w.Destroy(new ShipId(a.Target), a.Boarder); destroyPossible = true; }
            results.Add(new BoardOutcome(a, ok, odds.Percent, roll, false, destroyPossible));
        }
        return results;
    }

    /// <summary>Drop attempt counters for targets that are gone (new ships reuse ids).</summary>
    public void Prune(SectorWorld w)
    {
        // Counters are kept for targets still being boarded or still alive and intact. Everything
        // else is dropped, so a reused id starts from zero risk.
        foreach (uint t in _attempts.Keys.ToArray())
        {
            var id = new ShipId(t);
            if (_active.ContainsKey(t)) continue;
            if (w.Contains(id) && !w.GetDefenses(id).IsDestroyed) continue;
            _attempts.Remove(t);
        }
    }

    public ulong Hash()
    {
        // This uses the 64-bit FNV offset basis and prime but folds in whole 64-bit values rather
        // than single bytes. Order comes from the sorted dictionaries.
        ulong h = 1469598103934665603UL;
        void Mix(ulong v) => h = (h ^ v) * 1099511628211UL;
        foreach (var a in _active.Values)
        {
            Mix(a.Boarder); Mix(a.Target); Mix((byte)a.Action); Mix((ulong)a.EndTick);
            Mix((ulong)a.Attempt);
        }
        foreach (var (target, attempts) in _attempts)
        {
            Mix(target);
            Mix((ulong)attempts);
        }
        return h;
    }
}
