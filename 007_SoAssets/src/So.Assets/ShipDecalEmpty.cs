using System.Numerics;

namespace So.Assets;

/// <summary>One of a ship's decal slots: the key inside the ship file, the transform, and the extents.</summary>
/// <param name="Slot">The layout's key for it.</param>
/// <param name="Transform">The slot's transform into ship space.</param>
/// <param name="Width">The width.</param>
/// <param name="Height">The height.</param>
public sealed record ShipDecalEmpty(string Slot, Matrix4x4 Transform, float Width, float Height);
