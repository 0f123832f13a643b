using So.Contracts;
using So.Sim.Flight;

namespace So.ClientCore.Tutorial;

/// <summary>   One tutorial input: ship controls and target, the view,
/// and optional actions (trade, jump, fitting, crafting, fleet,
/// boarding, colony, question).          </summary>
public readonly record struct TutorialInput(
    ShipInput          Ship,
    uint               Target,
    TutorialView       View   = default,
    TutorialTrade?     Trade  = null,
    bool               Jump   = false,
    TutorialFit?       Fit    = null,
    TutorialCraft?     Craft  = null,
    TutorialFleetCommand? Fleet = null,
    BoardActionCode?       Board  = null,
    TutorialColonyCommand? Colony = null,
    TutorialAsk?           Ask    = null);
