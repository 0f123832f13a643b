using System.Numerics;

namespace So.Assets;

/// <summary>
/// A carrier node's own rigid bone.
/// </summary>
/// <param name="Name">The bone's name.</param>
/// <param name="Transform">Carrier-local: the skeleton's own transform.</param>
/// <param name="Socket">The socket this bone slides to, if any.</param>
/// <param name="Anim">The bone's animation, if any.</param>
/// <param name="Radius">The bone's radius.</param>
public sealed record ShipMarker(
    string Name, Matrix4x4 Transform, string? Socket = null, PartAnim? Anim = null, float Radius = 0f)
{
    /// <summary>The carrier-local position of the bone — the translation of <see cref="Transform"/>.</summary>
    public Vector3 Position => Transform.Translation;
}
