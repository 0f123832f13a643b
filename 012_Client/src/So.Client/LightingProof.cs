/*
 * Renders each named ship or station in two framings, a narrow game card and a wide close-up, and
 * draws every frame twice: once with the model and once without it, so the pixels that differ mark
 * the hull. Run saves each framing as an opaque PNG cell in a folder named by the tag. It prints
 * brightness and colour statistics for the hull pixels, and for the matching Blender reference
 * when one is found. Once both "before" and "after" folders exist, Compose lays the cells and
 * references out in one labelled row per model. Run and Label both resize the shared renderer, so
 * every Draw depends on the Resize just before it.
 */
using System.Numerics;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.UI;
using StbImageSharp;

namespace So.Client;

// Each hull or station painted by the game, at the selector's framing and close up, its own
// pixels judged (never the black around them), and composed with the Blender renders into one
// sheet a person reads.
internal static class LightingProof
{
    /// <summary>
    /// Both framings are GameH tall, and Compose uses GameH as the image height for every column;
    /// the game width also matches Compose's 320-pixel unit.
    /// </summary>
    private const int GameW = 320, GameH = 500;
    private const int CloseW = 640, CloseH = 500;

    // The Blender render of the same model, the reference.
    private static readonly Dictionary<string, string> Targets = new(StringComparer.Ordinal)
    {
        ["organic_00_starter"] = "or3_pilot_20261110/out/bake/previews/native",
        ["organic_01_light"] = "or3_hulls_20261110/organic_01_light/out/bake/previews/native",
        ["organic_04_courier"] = "or3_hulls_20261110/organic_04_courier/out/bake/previews/native",
    };
    /// <summary>
    /// The composed sheet is written under outDir with this name.
    /// </summary>
    private const string Sheet = "ship_lighting_before_after.png";
    /// <summary>
    /// This is the caption strip above each row's images, so a row in the sheet is 500 + 34 = 534
    /// pixels tall.
    /// </summary>
    private const int LabelH = 34;

    // Run once per tag; once both "before" and "after" cells are there, the sheet is composed.
    public static int Run(
        Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, StationVisuals stations, string outDir, string only,
        string tag, string? targetRoot, bool thrust = false)
    {
        // The names are split on commas, trimmed, and stripped of empty entries, so "a, ,b" gives
        // ["a","b"]; a null only gives no names.
        string[] names = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         ?? [];
        if (names.Length == 0)
        {
            Console.WriteLine("Lighting proof: name the models with --only.");
            return 0;
        }

        string cells = Path.Combine(outDir, "_cells");
        // The tag is also the folder name Compose checks for, so only the tags "before" and
        // "after" feed the sheet.
        Directory.CreateDirectory(Path.Combine(cells, tag));

        foreach (string name in names)
        {
            foreach (bool close in new[] { false, true })
            {
                int w = close ? CloseW : GameW, h = GameH;
                // Draw reads its width and height from the renderer, so this Resize sets the cell
                // size for both renders below.
                renderer.Resize(w, h);
                renderer.SetNebula(null, null); // dark backdrop

                // Draw returns null for a name it cannot find, and break leaves the framing loop,
                // so that name's close framing is skipped too.
                byte[]? pixels = Draw(renderer, ships, fits, stations, name, close, model: true, thrust);
                if (pixels is null) { Console.WriteLine($"  {name}: no such model here"); break; }
                byte[] empty = Draw(renderer, ships, fits, stations, name, close, model: false, thrust)!;

                // Only the model's pixels count, never the black around them: the same frame minus
                // the same frame with the hull drawn out.
                bool[] hull = new bool[w * h];
                // A pixel counts as hull when the summed RGB difference exceeds 6, so (20,20,20)
                // against (18,18,18) sums to 6 and is left out, while a sum of 7 is kept; alpha is
                // ignored.
                for (int i = 0; i < hull.Length; i++)
                    hull[i] = Math.Abs(pixels[i * 4] - empty[i * 4]) + Math.Abs(pixels[i * 4 + 1] - empty[i * 4 + 1]) +
                              Math.Abs(pixels[i * 4 + 2] - empty[i * 4 + 2]) > 6;

                // Saved opaque; the mask already says where the hull is.
                string cell = Path.Combine(cells, tag, name + (close ? "_close" : "_game") + ".png");
                // The mask is built before this step, and Stats reads only RGB, so forcing alpha
                // to 255 changes only the saved file.
                for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
                PngWriter.WriteRgba(cell, w, h, pixels);
                Console.WriteLine(
                    $"  {tag} {name} {(close ? "close" : "game")}: {Stats(pixels, hull)}");

                if (targetRoot != null && Targets.TryGetValue(name, out string? dir))
                {
                    // The close framing is compared with the reference's "_hero.png" and the game
                    // framing with its "_game.png".
                    ImageResult? want = Load(Path.Combine(targetRoot,
                        dir + (close ? "_hero.png" : "_game.png")));
                    if (want is not null)
                    {
                        // The reference's mask is its alpha above 128, because there the hull is
                        // set apart by transparency, not by a difference image.
                        bool[] shipMask = new bool[want.Width * want.Height];
                        for (int i = 0; i < shipMask.Length; i++)
                            shipMask[i] = want.Data[i * 4 + 3] > 128;
                        Console.WriteLine(
                            $"  target {name} {(close ? "close" : "game")}: {Stats(want.Data, shipMask)}");
                    }
                }
            }
        }

        // The first pass left its cells as "before"; once "after" is there too, the sheet is composed.
        string before = Path.Combine(cells, "before"), after = Path.Combine(cells, "after");
        // This check runs on every pass, so once both folders exist each run recomposes the sheet
        // from whatever cells earlier runs left; a missing cell just leaves its backdrop.
        if (Directory.Exists(before) && Directory.Exists(after))
            Compose(renderer, uiRenderer, label, small, names, cells, targetRoot,
                Path.Combine(outDir, Sheet));
        return 0;
    }

