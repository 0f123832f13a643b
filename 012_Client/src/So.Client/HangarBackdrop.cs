using So.Client.Gfx;
using Vortice.Direct3D11;

namespace So.Client;

/// <summary>
/// What the hangar draws instead of the star box: a sky look plus a plate texture.
/// </summary>
internal sealed record HangarBackdrop(SkyLook Sky, ID3D11ShaderResourceView Plate);
