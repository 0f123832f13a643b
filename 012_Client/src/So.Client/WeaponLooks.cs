using System.Numerics;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// Per-module beam and projectile colour.
///
/// Every weapon had one glow, so an Ossari Lance battery met, in a Calcine
/// lance, left only cheaper. Each people keeps a band of hue; within it a
/// module takes space from the module list, and the tier widens the band
/// toward brighter and more saturated (a T5 arc projector reads as a storm
/// arc, not a T1 rusty one). Projectiles take the gain HyperDrive's engines
/// do (so the heavier calibre reads brighter at the distances projectiles
/// travel here), beams the numbers the beam draw has always used. The
/// identification markers are excluded from every band, and a tint that
/// would land on one slides out until it does not.
/// </summary>
internal static class WeaponLooks
{
    /// <summary>The hue distance, in degrees, a band keeps from each marker.</summary>
    public const float MarkerClearance = 18f;

    /// <summary>The minimum saturation a clear-able hue is held to.</summary>
    public const float MinSaturation = 0.5f;

    /// <summary>The people of a faction, null for origin people and the players.</summary>
    public static WeaponPeople? PeopleOfFaction(string faction) => faction switch
    {
        "hush" => WeaponPeople.Hush,
        "glints" => WeaponPeople.Glints,
        "raptor" => WeaponPeople.Vhar,
        "abyssal" => WeaponPeople.Abyssal,
        "ai" => WeaponPeople.Calcine,
        "organic" => WeaponPeople.Ossari,
        _ => null,
    };

    /// <summary>
    /// The people whose colour a module is drawn in: the standard it would
    /// have been built for, then who shoots it.
    /// </summary>
    public static WeaponPeople PeopleOf(ModuleDef module, string? shooterFaction = null) =>
        (module.AdaptedFrom ?? module.Standard) switch
        {
            SocketStandard.Organic => WeaponPeople.Ossari,
            SocketStandard.Ai => WeaponPeople.Calcine,
            _ => PeopleOfFaction(shooterFaction) ?? WeaponPeople.Sol,
        };

    /// <summary>
    /// The module's own family: an adapted module reaches back through the
    /// suffix to the origin module it was adapted from.
    /// </summary>
    public static string FamilyOf(ModuleDef module)
    {
        // An id whose module has no AdaptedFrom is used as it stands, even if it ends with a
        // suffix.
        string id = module.Id;
        if (module.AdaptedFrom != null)
        {
            // Only the first matching suffix is removed: "pulse_laser_adapted_ai" becomes
            // "pulse_laser".
            foreach (string suffix in new[] { "_adapted_ai", "_adapted" })
            {
                if (id.EndsWith(suffix, StringComparison.Ordinal))
                {
                    id = id[..^suffix.Length];
                    break;
                }
            }
        }
        return OriginModules.FamilyOf(id).Family;
    }

    /// <summary>Memoised per module, catalogue entries are immutable.</summary>
    static readonly Dictionary<(string Module, WeaponPeople People), WeaponLook> Cache = new();

    public static WeaponLook For(ModuleDef module, string? shooterFaction = null)
    {
        var people = PeopleOf(module, shooterFaction);
        // Keyed by id and people, so one module fired by two factions caches two looks.
        if (Cache.TryGetValue((module.Id, people), out var hit)) return hit;
        // Past 4096 entries the whole cache is dropped and refilled on demand, which bounds its
        // size.
        if (Cache.Count > 4096) Cache.Clear();
        return Cache[(module.Id, people)] = For(FamilyOf(module), ModuleTier.Of(module), people);
    }

    /// <summary>
    /// The look a visible shot is drawn in: the shooter's own driver of that
    /// kind, then the same family of another tier of it (never a wrong hue
    /// for the people), then the people and plain of the kind. A server
    /// before the look rode the wire or a module the client's catalogue does
    /// not know lands on the honest fallback.
    /// </summary>
    public static WeaponLook ForShot(
        ShotKind kind, int tier, Fit? ownerFit, string? shooterFaction = null)
    {
        ModuleDef? anyTier = null;
        // The first driver of the kind at the exact tier wins. Otherwise the first of the kind at
        // any tier is kept for Fallback.
        if (ownerFit != null) foreach (var m in ownerFit.Drivers)
        {
            if (m.Module.Driver.Kind != kind) continue;
            if (ModuleTier.Of(m.Module) == tier) return For(m.Module, shooterFaction);
            anyTier ??= m.Module;
        }
        return Fallback(kind, tier, anyTier, shooterFaction);
    }

