using So.Sim.Competitions;

namespace So.Tests.Sim.Encounters;

public class RaceBoardTests
{
    /// <summary>
    /// Fixed ids keep the expected orders the same on every run.
    /// </summary>
    static readonly Guid A = new("00000000-0000-0000-0000-00000000000a");
    static readonly Guid B = new("00000000-0000-0000-0000-00000000000b");
    static readonly Guid C = new("00000000-0000-0000-0000-00000000000c");

    [Fact]
    public void TimedCourseRanksFastestFirstAndKeepsEachPilotsBestRun()
    {
        var board = new RaceBoard();
        // Arguments are course, whether it counts, account, name, score and when the run was made;
        // the last one breaks ties.
        Assert.True(board.Offer("sol_loop", false, A, "Ash", 900, 10));
        Assert.True(board.Offer("sol_loop", false, B, "Bell", 800, 20));
        Assert.False(board.Offer("sol_loop", false, A, "Ash", 950, 30));   // slower: no result at all
        Assert.True(board.Offer("sol_loop", false, A, "Ash", 700, 40));
        Assert.Equal([A, B], board.Standing("sol_loop").Select(e => e.Account));
        Assert.Equal(700, board.Of("sol_loop", A)!.Score);
        Assert.Equal(2, board.Place("sol_loop", B));
        // A pilot with no result on the course has place 0.
        Assert.Equal(0, board.Place("sol_loop", C));
        Assert.False(board.Counts("sol_loop"));
    }

    [Fact]
    public void CountingCourseRanksHighestFirstAndTiesGoToTheEarlierRun()
    {
        var board = new RaceBoard();
        // B and A tie at 12, so B's earlier run (50 against 60) ranks ahead.
        board.Offer("stops.4", true, B, "Bell", 12, 50);
        board.Offer("stops.4", true, A, "Ash", 12, 60);
        board.Offer("stops.4", true, C, "Cole", 15, 70);
        Assert.False(board.Offer("stops.4", true, C, "Cole", 15, 80));      // an equal run is not better
        Assert.Equal([C, B, A], board.Standing("stops.4").Select(e => e.Account));
        Assert.True(board.Counts("stops.4"));

        // Forgetting an account removes its entry from the standing.
        board.Forget(C);
        Assert.Equal([B, A], board.Standing("stops.4").Select(e => e.Account));
        // An unknown course gives an empty standing rather than an error.
        Assert.Empty(board.Standing("unknown"));
    }
}
