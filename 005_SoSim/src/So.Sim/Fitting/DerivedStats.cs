namespace So.Sim.Fitting;

/// <summary>Light-source derived stats: the emitter's range, beam cone and seen factor.</summary>
public sealed record LightStats(double RangeM, double ConeDeg, double SeenFactor)
{
    /// <summary>A cone of 359.5° or more is an all-round omni.</summary>
    public bool AllRound => ConeDeg >= 359.5;
}