    // Draws one model (or, with model false, the same frame without it) and reads the pixels back
    // at the card's size.
    private static byte[]? Draw(Renderer renderer, ShipCatalogue ships, FitModels fits,
        StationVisuals stations, string name, bool close, bool model, bool thrust)
    {
        // A new ShipVisuals is made on each call, so nothing carries over between the with-model
        // and without-model renders.
        var shipsFx = new ShipVisuals();
        int w = renderer.Width, h = renderer.Height;
        int cw = w;
        var star = new Vector4(-1000, -1000, 0.5f, 1f);
        double hullScreen = close ? 18.5 : 78;

        // A station is drawn through StationVisuals at its own placement.
        CatalogueShip? station = stations.ByName(name);
        if (station is not null)
        {
            ShipModel? stationModel = stations.ModelNow(renderer, station);
            if (stationModel is null) return null; // no model for this one
            Matrix4x4 place = StationVisuals.Placement(stationModel, Vec2.Zero, new Vec2(-0.7, -0.45), 0);
            float span = MathF.Max(stationModel.Length, stationModel.Width) * 1.5f; // the exteriors' span
            // The camera looks at the placed model's origin, on the ground plane.
            Vector3 at = Vector3.Transform(Vector3.Zero, place);
            at.Y = 0;
            // Span is 1.5 times the larger of length and width: a 200 × 80 station gives a span of
            // 300, so the camera stands 375 away close up and 270 away in the game framing.
            var camera = new SpaceCamera(at, span * (close ? 1.25f : 0.9f), cw, h, hullScreen);

            renderer.BeginFrame(camera.Frame(2.0) with { Star = star });
            // The station scenery is drawn even with model false, so the two renders share a
            // backdrop and differ only by the model and its effects.
            stations.Draw(renderer, SceneSystem.Sol, [], solScenery: false, null);
            if (model) stations.DrawModel(renderer, stationModel, place, 1, lane: true, traverse: false, int.MaxValue);
            renderer.BeginEffects();
            if (model) stations.DrawEffects(renderer, 2.0);
            renderer.EndFrame();
        }
        else
        {
            CatalogueShip? ship = ships.ByName(name);
            if (ship is null) return null;
            // A hull with its own paint is drawn in it, and with the yard's fit.
            var hullSpec = HullCatalog.Specs.FirstOrDefault(s => s.Model == name && s.Paint is { Length: > 0 } &&
                s.Paint != "default");
            if (hullSpec is not null)
                if (ships.Skinned(ship, PaintMasks.Asset(ship.Name, hullSpec.Paint))
                        is { } painted) ship = painted;
            ShipModel? shipModel = ships.ModelNow(renderer, ship);
            if (shipModel is null) return null; // no model for this one
            ShipModel body = fits.OnHull(shipModel, HullCatalog.YardFit(ship.Name), ship.SkinDir);
            // Close up the camera stands off by the hull's larger extent; otherwise the length fills the card.
            double distance = close ? MathF.Max(body.Length, body.Width) * 1.25 : body.Length / (2.0 * 0.35) * cw / h;
            var camera = new SpaceCamera(Vector3.Zero, distance, cw, h, hullScreen);

            renderer.BeginFrame(camera.Frame(2.0) with { Star = star });
            // With model false, nothing is drawn into this frame, which leaves only the cleared
            // backdrop for the difference.
            if (model)
                shipsFx.Draw(renderer, body, 1, Vec2.Zero, close ? 2.15 : 0, 0, // turned when close
                    thrust ? 1f : 0f, 2.0, 0, true); // thrust: the drive's plume

            renderer.BeginEffects();
            renderer.EndFrame();
        }

        (int ww, int wh, byte[] rgba) = renderer.ReadBackBuffer();
        renderer.Present();
        // If the back buffer's size differs from the request, rows are copied into a w × h buffer:
        // extra columns and rows are dropped, and any that are missing stay zero.
        if (ww == w && wh == h) return rgba;
        byte[] cropped = new byte[w * h * 4];
        for (int y = 0; y < Math.Min(h, wh); y++)
            Buffer.BlockCopy(rgba, y * ww * 4, cropped, y * w * 4, Math.Min(w, ww) * 4);
        return cropped;
    }

