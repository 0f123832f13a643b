namespace So.Sim.World;

/// <summary>
/// Realised record of a plan layout: where the origin materialised and the
/// systems and arm it occupies.
/// </summary>
public readonly record struct PlanOrigin(
    string Origin,
    uint Capital,
    uint FirstId,
    int Systems,
    int CoreCount,
    int Arm,
    int ArcPermille);

/// <summary>
/// Realised record of a bridge joining arms ArmA and ArmB; TipA and TipB read 0 when a caller omits
/// them, and equality compares every field.
/// </summary>
public readonly record struct PlanBridge(
    int ArmA,
    int ArmB,
    int Systems,
    uint From,
    uint To,
    uint TipA = 0,
    uint TipB = 0);

/// <summary>
/// A named pin on a system of the plan.
/// </summary>
public readonly record struct PlanPin(string Name, uint System)
{
    /// <summary>No pin: what a system no landmark stands on reads.</summary>
    public static readonly PlanPin None = default;

    /// <summary>The pin a frontier beacon stands under.</summary>
    public static readonly PlanPin FrontierBeacon = new("frontier_beacon", 0);
}
