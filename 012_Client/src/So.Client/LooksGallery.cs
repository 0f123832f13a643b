/*
 * Renders contact sheets of ship looks offscreen and writes each one to a PNG. Each public entry
 * point sizes the renderer to one 480×360 cell and draws a cell's scene. It then hands the frame
 * to Caption, which letters the still-unpresented back buffer, reads it back and copies it into a
 * 1920-pixel-wide RGBA byte sheet at its column and row. Hull rows come from PickHulls, either by
 * name fragments or one hull per size band. Closing rows go below them: the fire-and-trail row,
 * the creature's leavings, or the void and fleet cards. Once all cells are in, alpha is forced
 * opaque and the sheet is saved; Run and RunUnsated return 1 when a look, hull or model they need
 * is missing.
 */
using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Creatures;
using So.UI;

namespace So.Client;

/// <summary>Contact sheets of the earned looks. Each sheet shows one row per hull, with the look seen plain, applied,
/// turned and at game distance. The wear-overlay sheet also gets a closing row with the fire and trail looks.</summary>
internal static class LooksGallery
{
    /// <summary>
    /// Cells are 480×360 px and four make a row, so every sheet is 1920 px wide, the same value as
    /// the 1920 literals below; each pixel takes 4 bytes, RGBA.
    /// </summary>
    private const int CellW = 480, CellH = 360, Cols = 4;
    private const double ScreenWidth = 1920d;

    /// <summary>
    /// Returns hulls with their loaded model and size band. Hulls whose model does not load are
    /// left out, so the list may be empty.
    /// </summary>
    private static List<(CatalogueShip Hull, ShipModel Model, string Band)> PickHulls(Renderer renderer, ShipCatalogue ships, string? only)
    {
        var picked = new List<(CatalogueShip, ShipModel, string)>();
        if (only is not null)
        {
            // comma-separated name fragments; each picks the first hull whose name contains it
            foreach (string part in only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The match is ordinal, so it is case-sensitive, and two fragments that hit the
                // same hull add it twice.
                var hull = ships.All.FirstOrDefault(h => h.Name.Contains(part, StringComparison.Ordinal));
                if (hull is not null && ships.ModelNow(renderer, hull) is { } model) picked.Add((hull, model, BandOf(model.Length)));
            }
            return picked;
        }

        // one small, one medium, one large: the share only holds if the small ships do not mean only to the big ones
        var byBand = new Dictionary<string, (CatalogueShip, ShipModel, string)>();
        // Counts hulls examined, loaded or not. The 61st ends the search, so if the first 60
        // sorted names miss a band, fewer than three rows come back.
        int spared = 0;
        // Sorting by name makes the default pick the same for the same catalogue; craft entries
        // and fauna_ names are never candidates.
        foreach (var hull in ships.All.Where(h => h.Faction != "craft" && !h.Name.StartsWith("fauna_", StringComparison.Ordinal)).OrderBy(h => h.Name, StringComparer.Ordinal))
        {
            if (byBand.Count == 3) break;
            if (++spared > 60) break;
            if (ships.ModelNow(renderer, hull) is not { } model) continue;
            string band = BandOf(model.Length);
            // The first hull in name order to land in a band keeps it.
            if (!byBand.ContainsKey(band)) byBand[band] = (hull, model, band);
        }
        // The output order is always small, medium, large, with absent bands skipped.
        foreach (string band in new[] { "small", "medium", "large" })
            if (byBand.TryGetValue(band, out var pickedOne)) picked.Add(pickedOne);
        return picked;
    }

    /// <summary>
    /// Example: 39.9 m is small, 40 m medium, 139.9 m medium, 140 m large.
    /// </summary>
    private static string BandOf(float length) => length < 40f ? "small"
        : length < 140f ? "medium" : "large";

