using System;
using System.Linq;
using System.Threading.Tasks;
using So.Sim.Mining;
using So.Assets.Procedural;

namespace So.Client.Mining;

/// <summary>The fixed shape library (24) × mineral (4) = 96 lazy models, plus 16 chip models.
/// Every asteroid model can be built on a background task via Warm().</summary>
internal static class AsteroidLibrary
{
    public const int Shapes = 24;
    static readonly RockArchetype[] Mix = RockMix.Mix;
    static readonly Lazy<AsteroidModel>[] Models = Enumerable.Range(0, 4*Shapes)
        .Select(i => new Lazy<AsteroidModel>(() => AsteroidGenerator.Build(SeedFor(i), (RockMineral)(i/Shapes), Mix[i%Shapes], finest: 2))).ToArray();

    // index = mineral*4 + variant. (Seeds 9000+ live clear of the Models seed range.)
    static readonly Lazy<AsteroidModel>[] Chips = Enumerable.Range(0, 16)
        .Select(i => new Lazy<AsteroidModel>(() => AsteroidGenerator.Build((uint)(9000 + i), (RockMineral)(i/4), archetype: RockArchetype.Spindle, richness: 0.9f, finest: 2, lods: 1))).ToArray();

    // seed slot for mineral m, shape s: s<16 → m*16+s; s≥16 → 64+m*8+(s−16), after all the first 16 shapes.
    static uint SeedFor(int index)
    {
        int m=index/Shapes, sh=index%Shapes;
        return (uint)(((sh<16?m*16+sh:64+m*8+sh-16)*7919)+104729);
    }
    static readonly object Gate = new object();
    public static RockMineral MineralOf(OreType ore) => ore switch
    {
        OreType.Bauxite => RockMineral.Iron, OreType.WaterIce => RockMineral.WaterIce,
        OreType.Copper or OreType.SilicaSand or OreType.Titanium => RockMineral.Copper, OreType.Sulphur or OreType.NitrogenIce => RockMineral.WaterIce,
        OreType.CarbonRock or OreType.Iron or OreType.Tungsten => RockMineral.Iron, OreType.Cobalt or OreType.ShiverRock or OreType.Uranium => RockMineral.WaterIce, //keep in lockstep with [Ore]
        OreType.PhosphateRock => RockMineral.Copper, _ => RockMineral.NickelIron };
    // Builds every model once on a background task; later calls reuse that task.
    public static void Warm()
    {
        lock (Gate)
            if (_warm == null)
                _warm = Task.Run(() => Parallel.For(0, Models.Length, i => { _ = Models[i].Value; }));
    }
    public static void WaitAll() { Warm(); _warm!.Wait(); }
    static Task? _warm;
    public static AsteroidModel? TryGet(RockMineral mineral, int shape) { var l = Models[((int)mineral)*Shapes+shape%Shapes]; return l.IsValueCreated ? l.Value : null; }
    public static AsteroidModel Get(RockMineral mineral, int shape) => Models[((int)mineral)*Shapes+shape%Shapes].Value;
    // 4 chip variants of a mineral.
    public static AsteroidModel Chip(RockMineral mineral, int variant) => Chips[((int)mineral)*4+(variant&3)].Value;
    public static RockArchetype ArchetypeOf(int shape) => Mix[shape % Shapes];
}