    /// <summary>The same, for the local drawings a driver is one of several modules.</summary>
    public static WeaponLook ForShot(
        ShotKind kind, int tier, IEnumerable<ModuleDef> drivers, string? shooterFaction = null)
    {
        ModuleDef? anyTier = null;
        foreach (var m in drivers)
        {
            // Modules with no Driver are skipped.
            if (m.Driver?.Kind != kind) continue;
            if (ModuleTier.Of(m) == tier) return For(m, shooterFaction);
            anyTier ??= m;
        }
        return Fallback(kind, tier, anyTier, shooterFaction);
    }

    private static WeaponLook Fallback(
        ShotKind kind, int tier, ModuleDef? anyTier, string? shooterFaction)
    {
        if (anyTier != null)
        {
            var hit = For(anyTier, shooterFaction);
            // Reuses that module's look when its tier already matches. Otherwise it rebuilds the
            // same family and people at the asked tier.
            return hit.Tier == tier ? hit : For(FamilyOf(anyTier), tier, PeopleOf(anyTier, shooterFaction));
        }
        // With no module, "" is not in Families, so the look takes the band's own hue with offset
        // 0.
        return For("", tier, PeopleOfFaction(shooterFaction) ?? WeaponPeople.Sol);
    }

    /// <summary>A look from a band, a module family's hue offset, and a tier.</summary>
    public static WeaponLook For(string family, int tier, WeaponPeople people)
    {
        // Tiers outside 0..5 are clamped, so the result's Tier may differ from the tier asked for.
        tier = Math.Clamp(tier, 0, 5);
        // Every people drawn needs an entry in Bands, or this lookup throws.
        var band = Bands[people];
        var (offset, saturation) = Families.GetValueOrDefault(family, (0f, 1f));
        // Sol's laser_turret at T5: 50 + 0 + 2 × 5 = 60°.
        float hue = Wrap(band.Hue + offset + band.Drift * tier);
        // Sol at T5 would reach 1.0 and is capped at 0.95.
        float sat = MathF.Min(0.95f, band.Saturation + 0.03f * tier);
        Vector3 linear = Linear(FromHsv(hue, sat, 1f));
        // T5 gives 1.4 times the band's gain.
        float gain = band.Gain * (1f + 0.08f * tier);
        // Haze, Glow and Core are 0.35, 1.6 and 5 times the gained colour, with the core 35%
        // toward white. The family's second value scales Width, which grows 18% per tier. Impact
        // runs from 1.0 at T0 to 2.0 at T5.
        return new WeaponLook(
            linear * 0.35f * gain, linear * 1.6f * gain,
            Vector3.Lerp(linear, Vector3.One, 0.35f) * 5f * gain,
            saturation * (1f + 0.18f * tier), gain, 1f + 0.2f * tier, tier, people, hue);
    }

    /// <summary>What a drawing with no module in hand falls back to.</summary>
    public static WeaponLook Default => For("laser_turret", 0, WeaponPeople.Sol);

    /// <summary>
    /// A drawing's colour recoloured toward a tint: the tint's own hue, with
    /// the draw's saturation held up the ladder, floored above the clear
    /// line. The beam draw lets a call override the shooter's colour (a
    /// pinned sim list's hue); this is that override done with the same
    /// power balance, so a pinned list is not a way to poach a brand.
    /// Memoised, looks and tints are few and repeat every frame.
    /// </summary>
    static readonly Dictionary<(WeaponLook, Vector3), WeaponLook> TintCache = new();

