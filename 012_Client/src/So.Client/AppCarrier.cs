/*
 * Builds one PNG review sheet of ship renders: a top strip with the carrier and whichever sister
 * hulls load, placed side by side at one shared scale, and below it one cell per craft model that
 * loads. For each strip or cell, Run calls Render to draw into the renderer's back-buffer, then
 * Label to draw text over it, then Blit to copy the pixels into a shared RGBA byte array. Blit
 * reads back and presents whatever the renderer last drew, so these three calls must stay in that
 * order for every cell. If the carrier or its model is missing, Run returns 0 early and writes no
 * file.
 */
using So.Client.Gfx;
using So.UI;
using So.Client;
using So.Sim;
using So.Sim.Fitting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Vortice.Mathematics;

namespace So.Client;

/// <summary>
/// Review sheet for the Type 12 carrier: the carrier and its sister hulls
/// at one scale across the top, then each of its craft in its own cell,
/// saved as a PNG.
/// </summary>
internal static class CarrierGallery
{
    /// <summary>
    /// Four 540-wide cells give the 2160-wide sheet, and TopH 720 plus CellH 405 gives its 1125
    /// height.
    /// </summary>
    private const int CellW = 540, CellH = 405, Cols = 4, TopH = 720;

    private const string Carrier = "sol_12_light_carrier";
    private const string Gunship = "sol_05_gunship";
    private static readonly string[] Craft =
        ["craft_01_interceptor", "craft_02_combat_drone",
         "craft_03_mining_drone", "craft_04_salvage_drone"];

