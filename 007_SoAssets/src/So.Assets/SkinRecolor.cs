using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace So.Assets;

/// <summary>
/// Per-company ship recolouring: the template names, for each
/// template-coloured part, the paint slot it shows. A company pick
/// becomes a name→sRGB scheme baked into the albedo; slots without
/// a pick keep their colour, and parts whose slot is off for a vessel
/// (paint:"none") keep the template colour.
/// </summary>
public sealed record TemplateSlot(string Slot, byte R, byte G, byte B, string Paint);

public static class SkinRecolor
{
    public static IReadOnlyList<TemplateSlot> ReadSlots(string templateJson)
    {
        var slots = new List<TemplateSlot>();
        using var doc = JsonDocument.Parse(templateJson);
        foreach (var slot in doc.RootElement.GetProperty("slots").EnumerateArray())
        {
            // Colours are "RRGGBB" with an optional leading '#'; fewer than six hex digits throws.
            // A JSON null paint becomes "".
            string colour = slot.GetProperty("colour").GetString()!.TrimStart('#');
            slots.Add(new(slot.GetProperty("slot").GetString()!,
                Hex(colour, 0), Hex(colour, 2), Hex(colour, 4),
                slot.GetProperty("paint").GetString() ?? ""));
        }
        return slots;
    }

    static byte Hex(string hex, int at) =>
        byte.Parse(hex.AsSpan(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // Colour match within tolerance per pixel, then unmatched pixels take a
    // matched neighbour's slot for `bleed` rings.
    public static int[] SlotMap(byte[] templateRgba, int width, int height,
        IReadOnlyList<TemplateSlot> slots, int tolerance = 10, int bleed = 2)
    {
        // One entry per pixel holding a slot index or -1; templateRgba needs width*height*4 bytes
        // and its alpha is ignored.
        var map = new int[width * height];
        for (int at = 0; at < map.Length; at++)
        {
            int r = templateRgba[at * 4], g = templateRgba[at * 4 + 1], b = templateRgba[at * 4 + 2];
            map[at] = -1;
            // Tolerance applies per channel and the first matching slot wins, so slot order
            // settles overlaps; with 10, (100,100,100) matches (110,90,105) but not (111,100,100).
            for (int s = 0; s < slots.Count; s++)
                if (Math.Abs(r - slots[s].R) <= tolerance && Math.Abs(g - slots[s].G) <= tolerance
                    && Math.Abs(b - slots[s].B) <= tolerance) { map[at] = s; break; }
        }
        for (int ring = 0; ring < bleed; ring++)
        {
            // Growing into a copy makes each ring read only the previous one, so bleed 2 reaches
            // pixels two 4-neighbour steps from a match.
            var grown = (int[])map.Clone();
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Matched pixels never change; only unmatched ones take a neighbour's slot.
                if (map[y * width + x] >= 0) continue;
                foreach (var (dx, dy) in Neighbours)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                    int n = map[ny * width + nx];
                    if (n >= 0 && (grown[y * width + x] < 0
                        || (slots[grown[y * width + x]].Paint == "none" && slots[n].Paint != "none")))
                        grown[y * width + x] = n; // a painted slot beats a template-coloured one
                }
            }
            map = grown;
        }
        return map;
    }

    static readonly (int dx, int dy)[] Neighbours = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    // Luma is measured in linear light (gamma 2.2) and encoded back to sRGB.
    static byte ToSrgb(float v) => (byte)Math.Clamp(
        MathF.Round(MathF.Pow(Math.Clamp(v, 0f, 1f), 1 / 2.2f) * 255f), 0f, 255f);

    /// <summary>
    /// Maps an sRGB byte to linear light with the same 2.2 gamma ToSrgb inverts.
    /// </summary>
    static readonly float[] ToLinear =
        Enumerable.Range(0, 256).Select(i => MathF.Pow(i / 255f, 2.2f)).ToArray();

