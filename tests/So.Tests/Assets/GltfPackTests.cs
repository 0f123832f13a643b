using System.Numerics;
using System.Text.Json.Nodes;
using So.Assets;

namespace So.Tests.Assets;

public sealed class GltfPackTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("so-assets-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AGlbImportsIntoAPackThatComesBackEqualThroughThePackFormat()
    {
        var path = Path.Combine(_dir, "quad.glb");
        GlbWriter.Quad(ShipTextures.PlaceholderPng,
            ("socket_gun", JsonNode.Parse("""{"socket_type":"weapon_s"}""")),
            ("frame", null)).SaveGLB(path);

        var pack = GltfImporter.Import(path);
        // Set after import, so the round trip below shows metadata survives the pack format.
        pack.Metadata["source"] = "quad.glb";

        Assert.Single(pack.Parts);
        var part = pack.Parts[0];
        Assert.Equal(4, part.VertexCount);
        Assert.Equal(2, part.TriangleCount);
        Assert.True(part.HasUv);
        // This import keeps the node's move on the part; ShipImporter bakes it into the vertices
        // instead.
        Assert.Equal(new Vector3(0, 2, 0), part.Transform.Translation);
        Assert.Equal(0, pack.Materials[part.Material].BaseColorTexture);
        Assert.Equal(ShipTextures.PlaceholderPng, pack.Textures[0].EncodedImage);
        // Only the empty whose extras declare a socket becomes one.
        Assert.Equal("socket_gun", Assert.Single(pack.Sockets).Name);

        var packPath = Path.Combine(_dir, "quad.pack");
        using (var file = File.Create(packPath)) PackFormat.Write(file, pack);
        var back = PackFormat.Read(packPath);

        // Byte equality is the full check; the lines after it only say which section differs.
        Assert.Equal(PackFormat.ToBytes(pack), PackFormat.ToBytes(back));
        Assert.Equal(part.Vertices, back.Parts[0].Vertices);
        Assert.Equal(part.Indices, back.Parts[0].Indices);
        Assert.Equal(pack.Materials, back.Materials);
        Assert.Equal("quad.glb", back.Metadata["source"]);
    }

    [Fact]
    public void ACompactPartComesBackWithinItsQuantisationAndBrokenPacksAreRefused()
    {
        var pack = new ModelPack();
        pack.Materials.Add(new PackMaterial("m", Vector4.One, Vector3.Zero, -1));
        // Eight floats per vertex, three vertices: position xyz, normal xyz, then uv.
        float[] vertices = [-2, 0, 1, 0, 0, 1, 0.25f, 0.5f, 3, 1, -1, 0, 1, 0, 1, 0, 0, 4, 2, 0, -1, 0, 1, 1];
        pack.Parts.Add(new PackPart("p", Matrix4x4.Identity, 0, true, vertices, [0, 1, 2]) { Encoding = PartEncoding.Compact });

        var back = PackFormat.Read(new MemoryStream(PackFormat.ToBytes(pack)));
        Assert.Equal(PartEncoding.Compact, back.Parts[0].Encoding);
        Assert.Equal([0u, 1u, 2u], back.Parts[0].Indices);
        // Compact encoding is lossy, so each value is compared only to within 0.01.
        for (var i = 0; i < vertices.Length; i++)
            Assert.Equal(vertices[i], back.Parts[0].Vertices[i], 0.01f);

        var wrongMagic = PackFormat.ToBytes(pack);
        // A changed first byte is enough for the magic check to refuse the file.
        wrongMagic[0] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => PackFormat.Read(new MemoryStream(wrongMagic)));

        // Writing does not check this; reading must, because the pack holds no textures.
        pack.Materials[0] = pack.Materials[0] with { BaseColorTexture = 0 };   // no texture 0
        Assert.Throws<InvalidDataException>(() => PackFormat.Read(new MemoryStream(PackFormat.ToBytes(pack))));
    }
}