    public static int Run(
        Renderer renderer, UiRenderer uiRenderer,
        UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, string outPath)
    {
        CatalogueShip? carrier = ships.Named(Carrier);
        ShipModel? cModel;
        if (carrier is null ||
            (cModel = ships.ModelNow(renderer, carrier)) is null)
        {
            Console.WriteLine(
                $"Carrier gallery: no carrier art (assets_local/ships/{Carrier} is git-ignored); nothing to render.");
            return 0;
        }
        const int W = 2160, H = 1125;
        var sheet = new byte[W * H * 4];
        var ui = new So.UI.UiContext();
        // The carrier, then the gunship and the starter hull, left to right.
        var family = new List<(string Name, ShipModel Model)>
            { ("Type 12 Light Carrier", cModel) };
        if (ships.Named(Gunship) is { } gunship &&
            ships.ModelNow(renderer, gunship) is { } gModel)
            family.Add(("Sol gunship", gModel));
        if (ships.Starter is { } starter &&
            ships.ModelNow(renderer, starter) is { } sModel)
            family.Add(("BI-18 Workboat", fits.OnHull(sModel, Fit.Starter)));
        // The row is the hull lengths plus a 14 m gap between neighbours; lengths 100, 40 and 20
        // give 160 + 28 = 188.
        var slotW = family.Sum(l => l.Model.Length) + 14f * (family.Count - 1);
        var placements = new List<(ShipModel M, Vec2 P)>();
        var x = -slotW / 2f;
        foreach ((string _, ShipModel model) in family)
        {
            // Each hull's centre is half its length past the running x. With the 188 example, x
            // starts at -94, giving centres -44, 40 and 84, so the row ends at 94 and is centred
            // on the origin.
            placements.Add((model, new Vec2(x + model.Length / 2, 0)));
            x += model.Length + 14f;
        }
        // The view is 12% wider than the row, which leaves a margin on both sides.
        Render(renderer, W, TopH, slotW * 1.12, placements);
        var hulls = string.Join("   ·   ", family.Select(
            l => $"{l.Name} {l.Model.Length:0} m"));
        Label(ui, uiRenderer, label, small, W, TopH,
            "Sol Type 12 carrier family, one scale", hulls);
        Blit(renderer, sheet, W, 0, 0, W, TopH);
        // Craft without a catalogue entry or a model are dropped, so the remaining cells stay
        // packed from the left.
        var crafts = Craft
            .Select(n => ships.Named(n) is { } s &&
                         ships.ModelNow(renderer, s) is { } m
                ? (Name: n, Model: m) : ((string, ShipModel)?)null)
            .Where(c => c.HasValue).Select(c => c!.Value).ToList();
        // All craft share one camera width, 1.9 times the largest length or width, so they render
        // at one scale.
        double camWidth = crafts.Count > 0
            ? crafts.Max(c => MathF.Max(c.Item2.Length, c.Item2.Width)) * 1.9 : 10;
        for (int i = 0; i < crafts.Count; i++)
        {
            (string Name, ShipModel Model) = crafts[i];
            Render(renderer, CellW, CellH, camWidth,
                [(Model, Vec2.Zero)]);
            // The slice drops the first nine characters, turning "craft_01_interceptor" into
            // "interceptor". The triangle count sums index counts as long and divides by 3.
            Label(ui, uiRenderer, label, small, CellW, CellH,
                Name["craft_0N_".Length..].Replace('_', ' '),
                $"{Model.Length:0.0} m · {Model.Meshes.Sum(m => (long)m.IndexCount) / 3:N0} triangles in {Model.Meshes.Count} draws");
            Blit(renderer, sheet, W, i * CellW, TopH, CellW, CellH);
        }
        // Back to an opaque picture for the PNG writer.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(
            Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, W, H, sheet);
        Console.WriteLine(
            $"Carrier gallery: {family.Count} hulls and {crafts.Count} craft saved to {outPath}");
        return 0;
    }

    /// <summary>Renders the ships alone, stepping their animation over 60 frames.</summary>
    private static void Render(
        Renderer renderer, int w, int h, double viewWidth,
        IReadOnlyList<(ShipModel M, Vec2 P)> ships)
    {
        renderer.Resize(w, h);
        var visuals = new ShipVisuals();
        const int frames = 60;
        // The loop runs 61 frames, with t going from 0 to 1. Only the last frame remains in the
        // back-buffer for Blit.
        for (int f = 0; f <= frames; f++)
        {
            double t = f / (double)frames;
            var camera = new SpaceCamera(Vector3.Zero, viewWidth, w, h, 55);
            var frameConstants = camera.Frame(t);
            frameConstants.Star = default;
            renderer.BeginFrame(frameConstants);
            // Each ship gets its own uint argument by index: 7, 107, 207.
            for (int i = 0; i < ships.Count; i++)
                visuals.Draw(
                    renderer, ships[i].M, (uint)(7 + i * 100),
                    ships[i].P, -Math.PI / 2,
                    0, true, t, 1.0 / 60.0, false);
            renderer.BeginEffects();
            renderer.EndFrame();
        }
    }

    private static void Label(
        So.UI.UiContext ui, UiRenderer uiRenderer,
        UiFont label, UiFont small,
        int w, int h, string title, string detail)
    {
        // The Vector2 argument lies far outside the w×h canvas.
        ui.BeginFrame(w, h, 1f, new Vector2(-1000, -1000), false, 0f);
        ui.Draw.Text(label, 14, 10, title, So.UI.Theme.Text);
        ui.Draw.Text(small, 14, 12 + label.LineHeight, detail,
            So.UI.Theme.TextDim);
        uiRenderer.Render(ui.Draw, w, h);
    }

    /// <summary>Copies the renderer's back-buffer into a cell of the sheet.</summary>
    private static void Blit(Renderer renderer, byte[] sheet,
        int sheetW, int x0, int y0, int cw, int ch)
    {
        (int w, int h, byte[] px) = renderer.ReadBackBuffer();
        renderer.Present();
        // Rows are clipped to the smaller of buffer and cell. Row y lands at byte ((y0 + y) *
        // sheetW + x0) * 4 of the sheet.
        for (int y = 0; y < Math.Min(h, ch); y++)
            Buffer.BlockCopy(
                px, y * w * 4,
                sheet, ((y0 + y) * sheetW + x0) * 4,
                Math.Min(w, cw) * 4);
    }
}
