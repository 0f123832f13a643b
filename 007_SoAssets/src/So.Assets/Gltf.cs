using System.Buffers.Binary;
using System.Numerics;

namespace So.Assets;

/// <summary>Converts glTF 2.0 into the in-memory asset pack. Images keep their encoded bytes, materials keep their base colour and
/// emissive factors, and every mesh primitive becomes a part carrying its node's world matrix, with position, normal and UV per
/// vertex.</summary>
public static class GltfImporter
{
    /// <summary>
    /// Reads the file through SharpGLTF. Textures and materials keep their logical order, so the
    /// indices stored in materials and parts refer into the pack's lists.
    /// </summary>
    public static ModelPack Import(string path)
    {
        var doc = SharpGLTF.Schema2.ModelRoot.Load(path);
        var pack = new ModelPack();
        foreach (var image in doc.LogicalImages)
        {
            // An unnamed image is called "image<index>", for example "image2".
            pack.Textures.Add(new PackTexture(image.Name ?? $"image{image.LogicalIndex}", image.Content.Content.ToArray()));
        }
        foreach (var material in doc.LogicalMaterials)
        {
            // Either channel may be absent. Base colour then falls back to opaque white, emissive
            // to black, and the texture index to -1.
            var baseColor = material.FindChannel("BaseColor");
            var emissive = material.FindChannel("Emissive");
            pack.Materials.Add(new PackMaterial(
                material.Name ?? "",
                baseColor?.Color ?? Vector4.One,
                emissive is { } e ? new Vector3(e.Color.X, e.Color.Y, e.Color.Z) : Vector3.Zero,
                baseColor?.Texture?.PrimaryImage?.LogicalIndex ?? -1));
        }

        // Visits every logical node, not a scene walk. WorldMatrix includes the parents, so parts
        // and sockets carry world transforms.
        foreach (var node in doc.LogicalNodes)
        {
            if (node.Mesh is null)
            {
                // A mesh-less node becomes a socket when its extras declare one; any other such node is structure only and
                // must never become geometry.
                string? extras = node.Extras?.ToJsonString();
                // A plain substring test on the raw extras JSON, so any extras text containing
                // "socket_type" makes a socket.
                if (extras is not null && extras.Contains("socket_type"))
                    pack.Sockets.Add(new PackSocket(node.Name ?? "", node.WorldMatrix, extras));
                continue;
            }
            foreach (var primitive in node.Mesh.Primitives)
            {
                var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array();
                // A primitive without positions yields no part.
                if (positions is null) continue;
                var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array();
                var uvs = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();   // nullable: some parts carry no UVs
                // Eight floats per vertex: position, normal, UV. For example, 100 vertices give
                // 800 floats.
                var vertices = new float[positions.Count * 8];
                for (int i = 0; i < positions.Count; i++)
                {
                    var p = positions[i];
                    // Missing normals default to straight up.
                    var n = normals is null ? Vector3.UnitY : normals[i];
                    // Missing UVs become zero; the part's UV flag records that they were absent.
                    var uv = uvs is null ? Vector2.Zero : uvs[i];
                    int o = i * 8;
                    vertices[o] = p.X; vertices[o + 1] = p.Y; vertices[o + 2] = p.Z;
                    vertices[o + 3] = n.X; vertices[o + 4] = n.Y; vertices[o + 5] = n.Z;
                    vertices[o + 6] = uv.X; vertices[o + 7] = uv.Y;
                }
                pack.Parts.Add(new PackPart(
                    node.Name ?? "",
                    node.WorldMatrix,
                    primitive.Material?.LogicalIndex ?? -1, uvs is not null, vertices, [.. primitive.GetIndices()]));
            }
        }
        return pack;
    }
}

/// <summary>A grid-indexed surface over the triangles of a hull's parts: barycentric height lookup inside triangles, nearest
/// horizontal edge outside them. Y is up.</summary>
public sealed class HullPlan
{
    /// <summary>
    /// The grid is 64 by 64 cells spanning the hull's X/Z bounds.
    /// </summary>
    private const int Bins = 64;
    private readonly float[] _triangles;                // nine floats per triangle: x,y,z per vertex
    private readonly List<int>[] _cells;
    private readonly float _x0, _z0, _cellX, _cellZ;
    public float Length { get; }

