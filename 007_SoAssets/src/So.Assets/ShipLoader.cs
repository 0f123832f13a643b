using System.Numerics;
using SharpGLTF.Animations;
using SharpGLTF.Schema2;
using StbImageSharp;

namespace So.Assets;

/// <summary>
/// One PBR material as it lives in the ship's glTF. Textures are referenced
/// by image index.
///
/// Lives here so the client project need not reference SharpGLTF.
/// </summary>
public sealed record ShipMaterialDef(
    string Name, Vector4 BaseColor, float Metallic, float Roughness,
    Vector3 Emissive, int AlbedoImage, int OrmImage, int NormalImage,
    bool OrmHasOcclusion, bool DoubleSided = false,
    int EmissiveImage = -1);

/// <summary>
/// One primitive as it lives in the ship glTF: a static mesh kept on the CPU.
/// A material id rather than a handle.
///
/// The bounds ride along so a part can be culled from the CPU copy.
/// <paramref name="Stage"/> is the construction stage the part belongs to.
/// </summary>
public sealed record ShipPart(int Material, float[] Vertices, uint[] Indices,
    Vector3 BoundsMin, Vector3 BoundsMax, PartAnim? Anim = null,
    string? Socket = null, int Stage = 0)
{
    /// <summary>
    /// 12 floats per vertex.
    /// </summary>
    public const int FloatsPerVertex = 12;

    /// <summary>
    /// Integer division, so any floats beyond a multiple of twelve are dropped. For example, 36
    /// floats give 3 vertices, 40 floats still give 3, and an empty array gives 0.
    /// </summary>
    public int VertexCount => Vertices.Length / FloatsPerVertex;
}

/// <summary>
/// One attachment point as the ship file declares it: where it sits, what
/// component type it takes, and whether the hull ships it pre-filled.
/// <see cref="Builtin"/> sockets are baked into the hull; the rest are empty,
/// ready for modules.
///
/// Lives here for the same reason as <see cref="ShipMaterialDef"/>: the client
/// must not need SharpGLTF.
/// </summary>
public sealed record ShipSocketDef(
    string Name, Matrix4x4 Transform, string Type, string Accepts,
    bool Builtin, bool Hidden = false,
    PartAnim? Anim = null, string? Emitter = null)
{
    /// <summary>
    /// Reads only the translation row (M41, M42, M43), so rotation and scale in the socket
    /// transform never shift this point. For example, a transform built by CreateTranslation(1, 2,
    /// 3) gives (1, 2, 3).
    /// </summary>
    public Vector3 Position => Transform.Translation;
}

/// <summary>
/// One emitted light as the ship glTF declares it. <paramref name="Material"/>
/// names the hull material behind it.
///
/// Lives here for the same reason as <see cref="ShipMaterialDef"/>: the
/// client must not need SharpGLTF.
/// </summary>
public sealed record ShipLight(
    string Material, Vector3 Centre, Vector3 BoundsMin, Vector3 BoundsMax,
    string? Socket = null, PartAnim? Anim = null);
