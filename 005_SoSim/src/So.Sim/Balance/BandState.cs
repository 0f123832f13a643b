namespace So.Sim.Balance;

/// <summary>Where a measured value stands against its band.</summary>
public enum BandState : byte
{
    Ok,
    Warn,
    Breach,
}
