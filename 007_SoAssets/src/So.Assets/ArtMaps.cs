/*
 * Maps art kinds to the folders they are gathered from and decides which named images ship. It
 * also holds pixel routines that work on RGBA byte arrays with four bytes per pixel in row-major
 * order. SourceFolders lists a kind's folders, and ResolveSourceFolders expands its wildcard
 * entries against a local directory. DeriveAsteroidMaps turns a colour image into a packed
 * normal-and-height image plus one average-brightness value, using BoxBlur twice to split fine
 * detail from broad shading. Shrink halves an image until it fits a size limit.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using StbImageSharp;
using static System.Buffers.Binary.BinaryPrimitives;

namespace So.Assets;

public static class ArtMaps
{
    public const string Icons     = "icons";
    public const string Asteroids = "asteroids";
    public const string Planets   = "planets";
    public const string Portraits = "portraits";
    public const string Pictures  = "pictures";
    public const string Backdrops = "backdrops";
    public const string Sky       = "sky";

    /// <summary>
    /// Holds all seven kind constants in declaration order.
    /// </summary>
    public static readonly string[] Kinds = [Icons, Asteroids, Planets, Portraits, Pictures, Backdrops, Sky];

    public static readonly IReadOnlyList<string> SkyFiles =
    [
        "nebula_blue", "nebula_red", "nebula_green",
        "nebula_azure_01", "nebula_azure_02", "nebula_azure_03",
        "nebula_ember_01", "nebula_ember_02", "nebula_ember_03",
        "nebula_violet_01", "nebula_violet_02", "nebula_teal_01", "nebula_teal_02",
        "nebula_amber_01", "nebula_amber_02", "nebula_ink_01", "nebula_ink_02",
        "nebula_ash_01", "nebula_ash_02", "nebula_lattice_01", "nebula_lattice_02",
        "nebula_reef_01", "nebula_reef_02",
        "skyfeat_galaxies_a", "skyfeat_clusters_b", "skyfeat_gas_c", "skyfeat_remnants_d",
        "sky_shroud_ink", "sky_shroud_fog", "sky_shroud_veil", "sky_shroud_lanes",
        "nebula_pyre_01", "nebula_caustic_01", "nebula_spore_01",
    ];

    public static readonly IReadOnlyList<string> EarthMaps = ["planet_ocean", "clouds_layer", "city_lights"];

    private static readonly string[] SolShipTextures = ["sol_accent", "sol_dark", "sol_glow", "sol_hull"];

    public static bool IsSkyAtlas(string name) => name.StartsWith("skyfeat_", StringComparison.Ordinal);

    public const string CompressedFolder = "compressed_art";
    public const string ShippedFolder    = "art";
    public const string NormalSuffix       = "_n";
    public const string LuminanceExtension = ".lum";
    public const string FrontEndFolder     = "pictures_from_chatgpt/front_end";
    public const string FaceFolders        = "portraits_faces_*";

    public static bool IsInterfaceArt(string kind) => kind is Icons or Portraits or Pictures;

    /// <summary>The folders a kind draws from; an entry ending in <c>*</c> is a wildcard.</summary>
    public static IReadOnlyList<string> SourceFolders(string kind) => kind switch
    {
        Icons     => ["icons_from_models", "icons_from_chatgpt/materials", "icons_from_chatgpt/items", "icons_from_chatgpt/ui"],
        Asteroids => ["textures_from_chatgpt/asteroids", "textures_from_chatgpt/asteroids2"],
        Planets   => ["planets_from_chatgpt", "textures_from_chatgpt"],
        Portraits => ["portraits_from_chatgpt", FaceFolders],
        Pictures  => ["pictures_from_chatgpt", "planets_from_chatgpt", FrontEndFolder],
        Backdrops => ["backdrops_from_chatgpt"],
        Sky       => ["textures_from_chatgpt"],
        _         => [],
    };

    public static bool IsFullScreenPicture(string name) => name == "fe_title_key_art" || name.StartsWith("fe_origin_", StringComparison.Ordinal);

    /// <summary>
    /// A kind's source folders, with wildcard entries expanded to the matching directories under <paramref name="localRoot"/>.
    /// </summary>
	public static IEnumerable<string> ResolveSourceFolders(string localRoot, string kind) => SourceFolders(kind).SelectMany(source => !source.EndsWith('*') ? (IEnumerable<string>)[source] : Directory.Exists(localRoot)
        ? Directory.GetDirectories(localRoot, source).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal)
        : (IEnumerable<string>)[]);

    /// <summary>
    /// A leading underscore always blocks shipping. For Planets, &amp;&amp; binds tighter than ||,
    /// so a name ships if it starts with "sol_" and is not one of SolShipTextures, or if it is in
    /// EarthMaps. Unknown kinds ship everything else.
    /// </summary>
    public static bool Ships(string kind, string name) => (!name.StartsWith('_')) && (kind switch
    {
        Planets => name.StartsWith("sol_", StringComparison.Ordinal) && !SolShipTextures.Contains(name) || EarthMaps.Contains(name),
        Sky     => SkyFiles.Contains(name),
        Pictures => !name.StartsWith("sol_", StringComparison.Ordinal),
        _ => true
    });

	public static (byte[] RGBA, float Roughness) DeriveAsteroidMaps(int w, int h, byte[] rgba)
    {
        // Gamma-2.2 lookup built once per call so the per-pixel loop avoids MathF.Pow; for
        // example, 128 maps to about 0.22.
        var linear = new float[256];
        for (int i = 0; i < 256; i++)
        {
            linear[i] = MathF.Pow(i / 255f, 2.2f);
        }

        var luma = new float[w * h];
        var albedo = 0d;
        for (var k = 0; k < luma.Length; k++)
        {
            // Luminance weights applied to linearised red, green and blue, with alpha ignored. The
            // sum feeds the returned average, while luma keeps the square root, which spreads out
            // dark values.
            var l = 0.2126f * linear[rgba[k * 4 + 0]] + 0.7152f * linear[rgba[k * 4 + 1]] + 0.0722f * linear[rgba[k * 4 + 2]];
            albedo += l;
            luma[k] = MathF.Sqrt(l);
        }

        // The radius scales with width but is never below 2: w=1024 gives 25 and w=64 gives 2. Two
        // box passes give a smoother falloff than one.
        var r = Math.Max(2, w / 40);
        var blur = BoxBlur(luma, w, h, r);
        blur = BoxBlur(blur, w, h, r);

        var height = new float[w * h];
        // Coordinates wrap on both axes, so neighbours of edge pixels come from the opposite edge
        // and the result tiles; adding w or h first keeps -1 from going negative.
        float H(int xx, int yy) => height[((yy + h) % h) * w + ((xx + w) % w)];
        for (int i = 0; i < height.Length; ++i)
        {
            // High-pass detail: each pixel's brightness minus its blurred surroundings.
            height[i] = luma[i] - blur[i];
        }

        // Slope strength grows with width, so w=256 gives 2.2 and w=512 gives 4.4.
        var strength = w / 256f * 2.2f;
        var rgbaOut = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Central differences over the wrapped height field.
                var dx = (H(x + 1, y) - H(x - 1, y)) * 0.5f * strength;
                var dy = (H(x, y + 1) - H(x, y - 1)) * 0.5f * strength;

                // The normal (-dx, -dy, 1) is normalised and mapped from [-1, 1] to 0..255. A flat
                // pixel encodes as (127, 127, 255).
                var length = MathF.Sqrt(dx * dx + dy * dy + 1);
                var pixel = (y * w + x) * 4;
                rgbaOut[pixel + 0] = (byte)Math.Clamp((-dx / length * 0.5f + 0.5f) * 255, 0, 255);
                rgbaOut[pixel + 1] = (byte)Math.Clamp((-dy / length * 0.5f + 0.5f) * 255, 0, 255);
                rgbaOut[pixel + 2] = (byte)Math.Clamp((1f / length) * 255, 0, 255);
                // Alpha stores the height centred on 0.5 and scaled by 2.5, so zero height gives
                // 127 and values beyond ±0.2 clamp.
                rgbaOut[pixel + 3] = (byte)Math.Clamp((0.5f + height[y * w + x] * 2.5f) * 255, 0, 255);
            }
        }


        // The second value is the mean linear luminance, with a floor of 0.01.
        return (rgbaOut, (float)Math.Max(0.01, albedo / luma.Length));
    }

    /// <summary>
    /// Separable blur: a horizontal pass into tmp, then a vertical pass into dst, each keeping a
    /// running window sum. The cost per pixel therefore does not depend on radius, and the window
    /// wraps at the edges.
    /// </summary>
    private static float[] BoxBlur(float[] src, int w, int h, int radius)
    {
        var tmp = new float[src.Length];
        var dst = new float[src.Length];
        int diameter = 2 * radius + 1;
        for (int y = 0; y < h; ++y)
        {
            var sum = 0f;
            // Primes the window for x = 0, covering -radius through radius.
            for (int x = -radius; x <= radius; ++x) sum += src[y * w + (x + w) % w];
            for (int x = 0; x < w; ++x)
            {
                tmp[y * w + x] = sum / diameter;
                // Slides the window by adding the sample that enters and subtracting the one that
                // leaves.
                sum += src[y * w + (x + radius + 1) % w] - src[y * w + (x - radius + w) % w];
            }
        }

        for (int x = 0; x < w; ++x)
        {
            var sum = 0f;
            for (int y = -radius; y <= radius; ++y) sum += tmp[((y + h) % h) * w + x];
            for (int y = 0; y < h; ++y)
            {
                dst[y * w + x] = sum / diameter;
                sum += tmp[((y + radius + 1) % h) * w + x] - tmp[((y - radius + h) % h) * w + x];
            }
        }


        return dst;
    }

    /// <summary>
    /// Each pass averages 2×2 blocks with rounding (+2 before /4) and integer-halves both sides,
    /// dropping any odd last row or column. For example, 1000×600 with max 256 becomes 500×300,
    /// then 250×150. Input already within max comes back as the same array.
    /// </summary>
    public static (int w, int h, byte[] Rgba) Shrink(int w, int h, byte[] rgba, int max)
    {
        while (Math.Max(w, h) > max && w > 1 && h > 1)
        {
            var w2 = w / 2;
            var h2 = h / 2;
            var rgba2 = new byte[w2 * h2 * 4];
            for (int y = 0; y < h2; y++)
            {
                for (int x = 0; x < w2; x++)
                {
                    static int I(byte[] src, int srcW, int xx, int yy, int ch) => src[(yy * srcW + xx) * 4 + ch];
                    for (int c = 0; c < 4; c++)
                    {
                        rgba2[(y * w2 + x) * 4 + c] =
                            (byte)((I(rgba, w, 2 * x, 2 * y, c) + I(rgba, w, 2 * x + 1, 2 * y, c)
                                  + I(rgba, w, 2 * x, 2 * y + 1, c) + I(rgba, w, 2 * x + 1, 2 * y + 1, c) + 2) / 4);
                    }
                }
            }

            w = w2;
            h = h2;
            rgba = rgba2;
        }

        return (w, h, rgba);
    }
}

#pragma warning disable MA0048 // file name must match type name - multiple
/// <summary>
/// Record value equality compares StandIns by reference, because it is a list.
/// </summary>
public sealed record CraftArtType(String Type, String Craft, String Hull, Int32 Number, Single Length, String Smaller, String Legacy, IReadOnlyList<String> StandIns);
#pragma warning restore MA0048
