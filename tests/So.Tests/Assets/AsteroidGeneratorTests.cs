using So.Assets.Procedural;

namespace So.Tests.Assets;

public sealed class AsteroidGeneratorTests
{
    [Fact]
    public void TheSameSeedBuildsTheSameMesh()
    {
        // Same seed and settings twice, so any difference in richness, level hashes or vertices
        // means Build depends on more than its arguments.
        var a = AsteroidGenerator.Build(4242, RockMineral.NickelIron, finest: 3, lods: 2);
        var b = AsteroidGenerator.Build(4242, RockMineral.NickelIron, finest: 3, lods: 2);

        // With no archetype given, Build must use the one ArchetypeFor picks for the seed.
        Assert.Equal(AsteroidGenerator.ArchetypeFor(4242), a.Archetype);
        Assert.Equal(a.Richness, b.Richness);
        Assert.Equal(a.Lods.Select(l => l.Hash()), b.Lods.Select(l => l.Hash()));
        Assert.Equal(a.Lods[0].Vertices, b.Lods[0].Vertices);
    }

    [Fact]
    public void AnotherSeedAnotherRockAndEveryLevelStaysInsideTheRadiusCap()
    {
        // The archetype is fixed, so the two rocks differ only by seed.
        var a = AsteroidGenerator.Build(4242, RockMineral.WaterIce, RockArchetype.DrusCrust, finest: 3, lods: 2);
        var b = AsteroidGenerator.Build(4243, RockMineral.WaterIce, RockArchetype.DrusCrust, finest: 3, lods: 2);

        Assert.NotEqual(a.Lods[0].Hash(), b.Lods[0].Hash());
        Assert.True(a.Lods[1].TriangleCount < a.Lods[0].TriangleCount);
        // Every level's MaxRadius must fall between 0.5 and the cap, plus 1e-4 of slack.
        Assert.All(a.Lods, l => Assert.InRange(l.MaxRadius, 0.5, AsteroidGenerator.MaxRadius + 1e-4));
        // Each index must name a vertex of its own level.
        Assert.All(a.Lods, l => Assert.All(l.Indices, i => Assert.InRange(i, 0u, (uint)l.Vertices.Length - 1)));
    }
}
