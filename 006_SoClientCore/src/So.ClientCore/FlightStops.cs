namespace So.ClientCore;

/// <summary>Why the auto-miner stopped, or would not start; <see cref="None"/> while it runs.</summary>
public enum AutoMineStop { None, Off, Controls, Docked, Attacked, Hostile, HoldFull, RockEmpty, NoRock, Unreachable, Locked }

/// <summary>Why a flight assist stopped, or would not start; <see cref="None"/> while it runs.</summary>
public enum AssistStop { None, Cancelled, ManualControl, Docked, Locked, NoTarget, TargetLost, TooFar }

/// <summary>Why auto-salvage stopped, or would not start; <see cref="None"/> while it runs.</summary>
public enum AutoSalvageStop { None, Off, Controls, Docked, Attacked, HoldFull, Done, NoWreck, Locked }
