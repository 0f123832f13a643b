namespace So.Sim.Jump;

/// <summary>A jump a ship made that others in the system may hear. The client names it; nothing
/// reads its members yet.</summary>
public sealed record JumpActivity;

/// <summary>A trace laid on a heard jump, following it to where it went.</summary>
public sealed record JumpTrace;

/// <summary>A reading taken of a wormhole throat's mouth.</summary>
public sealed record ThroatReading;
