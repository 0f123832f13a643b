namespace So.Sim;

/// <summary>Constants every rule that converts seconds to ticks shares.</summary>
public static class SimConstants
{
    /// <summary>Fixed simulation ticks per second (one tick is 1/30 s).</summary>
    public const int SimulationTickHz = 30;
}
