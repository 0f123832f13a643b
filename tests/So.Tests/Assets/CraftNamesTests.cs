using So.Assets;
using So.Catalog;

namespace So.Tests.Assets;

public sealed class CraftNamesTests
{
    /// <summary>The baseline catalog this build ships, with its craft_art.json.</summary>
    internal static CatalogSet Baseline() => CatalogSet.From(CatalogFiles.Active);

    [Fact]
    public void CraftNamesAnswerFromTheShippedVocabulary()
    {
        // CraftNames answers from the catalog in use, so the baseline is put in place for this
        // test's length and let go when the handle is disposed.
        using var _ = CatalogSet.Use(Baseline());

        // The number is the one in the craft_03 names below.
        Assert.Equal(3, CraftNames.ForCraft("core:craft/mining_drone")!.Number);
        // A human people falls back to Sol's names and the old name; the ladder runs down to smaller types.
        Assert.Equal(["craft_06_sol_mining_drone_l", "craft_05_sol_mining_drone_m", "craft_03_sol_mining_drone", "craft_03_mining_drone"],
            CraftNames.Candidates("core:craft/mining_drone_l", "sol_rebel"));
        // The ai people gets only its own name: no Sol fallback, no legacy name.
        Assert.Equal(["craft_02_ai_combat_drone"], CraftNames.Candidates("core:craft/combat_drone", "ai"));
        // A type the catalog lacks yields no names rather than a guess.
        Assert.Empty(CraftNames.Candidates("core:craft/unknown", "sol"));
    }

    [Fact]
    public void ArtNamesParseCanonicalAndLegacyAndRefuseTheRest()
    {
        using var _ = CatalogSet.Use(Baseline());

        // The folder and the _lod1 suffix are dropped; a name with a people is not legacy.
        Assert.Equal(("organic", "salvage_drone_m", false), Parsed("ships/craft_07_organic_salvage_drone_m_lod1.glb"));
        // A legacy name carries no people and reads as Sol's.
        Assert.Equal(("sol", "interceptor", true), Parsed("craft_01_interceptor.glb"));
        Assert.Null(CraftNames.Parse("craft_01_martian_interceptor"));   // no such people
        Assert.Null(CraftNames.Parse("craft_02_sol_interceptor"));       // the number is another type's
        // The number comes from the catalog: salvage_drone is 04, while salvage_drone_m is 07.
        Assert.Equal("craft_04_ai_salvage_drone", CraftNames.FromDelivery("ai_craft_salvage_drone"));
    }

    /// <summary>
    /// Flattens the parsed type to its Type string so the tuple compares by value.
    /// </summary>
    private static (string, string, bool)? Parsed(string name) =>
        CraftNames.Parse(name) is var (people, type, legacy) ? (people, type.Type, legacy) : null;
}
