using So.ClientCore;

namespace So.Tests.ClientCore;

public class CrewBackstoryTests
{
    [Fact]
    public void TheSameCrewReadsTheSameThreeSentencesWithThePlaceholdersFilled()
    {
        // The sentences depend only on the inputs, so two calls with the same crew give the same
        // text.
        var first = CrewBackstory.For("crew:17", "Ana Reyes", "tithers", "gunner", "rescued");
        var again = CrewBackstory.For("crew:17", "Ana Reyes", "tithers", "gunner", "rescued");

        Assert.Equal(first, again);
        // Splitting on ". " gives three pieces for three sentences, the last keeping its full
        // stop.
        Assert.Equal(3, first.Split(". ").Length);
        Assert.Contains("Ana Reyes", first);
        Assert.DoesNotContain("{name}", first);
        Assert.DoesNotContain("{people}", first);
        Assert.Contains("drifting wreck", first);
    }

    [Fact]
    public void ARoleOrSourceWithoutLinesOfItsOwnFallsBackAndThePeoplePicksTheVoice()
    {
        // Neither "cook" nor "unheard-of" has lines of its own, so both fall back to shared lines,
        // while "ai" speaks in the calcine voice.
        var text = CrewBackstory.For("crew:3", "Iko", "ai", "cook", "unheard-of");

        Assert.Equal("calcine", CrewBackstory.VoiceOf("ai"));
        Assert.Equal("tithers", CrewBackstory.VoiceOf("pirate"));
        Assert.Contains("compiled", text);
        Assert.Contains("reads the ship's faults", text);
        Assert.Contains("signed on at a port bar", text);
    }

    [Fact]
    public void SourceOfReadsTheFirstJoinLine()
    {
        // Entries read "join:<n>:<source>", and only the first join counts. With no join entry the
        // source is empty.
        Assert.Equal("rescued", CrewBackstory.SourceOf(["wounded:12", "join:400:rescued", "join:900:hired"]));
        Assert.Equal("", CrewBackstory.SourceOf(["wounded:12"]));
    }
}
