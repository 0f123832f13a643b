using So.ClientCore;

namespace So.Tests.ClientCore;

public class CrewBackstoryTests
{
    [Fact]
    public void The_same_crew_reads_the_same_three_sentences_with_the_placeholders_filled()
    {
        var first = CrewBackstory.For("crew:17", "Ana Reyes", "tithers", "gunner", "rescued");
        var again = CrewBackstory.For("crew:17", "Ana Reyes", "tithers", "gunner", "rescued");

        Assert.Equal(first, again);
        Assert.Equal(3, first.Split(". ").Length);
        Assert.Contains("Ana Reyes", first);
        Assert.DoesNotContain("{name}", first);
        Assert.DoesNotContain("{people}", first);
        Assert.Contains("drifting wreck", first);
    }

    [Fact]
    public void A_role_or_source_without_lines_of_its_own_falls_back_and_the_people_picks_the_voice()
    {
        var text = CrewBackstory.For("crew:3", "Iko", "ai", "cook", "unheard-of");

        Assert.Equal("calcine", CrewBackstory.VoiceOf("ai"));
        Assert.Equal("tithers", CrewBackstory.VoiceOf("pirate"));
        Assert.Contains("compiled", text);
        Assert.Contains("reads the ship's faults", text);
        Assert.Contains("signed on at a port bar", text);
    }

    [Fact]
    public void SourceOf_reads_the_first_join_line()
    {
        Assert.Equal("rescued", CrewBackstory.SourceOf(["wounded:12", "join:400:rescued", "join:900:hired"]));
        Assert.Equal("", CrewBackstory.SourceOf(["wounded:12"]));
    }
}
