using System.Collections.Concurrent;
using System.Globalization;
using StbImageSharp;
using So.Assets;
using So.Client.Gfx;
using Vortice.Direct3D11;

namespace So.Client.Mining;

/// <summary>One rock's bound maps. Scale is the brightness factor that brings its
/// own measured luminance onto the target.</summary>
internal sealed record AsteroidTexture(
    ID3D11ShaderResourceView Albedo, ID3D11ShaderResourceView Normal, float Scale);

/// <summary>
/// Shared by the prefetch workers and the render thread. Pending is keyed by the found path and
/// Scales by the full-path cache key, so a rock uploaded under one spelling of its path is still
/// skipped by Prefetch.
/// </summary>
internal static class AsteroidTextures
{
    /// <summary>Each asteroid image's decode, its derived normal map and its measured
    /// luminance, built off the render thread. Lazy, so concurrent callers for the
    /// same path share one job instead of decoding twice.</summary>
    private static readonly ConcurrentDictionary<string, Lazy<(ImageResult Img, byte[] Normal, float Scale)>> Pending
        = new();

    /// <summary>The measured luminance of each image already uploaded, under its
    /// cache key, so a later load of the same rock can reuse both maps. Only the
    /// render thread reads or writes this.</summary>
    private static readonly Dictionary<string, float> Scales = new Dictionary<string, float>();

    /// <summary>Reads and derives every rock the sector draws on the worker pool, so
    /// that Load later finds the work done and only has to create the shader views,
    /// which needs the renderer's device. Baked DDS art and images already uploaded
    /// are skipped and in-flight ones are shared, so it can be called any number of
    /// times.</summary>
    public static void Prefetch(string? repoRoot, params string[] names)
    {
        // Names with no art drop out at OfType. DDS art is read directly by Load, so it is not
        // decoded here. Distinct makes two names that resolve to one file decode once.
        var paths = names.Select(n => Find(repoRoot, n)).OfType<ArtFile>().Where(a => !a.Dds)
            .Select(a => a.Path).Distinct()
            .Where(p => !Scales.ContainsKey("asteroid:" + Path.GetFullPath(p))).ToArray();
        // Reading Value forces each Lazy to run. Prefetch returns only after every listed image
        // has been decoded.
        Parallel.ForEach(paths, p => _ = Pending.GetOrAdd(p, Decode).Value);
    }

    /// <summary>The decode of one image and the derivation from it, off the render
    /// thread. The bytes are read in one go, so no file handle is held while STB
    /// decodes. No GPU object is made here.</summary>
    private static Lazy<(ImageResult Img, byte[] Normal, float Scale)> Decode(string path) => new(() =>
    {
        // Forcing four components makes Data exactly Width * Height * 4 bytes, whatever channels
        // the file holds.
        var img = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
        var (normal, scale) = ArtMaps.DeriveAsteroidMaps(img.Width, img.Height, img.Data);
        return (img, normal, scale);
    });

    public static AsteroidTexture? Load(
        Renderer renderer, string? repoRoot, float targetLuminance, params string[] names)
    {
        var art = Find(repoRoot, names);
        if (art is null) return null;
        var path = art.Path;
        // One rock failing is skipped, it never gets in the way of the rocks that
        // would have worked.
        try
        {
            var cache = renderer.Textures;
            // Baked DDS: the normal map sits beside it as _n.dds and its measured
            // luminance in a .lum sidecar, so nothing has to be decoded or derived.
            if (art.Dds)
            {
                // Invariant culture, so a sidecar holding "0.42" parses the same on a machine
                // whose locale uses a decimal comma.
                var lum = float.Parse(
                    File.ReadAllText(Sidecar(path, ".lum")), CultureInfo.InvariantCulture);
                // The 0.01 floor keeps a zero luminance from dividing by zero. It caps Scale at
                // 100 times the target: target 0.5 with lum 0 gives 50.
                return new AsteroidTexture(
                    cache.FromDds(path),
                    cache.FromDds(Sidecar(path, "_n.dds")),
                    targetLuminance / Math.Max(0.01f, lum));
            }
            // The cache key of the albedo; the normal map sits under the same key
            // with "#n" appended.
            var key = "asteroid:" + Path.GetFullPath(path);
            // Already uploaded by an earlier load of the same image: reuse both maps
            // and the measured scale.
            if (cache.TryGet(key, out var cached) && cache.TryGet(key + "#n", out var cachedNormal)
                && Scales.TryGetValue(key, out var hit))
                return new AsteroidTexture(cached, cachedNormal, targetLuminance / hit);
            // Decoded and derived on a worker, usually already finished if the sector
            // prefetched its rocks; what is left here is two view creations.
            var (img, normal, scale) = Pending.GetOrAdd(path, Decode).Value;
            // Dropped once taken, so the decoded pixels are not held after upload. A later load
            // goes through the cached path instead.
            Pending.TryRemove(path, out _);
            // Stored before the uploads. The reuse check also needs both views in the cache, so an
            // upload that throws leads to a fresh decode next time rather than a half hit.
            Scales[key] = scale;
            var albedo = cache.FromPixels(key, img.Width, img.Height, img.Data, srgb: true);
            // Not sRGB, because the normal map holds directions rather than colours and must not
            // be gamma-converted on sampling.
            var normalView = cache.FromPixels(key + "#n", img.Width, img.Height, normal, srgb: false);
            return new AsteroidTexture(albedo, normalView, targetLuminance / scale);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Asteroid texture {Path.GetFileName(path)} skipped: {e.Message}");
            return null;
        }
    }

    /// <summary>The art behind the first name that has any, with whether it is a
    /// baked DDS. A DDS missing its normal map or its .lum falls back to the PNG in
    /// the checkout, if there is one.</summary>
    private static ArtFile? Find(string? repoRoot, params string[] names)
    {
        foreach (var name in names)
        {
            var hit = GameArt.Find("asteroids", name, GameArt.AssetRoot, repoRoot);
            if (hit is null) continue;
            // A DDS named for a rock that never got its normals and its Scale.
            if (hit.Dds && (!File.Exists(Sidecar(hit.Path, "_n.dds")) || !File.Exists(Sidecar(hit.Path, ".lum"))))
            {
                // Without a checkout there is no PNG to fall back to, so the next name is tried.
                if (repoRoot is null) continue;
                var png = ArtMaps.SourceFolders("asteroids").Select(f => Path.Combine(repoRoot, "assets_local", f, name + ".png"))
                    .FirstOrDefault(File.Exists);
                if (png is not null) return new ArtFile(png, false);
                // Neither a complete DDS nor a PNG for this name.
                continue;
            }
            return hit;
        }
        return null;
    }

    /// <summary>
    /// For "rock.dds", "_n.dds" gives "rock_n.dds" and ".lum" gives "rock.lum", both in the same
    /// folder.
    /// </summary>
    private static string Sidecar(string dds, string suffix) =>
        Path.Combine(Path.GetDirectoryName(dds)!, Path.GetFileNameWithoutExtension(dds) + suffix);
}
