/*
 * Bundles an optional colour, flare, tint, gain and unlit flag; Plain is the neutral default.
 */
using System.Numerics;

namespace So.Client;

internal sealed record EngineLook(Vector3? Colour, float Flare, Vector3 Tint, float Gain,
    bool Unlit = false)
{
    public static EngineLook Plain { get; } = new(null, 1f, Vector3.One, 1f);
}
