namespace So.Sim.World;

/// <summary>What a named place of an origin's core is: a station, a landmark, or the capital.</summary>
public enum LandmarkKind : byte
{
    Station, Landmark, Capital,
}
