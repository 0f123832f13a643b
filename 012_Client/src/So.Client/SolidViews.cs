using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>The hull depiction sheet: one named hull at LOD 0, from five views,
/// side by side on one strip per hull.</summary>
internal static class SolidViews
{
    /// <summary>
    /// Dist multiplies the larger of the hull's length and width to size the camera.
    /// </summary>
    static readonly (string Name, double Pitch, double Yaw, double Dist)[] Views =
    {
        ("top", 89, 0, 1.15), ("side", 6, 90, 1.15),
        ("three-quarter front", 32, 35, 1.2), ("three-quarter rear", 32, 150, 1.2),
        ("game camera", 55, 0, 2.3),
    };

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont small,
        ShipCatalogue ships, FitModels fits, string outDir, string? only,
        int cell = 640, string? file = null)
    {
        int w = cell;
        // Integer math: a 640 cell gives 416 rows.
        int h = cell * 13 / 20;
        string[] names = only?.Split(',', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        // Without --only nothing is drawn, and the run still returns 0.
        if (names.Length == 0)
        {
            Console.WriteLine("Solid views: name the hulls with --only.");
            return 0;
        }
        Directory.CreateDirectory(outDir);
        var ui = new UiContext();
        var visuals = new ShipVisuals();
        foreach (string name in names)
        {
            var sh = ships.ByName(name);
            var loaded = sh != null ? ships.ModelNow(renderer, sh) : null;
            // Unknown or unloadable hulls are skipped so the other names still get sheets.
            if (loaded == null) { Console.WriteLine($"  {name}: no such hull here"); continue; }
            // A skin's drawn fit rides along, as in flight, so a skin that customizes
            // the buildable fit reads the same here as at the hangar.
            var model = fits.OnHull(loaded, HullCatalog.YardFit(sh!.Name), sh.SkinDir);
            // All five views of one hull side by side on one strip.
            var strip = new byte[Views.Length * w * h * 4];
            for (int i = 0; i < Views.Length; i++)
            {
                var (label, pitch, yaw, scale) = Views[i];
                renderer.Resize(w, h);
                double size = MathF.Max(model.Length, model.Width) * scale;
                // Thirteen frames of the same pose before the one that is read back.
                for (int tick = 0; tick <= 12; tick++)
                {
                    double at = tick / 60.0;
                    var camera = new SpaceCamera(Vector3.Zero, size, w, h, pitch, false, yaw);
                    renderer.BeginFrame(camera.Frame(at));
                    visuals.Draw(renderer, model, 1, Vec2.Zero, 0, 0.4, 1, at, 1.0 / 60.0, false);
                    renderer.BeginEffects();
                    renderer.EndFrame();
                }
                // The caption rides the GPU scene on the same surface, so the label and
                // the ship are captured in one readback.
                ui.BeginFrame(w, h, 1f, new Vector2(-1000, -1000), false);
                ui.Draw.Text(small, 10, 8, $"{name} - {label} - LOD 0, back faces culled as in flight",
                    Theme.Text);
                uiRenderer.Render(ui.Draw, w, h);
                var (rw, rh, pixels) = renderer.ReadBackBuffer();
                renderer.Present();
                // The readback may differ in size from what was asked, so rows and widths are
                // clipped to the cell. View i sits at columns i*w of a strip whose rows are
                // Views.Length*w pixels wide.
                for (int y = 0; y < Math.Min(rh, h); y++)
                    System.Buffer.BlockCopy(pixels, y * rw * 4,
                        strip, (y * Views.Length * w + i * w) * 4, Math.Min(rw, w) * 4);
            }
            // The alpha is forced opaque.
            for (int i = 3; i < strip.Length; i += 4) strip[i] = 255;
            // The given file name is used only for a single hull, so several hulls never overwrite
            // one file.
            string path = Path.Combine(outDir, file != null && names.Length == 1
                ? file : $"views_{name}.png");
            PngWriter.WriteRgba(path, Views.Length * w, h, strip);
            Console.WriteLine($"  {path}");
        }
        return 0;
    }
}
