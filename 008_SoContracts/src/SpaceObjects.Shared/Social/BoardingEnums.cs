namespace So.Contracts;

public enum BoardActionCode
{
    TakeFuel = 0,
    TakeCargo = 1,
    TakeMoney = 2,
    Capture = 3,
    Repair = 4,
    Cargo = TakeCargo,
    Fuel = TakeFuel,
    Money = TakeMoney,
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
    AlreadyBoarding = 10,
    BoarderDead = 11,
    NoSlot = 12,
    NoSpace = 13,
    NotTheVictim = 14,
    WrongSpace = 15,
    Ally = SameSide,
    TooFar = OutOfReach,
}
