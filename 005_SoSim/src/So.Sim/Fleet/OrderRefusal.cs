namespace So.Sim.Fleet;

// Why an order is refused.
public enum OrderRefusal : byte {
    /// <summary>
    /// None is 0, the value a defaulted refusal carries.
    /// </summary>
    None,
    NotQualified,
    TooMany,
    OutOfRange,
    RiskNotLearned,
    UnknownPlace,
    NoRoute,
    NotSupported,
    Invalid,
    NoMarket,
}
