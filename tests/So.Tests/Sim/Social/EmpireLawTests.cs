using So.Sim.Social;

namespace So.Tests.Sim.Social;

public class EmpireLawTests
{
    /// <summary>
    /// Ten systems make the row. With MinActiveMembers = 2, the default two members are enough.
    /// </summary>
    private static readonly EmpireRules Rules = new() { Systems = 10, MinActiveMembers = 2 };
    private static readonly DateTimeOffset Day0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static DateTimeOffset Day(double d) => Day0 + TimeSpan.FromDays(d);
    /// <summary>
    /// The count fills three tally fields alike, with 0 in the fourth.
    /// </summary>
    private static EmpireTally Tally(int counted, int members = 2, string capitalProblem = "") =>
        new(counted, counted, 0, counted, members, capitalProblem);

    [Fact]
    public void AClaimHeldItsDaysBecomesAnEmpire()
    {
        var s = new EmpireState();
        Assert.Equal(EmpireEvent.None, EmpireLaw.Step(s, Tally(9), Day(0), Rules));       // short of the row
        Assert.Equal(EmpireEvent.Claimed, EmpireLaw.Step(s, Tally(10), Day(0), Rules));
        // A claim needs 60 days. Day 59 is still short and day 60 promotes it.
        Assert.Equal(EmpireEvent.None, EmpireLaw.Step(s, Tally(10), Day(59), Rules));
        Assert.Equal(EmpireStatus.Claimant, s.Status);
        Assert.Equal(EmpireEvent.Promoted, EmpireLaw.Step(s, Tally(10), Day(60), Rules));
        Assert.Equal(EmpireStatus.Empire, s.Status);
        Assert.True(s.Standing);
    }

    [Fact]
    public void APausedClaimDoesNotCountThePauseAndLapsesWhenQuietTooLong()
    {
        var s = new EmpireState();
        EmpireLaw.Step(s, Tally(10), Day(0), Rules);
        // Falling to 5 of the 10 systems pauses the claim.
        Assert.Equal(EmpireEvent.ClaimPaused, EmpireLaw.Step(s, Tally(5), Day(10), Rules));
        Assert.Equal(EmpireEvent.None, EmpireLaw.Step(s, Tally(10), Day(15), Rules));     // back: five days paused
        Assert.Equal(EmpireEvent.None, EmpireLaw.Step(s, Tally(10), Day(64), Rules));
        // Held days are 0 to 10 plus 15 to 65, so 10 + 50 = 60.
        Assert.Equal(EmpireEvent.Promoted, EmpireLaw.Step(s, Tally(10), Day(65), Rules));

        var lapsed = new EmpireState();
        EmpireLaw.Step(lapsed, Tally(10), Day(0), Rules);
        EmpireLaw.Step(lapsed, Tally(5), Day(10), Rules);
        // Paused since day 10: at 7 days it still stands, and at 7.5 it is lost.
        Assert.Equal(EmpireEvent.None, EmpireLaw.Step(lapsed, Tally(5), Day(17), Rules));
        Assert.Equal(EmpireEvent.ClaimLost, EmpireLaw.Step(lapsed, Tally(5), Day(17.5), Rules));
        Assert.Equal(EmpireStatus.None, lapsed.Status);
    }

    [Fact]
    public void AnEmpireWithoutItsCapitalIsSuspendedThenFallsOrIsRestored()
    {
        EmpireState Crowned()
        {
            var e = new EmpireState();
            EmpireLaw.Step(e, Tally(10), Day(0), Rules);
            EmpireLaw.Step(e, Tally(10), Day(60), Rules);
            return e;
        }

        var s = Crowned();
        // Any capital problem text suspends the empire and is kept as its reason.
        Assert.Equal(EmpireEvent.Suspended, EmpireLaw.Step(s, Tally(10, capitalProblem: "capital lost"), Day(61), Rules));
        Assert.Equal("capital lost", s.Reason);
        // Suspended on day 61: 13 days later it still stands, and on the 14th it falls.
        Assert.Equal(EmpireEvent.None, EmpireLaw.Step(s, Tally(10, capitalProblem: "capital lost"), Day(74), Rules));
        Assert.Equal(EmpireEvent.Fallen, EmpireLaw.Step(s, Tally(10, capitalProblem: "capital lost"), Day(75), Rules));
        Assert.Equal(EmpireStatus.Fallen, s.Status);
        // An empire that has already fallen cannot fall again.
        Assert.Equal(EmpireEvent.None, EmpireLaw.Fall(s, Day(76), "again"));

        var r = Crowned();
        EmpireLaw.Step(r, Tally(6), Day(61), Rules);                                      // below the suspend share
        Assert.Equal(EmpireStatus.Suspended, r.Status);
        // Six of ten keeps it suspended and seven restores it.
        Assert.Equal(EmpireEvent.Restored, EmpireLaw.Step(r, Tally(7), Day(62), Rules));
        Assert.Equal(EmpireStatus.Empire, r.Status);
    }

    [Fact]
    public void AnIdentityIsDeclaredOnceFromAKnownOrigin()
    {
        var s = new EmpireState();
        // An unknown origin is refused. After one declaration, later ones are refused.
        Assert.False(EmpireLaw.Declare(s, "nowhere"));
        Assert.True(EmpireLaw.Declare(s, "ai"));
        Assert.False(EmpireLaw.Declare(s, "sol"));
        Assert.Equal(EmpireIdentity.Machine, s.Identity);
        Assert.Equal("ai", EmpireLaw.OriginOf(s.Identity));
    }
}