    public HullPlan(IEnumerable<ShipPart> parts)
    {
        var pts = new List<float>();
        foreach (var part in parts)
        {
            var v = part.Vertices; var idx = part.Indices;
            // Ship part vertices are twelve floats apart, with the position first. Indices are
            // taken as a triangle list, three vertices per triangle.
            for (int i = 0; i < idx.Length; i++) { int o = (int)idx[i] * 12; pts.Add(v[o]); pts.Add(v[o + 1]); pts.Add(v[o + 2]); }
        }
        _triangles = [.. pts];
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        // Steps one vertex (three floats) at a time to find the X/Z bounds.
        for (int i = 0; i + 2 < _triangles.Length; i += 3)
        {
            minX = MathF.Min(minX, _triangles[i]); maxX = MathF.Max(maxX, _triangles[i]);
            minZ = MathF.Min(minZ, _triangles[i + 2]); maxZ = MathF.Max(maxZ, _triangles[i + 2]);
        }
        // With no triangles the bounds collapse to the origin instead of staying at the float
        // extremes.
        if (_triangles.Length == 0) minX = minZ = maxX = maxZ = 0f;
        _x0 = minX; _z0 = minZ;
        // The 0.001 floor keeps cells non-zero for a flat or empty extent. A 32-unit span gives
        // 0.5-unit cells.
        _cellX = MathF.Max((maxX - minX) / Bins, 0.001f); _cellZ = MathF.Max((maxZ - minZ) / Bins, 0.001f);
        // The length is the Z extent.
        Length = maxZ - minZ;
        _cells = new List<int>[Bins * Bins];
        // A triangle is listed in every cell its X/Z bounding box touches, so a cell may list
        // triangles that do not cover all of it.
        for (int t = 0; t * 9 + 8 < _triangles.Length; t++)
        {
            int b = t * 9;
            int x0 = Cell(MathF.Min(_triangles[b], MathF.Min(_triangles[b + 3], _triangles[b + 6])), _x0, _cellX), x1 = Cell(MathF.Max(_triangles[b], MathF.Max(_triangles[b + 3], _triangles[b + 6])), _x0, _cellX);
            int z0 = Cell(MathF.Min(_triangles[b + 2], MathF.Min(_triangles[b + 5], _triangles[b + 8])), _z0, _cellZ), z1 = Cell(MathF.Max(_triangles[b + 2], MathF.Max(_triangles[b + 5], _triangles[b + 8])), _z0, _cellZ);
            for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
                (_cells[z * Bins + x] ??= []).Add(t);
        }
    }

    /// <summary>
    /// The clamp puts a point at the far edge into the last cell: with a span of 32 and cells of
    /// 0.5, the maximum gives 64, which clamps to 63.
    /// </summary>
    private static int Cell(float v, float origin, float size) => Math.Clamp((int)MathF.Floor((v - origin) / size), 0, Bins - 1);

    /// <summary>The hull's top Y above a horizontal point, or null outside the footprint. Barycentric coordinates wobble around
    /// shared edges, so the point counts as inside for any coordinate slightly below zero; overlapping triangles resolve to the
    /// highest surface.</summary>
    public float? TopAt(float x, float z)
    {
        // Points beyond the grid, allowing 1e-4 of slack, are outside the footprint.
        if (x < _x0 - 1e-4f || z < _z0 - 1e-4f || x > _x0 + _cellX * Bins + 1e-4f || z > _z0 + _cellZ * Bins + 1e-4f) return null;
        var cell = _cells[Cell(z, _z0, _cellZ) * Bins + Cell(x, _x0, _cellX)];
        // A cell no triangle's box touches has no surface.
        if (cell is null) return null;
        float top = float.NegativeInfinity;
        foreach (int tri in cell)
            if (Inside(tri * 9, x, z) is { } y) top = MathF.Max(top, y);
        return top > float.NegativeInfinity ? top : null;
    }

    private float? Inside(int o, float x, float z)
    {
        float ax = _triangles[o], ay = _triangles[o + 1], az = _triangles[o + 2], bx = _triangles[o + 3], by = _triangles[o + 4], bz = _triangles[o + 5], cx = _triangles[o + 6], cy = _triangles[o + 7], cz = _triangles[o + 8];
        float den = (bz - cz) * (ax - cx) + (cx - bx) * (az - cz);
        // Triangles with no X/Z area, such as vertical walls, never give a top.
        if (MathF.Abs(den) <= 1e-9f) return null;
        float wa = ((bz - cz) * (x - cx) + (cx - bx) * (z - cz)) / den;
        float wb = ((cz - az) * (x - cx) + (ax - cx) * (z - cz)) / den;
        float wc = 1f - wa - wb;
        if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f) return null;
        // The height is interpolated from the three vertex heights.
        return wa * ay + wb * by + wc * cy;
    }

    /// <summary>The surface's height and horizontal distance under a point, falling back to the nearest triangle edge when no
    /// triangle covers it.</summary>
    public (float y, float distance, Vector2 at) SurfaceAt(float x, float z)
    {
        // A covered point lies on the surface at distance zero.
        if (TopAt(x, z) is { } y) return (y, 0f, new Vector2(x, z));
        float nearest = float.PositiveInfinity, nearestY = 0f;
        Vector2 nearestAt = new(x, z);
        void Edge(int p, int q)
        {
            float ax = _triangles[p], ay = _triangles[p + 1], az = _triangles[p + 2], bx = _triangles[q] - ax, by = _triangles[q + 1] - ay, bz = _triangles[q + 2] - az;
            float len = bx * bx + bz * bz;
            // The projection is clamped onto the segment. A zero-length edge measures from its
            // start point.
            float t = len > 1e-12f ? Math.Clamp(((x - ax) * bx + (z - az) * bz) / len, 0f, 1f) : 0f;
            float ex = ax + t * bx, ez = az + t * bz, ey = ay + t * by;
            var d = MathF.Sqrt((ex - x) * (ex - x) + (ez - z) * (ez - z));
            // At an equal horizontal distance the higher edge is the surface, like TopAt's highest overlap above, so the result
            // never depends on the order the edges are scanned.
            if (d < nearest || (d == nearest && ey > nearestY)) { nearest = d; nearestY = ey; nearestAt = new Vector2(ex, ez); }
        }
        // Scans every triangle's three edges without the grid, so the cost grows with the triangle
        // count.
        for (int t = 0; t + 8 < _triangles.Length; t += 9) { Edge(t, t + 3); Edge(t + 3, t + 6); Edge(t + 6, t); }
        // With no triangles at all, the point itself comes back at height zero.
        return nearest != float.PositiveInfinity ? (nearestY, nearest, nearestAt) : (0f, 0f, new Vector2(x, z));
    }
}
