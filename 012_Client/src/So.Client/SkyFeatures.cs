using System.Numerics;
using So.Sim.World;

namespace So.Client;

// The rare cosmic phenomena.
//
// The backdrop is one glowing shape per rare feature, up to three per scene, each
// picked and placed from the scene's id so every client sees the same sky.
// They come in two mechanisms:
//
//   SPRITES — a cell from one of the atlases in one texture array, drawn as
//   kind 100. The array layout lives in Atlases below.
//
//   PROGRAMS — a shader body chosen by the feature's code.
//
// A feature's THEME weights decide which features a sky favours.
internal static class SkyFeatures
{
    // ── The arrays a sprite cell is sampled from, in the one texture array ──
    // (THIS ORDER MATTERS: Pack numbers the cells by an atlas's place in it.)
    public const string AtlasA = "skyfeat_galaxies_a";
    public const string AtlasB = "skyfeat_clusters_b";
    public const string AtlasC = "skyfeat_gas_c";
    public const string AtlasD = "skyfeat_remnants_d";
    /// <summary>
    /// Pack numbers a sprite cell as atlas index × 16 + cell, so each atlas holds cells 0..15; the
    /// catalogue uses no cell above 15.
    /// </summary>
    public static readonly string[] Atlases = [AtlasA, AtlasB, AtlasC, AtlasD];

    // ── The colours ──
    private static readonly Vector3 White = C(0.80f, 0.86f, 1.00f);
    private static readonly Vector3 Warm = C(1.00f, 0.78f, 0.55f);
    private static readonly Vector3 Cold = C(0.55f, 0.70f, 1.00f);
    private static readonly Vector3 Dead = C(0.80f, 0.34f, 0.26f);
    private static readonly Vector3 Gas = C(0.75f, 0.42f, 0.38f);
    private static readonly Vector3 Teal = C(0.34f, 0.62f, 0.58f);
    private static readonly Vector3 Violet = C(0.50f, 0.38f, 0.78f);
    private static readonly Vector3 Neutral = C(0.85f, 0.85f, 0.90f);

