namespace So.Sim.World;

/// <summary>How a coverage line came out: it holds, it fails, or it is a gap already reckoned with.</summary>
public enum CoverageResult : byte
{
    Ok, Fail, ReckonedGap,
}
