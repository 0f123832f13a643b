namespace So.Contracts;

/// <summary>Every request gets one outcome, so a client can always clear its latch.</summary>
public enum BarCommandCode : byte
{
    /// <summary>
    /// Query is zero, so an unset command code reads as a query.
    /// </summary>
    Query = 0,
    Bet = 1,
    /// <summary>A rumour from the table.</summary>
    Rumour = 2,
    /// <summary>Build the thing the card is about.</summary>
    Build = 3,
    Tip = 4,
}

/// <summary>Which kind of house this is. A building carries the kind it was made as,
/// so what you can DO there is a fact about the place, not about where it is.</summary>
public enum BarKindCode : byte
{
    /// <summary>
    /// None is zero, the value a building with no kind set carries.
    /// </summary>
    None = 0,
    /// <summary>The sol is a wager on contest.</summary>
    Sol = 1,
    /// <summary>Wares and passage.</summary>
    Calcine = 2,
    /// <summary>The map, and the rumours under it.</summary>
    Ossari = 3,
    /// <summary>Listening, for a price and a request.</summary>
    Hush = 4,
    Pit = 5,
    Lounge = 6,
    Smoke = 7,
}
