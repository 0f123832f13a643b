using So.Sim.Logistics;

namespace So.Tests.Sim.Encounters;

public class StoryLinesTests
{
    [Fact]
    public void StepJobsAndOffersReadBackToTheirLineStepAndEnding()
    {
        // A line with more than one step is needed so that step 2 exists.
        var line = StoryLines.Lines.First(l => l.Steps.Count > 1);
        Assert.Same(line, StoryLines.Find(line.Id));
        Assert.Null(StoryLines.Find("no_such_line"));

        // Parse drops the branch field and ParseBranch drops the last field. Offer ids and job ids
        // never parse as each other.
        var job = StoryLines.JobId(line.Id, 2, 1, 7);
        Assert.Equal((line.Id, 2, 7), StoryLines.Parse(job));
        Assert.Equal((line.Id, 2, 1), StoryLines.ParseBranch(job));
        Assert.Equal((line, line.Steps.First(s => s.Number == 2)), StoryLines.OfferOf(StoryLines.OfferId(line.Id, 2)));
        Assert.Null(StoryLines.Parse(StoryLines.OfferId(line.Id, 2)));
        Assert.Null(StoryLines.OfferOf(job));
        // An id naming no known line parses to null.
        Assert.Null(StoryLines.Parse("story.line.x.0.0"));
    }

    [Fact]
    public void EveryVerbHasItsOwnGradeAndEveryLineIdIsUnique()
    {
        var verbs = Enum.GetValues<StoryVerb>();
        // Grades must be distinct so that VerbOfGrade can invert GradeOf. Grades 0 and 64 map to
        // no verb.
        Assert.Equal(verbs.Length, verbs.Select(StoryLines.GradeOf).Distinct().Count());
        Assert.All(verbs, v => Assert.Equal(v, StoryLines.VerbOfGrade(StoryLines.GradeOf(v))));
        Assert.Null(StoryLines.VerbOfGrade(0));
        Assert.Null(StoryLines.VerbOfGrade(64));
        Assert.Equal(StoryLines.Lines.Count, StoryLines.Lines.Select(l => l.Id).Distinct().Count());
    }
}
