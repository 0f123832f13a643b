using System.Numerics;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>The sky: which nebula pictures each system's parallax sky carries,
/// and how they are tinted. A system's theme (<see cref="ThemeFor"/>) weights
/// the clip families of <see cref="Slots"/>; <see cref="Pick"/> draws two
/// distinct clips on seed-stable hashes and tints each one from its family's
/// palette (<see cref="Palette"/>). Sol's own view is pinned to its original
/// plates and tints (<see cref="SolPick"/>).</summary>
internal static class SkyMixer
{
    /// <summary>A clip of the library: the family it belongs to, its name, and
    /// the files tried in order.</summary>
    internal sealed record Slot(string Family, string Name, string[] Files);

    /// <summary>A sky theme: how often it is rolled (<see cref="Share"/>), the
    /// weights of the families it names, the weight of every other family, and
    /// the families used when its own ones leave fewer than two clips.</summary>
    internal sealed record Theme(string Key, float Share, (string Key, float Share)[] Families,
        float Others = 1f, (string Key, float Share)[]? Fallback = null,
        float Strength = 1f, float Density = 1f, float Band = 1f);

    /// <summary>The pictures and tints a system's sky shows.</summary>
    internal sealed record SkyPick(string Theme, string? A, string? B, string? WispNear, string? WispFar,
        Vector3 TintA, Vector3 TintB, string FamilyA, string FamilyB, int PaletteA, int PaletteB, bool Pinned)
    {
        public float PlateGain { get; init; }

        /// <summary>
        /// Pick reuses A and B as the wisps, so Distinct keeps each file once; null slots are
        /// dropped.
        /// </summary>
        public IEnumerable<string> Files =>
            new[] { A, B, WispNear, WispFar }.Where(f => f != null).Distinct()!;

        public SkyMixer.Theme ThemeInfo => SkyMixer.ThemeByKey(Theme);
    }

    /// <summary>The clip families, in library order.</summary>
    public static readonly string[] Families =
        ["azure", "ember", "violet", "teal", "amber", "ink", "ash", "lattice", "reef"];

    /// <summary>The clip library, grouped by family. A slot uses the first of
    /// its files that exists.</summary>
    public static readonly IReadOnlyList<Slot> Slots =
    [
        new("azure", "azure_01",      ["nebula_azure_01", "nebula_blue"]),   // legacy fallback
        new("azure", "azure_02",      ["nebula_azure_02"]),
        new("azure", "azure_03",      ["nebula_azure_03"]),

        new("ember", "ember_01",      ["nebula_ember_01", "nebula_red"]),
        new("ember", "ember_02",      ["nebula_ember_02"]),
        new("ember", "ember_03",      ["nebula_ember_03"]),

        new("violet", "violet_01",    ["nebula_violet_01"]),
        new("violet", "violet_02",    ["nebula_violet_02"]),

        new("teal", "teal_01",        ["nebula_teal_01", "nebula_green"]),
        new("teal", "teal_02",        ["nebula_teal_02"]),

        new("amber", "amber_01",      ["nebula_amber_01"]),
        new("amber", "amber_02",      ["nebula_amber_02"]),

        new("ink", "ink_01",          ["nebula_ink_01"]),
        new("ink", "ink_02",          ["nebula_ink_02"]),

        new("ash", "ash_01",          ["nebula_ash_01"]),
        new("ash", "ash_02",          ["nebula_ash_02"]),

        new("lattice", "lattice_01",  ["nebula_lattice_01"]),
        new("lattice", "lattice_02",  ["nebula_lattice_02"]),

        new("reef", "reef_01",        ["nebula_reef_01"]),
        new("reef", "reef_02",        ["nebula_reef_02"]),
    ];

