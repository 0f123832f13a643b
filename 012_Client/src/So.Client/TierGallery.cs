using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The pre-bake legibility gate: real rendered pixels of one hull through its tiers - the meshes,
/// the impostor, the impostor relit and the crossfade - then the tiers at their true sizes and
/// the icon language, all on one sheet that a golden image can seal. A catalogue hull too, when
/// the catalogue is there - never sealed, because its bytes are not the repository's.
/// </summary>
internal static partial class TierGallery
{
    /// <summary>
    /// Each cell is 240 × 170 px and the sheet is 4 cells wide: 960 px across, and 340 or 510 px
    /// tall.
    /// </summary>
    private const int CellW = 240, CellH = 170, Cols = 4;
    // The heading every hull and icon in the gallery is drawn at.
    private const double Heading = -0.65;

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, string starterPath, string outPath, string? goldenPath, bool updateGolden)
    {
        bool sealed_ = goldenPath != null;
        // A sealed gallery draws over the backdrop's plain stand-in, so no machine's nebula
        // changes its pixels.
        if (sealed_) renderer.SetNebula(null, null);
        var meshes = ModelLoader.Load(renderer, starterPath);
        var hull = ShipModel.For(meshes);
        // Every row needs this impostor cell, so a hull with nothing to bake stops the run instead
        // of producing a partial sheet.
        var cell = renderer.RequestImpostor(meshes) ?? throw new InvalidOperationException("the repository hull has nothing to bake");
        CatalogueShip? catalogueHull = null;
        // The catalogue hull is tried only when the run is unsealed and a catalogue is there. The
        // named hull comes first, then the first one outside the starter and craft factions.
        if (!sealed_ && ships.Available)
            catalogueHull = ships.Named("sol_05_gunship")
                ?? ships.All.FirstOrDefault(s => s.Faction is not ("starter" or "craft"));
        // Row 2 exists only when a catalogue hull was chosen.
        int rows = catalogueHull == null ? 2 : 3;
        var w = Cols * CellW; var h = rows * CellH;
        // The sheet holds four bytes per pixel, in RGBA order.
        var sheet = new byte[w * h * 4];
        var ui = new UiContext();
        // The renderer is sized to one cell so each read-back matches a cell. Blit still clamps in
        // case it does not.
        renderer.Resize(CellW, CellH);

        // Row 0: the hull, magnified - meshes, impostor, impostor relit, and the crossfade mid-way.
        Magnified(renderer, uiRenderer, ui, label, small, sheet, w, 0, hull, cell, "starter greybox");

        // Row 1, first cell: the true tier sizes - meshes, the impostor at two dot scales, the icon.
        TrueSizes(renderer, ui, uiRenderer, label, small, sheet, w, hull, cell);

        // Row 1, the other cells: the icon language - classes, factions, and grouped escorts.
        Icons(renderer, ui, uiRenderer, label, small, sheet, w, cell);

        // Row 2: the same magnified chain on a catalogue hull, its impostor made from its coarsest level.
        // Never sealed: its bytes are not the repository's.
        if (catalogueHull != null && ships.ModelNow(renderer, catalogueHull) != null)
        {
            // The last LOD path is the coarsest level. When that level is not ready yet, the
            // current model is used instead.
            var cmodel = ships.Level(renderer, catalogueHull, catalogueHull.LodPaths.Length - 1) ?? ships.ModelNow(renderer, catalogueHull);
            var ccell = ships.ImpostorOf(catalogueHull);
            // With no impostor for the catalogue hull, row 2 stays unwritten and shows black once
            // alpha is forced.
            if (ccell != null)
                Magnified(renderer, uiRenderer, ui, label, small, sheet, w, CellH * 2, ships.ModelNow(renderer, catalogueHull), ccell, catalogueHull.Name, cmodel);
        }

        // The whole sheet is written opaque.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        // By this point every alpha byte has been forced to 255, so the PNG is opaque whatever the
        // renderer left in alpha.
        PngWriter.WriteRgba(outPath, w, h, sheet);
        Console.WriteLine($"Tier gallery: meshes, impostor, relit impostor, crossfade, true sizes and icons saved to {outPath}" + (sealed_ ? " (repository art only)" : catalogueHull == null ? "" : $" (and {catalogueHull.Name})"));
        // The meshes are disposed only after every cell that draws them has been read back.
        foreach (var m in meshes) m.Dispose();
        // The return code is the golden comparison's result, or the update's when updateGolden is
        // set.
        return UiGallery.FinishFile(outPath, goldenPath, updateGolden);
    }

    /// <summary>A cell's camera, with a star to the west, to the east, or none.</summary>
    private static FrameConstants Frame(double viewWidth, int star)
    {
        // The camera is centred on the origin, and viewWidth sets how many world units span the
        // cell's 240 px.
        var camera = new SpaceCamera(Vector3.Zero, viewWidth, CellW, CellH, 55, false);
        // The star sits 4,000 world units to the west or east; with no star the light is zero.
        var f = camera.Frame(0);
        // Star -1 places the light at x = -4,000 (west) and +1 at +4,000 (east); 0 gives zero
        // light. The other three components are passed as they stand.
        f.Star = star == 0 ? Vector4.Zero : new Vector4(star * 4000f, -600f, 0.45f, 1f);
        return f;
    }

    /// <summary>A four-cell row: meshes, impostor, the same impostor relit by a star on the other
    /// side, then the crossfade from meshes to impostor part of the way through, after two frames
    /// that start it.</summary>
    /// <param name="coarse">
    /// The model the impostor tier is made from; the drawn meshes when none is given.
    /// </param>
    private static void Magnified(Renderer renderer, UiRenderer uiRenderer, UiContext ui, UiFont label, UiFont small,
        byte[] sheet, int sheetW, int y0, ShipModel meshes, ImpostorCell cell, string name, ShipModel? coarse = null)
    {
        // The view is 1.7 times the hull's larger extent, so the hull fills the cell with a
        // margin. For example, a hull 20 long and 12 wide gets a view 34 units across.
        double viewWidth = MathF.Max(meshes.Length, meshes.Width) * 1.7;
        // The impostor tier is built from the coarse model when one is given, otherwise from the
        // drawn meshes.
        var fromCell = ShipModel.FarTier(coarse ?? meshes, cell, ShipTier.Impostor);
        var titles = new[] { "meshes", "impostor", "impostor relit", "crossfade" };
        var details = new[] { name + ", star to the west", "same light, from the bake", "star to the east", "meshes to impostor, half way" };
        for (int i = 0; i < 4; i++)
        {
            var visuals = new ShipVisuals();
            // Only cell 2, "impostor relit", is lit from the east; every other cell takes the
            // western star.
            int star = i == 2 ? 1 : -1;
            if (i == 3)
                // Two frames before the cell - the meshes, then the impostor - so the crossfade
                // is under way when the cell is drawn.
                for (int begun = 0; begun < 2; begun++)
                {
                    // The two warm-up frames are presented but never read back, so they never
                    // reach the sheet. They use the same visuals object, so the fade state carries
                    // into the cell.
                    renderer.BeginFrame(Frame(viewWidth, star));
                    // Frame 0 draws the meshes at time 0 and frame 1 draws the impostor at 1/60 s,
                    // each as a 1/60 s step, so the tier switch has started before the cell.
                    visuals.Draw(renderer, begun == 0 ? meshes : fromCell, 7, Vec2.Zero, Heading, 0, false, begun / 60.0, 1.0 / 60.0);
                    renderer.BeginEffects();
                    renderer.EndFrame();
                    renderer.Present();
                }
            renderer.BeginFrame(Frame(viewWidth, star));
            var model = i == 0 ? meshes : fromCell;
            // The crossfade cell is drawn at 8.5/60 s with one more 1/60 s step, the moment its
            // label calls half way. The other cells are drawn at time zero with no step.
            visuals.Draw(renderer, model, 7, Vec2.Zero, Heading, 0, false,
                i == 3 ? 8.5 / 60.0 : 0, i == 3 ? 1.0 / 60.0 : 0);
            renderer.BeginEffects();
            renderer.EndFrame();
            // The label is drawn after EndFrame, over the rendered hull, and before Blit reads the
            // back buffer.
            Label(ui, uiRenderer, label, small, titles[i], details[i]);
            Blit(renderer, sheet, sheetW, i * CellW, y0);
        }
    }

    /// <summary>The approach tiers side by side at the size each is seen: the meshes, the
    /// impostor at two dot scales, and the icon hull.</summary>
    private static void TrueSizes(Renderer renderer, UiContext ui, UiRenderer uiRenderer, UiFont label, UiFont small,
        byte[] sheet, int sheetW, ShipModel meshes, ImpostorCell cell)
    {
        float length = meshes.Length;
        // The view is 8 hull lengths wide, so the four placements, from -2.7 to 2.3 lengths, all
        // stay inside the cell.
        double viewWidth = length * 8;
        var impostor = ShipModel.FarTier(meshes, cell, ShipTier.Impostor);
        var icon = ShipModel.FarTier(meshes, cell, ShipTier.Icon);
        var visuals = new ShipVisuals();
        // The icon is drawn at 1× here. Icons raises the scale to 2 and restores 1 afterwards.
        renderer.IconScale = 1;
        renderer.BeginFrame(Frame(viewWidth, -1));
        visuals.Draw(renderer, meshes, 11, new Vec2(-2.7 * length, 0), Heading, 0, false, 0, 0);
        // The scales 0.4667, 0.2667 and 0.1333 are 14/30, 8/30 and 4/30 of the meshes' size, which
        // is what the label's "30 px, 14 px, 8 px" records.
        visuals.Draw(renderer, impostor, 12, new Vec2(-0.9 * length, 0), Heading, 0, false, 0, 0, scale: 0.46666667f);
        visuals.Draw(renderer, impostor, 13, new Vec2(0.6 * length, 0), Heading, 0, false, 0, 0, scale: 0.26666668f);
        visuals.Draw(renderer, icon, 14, new Vec2(2.3 * length, 0), Heading, 0, false, 0, 0, scale: 0.13333334f);
        renderer.BeginEffects();
        renderer.EndFrame();
        Label(ui, uiRenderer, label, small, "tiers at size", "30 px, 14 px, 8 px, icon");
        Blit(renderer, sheet, sheetW, 0, CellH);
    }

    /// <summary>The icon language at 2x: the four classes, the five factions, then hostile and
    /// own escorts together and one icon drawn with no bake behind it.</summary>
    private static void Icons(Renderer renderer, UiContext ui, UiRenderer uiRenderer, UiFont label, UiFont small,
        byte[] sheet, int sheetW, ImpostorCell cell)
    {
        // Icons are doubled for this row, and the scale is reset to 1 at the end so nothing drawn
        // later is left enlarged.
        renderer.IconScale = 2;
        var titles = new[] { "icon classes", "icon factions", "grouped escorts" };
        var details = new[] { "S, M, L, capital (x2)", "neutral own friendly hostile alien", "3 and 12 folded, no bake" };
        for (int c = 0; c < 3; c++)
        {
            // Each icon cell uses a fixed 240-unit view with no star, so its look does not depend
            // on any hull's size.
            renderer.BeginFrame(Frame(240, 0));
            switch (c)
            {
                case 0:
                    // The four classes sit 54 units apart at -81, -27, 27 and 81. Each cell's
                    // icons take ids from their own hundred, so no two share an id.
                    for (int n = 0; n < 4; n++)   // the four classes, smallest to capital
                        renderer.DrawIcon(Tiers(-81 + n * 54, 4), cell, (IconClass)n, default, (uint)(100 + n));
                    break;
                case 1:
                    // The five faction marks sit 44 units apart, from -88 to 88, and the faction
                    // comes from the index cast in enum order.
                    for (int n = 0; n < 5; n++)   // Neutral, Own, Friendly, Hostile, Alien marks
                        renderer.DrawIcon(Tiers(-88 + n * 44, 4), cell, IconClass.Medium, new ShipMark((IconFaction)n, 0), (uint)(200 + n));
                    break;
                default:
                    // This large hostile and the two small ones below all carry mark group 300:
                    // these are the three hostiles the label calls folded.
                    renderer.DrawIcon(Tiers(-72, 4), cell, IconClass.Large, new ShipMark(IconFaction.Hostile, 300), 300);
                    // Two small hulls of the same hostile group, close by.
                    renderer.DrawIcon(Tiers(-64, -6), cell, IconClass.Small, new ShipMark(IconFaction.Hostile, 300), 301);
                    renderer.DrawIcon(Tiers(-80, -8), cell, IconClass.Small, new ShipMark(IconFaction.Hostile, 300), 302);
                    // Twelve own escorts in a four-by-three block, 6 units apart.
                    for (int n = 0; n < 12; n++)
                        renderer.DrawIcon(Tiers(8 + n % 4 * 6, 10 - n / 4 * 6), cell, IconClass.Medium, new ShipMark(IconFaction.Own, 400), (uint)(401 + n));
                    // One icon with no bake behind it, at another heading.
                    renderer.DrawIcon(Tiers(80, 4, 0.4), null, IconClass.Small, default, 500);
                    // The own block spans x 8 to 26 and y 10 to -2. The unbaked icon passes a null
                    // cell and its own heading of 0.4.
                    break;
            }
            renderer.BeginEffects();
            renderer.EndFrame();
            Label(ui, uiRenderer, label, small, titles[c], details[c]);
            Blit(renderer, sheet, sheetW, (c + 1) * CellW, CellH);
        }
        renderer.IconScale = 1;
    }

    /// <summary>A cell's label: a screen pass over the drawn hull, the impostor-on-map convention.</summary>
    private static void Label(UiContext ui, UiRenderer uiRenderer, UiFont label, UiFont small, string title, string detail)
    {
        // The pointer is parked far off the cell, so nothing in the label pass sits under it.
        ui.BeginFrame(CellW, CellH, 1f, new Vector2(-1000, -1000), false, 0);
        ui.Draw.Text(small, 6, 4, title, Theme.Text);
        ui.Draw.Text(small, 6, CellH - small.LineHeight - 4, detail, Theme.TextDim);
        // The label is rendered on top of the frame still in the back buffer, so Blit captures
        // both together.
        uiRenderer.Render(ui.Draw, CellW, CellH);
    }

    private static void Blit(Renderer renderer, byte[] sheet, int sheetW, int x0, int y0)
    {
        // The read-back happens before Present, so the copy is this cell's finished frame.
        var (w, h, shot) = renderer.ReadBackBuffer();
        renderer.Present();
        // Rows and widths are clamped to the cell: a larger back buffer is cropped, and a smaller
        // one leaves the rest of the cell untouched.
        for (int row = 0; row < Math.Min(h, CellH); row++)
            Buffer.BlockCopy(shot, row * w * 4, sheet, ((y0 + row) * sheetW + x0) * 4, Math.Min(w, CellW) * 4);
    }

    /// <summary>An icon's placement: turned by the heading about Y, then moved to (x, 0, -y).</summary>
    internal static Matrix4x4 Tiers(double x, double y, double heading = Heading) =>
        Matrix4x4.CreateRotationY((float)heading) * Matrix4x4.CreateTranslation((float)x, 0, (float)-y);
}
