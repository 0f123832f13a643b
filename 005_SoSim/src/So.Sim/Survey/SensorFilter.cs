using So.Sim.Mining;

namespace So.Sim.Survey;

/// <summary>A probe's sensor filter: trim a consumable's ore pull to one
/// kind (a byte code). The channel decides what the value means: an ore,
/// an ore family, a tier or a class.</summary>
public readonly record struct SensorFilter(FilterChannel Channel, byte Value = 0)
{
    /// <summary>
    /// Every view reads the same byte; only the one matching Channel is meaningful. The casts check
    /// no range.
    /// </summary>
    public OreType Ore => (OreType)Value;
    public OreFamily Family => (OreFamily)Value;
    public int Tier => Value;
    public int Class => Value;
}