    /// <summary>Per-family base tint. <see cref="Palette"/> walks each clip's
    /// tint around its family's hue with a palette index.</summary>
    private static readonly Dictionary<string, Vector3> BaseTint = new()
    {
        ["azure"]   = new(0.35f, 0.55f, 1.00f),
        ["ember"]   = new(0.85f, 0.36f, 0.30f),
        ["violet"]  = new(0.58f, 0.34f, 0.85f),
        ["teal"]    = new(0.22f, 0.78f, 0.66f),
        ["amber"]   = new(0.85f, 0.56f, 0.28f),
        ["ink"]     = new(0.42f, 0.42f, 0.52f),   // muted slate
        ["ash"]     = new(0.66f, 0.66f, 0.76f),   // pale grey
        ["lattice"] = new(0.52f, 0.78f, 0.92f),   // icy
        ["reef"]    = new(0.62f, 0.80f, 0.40f),   // spore green
    };

    /// <summary>The sky themes. The first entry is the plain fallback.</summary>
    public static readonly IReadOnlyList<Theme> Themes =
    [
        new("plain", 24f, []),
        new("dusty", 10f, [("amber", 4f), ("ink", 3f), ("ember", 1.5f)], 0.5f),
        new("quiet", 7f, [("ash", 3f), ("ink", 2f)], 0.3f, null, 0.85f, 0.7f),
        new("rookery", 6f, [("azure", 4f), ("violet", 2f)], 0.5f),
        new("orchard", 5f, [("teal", 3f), ("azure", 1.5f)], 0.5f),
        new("saltflats", 5f, [("ash", 2f), ("azure", 2f)], 0.5f),
        new("tidewater", 5f, [("azure", 2f), ("violet", 2f)], 0.5f),
        new("furnace", 4f, [("ember", 4f), ("amber", 2f)], 0.4f, null, 1.2f),
        new("cinderfield", 4f, [("ash", 3f), ("ember", 2f)], 0.4f),
        new("graveyard", 4f, [("ash", 4f), ("ink", 2f)], 0.3f, null, 1f, 0.85f),
        new("strongbox", 3f, [("amber", 1.5f), ("ash", 1f)], 0.6f),
        new("lantern", 3f, [("violet", 2f), ("azure", 2f)], 0.5f),
        new("crowd", 3f, [("azure", 1f), ("ember", 1f)], 0.5f, null, 1f, 1.3f),
        new("weave", 2f, [("violet", 3f), ("teal", 2f)], 0.4f),
        new("veilfall", 5f, [("teal", 3f), ("violet", 3f)], 0.4f),
        new("ringlands", 4f, [("azure", 1.5f)], 1f),
        new("home", 2f, [("azure", 3f), ("teal", 3f)], 0f, [("azure", 3f), ("teal", 3f), ("ember", 1f)]),
        new("lattice", 2f, [("lattice", 6f)], 0f, [("azure", 3f), ("ash", 2f)], 1.1f),
        new("reef", 2f, [("reef", 6f)], 0f, [("teal", 3f), ("amber", 1f)]),
    ];

    /// <summary>The key returned when no weighted theme roll lands.</summary>
    public const string DefaultTheme = "plain";

    /// <summary>Resolve a theme by key, falling back to Plain for unknown
    /// keys.</summary>
    public static Theme ThemeByKey(string key) =>
        Themes.FirstOrDefault(t => t.Key == key) ?? Themes[0];

