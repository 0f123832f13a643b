namespace So.Sim.World;

/// <summary>What the laid plan says of a mouth's timing: how many of its exits the plan
/// fixes. None means the far end moves and its time there counts down.</summary>
public sealed record ThroatCountdown(int Exits);
