using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>Headless review sheet of the planet variants: each variant is rendered, forced,
/// on a few eligible bodies in a one-body system, and written into a contact sheet beside a
/// plain sheet of the same bodies with no variant. Audit tooling, not in any help text.</summary>
internal static class PlanetVariantGallery
{
    private const int Cell = 300;            // one planet per cell
    private const int Gap = 4;
    private const int Cols = 6;

    /// <summary>Which (class, kind) pairs a variant is shown on: for each planet class the
    /// first kind (planet before moon) the variant is eligible for, thinned to the first,
    /// middle and last pair when there are more than three.</summary>
    internal static List<(PlanetClass Cls, BodyKind Kind)> Combos(PlanetVariants.Variant v)
    {
        var planet = new List<(PlanetClass Cls, BodyKind Kind)>();
        foreach (var cls in Enum.GetValues<PlanetClass>())
            if (cls != PlanetClass.None)
                foreach (BodyKind kind in new[] { BodyKind.Planet, BodyKind.Moon })
                    if (PlanetVariants.IsEligible(v, cls, kind, rings: true))
                    {
                        planet.Add((cls, kind));
                        break;
                    }
        if (planet.Count <= 3)
            return planet;
        // This keeps the first, middle and last pairs. For seven pairs that means indexes 0, 3 and
        // 6.
        return new List<(PlanetClass, BodyKind)> { planet[0], planet[planet.Count / 2], planet[^1] };
    }

    public static void Run(Renderer renderer, WorldScene scene, string output)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        scene.SyncSky = true;
        string plain = Path.ChangeExtension(output, null) + "_plain.png";
        // This rounds up, so 7 variants need 4 rows and the last row has cells 4-6 empty.
        int rows = (PlanetVariants.All.Count + 1) / 2;       // two variants per row
        // Width is 6 cells plus 7 gaps: 6*300 + 7*4 = 1828 px. Height follows the same rule with
        // rows.
        int sheetW = Cols * Cell + (Cols + 1) * Gap, sheetH = rows * Cell + (rows + 1) * Gap;
        byte[] sheet = NewSheet();
        byte[] bare = NewSheet();
        var log = new System.Text.StringBuilder();
        log.AppendLine($"Planet variants (V4). Row r holds variants 2r-1 (cells 1-3) and 2r (cells 4-6). Moons are marked (moon).");
        log.AppendLine($"Sheet 2 (_plain) has the same cells with no variant.");
        foreach (var v in PlanetVariants.All)
        {
            var combos = Combos(v);
            // This assumes variant ids start at 1. Ids 3 and 4 share row index 1, at base columns
            // 0 and 3.
            int row = (v.Id - 1) / 2;
            int baseCol = ((v.Id - 1) % 2) * 3;
            log.Append($"{v.Id,2} {v.Name} ({v.Tier}, {v.Chance:P1}) row {row + 1}, cells {baseCol + 1}-{baseCol + 3}: ");
            for (int s = 0; s < combos.Count; s++)
            {
                var (cls, kind) = combos[s];
                // s is at most 2 because Combos returns no more than three pairs, so a variant
                // never spills into its neighbour's cells.
                int slot = (row * Cols) + baseCol + s;           // row-major across the six columns
                // The pick's last two values move by 0.2 per slot so the three cells differ. Only
                // the first slot also writes a full-size frame.
                RenderCell(new PlanetVariants.Pick(v.Id, 0.9f, 0.3f + 0.2f * s, 0.65f - 0.2f * s), cls, kind, v.Id, slot, s == 0 ? Path.ChangeExtension(output, null) + $"_full_{v.Id:00}.png" : null, sheet, v.NeedsRings);
                RenderCell(PlanetVariants.Pick.None, cls, kind, v.Id, slot, null, bare, v.NeedsRings);
                log.Append($"{cls}{(kind == BodyKind.Moon ? " (moon)" : "")}; ");
            }
            log.AppendLine();
        }

