using So.ClientCore;

namespace So.Tests.ClientCore;

public class UserFolderTests
{
    [Fact]
    public void ParseTakesAValidProfile()
    {
        // The option name matches whatever its case, while the value keeps its case.
        var (profile, error) = UserFolder.Parse(["--windowed", "--PROFILE", "alt_2-b"]);

        Assert.Equal("alt_2-b", profile);
        Assert.Null(error);
        Assert.Equal(Path.Combine("root", "profiles", "alt_2-b"), UserFolder.Resolve("root", profile));
    }

    [Theory]
    [InlineData("../escape")]
    [InlineData("abcdefghijklmnopqrstuvwxyz1234567")] // 33 characters
    public void ParseRefusesABadName(string name)
    {
        var (profile, error) = UserFolder.Parse(["--profile", name]);

        Assert.Null(profile);
        Assert.Contains("a profile name is 1 to 32 letters, digits, dashes or underscores", error);
    }

    [Fact]
    public void ParseRefusesAMissingNameAndWithoutTheOptionThereIsNoProfile()
    {
        Assert.NotNull(UserFolder.Parse(["--profile"]).Error);
        // Without --profile, both profile and error are null, and Resolve returns the root
        // unchanged.
        Assert.Equal((null, null), UserFolder.Parse(["--windowed"]));
        Assert.Equal("root", UserFolder.Resolve("root", null));
    }
}
