using So.Client;
using So.ClientCore;
using So.Contracts;

namespace So.Tests.Client;

public class CreatureArtTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, and Dispose removes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"so-creatures-{Guid.NewGuid():N}");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheBaselinesCreaturesAreResolvedDrawnByTheirStandInAndListedInThePicker()
    {
        // the stand-in art the baseline's species name, where the client's ship catalogue looks for it
        string dir = Path.Combine(_root, "base", "assets", "ships", "rock_small");
        Directory.CreateDirectory(dir);
        // An empty file is enough here for the catalogue to find the art by name.
        File.WriteAllBytes(Path.Combine(dir, "rock_small.glb"), []);
        var ships = new ShipCatalogue(Path.Combine(_root, "base"), Path.Combine(_root, "repo"), "ships");

        var maw = new FaunaInfo { Id = 1, Species = "lantern_maw", Kind = FaunaKindCode.Lure };
        Assert.Equal("rock_small", FaunaVisuals.ArtFor(ships, maw)?.Name);
        Assert.Equal("Lantern Maw", GameClient.FaunaName(maw));
        // An unknown species resolves to no art.
        Assert.Null(FaunaVisuals.ArtFor(ships, maw with { Species = "no_such_beast" }));

        var rows = CreaturePicker.Catalogue(art => art == "rock_small");
        Assert.Equal(["lantern_maw", "hollow_shoal", "hollow_moth", "unsated"], rows.Select(r => r.Species.Id));
        Assert.All(rows, r => Assert.EndsWith("stand-in", r.Detail));
    }
}
