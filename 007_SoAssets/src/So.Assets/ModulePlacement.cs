using System.Numerics;

namespace So.Assets;

/// <summary>
/// One fitted module's worth of module art.
///
/// <para><b>HOW TO USE.</b> Draw the part bound to <c>ArtSocket</c> once per
/// entry in this list, each draw placed by its <see cref="Move"/>. So one
/// module put on several sockets draws its art once per socket.</para>
///
/// <para><b>What the move means.</b> The transform that takes the art socket
/// to the fitted socket: <c>Invert(art_local_matrix) × socket_local_matrix</c>,
/// and the identity where the module is fitted in place. See
/// <see cref="ShipModules"/>.</para>
/// </summary>
public sealed record ModulePlacement(
    string Socket, string ModuleType, string ArtSocket, Matrix4x4 Move)
{
    /// <summary>True where the fitted module is the ship's own art — there the move is the identity.</summary>
    public bool InPlace => Socket == ArtSocket;
}
