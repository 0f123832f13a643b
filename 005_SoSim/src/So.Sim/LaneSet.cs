namespace So.Sim;

/// <summary>Which lanes a walk over the galaxy follows.</summary>
public enum LaneSet : byte
{
    /// <summary>The whole jump web: the core and every region past it.</summary>
    Web,
    /// <summary>The core's raw lanes only.</summary>
    Core,
    /// <summary>The core's own lanes or, past the core, the region's own lanes.</summary>
    Own,
}
