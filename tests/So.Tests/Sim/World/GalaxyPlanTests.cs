using So.Sim;
using So.Sim.World;

namespace So.Tests.Sim.World;

public class GalaxyPlanTests
{
    // Systems 0-1-2-3 in a line along x, 4 with no lane; web 0, system 0 the capital of a
    // one-system core. The raster is one row of four cells: void, zone, void, zone.
    private static GalaxyPlan Line(ulong seed = 7) => new()
    {
        Version = 11, Seed = seed, AskedSystems = 5,
        X = [0, 10_000, 20_000, 30_000, 90_000], Y = [0, 0, 0, 0, 0],
        Zone = [PlanZone.Arm, PlanZone.Arm, PlanZone.Arm, PlanZone.Arm, PlanZone.Hollow],
        Arm = [0, 0, 0, 0, 1], Region = new ushort[5], Theme = new PlanTheme[5], Edge = [0, 4, 0, 0, 0],
        NeighbourTheme = new PlanTheme[5], Web = new byte[5], Ring = new PlanRing[5],
        Band = [0, 1, 2, 4, 3], Danger = new ushort[5], Holder = new ushort[5], Power = new PlanPower[5],
        LaneStart = [0, 1, 3, 5, 6, 6], LaneTo = [1, 0, 2, 1, 3, 2],
        Holders = ["Unclaimed"], HolderParent = [0],
        Origins = [new PlanOrigin("sol", 0, 0, 5, 1, 2, 500)],
        Pins = [new PlanPin("the_undertow", 3)], ArmNames = ["A", "B", "C", "D"],
        RasterCell = 10_000, RasterX = -5_000, RasterY = -5_000, RasterW = 4, RasterH = 1, Raster = [0, 3, 0, 3],
    };

    [Fact]
    public void RouteIsAChainOfNeighboursAndNoneReachesAnIsland()
    {
        var plan = Line();
        var hops = plan.Bfs([0]);
        // -1 marks a system that cannot be reached, here the laneless system 4.
        Assert.Equal([0, 1, 2, 3, -1], hops);
        // Walking back from system 3, every step is a lane to a system one hop nearer.
        for (int at = 3; hops[at] > 0;)
        {
            // On a line there is exactly one neighbour one hop nearer.
            int back = plan.Neighbours(at).Single(n => hops[n] == hops[at] - 1);
            Assert.Contains(at, plan.Neighbours(back));
            at = back;
        }
        // LaneTo lists each lane from both ends, so its six entries make three lanes.
        Assert.Equal(3, plan.LaneCount);
        // LaneStart[4] and LaneStart[5] are both 6, which leaves system 4 with no lanes.
        Assert.Equal(0, plan.Degree(4));
    }

    [Fact]
    public void PlanReadsItsCoreRimDepthPinsAndVoid()
    {
        var plan = Line();
        Assert.True(plan.IsCore(0));
        Assert.False(plan.IsCore(1));
        Assert.Equal(0, plan.RimDepth(0));
        Assert.Equal(500, plan.RimDepth(2));       // band 2 of the web's deepest 4
        // Band 4 is the web's deepest, so the rim depth is full: 1000. Band 2 gives half of that.
        Assert.Equal(1000, plan.RimDepth(3));
        Assert.Equal(3u, plan.Pin("the_undertow"));
        Assert.Null(plan.Pin("Bonfire"));
        Assert.True(plan.OffTheme(1));
        Assert.False(plan.OffTheme(2));
        Assert.Equal(0, plan.WildArm);              // the only origin sits on arm 2
        Assert.Equal(2, plan.VoidCells(0, 3));      // cells 0 and 2 are void
        Assert.Equal(0, plan.VoidCells(1, 1));
    }

    [Fact]
    public void HashFollowsWhatThePlanHolds()
    {
        // Two plans built the same way hash the same.
        Assert.Equal(Line().Hash(), Line().Hash());
        Assert.NotEqual(Line().Hash(), Line(seed: 8).Hash());
    }

    [Fact]
    public void FromBytesRefusesABrokenFile()
    {
        // Twelve bytes are too short for the header.
        Assert.ThrowsAny<EndOfStreamException>(() => GalaxyPlan.FromBytes(new byte[12]));
        // A length larger than the file itself is refused before anything is allocated.
        var header = new byte[24];
        BitConverter.GetBytes(int.MaxValue).CopyTo(header, 20);
        Assert.Throws<InvalidDataException>(() => GalaxyPlan.FromBytes(header));
    }
}
