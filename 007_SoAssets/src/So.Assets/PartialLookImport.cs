/*
 * Turns a finished partial look set on disk into a ship skin under assets_local. Find walks the
 * given roots for sets whose marker and bake files all exist (Finished) and names each set by its
 * hull (ModelIn). Import then checks the hull and inputs, and does nothing when the source stamp
 * in skin.json still matches. Otherwise it builds three two-channel BC5 textures in a _staging_
 * folder and checks them by decoding them back on the CPU. Only then does it replace or set aside
 * the old skin and write skin.json. Looks reshapes the looks record, HalveTo shrinks oversized
 * masks, and Stamp fingerprints the inputs.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using StbImageSharp;

namespace So.Assets;

/// <summary>
/// Imports finished partial look sets (a zone mask, a bone mask and their looks record) as the
/// hull's mask_&lt;model&gt; ship skin.
/// </summary>
public static class PartialLookImport
{
    /// <summary>
    /// Each key names both a texture file (&lt;model&gt;_&lt;key&gt;.dds) and an entry of
    /// paint_mask.maps, in the order zones RG, zones BA, bones; Import treats the skin as current
    /// only when all three files exist.
    /// </summary>
    public const string ZonesRgKey = "pzrg";
    public const string ZonesBaKey = "pzba";
    public const string BonesKey = "pbone";
    /// <summary>
    /// The larger side of both masks is halved down to this, it is passed to the compressor, and it
    /// is written as detail_size.
    /// </summary>
    public const int Size = 2048;
    /// <summary>
    /// Every look that Looks emits carries exactly these five zones, with missing ones filled in.
    /// </summary>
    public static readonly string[] Zones = ["glow", "engines", "membrane", "tips", "bones"];

    /// <summary>
    /// Relaxed escaping keeps characters such as &lt; and &gt; literal in skin.json, for example in
    /// made_by.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Status is "skipped", "kept" or "built"; Note gives the reason or summarises the looks and
    /// leak counts.
    /// </summary>
    public sealed record Result(string Model, string Asset, string Status, string Note);

    /// <summary>A partial look set is worth installing only with everything it reads.</summary>
    public static bool Finished(string outDir) =>
        File.Exists(Path.Combine(outDir, "DONE.txt"))
        && File.Exists(Path.Combine(outDir, "bake", "DONE_BAKE.txt"))
        && File.Exists(Path.Combine(outDir, "bake", "zones.png"))
        && File.Exists(Path.Combine(outDir, "bake", "bones.png"))
        && File.Exists(Path.Combine(outDir, "bake", "looks.json"));

    /// <summary>
    /// The hull a set belongs to: the first .glb in it (ordinal order) that is not a _lod level.
    /// </summary>
    public static string? ModelIn(string outDir) =>
        !Directory.Exists(outDir)
            ? null
            : Directory.GetFiles(outDir, "*.glb")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => n is not null && !Regex.IsMatch(n!, @"_lod\d$"))
                .Order(StringComparer.Ordinal)
                .FirstOrDefault();

    /// <summary>
    /// A root that has its own out folder counts as one set; otherwise each subfolder's out is
    /// tried in ordinal order. Sets that are unfinished or hold no non-LOD .glb are dropped. The
    /// label joins the out folder's grandparent and parent names, so …/sets/hullA/out gives
    /// "sets/hullA".
    /// </summary>
    public static List<PartialLookSource> Find(IEnumerable<string> roots)
    {
        var found = new List<PartialLookSource>();
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> sets = Directory.Exists(Path.Combine(root, "out"))
                ? [Path.Combine(root, "out")]
                : Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(d => Path.Combine(d, "out"));
            foreach (var dir in sets.Where(Finished))
            {
                var bake = Path.Combine(dir, "bake");
                var model = ModelIn(dir);
                if (model is null) continue;
                found.Add(new PartialLookSource(
                    Model: model,
                    Out: dir,
                    Bake: bake,
                    Label: Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(dir))!) + "/" + Path.GetFileName(Path.GetDirectoryName(dir)!)));
            }
        }
        return found;
    }

    /// <summary>
    /// Import one partial look set as the hull's mask_&lt;model&gt; ship skin: the masks as three
    /// BC5 maps plus the looks record.
    /// </summary>
    public static Result Import(PartialLookSource src, string assetsLocal,
        PaintMaskImport.Compressor compress, string? backup, bool force = false, TextWriter? log = null)
    {
        log ??= TextWriter.Null;
        var skin = "mask_" + src.Model;
        var hull = Path.Combine(assetsLocal, "ships", src.Model);
        if (!Directory.Exists(hull))
            return new(src.Model, skin, "skipped", "no such model in assets_local/ships (import the hull first)");

        foreach (var need in new[] { src.Zones, src.Bones, src.LooksJson })
            if (!File.Exists(need))
                return new(src.Model, skin, "skipped", $"missing {Path.GetFileName(need)}");

        var stamp = Stamp(src);
        var skinDir = Path.Combine(assetsLocal, "skins", skin);
        var textures = Path.Combine(skinDir, "textures");
        var skinJson = Path.Combine(skinDir, "skin.json");
        var channelKeys = new[] { ZonesRgKey, ZonesBaKey, BonesKey };
        // A skin.json that is not valid JSON yields no stamp and so forces a rebuild, as does
        // force or any missing .dds.
        if (!force && File.Exists(skinJson) && channelKeys.All(k => File.Exists(Path.Combine(textures, src.Model + "_" + k + ".dds")))
            && StampOf(skinJson) == stamp)
            return new(src.Model, skin, "kept", "sources unchanged");

        // The looks record is parsed before anything is written, so a malformed record throws
        // without touching the staging or skin folders.
        var looks = Looks(File.ReadAllText(src.LooksJson));

        var staging = Path.Combine(assetsLocal, "skins", "_staging_" + skin);
        // Leftovers from an earlier run are cleared so that stale files can never be moved into
        // the skin.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        try
        {
            // Each key is a two-channel map: the zones' RGBA split into RG and BA, the grey bone
            // mask in R with G at zero.
            var zonesImage = Load(src.Zones, ColorComponents.RedGreenBlueAlpha);
            var bonesImage = Load(src.Bones, ColorComponents.Grey);
            // Throwing here leaves any existing skin untouched; the finally block still removes
            // staging.
            if (zonesImage.Width != bonesImage.Width || zonesImage.Height != bonesImage.Height)
                throw new InvalidDataException($"zones {zonesImage.Width}x{zonesImage.Height} and bones {bonesImage.Width}x{bonesImage.Height} differ");
            // Both masks have equal sizes and are halved to the same limit, so w and h also
            // describe the bones raster.
            var (w, h, rgba) = HalveTo(zonesImage.Width, zonesImage.Height, zonesImage.Data, 4, Size);
            var (_, _, bones) = HalveTo(bonesImage.Width, bonesImage.Height, bonesImage.Data, 1, Size);

            var channels = new (string key, Func<int, (byte A, byte B)> from)[]
            {
                (ZonesRgKey, i => (rgba[i * 4], rgba[i * 4 + 1])),
                (ZonesBaKey, i => (rgba[i * 4 + 2], rgba[i * 4 + 3])),
                (BonesKey, i => (bones[i], 0)),
            };
            var leaks = new List<string>();
            var texDir = Path.Combine(staging, "textures");
            Directory.CreateDirectory(texDir);
            foreach (var (key, from) in channels)
            {
                // Four bytes per texel; byte 2 stays zero and byte 3 is opaque.
                var raster = new byte[w * h * 4];
                for (var i = 0; i < w * h; i++)
                {
                    var (a, b) = from(i);
                    raster[i * 4 + 0] = a;
                    raster[i * 4 + 1] = b;
                    raster[i * 4 + 3] = 255;
                }
                var tga = Path.Combine(staging, src.Model + "_" + key + ".tga");
                File.WriteAllBytes(tga, PaintMaskImport.Tga(w, h, raster));
                var dds = Path.Combine(texDir, src.Model + "_" + key + ".dds");
                // The compressor's output is read back, so a wrong format or a resized map is
                // caught before the old skin is replaced.
                compress(tga, dds, "BC5_UNORM", false, Size, false);
                var written = DdsFile.Read(File.ReadAllBytes(dds));
                // 83: DXGI_FORMAT_BC5_UNORM
                if (written.Format != DdsFile.Bc5Unorm || written.Width != w || written.Height != h)
                    throw new InvalidDataException($"{dds}: not a {w}x{h} BC5 map");
                // Leak check: the decoded values are compared with the same source bytes the
                // raster was built from.
                var stored = DecodeBc5(written, 0);
                var leaked = 0;
                for (var i = 0; i < w * h; i++)
                {
                    var (a, b) = from(i);
                    // A texel counts once when either channel was exactly 0 in the source but
                    // decodes as nonzero. For example, 12 such texels in pzrg become "pzrg 12" in
                    // zero_leaks and in the note.
                    if ((a == 0 && stored[i * 2] != 0) || (b == 0 && stored[i * 2 + 1] != 0)) leaked++;
                }
                if (leaked > 0) leaks.Add($"{key} {leaked}");
                File.Delete(tga);
            }

            // The old skin is deleted when it is itself a partial skin or there is nowhere to back
            // it up. Any other skin format is kept in the backup folder.
            if (Directory.Exists(skinDir))
                if (IsPartial(skinJson) || backup is null)
                    Directory.Delete(skinDir, recursive: true);
                else
                {
                    // A skin of another format: set it aside rather than delete it.
                    var moved = Path.Combine(backup, "skins", skin);
                    // When that backup name is taken, a UTC timestamp down to the second is
                    // appended.
                    if (Directory.Exists(moved)) moved += "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                    Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
                    MoveDirectory(skinDir, moved);
                    log.WriteLine($"     {skin}: the old set (another format) moved to {moved}");
                }
            // The verified textures folder is moved in whole, and skin.json is written last.
            Directory.CreateDirectory(skinDir);
            Directory.Move(texDir, textures);

            // maps lists the channel keys in the same order as the channels array; base is null
            // and accent false.
            var json = new JsonObject
            {
                ["skin_id"] = skin,
                ["hull_type"] = src.Model,
                ["name"] = "Partial looks",
                ["kind"] = "ship",
                ["slot"] = "paint",
                ["made_by"] = "scripts/assets/import-organic-looks.ps1 (OB, ADR 0310): the organic partial looks; worn as mask_<model>.<look> (native: the painted texture); not listed for sale",
                ["source"] = src.Label,
                ["source_stamp"] = stamp,
                ["zero_leaks"] = leaks.Count == 0 ? "none" : string.Join(", ", leaks),
                ["paint_mask"] = new JsonObject
                {
                    ["format"] = "partial",
                    ["base"] = null,
                    ["accent"] = false,
                    ["detail_size"] = Size,
                    ["maps"] = new JsonArray(channels.Select(k => (JsonNode)k.key).ToArray()),
                    ["looks"] = looks,
                },
            };
            File.WriteAllText(skinJson, json.ToJsonString(Indented) + "\n", new UTF8Encoding(false));
            var note = $"{looks.Count} looks ({string.Join(", ", looks.Select(l => l.Key))}); texels outside the masks that left 0: {(leaks.Count == 0 ? "none" : string.Join(", ", leaks))}";
            log.WriteLine($"OK   {skin} (partial): {note}");
            return new(src.Model, skin, "built", note);
        }
        finally
        {
            // Runs on success and on any throw. After a successful build only the emptied staging
            // folder remains, because the .tga files were deleted and textures moved out.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// The looks map: id → name + zones, each zone its linear colour and strength; a zone the
    /// record leaves out gets white at zero strength.
    /// </summary>
    public static JsonObject Looks(string looksJson)
    {
        // GetProperty throws when looks, zones or id is missing, and colour_linear needs at least
        // three numbers.
        using var doc = JsonDocument.Parse(looksJson);
        var looks = new JsonObject();
        foreach (var look in doc.RootElement.GetProperty("looks").EnumerateArray())
        {
            var zones = new JsonObject();
            foreach (var zone in Zones)
            {
                if (!look.GetProperty("zones").TryGetProperty(zone, out var t))
                {
                    zones[zone] = new JsonArray(1.0, 1.0, 1.0, 0.0); // native
                    continue;
                }
                var c = t.GetProperty("colour_linear");
                zones[zone] = new JsonArray(
                    c[0].GetDouble(), c[1].GetDouble(), c[2].GetDouble(),
                    t.GetProperty("strength").GetDouble());
            }
            // Looks are keyed by id, so a repeated id replaces the earlier look.
            looks[look.GetProperty("id").GetString()!] = new JsonObject
            {
                ["name"] = look.TryGetProperty("name", out var n) ? n.GetString() : null,
                ["zones"] = zones,
            };
        }
        return looks;
    }

    /// <summary>
    /// Halve a raster (rounded 2x2 average, edges clamped) until its larger side fits size.
    /// </summary>
    public static (int W, int H, byte[] Data) HalveTo(int w, int h, byte[] data, int channels, int size)
    {
        // Each pass halves both sides with integer division. For example, 5000x3000 becomes
        // 2500x1500 and then 1250x750 with size 2048; an odd last row or column is dropped.
        while (Math.Max(w, h) > size)
        {
            var nw = Math.Max(1, w / 2);
            var nh = Math.Max(1, h / 2);
            var next = new byte[nw * nh * channels];
            for (var y = 0; y < nh; y++)
                for (var x = 0; x < nw; x++)
                    for (var c = 0; c < channels; c++)
                    {
                        // Clamping matters only when a side is 1. For example, a 4096x1 raster
                        // keeps height 1 and reads row 0 twice.
                        int At(int dx, int dy) => data[(Math.Min(y * 2 + dy, h - 1) * w + Math.Min(x * 2 + dx, w - 1)) * channels + c];
                        // The +2 rounds to nearest: samples 1, 2, 2, 2 give (7+2)/4 = 2.
                        next[(y * nw + x) * channels + c] = (byte)((At(0, 0) + At(1, 0) + At(0, 1) + At(1, 1) + 2) / 4);
                    }
            (w, h, data) = (nw, nh, next);
        }
        return (w, h, data);
    }

    /// <summary>
    /// CPU BC5 decode of one mip level: two BC4 blocks of 8 bytes per 16-byte block, values 0..1,
    /// two floats per texel.
    /// </summary>
    public static float[] DecodeBc5(DdsFile file, int level)
    {
        var mip = file.Mips[level];
        var outData = new float[mip.Width * mip.Height * 2];
        // Block counts round up, so a width of 6 needs 2 blocks.
        var blocksX = (mip.Width + 3) / 4;
        var blocksY = (mip.Height + 3) / 4;
        Span<float> table = stackalloc float[8];
        for (var by = 0; by < blocksY; by++)
            for (var bx = 0; bx < blocksX; bx++)
                for (var channel = 0; channel < 2; channel++)
                {
                    // Blocks are 16 bytes in row-major order; the first 8 bytes hold channel 0 and
                    // the next 8 hold channel 1.
                    var off = mip.Offset + ((by * blocksX + bx) * 16) + (channel * 8);
                    var (e0, e1) = (file.Data[off], file.Data[off + 1]);
                    table[0] = e0 / 255.0f;
                    table[1] = e1 / 255.0f;
                    // Eight-value mode: the divisor 1785 is 7·255. With e0=255 and e1=0,
                    // table[2..7] are 6/7 down to 1/7.
                    if (e0 > e1)
                        for (var i = 1; i < 7; i++)
                            table[i + 1] = (((7 - i) * e0) + (i * e1)) / 1785.0f;
                    else
                    {
                        // Six-value mode: the divisor is 5·255, and the last two entries are
                        // exactly 0 and 1.
                        for (var i = 1; i < 5; i++)
                            table[i + 1] = (((5 - i) * e0) + (i * e1)) / 1275.0f;
                        table[6] = 0f;
                        table[7] = 1f;
                    }
                    ulong bits = 0;
                    // The six bytes after the endpoints form 48 bits, 3 bits per texel, for 16
                    // texels.
                    for (var i = 0; i < 6; i++)
                        bits |= (ulong)file.Data[off + 2 + i] << (8 * i);
                    for (var i = 0; i < 16; i++)
                    {
                        // Texel order is x + 4y within the 4x4 block.
                        var x = (bx * 4) + (i % 4);
                        var y = (by * 4) + (i / 4);
                        // Edge blocks of sizes that are not a multiple of 4 carry texels outside
                        // the image, which are skipped.
                        if (x >= mip.Width || y >= mip.Height) continue;
                        outData[((y * mip.Width) + x) * 2 + channel] = table[(int)((bits >> (3 * i)) & 7)];
                    }
                }
        return outData;
    }

    /// <summary>
    /// The fingerprint covers each input's name, byte length and last write time. Hashing
    /// "partial|name:len:ticks|…" and keeping the first 16 hex digits gives 8 bytes of the SHA-256.
    /// </summary>
    public static string Stamp(PartialLookSource src)
    {
        var b = new StringBuilder("partial");
        foreach (var p in new[] { src.Zones, src.Bones, src.LooksJson })
        {
            var fi = new FileInfo(p);
            b.Append('|').Append(fi.Name).Append(':').Append(fi.Length).Append(':').Append(fi.LastWriteTimeUtc.Ticks);
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString())))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when source_stamp is absent or the file is not JSON, which never equals a fresh
    /// stamp.
    /// </summary>
    private static string? StampOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            return doc.RootElement.TryGetProperty("source_stamp", out var v) ? v.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing or unparsable skin.json counts as not partial, so Import backs it up when a backup
    /// folder is given.
    /// </summary>
    private static bool IsPartial(string json)
    {
        try
        {
            if (!File.Exists(json)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            return doc.RootElement.TryGetProperty("paint_mask", out var m)
                && m.TryGetProperty("format", out var f) && f.GetString() == "partial";
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// The image is decoded to the requested component count: 4 bytes per texel for zones and 1 for
    /// bones.
    /// </summary>
    private static ImageResult Load(string path, ColorComponents components)
        => ImageResult.FromMemory(File.ReadAllBytes(path), components);

    /// <summary>Move the directory (rename on the same volume, copy and delete otherwise).</summary>
    private static void MoveDirectory(string from, string to)
    {
        // Same path root (compared case-insensitively): a plain rename; otherwise the tree is
        // copied.
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(from)), Path.GetPathRoot(Path.GetFullPath(to)), StringComparison.OrdinalIgnoreCase))
            { Directory.Move(from, to); return; }
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        // Creates the target even when the source has no subfolders; copies never overwrite
        // existing files.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), overwrite: false);
        // The source is removed only after every file has been copied.
        Directory.Delete(from, recursive: true);
    }
}
