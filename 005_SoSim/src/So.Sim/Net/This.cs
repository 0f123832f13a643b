using System;

namespace So.Sim.Net;

// Objects the client never writes into: `Position` and `Velocity` are exactly the server's
// current values, or close enough that nothing anyone sees depends on the difference. Records,
// not the mutable fleet ships: both arrive out of a snapshot about to be repredicted, and a
// class is for a thing that *changes* in place.
/// <summary>One body as the wire sends it during play: identity, kinematics and its
/// marks (<see cref="ScrapView.FragmentMark"/> and the two 'claimed by' bits).</summary>
public readonly record struct ScrapView(uint Id, Vec2 Position, Vec2 Velocity, double Tonnes,
    // Kind is past tonnes to keep the wire format intact: an older record deserialises as a
    // torn-off piece. Four is the default because that is what the initial match always has:
    // every fragment is a torn-off ChassisPiece (Scenario.Build only seeds fragments).
    byte Kind = 4)
{
    // The marks live in their own byte.
    public byte Marks { get; init; }

    /// <summary>
    /// Mark values are not in bit order: fragment is 64, other's claim 32, yours 128. For example,
    /// Marks = 96 reads as a fragment claimed by another player.
    /// </summary>
    public const byte FragmentMark = 1 << 6;
    public const byte ClaimOtherMark = 1 << 5;
    public const byte ClaimYoursMark = 1 << 7;
    /// <summary>
    /// MarkBits is 128 | 32 | 64 = 224 (0xE0), the top three bits. Bits 0–4 are not read by any
    /// property here.
    /// </summary>
    public const byte MarkBits = ClaimYoursMark | ClaimOtherMark | FragmentMark;

    // The Kind bytes that are refuse markers, not real kinds: a system is its authored index;
    // a hulk (HulkKind) and a released mission cargo carry its dock body's id; a compacted
    // wreck (ReturnedKind) refuses like a hulk — and is what a hulk DECAYS into while the fleet
    // is away, keeping its dock body so a return re-pairs it.
    public const byte SystemKind = 255, HulkKind = 254, MissionKind = 253, ReturnedKind = 252;
    public bool IsFragment => (Marks & FragmentMark) != 0;
    public bool ClaimedByOther => (Marks & ClaimOtherMark) != 0;
    public bool ClaimedForYou => (Marks & ClaimYoursMark) != 0;
    /// <summary>
    /// A mission cargo answers true to both IsSystem and IsMission. Test IsMission first where the
    /// two must be told apart.
    /// </summary>
    public bool IsSystem => Kind is SystemKind or MissionKind;
    public bool IsMission => Kind == MissionKind;
    /// <summary>
    /// A returned wreck counts as a hulk, so IsHulk alone cannot tell a live hulk from a decayed
    /// one.
    /// </summary>
    public bool IsHulk => Kind is HulkKind or ReturnedKind;
    public bool IsReturned => Kind == ReturnedKind;
}

/// <summary>Another player's ship as the client credits it.</summary>
/// <remarks>
/// Position, Velocity, Heading and Flags only: weapons at an aggregate target belong to
/// the tactical update, whose contacts come from Incoming / OwnTarget, not this array.
/// </remarks>
public readonly record struct CoarseShip(
    uint Id, Vec2 Position, Vec2 Velocity, int Heading, ShipFlags Flags);

/// <summary>
/// Every parameter after Others has a default, so any of the array fields can be null. Check each
/// one before reading it.
/// </summary>
public sealed record Snapshot(long Tick, int Slack, uint OwnShipId, Flight.ShipState? Own,
    RemoteShip[] Others, Combat.Defenses OwnDefenses = default, ShipFlags OwnFlags = ShipFlags.None,
    // Navigation.Target.None is the wire's "none", so a record written before targets rode the
    // format reads as no target at all.
    uint OwnTarget = 0,
    ProjectileView[] Projectiles = null,
    uint OwnDockedBody = 0,
    Mining.OreHold OwnOre = default,
    AsteroidView[] Asteroids = null,
    // The ids of our own asteroids that are no longer in the world (shot or mined out), since
    // the asteroid before this record: the one diff the asteroid index cannot carry, since
    // absence there means unchanged. Null on a record written before this field existed.
    uint[] GoneAsteroids = null,
    ScrapView[] Scrap = null,
    // The coarse bodies beyond every observer, as a baseline + a per-body delta against it
    // (see CoarseCodec). Null until CoarseBaseline.Every ticks have passed, and on a record
    // written before this field existed.
    CoarseShip[] Coarse = null,
    // The corner of the interest window the client keeps coarse bodies snapped to, which is
    // also the origin the coarse list's quantisation is written around. Zero with Coarse null.
    Vec2 CoarseOrigin = default,
    // The tick the Coarse ship list was last refreshed. Equal to Tick on a diff that carried
    // the list, and zero with Coarse null.
    long BaselineTick = 0);
