/*
 * Import builds a ShipAsset from a GLB file in passes. It reads images, then materials from the
 * raw JSON chunk, then part animations from node extras, and finally walks the nodes once.
 * Mesh-less nodes become sockets, markers or decal empties; mesh nodes become parts and lights.
 * ImportCtx carries the node-to-animation map and the craft flag into SocketKind, SocketOf and
 * AnimOf, so both must be set before the node pass reads them.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using SharpGLTF.Validation;

namespace So.Assets;

public static partial class ShipImporter
{
    /// <summary>
    /// State the import's node helpers share.
    /// </summary>
    private struct ImportCtx
    {
        /// <summary>
        /// Keyed by the glTF node that carries the animation; filled completely before any socket,
        /// marker or part lookup walks ancestors through it.
        /// </summary>
        public Dictionary<SharpGLTF.Schema2.Node, PartAnim> anims;
        /// <summary>Whether the file name parses as a craft asset; craft take
        /// no sockets from the file.</summary>
        public bool craft;
    }

    /// <summary>Import a GLB file from disk.</summary>
    public static ShipAsset Import(string path)
    {
        ImportCtx ctx = default;
        var bytes = File.ReadAllBytes(path);
        // The bytes are kept in an array because GlbJson parses the JSON chunk a second time from
        // the same buffer.
        var model = ModelRoot.ReadGLB(new MemoryStream(bytes, false), new ReadSettings { Validation = ValidationMode.Skip });
        var asset = new ShipAsset();

        // Images keep their bytes and name, or their index when nameless.
        foreach (var image in model.LogicalImages)
            asset.Images.Add(new ShipImage(
                image.Name ?? $"image{image.LogicalIndex}",
                image.Content.Content.ToArray()));
        // Materials are appended in JSON array order, so asset.Materials[i] is the material that
        // primitive.Material.LogicalIndex i names later on.
        ReadMaterials(GlbJson(bytes), asset);

        // Part animations come from node extras; each links to its nearest
        // animated ancestor.
        ctx.anims = new Dictionary<SharpGLTF.Schema2.Node, PartAnim>();
        // Computed once over every node's extras, then handed to each FromExtras call below.
        var radians = PartAnim.FlatPhasesInRadians(
            model.LogicalNodes.Select(n => n.Extras));
        foreach (var node in model.LogicalNodes)
        {
            var anim = PartAnim.FromExtras(
                node.Name ?? "", node.Extras,
                node.WorldMatrix, radians,
                node.VisualParent?.WorldMatrix.Translation ?? Vector3.Zero);
            if (anim != null) ctx.anims[node] = anim;
        }
        foreach (var (node, part) in ctx.anims)
        {
            // The walk starts at the parent, so a part never links to itself, and the first
            // animated ancestor wins; parts with none leave Parent untouched.
            for (var p = node.VisualParent; p != null; p = p.VisualParent)
                if (ctx.anims.TryGetValue(p, out var up)) { part.Parent = up; break; }
            asset.Anims.Add(part);
        }

        var craft = CraftNames.Parse(path);
        // True only when Parse yields a tuple whose third item is false; a null result leaves
        // craft false. When it is true, SocketKind returns null everywhere, so no sockets are read
        // and no part gets a socket.
        ctx.craft = craft is { Item3: false };
        foreach (var node in model.LogicalNodes)
        {
            if (node.Mesh == null)
            {
                if (SocketKind(node, ref ctx) is { } kind &&
                    (node.Extras as JsonObject) is { } extras)
                {
                    var anim = (PartAnim?)null;
                    // Only ancestors are searched, not the socket node itself; the loop ends at
                    // the first animated one.
                    for (var p = node.VisualParent; p != null && anim == null; p = p.VisualParent)
                        ctx.anims.TryGetValue(p, out anim);
                    asset.Sockets.Add(new ShipSocketDef(
                        node.Name ?? "", Unscaled(node.WorldMatrix),
                        kind.ToString()!,
                        extras["accepts"]?.ToString() ?? "",
                        IsEngineSocket(kind.ToString()!)
                            || ((extras["builtin"]?.GetValue<bool>())
                                ?? extras["socket_type"] == null),
                        extras["module_hidden"] is JsonValue hid && hid.TryGetValue(out bool h) && h,
                        anim,
                        extras["emitter"] is JsonValue em && em.TryGetValue(out string? emitter) && emitter.Length > 0
                            ? emitter : null));
                }
                else if (MarkerName(node.Name ?? "") is { } markerName)
                {
                    float radius = 0f;
                    PartAnim? anim = null;
                    for (var p = node.VisualParent; p != null && anim == null; p = p.VisualParent)
                        ctx.anims.TryGetValue(p, out anim);
                    // Radius stays 0 unless the extras hold a numeric radius.
                    if (node.Extras is JsonObject m &&
                        m["radius"] is JsonValue rv && rv.TryGetValue(out double r)) radius = (float)r;
                    asset.Markers.Add(new ShipMarker(
                        markerName, node.WorldMatrix,
                        SocketOf(node, ref ctx)!, anim, radius));
                }
                // Empties named for a decal slot become decal slabs.
                else if (DecalPlacer.EmptySlot(node.Name ?? "") is { } slot)
                {
                    asset.DecalEmpties.Add(DecalEmptyOf(slot, node.WorldMatrix, node.Extras as JsonObject));
                }
                // Mesh-less nodes never produce parts, whichever branch they took.
                continue;
            }

            // If several meshes sit under one socket, the last module_type read wins.
            var socket = SocketOf(node, ref ctx);
            if (socket != null && node.Extras is JsonObject meta &&
                meta["module_type"] is JsonNode type)
                asset.ModuleTypes[socket] = type.ToString();

            var world = node.WorldMatrix;
            foreach (var primitive in node.Mesh.Primitives)
            {
                var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array();
                // Only triangle lists go on, so the index steps of three below line up with faces.
                if (positions is null || primitive.DrawPrimitiveType != PrimitiveType.TRIANGLES)
                    continue;
                var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array();
                var texcoords = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                var tangents = primitive.GetVertexAccessor("TANGENT")?.AsVector4Array();
                var indices = primitive.GetIndices().Select(i => (uint)i).ToArray();
                // Mirroring (negative scale) flips every face; fix winding to match normals.
                if (world.GetDeterminant() < 0)
                    for (var i = 0; i + 2 < indices.Length; i += 3)
                        (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
                var n = positions.Count;
                var p = new Vector3[n];
                var nm = new Vector3[n];
                var uv = new Vector2[n];
                for (var i = 0; i < n; i++)
                {
                    p[i] = Vector3.Transform(positions[i], world);
                    nm[i] = Vector3.Normalize(Vector3.TransformNormal(
                        normals == null ? Vector3.UnitY : normals[i], world));
                    uv[i] = texcoords == null ? Vector2.Zero : texcoords[i];
                }
                // Files without tangents get computed ones.
                Vector4[] tan;
                if (tangents != null)
                {
                    tan = new Vector4[n];
                    for (var i = 0; i < n; i++)
                    {
                        var t = Vector3.Normalize(Vector3.TransformNormal(
                            new Vector3(tangents[i].X, tangents[i].Y, tangents[i].Z), world));
                        // W flips when exactly one of the source handedness and the mirroring is
                        // negative; a W of -1 under a mirrored transform becomes +1.
                        tan[i] = new Vector4(t, (tangents[i].W < 0) != (world.GetDeterminant() < 0) ? -1f : 1f);
                    }
                }
                else
                {
                    // Works on world-space positions and normals and on the already re-wound
                    // indices.
                    tan = Tangents(p, nm, uv, indices);
                }
                // Interleaved, 12 floats per vertex: position 0–2, normal 3–5, UV 6–7, tangent
                // 8–11. Scale and EmitterPoint rely on this stride.
                var v = new float[n * 12];
                // An empty primitive leaves these at the extremes, which is why zero bounds
                // replace them below.
                var (min, max) = (new Vector3(float.MaxValue), new Vector3(float.MinValue));
                for (var i = 0; i < n; i++)
                {
                    var o = i * 12;
                    (v[o], v[o + 1], v[o + 2]) = (p[i].X, p[i].Y, p[i].Z);
                    (v[o + 3], v[o + 4], v[o + 5]) = (nm[i].X, nm[i].Y, nm[i].Z);
                    (v[o + 6], v[o + 7]) = (uv[i].X, uv[i].Y);
                    (v[o + 8], v[o + 9], v[o + 10], v[o + 11]) =
                        (tan[i].X, tan[i].Y, tan[i].Z, tan[i].W);
                    min = Vector3.Min(min, p[i]);
                    max = Vector3.Max(max, p[i]);
                }
                var material = primitive.Material?.LogicalIndex ?? -1;
                // AnimOf checks the node itself before its ancestors, unlike the socket and marker
                // lookups.
                asset.Parts.Add(new ShipPart(material, v, indices, n > 0 ? min : Vector3.Zero, n > 0 ? max : Vector3.Zero, AnimOf(node, ref ctx), SocketOf(node, ref ctx), StageOf(node.Name)));
                // Each connected island of a light material becomes a light.
                var slot = material >= 0 && material < asset.Materials.Count
                    ? asset.Materials[material].Name : "";
                // Islands are found in world space, so separate lamps inside one primitive each
                // become a light, ordered by mean X, then mean Z.
                if (LightMaterials.Contains(slot))
                    foreach (var (centre, ilMin, ilMax) in Islands(p, indices))
                        asset.Lights.Add(new ShipLight(slot, centre, ilMin, ilMax, SocketOf(node, ref ctx), AnimOf(node, ref ctx)));
            }
        }
        return asset;
    }
}
