/*
 * Describes one creature species as an immutable record of init-only settings, read and written
 * through System.Text.Json, which maps the three enum properties by name. Four properties are
 * required, and the rest fall back to their initializers when left out. Ticks turns a duration in
 * seconds into simulation ticks by multiplying by the tick rate and rounding halves away from
 * zero, so a product of 2.5 gives 3 ticks and 2.4 gives 2.
 */
namespace So.Sim.Creatures;

using System.Text.Json.Serialization;

/// <summary>
/// Record equality compares the array and dictionary properties by reference, so two species loaded
/// separately with identical values are not equal.
/// </summary>
public sealed record FaunaSpecies
{
    // ---- PHYSICAL --------------------------------------------------------
    public required string Id { get; init; }
    public required string Name { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter<FaunaKind>))]
    public required FaunaKind Kind { get; init; }

    public string Model { get; init; } = "";
    public string StandIn { get; init; } = "";
    /// <summary>
    /// Each instance gets its own new two-element arrays from these initializers, so species never
    /// share a default array.
    /// </summary>
    public double[] Size { get; init; } = { 10, 10 };
    public int[] Count { get; init; } = { 1, 1 };
    public int[] Members { get; init; } = { 0, 0 };

    // ---- MOVING AND SEEING -----------------------------------------------
    public double Health { get; init; } = 100;
    public double Cloud { get; init; }

    public double IdleSpeed { get; init; } = 10;
    public double HuntSpeed { get; init; } = 10;

    public double Accel { get; init; } = 0;

    public double FleeSpeed { get; init; } = 10;

    [JsonConverter(typeof(JsonStringEnumConverter<FaunaSense>))]
    public FaunaSense SenseBy { get; init; } = FaunaSense.Presence;
    public double SenseLevel { get; init; } = 0.25;
    public double Sense { get; init; }
    public double LoseSeconds { get; init; }

    // ---- ITS WAYS OF CHOOSING --------------------------------------------
    public double Windup { get; init; }
    public double HuntSeconds { get; init; }
    public double Reach { get; init; }

    public double Damage { get; init; }
    public double ActEvery { get; init; }

    public double FleeBelow { get; init; }
    public double FleeSeconds { get; init; }
    public double RestSeconds { get; init; }
    public double SpawnSeconds { get; init; }

    public double LureOffset { get; init; } = 3.0;

    public double Home { get; init; } = 500;
    [JsonConverter(typeof(JsonStringEnumConverter<FaunaAnchor>))]
    public FaunaAnchor Anchor { get; init; } = FaunaAnchor.Empty;

    // ---- THE FIGHT'S TEXTURE ---------------------------------------------
    public double Share { get; init; } = 0.25;
    public FaunaWeights Weights { get; init; } = new();
    public Dictionary<string, double> Families { get; init; } = new();
    public required FaunaReward Reward { get; init; }
    public string Title { get; init; } = "";

    public double TitleAfter { get; init; } = 0;

    public bool Hidden { get; init; }

    public bool Remembers { get; init; }

    /// <summary>
    /// As a constant it belongs to the type, is the same for every species and is not part of the
    /// serialized data.
    /// </summary>
    public const double GrudgeSense = 3d;

    /// <summary>
    /// Unlike the required Reward, this may be left null.
    /// </summary>
    public FaunaReward? Feed { get; init; }

    public FaunaCling? Cling { get; init; }

    // A PERIOD IN SECONDS, IN TICKS.
    public int Ticks(double seconds) => (int)Math.Round(seconds * SimConstants.SimulationTickHz, MidpointRounding.AwayFromZero);
}
