using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;

namespace So.Tests.Sim.Sector;

public class SimPacketsTests
{
    [Fact]
    public void InputPacketComesBackEqual()
    {
        var frames = new[]
        {
            new ShipInput(true, -1, false, Fire: true, Afterburner: true),
            new ShipInput(false, 1, true, Interact: true, AutoMine: true),
            new ShipInput(false, 0, false, Mine: true, Surge: true),
        };
        // Three frames with every optional flag set across them, plus a view rect and an ack mask,
        // so each field has to survive the trip.
        var sent = new InputPacket(123_456, frames, 123_450, 16_777_300, new ViewRect(-5000, 7000, 1200, 900), 0b1011);
        var buffer = new byte[64];

        // ReadInput gets exactly the byte count that WriteInput reported.
        var read = SimPackets.ReadInput(buffer.AsSpan(0, SimPackets.WriteInput(buffer, sent)));

        Assert.Equal(sent.NewestTick, read.NewestTick);
        Assert.Equal(frames, read.Frames);
        Assert.Equal(sent.AckSnapshotTick, read.AckSnapshotTick);
        Assert.Equal(sent.Target, read.Target);
        Assert.Equal(sent.View, read.View);
        Assert.Equal(sent.AckMask, read.AckMask);
    }

    [Fact]
    public void MalformedInputPacketsAreRefused()
    {
        var buffer = new byte[64];
        int length = SimPackets.WriteInput(buffer, new InputPacket(10, [ShipInput.None], 9));

        // One byte short is refused rather than read with defaults.
        Assert.Throws<SimPacketException>(() => SimPackets.ReadInput(buffer.AsSpan(0, length - 1)));
        // Five frames are refused on write, while three pass.
        Assert.Throws<SimPacketException>(() => SimPackets.WriteInput(buffer, new InputPacket(10, new ShipInput[5], 9)));
        // A different leading byte is refused even though the length is right.
        buffer[0] = 0x53;
        Assert.Throws<SimPacketException>(() => SimPackets.ReadInput(buffer.AsSpan(0, length)));
    }

    /// <summary>
    /// The shift moves positions, so a later snapshot differs from its baseline. Others are listed
    /// with id 9 before 7 to check that they come back in id order.
    /// </summary>
    private static Snapshot Snap(long tick, double shift)
    {
        var own = new ShipState(new Vec2(1000.123 + shift, -250.5), new Vec2(12.25, -3.5), 4096, 17.5)
        {
            ThrustLevel = 0.75, Spin = -12, Afterburn = 300, Surge = 42,
        };
        var others = new[]
        {
            new RemoteShip(9, new ShipState(new Vec2(-3000.3 + shift, 4000.7), new Vec2(-20.3, 5.6), 60000, 0) { Spin = 3, ThrustLevel = 0.5 },
                new ShipInput(true, 1, false, Fire: true), new CombatView(200, 180, 255, ShipFlags.Firing | ShipFlags.Towing, 7)),
            new RemoteShip(7, new ShipState(new Vec2(10, 20), default, 0, 0), ShipInput.None, new CombatView(0, 0, 3, ShipFlags.Disabled, 0)),
        };
        var shots = new[]
        {
            new ProjectileView(40, 9, new Vec2(-2900 + shift, 3990), new Vec2(-400, 120), 55)
            { Kind = ShotKind.Missile, Tier = 3, Family = GuidanceFamily.ActiveRadar, Flak = true },
        };
        var ore = OreHold.FromArray([5.5, 0, 0, 2.25]);
        return new Snapshot(tick, 2, 16, own, others, new Defenses(120.5, 80, 149.25, 0),
            ShipFlags.Mining | ShipFlags.LastInteract, 16_777_300, shots, 0, ore,
            [new AsteroidView(16_777_300, new Vec2(500, 600), 40, OreType.Copper, 900, 1200, SweepTier: 2)],
            [16_777_201], null);
    }

    private static void AssertSame(Snapshot sent, Snapshot read)
    {
        Assert.Equal(sent.Tick, read.Tick);
        Assert.Equal(sent.OwnShipId, read.OwnShipId);
        Assert.Equal(sent.Own, read.Own);
        Assert.Equal(sent.OwnDefenses, read.OwnDefenses);
        Assert.Equal(sent.OwnFlags, read.OwnFlags);
        Assert.Equal(sent.OwnTarget, read.OwnTarget);
        Assert.Equal(sent.OwnOre, read.OwnOre);
        // Remotes and shots ride quantized, in id order.
        Assert.Equal(sent.Others.OrderBy(s => s.Id).Select(s => RemoteFields.Of(s).ToRemote(s.Id)), read.Others);
        var shot = Assert.Single(read.Projectiles!);
        var q = ShotFields.Of(sent.Projectiles![0]);
        // Shot positions come back in sixteenths, so they are compared with the quantized fields,
        // not the sent doubles.
        Assert.Equal((40u, 9u, new Vec2(q.Px / 16.0, q.Py / 16.0), ShotKind.Missile, GuidanceFamily.ActiveRadar, true, (byte)3),
            (shot.Id, shot.Owner, shot.Position, shot.Kind, shot.Family, shot.Flak, shot.Tier));
        Assert.Equal(sent.Asteroids, read.Asteroids);
        Assert.Equal(sent.GoneAsteroids, read.GoneAsteroids);
        // A null Scrap comes back null, not empty.
        Assert.Null(read.Scrap);
    }

    [Fact]
    public void SnapshotWithoutBaselineComesBackEqual()
    {
        var buffer = new byte[4096];
        var sent = Snap(30, 0);

        var read = SimPackets.ReadSnapshot(buffer.AsSpan(0, SimPackets.WriteSnapshot(buffer, sent, new SnapshotHistory(), 0)),
            new SnapshotHistory());

        Assert.NotNull(read);
        AssertSame(sent, read);
        // With no baseline the snapshot is whole and reads as baseline tick 0.
        Assert.Equal(0, read.BaselineTick);
    }

    [Fact]
    public void SnapshotAgainstAnAcknowledgedBaselineComesBackEqualAndSmaller()
    {
        var buffer = new byte[4096];
        var server = new SnapshotHistory();
        var client = new SnapshotHistory();
        // Both histories now hold tick 30, so that tick can serve as the baseline.
        SimPackets.ReadSnapshot(buffer.AsSpan(0, SimPackets.WriteSnapshot(buffer, Snap(30, 0), server, 0)), client);
        var next = Snap(33, 1.5);
        // The same snapshot written whole, as the size to beat.
        int whole = SimPackets.WriteSnapshot(new byte[4096], next, new SnapshotHistory(), 0);

        int delta = SimPackets.WriteSnapshot(buffer, next, server, 30);
        var read = SimPackets.ReadSnapshot(buffer.AsSpan(0, delta), client);

        Assert.NotNull(read);
        AssertSame(next, read);
        Assert.Equal(30, read.BaselineTick);
        Assert.True(delta < whole);
        // A client that never held the baseline cannot read the delta.
        Assert.Null(SimPackets.ReadSnapshot(buffer.AsSpan(0, delta), new SnapshotHistory()));
    }
}
