using So.Catalog;
using So.Sim.Skills;

namespace So.Sim.Science;

/// <summary>Comments 530 + 636: the player-owned lab ladder as rules over where one stands. Pure
/// arithmetic over the authored tables; no ship or world reference.</summary>
public static class PlayerScience
{
    // The crafts owned here (ids in the review scheme above).
    public const string OutpostFounding = "science.outpost_founding";
    public const string StationOps = "science.station_ops";

    /// <summary>The stage a site's structures are live at now; growth in flight reads as not yet,
    /// which is all the downtime a matured investment charges.</summary>
    public static int StageNow(ScienceSite? s, double now) =>
        s is not null && s.Building > 0 && s.ReadyAt <= now ? s.Building : s?.Stage ?? 0;

    /// <summary>The stage growth completes, once due.</summary>
    public static ScienceSite? Settle(ScienceSite? s, double now) =>
        s is not null && s.Building > 0 && s.ReadyAt <= now ? s with { Stage = s.Building, Building = 0, ReadyAt = 0 } : s;

    /// <summary>Why the next build step cannot be taken, or <see cref="StationRefusal.None"/>.</summary>
    public static StationRefusal CanBuild(ScienceCatalog c, ScienceSite? s, SkillSet set, double now,
        out PlayerStationStage? next)
    {
        // next stays null on every refusal.
        next = null;
        // Growth that is already due does not block building; it counts as the live stage below.
        if (s is not null && s.Building > 0 && s.ReadyAt > now)
        {
            return StationRefusal.Building;
        }

        // Because StageNow is used, a due but unsettled build advances the target without calling
        // Settle.
        var target = StageNow(s, now) + 1;
        var stage = c.Stage(target);
        if (stage is null)
        {
            return StationRefusal.Top;
        }
        // The OutpostFounding rank must reach the target stage number, so stage 3 needs rank 3.
        if (set.LiveRank(OutpostFounding) < target)
        {
            return StationRefusal.NoSkill;
        }

        next = stage;
        return StationRefusal.None;
    }

    /// <summary>Concurrent live jobs the site supports now (0 off-site).</summary>
    public static int Benches(ScienceCatalog c, ScienceSite? s, double now) => c.Stage(StageNow(s, now))?.Benches ?? 0;

    /// <summary>Benches running now.</summary>
    public static int InUse(ScienceSite? s, double now) => s is null ? 0 : s.Benches.Values.Count(v => v > now);

    /// <summary>
    /// Both features read false when the catalog has no entry for the live stage.
    /// </summary>
    public static bool MedicalBay(ScienceCatalog c, ScienceSite? s, double now) => c.Stage(StageNow(s, now))?.MedicalBay ?? false;
    public static bool CloneBank(ScienceCatalog c, ScienceSite? s, double now) => c.Stage(StageNow(s, now))?.CloneBank ?? false;

    /// <summary>The owner's discount at their own site (comment 636: Station Ops 2 undercuts).
    /// 1 for anyone but the owner.</summary>
    public static double BenchFactor(int ownerStationOps, bool ownSide) => ownSide && ownerStationOps >= 2 ? 0.8 : 1d;

    /// <summary>The posted price for community fetches of a rare <paramref name="kind"/> (comment 636).</summary>
    public static long BuyPrice(ScienceSite? s, string kind) => s?.Buys.GetValueOrDefault(kind) ?? 0;
}
