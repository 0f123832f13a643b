using So.Sim.Encounters;
using So.Sim.World;

namespace So.Sim.Skills;

/// <summary>
/// The zone tier cap. A hull's tier is POTENTIAL; the space you are in caps what your
/// hull and outfit can act at.
/// </summary>
public static class ZoneCap
{
    /// <summary>
    /// The zone cap for a system. The web capital is 1 and every other station 2; the
    /// graveyard is 6. Open space reads the authored open band when the galaxy has a plan
    /// (band up to 6 → 3, up to 60 → 4, up to 250 → 5, beyond → 6), else the encounter
    /// region (near 4, middle 5, otherwise 6).
    /// </summary>
    public static int Of(Galaxy galaxy, uint system)
    {
        // This check comes first; the web capital would otherwise get the station cap of 2.
        if (galaxy.IsWebCapital(system)) return 1;

        if (!galaxy.IsOpenSpace(system)) return 2;   // every station is the civilised core

        // The graveyard is tested before the plan, so it is 6 whether or not a plan exists.
        if (EncounterRegions.Of(galaxy, system) == EncounterRegion.Graveyard) return 6;

        if (galaxy.Plan is not null)
        {
            var band = galaxy.OpenBand(system);
            // Example bands: 6 → 3, 7 → 4, 60 → 4, 61 → 5, 251 → 6. A band at or below 6,
            // negatives included, gives 3.
            return band switch
            {
                <= 6   => 3,
                <= 60  => 4,
                <= 250 => 5,
                _      => 6,
            };
        }
        return EncounterRegions.Of(galaxy, system) switch
        {
            EncounterRegion.Near   => 4,
            EncounterRegion.Middle => 5,
            _                      => 6,
        };
    }

    /// <summary>
    /// ActivityTier: min(hullTier, zoneCap), clamped 0..6.
    /// </summary>
    public static int ActivityTier(int hullTier, int contentTier) =>
        Math.Clamp(Math.Min(hullTier, contentTier), 0, 6);

    /// <summary>
    /// The activity tier of a hull tier in a system.
    /// </summary>
    public static int At(Galaxy galaxy, uint system, int hullTier) =>
        ActivityTier(hullTier, Of(galaxy, system));
}
