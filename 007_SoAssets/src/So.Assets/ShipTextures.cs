using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace So.Assets;

/// <summary>
/// Ship texture baking helpers, pure functions: GLB image stripping,
/// texture-kind classification from export keys and texconv settings.
/// </summary>
public static class ShipTextures
{
    /// <summary>1×1 greyscale PNG (level 128). Stand-in for stripped images.</summary>
    public static readonly byte[] PlaceholderPng = GreyPixelPng();

    /// <summary>
    /// Rewrites a glb so embedded images are stripped but textureInfo
    /// indices stay valid: every buffer view referenced by an image is
    /// replaced by the shared 1×1 grey PNG, all other views keep their
    /// bytes, and image mimeTypes are normalised to image/png.
    /// </summary>
    public static byte[] StripImages(byte[] glb)
    {
        // A GLB opens with a 12-byte header and the JSON chunk's 8-byte header, so under 20 bytes
        // there is no JSON length to read; the magic is compared as a little-endian word.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67u) // 'glTF'
            throw new InvalidDataException("Not a GLB file.");
        // The JSON chunk length sits at byte 12 and its data starts at byte 20.
        int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
        var gltf = JsonNode.Parse(glb.AsSpan(20, jsonLen))!.AsObject();

        // Binary chunk (the only one in these exports).
        int binStart = 20 + jsonLen + 8;
        // The binary chunk's length word follows the JSON data and its bytes start 8 further on; a
        // file ending there gets length 0, so any view with bytes fails the bounds check.
        int binLength = glb.Length > binStart ? (int)BitConverter.ToUInt32(glb, 20 + jsonLen) : 0;

        var views = gltf["bufferViews"]?.AsArray() ?? new();
        // A view used by several images is still swapped only once.
        var referenced = new HashSet<int>();
        foreach (var img in gltf["images"]?.AsArray() ?? new())
        {
            var bv = img?["bufferView"];
            if (bv != null) referenced.Add(bv.GetValue<int>());
        }

        using var binOut = new MemoryStream();
        for (int i = 0; i < views.Count; i++)
        {
            var view = views[i]!.AsObject();
            while (binOut.Length % 4 != 0) binOut.WriteByte(0);
            int offset = view["byteOffset"]?.GetValue<int>() ?? 0;
            int length = view["byteLength"]!.GetValue<int>();
            // Checked against the chunk's stated length, so a view cannot reach into the JSON or
            // past the chunk.
            if (offset + length > binLength)
                throw new InvalidDataException("GLB buffer view outside the binary chunk.");
            // One 1×1 PNG shared by every image slot.
            byte[] viewBytes = referenced.Contains(i) ? PlaceholderPng : glb[(binStart + offset)..(binStart + offset + length)];
            // Views are repacked in index order, so every offset is rewritten against the new
            // buffer.
            view["byteOffset"] = (int)binOut.Length;
            view["byteLength"] = viewBytes.Length;
            binOut.Write(viewBytes);
        }
        while (binOut.Length % 4 != 0) binOut.WriteByte(0);

        foreach (var img in gltf["images"]?.AsArray() ?? new())
        {
            // Images referenced by URI keep their mimeType; only embedded ones now hold PNG bytes.
            if (img?["bufferView"] is not null) img["mimeType"] = "image/png";
        }
        var buffers = gltf["buffers"]?.AsArray();
        // Only the first buffer is resized, matching the single binary chunk written below.
        if (buffers is { Count: > 0 })
            buffers[0]!["byteLength"] = (int)binOut.Length;

        byte[] json = System.Text.Encoding.UTF8.GetBytes(gltf.ToJsonString());
        // The JSON chunk is padded with spaces to a multiple of 4, e.g. 1001 bytes becomes 1004.
        int jsonPadded = (json.Length + 3) / 4 * 4;
        using var result = new MemoryStream();
        var word = new byte[4];
        void Word(uint value) { BitConverter.GetBytes(value).CopyTo(word, 0); result.Write(word); }
        Word(0x46546C67u); Word(2u);
        // Total is the 12-byte header, the 8-byte JSON chunk header, the padded JSON, the 8-byte
        // BIN chunk header and the binary data.
        Word((uint)(20 + jsonPadded + 8 + binOut.Length));
        Word((uint)jsonPadded); Word(0x4E4F534Au); // 'JSON'
        result.Write(json);
        for (int i = json.Length; i < jsonPadded; i++) result.WriteByte((byte)' ');
        Word((uint)binOut.Length); Word(0x004E4942u); // 'BIN\0'
        binOut.Position = 0;
        binOut.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>
    /// Texture kind for an export key: albedo, orm, normal or emissive;
    /// a paint variant `_albedo_<variant>` counts as albedo. Null otherwise.
    /// </summary>
    public static string? Kind(string key)
    {
        // Albedo is tested first, so "hull_albedo_orm" counts as a paint variant and yields
        // albedo, not orm.
        return key.EndsWith("_albedo", StringComparison.Ordinal) || IsPaintVariant(key) ? "albedo"
             : key.EndsWith("_orm", StringComparison.Ordinal) ? "orm"
             : key.EndsWith("_normal", StringComparison.Ordinal) ? "normal"
             : key.EndsWith("_emissive", StringComparison.Ordinal) ? "emissive"
             : null;
    }

    /// <summary>A `_albedo_<variant>` key whose variant is 1–24 lowercase letters.</summary>
    public static bool IsPaintVariant(string key)
    {
        int at = key.LastIndexOf("_albedo_", StringComparison.Ordinal);
        // Zero rejects keys that begin with "_albedo_"; LastIndexOf makes the final occurrence set
        // the variant.
        if (at <= 0) return false;
        var tail = key.AsSpan(at + "_albedo_".Length);
        if (tail.Length > 24 || tail.Length == 0) return false;
        // Digits, capitals and underscores all reject, so "_albedo_red2" is no variant.
        foreach (char c in tail) if (c is < 'a' or > 'z') return false;
        return true;
    }

    /// <summary>sRGB colour data: albedo and emissive; ORM/normal linear.</summary>
    public static bool IsSrgb(string kind) => kind is "albedo" or "emissive";

    /// <summary>Colour maps BC7 sRGB, ORM BC7 linear, normals two-channel BC5.</summary>
    public static string TexconvFormat(string kind) => kind switch
    {
        "albedo" or "emissive" => "BC7_UNORM_SRGB",
        "orm" => "BC7_UNORM",
        _ => "BC5_UNORM", // two-channel normals
    };

    // sRGB textures get -srgb; linear ones tell texconv to ignore any sRGB tag.
    public static string[] TexconvColourArgs(bool srgb) => srgb ? ["-srgb"] : ["--ignore-srgb"];

    // Hand-rolled PNG: 1×1 8-bit greyscale, no imaging library needed.
    static byte[] GreyPixelPng()
    {
        using var png = new MemoryStream();
        void Chunk(string type, byte[] data)
        {
            // The CRC covers the chunk type and data but not the length word.
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var len = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, (uint)data.Length);
            png.Write(len); png.Write(body);
            var crc = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
            png.Write(crc);
        }
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // Width 1, height 1, bit depth 8, colour type 0 (greyscale), then default compression,
        // filter and interlace.
        Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0]);
        using var raw = new MemoryStream();
        // The zlib stream must be disposed before raw is read so its trailer is written; leaveOpen
        // keeps raw usable.
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            z.Write([0, 128]); // filter byte 0 + one sample
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static uint Crc32(byte[] data)
    {
        // Reflected CRC-32 as PNG uses it: start all ones, polynomial 0xEDB88320, invert at the
        // end.
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
