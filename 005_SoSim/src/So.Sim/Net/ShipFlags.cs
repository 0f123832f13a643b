using System;

namespace So.Sim.Net;

// Ship snapshot flag bits.
[Flags]
public enum ShipFlags : uint {
    /// <summary>
    /// Snapshots send these bits as an unsigned varint, so existing bit positions must not be
    /// renumbered. None is zero so that a cleared mask compares equal to it.
    /// </summary>
    None = 0,
    Beaming = 1 << 0,
    Disabled = 1 << 1,
    Destroyed = 1 << 2,
    Docked = 1 << 3,
    LastInteract = 1 << 4,
    Mining = 1 << 5,
    Firing = 1 << 6,
    Cloaked = 1 << 7,
    Towing = 1 << 8,
    // Held on a tether.
    Held = 1 << 9,
    // Under an EMP lock-out.
    Jammed = 1 << 10,
    // The pilot's interact latch, as the client restores its pilot state from a snapshot.
    // Can neither fly nor fight by itself: held or jammed.
    Helpless = Held | Jammed,
    // The towing ship leads what it tows and flies at tow speed.
    // A wreck: what is left of a destroyed ship.
    // Out of this viewer's reach: seen, but beyond what its sensors resolve.
    Beyond = 1 << 11,
    // A missed shot from this ship counts as hostile.
    MissIsHostile = 1 << 12,
    // Inside an interdiction bubble.
    InBubble = 1 << 13,
    // A rock sent as a remote, not a ship.
    IsRock = 1 << 14,
    // Under the law's protection: not to be boarded or claimed.
    LawBound = 1 << 15,
    // The target of one of this pilot's missions, shown by its mission mark.
    Missions = 1 << 16,
}
