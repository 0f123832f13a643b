/*
 * Renders the starter ship's models headlessly and writes them into one PNG contact sheet. Run
 * first returns 0 without rendering when the catalogue has no starter or it has no model.
 * Otherwise it builds a list of views: the greybox, the hand-built hull, a refit aiming at a
 * target, and whichever LOD levels exist. Each view is animated for a short run of frames,
 * labelled, read back from the renderer and copied into its cell of a shared RGBA buffer. That
 * buffer is then saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>
/// Headless sheet of the starter's model: the greybox hull, the hand-built hull, its refit with turrets on a
/// target and its LOD levels. Each is rendered, read back and stitched into one PNG, so the model can be
/// examined without a GUI session.
/// </summary>
internal static class StarterGallery
{
    private const int CellW = 720, CellH = 405, Cols = 3;

    /// Returns the process exit code.
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, string greyboxPath, string outPath)
    {
        var bi18 = ships.Starter;
        ShipModel? hand = bi18 is null ? null : ships.ModelNow(renderer, bi18);
        if (hand is null) { Console.WriteLine("Starter gallery: no hand-built starter (assets_local/ships/starter_00_bi18 is git-ignored art); nothing to render."); return 0; }
        var greyboxMeshes = ModelLoader.Load(renderer, greyboxPath);
        // The refit starts from the starter hull's factory layout, swaps the modules on the two
        // hardpoints and drops the dorsal cargo entry entirely.
        var fitted = Fit.Create(new ShipLayout(HullDef.Starter.Id,
            HullDef.Starter.Factory.Select(e => e with { Module = e.Socket switch
            {
                // A mass driver on the left hardpoint, a mining laser on the right; the dorsal cargo socket stays empty.
                "socket_hardpoint_L" => Modules.MassDriver.Id,
                "socket_hardpoint_R" => Modules.MiningLaserCx20.Id,
                _ => e.Module,
            } }).Where(e => e.Socket != "socket_cargo_dorsal").ToList()));
        // Starting at 7, the seed steps by 100 until StrobeOn is false for that value. The same
        // seed is then used for every view.
        uint seed = 7;
        while (ShipVisuals.StrobeOn(1.5 + seed * 0.37f)) seed += 100;
        var views = new List<(string Label, ShipModel Model, bool Nose)>
        {
            ("Greybox starter (before)", ShipModel.For(greyboxMeshes), false),
            ("BI-18 Workboat, LOD 0 (after)", hand, false),
            ("BI-18 refitted, turrets on target", fits.OnHull(hand, fitted), true),
        };
        // Any LOD level that returns null is skipped, so the sheet holds three to six views.
        for (int lod = 1; lod <= 3; lod++)
        {
            ShipModel? m = ships.Level(renderer, bi18!, lod);
            if (m is not null) views.Add(($"BI-18 LOD {lod}", fits.OnHull(m, Fit.Starter), false));
        }
        // Rows round up: 4 views give (4 + 2) / 3 = 2 rows, and the two unused cells stay
        // zero-filled.
        int rows = (views.Count + Cols - 1) / Cols;
        var sheet = new byte[(CellW * Cols) * rows * CellH * 4];
        renderer.Resize(CellW, CellH);
        var ui = new UiContext();
        // Taken from the hand-built hull and used for every view, so the camera distance and
        // target offset match across cells.
        float length = MathF.Max(hand!.Length, hand.Width);
        // A unit heading for the angle -0.65, the same angle passed to Draw, so the ship moves
        // along its own heading; side is that heading turned a quarter turn.
        var bound = new Vec2(-Math.Sin(-0.65), Math.Cos(-0.65));
        var side = new Vec2(-bound.Y, bound.X);
        for (int v = 0; v < views.Count; v++)
        {
            var (viewLabel, model, nose) = views[v];
            var visuals = new ShipVisuals();
            double payloadReach = model.Length * 0.8;
            // 91 frames run t from 0 to 1.5 in steps of 1/60. Only the state after the last frame
            // is read back.
            for (int f = 0; f <= 90; f++)
            {
                double t = f / 60.0;
                var pos = bound * (payloadReach * t);
                // A shot ahead of the bow, so the turrets have something to track.
                Vec2? gunTarget = nose ? pos + bound * (length * 0.9) + side * (length * 1.1) : null;
                var cam = new SpaceCamera(new Vector3((float)pos.X, 0f, (float)-pos.Y), length * 1.9, CellW, CellH);
                var frame = cam.Frame(t);
                renderer.BeginFrame(frame with { Star = default });
                visuals.Draw(renderer, model, seed, pos, -0.65, 0, true, t, 1.0 / 60, false,
                    aimAt: gunTarget);
                if (gunTarget is { } gt) { var p = new Vector3((float)gt.X, 0, (float)-gt.Y); renderer.Fx.Sprite(p, 0.6f, new Vector4(6f, 1.2f, 0.6f, 1f)); renderer.Fx.Sprite(p, 1.8f, new Vector4(1.5f, 0.3f, 0.15f, 0.4f)); }
                renderer.BeginEffects();
                renderer.EndFrame();
            }
            // The pointer is placed far outside the cell.
            ui.BeginFrame(CellW, CellH, 1f, new Vector2(-1000, -1000), false, 0f);
            ui.Draw.Text(label, 14, 10, viewLabel, Theme.Text);
            ui.Draw.Text(small, 14, 12 + label.LineHeight,
                $"{model.Meshes.Sum(m => m.IndexCount) / 3:N0} triangles in {model.Meshes.Count} draw{(model.Meshes.Count == 1 ? "" : "s")} · {model.Nozzles.Length} engines", Theme.TextDim);
            uiRenderer.Render(ui.Draw, CellW, CellH);
            // Read back after the label is drawn and before Present.
            var (w, h, px) = renderer.ReadBackBuffer();
            renderer.Present();
            // View 4 lands at column 1, row 1, i.e. pixel offset (720, 405). Rows are clamped to
            // both the readback size and the cell size.
            int cx = (v % Cols) * CellW, cy = (v / Cols) * CellH;
            int pitch = CellW * Cols * 4;
            for (int r = 0; r < Math.Min(h, CellH); r++)
                Buffer.BlockCopy(px, r * w * 4, sheet, ((cy + r) * pitch) + cx * 4, Math.Min(w, CellW) * 4);
            Console.WriteLine($"  {viewLabel}: {model.Meshes.Sum(m => m.IndexCount) / 3} triangles, {model.Meshes.Count} meshes, {model.Nozzles.Length} nozzles");
        }
        foreach (var m in greyboxMeshes) m.Dispose();
        // Every alpha byte is forced to 255, so the empty cells come out opaque.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, CellW * Cols, rows * CellH, sheet);
        Console.WriteLine($"Starter gallery: {views.Count} views saved to {outPath}");
        return 0;
    }
}
