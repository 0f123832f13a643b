using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Sim.Strategy;
using So.UI;
using gfx = So.Client.Gfx;
using Hull = So.Sim.Fitting.HullCatalog;

namespace So.Client;

/// <summary>
/// Every hand-built hull posed under the live renderer and tiled onto contact sheets: the fleet
/// sheets (optionally to scale) with each family's detail levels, the civ-line muster sheet and
/// the distance ladder.
/// </summary>
internal static class FleetGallery
{
    /// <summary>One 480×300 tile per ship; 5 per row.</summary>
    private const int CellW = 480, CellH = 300, Cols = 5;

    /// <summary>Slots per output sheet.</summary>
    private const int PerSheet = 20;

    /// <summary>
    /// The painted variant's asset name: the model's name joins the paint's NAME, not its extension
    /// (<c>paint.glb</c> → <c>paint_model.glb</c>).
    /// </summary>
    internal static string PaintAsset(string paint, string model)
    {
        // Only the first dot splits name from extension, so "a.b.glb" gives "a_model.b.glb". A dot
        // at index 0, or no dot, counts as having no extension, and the model name is appended to
        // the whole string.
        int dot = paint.IndexOf('.');
        return dot > 0 ? paint[..dot] + "_" + model + paint[dot..] : paint + "_" + model;
    }

