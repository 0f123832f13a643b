namespace So.Sim.Balance;

/// <summary>Which fight matrix to build: the full one or the small adoption set.</summary>
public enum MatrixSet : byte
{
    Full,
    Adopt,
}
