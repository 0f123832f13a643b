using So.Sim;
using So.Sim.World;

namespace So.Tests.Sim.World;

/// <summary>
/// Throat anchors and their countdowns, read from a small hand-built plan.
/// </summary>
public class ThroatCountdownTests
{
    // Systems 0-1-2-3-4 in a line, all ring A at danger tier 2 and an ordinary band, so every
    // one may anchor; a plan asked for 100 systems lays one stable and one wandering line.
    private static GalaxyPlan Line() => new()
    {
        Version = 11, Seed = 11, AskedSystems = 100,
        X = [0, 10_000, 20_000, 30_000, 40_000], Y = new int[5],
        Zone = [PlanZone.Arm, PlanZone.Arm, PlanZone.Arm, PlanZone.Arm, PlanZone.Arm],
        Arm = new sbyte[5], Region = new ushort[5], Theme = new PlanTheme[5], Edge = new byte[5],
        NeighbourTheme = new PlanTheme[5], Web = new byte[5],
        Ring = [PlanRing.A, PlanRing.A, PlanRing.A, PlanRing.A, PlanRing.A],
        Band = [60, 70, 80, 90, 100], Danger = [200, 200, 200, 200, 200], Holder = new ushort[5],
        Power = new PlanPower[5],
        LaneStart = [0, 1, 3, 5, 7, 8], LaneTo = [1, 0, 2, 1, 3, 2, 4, 3],
        Holders = ["Unclaimed"], HolderParent = [0],
        Origins = [new PlanOrigin("sol", 0, 0, 5, 1, 0, 500)], ArmNames = ["A"],
        RasterCell = 10_000, RasterW = 1, RasterH = 1, Raster = [1],
    };

    [Fact]
    public void OnlyALineThatMovesCountsDownAndAnEmptySystemHasNoCountdown()
    {
        var plan = Line();
        // This plan yields exactly one stable anchor and one wandering anchor.
        var anchors = ThroatBook.Anchors(plan);
        var stable = anchors.Single(a => a.Kind == ThroatKind.Stable);
        var wandering = anchors.Single(a => a.Kind == ThroatKind.Wandering);
        // First throws if every system holds an anchor; five systems with two anchors leave one
        // free.
        uint empty = Enumerable.Range(0, plan.Count).Select(i => (uint)i)
            .First(s => anchors.All(a => a.System != s));

        // A stable anchor reports one exit, and a wandering anchor none.
        Assert.Equal(1, ThroatBook.Countdown(plan, ThroatBook.Key.At(stable.System))!.Exits);
        Assert.Equal(0, ThroatBook.Countdown(plan, ThroatBook.Key.At(wandering.System))!.Exits);
        // A system with no anchor has no countdown at all.
        Assert.Null(ThroatBook.Countdown(plan, ThroatBook.Key.At(empty)));
    }
}
