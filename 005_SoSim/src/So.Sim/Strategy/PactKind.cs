namespace So.Sim.Strategy;

/// <summary>The kinds of pact two sides sign.</summary>
public enum PactKind : byte
{
    NonAggression,
    Trade,
    Defensive,
}