    /// <summary>
    /// Rec. 709 luma weights, applied to linear values.
    /// </summary>
    static float Luma(float r, float g, float b) => 0.2126f * r + 0.7152f * g + 0.0722f * b;

    /// <summary>
    /// Recolours the coloured template slots of an albedo in place, keeping
    /// each pixel's brightness relative to its slot's mean. The ratio is
    /// clamped to 2.5 so a dark slot cannot blow out. Returns the number of
    /// recoloured pixels.
    /// </summary>
    public static int Apply(byte[] albedoRgba, int width, int height, int[] slotMap,
        int mapWidth, int mapHeight, IReadOnlyList<TemplateSlot> slots,
        IReadOnlyDictionary<string, (byte R, byte G, byte B)> scheme)
    {
        // A null target leaves a slot's pixels untouched: paint "none", or no scheme entry under
        // that exact slot name.
        var target = new (float R, float G, float B)?[slots.Count];
        for (int s = 0; s < slots.Count; s++)
            if (slots[s].Paint != "none" && scheme.TryGetValue(slots[s].Slot, out var c))
                target[s] = (ToLinear[c.R], ToLinear[c.G], ToLinear[c.B]);

        var sum = new double[slots.Count];
        var count = new long[slots.Count];
        for (int y = 0; y < height; y++)
        {
            // The map may differ in size from the albedo and is sampled by scaling, e.g. y 1001 of
            // 2048 reads map row 500 of 1024; the long product avoids overflow.
            int mappedRow = (int)((long)y * mapHeight / height) * mapWidth;
            for (int x = 0; x < width; x++)
            {
                int s = slotMap[mappedRow + (int)((long)x * mapWidth / width)];
                if (s < 0 || target[s] == null) continue;
                int at = (y * width + x) * 4;
                sum[s] += Luma(ToLinear[albedoRgba[at]], ToLinear[albedoRgba[at + 1]], ToLinear[albedoRgba[at + 2]]);
                count[s]++;
            }
        }
        // The 1e-4 floor keeps an all-black slot from dividing by zero; slots with no pixels get
        // 1, which is never read.
        var meanLuma = sum.Select((v, s) => count[s] > 0 ? (float)Math.Max(1e-4, v / count[s]) : 1f).ToArray();

        int recoloured = 0;
        for (int y = 0; y < height; y++)
        {
            int mappedRow = (int)((long)y * mapHeight / height) * mapWidth;
            for (int x = 0; x < width; x++)
            {
                int s = slotMap[mappedRow + (int)((long)x * mapWidth / width)];
                if (s < 0 || target[s] == null) continue;
                var t = target[s]!.Value;
                int at = (y * width + x) * 4;
                // Luma 0.2 against a mean of 0.1 gives ratio 2, doubling the linear target before
                // ToSrgb clamps it to 1.
                float ratio = Math.Clamp(
                    Luma(ToLinear[albedoRgba[at]], ToLinear[albedoRgba[at + 1]], ToLinear[albedoRgba[at + 2]]) / meanLuma[s],
                    0f, 2.5f); // ratio in linear light
                // Only RGB is written, so alpha is kept.
                albedoRgba[at] = ToSrgb(t.R * ratio);
                albedoRgba[at + 1] = ToSrgb(t.G * ratio);
                albedoRgba[at + 2] = ToSrgb(t.B * ratio);
                recoloured++;
            }
        }
        return recoloured;
    }

    // The nightfall scheme as sRGB bytes.
    public static IReadOnlyDictionary<string, (byte R, byte G, byte B)> Nightfall { get; } =
        new Dictionary<string, (byte, byte, byte)>
        {
            ["hull"] = (62, 76, 106), ["accent"] = (116, 82, 214),
            ["trim"] = (198, 210, 232), ["dark"] = (38, 42, 54),
            ["glass"] = (106, 200, 255),
        };
}