    /// <summary>Which theme a system's sky carries: a known region theme wins,
    /// then Sol is home, Calcine and Ossari way stations draw lattice and reef,
    /// then the system's phenomena, its archetype and its star decide; every
    /// other system rolls a weighted theme from its seed.</summary>
    public static string ThemeFor(SceneSystem s, string? region = null)
    {
        // A region comes from RegionTag only when the caller gives none. A given key that names no
        // theme falls through to the rules below.
        if (region == null)
            region = RegionTag.ThemeOf(s.Id);
        if (region != null && Themes.Any(t => t.Key == region))
            return region;
        // Id 0 is Sol.
        if (s.Id == 0)
            return "home";

        if (s.Faction == "Calcine")
            return "lattice";
        if (s.Faction == "Ossari")
            return "reef";

        // Order matters: phenomena beat faction-free archetypes and stars, and dust beats a
        // supernova shock when a system has both.
        if (s.Has("dark_nebula") || s.Has("dust_lanes"))
            return "dusty";
        if (s.Has("supernova_shock"))
            return "furnace";
        if (s.Has("ion_storm"))
            return "veilfall";
        if (s.Has("comet_tail"))
            return "saltflats";

        if (s.Archetype == Archetype.ColdDark)
            return "graveyard";

        // Star classes not listed here fall through to the archetype.
        switch (s.Star)
        {
            case StarClass.K:
            case StarClass.WhiteDwarf:
                return "quiet";
            case StarClass.BrownDwarf:
                return "graveyard";
            case StarClass.M:
                return "furnace";
            case StarClass.O:
                return "rookery";
        }

        switch (s.Archetype)
        {
            case Archetype.DimStar:
                return "quiet";
            case Archetype.TwinSuns:
                return "tidewater";
            case Archetype.CrowdedSky:
                return "crowd";
            case Archetype.LivingWorld:
                return "orchard";
            case Archetype.Motherlode:
                return "strongbox";
            case Archetype.Scatter:
                return "cinderfield";
        }

        // Home, lattice and reef are never rolled. The shares left sum to 94, so plain comes up
        // about 24 times in 94.
        Theme[] nebula = Themes.Where(t => t.Key is not ("home" or "lattice" or "reef")).ToArray();
        float u = U($"sky:{s.Id}:theme") * nebula.Sum(t => t.Share);
        foreach (var t in nebula)
            if ((u -= t.Share) < 0) return t.Key;
        // Reached only if float rounding keeps u from dropping below zero.
        return DefaultTheme;
    }

    /// <summary>Per-family weight multipliers from a system's phenomena. A
    /// dominant nebula brings its own picture bias; without one, glowing
    /// nebulae, dust lanes and dark nebulae add theirs. Supernova shocks and
    /// ion storms always add theirs.</summary>
    private static (string Key, float Weight)[] PhenomenonBias(SceneSystem s)
    {
        var bias = new List<(string, float)>();
        // A dominant nebula replaces the glowing, dust and dark biases; shock and storm biases
        // still stack on top.
        var kind = NebulaSky.Dominant(s);
        if (kind != null)
            bias.AddRange(NebulaSky.PictureBias(kind));
        else
        {
            if (s.Has("glowing_nebula"))
                bias.AddRange((ReadOnlySpan<(string, float)>)[("ember", 6f), ("teal", 4f), ("violet", 1.5f)]);
        }
        if (s.Has("supernova_shock"))
            bias.AddRange((ReadOnlySpan<(string, float)>)[("ember", 4f), ("azure", 3f), ("ash", 2f)]);
        if (kind == null && s.Has("dust_lanes"))
            bias.AddRange((ReadOnlySpan<(string, float)>)[("amber", 6f), ("ink", 2f)]);
        if (kind == null && s.Has("dark_nebula"))
            bias.AddRange((ReadOnlySpan<(string, float)>)[("ink", 8f), ("amber", 2f)]);
        if (s.Has("ion_storm"))
            bias.AddRange((ReadOnlySpan<(string, float)>)[("azure", 4f), ("violet", 3f)]);
        return bias.ToArray();
    }

    /// <summary>Home, Sol's sky: the original blue and red plates (with the
    /// green plate as the near wisp) and their fixed tints, pinned.</summary>
    private static SkyPick SolPick(Func<string, bool> has)
    {
        // A missing file leaves that picture null.
        string? F(string n) => has(n) ? n : null;
        return new SkyPick("home",
            F("nebula_blue"), F("nebula_red"), F("nebula_green"), F("nebula_blue"),
            new Vector3(0.35f, 0.55f, 1f), new Vector3(0.55f, 0.25f, 0.45f), "azure", "ember", 0, 0, true);
    }

