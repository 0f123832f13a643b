using So.ClientCore.Bot;
using So.Sim.Skills;

namespace So.Tests.ClientCore;

public class GoalSourceTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "so-goal-" + Guid.NewGuid().ToString("N"));
    string GoalPath => Path.Combine(_folder, "goal.json");

    public GoalSourceTests() => Directory.CreateDirectory(_folder);
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The goal the bot falls back on when the file has none it can run.</summary>
    sealed class Fallback : IBotGoalSource
    {
        /// <summary>
        /// One shared instance is always returned, which lets the tests compare with Assert.Same.
        /// </summary>
        public static readonly BotGoal Goal = new(BotGoalKind.BuyHull, "miner", 0, "rules");
        public string? LastRejection => null;
        public BotGoal? Next(SkillSet skills, string flyingClass) => Goal;
    }

    /// <summary>
    /// The write time is set by hand, one minute apart per write, so a rewrite shows as a change
    /// even when two writes fall within the file system's timestamp resolution.
    /// </summary>
    void Write(string json, int minute)
    {
        File.WriteAllText(GoalPath, json);
        File.SetLastWriteTimeUtc(GoalPath, new DateTime(2026, 1, 1, 12, minute, 0, DateTimeKind.Utc));
    }

    /// <summary>
    /// Only "--bot" followed directly by "pirate" counts. Flag and value match whatever their case,
    /// and "--bot-mode" works like "--bot".
    /// </summary>
    [Theory]
    [InlineData(new[] { "--bot", "pirate" }, true)]
    [InlineData(new[] { "--headless", "--BOT-MODE", "Pirate" }, true)]
    [InlineData(new[] { "--bot", "miner" }, false)]
    [InlineData(new[] { "pirate", "--bot" }, false)]
    public void PirateGoalSourceIsWantedOnlyForBotPirate(string[] args, bool wanted) =>
        Assert.Equal(wanted, PirateGoalSource.Wanted(args));

    [Fact]
    public void FileGoalSourcePicksUpGoalJson()
    {
        Write("""{"kind":"earn_credits","amount":5000}""", 1);
        var source = new FileGoalSource(GoalPath, new Fallback());

        var goal = source.Next(new SkillSet(), "miner");

        // A goal read from the file is tagged "file", where the fallback's is tagged "rules".
        Assert.Equal(new BotGoal(BotGoalKind.EarnCredits, "", 5000, "file"), goal);
        Assert.Null(source.LastRejection);
    }

    [Fact]
    public void FileGoalSourceRejectsABadGoalOnceAndFallsBack()
    {
        Write("""{"kind":"teleport","target":"sol"}""", 1);
        var said = new List<string>();
        var source = new FileGoalSource(GoalPath, new Fallback()) { Rejected = said.Add };

        var first = source.Next(new SkillSet(), "miner");
        // The file is unchanged, so the second call falls back again without raising Rejected a
        // second time.
        var second = source.Next(new SkillSet(), "miner");

        Assert.Same(Fallback.Goal, first);
        Assert.Same(Fallback.Goal, second);
        Assert.Equal(["goal.json rejected: unknown or missing kind"], said);
        Assert.Equal("goal.json rejected: unknown or missing kind", source.LastRejection);
    }

    [Fact]
    public void FileGoalSourceSetsAsideAGoalItCannotRunAndReadsTheFileAgainWhenItChanges()
    {
        // An amount of 0 parses but cannot run, so the goal is set aside with the reason and the
        // fallback is used.
        Write("""{"kind":"earn_credits","amount":0}""", 1);
        var source = new FileGoalSource(GoalPath, new Fallback());

        var refused = source.Next(new SkillSet(), "miner");
        var why = source.LastRejection;
        // The newer write time makes the source read the file again.
        Write("""{"kind":"earn_credits","amount":250}""", 2);
        var fixedGoal = source.Next(new SkillSet(), "miner");

        Assert.Same(Fallback.Goal, refused);
        Assert.Equal("goal 'earn 0 credits' set aside: amount must be 1 to a trillion credits", why);
        Assert.Equal(250, fixedGoal!.Amount);
    }
}
