
namespace So.Contracts;

/// <summary>System belt stock command.</summary>
[Message(3200u)]
public sealed record CrackCommand
{
    /// <summary>Visible command id.</summary>
    [Field(1)] public required Guid CommandId { get; init; }

    /// <summary>Rock slot.</summary>
    [Field(2)] public required uint Rock { get; init; }
}

/// <summary>System belt stock view.</summary>
[Message(3201u)]
public sealed record BeltStockView
{
    /// <summary>System identifier.</summary>
    [Field(1)] public required uint SystemId { get; init; }

    /// <summary>Field rows.</summary>
    [Field(2, MaxLength = 64)] public BeltStockInfo[] Fields { get; init; } = Array.Empty<BeltStockInfo>();
}

/// <summary>One belt field stock row.</summary>
[Message(3202u)]
public sealed record BeltStockInfo
{
    /// <summary>Field code.</summary>
    [Field(1)] public required int Field { get; init; }

    /// <summary>Current stock tonnes.</summary>
    [Field(2)] public required double Tonnes { get; init; }

    /// <summary>Original stock tonnes.</summary>
    [Field(3)] public required double StartTonnes { get; init; }

    /// <summary>Seconds until refill.</summary>
    [Field(4)] public required int RefillSeconds { get; init; }

    /// <summary>Whether lode buttons are available.</summary>
    [Field(5)] public required bool Lode { get; init; }

    /// <summary>Rock count.</summary>
    [Field(6)] public required int Rocks { get; init; }

    /// <summary>Cracked rock quality hide seconds, or zero.</summary>
    [Field(7)] public required int CrackedSeconds { get; init; }

    /// <summary>Top displayed ore tier.</summary>
    [Field(8)] public required int TopTier { get; init; } = -1;

    /// <summary>Displayed mineral family count.</summary>
    [Field(9)] public required int Families { get; init; }
}
