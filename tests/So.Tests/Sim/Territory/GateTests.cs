using So.Sim.Crafting;
using So.Sim.Territory;

namespace So.Tests.Sim.Territory;

/// <summary>
/// Covers a jumpgate's build, linking, damage and restore, conquest bans, abandonment and claims,
/// and each refusal the rules give.
/// </summary>
public class GateTests
{
    private static readonly Guid A = new("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid C = new("cccccccc-0000-0000-0000-000000000003");
    private const double Day = 86400;

    /// <summary>A's linked pair, established: gates 1 (system 10) and 2 (system 20), sixty jumps apart.</summary>
    private static (Jumpgate, Jumpgate) Pair()
    {
        // Both gates have the same owner, so sameSide: false still links them; gates of different
        // owners are refused unless sameSide is true.
        var (a, b, refusal) = Jumpgates.Connect(new Jumpgate { Id = 1, System = 10, Owner = A, BuildCost = 1e6 },
            new Jumpgate { Id = 2, System = 20, Owner = A, BuildCost = 1e6 }, 60, sameSide: false);
        Assert.Equal(GateRefusal.None, refusal);
        return (a, b);
    }

    [Fact]
    public void AGateIsBuiltStageByStageFromItsStockAndLinked()
    {
        // Engineering 3 is the lowest that passes; 2 is refused with Skill.
        Assert.Equal(GateRefusal.None, Jumpgates.CanBuild(true, true, 60, true, true, gateEngineering: 3));
        var build = GateWorks.NewBuild(gateEngineering: 4, orbitalConstruction: 2);
        var bill = GateWorks.Bill(build.MaterialFactor);
        Assert.Equal(9000, bill.First(l => l.Item == "mat.hull_steel").Quantity);  // engineering 4 saves a tenth

        // Half the bill: two of the four stages can be paid for.
        foreach (var line in bill)
        {
            // A tiered line is paid in the first raw item of its tier, not in the line's own item
            // name.
            var item = line.Tier > 0 ? TierLines.RawOf(line.Tier)[0] : line.Item;
            var (next, took) = GateWorks.Deposit(build, item, line.Quantity / 2, A);
            // Deposit takes everything offered while it stays within the bill, here exactly half
            // of each line.
            Assert.Equal(line.Quantity / 2, took, 6);
            build = next;
        }
        // An item that is not on the bill is not taken at all.
        Assert.Equal(0, GateWorks.Deposit(build, "mat.nothing", 5, A).Item2);
        var site = new Jumpgate { Id = 1, System = 10, Owner = A, Build = build };
        Assert.Equal(GateStatus.Building, Jumpgates.Status(site, true));

        var stage = GateWorks.StageSecondsFor(build);
        // With these skills each of the four stages takes 0.9 × BuildSeconds / 4.
        Assert.Equal(GateWorks.BuildSeconds * 0.9 / 4, stage, 6);
        // Four stages' worth of time passes, but only the two stages that were paid for can
        // complete.
        build = GateWorks.Advance(build, 4 * stage, now: 1000);
        Assert.Equal(2, build.Stage);                                               // the third stage waits for stock
        // Each line is offered in full again, while half is already in, so Deposit takes only what
        // the bill still lacks.
        foreach (var line in bill)
            build = GateWorks.Deposit(build, line.Tier > 0 ? TierLines.RawOf(line.Tier)[0] : line.Item, line.Quantity, A).Item1;
        Assert.Equal(0, GateWorks.Wanted(build, "mat.steel"));                      // never more than the bill
        build = GateWorks.Advance(build, 2 * stage, now: 2000);
        Assert.True(GateWorks.Finished(build));

        // A fresh established pair, unrelated to the site built above.
        var (a, b) = Pair();
        Assert.Equal(GateStatus.Active, Jumpgates.Status(a, true));
        // C is not the owner, and passage is still open to it.
        Assert.Equal(GateRefusal.None, Jumpgates.CanTransit(a, true, b, true, C, 0));
        // A base of 100 with one escort comes to 110.
        Assert.Equal(110, Jumpgates.Toll(100, escorts: 1), 9);
        // The 110 toll is split evenly, 55 to each side.
        Assert.Equal((55.0, 55.0), Jumpgates.Split(110));
    }

    [Fact]
    public void AGateIsAttackedBrokenAndRestoredAndASiteIsRazed()
    {
        var (a, b) = Pair();
        var hit = GateWorks.Damage(a, [], 50_000, now: 100);
        Assert.Equal((40_000.0, 10_000.0), (hit.Gate.ShieldDamage, hit.Gate.Damage));   // the shield first
        Assert.False(hit.BecameDamaged);
        // With a picket present, the 80,600 blow is shared out, and it is enough to push the gate
        // into Damaged.
        hit = GateWorks.Damage(hit.Gate, [TerritoryRules.Picket], 80_600, now: 110);
        Assert.False(hit.Defences[0].Alive);                                        // the picket soaks its share
        Assert.True(hit.BecameDamaged);
        a = hit.Gate;
        Assert.Equal(GateStatus.Damaged, Jumpgates.Status(a, true));
        // A damaged gate refuses all passage until it is restored.
        Assert.Equal(GateRefusal.Damaged, Jumpgates.CanTransit(a, true, b, true, C, 200));

        // Engineering 2 is enough to restore; 1 is refused with NotEngineered.
        var (restoring, ok) = GateWorks.StartRestore(a, gateEngineering: 2, now: 200);
        Assert.Equal(GateWorkRefusal.Done, ok);
        Assert.Equal(200 + GateWorks.RestoreSeconds, restoring.RestoreEnds, 6);
        // A day is before RestoreEnds, so FinishRestore returns the very same instance, unchanged.
        Assert.Same(restoring, GateWorks.FinishRestore(restoring, 200 + Day));
        a = GateWorks.FinishRestore(restoring, 200 + 3 * Day);
        Assert.Equal(GateRefusal.None, Jumpgates.CanTransit(a, true, b, true, C, 200 + 3 * Day));

        // A site has no shield; a blow pauses its work for a minute, and enough of them raze it.
        var site = new Jumpgate { Id = 3, System = 30, Owner = A, Build = new GateBuild() };
        // With no shield, the whole 5,000 lands on Damage.
        var blow = GateWorks.Damage(site, [], 5_000, now: 1000);
        Assert.Equal(5_000, blow.Gate.Damage);
        Assert.Equal(1000, blow.Gate.Build!.LastHit);
        // 5,000 + 15,000 = 20,000 in total is enough to raze the site.
        Assert.True(GateWorks.Damage(blow.Gate, [], 15_000, now: 1001).Destroyed);
    }

    [Fact]
    public void AConquestBarsTheConquerorForTwoHoursAndAnAbandonedGateIsClaimed()
    {
        var (a, b) = Pair();
        // Conquest by C at time 0 bars C for 7,200 seconds: 7,199 is refused and 7,200 passes.
        a = Jumpgates.OnConquest(a, C, now: 0);
        Assert.Equal(GateRefusal.WarBan, Jumpgates.CanTransit(a, true, b, true, C, 7199));
        Assert.Equal(GateRefusal.None, Jumpgates.CanTransit(a, true, b, true, C, 7200));
        // Clocking at 7,200 drops the ban once it has run out.
        Assert.Empty(Jumpgates.Clock(a, 1, 7200, paid: true).WarBans);

        // Abandoning clears any war bans still standing.
        var gone = Jumpgates.Abandon(a);
        Assert.Empty(gone.WarBans);
        var (claimed, refusal) = Jumpgates.Claim(gone, C, claimantControlsSystem: true, gateEngineering: 3, baseToll: 250);
        Assert.Equal(GateRefusal.None, refusal);
        // A claim unlinks the gate, clears Abandoned and sets the claimant's toll.
        Assert.Equal((C, 0u, false, 250.0), (claimed.Owner, claimed.Link, claimed.Abandoned, claimed.BaseToll));
        // For a gate whose BuildCost is 1e6, the claim costs 2e5.
        Assert.Equal(2e5, Jumpgates.ClaimCost(gone), 6);
    }

    [Fact]
    public void TheGateRulesRefuseABuildALinkAPassageOrAClaimTheyForbid()
    {
        Assert.Equal(GateRefusal.Skill, Jumpgates.CanBuild(true, true, 60, true, true, 2));
        Assert.Equal(GateRefusal.NotControlled, Jumpgates.CanBuild(true, false, 60, true, true, 3));
        // A leg is refused at 39 and at 101 jumps, and 60 and 100 pass.
        Assert.Equal(GateRefusal.LegLength, Jumpgates.CanBuild(true, true, 39, true, true, 3));
        Assert.Equal(GateRefusal.LegLength, Jumpgates.CanBuild(true, true, 101, true, true, 3));
        // At 100 jumps the leg length passes, and the false fifth flag then gives TooClose.
        Assert.Equal(GateRefusal.TooClose, Jumpgates.CanBuild(true, true, 100, true, false, 3));

        var mine = new Jumpgate { Id = 1, System = 10, Owner = A };
        var theirs = new Jumpgate { Id = 2, System = 20, Owner = C };
        // Gates of different owners link only when sameSide is true.
        Assert.Equal(GateRefusal.WrongSide, Jumpgates.Connect(mine, theirs, 60, sameSide: false).Item3);
        Assert.Equal(GateRefusal.None, Jumpgates.Connect(mine, theirs, 60, sameSide: true).Item3);
        Assert.Equal(GateRefusal.Abandoned, Jumpgates.Connect(mine, theirs with { Abandoned = true }, 60, true).Item3);
        // Connect enforces the same leg limit, so 120 jumps is refused.
        Assert.Equal(GateRefusal.LegLength, Jumpgates.Connect(mine, theirs, 120, true).Item3);

        var (a, b) = Pair();
        // The far gate has to be this gate's own linked partner.
        Assert.Equal(GateRefusal.NotLinked, Jumpgates.CanTransit(a, true, mine with { Id = 3 }, true, C, 0));
        Assert.Equal(GateRefusal.Abandoned, Jumpgates.CanTransit(a, true, b with { Abandoned = true }, true, C, 0));
        Assert.Equal(GateRefusal.Building, Jumpgates.CanTransit(a, true, b with { Build = new GateBuild() }, true, C, 0));
        // The flag after each gate decides dormancy; false on the near side refuses with Dormant.
        Assert.Equal(GateRefusal.Dormant, Jumpgates.CanTransit(a, false, b, true, C, 0));
        // A gate left unpaid for DormantArrearsSeconds goes dormant.
        var unpaid = Jumpgates.Clock(b, Jumpgates.DormantArrearsSeconds, 0, paid: false);
        Assert.Equal(GateRefusal.Dormant, Jumpgates.CanTransit(a, true, unpaid, true, C, 0));

        // A gate that is still held cannot be claimed.
        Assert.Equal(GateRefusal.NotAbandoned, Jumpgates.Claim(a, C, true, 5, 0).Refusal);
        var gone = Jumpgates.Abandon(a);
        // Guid.Empty as the claimant is refused with Anonymous.
        Assert.Equal(GateRefusal.Anonymous, Jumpgates.Claim(gone, Guid.Empty, true, 5, 0).Refusal);
        Assert.Equal(GateRefusal.NotControlled, Jumpgates.Claim(gone, C, false, 5, 0).Refusal);
        Assert.Equal(GateRefusal.Skill, Jumpgates.Claim(gone, C, true, 2, 0).Refusal);

        Assert.Equal(GateWorkRefusal.NoDamage, GateWorks.StartRestore(a, 2, 0).Item2);
        var broken = a with { Damage = 8_000 };
        Assert.Equal(GateWorkRefusal.NotEngineered, GateWorks.StartRestore(broken, 1, 0).Item2);
        // A site still under construction has no gate to restore.
        Assert.Equal(GateWorkRefusal.NoGate, GateWorks.StartRestore(broken with { Build = new GateBuild() }, 2, 0).Item2);
        // A second restore started while the first is running is refused with Busy.
        Assert.Equal(GateWorkRefusal.Busy, GateWorks.StartRestore(GateWorks.StartRestore(broken, 2, 0).Item1, 2, 10).Item2);
    }
}