    /// <summary>
    /// Luma uses the Rec. 709 weights, and chroma is each pixel's max channel minus min channel,
    /// averaged. Percentiles are read by index after sorting: with 100 pixels, p50, p90 and p99 are
    /// at indices 50, 90 and 99.
    /// </summary>
    private static string Stats(byte[] rgba, bool[] mask)
    {
        var luma = new List<double>();
        double chroma = 0;
        for (int i = 0; i < mask.Length; i++)
        {
            if (!mask[i]) continue;
            int r = rgba[i * 4], gg = rgba[i * 4 + 1], b = rgba[i * 4 + 2];
            luma.Add(0.2126 * r + 0.7152 * gg + 0.0722 * b);
            chroma += Math.Max(r, Math.Max(gg, b)) - Math.Min(r, Math.Min(gg, b));
        }
        // An empty mask returns this text, which avoids averaging and indexing an empty list.
        if (luma.Count == 0) return "no hull pixels";
        luma.Sort();
        return $"{luma.Count} px, mean luma {luma.Average():0.0}, p50 {luma[luma.Count / 2]:0.0}, " +
               $"p90 {luma[luma.Count * 9 / 10]:0.0}, p99 {luma[luma.Count * 99 / 100]:0.0}, " +
               $"chroma {chroma / luma.Count:0.0}";
    }

    private static ImageResult? Load(string path)
    {
        // A missing file gives null, and decoding always asks for four channels, so callers can
        // index by 4.
        return !File.Exists(path) ? null : ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
    }

    private static void Compose(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        string[] names, string cells, string? targetRoot, string outPath)
    {
        const int cw = 320, rowH = 500 + LabelH;
        // The six columns of a row (3 × 320 + 3 × 640) add up to 2880, which is nine 320-pixel
        // units, so the row fills the sheet exactly.
        int width = cw * 9;
        byte[] sheet = new byte[width * names.Length * rowH * 4];
        for (int i = 0; i < sheet.Length; i += 4)
        {
            // The whole sheet starts as an opaque dark backdrop, the same colour the label strips
            // paint, and Blit composites over it.
            sheet[i] = 6; sheet[i + 1] = 8; sheet[i + 2] = 12; sheet[i + 3] = 255;
        }

        for (int row = 0; row < names.Length; row++)
        {
            string name = names[row];
            // The Blender path is null when there is no target root or the name is not in Targets;
            // an existing path can still point to a missing file, which Load turns into null.
            string? blenderDir = targetRoot != null && Targets.TryGetValue(name, out string? d)
                ? Path.Combine(targetRoot, d) : null;
            var columns = new (string? file, int width, string caption)[]
            {
                (blenderDir == null ? null : blenderDir + "_game.png", GameW, "BLENDER"),
                (Path.Combine(cells, "before", name + "_game.png"), GameW, "before"),
                (Path.Combine(cells, "after", name + "_game.png"), GameW, "after"),
                (blenderDir == null ? null : blenderDir + "_hero.png", CloseW, "BLENDER, close"),
                (Path.Combine(cells, "before", name + "_close.png"), CloseW, "before, close"),
                (Path.Combine(cells, "after", name + "_close.png"), CloseW, "after, close"),
            };
            int x0 = 0;
            foreach ((string? file, int srcW, string caption) in columns)
            {
                ImageResult? img = file == null ? null : Load(file);
                if (img != null)
                    Blit(sheet, width, x0, row * rowH + LabelH, srcW, GameH, img);
                // The model's name appears only in the first column of each row. "no Blender"
                // replaces the caption only when there is no path at all, not when the file is
                // missing.
                Label(renderer, uiRenderer, label, small, sheet, width, x0, row * rowH, srcW,
                    x0 == 0 ? name : null, file == null && caption.StartsWith("BLENDER", StringComparison.Ordinal)
                        ? "no Blender" : caption);
                x0 += srcW;
            }
        }

        PngWriter.WriteRgba(outPath, width, names.Length * rowH, sheet);
        Console.WriteLine($"Lighting proof: {names.Length} models, saved to {outPath}");
    }

