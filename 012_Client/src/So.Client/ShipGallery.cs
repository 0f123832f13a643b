using So.Client.Gfx;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>
/// Offline verifier for the hand-built craft. Every ship in <see cref="ShipCatalogue"/> is loaded exactly
/// as the Hangar sees it and rendered on its own with the SAME <see cref="ShipVisuals"/> the game draws it
/// with, into one PNG sheet.
/// </summary>
internal static class ShipGallery
{
    private const int CellW = 720;
    private const int CellH = 405;

    /// <summary>One cell per ship, in render order.</summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, string outPath, bool all, string? only = null)
    {
        if (!ships.Available)
        {
            Console.WriteLine("Ship gallery: no hand-built ships (assets_local/ships is git-ignored art); nothing to render.");
            return 0;
        }

        // Sol and pirate hulls sort first. OrderBy is stable, so catalogue order holds within each
        // band. Only the first 12 are kept unless all or a name filter is given.
        var list = ships.All.Where(h => only == null || h.Name.Contains(only, StringComparison.Ordinal))
            .OrderBy(h => h.Faction is "sol" or "pirate" ? 0 : 1).Take(all || only != null ? int.MaxValue : 12).ToList();
        if (list.Count == 0)
        {
            Console.WriteLine($"Ship gallery: no hand-built ship matches \"{only}\".");
            return 1;
        }
        int perRow = Math.Min(list.Count, all ? 8 : 4);
        // Ceiling division: 13 ships at 4 per row need 4 rows.
        int rows = (list.Count + perRow - 1) / perRow;
        var sheet = new byte[(perRow * CellW) * (rows * CellH) * 4];
        renderer.Resize(CellW, CellH);
        var visuals = new ShipVisuals();
        var ctx = new UiContext();

        for (int i = 0; i < list.Count; i++)
        {
            CatalogueShip h = list[i];
            ShipModel? model = ships.ModelNow(renderer, h);
            if (model == null) { Console.WriteLine($"  {h.Name}: failed to load"); continue; }

            // Pull back clear of the mesh so something vastly larger than the rest of the fleet can't
            // fill its own frame from inside.
            float span = MathF.Max(model.Length, model.Width);
            // A fixed three-quarter view: yaw -0.65 rad (about 37 deg) at a height of 0.9.
            const double yaw = -0.65, height = 0.9;
            var view = new Vec2(-Math.Sin(yaw), Math.Cos(yaw));
            double reach = model.Length * 1.6;
            uint seed = (uint)(i + 1);
            while (ShipVisuals.StrobeOn(0.4 + seed * 0.37f)) seed += 100; // Step the seed past moments when the strobe is on.
            for (int k = 0; k <= 24; k++)
            {
                // 25 frames at 1/60 s steps; the sheet keeps the last one.
                double u = k / 60.0;
                // By the last frame u is 0.4, so the camera sits 0.64 hull lengths along the view.
                var ahead = view * (reach * u);
                var cam = new SpaceCamera(new System.Numerics.Vector3((float)ahead.X, 0, (float)-ahead.Y),
                    span * 2.3, CellW, CellH);
                FrameConstants c = cam.Frame(u);
                c.Star = System.Numerics.Vector4.Zero; // 8-bit strips: a starfield glow here is only noise.
                renderer.BeginFrame(in c);
                visuals.Draw(renderer, model, seed, ahead, yaw, height, true, u, 1.0 / 60.0);
                renderer.EndFrame();
            }
            ctx.BeginFrame(CellW, CellH, 1f, new System.Numerics.Vector2(-1000, -1000), false, 0f);
            ctx.Draw.Text(label, 14, 10, h.Name, Theme.Text);
            ctx.Draw.Text(small, 14, 12 + label.LineHeight,
                $"{model.Length:0} m long · {model.Nozzles.Length} engine{(model.Nozzles.Length == 1 ? "" : "s")}" +
                $" · {model.Meshes.Sum(m => (long)m.IndexCount) / 3:N0} triangles", Theme.TextDim);
            uiRenderer.Render(ctx.Draw, CellW, CellH);
            (int w, int hh, byte[] px) = renderer.ReadBackBuffer();
            renderer.Present();

            // The cell's top-left pixel in the sheet. With perRow 4, ship 5 lands at column 1, row
            // 1, so ox = 720 and oy = 405.
            int ox = (i % perRow) * CellW, oy = (i / perRow) * CellH;
            int stride = perRow * CellW * 4;
            // Copy row by row, clipped to one cell, so a back buffer larger than the cell cannot
            // spill into its neighbours.
            for (int y = 0; y < Math.Min(hh, CellH); y++)
                Buffer.BlockCopy(px, y * w * 4, sheet, (oy + y) * stride + ox * 4, Math.Min(w, CellW) * 4);
            Console.WriteLine($"  {h.Name}: {model.Length:0.0} x {model.Width:0.0} m, {model.Nozzles.Length} nozzles");
        }

        // Force every alpha byte to 255 so the PNG is opaque. This overrides the read-back alpha,
        // and cells never written (failed loads, the short last row) come out black rather than
        // transparent.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, perRow * CellW, rows * CellH, sheet);
        Console.WriteLine($"Ship gallery: {list.Count} ships saved to {outPath}");
        return 0;
    }
}
