namespace So.Sim.Logistics;

/// <summary>One desk's eligibility: the class bounds, the holder, the region and the security band.</summary>
public sealed record MissionPlace
{
    public string ClassMin { get; init; } = "Outpost";
    /// <summary>The upper class bound; "Capital" is no cap.</summary>
    public string ClassMax { get; init; } = "Capital";
    /// <summary>"any", "empire", or a faction name.</summary>
    public string Holder { get; init; } = "any";
    /// <summary>"any", or a region name.</summary>
    public string Region { get; init; } = "any";
    /// <summary>
    /// With both defaults the band runs from 0 to 1.
    /// </summary>
    public double SecurityMin { get; init; }
    public double SecurityMax { get; init; } = 1;
}
