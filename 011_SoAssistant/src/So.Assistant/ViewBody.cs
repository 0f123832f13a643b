namespace So.Assistant;

/// <summary>A body of the player's system as the assistant sees it.</summary>
public sealed record ViewBody(uint Id, string Name, string Kind)
{
    public bool HasMarket { get; init; }
    /// <summary>Whether it can be claimed or held as territory.</summary>
    public bool Holdable { get; init; }
    /// <summary>Whether the player owns a colony there.</summary>
    public bool YouOwn { get; init; }
}

/// <summary>Anything the view names by id: a system, an item, a recipe, a layout.</summary>
public sealed record ViewNamed(string Id, string Name);
