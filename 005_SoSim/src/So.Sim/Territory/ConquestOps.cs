namespace So.Sim.Territory;

/// <summary>The conquest branch as played. It uses the sanctioned 6000 ring, a strategic time window,
/// queued scarce assets and distance-limited reinforcement; it adds no second range check and buys
/// enemy logistics up front.</summary>
public static class ConquestOps
{
    public const string Id = "leadership.conquest_operations";

    /// <summary>A conventional surface platform. No advanced degrader is prerequisite.</summary>
    public const string PlatformAsset = "platform";

    /// <summary>Sanctioned notification is automatic at the skill level.</summary>
    public static double? ReachRing(int rank, bool scanned, HoldingPhase phase, int defenders, bool yours)
        => rank >= 1 && scanned && phase == HoldingPhase.Held && defenders > 0 && !yours ? 6000d : null;

    public static bool HoldsThroughWindow(int rank) => rank >= 2;

    public static IReadOnlyList<Reinforcement> CaptureQueue(int rank, Holding before, int maintenancePlanning, double platformCost)
    {
        // Below rank 3 nothing is queued, even when platforms were lost.
        if (rank < 3) return [];
        var q = Array.Empty<Reinforcement>() as IReadOnlyList<Reinforcement>;
        // One platform asset is queued for each platform defence the holding had before capture.
        // Each Enqueue result replaces q, so queue order follows the defence list.
        foreach (var _ in before.Defences.Where(d => d.Kind == DefenceKind.Platform))
            q = Reinforcements.Enqueue(q, new Reinforcement(PlatformAsset, true, platformCost), maintenancePlanning);
        return q;
    }
}
