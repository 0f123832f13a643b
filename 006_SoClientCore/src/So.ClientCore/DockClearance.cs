namespace So.ClientCore;

using So.Contracts;

/// <summary>A dock request's answer: the body asked for, whether it
/// was granted, why, and when it was asked.</summary>
public readonly record struct DockClearance(uint BodyId, bool Granted, ReasonCode Reason, long AskedTick);