        PngWriter.WriteRgba(output, sheetW, sheetH, sheet);
        PngWriter.WriteRgba(plain, sheetW, sheetH, bare);
        File.WriteAllText(Path.ChangeExtension(output, ".txt"), log.ToString());
        // Clears the forced variant and returns to Sol so the scene is not left showing the last
        // test system.
        scene.ForcedVariant = null;
        scene.SetSystem(renderer, SceneSystem.Sol);
        Console.WriteLine($"Planet variants gallery: {PlanetVariants.All.Count} variants -> {output}");

        byte[] NewSheet()
        {
            var bytes = new byte[sheetW * sheetH * 4];
            // Every pixel starts opaque black. Blit writes RGB only, so gaps and empty cells stay
            // black and opaque.
            for (int i = 3; i < bytes.Length; i += 4) bytes[i] = 255;
            return bytes;
        }

        void RenderCell(PlanetVariants.Pick pick, PlanetClass cls, BodyKind kind,
            int variantNo, int slot, string? fullPath, byte[] target, bool rings)
        {
            // One body at a fixed spot in a one-body system, framed by the camera below.
            double radius = cls is PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.WarmGiant
                              or PlanetClass.Giant or PlanetClass.ColdGiant ? 1400 : 700;   // rocky=700
            var hero = new Vec2(6000, 6000);
            var b = new SystemBody(1, $"v{variantNo}", kind, cls, hero, radius, false, 0, rings);
            var sys = new SceneSystem(7700u + (uint)variantNo, $"v{variantNo}", StarClass.M,
                Array.Empty<string>(),
                new Dictionary<uint, SystemBody> { [1] = b },
                Array.Empty<PhenomenonSite>(), Archetype.Frontier, 1d, "");
            scene.SetSystem(renderer, sys);          // re-rolls, so force the variant <i>after</i>
            scene.ForcedVariant = pick;
            // Distance: close enough that the planet is big, further out when it has rings
            // so they fit in the frame.
            var cam = new SpaceCamera(new Vector3((float)hero.X, 0, (float)-hero.Y),
                radius * (rings ? 7.5 : 5.6), renderer.Width, renderer.Height, null);
            renderer.BeginFrame(cam.Frame(20));
            scene.Draw(renderer, cam, new[] { b.ToBody() }, 20);
            renderer.BeginEffects();
            scene.DrawEffects(renderer, 20, false, new[] { b.ToBody() });
            renderer.EndFrame();
            var (w, h, bytes) = renderer.ReadBackBuffer();
            if (fullPath is not null)
                PngWriter.WriteRgba(fullPath, w, h, bytes);
            // The leading 4 equals Gap. Slot 7 lands at column 1, row 1, so x = y = 4 + 304 = 308.
            int cx = 4 + (slot % Cols) * (Cell + Gap);
            int cy = 4 + (slot / Cols) * (Cell + Gap);
            Blit(target, sheetW, cx, cy, bytes, w, h);
        }
    }

    /// <summary>Box-filters the centre square of a frame down into one cell of the sheet.</summary>
    private static void Blit(byte[] sheet, int sheetW, int x0, int y0, byte[] src, int w, int h)
    {
        // centre-crop to a square so odd aspect doesn't squash the thumbnail
        int side = Math.Min(w, h);
        int ox = (w - side) / 2, oy = (h - side) / 2;
        for (int y = 0; y < Cell; y++)
        {
            for (int x = 0; x < Cell; x++)
            {
                // Each cell pixel averages the source pixels it covers, always at least one. With
                // side 1080 that is 3 or 4 pixels across, and below 300 a source pixel repeats.
                int sx = ox + x * side / Cell, sxEnd = Math.Max(sx + 1, ox + (x + 1) * side / Cell);
                int sy = oy + y * side / Cell, syEnd = Math.Max(sy + 1, oy + (y + 1) * side / Cell);
                int or = 0, og = 0, ob = 0, n = 0;
                for (int yy = sy; yy < syEnd; yy++)
                    for (int xx = sx; xx < sxEnd; xx++)
                    {
                        int i = (yy * w + xx) * 4;
                        or += src[i]; og += src[i + 1]; ob += src[i + 2]; n++;
                    }
                int o = ((y0 + y) * sheetW + (x0 + x)) * 4;
                sheet[o] = (byte)(or / n); sheet[o + 1] = (byte)(og / n); sheet[o + 2] = (byte)(ob / n);
            }
        }
    }
}
