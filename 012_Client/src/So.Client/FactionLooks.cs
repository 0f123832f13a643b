using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using So.Assets;
using So.Audio;
using So.Contracts;
using So.ClientCore;
using So.Patcher;
using So.Sim;

namespace So.Client;

//<summary>
// How each faction's ships and stations present, loaded from faction_looks.json, and the
// derivations from an NPC jig's colours onto a paint and a light table.
//</summary>
internal sealed class FactionLooks
{
    public const string Rebel = "rebel";
    public const string Pirate = "pirate";
    public const string CivPrefix = "civ_";
    public const string RebelSuffix = "_r";
    /// <summary>The CIV paint's bounds: a saturation below CivMinSaturation is raised to it unless
    /// the colour is near-grey, and the value is clamped between CivMinValue and CivMaxValue.</summary>
    public const float CivMinSaturation = 0.55f, CivMinValue = 0.30f, CivMaxValue = 0.90f;
    /// <summary>The light's saturation floor, higher than the paint's.</summary>
    public const float CivLightSaturation = 0.65f;

    /// <summary>The paint mask line for a look, or null when the look has none.</summary>
    public string MaskLook(string look) => _maskLooks.GetValueOrDefault(look);

    /// <summary>The paint assets to try for an art name, in order: the look's mask line first,
    /// then the worn ship or station skin.</summary>
    public IEnumerable<string> Paints(string art, string look, bool station)
    {
        // The mask line is yielded first, so Painted prefers it over the worn skin.
        if (MaskLook(look) is { } line)
        {
            yield return PaintMasks.Asset(art, line);
        }
        if ((station ? StationSkin(art) : ShipSkin(art)) is { } skin)
        {
            yield return skin;
        }
    }

    /// <summary>The first painted dress a model resolves to under a look, or null when none does.</summary>
    public CatalogueShip? Painted(ShipCatalogue skins, ShipCatalogue models, CatalogueShip model, string look, bool station)
    {
        // The first paint that resolves wins. Later ones are never tried.
        foreach (string paint in Paints(model.Name, look, station))
        {
            if (models.PaintFrom(skins, model, paint) is { } dress)
            {
                return dress;
            }
        }
        return null;
    }

    //<summary>
    // Loads from the content root, falling back to the empty table when the file is missing or
    // unreadable.
    //</summary>
    public static FactionLooks LoadOrEmpty(string assetRoot)
    {
        string path = Path.Combine(assetRoot, "assets", "faction_looks.json");
        try
        {
            // A missing file falls back to Empty quietly. An unreadable one is logged first.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : Empty;
        }
        catch (Exception error) when (error is IOException or JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            Console.Error.WriteLine("Faction looks unreadable (" + error.Message + "); rebels and pirates keep the default looks.");
            return Empty;
        }
    }

