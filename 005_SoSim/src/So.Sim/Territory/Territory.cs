/*
 * Declares territory events as immutable positional records deriving from TerritoryEvent; each
 * constructor parameter becomes an init-only property, and the records compare by value.
 */
using So.Catalog;

namespace So.Sim.Territory;

public sealed record UnitHp(int Unit, double Hp) : TerritoryEvent;
public sealed record ClaimTitle(Guid By, double Occupy = 0.0) : TerritoryEvent;
/// <summary>
/// Limit defaults to 0 and Unit to null, so only the actor's id is required.
/// </summary>
public sealed record AddPlatform(Guid By, int Limit=0, DefenceUnit? Unit=null) : TerritoryEvent;
public sealed record RepairPlatforms(double Share) : TerritoryEvent;
public sealed record ImperialPatrols(int Alive) : TerritoryEvent;
/// <summary>
/// Record equality compares the Units array by reference, so two events holding equal units in
/// separate arrays are not equal.
/// </summary>
public sealed record FortLayers(DefenceUnit[] Units) : TerritoryEvent;
public sealed record NpcFortLayers(DefenceUnit[] Units) : TerritoryEvent;
public sealed record GrantTitle(Guid By) : TerritoryEvent;
public sealed record SetBan(Guid By, Guid Who, bool Ban) : TerritoryEvent;
public sealed record SetAllies(Guid[] Members) : TerritoryEvent;
public sealed record Sell(Guid By, Guid To, int KeepPlatforms) : TerritoryEvent;
public sealed record Release(Guid By, int Pickets=0) : TerritoryEvent;
