/*
 * Declares territory effect data: a kind enum, a value-type effect record naming a kind, two
 * holders and a window, plus four event records that derive from TerritoryEvent.
 */
using System;
using So.Sim.Science;

namespace So.Sim.Territory;
public enum TerritoryEffectKind { Attacked, Defended, Infiltrated, Penetrated, Capital, Action, TitleStruck, Held, TitleAbandoned, ClaimEntered, PlatformLost, DefencesDown, AccessLost, Reassigned }
/// <summary>
/// Callers may omit Account, which then defaults to Guid.Empty.
/// </summary>
public readonly record struct TerritoryEffect(TerritoryEffectKind Kind, Holder Party, Holder Other, int Window, Guid Account = default);
public sealed record BlightChange(BlightState State) : TerritoryEvent;
public sealed record SetDock(Guid By, DockRule Rule) : TerritoryEvent;
public sealed record SetPolicy(Guid By, DefensePolicy Policy) : TerritoryEvent;
public sealed record Clock(double Battle, double Real) : TerritoryEvent;
