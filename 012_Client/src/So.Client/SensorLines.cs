using So.ClientCore;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

/// <summary>The one-line sensor readouts the maps print: the system picture the server last sent
/// (ships by class, ships next door) and the bodies inside this ship's detection range.</summary>
internal static class SensorLines
{
    /// <summary>"3 Frigate · 1 Hauler" for the system the ship is in; null while no picture of it is held.</summary>
    public static string? Picture(GameClient c)
    {
        // Null also when the picture is of another system or counts no ships.
        if (c.Picture is not { } p || p.SystemId != c.SystemId || p.Ships <= 0) return null;
        var parts = new List<string>();
        // Classes and ClassCounts are walked in step only up to the shorter of the two, so a
        // length mismatch drops the extra entries instead of throwing.
        for (int i = 0; i < p.Classes.Length && i < p.ClassCounts.Length; i++)
            if (p.ClassCounts[i] > 0) parts.Add(Loc.F("{0} {1}", p.ClassCounts[i], Loc.T(p.Classes[i])));
        // Falls back to the bare total when no class has a positive count.
        return parts.Count == 0 ? Loc.F("Sensors: {0} ships", p.Ships) : Loc.F("Sensors: {0}", string.Join("  ·  ", parts));
    }

    /// <summary>How many ships the last picture counts in a neighbouring system; null when it does not name it.</summary>
    public static int? NeighbourCount(GameClient c, uint system)
    {
        if (c.Picture is not { } p) return null;
        int i = Array.IndexOf(p.Neighbours, system);
        // A neighbour that is named but has no count at the same index is treated as not named.
        return i < 0 || i >= p.NeighbourCounts.Length ? null : (int)p.NeighbourCounts[i];
    }

    /// <summary>"In range: 2 planets, 1 station": the bodies within detection range; null when none is.</summary>
    public static string? Bodies(GameClient c, IReadOnlyList<Body> bodies)
    {
        double range = Sensors.DetectionRange(c.OwnFit);
        int planets = 0, moons = 0, stations = 0;
        foreach (var b in bodies)
        {
            // Distance is measured from the predicted position. Only bodies strictly beyond range
            // are skipped, so one at exactly the range counts.
            if ((b.Position - c.Predicted.Position).Length > range) continue;
            // Stars are never counted. Any kind that is not a station, moon or star counts as a
            // planet.
            if (b.Kind == BodyKind.Station) stations++;
            else if (b.Kind == BodyKind.Moon) moons++;
            else if (b.Kind != BodyKind.Star) planets++;
        }
        var parts = new List<string>();
        // The singular is a separate string so each form can be translated on its own.
        if (planets > 0) parts.Add(planets == 1 ? Loc.T("1 planet") : Loc.F("{0} planets", planets));
        if (moons > 0) parts.Add(moons == 1 ? Loc.T("1 moon") : Loc.F("{0} moons", moons));
        if (stations > 0) parts.Add(stations == 1 ? Loc.T("1 station") : Loc.F("{0} stations", stations));
        return parts.Count == 0 ? null : Loc.F("In range: {0}", string.Join(", ", parts));
    }
}
