using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>What a system's fields do to a ship that sits out a stretch in them unwatched: a loss rate and a
/// hull-damage rate per hour for each hazardous field, rolled once for the whole stretch.</summary>
public static class HazardRates
{
    public const double TicksPerHour = 108000.0;

    /// <summary>Hull damage comes this many times as often as a loss.</summary>
    public const double HullToLoss = 3.0;

    /// <summary>Losses per hour a field kind deals; zero for the harmless.</summary>
    public static double LossPerHour(FieldKind kind) => kind switch
    {
        FieldKind.Magnetar or FieldKind.Blastwall => 0.02,
        FieldKind.RadiationBelt or FieldKind.IonStorm or FieldKind.Flare or FieldKind.Beam => 0.01,
        FieldKind.Spear or FieldKind.Pulse or FieldKind.Arc => 0.005,
        _ => 0,
    };

    /// <summary>The stretch's fate from one roll in [0, 1): lost, hulled, and the field that did it ("" when
    /// none did).</summary>
    public static (bool Died, bool Hulled, string Origin) Roll(StarSystem system, long ticks, double roll)
    {
        double hours = Math.Max(0, ticks) / TicksPerHour, rate = 0, worst = 0;
        string origin = "";
        foreach (var f in system.Fields)
        {
            double r = LossPerHour(f.Kind);
            rate += r;
            if (r > worst) { worst = r; origin = f.Phenomenon; }
        }
        if (rate <= 0) return (false, false, "");
        double lost = 1 - Math.Exp(-rate * hours);
        double hulled = 1 - Math.Exp(-rate * HullToLoss * hours);
        return (roll < lost, roll >= lost && roll < hulled, origin);
    }
}
