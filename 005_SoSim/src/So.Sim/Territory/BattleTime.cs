namespace So.Sim.Territory;

/// <summary>
/// How fast a crowded battle runs: above the ship capacity the clock slows in proportion,
/// but never below the floor.
/// </summary>
public static class BattleTime
{
    public const int Capacity = 1000;
    public const double Floor = 0.5;

    /// <summary>The time rate for a battle holding <paramref name="ships"/> ships.</summary>
    public static double Rate(int ships, int capacity = Capacity, double floor = Floor)
    {
        // A zero or negative capacity turns slowing off, and a crowd no larger than capacity
        // always runs at 1.0.
        if (ships > capacity && capacity > 0)
        {
            // Example: 2,000 ships at capacity 1,000 run at 0.5; 4,000 would give 0.25, which the
            // floor lifts back to 0.5.
            return Math.Max(floor, (double)capacity / ships);
        }
        return 1.0;
    }
}
