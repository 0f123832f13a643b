using So.Contracts;

namespace So.Tests.Contracts;

public class ContractRulesTests
{
    [Fact]
    public void ANameIsSanitizedComposedAndCutWithoutSplittingAPair()
    {
        // The combining accent is composed into é, the zero-width space dropped, the double space
        // made single and the trailing newline trimmed.
        Assert.Equal("Caf\u00E9 Nine", ChatText.Name("Cafe\u0301\u200B  Nine\n"));

        var thirtyOne = new string('a', ChatText.MaxNameLength - 1);
        // The emoji takes two UTF-16 units but only one is left under MaxNameLength. It is dropped
        // whole rather than cut in half.
        Assert.Equal(thirtyOne, ChatText.Name(thirtyOne + "\U0001F600"));
    }

    [Fact]
    public void OnlyTheKindsAPlayerFilesPassAsPlayerReports()
    {
        Assert.True(ReportRules.PlayerKind(ReportKindCode.ChatLine));
        Assert.True(ReportRules.PlayerKind(ReportKindCode.Conduct));
        Assert.True(ReportRules.PlayerKind(ReportKindCode.PilotName));
        Assert.False(ReportRules.PlayerKind(ReportKindCode.FlagSharedAddress));
        Assert.False(ReportRules.PlayerKind(ReportKindCode.FlagFeeder));
    }
}