    // ── The catalogue ──
    // Theme rules name a feature either by a tag or by "#id", so ids must stay stable.
    public static readonly IReadOnlyList<Feature> All =
    [
        new( 1, "Face-on spiral galaxy",           Tier.Common,   "galaxy",           AtlasA, [0, 1, 14] ,       0, 0.07f, 0.13f, Neutral, 1.0f),
        new( 2, "Edge-on galaxy",                  Tier.Common,   "galaxy",           AtlasA, [2, 3, 15], 0, 0.07f, 0.13f, Neutral, 1.0f),
        new( 3, "Elliptical smudge",               Tier.Common,   "galaxy old",       AtlasA, [4, 13],               3, 0.05f, 0.09f, Warm, 0.8f),
        new( 4, "Small open cluster",              Tier.Common,   "cluster young",    AtlasB, [0, 1, 12],       0, 0.05f, 0.10f, White, 1.0f),
        new( 5, "Faint globular cluster",          Tier.Common,   "cluster old",      AtlasB, [2, 3, 13],               5, 0.04f, 0.07f, Warm, 0.8f),
        new( 6, "Star stream ribbon",              Tier.Common,   "old",              null,   [],                    6, 0.35f, 0.55f, Neutral, 1.0f),
        new( 7, "Dust-lane arc",                   Tier.Common,   "dark",             null,   [],                    7, 0.30f, 0.50f, Warm, 1.0f),
        new( 8, "Galaxy pair",                     Tier.Common,   "galaxy",           AtlasA, [5],                    0, 0.07f, 0.12f, Neutral, 1.0f),
        new( 9, "Bright field star with spikes",   Tier.Common,   "star",             null,   [],                    9, 0.04f, 0.06f, White, 0.8f),
        new(10, "Small galaxy group",              Tier.Common,   "galaxy",           AtlasA, [6],                    0, 0.08f, 0.14f, Neutral, 1.0f),
        new(11, "Colour-gradient haze",            Tier.Common,   "gas",              null,   [],                   11, 0.40f, 0.70f, Cold, 0.35f),
        new(12, "Thin gas filament",               Tier.Common,   "gas",              null,   [],                   12, 0.30f, 0.50f, C(0.55f, 0.62f, 0.80f), 0.3f),

        new(13, "Barred spiral",                   Tier.Uncommon, "galaxy",           AtlasA, [7, 8],            0, 0.07f, 0.13f, Neutral, 1.0f),
        new(14, "Planetary nebula ring",           Tier.Uncommon, "gas geometric",    AtlasC, [0, 1, 15],        0, 0.05f, 0.09f, Teal, 1.0f),
        new(15, "Dense star cloud",                Tier.Uncommon, "cluster",          null,   [],                   15, 0.20f, 0.35f, White, 1.0f),
        new(16, "Reflection nebula round a bright star", Tier.Uncommon, "gas young",   AtlasC, [2, 3],            0, 0.06f, 0.11f, Cold, 1.0f),
        new(17, "Gas pillar",                      Tier.Uncommon, "gas young",        AtlasC, [4, 5, 14],       0, 0.10f, 0.18f, Gas, 1.0f),
        new(18, "Bok globule",                     Tier.Uncommon, "dark gas",         AtlasC, [6, 7],            0, 0.07f, 0.12f, Warm, 1.0f, Dark: true),
        new(19, "Arc of young blue stars",         Tier.Uncommon, "young",            null,   [],                   19, 0.25f, 0.40f, Cold, 1.0f),
        new(20, "Galaxy with a dust ring",         Tier.Uncommon, "galaxy dark",      AtlasA, [9],                    0, 0.07f, 0.12f, Neutral, 1.0f),
        new(21, "Interacting galaxies with tidal tail", Tier.Uncommon, "galaxy",      AtlasA, [10],                   0, 0.08f, 0.14f, Neutral, 1.0f),
        new(22, "Gas bubble",                      Tier.Uncommon, "gas young",        null,   [],                   22, 0.12f, 0.22f, Teal, 0.4f),
        new(23, "Shattered moon and debris arc",   Tier.Uncommon, "shattered",        AtlasD, [0, 1, 14],        0, 0.05f, 0.08f, Warm, 1.0f),
        new(24, "Far gas-giant crescent",          Tier.Uncommon, "far",              AtlasD, [2, 3, 15],        0, 0.03f, 0.05f, Warm, 1.0f),
        new(25, "Zodiacal glow band",              Tier.Uncommon, "gas",              null,   [],                   25, 0.60f, 1.00f, Warm, 0.5f),
        new(26, "Aurora veil high in the sky",     Tier.Uncommon, "aurora",           null,   [],                   26, 0.50f, 0.80f, Teal, 1.0f),

        new(27, "Supernova remnant filaments",     Tier.Rare,     "remnant",          AtlasD, [4, 5, 6, 13],     0, 0.10f, 0.18f, Dead, 1.0f),
        new(28, "Pulsar beams",                    Tier.Rare,     "beam",             null,   [],                   28, 0.30f, 0.50f, Cold, 0.5f),
        new(29, "Ring galaxy",                     Tier.Rare,     "galaxy geometric", AtlasA, [11],        0, 0.07f, 0.12f, Neutral, 1.0f),
        new(30, "Quasar jet",                      Tier.Rare,     "galaxy beam",      AtlasD, [7, 8],    30, 0.15f, 0.25f, Cold, 0.8f),
        new(31, "Lensing arcs",                    Tier.Rare,     "galaxy lens",      null,   [],                   31, 0.10f, 0.14f, Warm, 1.0f),
        new(32, "Gas-pillar cathedral group",      Tier.Rare,     "gas young",        AtlasC, [8, 9],        0, 0.14f, 0.22f, Gas, 1.0f),
        new(33, "Colliding galaxies",              Tier.Rare,     "galaxy",           AtlasA, [12],                   0, 0.08f, 0.14f, Neutral, 1.0f),
        new(34, "Wolf-Rayet shell",                Tier.Rare,     "remnant young",    AtlasD, [9, 10],               0, 0.08f, 0.14f, Cold, 1.0f),
        new(35, "Dead cluster",                    Tier.Rare,     "cluster old",      AtlasB, [4, 5, 14],       0, 0.05f, 0.09f, Dead, 1.0f),
        new(36, "Cometary globule with trail",     Tier.Rare,     "gas dark",         AtlasC, [10, 11],      0, 0.08f, 0.14f, Warm, 1.0f),
        new(37, "Magnetar glow",                   Tier.Rare,     "remnant beam",     null,   [],                   37, 0.10f, 0.15f, Violet, 1.0f),
        new(38, "Dark rift with a lit edge",       Tier.Rare,     "dark",             AtlasC, [12, 13],      0, 0.15f, 0.25f, Warm, 1.0f, Dark: true),

        new(39, "Galaxy cluster with lensed arcs", Tier.VeryRare, "galaxy cluster lens", AtlasB, [6, 7, 15], 0, 0.08f, 0.14f, Neutral, 1.0f),
        new(40, "Kilonova afterglow",              Tier.VeryRare, "remnant",           null,   [],                   40, 0.08f, 0.12f, Cold, 1.0f),
        new(41, "The core's far glare",            Tier.VeryRare, "galaxy",            null,   [],                   41, 0.80f, 1.20f, Warm, 0.5f),
        new(42, "Void gap",                        Tier.VeryRare, "dark",              null,   [],                   42, 0.45f, 0.70f, Neutral, 1.0f),
        new(43, "Ghost-light concentric shells",   Tier.VeryRare, "geometric remnant", null,   [],                   43, 0.20f, 0.35f, Cold, 1.0f),
        new(44, "Cosmic-web filaments",            Tier.VeryRare, "galaxy geometric",  null,   [],                   44, 0.30f, 0.45f, Cold, 1.0f),
        new(45, "Binary dance",                    Tier.VeryRare, "star young",        null,   [],                   45, 0.05f, 0.08f, White, 0.8f),
        new(46, "Broken ring of shattered worlds", Tier.VeryRare, "shattered",         AtlasD, [11, 12],      0, 0.14f, 0.20f, Warm, 1.0f),
        new(47, "Star-lattice",                    Tier.VeryRare, "geometric",         null,   [],                   47, 0.25f, 0.40f, C(0.70f, 0.85f, 1.0f), 1.0f),
        new(48, "Reef bloom",                      Tier.VeryRare, "bio gas",           AtlasB, [8, 9, 10, 11],  0, 0.12f, 0.20f, C(0.55f, 0.85f, 0.45f), 1.0f)
    ];
    /// <summary>
    /// ToDictionary throws on a duplicate id when the class first loads.
    /// </summary>
    private static readonly Dictionary<int, Feature> ById = All.ToDictionary(f => f.Id);

