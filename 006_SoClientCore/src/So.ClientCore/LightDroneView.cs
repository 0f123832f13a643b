using So.Sim;

namespace So.ClientCore;

/// <summary>
/// A deployed beam-carrier as the client reads it: where it hangs, how long until it flares out,
/// and its life.
/// </summary>
public readonly record struct LightDroneView(Vec2 At, double SecondsLeft, double Life);
