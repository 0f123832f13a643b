using System;
using System.Collections.Generic;
using System.Linq;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>
/// Every fitting module's visual in its own cell, one row per ship family, then the size ladder,
/// a mixed row of class and size pairs, fitted hulls where the ship catalogue is available, each
/// set's capital cells and the data-driven family cells below. All of it goes into one sheet image.
///
/// <para><b>Starved cells.</b> When a cell draws a stand-in part where a kit model was expected,
/// the run lists those cells and its exit code is the distinct code 4 (the golden comparison's
/// result comes first when it already failed).</para>
/// </summary>
internal static class ModuleGallery
{
    /// <summary>
    /// The sheet is one cell per visible class wide, and a hull cell spans three cells.
    /// </summary>
    internal const int CellW = 150, CellH = 120;

    /// <summary>The family rows, in sheet order, each with the title its cells wear.</summary>
    internal static readonly (string Family, string Title)[] Families =
    [
        ("sol", "sol"),
        ("sol_rebel", "rebel"),
        ("pirate", "pirate"),
        ("tithers", "tithers"),
        ("hush", "hush"),
        ("glints", "glints"),
        ("raptor", "raptor"),
        ("abyssal", "abyssal"),
        ("organic", "organic"),
        ("ai", "ai"),
        ("minora", "minor"),
    ];

    private static readonly string[] Hulls = ["sol_10_frigate", "pirate_05_gunship", "tithers_10_frigate", "sol_11_destroyer"];

