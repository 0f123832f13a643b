using System;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Loss;

public readonly record struct BoardOutcome(
    BoardAttempt Attempt,
    bool Success,
    int Percent,
    int Roll,
    bool Cancelled,
    bool DestroyedAfter);

/// <summary>Per-call hooks for boarding: ranks, tiers, prior capture and alliance lookups,
/// plus optional bonus, refusal and duration overrides.</summary>
public sealed record BoardingContext(
    Func<uint, int>? Ranks = null,
    Func<uint, int>? Tier = null,
    Func<uint, bool>? CapturedBefore = null,
    Func<uint, uint, bool>? SameSide = null)
{
    /// <summary>
    /// All hooks absent: ranks and tiers read 0, nothing counts as captured, and a ship is allied
    /// only with itself.
    /// </summary>
    public static readonly BoardingContext Plain = new(null, null, null, null);

    /// <summary>Skill bonus for a boarder against one target. Null = none.</summary>
    public Func<uint, uint, BoardAction, int>? Bonus { get; init; }
    public int BonusOf(uint boarder, uint target, BoardAction action)
        => Bonus?.Invoke(boarder, target, action) ?? 0;

    /// <summary>Ships that refuse being boarded.</summary>
    public Func<uint, bool>? Refuses { get; init; }
    public bool RefusesBoarding(uint ship) => Refuses?.Invoke(ship) ?? false;

    /// <summary>Boarding time multiplier per boarder; null = BoardingRules.DurationTicks.
    /// Floored at one tick.</summary>
    public Func<uint, double>? Duration { get; init; }

    public int TicksFor(uint boarder, BoardAction action) {
        double? duration = Duration?.Invoke(boarder);
        // A null or exactly 1 multiplier keeps the base ticks. Otherwise the ticks round half away
        // from zero with a floor of 1. Base 10 × 0.25 = 2.5 becomes 3, and a zero or negative
        // multiplier gives 1.
        return duration is null or 1d
            ? BoardingRules.DurationTicks(action)
            : Math.Max(1, (int)Math.Round(BoardingRules.DurationTicks(action) * duration.Value, MidpointRounding.AwayFromZero));
    }

    public int RanksOf(uint ship) => Ranks?.Invoke(ship) ?? 0;
    public int TierOf(uint ship) => Tier?.Invoke(ship) ?? 0;
    public bool WasCaptured(uint ship) => CapturedBefore?.Invoke(ship) ?? false;
    /// <summary>
    /// A ship always counts as allied with itself, even without a SameSide hook.
    /// </summary>
    public bool Allied(uint a, uint b) => a == b || (SameSide?.Invoke(a, b) ?? false);
}

/// <summary>Boarding kits: AmmoTypes with their tiers.</summary>
public static class BoardingKits {
    public const int DefenceCap = 25;

    /// <summary>Kit AmmoType and tier, strongest first.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string AmmoType, int Tier)> Best = [
        ("ammo.assault_kit_3", 9), ("ammo.assault_kit_2", 4), ("ammo.assault_kit_1", 2)];
}
