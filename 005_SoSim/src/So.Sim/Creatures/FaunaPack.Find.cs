namespace So.Sim.Creatures;

public sealed partial class FaunaPack
{
    /// <summary>The index of the ship with this id among those in reach, -1 when it is gone.</summary>
    private static int Find(ReadOnlySpan<FaunaShip> ships, uint id)
    {
        // Linear scan over the ships in reach; if ids repeat, the first match wins.
        for (int i = 0; i < ships.Length; i++)
            if (ships[i].Id == id) return i;
        return -1;
    }
}
