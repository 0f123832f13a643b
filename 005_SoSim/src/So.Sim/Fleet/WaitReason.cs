namespace So.Sim.Fleet;

// Why a crew is currently not making progress.
public enum WaitReason : byte {
    /// <summary>
    /// None is 0; inserting a reason mid-list renumbers every later one.
    /// </summary>
    None,
    Done,
    NothingToCarry,
    NoRoute,
    NotPermitted,
    Recalled,
    StorageFull,
    NothingToMine,
    NoFuel,
    NoBudget,
    LeaderAway,
    LeftBehind,
    Damaged,
    LeaderLost,
    NothingToSalvage,
    LongAbsence,
    ThreatClear,
    OutsideWindow,
}
