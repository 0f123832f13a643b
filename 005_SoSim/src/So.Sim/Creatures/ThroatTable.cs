/*
 * Immutable settings records: timing, damage and share values with defaults, plus per-region
 * weights looked up by encounter region.
 */
namespace So.Sim.Creatures;

public sealed record FaunaCling
{
    public double ClosedSeconds { get; init; } = 12;
    public double OpenSeconds { get; init; } = 8;
    public double OpenTell { get; init; } = 2;
    public double DrillEvery { get; init; } = 2;
    /// <summary>
    /// Unlike its siblings this has no default, so it stays 0 unless set.
    /// </summary>
    public double DrillDamage { get; init; }
    public double ShutShare { get; init; } = 0.02;
    public double BoardShare { get; init; } = 0.03;
    public double ShakeSeconds { get; init; } = 4;
    public double RegripSeconds { get; init; } = 7;
    public double GripMetres { get; init; } = 30;
}

public sealed record FaunaWeights
{
    public double Near { get; init; }
    public double Middle { get; init; }
    public double Deep { get; init; }
    public double Graveyard { get; init; }

    /// <summary>
    /// A region outside the four named cases, such as a cast undefined integer, yields 0 instead of
    /// throwing.
    /// </summary>
    public double Of(Encounters.EncounterRegion region) => region switch
    {
        Encounters.EncounterRegion.Near => Near,
        Encounters.EncounterRegion.Middle => Middle,
        Encounters.EncounterRegion.Deep => Deep,
        Encounters.EncounterRegion.Graveyard => Graveyard,
        _ => 0,
    };
}
