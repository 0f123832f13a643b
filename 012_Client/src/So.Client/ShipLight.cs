using System.Numerics;

namespace So.Client;

/// <summary>What a hull's model says about how to light itself beyond its materials:
/// the engine and lamp colours, the jump flash, the beam and trail colours, an overlay
/// and a look value.
/// </summary>
internal readonly record struct ShipLights(
    Vector3? Engine, Vector3? Lamp, Vector3? JumpFlash,
    float EchoSeconds = 0, Vector3? Beam = null, Vector3? Trail = null,
    OverlayLook? Overlay = null, float Look = 0)
{
    /// <summary>True when nothing is set, so a hull whose model says nothing stands
    /// exactly as it would without these lights.</summary>
    public bool IsDefault =>
        Engine is null && Lamp is null && JumpFlash is null && EchoSeconds == 0 &&
        Beam is null && Trail is null && Overlay is null && Look == 0;
}
