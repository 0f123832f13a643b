using So.Sim.Social;

namespace So.Tests.Sim.Social;

public class StandingTests
{
    [Fact]
    public void MissionsRaiseStandingAndOpenHarderWork()
    {
        double points = 0;
        Assert.Equal(StandingLevel.Listed, StandingRules.Level(points));
        Assert.Equal(1, StandingRules.MaxMissionTier(StandingRules.Level(points)));
        Assert.Equal(0, StandingRules.Discount(StandingRules.Level(points)));

        for (int i = 0; i < 3; i++) points += StandingRules.MissionGain(1, 60);   // three hour-long tier-1 missions
        // Three gains of 105 each.
        Assert.Equal(315, points, 6);
        Assert.Equal(StandingLevel.Known, StandingRules.Level(points));
        Assert.Equal(2, StandingRules.MaxMissionTier(StandingRules.Level(points)));
        Assert.Equal(0.02, StandingRules.Discount(StandingRules.Level(points)), 9);

        points += StandingRules.Destroyed(1, points, theirCore: true);            // a kill in their core undoes it
        Assert.Equal(StandingLevel.Unwelcome, StandingRules.Level(points));
        // Unwelcome gets tier -1, below Listed's tier 1.
        Assert.Equal(-1, StandingRules.MaxMissionTier(StandingRules.Level(points)));
    }

    [Theory]
    [InlineData(-6000, StandingLevel.Wanted)]
    [InlineData(-5999, StandingLevel.Barred)]
    [InlineData(-1500, StandingLevel.Unwelcome)]
    [InlineData(-100, StandingLevel.Listed)]
    [InlineData(300, StandingLevel.Known)]
    [InlineData(2000, StandingLevel.Trusted)]
    [InlineData(12000, StandingLevel.Bonded)]
    [InlineData(45000, StandingLevel.Sworn)]
    [InlineData(120000, StandingLevel.Chartered)]
    public void LevelsStartAtTheirFloors(double points, StandingLevel level)
        => Assert.Equal(level, StandingRules.Level(points));

    [Fact]
    public void RankPayAndTiersReadTheLadderFromListedUp()
    {
        Assert.Equal(0, StandingRules.Rank(StandingLevel.Listed));
        Assert.Equal(1, StandingRules.Rank(StandingLevel.Known));
        Assert.Equal(5, StandingRules.Rank(StandingLevel.Chartered));
        // KRep runs from 1.0 at zero points to 1.2 at Max.
        Assert.Equal(1.0, StandingRules.KRep(0), 9);
        Assert.Equal(1.2, StandingRules.KRep(StandingRules.Max), 9);
        Assert.Equal(6, StandingRules.MaxMissionTier(StandingLevel.Chartered));
    }

    [Fact]
    public void LossesTakeTheLargerOfTheTierFigureAndTheStandingShare()
    {
        // 3 % of 400 is 12, so the tier figure of 210 wins.
        Assert.Equal(-210, StandingRules.Destroyed(1, 400, theirCore: false), 6);      // 2 FR beats 3 %
        // 3 % of 100000 is 3000, above the tier figure.
        Assert.Equal(-3000, StandingRules.Destroyed(1, 100000, theirCore: false), 6);  // 3 % beats 2 FR
        // In their core the same loss doubles.
        Assert.Equal(-6000, StandingRules.Destroyed(1, 100000, theirCore: true), 6);
        // A capture at 100000 points costs 4 %.
        Assert.Equal(-4000, StandingRules.Captured(1, 100000), 6);
        Assert.Equal(-315, StandingRules.Captured(1, -5000), 6);                        // no share of a negative standing
        Assert.Equal(-10, StandingRules.ExpiredLoss(4), 9);
        Assert.Equal(-25, StandingRules.AbandonedLoss(50), 9);
    }

    [Fact]
    public void AmnestyPricesTheMissingStandingAndPiratesChargeDouble()
    {
        // At -100 nothing is missing, so amnesty is free. At -340 it costs 24000, and a pirate
        // faction asks twice that.
        Assert.Equal(0, StandingRules.AmnestyCost(-100, 0, FactionKind.Major));
        Assert.Equal(24000, StandingRules.AmnestyCost(-340, 0, FactionKind.Major));
        Assert.Equal(48000, StandingRules.AmnestyCost(-340, 0, FactionKind.Pirate));
    }
}
