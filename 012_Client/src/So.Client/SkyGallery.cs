using System.Numerics;
using So.Client.Gfx;
using So.Sim.World;

namespace So.Client;

// Screenshot tool for the per-system sky mixing (SO_SHOT=sky). Every known theme, twelve
// systems each. The report names the art each cell drew.
static class SkyGallery
{
    private static readonly string[] Themes =
        ["dusty", "quiet", "furnace", "veilfall", "lattice", "reef"];
    private const int Columns = 12, CellW = 240, CellH = 135, Gap = 4;

    public static void Run(Renderer renderer, WorldScene scene, string output)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);

        scene.SyncSky = true;              // the draw pass must draw the sky we pick
        var star = scene.ShowStar;
        scene.ShowStar = false;            // a star-sized disc would hide what it's tinted with

        // Sheet size for 6 rows of 12 cells: 12*240 + 13*4 = 2932 wide and 6*135 + 7*4 = 838 high,
        // with a gap on every outer edge as well as between cells.
        int w = Columns * CellW + (Columns + 1) * Gap;
        int h = Themes.Length * CellH + (Themes.Length + 1) * Gap;
        var sheet = new byte[w * h * 4];
        // Blit writes only RGB, so the cells keep this alpha of 255 too.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;   // gaps are opaque

        var report = new System.Text.StringBuilder();
        var none = new Dictionary<uint, SystemBody>();
        var camera = new SpaceCamera(Vector3.Zero, 2200.0, renderer.Width, renderer.Height, null);
        var ships = Array.Empty<Body>();

        for (int t = 0; t < Themes.Length; t++)
        {
            report.AppendLine($"row {t + 1}: {Themes[t]}");
            for (int c = 0; c < Columns; c++)
            {
                // Since t < 7, each cell gets its own id in 2000..2082; row 2, column 3 is 2000 +
                // 2*7 + 1 = 2015.
                uint id = (uint)(2000 + c * 7 + t);
                var system = new SceneSystem(id, $"sky{id}", StarClass.K, [], none, [], 0, 1.0);
                scene.SetSystem(renderer, system, Themes[t]);

                // What this system would get with the whole deck on hand — the gallery shows
                // its pick, this names the wider pool it was drawn from.
                var pool = SkyMixer.PickFor(system, _ => true, Themes[t]);
                report.AppendLine($"  {c + 1,2} id {id}: {scene.SkyPick?.A} + {scene.SkyPick?.B}  " +
                                  $"tints {Fmt(renderer.Sky.TintA)} {Fmt(renderer.Sky.TintB)}  (with all art: {pool.A} + {pool.B})");

                renderer.BeginFrame(camera.Frame(time: 20));
                scene.Draw(renderer, camera, ships, time: 20);
                renderer.BeginEffects();
                scene.DrawEffects(renderer, time: 20, overlay: false, ships);

                // Render the frame and blit it into its cell.
                renderer.EndFrame();
                var (cw, ch, shot) = renderer.ReadBackBuffer();
                Blit(sheet, w, Gap + c * (CellW + Gap), Gap + t * (CellH + Gap), shot, cw, ch);
            }
        }

        PngWriter.WriteRgba(output, w, h, sheet);
        File.WriteAllText(Path.ChangeExtension(output, ".txt"), report.ToString());

        scene.ShowStar = star;
        scene.SetSystem(renderer, SceneSystem.Sol, null);
        Console.WriteLine($"Sky gallery: {Themes.Length} themes x {Columns} systems -> {output}");
    }

    private static string Fmt(Vector3 c) => $"({c.X:0.00},{c.Y:0.00},{c.Z:0.00})";

    // Averaged, not point-sampled: each cell pixel is the mean of the source pixels it covers.
    private static void Blit(byte[] sheet, int sheetW, int x0, int y0, byte[] src, int w, int h)
    {
        for (int y = 0; y < CellH; y++)
        for (int x = 0; x < CellW; x++)
        {
            // Cell pixel x covers source columns [x*w/CellW, (x+1)*w/CellW). Max keeps at least
            // one column so n is never zero when the source is narrower than the cell; a 1920-wide
            // frame gives 8 columns per pixel.
            int x1 = x * w / CellW, x2 = Math.Max(x1 + 1, (x + 1) * w / CellW);
            int y1 = y * h / CellH, y2 = Math.Max(y1 + 1, (y + 1) * h / CellH);
            int r = 0, g = 0, b = 0, n = 0;
            for (int sy = y1; sy < y2; sy++)
            for (int sx = x1; sx < x2; sx++)
            {
                int s = (sy * w + sx) * 4;
                // Sums in int; the source alpha byte is skipped.
                r += src[s]; g += src[s + 1]; b += src[s + 2]; n++;
            }
            int d = ((y0 + y) * sheetW + x0 + x) * 4;
            sheet[d] = (byte)(r / n); sheet[d + 1] = (byte)(g / n); sheet[d + 2] = (byte)(b / n);
        }
    }
}
