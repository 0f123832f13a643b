using System;
using So.Contracts;

namespace So.ClientCore.Tutorial;

/// <summary>   A fleet-command tutorial action. <see cref="CommandId"/>
/// identifies the command; <see cref="FleetId"/>, <see cref="Order"/>
/// and <see cref="Escort"/> carry its details.          </summary>
public readonly record struct TutorialFleetCommand(
    string               Kind,
    Guid                 CommandId,
    uint                 FleetId    = 0,
    FleetOrderInfo       Order      = null,
    EscortCommandCode    Escort     = default);
