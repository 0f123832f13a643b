namespace So.Contracts;

/// <summary>
/// Started is zero, so an unset outcome reads as Started rather than as a refusal.
/// </summary>
public enum BlightOutcomeCode : byte
{
    /// <summary>A timed attempt has been accepted and is counting down.</summary>
    Started = 0,
    /// <summary>Captured, reshaped and validated.</summary>
    Done = 1,
    /// <summary>Take the shield off first. Nothing was spent.</summary>
    Protected = 2,
    /// <summary>That world is a refuge.</summary>
    Refuge = 3,
    /// <summary>It has no owner, so it cannot fall to one.</summary>
    Open = 4,
    /// <summary>Yours already.</summary>
    OwnSide = 5,
    NotWartime = 6,
    LockedOut = 7,
    /// <summary>Outnumbered, and the defending line is stronger.</summary>
    Weaker = 8,
    /// <summary>That is not a holding, and a ship cannot capture it.</summary>
    NotAHolding = 9,
    /// <summary>No capture skill fitted.</summary>
    NoSkill = 10,
    /// <summary>No blight charge on board. Nothing was spent either.</summary>
    NoCanister = 11,
    /// <summary>
    /// Every value is explicit. A renumbered code would change its meaning for whichever side still
    /// reads the old number.
    /// </summary>
    OutOfRange = 12,
    Lost = 13,
    Cancelled = 14,
    Docked = 15,
    Pending = 16,
}
