using So.Client.Gfx;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>The faction-look proof: one picture with every faction treatment side by side, so the worn paints and the
/// lights can be judged without flying out to find them.</summary>
internal static class LookProof
{
    /// <summary>Renders each look of each hull (built stock, a hull's own _rebel model where it has one, or a
    /// <see cref="FactionLooks.Painted"/> paint) and the lit stations — a far frame that shows the lights and a close one
    /// that shows the wear — and stitches them into one PNG: rows are hulls, columns are looks.</summary>
    public static int Run(Gfx.Renderer renderer, Gfx.UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, StationVisuals stations, string outDir, string? only = null)
    {
        // Without ship or station art there is nothing to draw, so this returns 0 and writes no
        // file.
        if (!ships.Available || !stations.Available)
        {
            Console.WriteLine("Look proof: no art here; nothing to render.");
            return 0;
        }

        Directory.CreateDirectory(outDir);
        var table = FactionLooks.Current;
        // An empty table still renders every cell; only the lights and worn paints are missing.
        if (table == FactionLooks.Empty)
            Console.WriteLine("Look proof: no faction_looks.json here; the lights and worn paints will not show.");

        // Column order: loyal, rebel, pirate; loyal is built stock, rebel uses a hull's _rebel model where it has one.
        string?[] columns = [null, "rebel", "pirate"];
        string[] columnNames = ["loyal", "rebel", "pirate"];
        // Caption, hull name, the model used for the rebel column instead of a paint, and whether it is a station.
        (string Label, string Name, string? RebelModel, bool Station)[] hulls =
        [
            ("Sol hauler", "sol_18_hauler", null, false),
            ("Sol frigate (rebel: its _rebel model)", "sol_10_frigate", "sol_10_frigate_rebel", false),
            ("Calcine gunship", "ai_52_verge_gunship", null, false),
            ("Calcine defence platform", "ai_32_defence_platform", null, true),
            ("Sol lamp post", "station_sol_lamp_post", null, true),
        ];
        // A list given here replaces the set: each name is both caption and hull, has no rebel
        // model, and is drawn as a ship, never as a station.
        if (only != null && only.Length > 0)
            hulls = [.. only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(m => (m, m, (string?)null, false))];
        // Columns 0 to 2 are the far frames and 3 to 5 the close ones; col % 3 picks the look in
        // both halves.
        const int Cols = 6; // 3 lit from the flight camera, 3 close enough for the wear
        const int W = 400, H = 250;

        var ui = new UiContext();
        var shipVisuals = new ShipVisuals();
        // Each hull row takes 6 × 400 × 250 × 4 = 2,400,000 bytes, so five hulls need 12,000,000.
        var pixels = new byte[Cols * W * hulls.Length * H * 4];

        for (var row = 0; row < hulls.Length; row++)
        {
            var (_, name, rebelModel, station) = hulls[row];
            for (var col = 0; col < Cols; col++)
            {
                var look = columns[col % 3];
                var close = col >= 3;
                // The rebel column's people come from its own rebel model when it has one, so
                // lights follow that model.
                var people = FactionLooks.PeopleOf(rebelModel != null && look == "rebel" ? rebelModel : name);
                // Resized every cell so the read-back below matches the cell size.
                renderer.Resize(W, H);
                string caption;
                int w, h;
                byte[] rgba;
                if (station)
                {
                    // A station or platform, painted to the look when the table has a paint for it.
                    var sign = stations.ByName(name);
                    if (sign != null && look != null)
                    {
                        var painted = table.Painted(ships, stations.Catalogue, sign, look, true);
                        if (painted != null) sign = painted;
                    }
                    var model = sign != null ? stations.ModelNow(renderer, sign) : null;
                    // A failed cell is skipped with no caption; its pixels stay zero and show
                    // black once alpha is forced below.
                    if (model == null) { Console.WriteLine($"  {name}: failed"); continue; }
                    var placement = StationVisuals.Placement(model, Vec2.Zero, new Vec2(0.7 * -1.0, 0.45 * -1.0), 0f);
                    var radius = MathF.Max(model.Length, model.Width) * 1.5f;
                    var pivot = System.Numerics.Vector3.Transform(System.Numerics.Vector3.Zero, placement);
                    var aim = pivot; aim.Y = 0; // the rig lies flat; looking at the pivot follows the layout's tilt
                    // The close frame sits at 1.35 radii for the wear, and the far one at 3 radii
                    // for the lights.
                    var camera = new SpaceCamera(aim, radius * (close ? 1.35f : 3f), W, H);
                    var frameConstants = camera.Frame(2d);
                    frameConstants.Star = default; // no star in the picture
                    renderer.BeginFrame(in frameConstants);
                    stations.Draw(renderer, SceneSystem.Sol, [], solScenery: false, online: null); // the system's backdrop, with no bodies
                    // The loyal column passes 0 for the station light.
                    stations.DrawModel(renderer, model, placement, 1, true, false, int.MaxValue, look == null ? 0 : table.StationLight(look, people), 1f);
                    renderer.BeginEffects();
                    stations.DrawEffects(renderer, 2d); // the station's lamps
                    renderer.EndFrame();
                }
                else
                {
                    var model = Model(name, look, rebelModel);
                    if (model == null) { Console.WriteLine($"  {name}: failed"); continue; }
                    var lights = look != null ? table.Lights(look, people) : default;
                    // The unit vector for heading -0.65, the same heading passed to Draw: about
                    // (0.605, 0.796).
                    var ahead = new Vec2(-Math.Sin(-0.65), Math.Cos(-0.65));
                    var distance = MathF.Max(model.Length, model.Width) * (close ? 1.15 : 2.3);
                    // The ship is flown along its heading for a few frames, the camera following it, so the
                    // under-way pose and lamps settle before the picture is taken.
                    for (var frame = 0; frame <= 24; frame++) // 25 frames at 60 per second
                    {
                        double proof = frame / 60.0;
                        // On the last frame, proof is 24/60 = 0.4 s, so the ship sits 1.6 × 0.4 =
                        // 0.64 hull lengths ahead.
                        var center = ahead * (model.Length * 1.6 * proof); // the pose's offset, so the card has it in view
                        // The sim's Y runs along negative world Z.
                        var camera = new SpaceCamera(new System.Numerics.Vector3((float)center.X, 0, (float)-center.Y), distance, W, H);
                        renderer.BeginFrame(camera.Frame(proof));
                        shipVisuals.Draw(renderer, model, 1, center, -0.65, turnRate: 0.9, thrustLevel: 1f, now: proof, frameDt: 1d / 60, lights: lights);
                        renderer.BeginEffects(); // the ship's own lamps, as they are drawn in flight
                        renderer.EndFrame();
                    }
                }
                // The pointer is parked far off-screen so nothing in the caption layer shows
                // hover.
                ui.BeginFrame(W, H, 1f, new System.Numerics.Vector2(-1000, -1000), false, 0f);
                caption = $"{hulls[row].Label} - {columnNames[col % 3]} - {(close ? "close" : "flight camera")}";
                ui.Draw.Text(small, 10, 8, caption, Theme.Text);
                uiRenderer.Render(ui.Draw, W, H);
                (w, h, rgba) = renderer.ReadBackBuffer();
                renderer.Present();
                for (var yy = 0; yy < Math.Min(h, H); yy++)
                    Buffer.BlockCopy(rgba, yy * w * 4, pixels, ((row * H + yy) * Cols * W + col * W) * 4, Math.Min(w, W) * 4);
            }
        }
        // Every alpha byte is forced opaque, skipped cells included, so the PNG has no see-through
        // holes.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        // A run limited to chosen hulls writes a file of its own and leaves the full proof in
        // place.
        var path = Path.Combine(outDir, only != null && only.Length > 0 ? "look_proof_only.png" : "look_proof.png");
        PngWriter.WriteRgba(path, Cols * W, hulls.Length * H, pixels);
        Console.WriteLine("Look proof saved to " + path);
        return 0;

        // The hull named, in the look's paint or its own rebel model, fitted to its yard fit.
        ShipModel? Model(string name, string? look, string? rebelModel)
        {
            // When the hull has its own rebel model, that model stands in for the paint and is
            // never painted as well.
            var rebelOnly = look == "rebel" && rebelModel != null;
            var ship = ships.ByName(rebelOnly ? rebelModel! : name);
            if (ship == null) return null;
            if (!rebelOnly && look != null)
            {
                var painted = table.Painted(ships, ships, ship, look, false);
                if (painted != null) ship = painted;
            }
            var model = ships.ModelNow(renderer, ship);
            // The yard fit follows the name of the ship actually used, painted or rebel.
            return model == null ? null : fits.OnHull(model, So.Sim.Fitting.HullCatalog.YardFit(ship.Name))!;
        }
    }
}
