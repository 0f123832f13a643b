using So.Catalog;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>
/// Look-diff frames for civ colours: each named hull bare in its family's
/// own look, then in every civ's paint and lights, far and then close, all
/// on one sheet.
/// </summary>
internal static class CivLookProof
{
    /// <summary>
    /// Each cell is 400x250 pixels, so the sheet is (1 + 2 × civs) cells wide and one row per hull:
    /// 3 civs and 3 hulls give 2800x750.
    /// </summary>
    private const int CellW = 400, CellH = 250;
    private static readonly (uint Paint, uint Lights, string Name)[] DefaultCivs =
    {
        // Paint and light colours for three sample civs.
        (0x3278C8, 0x966125, "civ 1"),
        (0xB4283C, 0x1E3C28, "civ 2"),
        (0xD2A01E, 0x3C1E5A, "civ 3"),
    };

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont small,
        ShipCatalogue ships, FitModels fits, string outDir, string? only, string? colours)
    {
        if (!ships.Available)
        {
            Console.WriteLine("Civ look proof: no art here; nothing to render.");
            return 0;
        }
        Directory.CreateDirectory(outDir);
        // Null from Parse, for a missing or malformed list, falls back to the three sample civs.
        var civs = Parse(colours) ?? DefaultCivs;
        var names = only is { Length: > 0 } o
            ? o.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : new[] { "organic_52_leech_gunship", "tithers_05_gunship", "glints_05_gunship" };
        // One bare hull, then each civ twice: far, then close.
        int cols = 1 + 2 * civs.Length;
        var ui = new UiContext();
        var visuals = new ShipVisuals();
        // RGBA, 4 bytes per pixel. The 7x3 default sheet is 2800 × 750 × 4 = 8,400,000 bytes.
        // Cells that are skipped stay zero.
        var sheet = new byte[cols * CellW * names.Length * CellH * 4];
        for (int row = 0; row < names.Length; row++)
        for (int col = 0; col < cols; col++)
        {
            // One bare hull in its family's own look; then each civ, first
            // far and then close.
            (uint Paint, uint Lights, string Name)? group = col == 0 ? null : civs[(col - 1) % civs.Length];
            // Columns 1..civs are the far pass and the rest the close pass. With 3 civs, col 4
            // maps back to civ 0 through (col - 1) % 3 and counts as close.
            bool human = col > civs.Length;
            renderer.Resize(CellW, CellH);
            var name = names[row];
            var baseModel = ships.ByName(name);
            // A skipped cell stays black; the alpha pass below still makes it opaque.
            if (baseModel == null) { Console.WriteLine("  " + name + ": not here"); continue; }

            bool coloured = false;
            if (group != null)
            {
                var painted = ships.PaintFrom(ships, baseModel,
                    PaintMasks.Asset(baseModel.Name, FactionLooks.CivLook(group.Value.Paint, group.Value.Lights, group.Value.Name.StartsWith("rebel", StringComparison.OrdinalIgnoreCase))));
                // With no paint split for this hull, only the civ lights apply, and the caption
                // says "lights".
                if (painted != null) { baseModel = painted; coloured = true; }
            }
            var model = ships.ModelNow(renderer, baseModel);
            if (model == null) { Console.WriteLine("  " + name + ": failed"); continue; }
            // Fit the yard loadout onto the hull.
            var fitted = fits.OnHull(model, HullCatalog.YardFit(name), null, null);
            ShipLights lights = group is { } g ? FactionLooks.CivLights(g.Paint) : default;
            // A fixed "out the bow onto the port rail" bearing keeps the
            // camera story readable whatever the hull's own facing is.
            var fromMark = new So.Sim.Vec2(-Math.Sin(-0.65), Math.Cos(-0.65));
            // The close columns sit nearer, so panel work and lights can be
            // compared between columns.
            double radius = Math.Max(fitted.Length, fitted.Width) * (human ? 1.15 : 2.3);
            // 25 frames run from time 0 to 0.4 s, but only the back buffer after the last one is
            // read back. By then the ship has moved 1.6 × 0.4 = 0.64 hull lengths along fromMark.
            for (int frame = 0; frame <= 24; frame++)
            {
                double time = frame / 60.0;
                var at = fromMark * (fitted.Length * 1.6 * time);
                var camera = new SpaceCamera(new System.Numerics.Vector3(
                    (float)at.X, 0, (float)(-at.Y)), radius, CellW, CellH);
                renderer.BeginFrame(camera.Frame(time));
                visuals.Draw(renderer, fitted, 1, at, -0.65, 0.9, 1f, time, 0, lights: lights);
                renderer.BeginEffects();
                renderer.EndFrame();
            }
            ui.BeginFrame(CellW, CellH, 1f);
            string caption = group == null ? $"{name} - its family's own look"
                : $"{name} - {group.Value.Name} #{group.Value.Paint:X6}/#{group.Value.Lights:X6} - {(coloured ? "paint + lights" : "lights")}{(human ? " - close" : "")}";
            ui.Draw.Text(small, 10, 8, caption, Theme.Text);
            uiRenderer.Render(ui.Draw, CellW, CellH);
            var (w, h, pixels) = renderer.ReadBackBuffer();
            renderer.Present();
            // Copies are clamped to one cell both ways, so a back buffer of another size cannot
            // spill into a neighbour. Row r, line y, column c lands at ((r·250 + y)·cols·400 +
            // c·400)·4.
            for (int y = 0; y < Math.Min(h, CellH); y++)
                Buffer.BlockCopy(pixels, y * w * 4, sheet,
                    ((row * CellH + y) * cols * CellW + col * CellW) * 4, Math.Min(w, CellW) * 4);
            Console.WriteLine($"  {name} {(group == null ? "family" : group.Value.Name)}: " +
                (coloured ? "paint-mask civ look" : group == null ? "own look" : "lights only (no split on this hull)"));
        }
        // Every alpha byte is forced to 255 so the PNG is fully opaque, including empty cells.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        var path = Path.Combine(outDir, "civ_looks.png");
        PngWriter.WriteRgba(path, cols * CellW, names.Length * CellH, sheet);
        Console.WriteLine("Civ look proof saved to " + path);
        return 0;
    }

    /// <summary>
    /// Parses "#AABBCC:#DDEEFF[;label]" entries separated by commas, so
    /// this proof can be run against other colours than the defaults.
    /// </summary>
    private static (uint Paint, uint Lights, string Name)[]? Parse(string? colours)
    {
        // Null means "use the defaults", as does any entry that fails to parse.
        if (colours is not { Length: > 0 }) return null;
        var result = new List<(uint, uint, string)>();
        foreach (var entry in colours.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var main = entry.Split(';');
            string mainCol;
            string label;
            // Only an entry with exactly one ';' carries a label. Others are read whole as
            // colours, so "a:b;x;y" fails the colour parse.
            if (main is [var a, var b]) { mainCol = a; label = b; }
            else { mainCol = entry; label = $"civ {result.Count + 1}"; }

            var pair = mainCol.Split(':');
            // HexNumber takes bare hex digits only; leading '#' is trimmed first. One bad entry
            // rejects the whole list.
            if (pair is not [var paintText, var ligText]
                || !uint.TryParse(paintText.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var paint)
                || !uint.TryParse(ligText.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var lig))
                return null;
            result.Add((paint, lig, label));
        }
        return result.Count > 0 ? result.ToArray() : null;
    }
}
