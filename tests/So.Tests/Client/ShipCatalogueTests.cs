using So.Client;
using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Tests.Client;

public class ShipCatalogueTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder under temp, so parallel tests and leftovers from a failed run
    /// never share art files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"so-ships-{Guid.NewGuid():N}");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Only file names matter to the catalogue here, so every .glb is written empty: one for the
    /// base model, then one per level name.
    /// </summary>
    private void Art(string name, params string[] levels)
    {
        string dir = Path.Combine(_root, "base", "assets", "ships", name);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, name + ".glb"), []);
        foreach (var level in levels) File.WriteAllBytes(Path.Combine(dir, $"{name}_{level}.glb"), []);
    }

    [Fact]
    public void FindsEachHullTheCatalogNames()
    {
        // Hulls whose Model is empty have no art, so they are left out of both the folder set-up
        // and the check.
        var models = HullCatalog.Specs.Where(s => s.Model.Length > 0).ToList();
        foreach (var art in models.Select(s => s.Model).Concat(ShipCatalogue.HullArt.Values).Distinct()) Art(art);
        // Nothing is written under the repo folder, so every ship found has to come from base.
        var ships = new ShipCatalogue(Path.Combine(_root, "base"), Path.Combine(_root, "repo"), "ships");

        Assert.NotEmpty(models);
        foreach (var spec in models) Assert.Equal(spec.Model, ships.Named(spec.Id)?.Name);
        foreach (var (hull, art) in ShipCatalogue.HullArt) Assert.Equal(art, ships.Named(hull)?.Name);
    }

    [Fact]
    public void ReadsAFolderAsPeopleNumberRoleWithItsLevelsInOrder()
    {
        // The levels are given out of order, and lod3 is left out so that lod4 sits past a gap.
        Art("sol_10_frigate", "lod2", "lod1", "lod4");
        var ship = new ShipCatalogue(Path.Combine(_root, "base"), Path.Combine(_root, "repo"), "ships").ByName("sol_10_frigate")!;

        Assert.Equal(("sol", 10, "frigate"), (ship.Faction, ship.Number, ship.Role));
        // lod4 is past a gap: the levels stop at the first missing one.
        Assert.Equal(["sol_10_frigate.glb", "sol_10_frigate_lod1.glb", "sol_10_frigate_lod2.glb"], ship.LodPaths.Select(Path.GetFileName));
    }
}

public class TabLayoutTests
{
    [Fact]
    public void PlacesEachShownSkillInItsColumnAndOrdersThemColumnThenBandThenRow()
    {
        var skills = new SkillSet();
        string tab = skills.Catalog.Trees[0].Id;
        var layout = new SkillsPanel().LayoutOf(skills, tab);

        var shown = skills.Catalog.InTree(tab).Where(s => !s.Retired && skills.Shown(s)).ToList();
        Assert.Equal(shown.Select(s => s.Id).Order(), layout.Pos.Keys.Order());
        foreach (var s in shown) Assert.Equal(SkillsPanel.ColumnOf(s), layout.Pos[s.Id].Col);
        Assert.Equal(layout.Pos.Count, layout.Pos.Values.Distinct().Count());
        var expected = layout.Pos.OrderBy(p => p.Value.Col).ThenBy(p => p.Value.Lane).ThenBy(p => p.Value.Sub).Select(p => p.Key);
        Assert.Equal(expected, layout.Order);
        Assert.All(layout.Lanes, l => Assert.True(l.Rows >= 1));
    }
}