    public static int Run(
        Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, ShipCatalogue ships,
        FitModels artFits, FitModels repoFits, string outPath, string goldenPath, bool updateGolden)
    {
        // A golden path switches the run into golden mode.
        var golden = goldenPath != null;
        // The golden is drawn from repository art only, without the ship catalogue, the capital
        // cells or the family cells, so every machine renders the same sheet.
        var fits = golden ? repoFits : artFits;
        // The nebula is cleared in golden mode so the backdrop cannot differ between machines.
        if (golden) renderer.SetNebula(null, null);
        var classes = Enum.GetValues<ModuleClass>().Where(ModuleVisuals.Visible).ToArray();
        var nClasses = classes.Length;
        var hulls = !golden && ships.Available;
        // Capitals are cut to one row. Any beyond nClasses are dropped.
        var capitals = golden ? new List<(string, string, ModuleClass, ModuleSize)>() : CapitalCells(fits.Kits).Take(nClasses).ToList();
        var families = golden ? new List<(string, string, ModuleClass, ModuleSize)>() : FamilyCells(fits.Kits).ToList();
        // Ceiling division. 25 family cells over 12 classes need 3 rows.
        var familyRows = (families.Count + nClasses - 1) / nClasses;
        // Two fixed rows hold the size ladder and the mixed row. The hull and capital rows exist
        // only when they have content.
        var rows = Families.Length + 2 + (hulls ? 1 : 0) + (capitals.Count > 0 ? 1 : 0) + familyRows;
        var sheetW = nClasses * CellW;

        // Four bytes per pixel, RGBA.
        var sheet = new byte[sheetW * rows * CellH * 4];
        var ui = new UiContext();
        var ownShips = new ShipVisuals();
        var count = 0;
        var kitCells = 0;
        var standIns = new List<string>();
        void bookkeep((ShipModel Model, string Label, KitPick Wanted, KitPick? Drawn)? preview, string cell)
        {
            if (preview is not var (_, _, baseKit, modelKit) || baseKit == null) return;
            if (modelKit is { Source: not KitSource.Legacy }) kitCells++;
            else if (baseKit.Source != KitSource.Legacy) standIns.Add($"{cell} ({baseKit.Model})");
        }

        // One row per family: every visible class at the smallest size.
        for (var r = 0; r < Families.Length; r++)
            for (var c = 0; c < nClasses; c++)
            {
                var (family, title) = Families[r];
                var preview = fits.Preview(family, classes[c], default(ModuleSize), 0, null);
                // Every cell gets its own id. Draw may move it further.
                Cell(renderer, ownShips, preview?.Model, viewWidth: 4.5f, id: (uint)(r * nClasses + c + 1));
                Label(ui, uiRenderer, label, small, $"{title} {ModuleVisuals.Word(classes[c])}", preview?.Label ?? "bare");
                Blit(renderer, sheet, sheetW, c * CellW, r * CellH);
                // count covers only the family rows and the family cells. The ladder, mixed, hull
                // and capital cells are never counted.
                if (preview != null) count++;
                bookkeep(preview, $"{title} {ModuleVisuals.Word(classes[c])}");
            }

        // The size ladder: energy, then mining after one empty cell, every size each.
        var sizes = Enum.GetValues<ModuleSize>();
        for (var pass = 0; pass < 2; pass++)
            for (var i = 0; i < sizes.Length; i++)
            {
                var cls = pass == 0 ? ModuleClass.Energy : ModuleClass.Mining;
                var preview = fits.Preview("sol", cls, sizes[i]);
                // Mining starts one empty cell after energy. With 4 sizes, energy takes columns
                // 0–3 and mining 5–8, which needs 2 × sizes + 1 columns.
                var at = i + pass * (sizes.Length + 1);
                Cell(renderer, ownShips, preview?.Model, viewWidth: 26f, id: (uint)(1000 + at));
                Label(ui, uiRenderer, label, small, $"{ModuleVisuals.Word(cls)} {sizes[i].ToString().ToLowerInvariant()}", preview?.Label ?? "bare");
                Blit(renderer, sheet, sheetW, at * CellW, Families.Length * CellH);
                bookkeep(preview, $"sol {ModuleVisuals.Word(cls)} {sizes[i]}");
            }

        // A mixed row on the sol set: five class and size pairs.
        var capitalRow = new (ModuleClass Class, ModuleSize Size)[]
        {
            (ModuleClass.Hangar, ModuleSize.S),
            (ModuleClass.Tractor, ModuleSize.M),
            (ModuleClass.Cargo, ModuleSize.L),
            (ModuleClass.Shield, ModuleSize.XL),
            (ModuleClass.Weapon, ModuleSize.M),
        };
        for (var i = 0; i < capitalRow.Length; i++)
        {
            var preview = fits.Preview("sol", capitalRow[i].Class, capitalRow[i].Size);
            Cell(renderer, ownShips, preview?.Model, viewWidth: 26f, id: (uint)(2000 + i));
            Label(ui, uiRenderer, label, small, $"{ModuleVisuals.Word(capitalRow[i].Class)} {capitalRow[i].Size.ToString().ToLowerInvariant()}", preview?.Label ?? "bare");
            Blit(renderer, sheet, sheetW, i * CellW, (Families.Length + 1) * CellH);
            bookkeep(preview, $"sol {ModuleVisuals.Word(capitalRow[i].Class)} {capitalRow[i].Size}");
        }

        // The hulls row: fitted hulls where the ship catalogue is on this machine, three cells wide
        // each. The golden skips it.
        if (hulls)
        {
            var at = 0;
            foreach (var fitParts in Hulls)
            {
                var spec = ships.Named(fitParts);
                if (spec == null) continue;
                var hull = ships.ModelNow(renderer, spec);
                if (hull == null) continue;
                var fitted = HullCatalog.YardFit(fitParts);
                var model = fits.OnHull(hull, fitted);
                // The renderer is widened for a three-wide cell. The next Cell call resizes it
                // back.
                renderer.Resize(CellW * 3, CellH);
                Draw(renderer, ownShips, model, viewWidth: MathF.Max(model.Length, model.Width) * 3.2f, id: (uint)(3000 + at), width: CellW * 3);
                Label(ui, uiRenderer, label, small, fitParts, $"{fitted.Modules.Count} fitted, {model.Meshes.Count - hull.Meshes.Count} module meshes drawn", width: CellW * 3);
                Blit(renderer, sheet, sheetW, at * CellW * 3, (Families.Length + 2) * CellH, width: CellW * 3);
                // Stops once another three-wide cell would pass the sheet's edge. With 10 classes,
                // three hulls fit in 9 columns and the loop ends at at = 3.
                if (++at * 3 + 3 > nClasses) break;
            }
        }

        // The capital cells: each set's XL capabilities at L and XL, one row.
        for (var i = 0; i < capitals.Count; i++)
        {
            var (family, title, cls, band) = capitals[i];
            var preview = fits.Preview(family, cls, band);
            Cell(renderer, ownShips, preview?.Model, viewWidth: 26f, id: (uint)(4000 + i));
            Label(ui, uiRenderer, label, small, $"{title} {ModuleVisuals.Word(cls)} {band.ToString().ToLowerInvariant()}", preview?.Label ?? "bare");
            // The capital row sits directly above the family rows.
            Blit(renderer, sheet, sheetW, i * CellW, (rows - familyRows - 1) * CellH);
            bookkeep(preview, $"{title} {ModuleVisuals.Word(cls)} {band}");
        }

        for (var i = 3; i < sheet.Length; i += 4) sheet[i] = 255; // opaque, like every cell

        // The family cells: every set capability that names no module class, wrapped over rows.
        for (var i = 0; i < families.Count; i++)
        {
            var (family, title, cls, band) = families[i];
            var preview = fits.Preview(family, cls, band, moduleFamily: title);
            Cell(renderer, ownShips, preview?.Model, viewWidth: 4.5f * ModuleVisuals.Ladder(band), id: (uint)(9000 + i));
            Label(ui, uiRenderer, label, small, $"{family} {title}", preview?.Label ?? "bare");
            // Family cells wrap every nClasses cells into the next row.
            Blit(renderer, sheet, sheetW, (i % nClasses) * CellW, (rows - familyRows + i / nClasses) * CellH);
            if (preview != null) count++;
        }
        PngWriter.WriteRgba(outPath, sheetW, rows * CellH, sheet);
        Console.WriteLine($"Module gallery: {Families.Length} families x {nClasses} classes ({count} drawn, {kitCells} cells from kit models), the size ladder{(hulls ? " and fitted hulls" : "")} saved to {outPath}{(golden ? " (repository art only)" : "")}");

        var result = UiGallery.FinishFile(outPath, goldenPath, updateGolden);
        if (standIns.Count > 0)
        {
            Console.Error.WriteLine($"Module gallery: {standIns.Count} cells drew today's part for a kit model on this machine: {string.Join(", ", standIns)}");
            return result == 0 ? 4 : result;
        }
        return result;
    }

