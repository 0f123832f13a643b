using So.Assets;
using So.Client.Gfx;
using So.Sim;
using So.UI;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>Proof that the store's looks really show on their ships. Each row of a looks table
/// gets one image with a panel per view. The hull's own paint comes first. The look worn from
/// the side, the back, the rear three-quarter and the game camera follows. A sheet of every
/// look's worn side view is written too.</summary>
internal static class StoreLookProof
{
    // (view, vertical field of view in degrees, orbit yaw in degrees, zoom, wear the look?)
    static readonly (string View, double Fov, double Yaw, double Zoom, bool Dressed)[] Views =
    [
        ("own paint - side", 6, 90, 1.15, false),
        ("side", 6, 90, 1.15, true),
        ("back", 6, 180, 1.15, true),
        ("rear three-quarter", 32, 150, 1.20, true),
        ("game camera", 55, 0, 2.30, true),
    ];

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont small, ShipCatalogue ships, FitModels fits,
                          string outDir, string? table, string? only, int cell = 480)
    {
        if (table is null || !File.Exists(table)) { Console.WriteLine("Store look proof: name the looks table with --looks <file.tsv>."); return 1; }
        if (!ships.Available) { Console.WriteLine("Store look proof: no art here; nothing to render."); return 0; }
        Directory.CreateDirectory(outDir);
        var pick = only is null ? null : only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
        // Table rows: id <TAB> classify (unread) <TAB> model|item <TAB> hull <TAB> look wire name <TAB> tab label
        var rows = File.ReadAllLines(table)
            .Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).Where(r => r.Length >= 6).Where(r => pick is null || pick.Contains(r[0])).ToArray();
        // A panel is 13/20 as tall as it is wide, so the default 480 gives 480 by 312.
        int w = cell, h = cell * 13 / 20;
        var ctx = new UiContext();
        var visuals = new ShipVisuals();
        // One sheet of every look's worn side view, five to a row.
        int perRow = 5, sheetRows = (rows.Length + perRow - 1) / perRow;
        // The sheet rounds up to whole rows, so 7 looks make 2 rows of 5. It keeps at least one
        // row so the buffer is never empty.
        var mosaic = new byte[perRow * w * Math.Max(1, sheetRows) * h * 4];
        int fail = 0;
        for (int r = 0; r < rows.Length; r++)
        {
            // Column 1 is never read.
            var (id, mode, hull, look, label) = (rows[r][0], rows[r][2], rows[r][3], rows[r][4], rows[r][5]);
            var yard = ships.ByName(hull);
            if (yard is null) { Console.WriteLine($"  {id}: no hull {hull} here"); fail++; continue; }
            // A model row names the look as a model, an item row as a worn look.
            var wearer = mode == "model" ? ships.Wearing(yard, null, look) : ships.Wearing(yard, look, null);
            // Wearing hands back the bare hull itself when the look cannot be worn, so the same
            // reference means the look failed.
            if (ReferenceEquals(wearer, yard)) { Console.WriteLine($"  {id}: {look} is not worn on this machine (missing art or an unknown look)"); fail++; continue; }
            var tiles = new byte[Views.Length * w * h * 4];
            for (int v = 0; v < Views.Length; v++)
            {
                var (view, fov, yaw, zoom, dressed) = Views[v];
                // the first view shows the bare hull, the rest wear the look
                var model = ships.ModelNow(renderer, dressed ? wearer : yard);
                // A model that fails to load counts once for its row and skips that row's
                // remaining views.
                if (model is null) { Console.WriteLine($"  {id}: failed to load"); fail++; break; }
                var placed = fits.OnHull(model, HullCatalog.YardFit(hull), (dressed ? wearer : yard).SkinDir);
                renderer.Resize(w, h);
                // The orbit radius scales with the hull's larger side. A hull 40 long and 25 wide
                // at zoom 1.15 is seen from 46.
                double radius = MathF.Max(placed.Length, placed.Width) * zoom;
                // thirteen frames at 1/60 s apart before the one that is read back
                for (int s = 0; s <= 12; s++)
                {
                    double t = s / 60.0;
                    var cam = new SpaceCamera(System.Numerics.Vector3.Zero, radius, w, h,
                        pitch: fov, flat: false, yaw: yaw);
                    renderer.BeginFrame(cam.Frame(t));
                    visuals.Draw(renderer, placed, 1, Vec2.Zero, 0, 0.4, 1f, t, 1.0 / 60);
                    renderer.BeginEffects();
                    renderer.EndFrame();
                }
                // The pointer is placed far off the panel so nothing on it reacts to hover.
                ctx.BeginFrame(w, h, 1f, new System.Numerics.Vector2(-1000, -1000));
                // the hull name on the first panel, the look's label on the rest, and the look's
                // name at the foot of the worn side view
                ctx.Draw.Text(small, 10, 8, v == 0 ? $"{hull} - {view}" : $"{label} - {view}", Theme.Text);
                if (v == 1) ctx.Draw.Text(small, 10, h - 22, look, Theme.Text);
                uiRenderer.Render(ctx.Draw, w, h);
                var (rw, rh, px) = renderer.ReadBackBuffer();
                renderer.Present();
                for (int row = 0; row < Math.Min(rh, h); row++)
                {
                    // A tile row spans every view side by side, and view v starts v panel widths
                    // in. Copying at most w pixels keeps a larger back buffer from spilling into
                    // the next panel.
                    Buffer.BlockCopy(px, row * rw * 4, tiles, (row * Views.Length * w + v * w) * 4, Math.Min(rw, w) * 4);
                    // Look r lands in sheet row r / 5 and column r % 5. The eighth look (r = 7)
                    // goes to row 1, column 2.
                    if (v == 1) Buffer.BlockCopy(px, row * rw * 4, mosaic, ((r / perRow * h + row) * perRow * w + r % perRow * w) * 4, Math.Min(rw, w) * 4);
                }
            }
            // Every alpha byte is forced to 255 so the PNG is opaque whatever the back buffer
            // held.
            for (int i = 3; i < tiles.Length; i += 4) tiles[i] = 255;
            var path = Path.Combine(outDir, $"{id}.png");
            PngWriter.WriteRgba(path, Views.Length * w, h, tiles);
            Console.WriteLine($"  {path}");
        }
        for (int i = 3; i < mosaic.Length; i += 4) mosaic[i] = 255;
        if (rows.Length > 0) PngWriter.WriteRgba(Path.Combine(outDir, "store_looks_sheet.png"), perRow * w, Math.Max(1, sheetRows) * h, mosaic);
        Console.WriteLine($"Store look proof: {rows.Length - fail} of {rows.Length} looks drawn, saved to {outDir}");
        // The exit code is 2 when any look failed, 0 when all were drawn or there was no art, and
        // 1 when no table was given.
        return fail > 0 ? 2 : 0;
    }
}
