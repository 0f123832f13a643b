using So.Sim.Skills;

namespace So.Sim.Territory;

/// <summary>
/// A lost defence asset waiting to be replaced: a name, a kind and a cost.
/// </summary>
public readonly record struct Reinforcement(string Asset, bool Platform, double Cost);

/// <summary>
/// Callers get either a new list or the same queue back unchanged.
/// </summary>
public static class Reinforcements
{
    /// <summary>The queue's capacity at the given maintenance planning level.</summary>
    public static int QueueLength(int maintenancePlanning)
        => SkillCatalog.Default.CountAt("leadership.maintenance_planning", "queue_length", maintenancePlanning);

    /// <summary>Queue an asset's replacement behind any already waiting; at capacity the loss is
    /// not queued.</summary>
    public static IReadOnlyList<Reinforcement> Enqueue(
        IReadOnlyList<Reinforcement> queue, Reinforcement lost, int maintenancePlanning)
        => queue.Count >= QueueLength(maintenancePlanning) ? queue : [.. queue, lost];

    /// <summary>
    /// Funds assets from the front of the queue while the budget covers them; the first that cannot
    /// be paid and all behind it keep waiting. With <c>platformsFirst</c>, assets whose
    /// <see cref="Reinforcement.Platform"/> equals it move ahead of the others. Nothing is funded
    /// when the order is off or upkeep is in arrears.
    /// </summary>
    public static (IReadOnlyList<Reinforcement> Funded, IReadOnlyList<Reinforcement> Remaining, double Budget)
        Fund(IReadOnlyList<Reinforcement> queue, double budget, bool orderOn, bool upkeepInArrears,
            bool? platformsFirst = null)
    {
        // An empty queue, a halted order or arrears returns the queue and budget untouched.
        if (!orderOn || upkeepInArrears || queue.Count == 0)
            return ([], queue, budget);
        // Stable: among one grade's assets, queue order is still the rule.
        var order = platformsFirst is { } first
            ? queue.OrderBy(r => r.Platform == first ? 0 : 1).ToList()
            : queue.ToList();
        var funded = new List<Reinforcement>();
        var remaining = new List<Reinforcement>();
        // Once one asset goes unpaid, every later one waits, even if cheaper: a budget of 10 over
        // costs 6, 5, 3 funds only the 6 and returns 4.
        foreach (var r in order)
            if (remaining.Count == 0 && r.Cost <= budget) { funded.Add(r); budget -= r.Cost; }
            else remaining.Add(r);
        return (funded, remaining, budget);
    }
}
