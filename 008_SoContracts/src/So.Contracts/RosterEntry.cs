using System;

namespace So.Contracts;

/// <summary>
/// What the server roster knows about one player (272.2). ShipId keys
/// everything that matters — the name at the time of subscription is
/// historical baggage, so clients read CURRENT names from the latest
/// roster.
/// </summary>
[Message(73)]
public sealed record RosterEntry
{
    [Field(1)] public uint ShipId { get; init; }
    /// <summary>
    /// The cap follows ChatText.MaxNameLength, so a roster name always fits the chat name limit.
    /// </summary>
    [Field(2, MaxLength = ChatText.MaxNameLength)] public string Name { get; init; } = "";

    /// <summary>
    /// Empire / faction (272.6) — a display string; empty when no faction
    /// is known.
    /// </summary>
    [Field(3, MaxLength = 16)] public string Allegiance { get; init; } = "";

    /// <summary>
    /// Organizational affiliation (273.6) — short alliance/guild TAG between
    /// the name and the faction, the EVE convention: <c>[TAG] Name</c>.
    /// Empty means "no organization".
    /// </summary>
    [Field(4, MaxLength = 8)] public string AllianceTag { get; init; } = "";

    [Field(5, MaxLength = 64)] public string Portrait { get; init; } = "";
    [Field(6, MaxLength = 64)] public string Frame { get; init; } = "";
    [Field(7, MaxLength = 64)] public string PortraitBg { get; init; } = "";
    [Field(8)] public int Grade { get; init; }
    [Field(9)] public bool Returned { get; init; }

    /// <summary>
    /// This is an explicit parameterless constructor. Values come from the property initializers
    /// and any object initializer.
    /// </summary>
    public RosterEntry() { }
}

/// <summary>
/// Possessive "Name's ship" labels attribute a ship to its owner (273.6).
/// Shared here so server and clients agree on what counts as one.
/// </summary>
public static class ShipLabels
{
    /// <summary>
    /// True when a label attributes the ship to its owner in possessive
    /// form and ends in a digit — "Pilot's ship 380" counts, "Scout 1" does not.
    /// </summary>
    public static bool CarriesOwner(string label) =>
        label.IndexOf("'s ", StringComparison.Ordinal) > 0
        && label.Length > 0
        && char.IsDigit(label[^1]);
}
