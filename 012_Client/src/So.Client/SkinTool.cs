using System.Numerics;
using System.Text.Json;
using StbImageSharp;
using So.Assets;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>
/// Paint jobs written to files, so the original art is never touched. `make-skin` repaints a hull's
/// albedo through its UV template's part mask with a <see cref="SkinRecolor"/> palette; `skin-preview`
/// loads the result through the real model path and renders both the default paint and the
/// skin at the hangar's camera, side by side.
/// </summary>
internal static class SkinTool
{
    /// <summary>
    /// The preview composite is two cells side by side, so it is 1800x560 pixels.
    /// </summary>
    private const int CellW = 900, CellH = 560;

    public static int Make(string repoRoot, string hull, string asset)
    {
        string shipDir = Path.Combine(repoRoot, "assets_local", "ships", hull);
        string templatePath = Path.Combine(shipDir, hull + "_uv_template.json");
        string template = Path.Combine(shipDir, hull + "_uv_template.png");
        // A hull's .jpg albedo wins over a .png when both exist; kit models below check .png
        // first.
        string albedo = new[] { ".jpg", ".png" }
            .Select(e => Path.Combine(shipDir, "textures", hull + "_albedo" + e))
            .FirstOrDefault(File.Exists);
        // Missing local art is not an error: the tool prints why and still returns 0.
        if (!File.Exists(templatePath) || !File.Exists(template) || albedo == null)
        {
            Console.WriteLine($"Make skin: {hull} has no UV template or albedo in {shipDir} (local art); nothing made.");
            return 0;
        }

        IReadOnlyList<TemplateSlot> slots = SkinRecolor.ReadSlots(File.ReadAllText(templatePath));
        var tpl = ImageResult.FromMemory(File.ReadAllBytes(template), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        // The slot map is built at the template's size, and Apply gets both sizes, so the albedo
        // need not match the template's resolution.
        int[] map = SkinRecolor.SlotMap(tpl.Data, tpl.Width, tpl.Height, slots);
        var src = ImageResult.FromMemory(File.ReadAllBytes(albedo), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        // The same src.Data buffer is written out below as the skin, so Apply's repaint lands in
        // it, and the count feeds the summary line.
        int changed = SkinRecolor.Apply(src.Data, src.Width, src.Height, map, tpl.Width, tpl.Height, slots, SkinRecolor.Nightfall);

        // The skin is written under assets_local/skins, in a folder named for the asset.
        string outDir = Path.Combine(repoRoot, "assets_local", "skins", asset);
        // Creating the textures folder also creates outDir, which skin.json and the modules output
        // rely on.
        Directory.CreateDirectory(Path.Combine(outDir, "textures"));
        string texName = hull + "_albedo.png";
        // The full-size paint is written first; the halving below builds new buffers and leaves
        // src.Data as it is.
        PngWriter.WriteRgba(Path.Combine(outDir, "textures", texName), src.Width, src.Height, src.Data);
        // A smaller twin: the paint halved with a box filter, and halved again until it fits 2048.
        var (w, h, px) = Halve(src.Width, src.Height, src.Data);
        while (Math.Max(w, h) > 2048) (w, h, px) = Halve(w, h, px);
        // The first halving always happens, so a 4096x4096 paint gives 2048x2048, an 8192 one
        // gives 2048 after two passes, and a 1024 one gives 512.
        PngWriter.WriteRgba(Path.Combine(outDir, "textures", hull + "_albedo_2048.png"), w, h, px);
        // The metadata names the skin, its hull, the palette and how it was made.
        File.WriteAllText(Path.Combine(outDir, "skin.json"), JsonSerializer.Serialize(new
        {
            name = asset, hull_type = hull,
            palette = "Nightfall",
            slot = "ship",
            recolored_by = "So.Client --make-skin (SkinRecolor through the UV template's part mask)",
            palette_hex = SkinRecolor.Nightfall.ToDictionary(kv => kv.Key,
                kv => $"#{kv.Value.Item1:x2}{kv.Value.Item2:x2}{kv.Value.Item3:x2}"),
        }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Made skin {asset} for {hull}: {changed:N0} of {src.Width * src.Height:N0} texels repainted, in {outDir}");
        // Kit models under assets_local/modules get the same palette, written beside the skin's
        // own textures under modules/textures.
        string modelsDir = Path.Combine(repoRoot, "assets_local", "modules");
        // Models sit two folders deep under modules, and ordinal order keeps the run and its log
        // the same on every machine.
        if (Directory.Exists(modelsDir))
            foreach (string child in Directory.GetDirectories(modelsDir).SelectMany(Directory.GetDirectories)
                .Order(StringComparer.Ordinal))
                RecolourKit(child, Path.Combine(outDir, "modules", "textures"));
        return 0;
    }

    /// <summary>
    /// One kit model's Nightfall recolour: <c>modelDir/textures</c> in, <c>outTextures</c> out.
    /// False when the model has no UV template or albedo.
    /// </summary>
    internal static bool RecolourKit(string modelDir, string outTextures)
    {
        string name = Path.GetFileName(modelDir);
        string templatePath = Path.Combine(modelDir, name + "_uv_template.json");
        string template = Path.Combine(modelDir, name + "_uv_template.png");
        string albedo = new[] { ".png", ".jpg" }
            .Select(e => Path.Combine(modelDir, "textures", name + "_albedo" + e))
            .FirstOrDefault(File.Exists);
        if (!File.Exists(templatePath) || !File.Exists(template) || albedo == null) return false;
        IReadOnlyList<TemplateSlot> slots = SkinRecolor.ReadSlots(File.ReadAllText(templatePath));
        var tpl = ImageResult.FromMemory(File.ReadAllBytes(template), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        int[] map = SkinRecolor.SlotMap(tpl.Data, tpl.Width, tpl.Height, slots);
        var src = ImageResult.FromMemory(File.ReadAllBytes(albedo), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        SkinRecolor.Apply(src.Data, src.Width, src.Height, map, tpl.Width, tpl.Height, slots, SkinRecolor.Nightfall);
        Directory.CreateDirectory(outTextures);
        PngWriter.WriteRgba(Path.Combine(outTextures, name + "_albedo.png"), src.Width, src.Height, src.Data);
        Console.WriteLine("  kit model " + name + " recoloured into " + outTextures);
        return true;
    }

    /// <summary>Half the size of straight-alpha RGBA, colour channels averaged in linear light.</summary>
    private static (int W, int H, byte[] Px) Halve(int w, int h, byte[] src)
    {
        // Each side is at least 1, so a 1-texel strip stays 1 texel wide; on an odd side the last
        // row or column is dropped.
        int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
        var dst = new byte[nw * nh * 4];
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
                for (int ch = 0; ch < 4; ch++)
                {
                    float sum = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            // The Min clamps only bite on a side of 1, where the 2x2 box reads the
                            // same texel twice.
                            float v = src[(Math.Min(h - 1, y * 2 + dy) * w + Math.Min(w - 1, x * 2 + dx)) * 4 + ch] / 255f;
                            // Alpha is averaged as it stands, while colour is averaged in linear
                            // light: two black and two white texels give 0.5 linear, which is 186,
                            // not 128.
                            sum += ch == 3 ? v : MathF.Pow(v, 2.2f);
                        }
                    float avg = ch == 3 ? sum / 4 : MathF.Pow(sum / 4, 1 / 2.2f);
                    dst[(y * nw + x) * 4 + ch] = (byte)Math.Clamp(MathF.Round(avg * 255), 0, 255);
                }
        return (nw, nh, dst);
    }

    /// <summary>A skin's hull type, from its skin.json beside the texture.</summary>
    public static string? HullOf(string skinDir)
    {
        string meta = Path.Combine(skinDir, "skin.json");
        if (!File.Exists(meta)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(meta));
        // No file or no hull_type both give null, which Preview treats as having no local art.
        return doc.RootElement.TryGetProperty("hull_type", out var h) ? h.GetString() : null;
    }

    /// <summary>
    /// The slot a skin wears, from its skin.json: "paint" where there is no file, no slot or an
    /// empty one.
    /// </summary>
    public static string SlotOf(string skinDir)
    {
        string meta = Path.Combine(skinDir, "skin.json");
        if (!File.Exists(meta)) return "paint";
        using var doc = JsonDocument.Parse(File.ReadAllText(meta));
        // An empty slot string is treated like a missing one.
        return doc.RootElement.TryGetProperty("slot", out var s) && s.GetString() is { Length: > 0 } slot ? slot : "paint";
    }

    public static int Preview(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, string? repoRoot, string outPath, string asset)
    {
        // The preview needs the skin's own art locally; without it there is nothing to render.
        string? skinDir = repoRoot == null ? null : Path.Combine(repoRoot, "assets_local", "skins", asset);
        // A "model" slot previews an alternate model of the hull, anything else a repainted hull.
        bool model = skinDir != null && SkinTool.SlotOf(skinDir) == "model";
        // Any broken link (no repo root, no hull_type, a hull not in the catalogue, no skinned or
        // alternate entry) ends the preview with exit code 0.
        if (skinDir == null || SkinTool.HullOf(skinDir) is not { } hull
            || ships.ByName(hull) is not { } shipEntry
            || (model ? ships.Alternate(shipEntry, asset) : ships.Skinned(shipEntry, asset)) is not { } skinned)
        {
            Console.WriteLine($"Skin preview: no local art for {asset} (assets_local is git-ignored); nothing to render.");
            return 0;
        }

        // Both cells render in this one process, side by side in one image.
        var composite = new byte[(CellW * 2) * CellH * 4];
        // Both cells share one size, so a single resize covers them.
        renderer.Resize(CellW, CellH);
        var ui = new UiContext();
        (CatalogueShip entry, string caption)[] cells = [(shipEntry, model ? "Original model" : "Default paint"),
                                                        (skinned, model ? "Alternate: " + asset : "Skin: " + asset)];
        for (int i = 0; i < cells.Length; i++)
        {
            var (entry, caption) = cells[i];
            var loaded = ships.ModelNow(renderer, entry);
            // A model that fails to load is the only case that returns 1.
            if (loaded == null) { Console.WriteLine($"  {caption}: failed to load"); return 1; }

            // Hangar framing: the distance follows the ship's size, not the cell's.
            SkinTool.HangarFrame(renderer, new ShipVisuals(), loaded, now: 0.4, CellW, CellH, centred: true);
            ui.BeginFrame(CellW, CellH, 1f, new Vector2(-1000, -1000), false, 0f);
            ui.Draw.Text(label, 16, 12, hull, Theme.Text);
            ui.Draw.Text(small, 16, 14 + label.LineHeight, caption, Theme.Accent);
            uiRenderer.Render(ui.Draw, CellW, CellH);
            (int w, int h, byte[] px) = renderer.ReadBackBuffer();
            // The frame is read back before Present, which swaps the back buffer away.
            renderer.Present();

            for (int y = 0; y < Math.Min(h, CellH); y++)
                Buffer.BlockCopy(px, y * w * 4, composite, y * (CellW * 2) * 4 + i * CellW * 4, Math.Min(w, CellW) * 4);
        }

        // Alpha is forced to 255 so the PNG is opaque whatever the back buffer's alpha held.
        for (int p = 3; p < composite.Length; p += 4) composite[p] = 255;
        // GetFullPath gives a bare file name a directory, so CreateDirectory never gets an empty
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, CellW * 2, CellH, composite);
        Console.WriteLine($"Skin preview: {hull} default and {asset} saved to {outPath}");
        return 0;
    }

    /// <summary>
    /// The game's backdrops side by side: the same hull with no backdrop and then over each
    /// backdrop's sky and painted plate, one backdrop per 640x360 tile in a grid four tiles wide.
    /// </summary>
    public static int Backdrops(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipModel model, string outPath)
    {
        const int tw = 640, th = 360, across = 4;
        // A leading tile with no backdrop at all.
        var tiles = ProfileLooks.Backdrops.Select(b =>
                (b: ClientLooks.Backdrop(b.Id, renderer), name: b.Name))
            .Prepend((b: (HangarBackdrop?)null, name: "No backdrop")).ToList();
        // Rows round up: 9 tiles give 3 rows, and the unused tiles stay black once alpha is filled
        // in.
        int rows = (tiles.Count + across - 1) / across;
        var composite = new byte[(tw * across) * (th * rows) * 4];
        renderer.Resize(tw, th);
        var visuals = new ShipVisuals();
        var ui = new UiContext();
        for (int i = 0; i < tiles.Count; i++)
        {
            SkinTool.HangarFrame(renderer, visuals, model, now: 0.4, tw, th, centred: true, tiles[i].b);
            ui.BeginFrame(tw, th, 1f, new Vector2(-1000, -1000), false, 0f);
            // The leading tile is skipped by the i > 0 check, so only real backdrops without a
            // plate get the sky-only note.
            ui.Draw.Text(label, 12, 10, tiles[i].name + (tiles[i].b?.Plate == null && i > 0 ? "  (no painted scene here: sky only)" : ""), Theme.Text);
            uiRenderer.Render(ui.Draw, tw, th);
            (int w, int h, byte[] px) = renderer.ReadBackBuffer();
            renderer.Present();

            // Tiles fill left to right, then down: tile 5 goes in column 1, row 1.
            int cx = i % across, cy = i / across;
            for (int y = 0; y < Math.Min(h, th); y++)
                Buffer.BlockCopy(px, y * w * 4, composite, ((cy * th + y) * (tw * across) + cx * tw) * 4, Math.Min(w, tw) * 4);
        }
        for (int p = 3; p < composite.Length; p += 4) composite[p] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, tw * across, th * rows, composite);
        // The leading no-backdrop tile is not counted.
        Console.WriteLine($"Backdrop gallery: {tiles.Count - 1} backdrops saved to {outPath}");
        return 0;
    }

    /// <summary>One frame of the hangar stand - shared by --skin-preview's two cells and --backdrops' gallery tiles.</summary>
    public static void HangarFrame(Renderer renderer, ShipVisuals visuals, ShipModel model,
        double now, int width, int height, bool centred, HangarBackdrop? backdrop = null)
    {
        float extent = MathF.Max(model.Length, model.Width);
        // At now 0.4 the yaw is -0.55 radians, the angle both tools use.
        double yaw = -0.65 + now * 0.25;
        // A centred frame sits at 1.9 times the larger of length and width; otherwise it pulls
        // back to 3.4 and shifts the target a fifth of that distance along x.
        double distance = extent * (centred ? 1.9 : 3.4);
        var target = centred ? Vector3.Zero : new Vector3((float)(distance * 0.2), 0, 0);
        var camera = new SpaceCamera(target, distance, width, height);
        SkyLook? savedSky = renderer.Sky;
        // The sky is swapped only when the backdrop has one; otherwise the current sky stays.
        if (backdrop?.Sky is { } sky) renderer.Sky = sky;
        // The backdrop's painted plate, if any, shows behind the ship; without one the sky
        // renders alone. Both are put back afterwards.
        renderer.Plate = backdrop?.Plate;
        // The finally block restores the saved sky and clears the plate even if drawing throws.
        try
        {
            renderer.BeginFrame(camera.Frame(now) with { Star = default });
            visuals.Draw(renderer, model, 7, new Vec2(0, 0), yaw, 0.0, false, now,
                    1.0 / 60.0, false, null, null, 1f);
            renderer.EndFrame();
        }
        finally { renderer.Sky = savedSky; renderer.Plate = null; }
    }
}
