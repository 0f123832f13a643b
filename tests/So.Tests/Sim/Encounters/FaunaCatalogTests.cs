#if SO_SIM_ENCOUNTERS // FaunaCatalog is out of So.Sim's build until the history and encounter catalogs compile (see README)
using So.Sim.Creatures;

namespace So.Tests.Sim.Encounters;

public class FaunaCatalogTests
{
    const string Husk = """
        { "id": "drift_husk", "name": "Drift Husk", "kind": "Husk", "model": "fauna_01_drift_husk", "standIn": "rock_small",
          "size": [10, 20], "count": [1, 2], "health": 120, "senseBy": "None", "share": 0.005,
          "weights": { "near": 0, "middle": 1, "deep": 2, "graveyard": 0 },
          "reward": { "good": "bio.husk_shell", "tonnes": 2, "chance": 0.5 } }
        """;

    [Fact]
    public void FaunaLoadFromTheirCatalogFile()
    {
        var all = FaunaCatalog.Parse($$"""{ "species": [ {{Husk}} ] }""");
        var husk = Assert.Single(all);
        Assert.Equal(FaunaKind.Husk, husk.Kind);
        Assert.Equal([1, 2], husk.Count);
        Assert.Equal("bio.husk_shell", husk.Reward.Good);
        Assert.Equal(FaunaAnchor.Empty, husk.Anchor);
    }

    [Fact]
    public void BrokenSpeciesAreRefusedWithTheRuleTheyBreak()
    {
        var lure = Husk.Replace("\"drift_husk\"", "\"lamp\"").Replace("\"Husk\"", "\"Lure\"")
            .Replace("\"senseBy\": \"None\"", "\"senseBy\": \"Heat\", \"sense\": 800, \"lureOffset\": 0");
        var ex = Assert.Throws<FormatException>(() => FaunaCatalog.Parse($$"""{ "species": [ {{Husk}}, {{lure}} ] }"""));
        Assert.Contains("lamp: a lure needs its lamp's offset", ex.Message);
        Assert.DoesNotContain("drift_husk", ex.Message);

        var twice = Assert.Throws<FormatException>(() => FaunaCatalog.Parse($$"""{ "species": [ {{Husk}}, {{Husk}} ] }"""));
        Assert.Contains("drift_husk: needs a unique id", twice.Message);
    }
}
#endif
