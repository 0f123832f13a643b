namespace So.Sim.Logistics;

// The goal a rung of an escape chain waits on.
public enum EscapeGoal : byte {
    /// <summary>
    /// Continue is the zero value, so a default EscapeGoal reads as Continue.
    /// </summary>
    Continue,
    Launched,
    Near, Far,
    Targeted,
    TargetedRock,
    OreMined,
    Silent,
    Salvaged,
    Turned,
    SpeedBelow,
    SpeedAbove,
    Time,
    Seen,
    QuickReport,
    Withdraws,
}
