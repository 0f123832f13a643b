/*
 * Boarding actions and boarding refusals in bytes; TakeFuel and None are each zero.
 */
using So.Sim.Economy;
using So.Sim.Net;

namespace So.Sim.Loss;

public enum BoardAction : byte { TakeFuel, TakeCargo, TakeMoney, Capture }
public enum BoardRefusal : byte { None, NotDisabled, OutOfReach, CannotAct, NoRights, Busy, ProtectedSpace, SameSide, NotCapturable }
