/*
 * Holds one colony's settings as an immutable record, with defaults for all but Body.
 */
namespace So.ClientCore.Tutorial;

/// <summary>
/// Only Body is required; Faction stays null unless given.
/// </summary>
public sealed record ColonyDef(string Body, string Class = "Rock", string Faction = null, double InputScale = 0.001, double SecondsPerDay = 2);