    /// <summary>
    /// Always returns 0. A hull that fails to load is reported on the console and leaves its slot
    /// blank, so the run does not fail.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, string outDir, string? only,
        bool toScale = false, bool close = false, string? paint = null)
    {
        // Having no art is treated as an empty gallery, not as an error.
        if (!ships.Available) { Console.WriteLine("Fleet gallery: no hand-built ships (assets_local/ships is git-ignored art); nothing to render."); return 0; }
        // Filters are comma-separated, case-sensitive substrings of the hull name. An argument
        // made only of commas leaves an empty list, which matches no hull.
        string[]? parts = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Civilian craft are left out; a paint swaps each hull for its painted variant.
        var all = ships.All.Where(h => h.Faction != "craft"
            && (parts == null || parts.Any(p => h.Name.Contains(p, StringComparison.Ordinal)))).Select(h =>
                paint != null && paint.Length > 0 ? ships.Skinned(h, PaintAsset(paint, h.Name)) : h)
            .OfType<CatalogueShip>().OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        // Creating a directory that already exists is a no-op, so a rerun writes into the same
        // folder.
        Directory.CreateDirectory(outDir);
        // The to-scale pass needs every hull's size before the first tile draws (one shared
        // camera span), so the hulls are loaded up front and ordered shortest first.
        double? span = null;
        if (toScale)
        {
            // Hulls whose model fails to load drop out of the to-scale list here, so they never
            // get a slot.
            var laid = all.Select(h => (h, m: ships.ModelNow(renderer, h))).Where(x => x.m != null).ToList();
            all = laid.OrderBy(x => x.m!.Length).Select(x => x.h).ToList();
            // One span for every cell keeps the scale shared: the longest side in the fleet times
            // 1.15, so a 200 m hull gives a 230 m wide cell. Max throws on an empty sequence, so
            // an empty list falls back to 1.
            span = laid.Count == 0 ? 1 : laid.Max(x => MathF.Max(x.m!.Length, x.m!.Width)) * 1.15;
        }
        var ui = new UiContext();
        var visuals = new ShipVisuals();
        int sheetCount = 0;
        for (int base0 = 0; base0 < all.Count; base0 += PerSheet)
        {
            var hulls = all.Skip(base0).Take(PerSheet).ToList();
            // Ceiling division. Seven hulls need 2 rows; a full sheet of 20 needs 4.
            int rows = (hulls.Count + Cols - 1) / Cols;
            // The sheet is RGBA8, 2400 px wide. Slots that are never blitted stay zero until Save
            // makes them opaque.
            var sheet = new byte[Cols * CellW * rows * CellH * 4];
            for (int n = 0; n < hulls.Count; n++)
            {
                var hull = hulls[n];
                var model = ships.ModelNow(renderer, hull);
                if (model == null) { Console.WriteLine($"  {hull.Name}: failed to load"); continue; }
                // Levels 0 to 3 are probed and missing ones are skipped. The index counts are
                // summed as long before dividing by 3 for triangles, so large meshes cannot
                // overflow int.
                var tris = Enumerable.Range(0, 4)
                    .Select(l => ships.Level(renderer, hull, l)).Where(m => m != null)
                    .Select(m => $"{m!.Meshes.Sum(x => (long)x.IndexCount) / 3:N0}");
                // Meshes that share one animation count once.
                int moving = model.Meshes.Select(m => m.Anim).Where(a => a != null).Distinct().Count();
                // Each slot gets its own light seed (n + 1). Without a shared span the cell is 2.3
                // times the hull's longest side, or 1.15 times when close.
                Cell(renderer, visuals, fits.OnHull(model, Hull.YardFit(hull.Name)), n + 1,
                    span ?? MathF.Max(model.Length, model.Width) * (close ? 1.15 : 2.3));
                Label(ui, uiRenderer, label, small, hull.Name + (hull.SkinDir is { } skin ? $" · {Path.GetFileName(skin)}" : ""),
                    span is { } width ? $"{model.Length:0.0} × {model.Width:0.0} m · to scale, cell {width:0} m wide"
                    : $"{model.Length:0.0} m · {model.Sockets.Count} sockets · {moving} moving · {string.Join(" / ", tris)} tris");
                // Slot n goes to column n % 5 and row n / 5. Slot 7, for example, sits at x = 960
                // and y = 300.
                Blit(renderer, sheet, Cols * CellW, n % Cols * CellW, n / Cols * CellH);
            }
            // The prefix increment numbers sheets from 01.
            Save(sheet, Cols * CellW, rows * CellH, Path.Combine(outDir, $"{(toScale ? "to_scale" : "fleet")}_{++sheetCount:00}.png"));
        }
        // The to-scale run stops here, so the detail-level sheet is only made at gallery scale.
        if (toScale)
        {
            Console.WriteLine($"Fleet gallery: {all.Count} ships to scale on {sheetCount} sheets saved to {outDir}");
            return 0;
        }
        // One detail-level sheet: a row per faction (its hull numbered nearest 5), a column per
        // level, each level posed, named and triangle-counted.
        var families = all.GroupBy(h => h.Faction).Select(g =>
            g.OrderBy(h => Math.Abs(h.Number - 5)).First()).ToList();
        // Four columns, one per detail level, and one row per faction.
        var grid = new byte[4 * CellW * families.Count * CellH * 4];
        for (int r = 0; r < families.Count; r++)
        {
            var h = families[r];
            var m = ships.ModelNow(renderer, h);
            // A family whose base model fails leaves its whole row blank.
            if (m == null) continue;
            for (int lod = 0; lod < 4; lod++)
            {
                var level = ships.Level(renderer, h, lod);
                if (level == null) continue;
                // Every level is framed by the base model's size, so all four share one scale.
                // Seed 1 keeps their lights the same.
                Cell(renderer, visuals, level, 1, MathF.Max(m.Length, m.Width) * 1.6);
                Label(ui, uiRenderer, label, small, $"{h.Name} LOD {lod}",
                    $"{level.Meshes.Sum(x => (long)x.IndexCount) / 3:N0} triangles in {level.Meshes.Count} draws");
                Blit(renderer, grid, 4 * CellW, lod * CellW, r * CellH);
            }
        }
        // With no families the grid is empty, so no file is written.
        if (families.Count > 0)
            Save(grid, 4 * CellW, families.Count * CellH, Path.Combine(outDir, "fleet_lods.png"));
        Console.WriteLine($"Fleet gallery: {all.Count} ships on {sheetCount} sheets and {families.Count} families' levels saved to {outDir}");
        return 0;
    }

    /// <summary>
    /// Every civ line's muster pick (at tier 6) for each job, posed on the live renderer: a row
    /// per faction and a column per job. The label names the model, its class and tier, and why
    /// it rode that hull (the line's own row, a Sol stand-in, or a recut of another class).
    /// One PNG and a matching .txt legend.
    /// </summary>
    public static int CivFleet(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, string outDir)
    {
        // The order of this list is the row order of the sheet and of the legend.
        string[] families = { "sol", "ai", "organic", "glints", "hush", "abyssal", "raptor", "tithers" };
        (CivRole role, string job)[] jobs =
        {
            (CivRole.Hauler, "hauler"), (CivRole.Miner, "miner"), (CivRole.Police, "police"),
            (CivRole.Salvager, "salvager"), (CivRole.Colony, "colony ship"), (CivRole.Warship, "warship"),
        };
        Directory.CreateDirectory(outDir);
        int cols = jobs.Length;
        var grid = new byte[cols * CellW * families.Length * CellH * 4];
        var ui = new UiContext();
        var visuals = new ShipVisuals();
        var legend = new List<string>();
        for (int r = 0; r < families.Length; r++)
            for (int c = 0; c < cols; c++)
            {
                // The lowest-tier hull the line's muster offers for the job.
                var fleet = new So.Sim.Strategy.CivFleet("", families[r], 6);
                // Sorting by tier before FirstOrDefault picks the cheapest hull on offer.
                var e = CivHulls.Hulls(fleet, jobs[c].role, 6).OrderBy(e => e.Tier).FirstOrDefault();
                // A null model becomes empty, and everything below reads that as "no hull".
                string model = e.Model ?? "";
                var own = Hull.SpecForModel(model);
                var yard = Hull.Specs.FirstOrDefault(s => s.Model == model && s.ClassName == e.Class && s.Species == families[r]);
                // The checks run in this order: no model, then a Sol model on a non-Sol line, then
                // a different spec object for the same model (a recut). Anything else is the
                // line's own row.
                string why = model.Length == 0 ? "none" : model.StartsWith("sol_", StringComparison.Ordinal) && families[r] != "sol" ? "Sol stand-in"
                    : own != null && yard != null && !ReferenceEquals(own, yard) ? $"RE-CUT of {own.ClassName.Replace('_', ' ')}" : "own row";
                string title = $"{families[r]} · {jobs[c].job}";
                string detail = model.Length == 0 ? "no hull" : $"{model} · {e.Class.Replace('_', ' ')} T{e.Tier} · {why}";
                legend.Add($"{title}: {yard?.Name ?? "—"} ({detail})");
                // Drawing needs both the catalogue entry and a loaded model. Failing either gives
                // the empty cell below.
                if (model.Length > 0 && ships.ByName(model) is { } ship && ships.ModelNow(renderer, ship) is { } m)
                    Cell(renderer, visuals, fits.OnHull(m, yard != null ? Hull.YardFitOf(yard.Id) : Hull.YardFit(model)), r * cols + c + 1, MathF.Max(m.Length, m.Width) * 1.6);
                else
                {
                    // No model: an empty cell, but the label says why.
                    renderer.Resize(CellW, CellH);
                    // An empty frame is still begun and ended at cell size, so the label and the
                    // read-back that follow have a frame to draw on and copy.
                    renderer.BeginFrame(new gfx.SpaceCamera(System.Numerics.Vector3.Zero, 100, CellW, CellH, pitch: 55).Frame(0));
                    renderer.BeginEffects();
                    renderer.EndFrame();
                }
                Label(ui, uiRenderer, label, small, title, detail);
                Blit(renderer, grid, cols * CellW, c * CellW, r * CellH);
            }
        Save(grid, cols * CellW, families.Length * CellH, Path.Combine(outDir, "civ_fleet.png"));
        // The legend is added in the same row-major order as the cells, so line k describes cell
        // k.
        File.WriteAllLines(Path.Combine(outDir, "civ_fleet.txt"), legend);
        foreach (string line in legend) Console.WriteLine("  " + line);
        Console.WriteLine($"Civ fleet gallery: {families.Length} families x {cols} jobs saved to {outDir}");
        return 0;
    }

    /// <summary>
    /// The distance ladder on the live path: every hand-built hull posed on its own strip —
    /// close, then the ruler's default, mid and far framings, then the mid and far framings
    /// zoomed 3x — each tile drawn with the level the ladder selects there, and captioned with
    /// its on-screen length, that level and its triangles.
    /// </summary>
    public static int Ladder(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, string outDir, string? only, string? paint)
    {
        if (!ships.Available) { Console.WriteLine("Distance ladder: no hand-built ships; nothing to render."); return 0; }
        string[]? parts = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var all = ships.All.Where(h => h.Faction != "craft"
            && (parts == null || parts.Any(p => h.Name.Contains(p, StringComparison.Ordinal)))).Select(h =>
                paint != null && paint.Length > 0 ? ships.Skinned(h, PaintAsset(paint, h.Name)) : h)
            .OfType<CatalogueShip>().OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
        Directory.CreateDirectory(outDir);
        (string Tag, double Across)[] ruler = { ("default zoom", 220), ("mid, 600 m across", 600), ("far, 1800 m across", 1800) };
        // 2880 px is six 480 px tiles, one strip per hull. Max(1, …) keeps the buffer and the PNG
        // at least one strip tall when nothing matched.
        var sheet = new byte[2880 * Math.Max(1, all.Count) * CellH * 4];
        var ui = new UiContext();
        var visuals = new ShipVisuals();
        for (int n = 0; n < all.Count; n++)
        {
            var hull = all[n];
            var model = ships.ModelNow(renderer, hull);
            if (model == null) { Console.WriteLine($"  {hull.Name}: failed to load"); continue; }
            float longM = MathF.Max(model.Length, model.Width);
            // (tag, pixels per metre, zoomed 3x?)
            var tiles = new List<(string tag, double dpm, bool zoom)> { ("close", CellW / (longM * 1.15), false) };
            // dpm is the pixels per metre of a 1920 px view spanning that many metres. The mid
            // ruler gives 1920 / 600 = 3.2 px/m.
            foreach (var (tag, across) in ruler) tiles.Add((tag, 1920 / across, false));
            // Zoomed tiles keep the unzoomed scale, so the level and the caption's length are what
            // that framing selects. Only the picture is magnified afterwards.
            tiles.Add((ruler[1].Tag + ", 3x", 1920 / ruler[1].Across, true));
            tiles.Add((ruler[2].Tag + ", 3x", 1920 / ruler[2].Across, true));
            for (int col = 0; col < tiles.Count; col++)
            {
                var (tag, dpm, zoom) = tiles[col];
                // On-screen length uses Length, not the longer of length and width. A 150 m hull
                // at 3.2 px/m is 480 px long.
                double longPx = model.Length * dpm;
                int level = LodTiers.Raw(longPx);
                // Levels 4 and above draw the full model. Lower levels are clamped to 3 and fall
                // back to the full model when that level is missing.
                var shown = level >= 4 ? model : ships.Level(renderer, hull, Math.Min(level, 3)) ?? model;
                renderer.Resize(CellW, CellH);
                // A view CellW / dpm metres wide makes the 480 px tile show exactly dpm pixels per
                // metre.
                var camera = new SpaceCamera(System.Numerics.Vector3.Zero, CellW / dpm, CellW, CellH, pitch: 55);
                renderer.BeginFrame(camera.Frame(0.4));
                // Seeds differ per hull and tile. A seed whose strobe is lit at t = 0.4 is stepped
                // by 100, so no lit strobe enters a still.
                uint seed = (uint)(n * 10 + col + 1);
                while (ShipVisuals.StrobeOn(0.4 + seed * 0.37f)) seed += 100;
                visuals.Draw(renderer, shown, seed, new So.Sim.Vec2(0, 0), -0.65, 0d, 0f, 0.4, 0d);
                renderer.BeginEffects();
                renderer.EndFrame();
                // The read-back comes before Present, which is needed for the rendered frame to be
                // captured.
                var (rw, rh, rgba) = renderer.ReadBackBuffer();
                renderer.Present();
                if (zoom)
                {
                    // Magnify the frame's centre 3x.
                    var centred = new byte[rgba.Length];
                    for (int cy = 0; cy < rh; cy++)
                        for (int cx = 0; cx < rw; cx++)
                        {
                            // Nearest-neighbour: each output pixel samples the point a third as
                            // far from the centre. Integer division keeps every sample inside the
                            // frame.
                            int sx = rw / 2 + (cx - rw / 2) / 3, sy = rh / 2 + (cy - rh / 2) / 3;
                            Buffer.BlockCopy(rgba, (sy * rw + sx) * 4, centred, (cy * rw + cx) * 4, 4);
                        }
                    rgba = centred;
                }
                // The strip's row stride is 6 × CellW pixels, and tile col starts col × CellW
                // pixels in.
                for (int y2 = 0; y2 < Math.Min(rh, CellH); y2++)
                    Buffer.BlockCopy(rgba, y2 * rw * 4, sheet, ((n * CellH + y2) * 6 * CellW + col * CellW) * 4, Math.Min(rw, CellW) * 4);
                // The caption names the level the ladder selected for this pose and what it costs.
                string budget =
                    level < 4 ? $"LOD {Math.Min(Math.Min(level, 3), hull.LodPaths.Length - 1)}" :
                    level == 5 ? "icon" : "impostor";
                // The caption renders over an empty frame; its top band is laid over the tile.
                renderer.BeginFrame(camera.Frame(0.4));
                renderer.BeginEffects();
                renderer.EndFrame();
                // The first tile names the hull and carries its tag in the detail line. Later
                // tiles name only their tag.
                Label(ui, uiRenderer, label, small, col == 0 ? hull.Name : tag,
                    $"{(col == 0 ? tag + " · " : "")}{longPx:0} px long · {budget} · {shown.Meshes.Sum(x => (long)x.IndexCount) / 3:N0} tris");
                var (capW, capH, capRgba) = renderer.ReadBackBuffer();
                renderer.Present();
                // Only the top 60 rows of the caption frame are copied, so the ship already in the
                // tile stays visible below them.
                for (int y2 = 0; y2 < Math.Min(capH, 60); y2++) // the caption band, kept above the ship
                    Buffer.BlockCopy(capRgba, y2 * capW * 4, sheet, ((n * CellH + y2) * 6 * CellW + col * CellW) * 4, Math.Min(capW, CellW) * 4);
            }
        }
        var sheetName = Path.Combine(outDir, "ladder.png");
        Save(sheet, 2880, Math.Max(1, all.Count) * CellH, sheetName);
        Console.WriteLine($"Distance ladder: {all.Count} hulls saved to {sheetName}");
        return 0;
    }

    /// <summary>
    /// One gallery pose at heading -0.65: the ship flies a quarter second of 60 Hz frames with the
    /// camera following it, its lights seeded by <paramref name="seed"/>.
    /// </summary>
    private static void Cell(Renderer renderer, ShipVisuals visuals, ShipModel model, int seed, double viewWidth)
    {
        renderer.Resize(CellW, CellH);
        // Unit vector for heading -0.65. It is the same heading passed to Draw.
        var forward = new So.Sim.Vec2(-Math.Sin(-0.65), Math.Cos(-0.65));
        // The ship moves 1.6 lengths per second. Over the 0.4 s of frames that is 0.64 lengths.
        double length = model.Length * 1.6;
        // The seed is stepped by 100 until the strobe is dark at t = 0.4, the time of the last
        // frame, which is the one read back.
        uint strobed = (uint)seed;
        while (ShipVisuals.StrobeOn(0.4 + strobed * 0.37f)) strobed += 100;
        // 25 frames, f = 0 to 24, run from t = 0 to 0.4 s at 60 Hz.
        for (int f = 0; f <= 24; f++)
        {
            double t = f / 60.0;
            var pos = forward * (length * t);
            // The camera follows the ship. Sim Y maps to negative world Z.
            var camera = new SpaceCamera(new System.Numerics.Vector3((float)pos.X, 0, (float)-pos.Y), viewWidth, CellW, CellH, pitch: 55);
            renderer.BeginFrame(camera.Frame(t));
            visuals.Draw(renderer, model, strobed, pos, -0.65, 0.9, true, t, 1.0 / 60.0);
            renderer.BeginEffects();
            renderer.EndFrame();
        }
    }

    /// <summary>Title and one detail line, composed over the live frame.</summary>
    private static void Label(UiContext ui, UiRenderer uiRenderer, UiFont label, UiFont small, string title, string detail)
    {
        // The pointer is parked far off-screen, so nothing in the label reacts to hover.
        ui.BeginFrame(CellW, CellH, 1f, new Vector2(-1000f, -1000f), false, 0f);
        ui.Draw.Text(label, 12, 8, title, Theme.Text);
        ui.Draw.Text(small, 12, 10 + label.LineHeight, detail, Theme.TextDim);
        uiRenderer.Render(ui.Draw, CellW, CellH);
    }

    /// <summary>
    /// Read the current frame back and copy it into its sheet slot (both RGBA8).
    /// </summary>
    private static void Blit(Renderer renderer, byte[] sheet, int sheetW, int x0, int y0)
    {
        // The frame must be read before Present, or the copy would miss it.
        var (w, h, rgba) = renderer.ReadBackBuffer();
        renderer.Present();
        // Copies at most one cell. A smaller back buffer leaves the rest of the slot zero.
        for (int y = 0; y < Math.Min(h, CellH); y++)
            Buffer.BlockCopy(rgba, y * w * 4, sheet, ((y0 + y) * sheetW + x0) * 4, Math.Min(w, CellW) * 4);
    }

    private static void Save(byte[] sheet, int w, int h, string path)
    {
        // Forcing every alpha to 255 makes blank slots opaque black. This changes the caller's
        // buffer.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255; // opaque
        PngWriter.WriteRgba(path, w, h, sheet);
        Console.WriteLine($"  {path}");
    }
}