    public static FactionLooks Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        FactionLooks table = new()
        {
            KeepOneIn = root.TryGetProperty("keep_original_one_in", out JsonElement keep) ? keep.GetInt32() : 4,
        };
        if (root.TryGetProperty("worn_prefix", out JsonElement prefix))
        {
            // A JSON null keeps "worn_".
            table._prefix = prefix.GetString() ?? "worn_";
        }
        if (root.TryGetProperty("worn_ships", out JsonElement ships))
        {
            table._ships = [.. ships.EnumerateArray().Select(e => e.GetString())];
        }
        if (root.TryGetProperty("worn_stations", out JsonElement stations))
        {
            table._stations = [.. stations.EnumerateArray().Select(e => e.GetString())];
        }
        if (root.TryGetProperty("paint_masks", out JsonElement masks))
        {
            foreach (JsonProperty look in masks.EnumerateObject())
            {
                // A null value throws. LoadOrEmpty catches it, so one bad entry drops the whole
                // file to Empty.
                table._maskLooks[look.Name] = look.Value.GetString()
                    ?? throw new FormatException($"faction_looks.json: paint_masks/{look.Name} has no look");
            }
        }
        if (root.TryGetProperty("lights", out JsonElement lights))
        {
            foreach (JsonProperty look in lights.EnumerateObject())
            {
                // Ordinal: family names match case-sensitively.
                Dictionary<string, Vector3> families = new(StringComparer.Ordinal);
                foreach (JsonProperty family in look.Value.EnumerateObject())
                {
                    families[family.Name] = Hex(family.Value.GetString() ?? throw new FormatException($"faction_looks.json: {look.Name}/{family.Name} has no colour"));
                }
                table._lights[look.Name] = families;
            }
        }
        return table;
    }

    //<summary>
    // #rrggbb, sRGB 0-255, decoded to 0-1.
    //</summary>
    private static Vector3 Hex(string s)
    {
        // Exactly seven characters. A non-hex digit makes Convert.ToInt32 throw FormatException,
        // which LoadOrEmpty catches. "#ff8000" decodes to (1, 0.502, 0).
        if (s.Length != 7 || s[0] != '#')
        {
            throw new FormatException($"faction_looks.json: '{s}' is not #rrggbb");
        }
        return new Vector3(Convert.ToInt32(s.Substring(1, 2), 16), Convert.ToInt32(s.Substring(3, 2), 16), Convert.ToInt32(s.Substring(5, 2), 16)) / 255.0f;
    }

    //<summary>
    // The look a faction resolves to: rebel or pirate, or null for the default look.
    //</summary>
    public static string? LookOf(string faction) => faction switch
    {
        Rebel => Rebel,
        Pirate => Pirate,
        _ => null,
    };

    //<summary>
    // The look a holder's craft presents with: rebel colours for a rebel holder, else pirate
    // colours in a pirate system or for a tither-style holder, else null for the default look.
    //</summary>
    public static string? HolderLook(StrategicCivInfo? civ, string systemFaction)
    {
        if (civ is { Rebel: true })
        {
            return Rebel;
        }
        // Rebel is checked first, so a rebel holder in a pirate system keeps rebel colours.
        return systemFaction == Pirate || civ?.Style == "tither" ? Pirate : null;
    }

    //<summary>
    // A stable one-in-KeepOneIn choice of points that keep their original paint, keyed by the
    // point's id through a splitmix64 finaliser, so every client picks the same points.
    //</summary>
    public bool KeepsOriginal(uint id)
    {
        // Also keeps the modulo below from dividing by zero.
        if (KeepOneIn <= 0)
        {
            return false;
        }
        // unchecked lets the arithmetic wrap mod 2^64. The result depends only on id and
        // KeepOneIn, so changing a constant reshuffles the chosen points on every client at once.
        ulong x = unchecked(id + 0x9E3779B97F4A7C15UL);
        x = unchecked((x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL);
        x = unchecked((x ^ (x >> 27)) * 0x94D049BB133111EBUL);
        return (x ^ (x >> 31)) % (ulong)KeepOneIn == 0;
    }

    //<summary>
    // The people a hull belongs to by art name (<see cref="ModuleKits.FamilyOf"/> with the
    // rebel suffix read off, plus the AI's stations and hulks).
    //</summary>
    public static string? PeopleOf(string? art) =>
        art is null ? null
        : art.StartsWith("station_ai", StringComparison.Ordinal) || art.StartsWith("fort_protocol", StringComparison.Ordinal) || art.StartsWith("model_hulk", StringComparison.Ordinal)
            ? "ai"
            : ModuleKits.FamilyOf(art)?.Replace("_rebel", "", StringComparison.Ordinal);

    /// <summary>The worn ship-skin asset for <paramref name="art"/> under this table's prefix, or
    /// null when the art has no worn skin.</summary>
    public string? ShipSkin(string art) => _ships.Contains(art) ? _prefix + art : null;

    /// <summary>The worn station-skin asset, the same resolution for stations.</summary>
    public string? StationSkin(string art) => _stations.Contains(art) ? _prefix + art : null;

    //<summary>
    // The light colour for a look and a family: the family's own colour, else the look's
    // "default" entry, else null.
    //</summary>
    public Vector3? Colour(string look, string? family)
        => _lights.TryGetValue(look, out var families)
            ? family is not null && families.TryGetValue(family, out Vector3 colour)
                ? colour
                : families.TryGetValue("default", out Vector3 fallback) ? fallback : default(Vector3?)
            : default;

    //<summary>
    // The colour packed as 0xRRGGBB, sRGB 0-255 per byte, carried as a float.
    //</summary>
    public static float Pack(Vector3 srgb) =>
        (int)MathF.Round(srgb.X * 255f) << 16 |
        (int)MathF.Round(srgb.Y * 255f) << 8 |
        (int)MathF.Round(srgb.Z * 255f);

    /// <summary>The lights for a look and a family, or the default lights when the look has no
    /// colour for it.</summary>
    public ShipLights Lights(string look, string? family)
    {
        if (Colour(look, family) is not { } srgb)
        {
            // default(ShipLights) stands for the default lights.
            return default;
        }
        Vector3 linear = LightLooks.FromSrgb(srgb);
        // The packed value is at most 16777215, which a float's 24-bit significand holds exactly.
        // Pure red packs to 16711680.
        return new ShipLights(linear, linear, null, 0f, null, null, null, Pack(srgb));
    }

    /// <summary>The packed light colour for a station, or 0 when the look has none.</summary>
    public float StationLight(string look, string? family) => Colour(look, family) is { } srgb ? Pack(srgb) : 0f;

    /// <summary>
    /// The CIV look a ship's two palette entries classify to, or null for a legacy jig.
    /// </summary>
    public static string? CivLook(uint colourA, uint colourB, bool rebel = false) => LookNames.CivLook(colourA, colourB, rebel);

    /// <summary>The CIV look of an NPC ship entry, or null when it has no book.</summary>
    public static string? CivLookOf(NpcShipEntry? npc)
        => npc is { Book.Length: > 0 } ? CivLook(npc.ColourA, npc.ColourB, npc.Rebel) : null;

    /// <summary>The two CIV codes a look name carries, or null for a look defined elsewhere.</summary>
    public static (uint ColourA, uint ColourB)? CivColours(string look) => LookNames.CivColours(look);

    /// <summary>The paint for a CIV colour code: saturation raised to CivMinSaturation unless the
    /// colour is near-grey, value clamped between CivMinValue and CivMaxValue.</summary>
    public static Vector3 CivPaint(uint rgb)
    {
        var (h, s, v) = WeaponLooks.ToHsv(Rgb(rgb));
        // A saturation under 0.08 is left as is, so a near-grey is not pushed toward its arbitrary
        // hue. 0x202020 keeps saturation 0 and has its value raised from 0.125 to 0.30.
        return WeaponLooks.FromHsv(h, s < 0.08f ? s : MathF.Max(s, CivMinSaturation), Math.Clamp(v, CivMinValue, CivMaxValue));
    }

    /// <summary>The light for a CIV colour code: full value, saturation raised to
    /// CivLightSaturation, and a near-grey colour's saturation dropped to none.</summary>
    public static Vector3 CivLight(uint rgb)
    {
        var (h, s, _) = WeaponLooks.ToHsv(Rgb(rgb));
        // A near-grey light has zero saturation at full value, which is white.
        return WeaponLooks.FromHsv(h, s < 0.08f ? 0f : MathF.Max(s, CivLightSaturation), 1f);
    }

    // sRGB bytes to the 0-1 domain ToHsv and FromHsv live in.
    private static Vector3 Rgb(uint rgb) => new Vector3((rgb >> 16 & 0xFF), (rgb >> 8 & 0xFF), (rgb & 0xFF)) / 255f;

    /// <summary>The lights for one CIV ship jig from its colour A.</summary>
    public static ShipLights CivLights(uint colourA)
    {
        Vector3 colour = CivLight(colourA);
        Vector3 linear = LightLooks.FromSrgb(colour);
        return new ShipLights(linear, linear, null, 0f, null, null, null, Pack(colour));
    }

    /// <summary>One point in this many keeps its original paint; 0 or less keeps none.</summary>
    public int KeepOneIn { get; private init; } = 4;

    private string _prefix = "worn_";
    private HashSet<string> _ships = [];
    private HashSet<string> _stations = [];
    private Dictionary<string, Dictionary<string, Vector3>> _lights = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _maskLooks = new(StringComparer.Ordinal);

    //<summary>
    // The table with no entries, used when the file is missing or unreadable.
    //</summary>
    public static readonly FactionLooks Empty = new();

    /// <summary>The installed table; Empty until one is set.</summary>
    public static FactionLooks Current { get; set; } = Empty;
}
