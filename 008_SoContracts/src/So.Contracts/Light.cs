
namespace So.Contracts;

/// <summary>Client light settings.</summary>
[Message(6684u)]
public sealed record LightSet
{
    /// <summary>Light switch state.</summary>
    [Field(1)] public required bool On { get; init; }

    /// <summary>Aim direction in degrees.</summary>
    [Field(2)] public required int Aim { get; init; }
}

/// <summary>Client beam row.</summary>
[Message(6685u)]
public sealed record LightBeam
{
    /// <summary>Ship identifier.</summary>
    [Field(1)] public required uint ShipId { get; init; }

    /// <summary>Beam enabled state.</summary>
    [Field(2)] public required bool On { get; init; }

    /// <summary>Beam aim direction.</summary>
    [Field(3)] public required int Aim { get; init; }

    /// <summary>Beam range.</summary>
    [Field(4)] public required int RangeM { get; init; }

    /// <summary>Beam cone width.</summary>
    [Field(5)] public required int ConeDeg { get; init; }

    /// <summary>Collector people.</summary>
    [Field(6)] public required LightPeopleCode People { get; init; }
}

/// <summary>Client beam rows.</summary>
[Message(6686u)]
public sealed record LightBeams
{
    /// <summary>Beam rows.</summary>
    [Field(1, MaxLength = 64)] public LightBeam[] Beams { get; init; } = Array.Empty<LightBeam>();
}

/// <summary>Client sector darkness.</summary>
[Message(6687u)]
public sealed record SectorDarkness
{
    /// <summary>Darkness by zone.</summary>
    [Field(1, MaxLength = 96)] public double[] Zones { get; init; } = Array.Empty<double>();
}

/// <summary>Client drone light result.</summary>
[Message(6688u)]
public sealed record LightDroneFire
{
    /// <summary>Aim direction.</summary>
    [Field(1)] public required int Aim { get; init; }

    /// <summary>Distance travelled.</summary>
    [Field(2)] public required int Distance { get; init; }
}

/// <summary>Client drone burning map.</summary>
[Message(6689u)]
public sealed record LightDrones
{
    /// <summary>Burning amounts by rock slot.</summary>
    [Field(1, MaxLength = 128)] public double[] Burning { get; init; } = Array.Empty<double>();
}