    // ── The themes ── a rule names a tag or "#id" and multiplies that feature's weight.
    public static readonly IReadOnlyDictionary<string, ThemeWeights> Themes = new Dictionary<string, ThemeWeights>
    {
        ["plain"] = new([]),
        ["dusty"] = new([("#17", 3f), ("#18", 3f), ("#7", 3f), ("dark", 1.5f)]),
        ["quiet"] = new([("galaxy", 2f), ("#35", 2f)], Minor: 0.5f),
        ["rookery"] = new([("young", 3f), ("#16", 3f), ("#22", 3f)]),
        ["orchard"] = new([("aurora", 2f)]),
        ["saltflats"] = new([("#36", 3f), ("#7", 3f)]),
        ["tidewater"] = new([("#45", 4f), ("#9", 4f)]),
        ["furnace"] = new([("remnant", 3f)]),
        ["cinderfield"] = new([("shattered", 4f)]),
        ["graveyard"] = new([("#35", 3f), ("remnant", 3f), ("#41", 3f)]),
        ["strongbox"] = new([("#15", 3f)]),
        ["lantern"] = new([("#28", 4f), ("#5", 4f)]),
        ["crowd"] = new([("#15", 3f), ("#10", 3f)]),
        ["weave"] = new([("geometric", 3f), ("#43", 3f), ("#44", 4f)]),
        ["veilfall"] = new([("aurora", 6f)]),
        ["ringlands"] = new([("#14", 4f), ("#46", 4f)]),
        ["home"] = new([("galaxy", 2f)]),
        ["lattice"] = new([("#47", 8f), ("#43", 3f), ("#35", 3f)], Others: 0.5f),
        ["reef"] = new([("#48", 8f), ("aurora", 2f), ("#17", 2f)], Others: 0.5f),
    };

    // A FEATURE: its id, name, tier and tags; its sprite atlas and cells, its program code,
    // its size range, its tint and its gain.
    internal enum Tier { Common, Uncommon, Rare, VeryRare }
    internal sealed record Feature(
        int Id, string Name, Tier Tier, string Tags,    // space-separated tags a theme rule can name
        string? Atlas, int[] Cells,                     // sprites: the array, and the cells to choose from in it
        int Code,                                       // programs: the shader kind (0 = none)
        float ScaleMin, float ScaleMax,                 // feature_scale range
        Vector3 Tint, float Gain,                         // the feature's colour, and its share of the mix
        bool Dark = false)                              // an absorbing phenomenon: dark against the sky, not bright
    {
        /// <summary>
        /// Feature 30 has both an atlas and a program; which one is drawn is decided in Pick.
        /// </summary>
        public bool IsSprite => Atlas != null && Cells.Length > 0;
        public bool HasProgram => Code > 0;
        /// <summary>
        /// Exact whole-tag match on the space-separated list.
        /// </summary>
        public bool Has(string tag) => Tags.Split(' ').Contains(tag);
        /// <summary>
        /// A common feature weighs 100 times a very rare one before theme rules.
        /// </summary>
        public float TierWeight => Tier switch
        {
            Tier.Common => 10f,
            Tier.Uncommon => 4f,
            Tier.Rare => 1f,
            _ => 0.1f
        };
    }

