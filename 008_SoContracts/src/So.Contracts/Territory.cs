
/*
 * Describes one star system's territory state as a record, and a map record that carries an array
 * of those entries. Numbered Message and Field attributes tag each record and property, and
 * MaxLength caps strings and the array.
 */
namespace So.Contracts;

[Message(805)]
public sealed record SystemTerritory
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public int PlayerHoldings { get; init; }
    [Field(3)] public int YourHoldings { get; init; }
    [Field(4)] public bool Contested { get; init; }
    /// <summary>
    /// Defaults to "" so an unset controller is never null.
    /// </summary>
    [Field(5, MaxLength = 64)] public string ControllerName { get; init; } = "";
    [Field(6)] public bool YouControl { get; init; }
    // Sovereignty tag, "" when unclaimed.
    [Field(7, MaxLength = 8)] public string Tag { get; init; } = "";
    // 0xRRGGBB faction colour, or 0 when unclaimed.
    [Field(8)] public uint Colour { get; init; }
    // Display-only metadata for the client tooltip.
    [Field(9, MaxLength = 40)] public string Realm { get; init; } = "";
    [Field(10)] public bool Capital { get; init; }
}

[Message(806)]
public sealed record TerritoryMap
{
    /// <summary>
    /// At most 10000 entries, defaulting to an empty array rather than null.
    /// </summary>
    [Field(1, MaxLength = 10000)] public SystemTerritory[] Systems { get; init; } = [];
}
