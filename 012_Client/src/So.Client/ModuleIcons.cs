/*
 * Renders one icon per distinct piece that a kit model fits, and writes them as PNGs with a
 * tab-separated index and a contact sheet. Run first sorts modules into drawable ones and skipped
 * ones. It then renders each (people, class) pair across every size, and after that each family
 * whose piece differs from the plain one. Each render goes into one dictionary keyed by icon name,
 * which the index rows and the sheet later read back. Every render is made at 1024 pixels square
 * and shrunk by the box filter in Shrink.
 */
using System.Numerics;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// Renders an icon for each drawable module. The icon shows the kit piece a
/// model fits for the module's class, size and family, in the ships' 3/4
/// view. The icons are written as PNGs with a tab-separated index beside
/// them, and a contact sheet shows each people's hull and pieces.
/// </summary>
internal static class ModuleIcons
{
    /// <summary>
    /// One piece's render. It holds the bitmap, the kit model, the paint it
    /// is fitted in and where the kit came from.
    /// </summary>
    private sealed record Render(
        byte[] Rgba,
        string Model,
        string? Paint,
        KitSource Source);

    /// <summary>
    /// Edge of the written PNGs; each is shrunk from the 1024-pixel stage, so every output pixel
    /// averages a 2x2 block.
    /// </summary>
    public const int FileSize = 512;
    /// <summary>
    /// Parallel to Hulls: Sheet pairs Peoples[p] with Hulls[p] to fill row p, so both arrays must
    /// keep the same order and length.
    /// </summary>
    static readonly string[] Peoples = { "sol", "ai", "organic" };
    static readonly string[] Hulls =
    {
        "sol_10_frigate",
        "ai_10_frigate",
        "organic_53_lamprey_frigate",
    };

