/*
 * Picks hulls from the catalogue, either by a name filter or as the first hull with a marking
 * people in each faction other than craft, and lays them out three hulls to a row, each hull
 * taking two side-by-side cells. For each hull it builds one set of markings, then renders the
 * hull at the game's view scale and again close up, choosing a detail tier from the on-screen
 * length. Each pass overlays text labels, reads the back buffer and copies it into one shared RGBA
 * sheet. The sheet is made opaque and written as a PNG.
 */
using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// Renders a contact sheet of the hand-built hulls wearing their markings: for each hull one cell
/// at the game's view distance and one close up, each drawn with the level of detail that size
/// selects and labelled, then saved as a PNG. By default the first marked hull of each faction;
/// with a name filter, up to 24 matching hulls.
/// </summary>
internal static class MarkingGallery
{
    /// <summary>
    /// Pairs is the number of hulls per sheet row; each hull fills two cells, so a row is 2 * Pairs
    /// cells wide.
    /// </summary>
    private const int CellW = 400, CellH = 320, Pairs = 3;
    private const double ScreenWidth = 1920.0;  // Base screen width, for the game-distance scale.

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, ShipCatalogue ships,
        string outPath, string? only, double viewWidth = 220.0, string? wear = null)
    {
        if (!ships.Available)
        {
            Console.WriteLine("Marking gallery: no hand-built ships (assets_local/ships is git-ignored art); nothing to render.");
            return 0;
        }

        // The name filter is capped at Pairs * 8 = 24 hulls.
        var hulls = only != null
            ? ships.All.Where(h => h.Name.Contains(only, StringComparison.Ordinal)).Take(Pairs * 8).ToList()
            : ships.All.Where(h => MarkingPeople.OfArt(h.Name) != null && h.Faction != "craft")
            .GroupBy(h => h.Faction).Select(g => g.First()).ToList();
        if (hulls.Count == 0)
        {
            Console.WriteLine($"Marking gallery: no hull matches \"{only}\".");
            return 1;
        }
        // Rows round up: 7 hulls with 3 columns give (7 + 2) / 3 = 3 rows.
        int cols = Math.Min(hulls.Count, Pairs), rows = (hulls.Count + cols - 1) / cols;  // 24 hulls, 3 wide
        var pixels = new byte[cols * 2 * CellW * rows * CellH * 4];
        renderer.Resize(CellW, CellH);
        var visuals = new ShipVisuals();
        var ui = new UiContext();
        // With the default 220 m view this is 1920 / 220 ≈ 8.7 px per metre.
        double pxPerM = ScreenWidth / viewWidth;
        for (int n = 0; n < hulls.Count; n++)
        {
            var h = hulls[n];
            // A hull that fails to load leaves its two cells zeroed, which come out black once
            // alpha is forced to 255.
            if (ships.ModelNow(renderer, h) is not { } model)
            {
                Console.WriteLine($"  {h.Name}: failed to load");
                continue;
            }
            string person = MarkingPeople.OfArt(h.Name)!;
            var marks = new ShipMarkings(person,
                slot => wear != null && MarkingStyles.Find(wear)?.Slot == slot ? wear : null,
                "Night Heron", 42, 07, 2, n * 37 + 5);
            // Takes the larger of three times the game scale and the scale that fits the longer of
            // length or width into the cell width with a 1.35 margin. A 40 m hull gives 400 / 54 ≈
            // 7.4 px/m against 26.2, so 26.2 wins.
            double close = Math.Max(pxPerM * 3, CellW / (MathF.Max(model.Length, model.Width) * 1.35));
            for (int row = 0; row < 2; row++)
            {
                double pxM = row == 0 ? pxPerM : close;
                double pixelsLong = model.Length * pxM;
                int want = LodTiers.Raw(pixelsLong);  // near silhouette means near tier
                // Tier 4 and above use the full model; lower tiers are capped at 3 and fall back
                // to the full model. Markings are drawn only below tier 4.
                var tier = want >= 4 ? model : ships.Level(renderer, h, Math.Min(want, 3)) ?? model;
                var cam = new SpaceCamera(System.Numerics.Vector3.Zero, CellW / pxM, CellW, CellH, 55);
                // A still frame: step the seed until its strobe is off at this moment.
                renderer.BeginFrame(cam.Frame(0.4) with { Star = default }); uint seq = (uint)(n + 1); while (ShipVisuals.StrobeOn(0.4 + seq * 0.37f)) seq += 100;
                visuals.Draw(renderer, tier, seq, default, -0.5, 0, 0, 0.4, 0, markings: want < 4 ? marks : null);
                renderer.EndFrame();
                ui.BeginFrame(400f, 320f, 1f, new Vector2(-1000f, -1000f));
                if (row == 0)
                {
                    ui.Draw.Text(label, 10, 8, $"{person}: {h.Name}", Theme.Text);
                    string got = string.Join(", ", DecalPlacer.Slots.Where(s => marks.Style(s) != null).Select(s => marks.Style(s)!.Name));
                    ui.Draw.Text(small, 10, 10 + label.LineHeight, got.Length > 0 ? got : "no markings (its people paint none)", Theme.Accent);
                }
                string note = row == 0
                    ? $"game distance ({viewWidth:0} m view): {pixelsLong:0} px, LOD {want}"
                    : $"close up: {pixelsLong:0} px, LOD {want}";
                ui.Draw.Text(small, 10, CellH - 8 - small.LineHeight, note, Theme.TextDim);
                uiRenderer.Render(ui.Draw, CellW, CellH);
                var (w, fh, data) = renderer.ReadBackBuffer(); renderer.Present();
                // For n = 4 with 3 columns, the game-distance cell lands at column 2 and the
                // close-up at column 3, both on sheet row 1.
                int dx = (n % cols) * 2 + row;
                int dy = n / cols;
                // Copies row by row, clipped to one cell. The destination stride is the whole
                // sheet width, cols * 2 * CellW texels of 4 bytes.
                for (int y = 0; y < Math.Min(fh, CellH); y++)
                    Buffer.BlockCopy(data, y * w * 4, pixels, ((dy * CellH + y) * cols * 2 * CellW + dx * CellW) * 4,
                        Math.Min(w, CellW) * 4);
            }
        }
        // Sets every alpha byte to 255 so the PNG is opaque.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, cols * 2 * CellW, rows * CellH, pixels);
        Console.WriteLine($"Marking gallery: {hulls.Count} hulls at the game distance and close up saved to {outPath}");
        return 0;
    }
}
