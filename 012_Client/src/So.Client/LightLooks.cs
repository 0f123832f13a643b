using So.UI;
using System.Numerics;
using System.Text.Json;

namespace So.Client;

/// <summary>How an earned light reads: a built-in colour by asset id, or the colour a skin folder names.</summary>
internal static class LightLooks
{
    /// <summary>Self-lamps, jump-flash and earned beams out-light a normal lamp at equal radius. One
    /// constant, shared by every light that asks (>1 means "stronger than the lamp").</summary>
    public const float Strength    = 1.6f;
    /// <summary>The second arrival's trail, in seconds.</summary>
    public const float SecondArrivalEcho = 4f;

    /// <summary>The built-in light for an asset id; <c>null</c> for anything a skin folder supplies.</summary>
    public static (Vector3 Colour, float TrailSeconds)? Earned(string asset, int seed = 0) => asset switch
    {
        "enc.first_lamp"              => (FromSrgb(new Vector3(1f, 0.62f, 0.23f)), 0f),
        "enc.first_lamp_lit"          => (Seeded(seed, 18f, 40f, 0.55f), 0f),
        "enc.second_arrival_first"    => (FromSrgb(new Vector3(0.8f, 0.85f, 1f)), SecondArrivalEcho),
        "enc.second_arrival"          => (Seeded(seed, 190f, 70f, 0.35f), SecondArrivalEcho),
        "enc.beam.slag"               => (FromSrgb(new Vector3(0.62f, 0.78f, 0.16f)), 0f),
        "enc.beam.bile_green"         => (FromSrgb(new Vector3(0.36f, 0.72f, 0.22f)), 0f),
        "enc.beam.challenge_gold"     => (FromSrgb(new Vector3(0.94f, 0.72f, 0.2f)), 0f),
        "enc.beam.hunter_green"       => (FromSrgb(new Vector3(0.1f, 0.56f, 0.4f)), 0f),
        "enc.beam.zero_white"         => (FromSrgb(new Vector3(0.96f, 0.97f, 1f)), 0f),
        "enc.beam.bell_bronze"        => (FromSrgb(new Vector3(0.72f, 0.46f, 0.2f)), 0f),
        "enc.trail.bell_bronze"       => (FromSrgb(new Vector3(0.76f, 0.52f, 0.26f)), 0f),
        "enc.beam.choir_violet"       => (FromSrgb(new Vector3(0.52f, 0.2f, 0.86f)), 0f),
        "enc.trail.ash"               => (FromSrgb(new Vector3(0.9f, 0.5f, 0.28f)), 0f),
        "enc.trail.pale_frost"        => (FromSrgb(new Vector3(0.86f, 0.94f, 0.97f)), 0f),
        "enc.trail.green_spore"       => (FromSrgb(new Vector3(0.44f, 0.6f, 0.3f)), 0f),
        "enc.beam.void"               => (FromSrgb(new Vector3(0.36f, 0.06f, 0.54f)), 0f),
        "enc.glow.void"               => (FromSrgb(new Vector3(0.42f, 0.08f, 0.66f)), 0f),
        "enc.trail.void"              => (FromSrgb(new Vector3(0.22f, 0.03f, 0.34f)), 0f),
        _                             => null,
    };

    /// <summary>A colour in the hue band from <paramref name="from"/> over <paramref name="span"/>
    /// degrees, picked by the seed's low byte, with its saturation raised in steps and capped.</summary>
    public static Vector3 Seeded(int seed, float from, float span, float saturation)
    {
        // Only the seed's low byte counts, so seeds 256 apart give the same colour; p is 0 to 255.
        var p = (uint)(seed & 0xFF);
        // 37 is odd, so p*37 mod 256 visits all 256 values once each. The band runs from its start
        // to its end inclusive. Example: p=1 gives 37/255 ≈ 0.145, so from 18 over 40 the hue is
        // about 23.8.
        var hue = from + span * (((p * 37u) % 256) / 255f);
        // Saturation rises in eight steps of up to 0.3. Example: p=1 gives 11 mod 8 = 3, so 3/7 ×
        // 0.3 ≈ 0.129, and 0.55 becomes about 0.68.
        var sat = saturation + 0.3f * (((p * 11u) % 8) / 7f);
        // The cap keeps the highest steps just short of full saturation; brightness is always 1.
        return FromSrgb(WeaponLooks.FromHsv(hue, MathF.Min(sat, 0.95f), 1));
    }

    /// <summary>One of the kit's lamps by its authored look: sRGB to linear, strength on top.</summary>
    public static Vector3 FromSrgb(Vector3 srgb) => WeaponLooks.Linear(srgb) * Strength;

    /// <summary>A skin folder's authored light colour and trail from its skin.json, or <c>null</c>
    /// when it has none or it cannot be read.</summary>
    public static (Vector3 Colour, float TrailSeconds)? FromFolder(string dir)
    {
        var path = Path.Combine(dir, "skin.json");
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A missing or malformed colour rejects the whole look, and the trail is then never
            // read. GetString on a non-string throws InvalidOperationException, which the catch
            // below turns into null.
            if (!doc.RootElement.TryGetProperty("colour", out var c) || ParseHex(c.GetString()) is not { } col)
                return null;
            // A missing or non-numeric echo means no trail. Any value is clamped to 0–10 seconds.
            var trail = doc.RootElement.TryGetProperty("echo_seconds", out var e) && e.TryGetSingle(out var et)
                ? Math.Clamp(et, 0f, 10f) : 0f;
            return (FromSrgb(col), trail);
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Takes only "#rrggbb". Example: "#FF8000" gives (1, 0.502, 0), since 0x80 is 128 and 128/255
    /// ≈ 0.502.
    /// </summary>
    public static Vector3? ParseHex(string? hex) =>
        hex is { Length: 7 } && hex[0] == '#' &&
        uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? new Vector3(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f) : null;
}
