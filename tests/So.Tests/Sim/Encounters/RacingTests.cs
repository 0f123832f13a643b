using So.Sim.Competitions;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Tests.Sim.Encounters;

public class RacingTests
{
    [Fact]
    public void RaceCoursesAreLaidFromTheirPlaces()
    {
        // With index 1 the loop starts at 11, visits the rest in order and wraps back to the
        // start. It ends in a standing area.
        var loop = Racing.SolLoop([10u, 11u, 12u, 13u], 1, 5);
        Assert.Equal(CompetitionKind.SolLoopOpen, loop.Kind);
        Assert.Equal((11u, 5u), (loop.StartSystem, loop.StartBody));
        Assert.Equal([12u, 13u, 10u, 11u], loop.Points.Select(p => p.System));
        Assert.Equal(CheckpointKind.StandingArea, loop.Points[^1].Kind);

        var system = GalaxyGenerator.Generate(7).Systems[0];
        var night = Racing.Regulation(system, 1);
        Assert.True(night.Weeknight);
        Assert.Equal(Racing.RegulationGates, night.Points.Count(p => p.Kind == CheckpointKind.Waypoint));
        // Laying the same system and argument again gives identical gates.
        Assert.Equal(night.Points, Racing.Regulation(system, 1).Points);
        Assert.All(night.Points.Where(p => p.Kind == CheckpointKind.Waypoint), p =>
            Assert.InRange(Math.Sqrt(p.X * p.X + p.Y * p.Y), JobBoards.GateRingMin - 1, JobBoards.GateRingMax + 1));

        var stops = Racing.StopCount(system, 1);
        Assert.True(stops.Counts);
        Assert.Equal(Racing.StopCountSeconds, stops.Window);
        Assert.NotEqual(stops.Points[0], night.Points[0]);               // each course lays its own gates
    }
}