    // Fits an RGBA render into a cell, centred, area-averaged and composited over the sheet.
    private static void Blit(byte[] sheet, int sheetW, int x0, int y0, int cw, int ch, ImageResult img)
    {
        // Scale fits the image inside the cell while keeping its proportions: a 1280 × 1000 image
        // in a 640 × 500 cell gives 0.5, and each destination pixel averages a 2 × 2 source block.
        double scale = Math.Min((double)cw / img.Width, (double)ch / img.Height);
        int dw = (int)(img.Width * scale), dh = (int)(img.Height * scale);
        int left = x0 + (cw - dw) / 2, top = y0 + (ch - dh) / 2;
        for (int y = 0; y < dh; y++)
            for (int x = 0; x < dw; x++)
            {
                // Area resample: a straight point sample aliases thin lines into blurred bands.
                int x0s = (int)(x / scale), x1s = Math.Max(x0s + 1, (int)((x + 1) / scale));
                // The Max(+1) guarantees at least one source pixel per axis when scale is above 1,
                // that is, when the image is enlarged.
                int y0s = (int)(y / scale), y1s = Math.Max(y0s + 1, (int)((y + 1) / scale));
                double r = 0, g = 0, b = 0, a = 0;
                int n = 0;
                for (int sy = y0s; sy < Math.Min(y1s, img.Height); sy++)
                    for (int sx = x0s; sx < Math.Min(x1s, img.Width); sx++)
                    {
                        int s = (sy * img.Width + sx) * 4;
                        // Colour is weighted by alpha as it is summed, so transparent source
                        // pixels add nothing to the average.
                        double alpha = img.Data[s + 3] / 255.0;
                        r += img.Data[s] * alpha; g += img.Data[s + 1] * alpha;
                        b += img.Data[s + 2] * alpha; a += alpha; n++;
                    }
                if (n == 0) continue;
                // Composite over the backdrop the sheet already holds.
                int d = ((top + y) * sheetW + left + x) * 4;
                // Cover is the mean alpha, and the result is the weighted average plus the
                // backdrop times (1 - cover): a fully transparent block leaves the sheet
                // unchanged, and the sheet's alpha stays 255.
                double cover = a / n;
                sheet[d] = (byte)Math.Clamp(r / n + sheet[d] * (1 - cover), 0, 255);
                sheet[d + 1] = (byte)Math.Clamp(g / n + sheet[d + 1] * (1 - cover), 0, 255);
                sheet[d + 2] = (byte)Math.Clamp(b / n + sheet[d + 2] * (1 - cover), 0, 255);
            }
    }

    // Renders one label strip with the UI and copies it into the sheet.
    private static void Label(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        byte[] sheet, int sheetW, int x0, int y0, int cw, string? title, string caption)
    {
        // Resizing here is why Run resizes again before each Draw.
        renderer.Resize(cw, LabelH);
        var ui = new UiContext();
        ui.BeginFrame(cw, LabelH, 1, new Vector2(-1000, -1000), false, 0);
        ui.Draw.Rect(new UiRect(0, 0, cw, LabelH), Theme.Rgba(6, 8, 12, 255));
        // With a title, the name sits on the left in the larger font and the caption sits 70
        // pixels from the right edge; without one, the caption alone sits on the left.
        if (title != null) ui.Draw.Text(label, 8, 6, title, Theme.Text);
        else ui.Draw.Text(small, 8, 10, caption, Theme.TextDim);
        if (title != null) ui.Draw.Text(small, cw - 70, 10, caption, Theme.TextDim);
        // A one-pixel line at the right edge separates this column from the next.
        ui.Draw.Rect(new UiRect(cw - 1, 0, 1, LabelH), Theme.Rgba(40, 52, 68, 255));

        renderer.BeginClassicFrame(new SkyConstants { Camera = new Vector4(0, 0, cw / 140f, 0), Screen = new Vector4(cw, LabelH, 0, 0) });
        uiRenderer.Render(ui.Draw, cw, LabelH);
        (int w, int h, byte[] rgba) = renderer.ReadBackBuffer();
        renderer.Present();
        // The strip is copied into the sheet at (x0, y0), clipped to the smaller of the back
        // buffer and the requested strip size.
        for (int y = 0; y < Math.Min(h, LabelH); y++)
            Buffer.BlockCopy(rgba, y * w * 4, sheet, ((y0 + y) * sheetW + x0) * 4, Math.Min(w, cw) * 4);
    }
}
