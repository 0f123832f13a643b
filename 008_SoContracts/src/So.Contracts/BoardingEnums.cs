/*
 * Defines numbered boarding actions and numbered reasons a boarding can be blocked, with None at
 * zero.
 */
namespace So.Contracts;

public enum BoardActionCode
{
    TakeFuel = 0,
    TakeCargo = 1,
    TakeMoney = 2,
    Capture = 3,
    Repair = 4,
}

public enum BoardBlockCode
{
    None = 0,
    NotDisabled = 1,
    OutOfReach = 2,
    CannotAct = 3,
    NoRights = 4,
    Busy = 5,
    ProtectedSpace = 6,
    SameSide = 7,
    NotCapturable = 8,
    FleetFull = 9,
    NoSpace = 10,
}