    public static WeaponLook Tinted(WeaponLook look, Vector3? tint)
    {
        // A null tint returns the look unchanged and uncached.
        if (tint is not Vector3 t) return look;
        if (TintCache.TryGetValue((look, t), out var hit)) return hit;
        if (TintCache.Count > 4096) TintCache.Clear();
        // Dividing by 1.6 inverts the Glow factor used in For. The tint's value is dropped, and
        // only its hue and saturation carry over.
        var (hue, sat, _) = ToHsv(Srgb(t / 1.6f));
        // A tint's hue is pushed clear of the markers. For's band hues pass through without this
        // step.
        hue = ClearOfMarkers(hue);
        // Raised 0.03 per tier, then floored at 0.55 and capped at 0.95.
        float saturation = Math.Clamp(sat + 0.03f * look.Tier, 0.55f, 0.95f);
        Vector3 linear = Linear(FromHsv(hue, saturation, 1f));
        // Gain, Width, Impact, Tier and People stay the look's own. Only the three colours and Hue
        // change.
        float gain = look.Gain;
        return TintCache[(look, t)] = look with
        {
            Haze = linear * 0.35f * gain,
            Glow = linear * 1.6f * gain,
            Core = Vector3.Lerp(linear, Vector3.One, 0.35f) * 5f * gain,
            Hue = hue,
        };
    }

    /// <summary>The identification markers, as the HUD states them.</summary>
    public static readonly (string Name, Vector3 Color)[] Markers =
    {
        ("friendly", new Vector3(0.3137255f, 0.76862746f, 1f)),
        ("friendly (colour-blind)", new Vector3(0.3372549f, 0.7058824f, 0.9137255f)),
        ("hostile", new Vector3(0.9411765f, 0.3137255f, 0.27450982f)),
        ("hostile (colour-blind)", new Vector3(0.9019608f, 0.43137255f, 0.078431375f)),
        ("own icon", new Vector3(0.4f, 0.72f, 1f)),
        ("friendly icon", new Vector3(0.45f, 0.85f, 0.65f)),
        ("hostile icon", new Vector3(1f, 0.42f, 0.36f)),
    };

    /// <summary>The people's ladder, its hue centre and how tier slides it.</summary>
    internal readonly record struct Band(float Hue, float Drift, float Saturation, float Gain);

    /// <summary>
    /// The bands. Glints carries the old engine colour, Raptor what the jump
    /// column has always read, Aisc the old projectile blue; the free people
    /// take what the palette had left at a gentler saturation.
    /// </summary>
    public static readonly IReadOnlyDictionary<WeaponPeople, Band> Bands =
        new Dictionary<WeaponPeople, Band>
        {
            [WeaponPeople.Sol] = new(50, 2f, 0.85f, 1f),
            [WeaponPeople.Calcine] = new(262, 0f, 0.62f, 1.05f),
            [WeaponPeople.Ossari] = new(92, -2f, 0.88f, 1f),
            [WeaponPeople.Hush] = new(232, 0f, 0.60f, 0.55f),
            [WeaponPeople.Glints] = new(342, -1f, 0.78f, 1f),
            [WeaponPeople.Vhar] = new(172, 0f, 0.50f, 0.85f),
            [WeaponPeople.Abyssal] = new(310, 0f, 0.80f, 0.85f),
        };

    /// <summary>Each module family's hue offset from its band, and its ladder's reach.</summary>
    static readonly Dictionary<string, (float Offset, float Saturation)> Families =
        new(StringComparer.Ordinal)
        {
            ["laser_turret"] = (0, 1f), ["drone_laser"] = (0, 0.8f), ["pulse_laser"] = (-3f, 1.1f),
            ["mass_driver"] = (-2, 1f), ["rocket_rack"] = (-2, 1f),
            ["guided_missile_launcher"] = (0, 1f), ["guided_missile_launcher_compact"] = (0, 0.9f),
            ["point_defence_turret"] = (3, 0.7f), ["arc_projector"] = (3, 1f),
            ["sighting_lance"] = (-4, 0.55f), ["census_designator"] = (3, 0.35f),
            ["interval_battery"] = (-3, 1.2f), ["proof_missile"] = (3, 1f),
            ["barbed_tendril"] = (-3, 1.3f), ["corroding_lance"] = (-4, 0.6f),
            ["maw_crusher"] = (-2, 2.2f), ["swarm_launcher"] = (2, 0.7f),
            ["blinding_spore_pod"] = (3, 1f),

            ["protocol_laser_turret"] = (0, 1f), ["protocol_pulse_laser"] = (3, 1.1f),
            ["protocol_mass_driver"] = (-3, 1f), ["acid_lance"] = (0, 1.1f),
            ["stinger_battery"] = (-3, 1f), ["thorn_spitter"] = (-2, 1f),
            ["spore_mine_layer"] = (2, 1f), ["seeker_spore_launcher"] = (0, 1f),
            ["nettle_curtain"] = (3, 0.7f),
        };

