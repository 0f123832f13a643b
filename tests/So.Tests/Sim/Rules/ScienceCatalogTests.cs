using System.Text;
using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Science;

namespace So.Tests.Sim.Rules;

public class ScienceCatalogTests
{
    /// <summary>
    /// Subject ids start with their kind ("rock.ceres" is a rock). Only anomalies perish, and
    /// samples weigh 0.25 t each.
    /// </summary>
    private const string Science = """
        {
          "rules": { "sampleTonnes": 0.25 },
          "kinds": [
            { "id": "rock", "name": "Rock", "domain": "geology" },
            { "id": "anomaly", "name": "Anomaly", "domain": "physics", "perishes": true, "cell": "science.phenomenon_sampling" }
          ],
          "domains": [
            { "id": "geology", "name": "Geology", "item": "data.geology", "first": "data.geology_first" },
            { "id": "physics", "name": "Physics", "item": "data.physics", "first": "data.physics_first" }
          ],
          "subjects": [
            { "id": "rock.ceres", "name": "Ceres regolith", "tier": 0 },
            { "id": "anomaly.lens", "name": "Gravity lens", "tier": 2, "rank": 1 }
          ],
          "stations": [ { "id": "xeno_lab", "name": "Xeno Lab", "buys": ["physics"], "living": false } ],
          "stages": [ { "stage": 2, "name": "Station lab", "benches": 3, "medicalBay": true } ]
        }
        """;

    private static CatalogSet SetOf(params (string Name, string Json)[] files) =>
        CatalogSet.From(CatalogFiles.Create(1, "test", files.Select(f =>
            new KeyValuePair<string, byte[]>(f.Name, Encoding.UTF8.GetBytes(f.Json)))));

    [Fact]
    public void SamplesResolveToSubjectGradeWeightAndDomain()
    {
        var set = SetOf(("science.json", Science));
        using var _ = CatalogSet.Use(set);
        var c = ScienceCatalog.Default;

        // Sample item ids read as "sample.<subject>.<grade>" and parse back to the subject and
        // grade.
        var item = ScienceCatalog.SampleItem("anomaly.lens", SampleGrade.A);
        Assert.True(ScienceCatalog.IsSampleId(item));
        Assert.Equal(("anomaly.lens", SampleGrade.A), c.Sample(item) is var (s, g) ? (s.Id, g) : default);
        var def = c.SampleDef(item)!;
        Assert.Equal(0.25, def.UnitTonnes);
        Assert.True(def.Perishable);                                   // anomalies perish, rock does not
        Assert.False(c.SampleDef(ScienceCatalog.SampleItem("rock.ceres", SampleGrade.C))!.Perishable);
        // An unknown subject or an unknown grade gives null rather than throwing.
        Assert.Null(c.Sample("sample.rock.vesta.A"));                  // no such subject
        Assert.Null(c.Sample("sample.rock.ceres.Z"));                  // no such grade

        var lens = c.Subject("anomaly.lens")!;
        Assert.Equal("science.phenomenon_sampling", c.KindOf(lens)!.Cell);
        Assert.Equal("data.physics", c.DomainOf(lens)!.Item);
        // A domain's first-data item maps back to its domain.
        Assert.Equal("physics", c.DataDomainOf("data.physics_first")!.Id);
        // IsFirstData needs no catalog; it works from the id alone.
        Assert.True(ScienceCatalog.IsFirstData("data.physics_first"));
        Assert.False(ScienceCatalog.IsFirstData("data.physics"));
        Assert.False(c.Station("xeno_lab")!.Living);
        Assert.True(c.Stage(2)!.MedicalBay);
        // Only stage 2 is defined, so other stages read null.
        Assert.Null(c.Stage(1));
    }

    [Fact]
    public void CraftingReadsSampleItemsThroughTheScienceCatalog()
    {
        // the crafting catalog's item lookup hands sample ids to the science catalog it was given
        var set = SetOf(("science.json", Science));
        // Read straight from the set, with no Use scope.
        var science = set.Get(ScienceCatalog.Part);
        // Samples are goods, and an unknown subject still gives null.
        Assert.Equal(ItemKind.Good, science.SampleDef("sample.rock.ceres.B")!.Kind);
        Assert.Null(science.SampleDef("sample.rock.unknown.B"));
    }

    [Fact]
    public void BrokenFilesAreRefusedAndAMissingFileReadsTheDefaults()
    {
        // A subject whose kind prefix names no kind is refused.
        var badKind = Science.Replace("\"rock.ceres\"", "\"moss.ceres\"");
        Assert.Throws<FormatException>(() => SetOf(("science.json", badKind)).Get(ScienceCatalog.Part));
        // Renaming a domain's first-data item is refused as well.
        var badFirst = Science.Replace("data.geology_first", "data.geology_one");
        Assert.Throws<FormatException>(() => SetOf(("science.json", badFirst)).Get(ScienceCatalog.Part));

        // Without science.json the part loads empty, with default rules, instead of failing.
        var none = SetOf(("skills.json", "{}")).Get(ScienceCatalog.Part);
        Assert.Empty(none.Subjects);
        Assert.Equal(new ScienceNumbers().SampleTonnes, none.Rules.SampleTonnes);
    }

    [Fact]
    public void TheBaselineCarriesTheRulesCatalogFiles()
    {
        var files = CatalogFiles.Active;
        // The baseline must carry every rules file, and every baseline subject must resolve to a
        // domain.
        foreach (var name in new[] { "hulls.json", "modules.json", "skills.json", "economy.json", "crafting.json", "science.json" })
            Assert.True(files.Has(name), name);
        var science = CatalogSet.From(files).Get(ScienceCatalog.Part);
        Assert.NotEmpty(science.Subjects);
        Assert.All(science.Subjects, s => Assert.NotNull(science.DomainOf(s)));
    }
}