    // A theme's rules; Others scales a feature no rule names.
    internal sealed record ThemeWeights(
        (string Tag, float W)[] Mul,
        float Others = 1f,    // a feature no rule names
        float Minor = 1f);    // the chance of the slots past the first

    // ── Picks and packing ──

    internal sealed record Placed(Feature Feature, int Slot, Vector2 Centre, float Scale, float Rotation, float Phase,
                        int Cell, float Gain, bool Sprite);

    internal sealed record FeaturePick(string Theme, Placed[] Placed)
    {
        public static readonly FeaturePick None = new("plain", []);

        // Which arrays this scene's sprites use.
        public IEnumerable<string> Atlases => Placed.Where(p => p.Sprite).Select(p => p.Feature.Atlas!).Distinct();
    }

    /// <summary>
    /// Throws KeyNotFoundException for an id not in the catalogue.
    /// </summary>
    public static Feature Get(int id) => ById[id];

    // The lattice and the reef show only in their own theme.
    private static bool OriginOnly(Feature f, string theme) => f.Id switch
    {
        47 => theme != "lattice",
        48 => theme != "reef",
        _ => false
    };

    // The themes whose sky faces the core, where its far glare may show.
    private static bool CoreSide(string theme) =>
        theme is "plain" or "crowd" or "lantern" or "graveyard";

    internal static bool HasBlackHole(SceneSystem s) =>
        s.Star == StarClass.BlackHole || s.Sites.Any(x => x.IsBlackHole);

    // The features this sky can show: drawable, not clashing with a black hole, and allowed by the theme.
    public static IEnumerable<Feature> Eligible(string theme, bool blackHole, Func<string, bool> hasAtlas)
    {
        foreach (var F in All)
        {
            // && binds before ||: a program always qualifies, a sprite only when its atlas is
            // available.
            if (!(F.HasProgram || F.IsSprite && hasAtlas(F.Atlas!))) continue;
            // Lensing arcs, the lensed galaxy cluster and the void gap are left out when a black
            // hole is present.
            if (blackHole && F.Id is 31 or 39 or 42) continue;
            if (OriginOnly(F, theme)) continue;
            // The core's far glare shows only in core-side themes.
            if (F.Id == 41 && !CoreSide(theme)) continue;
            yield return F;
        }
    }

    /// <summary>
    /// Every matching rule multiplies the weight. In "weave", #43 (very rare, tagged geometric)
    /// gets 0.1 × 3 × 3 = 0.9.
    /// </summary>
    private static float Weight(Feature f, ThemeWeights t)
    {
        float W = f.TierWeight;
        bool Named = false;
        foreach (var (Tag, Mul) in t.Mul)
        {
            // A "#" rule matches only by id, any other rule only by tag.
            if (Tag[0] == '#' ? Tag == "#" + f.Id : f.Has(Tag))
            {
                W *= Mul;
                Named = true;
            }
        }
        // Others applies only when no rule matched. In "lattice", an unnamed common feature weighs
        // 10 × 0.5 = 5.
        return Named ? W : W * t.Others;
    }

