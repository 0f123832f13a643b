using System.Numerics;
using System.Text.Json.Nodes;
using So.Assets;

namespace So.Tests.Assets;

public sealed class ShipImporterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("so-assets-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AShipNamedByTheRuleImportsAndABadlyNamedOneIsRefused()
    {
        // The rule reads as class, two-digit number, part: frigate, 2, hull.
        var path = Path.Combine(_dir, "frigate_02_hull.glb");
        GlbWriter.Quad(ShipTextures.PlaceholderPng,
            ("socket_gun", JsonNode.Parse("""{"socket_type":"weapon_s","builtin":false}""")),
            ("barrel_muzzle", null),
            ("nameplate.001", JsonNode.Parse("""{"size":[3,1]}"""))).SaveGLB(path);

        Assert.Equal(("frigate", 2, "hull"), ShipImporter.ParseName(path));
        // Capitals and a hyphen break the rule.
        Assert.Null(ShipImporter.ParseName(Path.Combine(_dir, "Frigate-Hull.glb")));
        // A one-digit number is refused; it must be two digits.
        Assert.Null(ShipImporter.ParseName("frigate_2_hull"));

        var ship = ShipImporter.Import(path);

        var part = Assert.Single(ship.Parts);
        Assert.Equal(4, part.VertexCount);
        Assert.Equal(2, ship.TriangleCount);
        // The quad's corner (-1, 0, -1) plus the node's (0, 2, 0).
        Assert.Equal(new Vector3(-1, 2, -1), part.BoundsMin);   // the node's move is baked into the vertices
        Assert.Equal("M_Hull", ship.Materials[part.Material].Name);
        Assert.Equal(0, ship.Materials[part.Material].AlbedoImage);
        Assert.Equal(ShipTextures.PlaceholderPng, Assert.Single(ship.Images).Encoded);

        var socket = Assert.Single(ship.Sockets);
        Assert.Equal(("socket_gun", "weapon_s", false), (socket.Name, socket.Type, socket.Builtin));
        // An empty ending in muzzle becomes a numbered marker; the rest of its name is dropped.
        Assert.Equal("muzzle_1", Assert.Single(ship.Markers).Name);
        var decal = Assert.Single(ship.DecalEmpties);
        // The .001 suffix is dropped from the slot; extras size [3,1] gives width and height.
        Assert.Equal(("nameplate", 3f, 1f), (decal.Slot, decal.Width, decal.Height));
    }

    [Fact]
    public void ACraftModelTakesNoSocketsFromItsFile()
    {
        // A craft file name is checked against the catalog, so the baseline must be in place.
        using var _ = So.Catalog.CatalogSet.Use(CraftNamesTests.Baseline());
        var path = Path.Combine(_dir, "craft_03_sol_mining_drone.glb");
        GlbWriter.Quad(ShipTextures.PlaceholderPng,
            ("socket_gun", JsonNode.Parse("""{"socket_type":"weapon_s"}"""))).SaveGLB(path);

        var craft = ShipImporter.Import(path);

        Assert.Single(craft.Parts);
        // The socket empty is in the file but is not taken.
        Assert.Empty(craft.Sockets);
    }
}
