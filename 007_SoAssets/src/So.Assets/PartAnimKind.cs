/*
 * Lists eight animation kinds, numbered 0 to 7 in declaration order.
 */
namespace So.Assets;

public enum PartAnimKind
{
    Spin, Swing, SwayChain, PulseScale, AimYaw, AimPitch, Orbit, Drift,
}
