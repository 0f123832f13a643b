namespace So.Sim.World;

/// <summary>Whether a coverage line must hold now or is still pending.</summary>
public enum CoverageStatus : byte
{
    Required, Pending,
}
