namespace So.Sim;

/// <summary>How a hull class jumps: its drive's charge factor (<see cref="JumpCharge.Factor"/>).</summary>
public enum JumpClass : byte { Normal, Fast, Slow }
