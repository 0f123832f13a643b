using So.Sim.Licences;

namespace So.Tests.Sim.Rules;

public class HullTrainingTests
{
    [Fact]
    public void AwardsCompleteTiersInTurnAndGateThem()
    {
        var t = new HullTraining();
        Assert.False(t.Has(HullFamily.Warship, 1));
        // One point short of tier 1 completes nothing, but the points are kept.
        Assert.Empty(t.Award(HullFamily.Warship, HullTraining.Needed(1) - 1));
        Assert.Equal(HullTraining.Needed(1) - 1, t.Xp(HullFamily.Warship, 1));
        // One award can complete several tiers, returned in order.
        Assert.Equal([1, 2], t.Award(HullFamily.Warship, HullTraining.Needed(2)));
        Assert.True(t.Has(HullFamily.Warship, 2));
        Assert.False(t.Has(HullFamily.Warship, 3));
        Assert.False(t.Has(HullFamily.Freight, 1));              // training is per family
        // Points beyond what a tier asks are not kept on that tier.
        Assert.Equal(HullTraining.Needed(1), t.Xp(HullFamily.Warship, 1));   // capped at what a tier asks
        Assert.True(HullTraining.Needed(3) > HullTraining.Needed(2));
        // A negative award is ignored and never lowers training.
        Assert.Empty(t.Award(HullFamily.Warship, -50));            // nothing taken back
    }

    [Fact]
    public void SavedRowsRestoreTrainingPapersFlagsAndFlights()
    {
        var t = new HullTraining();
        t.Award(HullFamily.Explorer, HullTraining.Needed(2) + 7);
        t.GrantPapers("sol", 5, 1_700_000_000);
        t.GrantFlag("sol", 1_700_100_000);
        // Rows carry papers, flags and first flights alongside training. Here a first flight is
        // restored straight from a row, with the time in the third field.
        t.Restore("flown:league", 4, 1_600_000_000);

        var back = new HullTraining();
        // Feeding Rows into a fresh instance must rebuild identical rows.
        foreach (var (id, rank, xp) in t.Rows()) back.Restore(id, rank, xp);

        Assert.Equal(t.Rows(), back.Rows());
        Assert.True(back.Has(HullFamily.Explorer, 2));
        Assert.Equal(1_700_000_000, back.PapersIssued("sol", 5));
        Assert.True(back.HasGrantedPapers("sol", 5));
        Assert.False(back.HasGrantedPapers("sol", 6));
        Assert.True(back.HasFlag("sol"));
        Assert.Equal(1_600_000_000, back.T4FirstFlown("league"));
        // A family never flown reads 0.
        Assert.Equal(0, back.T4FirstFlown("sol"));
        // Ids this class does not own are ignored, so a mixed save can be fed through it.
        back.Restore("skill.unrelated", 3, 9);                     // not a training row: ignored
        Assert.Equal(t.Rows(), back.Rows());
    }
}