    /// <summary>Every set's capabilities that name no module class of their own, one cell each,
    /// once per shared set: data decides the rows, so a new kit casts its own.</summary>
    internal static IEnumerable<(string Family, string Title, ModuleClass Class, ModuleSize Band)> FamilyCells(ModuleKits kits)
    {
        foreach (var (family, title) in Families)
        {
            var set = kits.SetFor(family).Set;
            // Families sharing a kit set emit cells only for the first family in Families that
            // uses that set.
            if (Families.First(f => kits.SetFor(f.Family).Set == set).Family != family) continue;
            if (!kits.Sets.TryGetValue(set, out var caps)) continue;
            foreach (var key in caps.Keys.Order(StringComparer.Ordinal))
            {
                // Keys have the form word_band. Splitting at the last underscore keeps words that
                // contain underscores whole.
                var word = key[..key.LastIndexOf('_')];
                if (ModuleVisuals.FromWord(word) != null) continue;
                // The class comes from the module id for the word at size S. The ! requires that
                // id to resolve.
                yield return (family, word, ModuleVisuals.ClassOf($"core:module/{word}_s")!.Value, ModuleVisuals.BandSize(key[(key.LastIndexOf('_') + 1)..]));
            }
        }
    }

    /// <summary>Every set's XL capabilities that name a module class, as an L and an XL cell each,
    /// once per shared set.</summary>
    internal static IEnumerable<(string Family, string Title, ModuleClass Class, ModuleSize Band)> CapitalCells(ModuleKits kits)
    {
        foreach (var (family, title) in Families)
        {
            var set = kits.SetFor(family).Set;
            if (Families.First(f => kits.SetFor(f.Family).Set == set).Family != family) continue; // shared kits: one cell set each
            if (!kits.Sets.TryGetValue(set, out var caps)) continue;
            // Only _xl keys are used, and each one gives an L cell and an XL cell.
            foreach (var key in caps.Keys.Where(k => k.EndsWith("_xl", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
            {
                var cls = ModuleVisuals.FromWord(key[..key.LastIndexOf('_')]);
                if (cls is { } c)
                {
                    yield return (family, title, c, ModuleSize.L);
                    yield return (family, title, c, ModuleSize.XL);
                }
            }
        }
    }

    internal static void Cell(Renderer renderer, ShipVisuals visuals, ShipModel? model, float viewWidth, uint id)
    {
        renderer.Resize(CellW, CellH);
        Draw(renderer, visuals, model, viewWidth, id, CellW);
    }

    /// <summary>One off-axis drawing of the ship; the id is nudged past the strobe's lit phase.</summary>
    internal static void Draw(Renderer renderer, ShipVisuals visuals, ShipModel? model, float viewWidth, uint id, int width)
    {
        while (ShipVisuals.StrobeOn(id * 0.37f)) id += 100;
        // A pitched camera at the origin, so every cell shares the same off-axis view.
        var camera = new SpaceCamera(System.Numerics.Vector3.Zero, viewWidth, width, CellH, pitch: 55);
        renderer.BeginFrame(camera.Frame(0));
        if (model != null)
            visuals.Draw(renderer, model, id, Vec2.Zero, headingRad: -0.65, turnRate: 0, thrusting: false, now: 0, frameDt: 0, still: true);
        renderer.BeginEffects();
        renderer.EndFrame();
    }

    internal static void Label(UiContext ui, UiRenderer uiRenderer, UiFont label, UiFont small, string title, string detail, int width = CellW)
    {
        // The mouse is placed far off-screen and released, so nothing in the label shows hover or
        // press states.
        ui.BeginFrame(width, CellH, 1f, new(-1000, -1000), mouseDown: false);
        ui.Draw.Text(small, 6, 4, title, Theme.Text);
        ui.Draw.Text(small, 6, CellH - small.LineHeight - 4, detail, Theme.TextDim);
        uiRenderer.Render(ui.Draw, width, CellH);
    }

    /// <summary>Copies the finished render's top-left cell-sized rectangle into the sheet.</summary>
    internal static void Blit(Renderer renderer, byte[] sheet, int sheetW, int x0, int y0, int width = CellW)
    {
        var (w, h, rgba) = renderer.ReadBackBuffer();
        // The back buffer is read before Present so the copy holds this cell's frame.
        renderer.Present();
        // Rows are clamped to the cell height and the copy width, and source rows step by the
        // render's own width w.
        for (var y = 0; y < Math.Min(h, CellH); y++)
            Buffer.BlockCopy(rgba, y * w * 4, sheet, ((y0 + y) * sheetW + x0) * 4, Math.Min(w, width) * 4);
    }
}
