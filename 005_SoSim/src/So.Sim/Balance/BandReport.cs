namespace So.Sim.Balance;

/// <summary>
/// One measured value of a case against its band: the state it was judged to be in,
/// the rule it was judged by, and the number of runs behind it.
/// </summary>
public sealed record BandRow(
    string Band,
    string Case,
    double Value,
    BandState State,
    string Rule,
    int Runs);
