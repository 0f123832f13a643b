using So.Assets;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;
using So.UI;
using System.Numerics;

namespace So.Client;

/// <summary>A contact sheet of every hand-built station, for seeing what the art delivers
/// without a client session. Each cell is one render of a station. Its name, size, dock count
/// and triangle count are written over it. Returns 0 on success.</summary>
internal static class StationGallery
{
    /// <summary>
    /// The camera is made once at cell size, so every station is framed the same way.
    /// </summary>
    const int CellW = 960, CellH = 540;  // a quarter of 3840x2160 on each side

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
                          StationVisuals stations, ShipModel starter, string outPath, string? only = null)
    {
        if (!stations.Available) { Console.WriteLine("Station gallery: no hand-built stations (assets_local/stations is git-ignored art); nothing to render."); return 0; }
        // With only given, keeps the stations whose name contains it, case-sensitively; null keeps
        // them all.
        var list = stations.All.Where(s => only is null || s.Name.Contains(only, StringComparison.Ordinal)).ToList();
        // The gate site is shown at build stages 1, 2 and 3, and then in its finished form.
        var stage = new List<int>(list.Count + 3);
        // int.MaxValue as a stage draws every build stage, since DrawModel leaves out only meshes
        // above the stage it is given.
        foreach (var _ in list) stage.Add(int.MaxValue);
        int at = list.FindIndex(s => s.Name == "struct_gate_site");
        // Inserting at the same index with k running 3, 2, 1 leaves the gate site four times in a
        // row, at stages 1, 2, 3 and then whole.
        if (at >= 0) for (int k = 3; k >= 1; k--) { list.Insert(at, list[at]); stage.Insert(at, k); }
        const int cols = 2;
        int rows = (list.Count + cols - 1) / cols;
        // Two cells of 960 make the 1920-pixel row, four bytes a pixel; five entries give three
        // rows, a sheet of 1920 by 1620.
        var sheet = new byte[1920 * rows * CellH * 4];
        renderer.Resize(CellW, CellH);
        var visuals = new ShipVisuals();
        var ctx = new UiContext();
        var sun = new Vec2(-0.7, -0.45);
        for (int i = 0; i < list.Count; i++)
        {
            var model = stations.ModelNow(renderer, list[i]);
            // A model that fails leaves its cell unwritten, which turns black once alpha is set
            // below.
            if (model is null) { Console.WriteLine($"  {list[i].Name}: failed to load"); continue; }
            // the camera looks at the placed model's origin, brought down to the deck plane
            var world = StationVisuals.Placement(model, Vec2.Zero, sun);
            float sx = MathF.Max(model.Length, model.Width) * 1.5f;
            var centre = Vector3.Transform(Vector3.Zero, world);
            // ruins and props are framed from further out and get no starter ship beside them
            bool abeam = list[i].Name.StartsWith("ruin_", StringComparison.Ordinal) || list[i].Name.StartsWith("prop_", StringComparison.Ordinal);
            var cam = new SpaceCamera(centre with { Y = 0 }, sx * (abeam ? 2.6f : 1.35f), CellW, CellH,
                pitch: 55, flat: false);
            var frame = cam.Frame(2.0);
            frame.Star = default;
            renderer.BeginFrame(frame);
            // No bodies are passed, so no Sol station is placed; the call still clears the last
            // cell's drawn list, so the effects below light only this cell.
            stations.Draw(renderer, SceneSystem.Sol, [], solScenery: false);
            stations.DrawModel(renderer, model, world, (uint)(i + 1), true, false, stage[i]);
            // The same angle Placement takes as yaw from the sun vector, so the starter is turned
            // the way the station is.
            double estRoll = Math.Atan2(-sun.X, sun.Y);
            // the starter ship at the station's origin, for scale
            if (!abeam) visuals.Draw(renderer, starter, 1, Vec2.Zero, estRoll, 0, false, 2.0, 0d, true);
            renderer.BeginEffects();
            stations.DrawEffects(renderer, 2.0);
            renderer.EndFrame();
            // The pointer is set far off the cell, so nothing on it reads as hovered.
            ctx.BeginFrame(960, 540, 1f, new Vector2(-1000, -1000));
            ctx.Draw.Text(label, 14, 10, list[i].Name + (stage[i] < 4 ? $", stage {stage[i]} of 4" : ""), Theme.Text);
            int docks = model.Sockets.Count(s => s.Name.StartsWith("dock_", StringComparison.Ordinal));
            ctx.Draw.Text(small, 14, 12 + label.LineHeight, $"{model.Length * 1.5f:0} m · {docks} dock{(docks == 1 ? "" : "s")} · {model.Meshes.Sum(m => (long)m.IndexCount) / 3:N0} triangles" + (abeam ? "" : " · starter docked for scale"), Theme.TextDim);
            uiRenderer.Render(ctx.Draw, CellW, CellH);
            var (w, h, px) = renderer.ReadBackBuffer();
            renderer.Present();
            int col = i % cols, row = i / cols;
            // Copies at most one cell's rows and columns, so a back buffer larger than the cell
            // never spills into the next one.
            for (int r = 0; r < Math.Min(h, CellH); r++)
            {
                Buffer.BlockCopy(px, r * w * 4, sheet, ((row * CellH + r) * 1920 + col * CellW) * 4, Math.Min(w, CellW) * 4);
            }

            Console.WriteLine($"  {list[i].Name}: {model.Length * 1.5f:0.0} m, {docks} docks, {model.PortLights.Length} beacons, {model.StrobeLights.Length} strobes");
        }

        // Every fourth byte is alpha; it is forced opaque so the PNG has no see-through gaps.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, 1920, rows * CellH, sheet);
        Console.WriteLine($"Station gallery: {list.Count} stations saved to {outPath}");
        return 0;
    }
}