    /// <summary>
    /// The nearest hue, in half-degree steps, that keeps the clearance from every marker.
    /// </summary>
    public static float ClearOfMarkers(float hue)
    {
        // The marker hues are recomputed on every call.
        var markers = Markers.Select(m => ToHsv(m.Color).Hue).ToArray();
        // The test uses half a degree beyond the clearance, so a hue found on the half-degree grid
        // does not sit right on the edge.
        bool Clear(float h) => markers.All(m => HueDistance(h, m) >= MarkerClearance + 0.5f);
        // At each distance +step is tried before -step, so ties go upward. If no hue on the circle
        // clears every marker, the hue comes back unchanged.
        for (float step = 0; step <= 180f; step += 0.5f)
        {
            if (Clear(Wrap(hue + step))) return Wrap(hue + step);
            if (Clear(Wrap(hue - step))) return Wrap(hue - step);
        }
        return hue;
    }

    /// <summary>
    /// Folds negatives and large values alike: -30 becomes 330, and 725 becomes 5.
    /// </summary>
    public static float Wrap(float degrees) => ((degrees % 360f) + 360f) % 360f;

    public static float HueDistance(float a, float b)
    {
        // The shorter way round: 350 and 10 are 20 apart.
        float d = MathF.Abs(Wrap(a) - Wrap(b));
        return MathF.Min(d, 360f - d);
    }

    /// <summary>The hue (0–360), saturation (0–1) and value (0–1) of an sRGB colour.</summary>
    public static (float Hue, float Saturation, float Value) ToHsv(Vector3 c)
    {
        float hi = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        float lo = MathF.Min(c.X, MathF.Min(c.Y, c.Z));
        float d = hi - lo;
        // Black returns all zeros before d / hi could divide by zero.
        if (hi <= 0f) return (0f, 0f, 0f);
        // A grey (d near 0) has hue 0. The red branch's % can go negative, and Wrap folds it back:
        // (1, 0, 0.5) gives -30, returned as 330.
        float hue = d <= 1e-6f ? 0f
            : hi == c.X ? 60f * (((c.Y - c.Z) / d) % 6f)
            : hi == c.Y ? 60f * ((c.Z - c.X) / d + 2f)
            : 60f * ((c.X - c.Y) / d + 4f);
        return (Wrap(hue), d / hi, hi);
    }

    /// <summary>An sRGB colour from a hue, saturation and value (all 0–1, hue in degrees).</summary>
    public static Vector3 FromHsv(float hue, float saturation, float value)
    {
        // h lies in [0, 6). Its integer part picks one of six sectors, and sector 5 falls to the
        // default arm.
        float h = Wrap(hue) / 60f;
        float chroma = value * saturation;
        float x = chroma * (1f - MathF.Abs(h % 2f - 1f));
        float m = value - chroma;
        var (r, g, b) = (int)h switch
        {
            0 => (chroma, x, 0f), 1 => (x, chroma, 0f), 2 => (0f, chroma, x),
            3 => (0f, x, chroma), 4 => (x, 0f, chroma), _ => (chroma, 0f, x),
        };
        return new(r + m, g + m, b + m);
    }

    /// <summary>
    /// A plain 2.2 power, not the piecewise sRGB curve. Srgb below is its inverse.
    /// </summary>
    public static Vector3 Linear(Vector3 srgb) => new(
        MathF.Pow(srgb.X, 2.2f), MathF.Pow(srgb.Y, 2.2f), MathF.Pow(srgb.Z, 2.2f));

    /// <summary>
    /// Negatives are clamped first, since a fractional power of a negative number is NaN.
    /// </summary>
    public static Vector3 Srgb(Vector3 linear) => new(
        MathF.Pow(MathF.Max(0f, linear.X), 1f / 2.2f),
        MathF.Pow(MathF.Max(0f, linear.Y), 1f / 2.2f),
        MathF.Pow(MathF.Max(0f, linear.Z), 1f / 2.2f));
}