    /// <summary>
    /// Renders the icons, their index and the contact sheet. Returns 4 when
    /// any render came out empty, otherwise 0.
    /// </summary>
    public static int Run(Gfx.Renderer renderer, Gfx.UiRenderer uiRenderer,
        UI.UiFont label, UI.UiFont small, ShipCatalogue ships, FitModels fits,
        string dir, string sheetPath)
    {
        Directory.CreateDirectory(dir);
        // Shrink is always called with a source edge of 1024, so this stage size and those calls
        // must change together.
        using var stage = renderer.CreateStageTarget(1024, 1024);
        var (cam, view) = ShipStage.View((Vector3.Zero, 1f), -38f,
            24f, 1f, 1024, 1024,
            0.8f, 1.15f);
        // The dark and light empty-stage reads are made once here and passed to every render
        // below.
        byte[] dark = GunRenders.Read(renderer, stage, cam, view,
            GunRenders.ClearDark, null);
        byte[] light = GunRenders.Read(renderer, stage, cam, view,
            GunRenders.ClearLight, null);

        var all = new List<(ModuleDef M, string People, ModuleClass C, string? Family)>();
        var skipped = new List<(ModuleDef M, string Why)>();
        // Ordinal ordering by id makes the index rows come out in the same order for the same set
        // of modules.
        foreach (var m in Modules.All.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            ModuleClass? c = ModuleVisuals.ClassOf(m);
            if (c is not { } cls) { skipped.Add((m, "no visual class")); continue; }
            if (!ModuleVisuals.Visible(cls))
                skipped.Add((m, ModuleVisuals.Word(cls) + ": nothing drawn on the hull"));
            else if (GameArt.UniqueHasOwnIcon(m))
                skipped.Add((m, "unique with its own painted icon"));
            else all.Add((m, ModuleKits.IconPeople(m), cls, ModuleVisuals.FamilyWord(m.Id)));
        }

        // Keyed by icon name; the index's nearest-size lookup and the sheet both find renders only
        // through this dictionary.
        var files = new Dictionary<string, Render>(StringComparer.Ordinal);
        // Collects cells that drew nothing, whether they had no preview or their render came back
        // empty; each is printed at the end.
        var shared = new List<string>();
        int empty = 0;
        // One render per (people, class) and size; a size whose piece and
        // paint match the size before it is not drawn again.
        foreach (var (people, c) in all.Select(d => (d.People, d.C))
                     .Distinct().OrderBy(p => p.People, StringComparer.Ordinal)
                     .ThenBy(p => p.C))
        {
            string? last = null;
            foreach (ModuleSize size in Enum.GetValues<ModuleSize>())
            {
                // A missing preview or kit pick leaves that size without a file, and clearing last
                // makes the next size render even if its piece matches an earlier one.
                if (fits.Preview(people, c, size, 0) is not { } preview || preview.Item4 is not { } pick)
                {
                    shared.Add($"{people} {ModuleVisuals.Word(c)} {size}");
                    last = null;
                    continue;
                }
                string model = ModelOf(fits, pick);
                // The dedupe key is the model plus "_" and the paint. For example, if small and
                // medium both give model "a" in paint "red", both keys are "a_red", so medium is
                // skipped and its modules fall back to the small file.
                string prev = model;
                if (pick.Paint != null) prev += "_" + pick.Paint;
                if (prev == last) continue; // same piece as the size before
                last = prev;
                byte[]? bmp = GunRenders.Render(renderer, stage, preview.Item1,
                    dark, light, null);
                string name = GameArt.KitIconName(people, c, size);
                // An empty render is counted, so Run returns 4 instead of 0.
                if (bmp == null) { empty++; shared.Add(name + " (render empty)"); continue; }
                Gfx.PngWriter.WriteRgba(Path.Combine(dir, name + ".png"), FileSize, FileSize,
                    Shrink(bmp, 1024, FileSize));
                // The full 1024-pixel bitmap is kept so the sheet can shrink it to its own tile
                // sizes.
                files[name] = new Render(bmp, model, pick.Paint, pick.Source);
            }
        }

        // A family whose piece differs from the plain one at some size gets
        // icons of its own.
        int instances = 0;
        foreach (var (people, c, family) in all.Where(d => d.Family != null)
                     .Select(d => (d.People, d.C, d.Family!)).Distinct()
                     .OrderBy(p => p.People, StringComparer.Ordinal)
                     .ThenBy(p => p.C).ThenBy(p => p.Item3, StringComparer.Ordinal))
        {
            // A family is skipped when, at every size, its kit name equals the plain one; two
            // nulls also count as equal.
            if (Enum.GetValues<ModuleSize>().All(os =>
                KitNameOf(fits, fits.Preview(people, c, os, 0, family)?.Item4) ==
                KitNameOf(fits, fits.Preview(people, c, os, 0)?.Item4)))
                continue;
            string? last = null;
            foreach (ModuleSize size in Enum.GetValues<ModuleSize>())
            {
                if (fits.Preview(people, c, size, 0, family) is not { } preview || preview.Item4 is not { } pick)
                {
                    last = null;
                    continue; // the plainest icon remains
                }
                // This uses the same model-plus-paint key as the plain pass, and it is not null
                // here because a pick exists.
                string? prev = KitNameOf(fits, pick);
                if (prev == last) continue;
                last = prev;
                byte[]? bmp = GunRenders.Render(renderer, stage, preview.Item1,
                    dark, light, null);
                string name = GameArt.KitIconName(people, c, size, family);
                if (bmp == null) { empty++; shared.Add(name + " (render empty)"); continue; }
                Gfx.PngWriter.WriteRgba(Path.Combine(dir, name + ".png"), FileSize, FileSize,
                    Shrink(bmp, 1024, FileSize));
                files[name] = new Render(bmp, prev!, pick.Paint, pick.Source);
                instances++;
            }
        }

        var meta = new System.Text.StringBuilder(
            "module id\tname\tpeople\tclass\tsize\ticon file\tkit model\tpaint\tsource\n");
        foreach (var (m, people, c, family) in all)
        {
            // The module's own size or the nearest smaller one that has a file.
            string? Pick(string? fam)
            {
                // Walks from the module's own size down through smaller enum values, so a size
                // skipped as a duplicate resolves to the smaller file that drew the same piece.
                for (ModuleSize size = m.Type.Size; ; size--)
                {
                    string name = GameArt.KitIconName(people, c, size, fam);
                    if (files.ContainsKey(name)) return name;
                    // The check comes after the lookup so that size 0 is still tried before giving
                    // up.
                    if (size == 0) return null;
                }
            }

            Render? r = null;
            string? icon = null;
            string? first = family == null ? null : Pick(family);
            // A family without its own file at or below this size falls back to the plain icon.
            icon = first ?? Pick(null);
            r = icon == null ? null : files[icon];
            meta.Append($"{m.Id}\t{m.Name}\t{people}\t{ModuleVisuals.Word(c)}\t" +
                $"{m.Type.Size.ToString().ToLowerInvariant()}\t{icon ?? "(none: family icon)"}\t" +
                $"{r?.Model}\t{r?.Paint}\t{r?.Source}\n");
        }
        // Skipped modules leave the people, class and file columns empty and carry their reason in
        // the icon column instead.
        foreach (var (m, why) in skipped)
            meta.Append(
                $"{m.Id}\t{m.Name}\t\t\t{m.Type.Size.ToString().ToLowerInvariant()}\t(kept: {why})\t\t\t\n");
        File.WriteAllText(Path.Combine(dir, "_icons.tsv"), meta.ToString());

        Sheet(renderer, uiRenderer, label, small, ships, fits, files, sheetPath);
        Console.WriteLine(
            $"Module icons: {files.Count} renders ({instances} of them a family's own piece; {empty} empty) " +
            $"for {all.Count} modules; {skipped.Count} modules keep their painted icon; " +
            $"{shared.Count} (people, class, size) cells drew nothing; in {dir}; sheet {sheetPath}");
        // Groups file names by their second underscore-separated token, then counts each group by
        // its third token.
        foreach (var p in files.Keys.GroupBy(k => k.Split('_')[1]).OrderBy(g => g.Key))
            Console.WriteLine($"  {p.Key}: {p.Count()} files, {string.Join(", ",
                p.GroupBy(k => k.Split('_')[2]).Select(x => $"{x.Key} {x.Count()}"))}");
        foreach (var b in shared) Console.WriteLine("  drew nothing: " + b);
        // A nonzero result means at least one render was empty.
        return empty == 0 ? 0 : 4;
    }

    // The kit's model name; a legacy kit is named by its pack.
    private static string ModelOf(FitModels fits, KitPick pick) =>
        pick.Source == KitSource.Legacy
            ? fits.Kits.LegacyPacks.GetValueOrDefault(
                fits.Kits.Legacy.GetValueOrDefault(pick.Class, "weapon"), pick.Model)
            : pick.Model;

    // The model name with the paint appended, or null where there is no kit.
    private static string? KitNameOf(FitModels fits, KitPick? pick) =>
        pick == null ? null : ModelOf(fits, pick) + (pick.Paint != null ? "_" + pick.Paint : "");

    /// <summary>
    /// Lays out one row of 340 pixels per people. Each row has a 450-pixel hull cell (three
    /// 150-pixel tiles) and then one tile per visible class, all drawn into one RGBA buffer.
    /// </summary>
    private static void Sheet(Gfx.Renderer renderer, Gfx.UiRenderer uiRenderer,
        UI.UiFont label, UI.UiFont small, ShipCatalogue ships, FitModels fits,
        Dictionary<string, Render> files, string sheetPath)
    {
        var classes = Enum.GetValues<ModuleClass>().Where(ModuleVisuals.Visible).ToArray();
        int cols = classes.Length + 3; // the hull's cell spans three tiles
        const int tile = 150, cell = 340;
        int width = cols * tile, height = Peoples.Length * cell;
        var sheet = new byte[width * height * 4];
        var ui = new UI.UiContext();
        var ventVisuals = new ShipVisuals();
        for (int p = 0; p < Peoples.Length; p++)
        {
            string people = Peoples[p];
            int row = p * cell;
            var catalogued = ships.Named(Hulls[p]);
            var ship = catalogued == null ? null : ships.ModelNow(renderer, catalogued);
            // Without a catalogued hull, the hull cell stays zeroed and ends up opaque black after
            // the alpha pass.
            if (ship != null)
            {
                var fit = HullCatalog.YardFit(Hulls[p]);
                var outfitted = fits.OnHull(ship, fit);
                renderer.Resize(450, 120);
                ModuleGallery.Draw(renderer, ventVisuals, outfitted,
                    MathF.Max(outfitted.Length, outfitted.Width) * 1.7f,
                    (uint)(7000 + p), 450);
                ModuleGallery.Label(ui, uiRenderer, label, small, people + ": " + Hulls[p],
                    $"{fit.Modules.Count} fitted, " +
                    $"{outfitted.Meshes.Count - ship.Meshes.Count} module meshes", 450);
                ModuleGallery.Blit(renderer, sheet, width, 0, row, 450);
            }
            for (int i = 0; i < classes.Length; i++)
            {
                int x0 = (i + 3) * tile; // after the hull cell
                // The smallest size that has a render for this class.
                string? name = Enumerable.Range(0, 5)
                    .Select(s => GameArt.KitIconName(people, classes[i], (ModuleSize)s))
                    .FirstOrDefault(files.ContainsKey);
                // The gallery draw fills a 150 by 120 area; the icons are then copied below it in
                // the tile.
                renderer.Resize(tile, tile - 30);
                ModuleGallery.Draw(renderer, ventVisuals, null, 4.5f,
                    (uint)(8000 + p * 100 + i), tile);
                ModuleGallery.Label(ui, uiRenderer, label, small,
                    people + " " + ModuleVisuals.Word(classes[i]),
                    name == null ? "(no render)" : files[name].Model +
                        (files[name].Paint is { } sheetPaint ? " " + sheetPaint : ""), tile);
                ModuleGallery.Blit(renderer, sheet, width, x0, row, tile);
                // The render shrunk to two sizes, at their pixel size.
                if (name != null)
                {
                    // The 144-pixel icon goes at x0+3, which centres it in the 150-pixel tile.
                    // Shrinking 1024 to 144 averages blocks of about 7 or 8 source pixels on each
                    // side.
                    Place(sheet, width, Shrink(files[name].Rgba, 1024, tile - 6), tile - 6,
                        x0 + 3, row + tile - 30 + 4);
                    // (150-64)/2 = 43 centres the 64-pixel copy, which starts at row+272 and ends
                    // at 336, inside the 340-pixel row.
                    Place(sheet, width, Shrink(files[name].Rgba, 1024, 64), 64,
                        x0 + 43, row + tile - 30 + tile - 6 + 8);
                }
            }
        }
        // Forces every alpha byte opaque, so uncovered areas and partly transparent icons are
        // written as solid pixels.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Gfx.PngWriter.WriteRgba(sheetPath, width, height, sheet);
    }

    /// <summary>
    /// Copies whole rows of size*4 bytes with no clipping, so the icon must lie wholly inside the
    /// sheet.
    /// </summary>
    private static void Place(byte[] sheet, int sheetW, byte[] icon, int size, int x0, int y0)
    {
        for (int y = 0; y < size; y++)
            Buffer.BlockCopy(icon, y * size * 4, sheet, ((y0 + y) * sheetW + x0) * 4, size * 4);
    }

    // Box-filtered down.
    private static byte[] Shrink(byte[] rgba, int from, int to)
    {
        var out_ = new byte[to * to * 4];
        for (int y = 0; y < to; y++)
        for (int x = 0; x < to; x++)
        {
            // Output pixel x covers source columns from x*from/to up to (x+1)*from/to. Math.Max
            // keeps at least one column when to exceeds from.
            int x0 = x * from / to, x1 = Math.Max(x0 + 1, (x + 1) * from / to);
            int y0 = y * from / to, y1 = Math.Max(y0 + 1, (y + 1) * from / to);
            for (int c = 0; c < 4; c++)
            {
                int sum = 0;
                for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++)
                    sum += rgba[(yy * from + xx) * 4 + c];
                // Each channel, alpha included, is averaged on its own with integer division that
                // truncates.
                out_[(y * to + x) * 4 + c] = (byte)(sum / ((x1 - x0) * (y1 - y0)));
            }
        }
        return out_;
    }
}