    /// <summary>The production pick: the system's theme first, then the
    /// clips. Sol's own view (no theme given) is pinned to
    /// <see cref="SolPick"/>. A system with an interior nebula shows that
    /// nebula's plate as its first picture when the plate exists.</summary>
    public static SkyPick PickFor(SceneSystem s, Func<string, bool> has, string? theme = null)
    {
        string key = ThemeFor(s, theme);
        // Only Sol's own view with no theme is pinned; with a theme given, Sol goes through Pick
        // like any system.
        if (s.Id == 0 && theme is null)
            return SolPick(has);
        SkyPick pick = Pick(s.Id, ThemeByKey(key), has, PhenomenonBias(s));
        var stamp = NebulaSky.Interior(s);
        // The plate replaces A only; B, the wisps and the tints stay as Pick drew them. PlateGain
        // stays 0 when no plate is used.
        string? plate = stamp == null ? null : NebulaLook.PlateFor(stamp.Family, has);
        return plate == null ? pick
            : pick with { A = plate, PlateGain = NebulaLook.PlateGain(stamp!.Family) };
    }

    /// <summary>Core selection. A clip's weight is its family's weight in the
    /// theme (or the theme's Others weight for families it does not name;
    /// lattice and reef never get that), scaled by the phenomenon bias and
    /// split equally among the available clips of that family. When fewer than
    /// two clips can be drawn, the theme's fallback families are tried, then
    /// Plain. Two distinct clips are drawn on seed-stable hashes, and each is
    /// tinted from its family's palette with a seed-stable index.</summary>
    public static SkyPick Pick(uint id, Theme theme, Func<string, bool> has,
        (string key, float w)[]? bias = null)
    {
        static int Usable(float[] w) => w.Count(n => n > 0);

        var avail = new List<(Slot Slot, string File)>();
        foreach (var s in Slots)
        {
            // A slot whose files all fail is left out of the draw entirely.
            string? f = s.Files.FirstOrDefault(has); // first-existing fallback
            if (f != null) avail.Add((s, f));
        }

        float[] ClipWeights(Theme t)
        {
            float[] w = new float[avail.Count];
            // Counts only clips that exist, so a family's weight is split over what is on hand:
            // two of three azure files give 1/2 each, not 1/3.
            var perFam = avail.GroupBy(a => a.Slot.Family).ToDictionary(g => g.Key, g => g.Count());
            for (int i = 0; i < w.Length; i++)
            {
                string fam = avail[i].Slot.Family;
                // A named family keeps its share even if 0. Lattice and reef get nothing unless
                // named, and no bias can raise a zero.
                float share = t.Families.Where(f => f.Key == fam).Select(f => (float?)f.Share).FirstOrDefault()
                    ?? (fam is "lattice" or "reef" ? 0 : t.Others);
                if (bias != null)
                    foreach ((string k, float gain) in bias)
                        if (k == fam) share *= gain;
                // Dusty with all clips present: amber 4/2 = 2 per clip, ink 3/2 = 1.5, ember 1.5/3
                // = 0.5, azure (Others) 0.5/3.
                w[i] = share / perFam[fam];
            }
            return w;
        }

        // Fallbacks run on a copy of the theme; the theme passed in is never changed.
        float[] weights = ClipWeights(theme);
        Theme themeUsed = theme;
        if (avail.Count >= 2 && Usable(weights) < 2 && theme.Fallback is { } fb)
        {
            // Fallback names only its own families; Others 0 shuts out the rest. The phenomenon
            // bias still applies.
            themeUsed = theme with { Families = fb, Others = 0f };
            weights = ClipWeights(themeUsed);
        }
        if (avail.Count >= 2 && Usable(weights) < 2)
        {
            // Plain names nothing and has Others 1, so every available clip except lattice and
            // reef gets a weight.
            themeUsed = Themes[0];
            weights = ClipWeights(themeUsed);
        }
        // With fewer than two clips, A is the lone file if exactly one exists, whatever its
        // weight. The tints are index 0 of azure and ember. Theme is always the requested key,
        // even after a fallback.
        if (avail.Count < 2 || Usable(weights) < 2)
            return new SkyPick(theme.Key, avail.Count == 1 ? avail[0].File : null,
                null, null, null, Palette("azure", 0), Palette("ember", 0),
                "azure", "ember", 0, 0, false);

        // Separate hash keys for a and b keep the two draws independent but repeatable per id.
        int a = Draw(weights, U($"sky:{id}:a"));
        var weightsB = (float[])weights.Clone();
        weightsB[a] = 0; // b never draws the same clip as a
        if (Usable(weightsB) == 0)
            weightsB = avail.Select((_, i) => i == a ? 0f : 1f).ToArray();
        int b = Draw(weightsB, U($"sky:{id}:b"));

        var x = avail[a];
        var y = avail[b];
        // B also serves as the near wisp and A as the far one.
        return new SkyPick(theme.Key, x.File, y.File, y.File, x.File,
            Palette(x.Slot.Family, (int)(Hash($"sky:{id}:ta") % 8)),
            Palette(y.Slot.Family, (int)(Hash($"sky:{id}:tb") % 8)),
            x.Slot.Family, y.Slot.Family,
            (int)(Hash($"sky:{id}:ta") % 8), (int)(Hash($"sky:{id}:tb") % 8),
            false);
    }

