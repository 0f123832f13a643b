using System.Numerics;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;

namespace So.Tests.Assets;

/// <summary>Writes the small GLB files the import tests read, through SharpGLTF.Core's schema API.</summary>
internal static class GlbWriter
{
    /// <summary>One textured quad on a moved node, a socket empty beside it, and a plain structure node.</summary>
    public static ModelRoot Quad(byte[] png, params (string Name, JsonNode? Extras)[] empties)
    {
        var model = ModelRoot.CreateModel();
        var image = model.CreateImage("hull_albedo");
        // The PNG bytes are embedded in the GLB, so the tests can compare them byte for byte after
        // import.
        image.Content = new SharpGLTF.Memory.MemoryImage(png);
        var material = model.CreateMaterial("M_Hull");
        material.InitializePBRMetallicRoughness();
        // Texture coordinate set 0 is the TEXCOORD_0 accessor written below.
        material.FindChannel("BaseColor")!.Value.SetTexture(0, image);

        // A 2x2 quad in the XZ plane; every normal points up, +Y.
        Vector3[] positions = [new(-1, 0, -1), new(1, 0, -1), new(1, 0, 1), new(-1, 0, 1)];
        Vector3[] normals = [Vector3.UnitY, Vector3.UnitY, Vector3.UnitY, Vector3.UnitY];
        Vector2[] uvs = [new(0, 0), new(1, 0), new(1, 1), new(0, 1)];
        // Both triangles wind counter-clockwise seen from +Y, so their front faces agree with the
        // normals: (1,0,1)-(-1,0,-1) crossed with (1,0,-1)-(-1,0,-1) gives (0,4,0).
        int[] indices = [0, 2, 1, 0, 3, 2];

        var mesh = model.CreateMesh("quad");
        var primitive = mesh.CreatePrimitive();
        primitive.SetVertexAccessor("POSITION", Accessor(model, positions, DimensionType.VEC3));
        primitive.SetVertexAccessor("NORMAL", Accessor(model, normals, DimensionType.VEC3));
        primitive.SetVertexAccessor("TEXCOORD_0", Accessor(model, uvs, DimensionType.VEC2));
        // Four bytes per index, the size UNSIGNED_INT below reads.
        var view = model.UseBufferView(indices.SelectMany(BitConverter.GetBytes).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
        var index = model.CreateAccessor();
        index.SetIndexData(view, 0, indices.Length, IndexEncodingType.UNSIGNED_INT);
        primitive.SetIndexAccessor(index);
        primitive.Material = material;

        var scene = model.UseScene(0);
        var hull = scene.CreateNode("hull");
        hull.Mesh = mesh;
        // The importer tests expect exactly this move of (0, 2, 0).
        hull.LocalTransform = Matrix4x4.CreateTranslation(0, 2, 0);
        foreach (var (name, extras) in empties)
        {
            var node = scene.CreateNode(name);
            // Empties carry no mesh; their move keeps them clear of the quad.
            node.LocalTransform = Matrix4x4.CreateTranslation(3, 0, 0);
            // Null extras leave the node with nothing the importer could read as a socket.
            node.Extras = extras;
        }
        return model;
    }

    private static SharpGLTF.Schema2.Accessor Accessor<T>(ModelRoot model, T[] values, DimensionType dimensions) where T : unmanaged
    {
        // Raw float layout: a Vector3 is 12 bytes and a Vector2 8, which is what VEC3 or VEC2 of
        // FLOAT reads.
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
        var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER);
        var accessor = model.CreateAccessor();
        accessor.SetVertexData(view, 0, values.Length, dimensions, EncodingType.FLOAT, false);
        return accessor;
    }
}
