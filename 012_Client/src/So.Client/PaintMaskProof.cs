/*
 * Renders each model named in a comma list into one PNG sheet with a column per paint look, the
 * game-camera view in the top row and a close view below. Stations are looked up before ships, and
 * the columns come from the model's own paint, an optional clean repaint folder and the looks in
 * its mask folder. Each cell resizes the renderer, draws the model, overlays a caption, reads back
 * the buffer and copies it into the sheet. CellW and CellH are set at the start of Run and read by
 * every cell.
 */
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.World;
using So.UI;

namespace So.Client;

internal static class PaintMaskProof
{
    private const string CleanColumn = "=clean";

    /// Render every paint look of each named model as a proof, one PNG each. `go paintmaskproof
    /// out --only regulator` leaves `out/a2b_regulator.png`.
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont small,
        ShipCatalogue ships, FitModels fits, StationVisuals stations, string outDir, string only,
        int cell = 400, string? file = null)
    {
        // Integer arithmetic: a cell of 400 gives 400 by 260, the same as the field defaults.
        int w = CellW = cell, h = CellH = cell * 13 / 20;
        string[] keep = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? Array.Empty<string>();
        // A missing or empty list returns 0 before the output folder is created.
        if (keep.Length == 0)
            { Console.WriteLine("Mask proof: name the models with --only."); return 0; }
        Directory.CreateDirectory(outDir);
        var ui = new UiContext();
        var v  = new ShipVisuals();
        // `null` is the model's own paint; `CleanColumn` is its clean repaint.
        static string AssetOf(string name, string look) => look == CleanColumn ? "clean_" + name : PaintMasks.Asset(name, look);
        foreach (string name in keep)
        {
            var station = stations.ByName(name);
            // A station name takes precedence, so a ship of the same name is never looked up.
            var model   = station == null ? ships.ByName(name) : null;
            if (station == null && model == null)
                { Console.WriteLine("  " + name + ": no such model here"); continue; }
            string maskDir = ships.SkinFolder("mask_" + name);
            var masks = maskDir != null ? PaintMasks.Read(maskDir) : null;
            var columns = new List<string?>();
            // The worn look, unless the mask set only covers part of the hull.
            if (masks == null || !masks.Partial) columns.Add(null);
            // The clean repaint comes before the mask looks.
            if (ships.SkinFolder("clean_" + name) != null) columns.Add(CleanColumn);
            // Mask looks follow in the order of the keys of Looks.
            if (masks != null) columns.AddRange(masks.Looks.Keys);
            // RGBA rows, full sheet width: one column per look, the game camera above the close one.
            byte[] sheet = new byte[columns.Count * CellW * 2 * CellH * 4];
            for (int col = 0; col < columns.Count; col++)
            for (int close = 0; close < 2; close++)
            {
                string? key = columns[col];
                bool closeUp = close == 1;
                // The read-back below takes whatever size the renderer has, so it is resized
                // before each cell.
                renderer.Resize(CellW, CellH);
                bool drawn = false;
                if (station != null)
                {
                    // A null result is caught on the next line and leaves the cell undrawn.
                    var look = key == null ? station : stations.Catalogue.PaintFrom(ships, station, AssetOf(name, key))!;
                    var mdl  = look == null ? null : stations.ModelNow(renderer, look);
                    if (mdl != null)
                    {
                        var f  = StationVisuals.Placement(mdl, Vec2.Zero, new Vec2(-0.7, -0.45), 0f);
                        // The camera distance scales with the larger hull dimension: 3 times this
                        // span for the game camera, 1.35 for the close view.
                        float hull = MathF.Max(mdl.Length, mdl.Width) * 1.5f;
                        var eye = System.Numerics.Vector3.Transform(System.Numerics.Vector3.Zero, f);
                        var centre = eye; centre.Y = 0f;
                        var cam = new SpaceCamera(centre, hull * (closeUp ? 1.35f : 3f), CellW, CellH);
                        var frame = cam.Frame(2) with { Star = default };
                        renderer.BeginFrame(in frame);
                        stations.Draw(renderer, SceneSystem.Sol, Array.Empty<Body>(), solScenery: false);
                        stations.DrawModel(renderer, mdl, f, 1u, lane: true, traverse: false, int.MaxValue, 0f, 1f);
                        renderer.BeginEffects();
                        stations.DrawEffects(renderer, 2);
                        renderer.EndFrame();
                        drawn = true;
                    }
                }
                else
                {
                    var look = key == null ? model : ships.Skinned(model!, AssetOf(name, key))!;
                    var mdl  = look == null ? null : ships.ModelNow(renderer, look);
                    if (mdl != null)
                    {
                        // The model is fitted before it is drawn.
                        mdl = fits.OnHull(mdl, HullCatalog.YardFit(look!.Name), look.SkinDir);
                        // This is the heading of -0.65 radians that is also passed to v.Draw.
                        var dir = new Vec2(-Math.Sin(-0.65), Math.Cos(-0.65));
                        double hull = MathF.Max(mdl.Length, mdl.Width);
                        // Draws 25 frames at times k/60, moving the ship along dir. Only the last
                        // frame, at f = 0.4 and 0.64 hull lengths out, is read back.
                        for (int k = 0; k <= 24; k++)
                        {
                            double f = k / 60.0;
                            var centre = dir * (mdl.Length * 1.6 * f);
                            var cam = new SpaceCamera(new System.Numerics.Vector3((float)centre.X, 0, (float)-centre.Y), closeUp ? hull * 1.15 : hull * 2.3, CellW, CellH);
                            var frame = cam.Frame(f);
                            renderer.BeginFrame(in frame);
                            v.Draw(renderer, mdl, 1u, centre, -0.65, 0.9, 1f, f, 1d / 60);
                            renderer.BeginEffects();
                            renderer.EndFrame();
                        }
                        drawn = true;
                    }
                }
                // A skipped cell stays zero in the sheet and becomes opaque black when alpha is
                // filled in.
                if (!drawn) { Console.WriteLine($"  {name} {key ?? "worn"}: not drawn"); continue; }
                // The pointer is placed far outside the cell.
                ui.BeginFrame(CellW, CellH, 1f, new System.Numerics.Vector2(-1000, -1000));
                // Wear is shown only for a non-organic look in a full mask set. WearOverride, when
                // set, replaces the look's own value, printed to at most two decimals.
                string coat = key != null && masks != null && masks.Looks.TryGetValue(key, out var l) && !l.Organic && !masks.Partial
                    ? $", wear {PaintMasks.WearOverride ?? l.Wear:0.##}" : "";
                ui.Draw.Text(small, 10, 8, $"{name} - {(key == null ? "worn (its own paint)" : key == CleanColumn ? "clean repaint (painted)" : masks != null && masks.Partial && masks.Looks.TryGetValue(key, out var part) && part.Title != null ? $"look {key} ({part.Title})" : "mask " + key + coat)} - {(closeUp ? "close" : "game camera")}", Theme.Text);
                uiRenderer.Render(ui.Draw, CellW, CellH);
                var (pw, ph, px) = renderer.ReadBackBuffer();
                renderer.Present();
                // Rows are clipped to the smaller of the buffer and the cell. For column 1 of 3,
                // close row, y 0, the offset is (260*1200 + 400)*4.
                for (int y = 0; y < Math.Min(ph, CellH); y++)
                    Buffer.BlockCopy(px, y * pw * 4, sheet,
                        ((close * CellH + y) * columns.Count * CellW + col * CellW) * 4, Math.Min(pw, CellW) * 4);
            }
            // Every alpha byte is forced to 255, so the sheet is fully opaque.
            for (int k = 3; k < sheet.Length; k += 4) sheet[k] = 255;
            // The file name given is used only when exactly one model is named.
            string sheetPath = Path.Combine(outDir, (file != null && keep.Length == 1 ? file : "a2b_" + name + ".png"));
            PngWriter.WriteRgba(sheetPath, columns.Count * CellW, 2 * CellH, sheet);
            Console.WriteLine($"  {sheetPath} ({string.Join(", ", columns.Select(l => l ?? "worn"))})");
        }
        // Returns 0 even when models were missing or cells were not drawn.
        return 0;
    }
    // Set from the cell size at the start of each run.
    private static int CellW = 400, CellH = 260;
}
