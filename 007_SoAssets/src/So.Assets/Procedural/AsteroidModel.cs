/*
 * Immutable record grouping an asteroid's seed, rock traits, richness and meshes.
 */
namespace So.Assets.Procedural;

/// <summary>
/// Record equality compares Lods by array reference, not element contents.
/// </summary>
public sealed record AsteroidModel(
    uint Seed,
    RockArchetype Archetype,
    RockMineral Mineral,
    float Richness,
    AsteroidMesh[] Lods);
