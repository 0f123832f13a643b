#if SO_SIM_ENCOUNTERS // HiddenSites is out of So.Sim's build until Galaxy, the history record and the secrets types compile (see README)
using So.Sim;
using So.Sim.Survey;

namespace So.Tests.Sim.Encounters;

public class HiddenScanTests
{
    static Func<string, int> Ranks(params (string Skill, int Rank)[] ranks) =>
        s => ranks.FirstOrDefault(r => r.Skill == s).Rank;

    [Fact]
    public void ScanFindsWhatTheSensorsAndTheSkillReveal()
    {
        var shelter = new HiddenSite(1, HiddenKind.Shelter, 7, 3, new Vec2(100, 0), 2, HiddenScan.Planetary, HiddenSites.ShelterGate);
        var surveyor = Ranks((HiddenSites.PlanetarySurveyId, 5));

        Assert.True(HiddenSites.Reveals(shelter, HiddenScan.Planetary, HiddenSites.ReadingBand(SensorBand.P2, 1.0), surveyor));
        Assert.False(HiddenSites.Reveals(shelter, HiddenScan.Planetary, HiddenSites.ReadingBand(SensorBand.P1, 1.0), surveyor)); // band under the concealment
        Assert.False(HiddenSites.Reveals(shelter, HiddenScan.Surveying, 4, surveyor));                                          // another scan mode
        Assert.False(HiddenSites.Reveals(shelter, HiddenScan.Planetary, 4, Ranks((HiddenSites.PlanetarySurveyId, 4))));        // the gate's rank unmet
    }

    [Fact]
    public void ClutterReadsOneBandCoarserAndAGateTakesItsAlternativeOrItsAddedSkill()
    {
        Assert.Equal(2, HiddenSites.ReadingBand(SensorBand.P3, HiddenSites.ClutterLimit));
        Assert.Equal(3, HiddenSites.ReadingBand(SensorBand.P3, HiddenSites.ClutterLimit + 0.01));
        Assert.Equal(0, HiddenSites.ReadingBand(SensorBand.P0, 0));

        var either = new HiddenGate("survey.a", 3, OrSkill: "survey.b", OrRank: 2);
        Assert.True(either.Met(Ranks(("survey.b", 2))));
        Assert.False(either.Met(Ranks(("survey.a", 2), ("survey.b", 1))));
        var hot = HiddenSites.HotShelterGate;
        Assert.False(hot.Met(Ranks((HiddenSites.PlanetarySurveyId, 5))));
        Assert.True(hot.Met(Ranks((HiddenSites.PlanetarySurveyId, 5), (HiddenSites.HazardNavigationId, 2))));
    }
}
#endif
