/*
 * Flight assist modes stored in a byte, with None as the zero default.
 */
namespace So.Sim.Flight;

public enum AssistMode : byte {
    None,
    Approach,
    MatchSpeed,
    Orbit,
    KeepAtRange,
    Pursuit,
    HoldPosition,
    Screen,
    RecoveryCircle,
}
