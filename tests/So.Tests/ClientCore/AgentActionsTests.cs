using So.ClientCore.Bot;

namespace So.Tests.ClientCore;

public class AgentActionsTests
{
    /// <summary>
    /// Each verb comes with just the fields it needs, and every one carries turn 3, which must be
    /// read back as given.
    /// </summary>
    [Theory]
    [InlineData("""{"turn":3,"verb":"open_panel","panel":"market"}""", AgentVerb.OpenPanel)]
    [InlineData("""{"turn":3,"verb":"click","id":"dock.button"}""", AgentVerb.Click)]
    [InlineData("""{"turn":3,"verb":"press_key","key":"m"}""", AgentVerb.PressKey)]
    [InlineData("""{"turn":3,"verb":"type_text","text":"hello"}""", AgentVerb.TypeText)]
    [InlineData("""{"turn":3,"verb":"fly_to","target":"Earth"}""", AgentVerb.FlyTo)]
    [InlineData("""{"turn":3,"verb":"dock"}""", AgentVerb.Dock)]
    [InlineData("""{"turn":3,"verb":"mine"}""", AgentVerb.Mine)]
    [InlineData("""{"turn":3,"verb":"wait","seconds":10}""", AgentVerb.Wait)]
    [InlineData("""{"turn":3,"verb":"report","category":"broken","title":"the map does not open"}""", AgentVerb.Report)]
    [InlineData("""{"turn":3,"verb":"note","text":"trying the belt"}""", AgentVerb.Note)]
    [InlineData("""{"turn":3,"verb":"hold_key","key":"w","seconds":2}""", AgentVerb.HoldKey)]
    [InlineData("""{"turn":3,"verb":"zoom","dir":"in"}""", AgentVerb.Zoom)]
    public void ParsesEachVerb(string json, AgentVerb verb)
    {
        var action = AgentActions.Parse(json, out var error);

        Assert.Null(error);
        Assert.NotNull(action);
        Assert.Equal(verb, action.Verb);
        Assert.Equal(3, action.Turn);
    }

    [Fact]
    public void RefusesAnUnknownVerbAndSaysWhichVerbsThereAre()
    {
        var action = AgentActions.Parse("""{"turn":3,"verb":"teleport"}""", out var error);

        Assert.Null(action);
        Assert.Contains("unknown verb \"teleport\"", error);
        Assert.Contains("fly_to", error);
    }

    /// <summary>
    /// The reason is matched as a substring, so the wording around the named field or rule can
    /// change.
    /// </summary>
    [Theory]
    [InlineData("not json", "not valid JSON")]
    [InlineData("[1,2]", "one JSON object")]
    [InlineData("""{"verb":"mine"}""", "\"turn\" is required")]
    [InlineData("""{"turn":1}""", "\"verb\" is required")]
    [InlineData("""{"turn":1,"verb":"click"}""", "click needs")]
    [InlineData("""{"turn":1,"verb":"open_panel","panel":"cockpit"}""", "open_panel needs")]
    [InlineData("""{"turn":1,"verb":"wait","seconds":500}""", "wait \"seconds\"")]
    [InlineData("""{"turn":1,"verb":"hold_key","key":"w"}""", "hold_key needs \"seconds\"")]
    [InlineData("""{"turn":1,"verb":"report","category":"meh","title":"something"}""", "report needs \"category\"")]
    [InlineData("""{"turn":1,"verb":"zoom","width":5}""", "zoom needs")]
    public void RefusesAMalformedActionWithTheReason(string json, string why)
    {
        Assert.Null(AgentActions.Parse(json, out var error));
        Assert.Contains(why, error);
    }

    [Fact]
    public void ReadsOlderNamesAndSpellingsTheWayTheGameNowUsesThem()
    {
        // "action" is read as "verb", and an old panel name maps to the current one:
        // GameMenu.Missions becomes journal.
        var panel = AgentActions.Parse("""{"turn":1,"action":"open_panel","panel":"GameMenu.Missions"}""", out _);
        // The verb matches whatever its case. The category is lowercased, with dashes and spaces
        // made underscores: "Could-be better" becomes could_be_better.
        var report = AgentActions.Parse("""{"turn":1,"verb":"REPORT","category":"Could-be better","title":"slow docking","details":"took a minute"}""", out _);

        Assert.Equal("journal", panel!.Panel);
        Assert.Equal("could_be_better", report!.Category);
        Assert.Equal("report could_be_better: slow docking", report.Short);
        // A wait without seconds takes DefaultWait.
        Assert.Equal(AgentActions.DefaultWait, AgentActions.Parse("""{"turn":2,"verb":"wait"}""", out _)!.Seconds);
    }
}
