using System.Collections.Generic;

namespace So.Sim.History;

/// <summary>
/// A place on the story's spine: a star system and an anchor within it.
/// </summary>
public sealed record SpineSpot(uint System, int Anchor);

public sealed record SpinePlan(
    string Origin, uint Start,
    SpineSpot Signal, SpineSpot Wreck, SpineSpot Ruin, SpineSpot Road, SpineSpot Crossing,
    string Other)
{
    /// <summary>
    /// Maps a spine token to its spot. Matching is exact, so any other token, including a
    /// differently cased one, gives null.
    /// </summary>
    public SpineSpot? Spot(string token) => token switch
    {
        "spine_signal" => Signal,
        "spine_wreck" => Wreck,
        "spine_ruin" => Ruin,
        "spine_road" => Road,
        "spine_crossing" => Crossing,
        _ => null,
    };

    /// <summary>Every spot.</summary>
    public IReadOnlyList<SpineSpot> Spots => [Signal, Wreck, Ruin, Road, Crossing];
}
