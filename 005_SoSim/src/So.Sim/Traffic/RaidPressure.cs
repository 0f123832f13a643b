namespace So.Sim.Traffic;

/// <summary>The raid pressure traffic reads per system (<see cref="GalaxyState.RaidPressure"/>): the territory's
/// pressure times the pull of the raider dens, 1 where neither says otherwise.</summary>
public static class RaidPressure
{
    public static IReadOnlyDictionary<uint, double> Publish(IReadOnlyDictionary<uint, double> territory,
        IReadOnlyDictionary<int, double> dens)
    {
        var pressure = new Dictionary<uint, double>(territory);
        foreach (var (system, pull) in dens)
        {
            if (system < 0) continue;
            pressure[(uint)system] = pressure.GetValueOrDefault((uint)system, 1.0) * pull;
        }
        return pressure;
    }
}