    /// <summary>Weighted draw over one u in [0,1). Zero-weight slots never
    /// win.</summary>
    private static int Draw(float[] weights, float u)
    {
        float total = weights.Sum();
        float r = u * total;
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue; // zero weight: not available
            r -= weights[i];
            if (r < 0) return i;
        }
        // Covers a rounding remainder. It returns -1 if no weight is positive; Pick calls this
        // only when at least one is.
        return Array.FindLastIndex(weights, x => x > 0);
    }

    /// <summary>A clip's tint: its family's base hue shifted per palette index
    /// 0..7, saturation lowered on odd indices and value stepping down once
    /// per pair of indices.</summary>
    public static Vector3 Palette(string family, int index)
    {
        var (h0, s0, v) = ToHsv(BaseTint[family]);
        // Hue moves (index - 3.5) * 0.014, from -0.049 at 0 to +0.049 at 7. The +1 keeps the sum
        // positive because C# % keeps the sign.
        float h = (h0 + ((index % 8) - 3.5f) * 0.014f + 1f) % 1f;
        float s = Math.Clamp(s0 * (index % 2 == 0 ? 1f : 0.88f), 0f, 1f);
        // Value factors run 1, 0.96, 0.92, 0.88 for index pairs 0-1, 2-3, 4-5, 6-7. Azure
        // (h≈0.615, s 0.65, v 1) at index 3 gives h≈0.608, s≈0.572, v 0.96.
        v *= 1f - 0.04f * ((index / 2) % 4);
        return FromHsv(h, s, v);
    }

    private static (float H, float S, float V) ToHsv(Vector3 c)
    {
        float max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        float min = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        float d = max - min;
        float h = 0;
        if (d > 1e-5f)
        {
            // +6 before % 6 keeps hues in the red sector non-negative.
            h = max == c.X ? ((c.Y - c.Z) / d + 6f) % 6f
                : max == c.Y ? (c.Z - c.X) / d + 2f
                : (c.X - c.Y) / d + 4f;
            h /= 6f;
        }
        // Greys get hue 0, and black gets saturation 0.
        return (h, max <= 0 ? 0 : d / max, max);
    }

    private static Vector3 FromHsv(float h, float s, float v)
    {
        float F(float n) {
            float k = (n + h * 6f) % 6f;
            return v - v * s * MathF.Max(0, MathF.Min(MathF.Min(k, 4f - k), 1f));
        }
        // F(5), F(3) and F(1) give red, green and blue.
        return new(F(5), F(3), F(1));
    }

    /// <summary>FNV-1a with a murmur-style 32-bit finalizer: stable across
    /// builds and platforms.</summary>
    internal static uint Hash(string s)
    {
        uint h = 2166136261u;
        foreach (char c in s) h = (h ^ c) * 16777619u;
        // The finalizer spreads single-character changes, such as ":a" versus ":b", over all bits.
        h ^= h >> 16; h *= 0x7feb352du;
        h ^= h >> 15; h *= 0x846ca68bu;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// The low 24 bits over 2^24 are exact in a float, so U lies in [0,1) and never reaches 1.
    /// </summary>
    internal static float U(string s) => (Hash(s) & 0xFFFFFF) / 16777216f;
}
