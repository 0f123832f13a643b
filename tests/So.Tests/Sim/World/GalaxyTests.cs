using So.Sim;
using So.Sim.Fleet;
using So.Sim.World;

namespace So.Tests.Sim.World;

public class GalaxyTests
{
    private static string Print(Galaxy g) => string.Join(";", g.Systems.Select(s =>
        $"{s.Name}|{s.Star}|{s.Archetype}|{s.MapPosition.X:R},{s.MapPosition.Y:R}|{string.Join(",", s.Bodies.Select(b => b.Class))}"));

    [Fact]
    public void TheSameSeedGivesTheSameGalaxyAndAnotherSeedAnother()
    {
        var a = GalaxyGenerator.Generate(3);
        var b = GalaxyGenerator.Generate(3);
        Assert.Equal(Print(a), Print(b));
        Assert.Equal(SimBuild.WorldHashOf(a), SimBuild.WorldHashOf(b));
        Assert.NotEqual(Print(a), Print(GalaxyGenerator.Generate(4)));
        Assert.Equal("Sol", a.Systems[0].Name);
    }

    [Fact]
    public void ARouteIsAChainOfLanesAndNoneLeavesTheGalaxy()
    {
        var g = GalaxyGenerator.Generate(3);
        var far = (uint)(g.Systems.Count - 1);
        var route = g.Route(0, far)!;
        Assert.Equal(0u, route[0]);
        Assert.Equal(far, route[^1]);
        for (var i = 1; i < route.Count; i++)
            Assert.True(g.Linked(route[i - 1], route[i]));
        Assert.Null(g.Route(0, 50_000));
        Assert.Null(g.Route(0, far, s => s != far));
    }

    [Fact]
    public void APlannedRouteSkipsASurveyedLaneIntoUnseenSpace()
    {
        var g = GalaxyGenerator.Generate(3);
        var far = (uint)(g.Systems.Count - 1);
        var plan = RoutePlanner.Plan(g, new RouteRequest { From = 0, To = far, Lanes = [(0u, (uint)g.AllCount + 5)] });
        Assert.Equal(far, plan!.Steps[^1].System);
    }

    [Fact]
    public void ASupergiantLightsItsSystemAndWarmsItsNearOrbits()
    {
        var sol = GalaxyGenerator.Generate(3).Systems[0];
        foreach (var star in new[] { StarClass.HotSupergiant, StarClass.Supergiant })
        {
            Assert.True(StarLight.Factor(sol with { Star = star }, default, 1, 0) > 0);
            Assert.True(StarLight.Band(8_000, StarLight.Luminosity(star)) < StarLight.Band(8_000, StarLight.Luminosity(StarClass.G)));
        }
    }
}