    // Up to three features: the first always, the others by chance; each drawn by weight without repeats.
    public static FeaturePick Pick(uint id, string theme, bool blackHole, Func<string, bool> hasAtlas)
    {
        // An unknown theme takes the plain weights, but eligibility still checks the given name,
        // so it never shows the core glare.
        var Weights = Themes.TryGetValue(theme, out var Found) ? Found : Themes["plain"];
        var Pool = Eligible(theme, blackHole, hasAtlas).ToList();
        var Chosen = new List<Placed>();
        // Slot chances are 1, 0.55 and 0.2 times Minor; in "quiet" that makes 1, 0.275 and 0.1.
        float[] Chance = [1f, 0.55f * Weights.Minor, 0.2f * Weights.Minor];
        for (int Slot = 0; Slot < 3 && Pool.Count > 0; Slot++)
        {
            // Slots are rolled on their own, so slot 2 can be filled while slot 1 is empty; the
            // slot index is kept, and Pack leaves the gap as no feature.
            if (Slot > 0 && SkyMixer.U($"sky:{id}:f{Slot}:on") >= Chance[Slot]) continue;
            float[] Ws = Pool.Select(f => Weight(f, Weights)).ToArray();
            float Total = Ws.Sum();
            if (Total <= 0f) break;
            // Roulette draw over the weights. J stops at the last entry, so rounding can never run
            // past the end.
            float Roll = SkyMixer.U($"sky:{id}:f{Slot}:pick") * Total;
            int J = 0;
            for (; J < Ws.Length - 1; J++)
            {
                Roll -= Ws[J];
                if (Roll < 0f) break;
            }
            var F = Pool[J];
            // Removed so no feature is picked twice.
            Pool.RemoveAt(J);
            float Scale = F.ScaleMin + (F.ScaleMax - F.ScaleMin) * SkyMixer.U($"sky:{id}:f{Slot}:s");
            // With its atlas present a feature is drawn as a sprite; otherwise feature 30 falls
            // back to its program.
            bool Sprite = F.IsSprite && hasAtlas(F.Atlas!);
            int Cell = Sprite ? F.Cells[(int)(SkyMixer.Hash($"sky:{id}:f{Slot}:c") % (uint)F.Cells.Length)] : 0;
            // Position sees only the features placed before this slot. Rotation is scaled to 0..2π
            // and phase to 0..100.
            Chosen.Add(new(F, Slot, Position(id, Slot, Chosen), Scale,
                SkyMixer.U($"sky:{id}:f{Slot}:r") * MathF.Tau, SkyMixer.U($"sky:{id}:f{Slot}:p") * 100f, Cell, F.Gain, Sprite));
        }
        // Every draw is keyed by id and slot, so the same id, theme, black-hole flag and atlas set
        // give the same pick.
        return new(theme, Chosen.ToArray());
    }

    // Up to eight tries for a centre at least 0.22 from the features already placed;
    // failing that, the farthest one found.
    const float FieldLateral = 0.4f, FieldDepth = 0.4f;
    /// <summary>
    /// For U from 0 to 1, x spans -0.4..0.4 and y spans -0.46..-0.06.
    /// </summary>
    private static Vector2 Position(uint id, int slot, List<Placed> others)
    {
        Vector2 Farthest = Vector2.Zero; float Best = -1f;
        for (int k = 0; k < 8; k++)
        {
            var Point = new Vector2(
                (SkyMixer.U($"sky:{id}:f{slot}:x{k}") * 2 - 1) * FieldLateral,
                -0.46f + SkyMixer.U($"sky:{id}:f{slot}:z{k}") * FieldDepth);
            // The first feature has no neighbours and takes its first try.
            float Nearest = others.Count == 0 ? 1f : others.Min(o => Vector2.Distance(o.Centre, Point));
            if (Nearest >= 0.22f) return Point;
            // Best starts at -1, so the first try is always kept as a fallback.
            if (Nearest > Best) { Best = Nearest; Farthest = Point; }
        }
        return Farthest;
    }

    // Three per slot: feature = {code, centre x, centre y, scale}, follow = {yaw, phase, gain, cell index},
    // tint = {colour, dark}.
    public static Vector4[] Pack(FeaturePick pick)
    {
        var Result = new Vector4[9];
        // An empty slot has kind -1 and scale 1.
        for (int S = 0; S < 3; S++) Result[S * 3] = new(-1, 0, 0, 1);   // no feature — the kind the shader tests
        foreach (var P in pick.Placed)
        {
            int At = P.Slot * 3;
            var F = P.Feature;
            // Example: feature 18, cell 6 in AtlasC, is packed as 2 × 16 + 6 = 38. Non-sprites
            // send 0.
            int Cell = P.Sprite ? P.Cell + 16 * Array.IndexOf(Atlases, F.Atlas!) : 0;
            // Every sprite is sent as kind 100, whatever its own program code.
            Result[At]     = new(P.Sprite ? 100 : F.Code, P.Centre.X, P.Centre.Y, P.Scale);
            Result[At + 1] = new(P.Rotation, P.Phase, P.Gain, Cell);
            // The dark flag is sent only for sprites.
            Result[At + 2] = new(F.Tint, P.Sprite && F.Dark ? 1f : 0f);
        }
        return Result;
    }

    // How many features a sky with this many depth layers may show.
    public static int LimitFor(int depthLayers) => depthLayers switch
    {
        <= 0 => 0,
        1 => 1,
        _ => 3
    };

    private static Vector3 C(float r, float g, float b) => new(r, g, b);
}
