using So.Sim.Territory;

namespace So.Tests.Sim.Social;

public class PocketGateTests
{
    private const double Day = 86400;
    private static readonly Guid A = new("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid B = new("bbbbbbbb-0000-0000-0000-000000000002");
    private const uint GateA = 11, GateB = 12, GateC = 13;

    [Fact]
    public void TwoDaysAtTheGateConnectThePocketAndTakeItFromItsHolder()
    {
        // A begins at GateA at time zero.
        var (tie, isNew) = PocketRules.Begin(new PocketTie(), A, GateA, 0);
        Assert.True(isNew);
        Assert.False(PocketRules.Begin(tie, B, GateA, 0).IsNew);                      // one attempt per gate

        // Two days at the gate connect the pocket to A.
        var (held, events) = PocketRules.Step(tie, 2 * Day, _ => true);
        Assert.Equal([PocketEventKind.Connected], events.Select(e => e.Kind));
        Assert.True(held.Held);
        Assert.Equal(A, held.Holder);

        // B's attempt at another gate warns the holder A at levels 1, 2 and 3: at once, after a
        // day, and half an hour before two days.
        tie = PocketRules.Begin(held, B, GateB, 2 * Day).Tie;
        var levels = new List<byte>();
        foreach (var now in new[] { 2 * Day, 3 * Day, 4 * Day - 1800 })
        {
            (tie, events) = PocketRules.Step(tie, now, _ => true);
            var warn = Assert.Single(events);
            Assert.Equal(PocketEventKind.Warn, warn.Kind);
            Assert.Equal(A, warn.Account);
            levels.Add(warn.Level);
        }
        Assert.Equal(new byte[] { 1, 2, 3 }, levels);

        (tie, events) = PocketRules.Step(tie, 4 * Day, _ => true);
        Assert.Equal([PocketEventKind.Displaced, PocketEventKind.Connected], events.Select(e => e.Kind));
        Assert.Equal((A, GateA, GateB), (events[0].Account, events[0].Gate, events[0].OtherGate));
        Assert.Equal(B, tie.Holder);
        Assert.Empty(tie.Attempts);
    }

    [Fact]
    public void AnAttemptWhoseGateFallsFailsAndALostPocketRefusesEveryone()
    {
        var tie = PocketRules.Begin(new PocketTie(), A, GateA, 0).Tie;
        tie = PocketRules.Step(tie, 2 * Day, _ => true).Tie;
        tie = PocketRules.Begin(tie, B, GateC, 2 * Day).Tie;

        // GateC no longer stands, so B's attempt fails and is dropped.
        var (after, events) = PocketRules.Step(tie, 3 * Day, g => g != GateC);
        Assert.Equal(PocketEventKind.AttemptFailed, Assert.Single(events).Kind);
        Assert.Empty(after.Attempts);

        tie = PocketRules.Begin(after, B, GateB, 3 * Day).Tie;
        // Losing a pocket reports Lost, then fails the open attempt. Afterwards no attempt begins
        // and no step raises events.
        var (lost, lostEvents) = PocketRules.Lose(tie);
        Assert.Equal([PocketEventKind.Lost, PocketEventKind.AttemptFailed], lostEvents.Select(e => e.Kind));
        Assert.True(lost.Lost);
        Assert.False(lost.Held);
        Assert.False(PocketRules.Begin(lost, B, GateB, 4 * Day).IsNew);
        Assert.Empty(PocketRules.Step(lost, 9 * Day, _ => true).Events);
    }

    [Fact]
    public void OnlyTheHolderItsSideAndItsFriendsMayUseAHeldPocket()
    {
        var side = new Guid("cccccccc-0000-0000-0000-000000000003");
        var c = Guid.NewGuid();
        // A and B share one side, while c is its own side.
        Guid SideOf(Guid g) => g == A || g == B ? side : g;
        var open = new PocketTie();
        // A pocket nobody holds is usable by nobody, whatever the friend check says.
        Assert.False(PocketRules.MayUse(open, A, SideOf, (_, _) => true));

        var tie = PocketRules.Step(PocketRules.Begin(open, A, GateA, 0).Tie, 2 * Day, _ => true).Tie;
        Assert.True(PocketRules.MayUse(tie, A, SideOf, (_, _) => false));
        Assert.True(PocketRules.MayUse(tie, B, SideOf, (_, _) => false));
        Assert.False(PocketRules.MayUse(tie, c, SideOf, (_, _) => false));
        // The friend check is called with the user first and the holder second.
        Assert.True(PocketRules.MayUse(tie, c, SideOf, (x, h) => x == c && h == A));
    }
}
