using System.Numerics;
using So.Assets;
using So.Client.Gfx;

namespace So.Client;

/// <summary>
/// One named decal projection on a craft: its box (ship-local) and the meshes the markings bind to.
/// </summary>
/// <param name="Box">The projection volume in ship-local metres.</param>
/// <param name="Meshes">The meshes the markings bind to.</param>
internal sealed record ShipDecal(DecalBox Box, GpuMesh[] Meshes);
