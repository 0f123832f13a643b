/*
 * Escort command kinds stored in a byte; Follow is the zero default.
 */
using So.Sim.Net;

namespace So.Sim.Fleet;

public enum EscortCommandKind : byte { Follow, AttackTarget, Hold, Retreat, Collect, Screen, Focus, HoldHere, Guard }