    /// <summary>
    /// Fills one row per picked hull with four cells, adds the fire-and-trail row below them, and
    /// saves the sheet.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, ShipCatalogue ships,
        string outPath, string? only, string wear, string? trail = null)
    {
        // Missing ship art is not an error here: it returns 0 and writes no file.
        if (!ships.Available)
        {
            Console.WriteLine("Looks gallery: no hand-built ships (assets_local/ships is git-ignored art); nothing to render.");
            return 0;
        }
        // wear is the overlay key; when null, the weathered overlay is used.
        var overlay = OverlayLooks.Find(wear ?? "enc.overlay.weathered", ships.SkinFolder);
        if (overlay is null) { Console.WriteLine($"Looks gallery: no overlay {wear}."); return 1; }
        var hulls = PickHulls(renderer, ships, only);
        if (hulls.Count == 0) { Console.WriteLine("Looks gallery: no hull loads."); return 1; }

        int rows = hulls.Count + 1;                                    // the fire-and-trail row closes the sheet
        // Bytes for a 1920-px-wide RGBA sheet, rows × 360 px tall, which Caption fills cell by
        // cell.
        var sheet = new byte[1920 * rows * CellH * 4];
        // Every scene renders at one cell's size, so each read-back maps one-to-one onto a cell.
        renderer.Resize(CellW, CellH);
        renderer.SetNebula(null, null);

        var ui = new UiContext();
        var shipFx = new ShipVisuals();
        // Only the overlay slot is set; every other look is left empty.
        var lights = new ShipLights(null, null, null, 0f, null, null, overlay, 0f);

        for (int row = 0; row < hulls.Count; row++)
        {
            var (hull, model, band) = hulls[row];
            // Pixels per metre that make the hull's longer side fill 1/1.3 of the cell. For 100 m
            // × 30 m this gives 480 / 130 ≈ 3.69 px/m, so the camera spans 130 m.
            double fit = CellW / (MathF.Max(model.Length, model.Width) * 1.3);
            // Each pose holds a caption, a px/m scale, a draw angle and lights. The game-distance
            // pose uses a fixed scale at which the 480-px cell spans 55 m, whatever the hull.
            var poses = new[]
            {
                ("plain", fit, -0.5, default(ShipLights)),
                ($"{overlay.Key}, tile {OverlayLooks.TileFor(overlay, model.Length):0.#} m", fit, -0.5d, lights),
                ("turned (same overlay, ship frame)", fit, 2.4, lights),
                ($"game distance: {model.Length * 8.727272727272727:0} px", 8.727272727272727, -0.5, lights),
            };
            foreach (var (look, scale, angle, bodyLights) in poses)
            {
                // the level of detail the look's camera would pick for this hull
                int tier = LodTiers.Raw(model.Length * scale);
                // Tier 4 and up draws the full model. Lower tiers ask for that level and fall back
                // to the full model when none comes back.
                var show = tier >= 4 ? model : ships.Level(renderer, hull, Math.Min(tier, 3)) ?? model;
                // The second argument is the width in metres across the cell, CellW / scale.
                var cam = new SpaceCamera(Vector3.Zero, CellW / scale, CellW, CellH, 55);
                renderer.BeginFrame(cam.Frame(0.4) with { Star = default });
                // The seed is row*10 + column + 1, so each cell gets its own. The column is found
                // by looking up the pose's caption.
                uint seed = (uint)(row * 10 + poses.Select(p => p.Item1).ToList().IndexOf(look) + 1);
                while (ShipVisuals.StrobeOn(0.4 + seed * 0.37f)) seed += 100;   // skip the strobe flash
                // The ship sits at the origin and is drawn at time 0.4, the same time as the
                // camera frame, with the pose's lights.
                shipFx.Draw(renderer, show, seed, new Vec2(0, 0), angle, 0, 0, 0.4, 0, false, lights: bodyLights);
                // The frame is ended but not presented, so it stays in the back buffer for Caption
                // to letter and read back.
                renderer.EndFrame();
                // Only poses whose lights carry an overlay log their count of overlay draws.
                if (bodyLights.Overlay is not null) Console.WriteLine($"  {hull.Name} view {poses.Select(p => p.Item1).ToList().IndexOf(look)}: {renderer.OverlaysDrawn} overlay draws");
                // Only the first column gets a title line naming the band, hull and length.
                Caption(renderer, uiRenderer, ui, sheet, poses.Select(p => p.Item1).ToList().IndexOf(look), row,
                    poses.Select(p => p.Item1).ToList().IndexOf(look) == 0 ? $"{band}: {hull.Name} ({model.Length:0} m)" : null, look, label, small);
            }
        }

        // The closing row uses the second hull, or the first when only one was picked; ash is the
        // default trail.
        FireRow(renderer, uiRenderer, ui, sheet, hulls[Math.Min(1, hulls.Count - 1)], hulls.Count, label, small, trail ?? "enc.trail.ash");

        // the encoding shows alpha 0 as a wake on a black page, so lay the sheet on its real colour before saving
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        // GetFullPath gives a bare file name its directory, so there is always one to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, CellW * Cols, rows * CellH, sheet);
        Console.WriteLine($"Looks gallery: {hulls.Count} hulls with {overlay.Key}, the fire and trail row, saved to {outPath}");
        return 0;
    }

    /// <summary>The unsated creature at four cameras: coming in, shut on the hull, open to feed, and at game
    /// distance. It grows to half the hull's length, at most 40 m. One row per hull, then a row with what it
    /// leaves behind.</summary>
    public static int RunUnsated(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, ShipCatalogue ships,
        string outPath, string? only)
    {
        // As in Run, absent ship art returns 0 and writes no file.
        if (!ships.Available)
        {
            Console.WriteLine("Unsated shot: no hand-built ships (assets_local/ships is git-ignored art); nothing to render.");
            return 0;
        }
        var hulls = PickHulls(renderer, ships, only);
        // Here an unmatched name list falls back to the banded pick instead of failing.
        if (hulls.Count == 0) hulls = PickHulls(renderer, ships, null);
        var species = FaunaCatalog.FindAny("unsated");
        var beast = ships.Named(species.Model) ?? ships.Named(species.StandIn);
        if (beast is null || ships.ModelNow(renderer, beast) is not { } creature)
        {
            Console.WriteLine($"Unsated shot: no model {species.Model} or {species.StandIn}.");
            return 1;
        }
        var overlay = OverlayLooks.Find("enc.overlay.acid_etch", ships.SkinFolder);
        int rows = hulls.Count + 1;
        var sheet = new byte[1920 * rows * CellH * 4];
        renderer.Resize(CellW, CellH);
        renderer.SetNebula(null, null);
        var ui = new UiContext();
        var shipFx = new ShipVisuals();
        var palette = new Vector4(0.32f, 0.30f, 0.34f, 0.4f);

        const double GameDistance = 8.727272727272727;

        for (int row = 0; row < hulls.Count; row++)
        {
            var (hull, model, band) = hulls[row];
            // The creature's length in metres is half the hull, capped at 40: a 30 m hull gives 15
            // m and a 120 m hull gives 40 m.
            double grow = Math.Min(40d, model.Length * 0.5);
            // Like fit in Run but with a wider 1.5 margin: 480 / (longer side × 1.5).
            double tight = CellW / (MathF.Max(model.Length, model.Width) * 1.5);
            // Each aim holds a caption, a px/m scale, the creature's spot relative to the hull, a
            // lean and two flags. The first shot zooms out to 3.4 hull lengths and sets the
            // creature 1.1 lengths across and 0.7 up; the other three share one spot on the hull.
            var aims = new (string, double, Vec2, double, bool, bool)[]
            {
                ("coming in, mouth first", CellW / (model.Length * 3.4), new Vec2(model.Length * 1.1, model.Length * 0.7), 3.6128315516282616, true, false),
                ("on the hull, shut: drilling, fire goes off its back", tight, new Vec2(model.Width * 0.18, model.Length * 0.06), 3.455751918948773, false, true),
                ("on the hull, open to eat: fire now", tight, new Vec2(model.Width * 0.18, model.Length * 0.06), 3.455751918948773, true, true),
                ($"game distance, open: {model.Length * GameDistance:0} px hull", GameDistance, new Vec2(model.Width * 0.18, model.Length * 0.06), 3.455751918948773, true, true),
            };
            for (int i = 0; i < aims.Length; i++)
            {
                var (look, scale, spot, lean, open, onBody) = aims[i];
                var cam = new SpaceCamera(Vector3.Zero, CellW / scale, CellW, CellH, 55);
                renderer.BeginFrame(cam.Frame(0.4) with { Star = default });
                uint seed = (uint)(row * 10 + i + 1);
                while (ShipVisuals.StrobeOn(0.4 + seed * 0.37f)) seed += 100;
                // The hull is drawn first, at the origin with no lights, and the creature over it.
                shipFx.Draw(renderer, model, seed, new Vec2(0, 0), 0, 0, 0, 0.4, 0, false);
                // Turns the lean into the draw angle passed to the creature.
                double angle = Math.Atan2(-Math.Cos(lean), Math.Sin(lean));
                // Adding 1000 keeps the creature's seed apart from the hull's. The scale grow /
                // creature.Length draws it grow metres long.
                shipFx.Draw(renderer, creature, seed + 1000, spot, angle, 0, 0, 0.4, 0, true, palette,
                    null, (float)(grow / creature.Length), FaunaVisuals.ClingLift(grow));
                // The light sits at the creature's spot, carried into 3D as (x, 0, -y), sized by
                // grow; the aim's last flag says whether it is on the body.
                FaunaVisuals.ClingLight(renderer.Fx, new Vector3((float)spot.X, 0, (float)-spot.Y), (float)grow, onBody, 1.3, 77u);
                renderer.EndFrame();
                Caption(renderer, uiRenderer, ui, sheet, i, row,
                    i == 0 ? $"{band}: {hull.Name} ({model.Length:0} m); {species.Name} ({grow:0} m), stand-in {beast.Name}" : null,
                    look, label, small);
            }
        }

        // what it leaves: the acid etch and the bile-green beam, on the first hull
        var (wonHull, wonModel, _) = hulls[0];
        // The colour fills both the lights' beam slot and the beam drawn in the turned cell.
        var glaze = LightLooks.Earned("enc.beam.bile_green")!.Value.Colour;
        var leftLights = new ShipLights(null, null, null, 0f, glaze, null, overlay, 0f);
        double leftFit = CellW / (MathF.Max(wonModel.Length, wonModel.Width) * 1.3);
        // Same layout as Run's poses, plus a flag that draws the beam. The beam cell zooms out to
        // 0.45 of the fit scale, so it spans about 2.9× the hull's longer side.
        var leftPoses = new (string, double, double, ShipLights, bool)[]
        {
            ("plain", leftFit, -0.5, default, false),
            (overlay!.Key, leftFit, -0.5, leftLights, false),
            ("enc.beam.bile_green, turned", leftFit * 0.45, 2.4, leftLights, true),
            ("game distance", GameDistance, -0.5, leftLights, false),
        };
        for (int i = 0; i < leftPoses.Length; i++)
        {
            var cam = new SpaceCamera(Vector3.Zero, CellW / leftPoses[i].Item2, CellW, CellH, 55);
            renderer.BeginFrame(cam.Frame(0.4) with { Star = default });
            // Seeds 90 to 93 for this row, before the strobe skip.
            uint seed = (uint)(90 + i);
            while (ShipVisuals.StrobeOn(0.4 + seed * 0.37f)) seed += 100;
            shipFx.Draw(renderer, wonModel, seed, new Vec2(0, 0), leftPoses[i].Item3, 0, 0, 0.4, 0, false, lights: leftPoses[i].Item4);
            if (leftPoses[i].Item5)
            {
                var tinted = WeaponLooks.Tinted(WeaponLooks.For("laser_turret", 3, WeaponPeople.Sol), glaze);
                // Unit facing for the draw angle; angle 0 points along +y.
                var ahead = new Vec2(-Math.Sin(leftPoses[i].Item3), Math.Cos(leftPoses[i].Item3));
                // The beam starts 0.45 hull lengths ahead of centre and runs 1.1 lengths further
                // along the facing.
                Vec2 origin = ahead * (wonModel.Length * 0.45);
                WeaponFx.Beam(renderer.Fx, origin, origin + ahead * (wonModel.Length * 1.1), tinted);
            }
            renderer.EndFrame();
            // This row sits at index hulls.Count, under the hull rows.
            Caption(renderer, uiRenderer, ui, sheet, i, hulls.Count,
                i == 0 ? $"what it leaves: {wonHull.Name}" : null, leftPoses[i].Item1, label, small);
        }

        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, CellW * Cols, rows * CellH, sheet);
        Console.WriteLine($"Unsated shot: {hulls.Count} hulls, saved to {outPath}");
        return 0;
    }

    /// <summary>The void look: each hull plain, void-touched (bloom, veins, aura), flying and firing with the void
    /// beam and trail, and at game distance. Below the rows, the void card beside the fleet panel.</summary>
    public static int RunVoid(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        ShipCatalogue ships, string outPath, string? only)
    {
        if (!ships.Available)
        {
            Console.WriteLine("Void shot: no hand-built ships (assets_local/ships is git-ignored art); nothing to render.");
            return 0;
        }
        // Without a name list, two named hulls are tried. If neither loads, the first two of the
        // banded pick are used.
        var hulls = PickHulls(renderer, ships, only ?? "sol_05_gunship,organic_00_starter");
        if (hulls.Count == 0) hulls = PickHulls(renderer, ships, null).Take(2).ToList();
        // Sets the void glow, beam and trail colours and the void overlay.
        var voidLights = new ShipLights(LightLooks.Earned("enc.glow.void")!.Value.Colour, null, null, 0f,
            LightLooks.Earned("enc.beam.void")!.Value.Colour, LightLooks.Earned("enc.trail.void")!.Value.Colour,
            OverlayLooks.Find("enc.overlay.void", null));

        // Two extra rows, because the card strip below is 720 px, two cells tall.
        int rows = hulls.Count + 2;
        var sheet = new byte[1920 * rows * CellH * 4];
        renderer.Resize(CellW, CellH);
        renderer.SetNebula(null, null);
        var ui = new UiContext();
        const double GameDistance = 8.727272727272727;

        for (int i = 0; i < hulls.Count; i++)
        {
            var (hull, model, _) = hulls[i];
            // Fit with a 1.6 margin, wider than Run's 1.3.
            double fit = CellW / (MathF.Max(model.Length, model.Width) * 1.6);
            float fireScale = MathF.Max(model.Length * 3.2f, 50f);    // the point-blank fire cell's own zoom either way
            (string Label, double Scale, ShipLights Lights, bool Fire)[] poses =
            {
                ("plain", fit, default, false),
                ("void-touched: bloom, veins, aura", fit, voidLights, false),
                ("void fire, glow and trail, flying", CellW / fireScale, voidLights, true),
                ($"game distance: {model.Length * GameDistance:0} px", GameDistance, voidLights, false),
            };
            for (int p = 0; p < poses.Length; p++)
            {
                var (look, scale, lights, fire) = poses[p];
                // Built anew for each cell, so nothing they hold passes from one cell to the next.
                var shipFx = new ShipVisuals();
                var detailFx = new DetailFx();
                // Facing for angle 0, which is (0, 1).
                var run = new Vec2(-Math.Sin(0.0), Math.Cos(0.0));
                // Firing cells coast at 2.5 hull lengths per second; the others stay at the
                // origin.
                double glide = fire ? model.Length * 2.5 : 0;
                // Seed is 700 + hull*10 + pose; the strobe check uses time 2.
                uint seed = (uint)(700 + i * 10 + p);
                while (ShipVisuals.StrobeOn(2f + seed * 0.37f)) seed += 100;

                var cam = new SpaceCamera(Vector3.Zero, CellW / scale, CellW, CellH, 55);
                int frames = 60;         // two seconds of trail and veins; the beam stands on the last frame only
                // f runs from 0 to 60, so 61 frames at 30 per second, with t going from 1 to 3.
                for (int f = 0; f <= frames; f++)
                {
                    double t = 1.0 + f / 30.0;
                    // At f = 0 the ship is 2 × glide, or 5 hull lengths, behind the origin and
                    // reaches it on the last frame. A 40 m hull starts 200 m back.
                    Vec2 pos = run * (glide * (f - frames) / 30.0);   // it coasts from its mark to the fire spot
                    // Void details are fed only when the pose has lights, with the ship's position
                    // and its velocity.
                    if (!lights.IsDefault) detailFx.Voided(seed, pos, run * glide, model.Length, 1f / 30);
                    detailFx.Update(1f / 30);
                    renderer.BeginFrame(cam.Frame(t) with { Star = default });
                    // Only the void-touched pose turns to -0.5. Firing cells pass 1 in the slot
                    // where the others pass 0.
                    shipFx.Draw(renderer, model, seed, pos, p == 1 ? -0.5 : 0, 0,
                        fire ? 1f : 0f, t, 1.0 / 30, false, lights: lights);
                    if (fire && f == frames)
                    {
                        var beam = WeaponLooks.Tinted(WeaponLooks.For("laser_turret", 3, WeaponPeople.Sol), lights.Beam);
                        Vec2 origin = pos + run * (model.Length * 0.45);
                        // The beam's end is a fixed offset scaled by the cell's span, not a point
                        // along the facing.
                        WeaponFx.Beam(renderer.Fx, origin, origin + new Vec2(fireScale * 0.18, fireScale * 0.30), beam);
                    }
                    if (!lights.IsDefault) detailFx.DrawAdditive(renderer.Fx);
                    renderer.EndFrame();
                    if (f < frames) renderer.Present();   // each of the trail's fade frames its own step of the world
                }
                // The row here is the hull index i and the column is the pose.
                Caption(renderer, uiRenderer, ui, sheet, p, i,
                    p == 0 ? $"{hull.Name} ({model.Length:0} m)" : null, look, title, small);
            }
        }

        // the cards: the void card on the left, the fleet panel beside it
        int cw = 1920, ch = 720;
        renderer.Resize(cw, ch);
        var classic = new SkyConstants { Camera = new Vector4(0, 0, cw / 140f, 0), Screen = new Vector4(cw, ch, 0, 0) };
        var flyWear = new VoidCard();
        flyWear.Show("armour|2|3|");
        var flyFleet = UiGallery.InsuredFleet(true);
        var fleetWear = new FleetPanel();
        for (int p = 0; p < 3; p++)     // a few passes: the widget grows its rows on its own schedule, and the last settled width stands
        {
            renderer.BeginClassicFrame(classic);
            // The pointer sits well outside the strip.
            ui.BeginFrame(cw, ch, 1, new Vector2(-1000, -1000), false, 0);
            ui.Draw.Rect(new UiRect(0, 0, cw, ch), Theme.Rgba(6, 9, 15));    // the shot's black page, under glass
            fleetWear.Show(false);
            fleetWear.SelectFleetId(2);
            fleetWear.Draw(ui, title, body, small, flyFleet,
                new UiRect(cw * 0.36f, 12, cw * 0.64f - 12, ch - 24));
            flyWear.Draw(ui, title, body, small, new UiRect(0, 0, cw * 0.36f, ch));
            uiRenderer.Render(ui.Draw, cw, ch);
            // Read back before Present, the same way Caption does it.
            var card = renderer.ReadBackBuffer();
            renderer.Present();
            if (p >= 2) // commit on the last pass, when the widget's wear has taken its settled width
                for (int y = 0; y < Math.Min(card.Height, ch); y++)
                    Buffer.BlockCopy(card.Pixels, y * card.Width * 4, sheet, ((hulls.Count * CellH + y) * cw) * 4, Math.Min(card.Width, cw) * 4);
        }

        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        // The width is the literal 1920, equal to CellW * Cols.
        PngWriter.WriteRgba(outPath, 1920, rows * CellH, sheet);
        Console.WriteLine($"Void shot: {hulls.Count} hulls, saved to {outPath}");
        return 0;
    }

    /// <summary>The fire and trail looks on one hull, default and earned, with and without fire: each cell flies
    /// for a second and the beam stands on the last frame.</summary>
    private static void FireRow(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet,
        (CatalogueShip Hull, ShipModel Model, string Band) hull, int row, UiFont label, UiFont small, string trailAsset)
    {
        var model = hull.Model;
        // The slag beam is fixed; only the trail asset varies between calls.
        var beam = LightLooks.Earned("enc.beam.slag")!.Value.Colour;
        var trail = LightLooks.Earned(trailAsset)!.Value.Colour;
        // Four cells: the default and earned looks, each with and without the beam.
        var poses = new (string Label, ShipLights Lights, bool Fire)[]
        {
            ("default fire and trail", default, true),
            ($"enc.beam.slag, {trailAsset}", new(null, null, null, 0, beam, trail,
                null), true),
            ("default trail, no fire", default, false),
            ($"{trailAsset}, no fire", new(null, null, null, 0, null, trail),
                false),
        };
        // Metres across the cell, at least 50: a 10 m hull gives 50 and a 40 m hull gives 128.
        double fitScale = MathF.Max(model.Length * 3.2f, 50);
        for (int i = 0; i < poses.Length; i++)
        {
            var (look, lights, fire) = poses[i];
            var shipFx = new ShipVisuals();
            var run = new Vec2(-Math.Sin(0.0), Math.Cos(0.0));
            // Every cell coasts here, firing or not, so each one lays down a trail.
            double glide = model.Length * 2.5;
            // Seeds 500 to 503. The strobe is checked at time 2, the last frame's t = 1 + 30/30.
            uint seed = (uint)(500 + i);
            while (ShipVisuals.StrobeOn(2f + seed * 0.37f)) seed += 100;   // skip the strobe flash
            // Passes fitScale as the span directly, where the other cells pass CellW / scale.
            var cam = new SpaceCamera(Vector3.Zero, fitScale, CellW, CellH, 55);
            int frameCount = 30;     // one second of flight lays the trail down
            for (int f = 0; f <= frameCount; f++)
            {
                double t = 1.0 + f / 30.0;
                // Starts 2.5 hull lengths back at f = 0 and reaches the origin on frame 30.
                Vec2 pos = run * (glide * (f - frameCount) / 30.0);  // it coasts from its trail to the fire spot
                renderer.BeginFrame(cam.Frame(t) with { Star = default });
                shipFx.Draw(renderer, model, seed, pos, 0, 0, 1f, t, 1.0 / 30, false, lights: lights);
                if (fire && f == frameCount)
                {
                    var tinted = WeaponLooks.Tinted(WeaponLooks.For("laser_turret", 3, WeaponPeople.Sol), lights.Beam);
                    Vec2 origin = pos + run * (model.Length * 0.45);
                    WeaponFx.Beam(renderer.Fx, origin, origin + new Vec2(fitScale * 0.18, fitScale * 0.30), tinted);
                }
                renderer.EndFrame();
                if (f < frameCount) renderer.Present();     // each of the fade's frames is its own step of the world
            }
            // The row index comes from Run, one below the last hull row.
            Caption(renderer, uiRenderer, ui, sheet, i, row, i == 0 ? $"fire and trail: {hull.Hull.Name}" : null, look, label, small);
        }
    }

    /// <summary>
    /// Letters one cell over whatever the back buffer holds, reads it back, presents it and copies
    /// it into the sheet at (col, row). Callers must leave their scene ended but not presented.
    /// </summary>
    private static void Caption(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet,
        int col, int row, string? title, string caption, UiFont label, UiFont small)
    {
        // A UI frame the size of one cell, with the pointer far outside it.
        ui.BeginFrame(CellW, CellH, 1, new Vector2(-1000, -1000), false, 0);
        // The title goes at the top left only when given; the caption sits 8 px above the bottom.
        if (title is not null) ui.Draw.Text(label, 10, 8, title, Theme.Text);
        ui.Draw.Text(small, 10, CellH - 8 - small.LineHeight, caption, Theme.TextDim);
        // One-pixel lines on the bottom and right edges draw the grid between cells.
        ui.Draw.Rect(new UiRect(0, CellH - 1, CellW, 1), Theme.Rgba(40, 52, 68));
        ui.Draw.Rect(new UiRect(CellW - 1, 0, 1, CellH), Theme.Rgba(40, 52, 68));
        uiRenderer.Render(ui.Draw, CellW, CellH);
        var drawn = renderer.ReadBackBuffer();
        renderer.Present();
        // Copies at most CellH rows of CellW pixels, in case the buffer is another size. The
        // target pixel is (row*CellH + y)*1920 + col*480, since 4*CellW is the sheet width; row 1,
        // column 2, y 0 lands at byte (360*1920 + 960)*4.
        for (int y = 0; y < Math.Min(drawn.Height, CellH); y++)
            Buffer.BlockCopy(drawn.Pixels, y * drawn.Width * 4, sheet, ((row * CellH + y) * 4 * CellW + col * CellW) * 4, Math.Min(drawn.Width, CellW) * 4);
    }
}
