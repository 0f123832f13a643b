using So.Sim.Survey;

namespace So.Tests.Sim.Encounters;

public class ScanTests
{
    [Fact]
    public void ScannerCatchesBelowTheBandGambleUpToATieAndMissesFromIt()
    {
        // A scanner of 100 against a hider of 50 is below the band, so any roll under 1 finds it.
        var caught = ScanContest.Outcome(100, 50);
        Assert.Equal(ScanResult.Caught, caught.Result);
        Assert.True(caught.Found(0.999));

        // With the band edge at 80 and the tie at 100, a hider of 90 gets chance 0.5. Found is
        // true only for a roll below the chance.
        var odds = ScanContest.Outcome(100, 90);          // halfway between the band edge and the tie
        Assert.Equal(ScanResult.Odds, odds.Result);
        Assert.Equal(0.5, odds.Chance, 9);
        Assert.True(odds.Found(0.49));
        Assert.False(odds.Found(0.51));

        // At the band edge itself the find is still certain, so the odds only start just above 80.
        Assert.Equal(1.0, ScanContest.Outcome(100, 80).Chance, 9);   // the band edge is still a sure find
        // From a tie upward the scanner always misses, even on a roll of 0.
        Assert.Equal(ScanResult.Pass, ScanContest.Outcome(100, 100).Result);
        Assert.False(ScanContest.Outcome(100, 100).Found(0));
        // A scanner of 0 is not a division fault: the ratio reads as positive infinity and the
        // result falls to Pass.
        Assert.Equal(ScanResult.Pass, ScanContest.Outcome(0, 1).Result);   // no scanner sees nothing
        Assert.True(double.IsPositiveInfinity(ScanContest.Outcome(0, 1).Ratio));
    }

    [Fact]
    public void HiderBeatsOnlyWhenItMatchesAndCarriesSomething()
    {
        // Equal values are enough to beat, one short is not, and 0 against 0 does not count.
        Assert.True(ScanContest.Beats(50, 50));
        Assert.False(ScanContest.Beats(50, 49));
        Assert.False(ScanContest.Beats(0, 0));            // an empty hider beats no one
    }

    [Fact]
    public void ProbeReadsMoreOfAnOccupantWithStrongerSensorsAndTheMarkTwo()
    {
        // The class runs 0 to 3 and is capped by the first argument, by the band and, for class 3,
        // by the mark two. Each row below shows one of those caps.
        Assert.Equal(0, ThroatProbes.ScanClass(0, SensorBand.P0, mk2: true));
        Assert.Equal(1, ThroatProbes.ScanClass(0, SensorBand.P1, mk2: false));      // direction only
        Assert.Equal(1, ThroatProbes.ScanClass(3, SensorBand.P0, mk2: false));      // a loud one shows itself
        Assert.Equal(2, ThroatProbes.ScanClass(4, SensorBand.P2, mk2: false));
        Assert.Equal(2, ThroatProbes.ScanClass(5, SensorBand.P3, mk2: false));      // layer three needs the mark two
        Assert.Equal(3, ThroatProbes.ScanClass(5, SensorBand.P3, mk2: true));
        Assert.Equal(1, ThroatProbes.ScanClass(5, SensorBand.P1, mk2: true));       // a weak band reads no anomalies
    }
}
