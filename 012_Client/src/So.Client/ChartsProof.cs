using So.Catalog;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fleet;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The note 054 proof frames, on their own run: the probe's flight as a
/// look — plain-coloured carrier, a warship-gray sensor drone wearing a
/// chart icon, the glow on its bow, and the mouth where its reading goes
/// home — and the sector map drawn with and without a sector chart's
/// charted edge, plus a storm's charted reach.
/// </summary>
internal static class ChartsProof
{
    // Small frames on purpose: this is a look by eye, not a finished
    // picture, and the run reads them straight off the disk.
    private const int CellW = 640, CellH = 400;

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont small,
        ShipCatalogue ships, FitModels fits, string outDir)
    {
        Directory.CreateDirectory(outDir);
        Probe(renderer, uiRenderer, small, ships, fits,
            Path.Combine(outDir, "ch_probe.png"));
        Map(renderer, uiRenderer, title, small, Path.Combine(outDir, "ch_sector_map.png"));
        return 0;
    }

    private static void Probe(Renderer renderer, UiRenderer uiRenderer, UiFont small,
        ShipCatalogue ships, FitModels fits, string path)
    {
        if (!ships.Available)
        {
            Console.WriteLine("Charts proof: no ship art here; the probe sheet is skipped.");
            return;
        }
        // Falls back to the starter when the light carrier is missing.
        var carrier = ships.Named("sol_12_light_carrier") ?? ships.Starter;
        ShipModel? parent = carrier == null ? null : ships.ModelNow(renderer, carrier);
        var wear = CraftModels.Pick(ships, CraftCatalog.ThroatProbe, "sol");
        ShipModel? drone = wear == null ? null : ships.ModelNow(renderer, wear);
        if (parent == null || drone == null)
        {
            Console.WriteLine("Charts proof: no carrier or drone model; the probe sheet is skipped.");
            return;
        }
        float scale = CraftModels.Scale(CraftCatalog.ThroatProbe, drone);
        Console.WriteLine($"Charts proof: carrier {carrier!.Name} {parent.Length:0.0} m, " +
            $"probe wears {wear!.Name} ({drone.Length:0.0} m model) drawn at {drone.Length * scale:0.0} m");

        // One flight on a fixed bearing keeping the zoom story readable:
        // the carrier off to the left, the probe going right up its axis.
        var lhs = new Vec2(-parent.Length * 0.5 - 20, 0);
        // The launch point sits 4 m past the carrier's half length. For a 100 m carrier: centre
        // -70, launch -16, mouth 44, a 60 m flight.
        var rhs = lhs + new Vec2(parent.Length * 0.5 + 4, 0);
        var bore = rhs + new Vec2(60, 0);
        var axis = -Math.PI / 2; // the deck axis, pointing up screen
        var stations = new[]
        {
            ("Launch: the probe vents out of the bay", 0.02),
            ("In flight: the sensor glow, seen by everyone in the sector", 0.40),
            ("Closing on the mouth", 0.82),
            ("The mouth takes it: the reading goes to the launcher and party only", 1.00),
        };
        // Two cells per row, rounded up. Four stations make two rows.
        int half = (stations.Length + 1) / 2;
        var sheet = new byte[CellW * 2 * half * CellH * 4];
        var ui = new UiContext();
        var visuals = new ShipVisuals();
        for (int i = 0; i < stations.Length; i++)
        {
            var (caption, t) = stations[i];
            renderer.Resize(CellW, CellH);
            var detail = new DetailFx();
            var flight = bore - rhs;
            var probePos = rhs + flight * t;
            // A quarter of the flight per second, used only in the caption. 60 m gives 15 m/s.
            var probeVel = flight * 0.25;
            // Only the first station shows the bay puff.
            if (t < 0.1) // the launch puff where the bay swallows it
            {
                detail.Launch(rhs, new Vec2(0, 0), new Vec2(1, 0), 1f);
                // Eight steps give the puff time to spread before drawing.
                for (int k = 0; k < 8; k++) detail.Update(1f / 60);
            }
            var center = new Vec2((rhs.X + bore.X) * 0.5, (rhs.Y + bore.Y) * 0.5)
                - new Vec2(4 /* nudge off dead centre, like the taxi frames */, 0);
            // Far enough back to keep both of them whole in frame for the
            // whole story.
            double dist = (bore - rhs).Length * 1.3;
            // 31 frames advance the clock from 1.0 to 1.5 so glows settle. Only the last frame
            // survives to the readback.
            for (int frame = 0; frame <= 30; frame++)
            {
                double world = 1.0 + frame / 60.0;
                var camera = new SpaceCamera(new System.Numerics.Vector3(
                        (float)center.X, 0, (float)(-center.Y)), dist, CellW, CellH);
                var constants = camera.Frame(world);
                constants.Star = default;
                renderer.BeginFrame(in constants);
                visuals.Draw(renderer, parent, 7, lhs, axis, 0, false, world, 0);
                if (t < 1.0) visuals.Draw(renderer, drone, 1001, probePos, axis, 0, true,
                    world, 0, scale: scale);
                renderer.BeginEffects();
                // At t = 1 the drone is no longer drawn, and the swallow effect marks the mouth
                // instead.
                if (t < 1.0) CombatEffects.ProbeGlow(renderer.Fx, probePos, world);
                else CombatEffects.Swallowed(renderer.Fx,
                    new System.Numerics.Vector3((float)bore.X, 2f, (float)(-bore.Y)), 0.3f);
                detail.DrawAdditive(renderer.Fx);
                renderer.EndFrame();
            }
            // Captions are drawn over the last scene frame before it is read back.
            ui.BeginFrame(CellW, CellH, 1f);
            ui.Draw.Text(small, 10f, 8f, caption, Theme.Text);
            ui.Draw.Text(small, 10f, 8f + small.LineHeight,
                t < 1.0 ? $"t = {t:0.00} of the flight  ·  {probeVel.Length:0} m/s on a fixed line"
                        : "the probe leaves the world here", Theme.TextDim);
            uiRenderer.Render(ui.Draw, CellW, CellH);
            var (w, h, pixels) = renderer.ReadBackBuffer();
            renderer.Present();
            int col = i % 2, row = i / 2;
            for (int y = 0; y < Math.Min(h, CellH); y++)
                Buffer.BlockCopy(pixels, y * w * 4, sheet,
                    ((row * CellH + y) * 2 * CellW + col * CellW) * 4, Math.Min(w, CellW) * 4);
        }
        // Alpha is forced opaque before writing.
        for (int i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        PngWriter.WriteRgba(path, CellW * 2, half * CellH, sheet);
        Console.WriteLine("Charts proof: probe sheet saved to " + path);
    }

    private static void Map(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont small, string path)
    {
        // One wide image: an unauthored aurora nebula drawn without and
        // with its charted edge, and a storm's charted reach beside it.
        int W = 1920, H = 460;
        renderer.Resize(W, H);
        // First throws unless the first 600 systems hold an unauthored, unshrouded filament
        // nebula.
        var (system, field) = Galaxy.Launch.Systems.Take(600)
            .SelectMany(s => s.Fields.Select(f => (s, f)))
            .First(x => x.f.Kind == FieldKind.Nebula && x.f.Variant is { Authored: false, Shroud: ShroudForm.None }
                && x.f.Variant.ShapeClass == NebulaShapeClass.Filament);
        // A storm field for the third cell.
        var storm = Galaxy.Launch.Systems.Take(600).SelectMany(s => s.Fields)
            .FirstOrDefault(f => f.Kind == FieldKind.IonStorm);
        var ui = new UiContext();
        int sourceRank(string id) => id == "survey.anomaly" ? 2 : 0;
        for (int frame = 0; frame < 2; frame++) // overlay in its own pass, as the live HUD paints it
        {
            var camera = new SpaceCamera(System.Numerics.Vector3.Zero, 2600, W, H);
            var constants = camera.Frame(0.4);
            constants.Star = default;
            renderer.BeginFrame(in constants);
            renderer.EndFrame();
            ui.BeginFrame(W, H, 1f);
            ui.Draw.Rect(new UiRect(0, 0, W, H), Theme.Backing(255));
            ui.Label(title, 20, 10, Loc.T("Sector charts on the sector map: what a charted edge adds"), Theme.Text);
            for (int i = 0; i < 3; i++)
            {
                // Cells sit 640 px apart and 620 px wide, so three span 10 to 1910 of the 1920 px
                // width.
                var cell = new UiRect(10 + i * 640, 56, 620, 390);
                ui.Draw.Rect(cell, MapPalette.CardBack.WithAlpha(0.9f));
                ui.Draw.Border(cell, 1, Theme.Accent.WithAlpha(0.4f));
                ui.Draw.PushClip(cell);
                var c = new System.Numerics.Vector2(cell.X + cell.W / 2, cell.Y + cell.H / 2 + 10);
                var f = i < 2 || storm == null ? field : storm;
                // The variant's shape bound is preferred, falling back to the field radius.
                double bound = f.Variant?.Shape.Bound ?? f.Radius;
                // The bound fills 42% of the smaller side. A 390 px side gives about 163.8 px per
                // bound.
                double ppm = Math.Min(cell.W, cell.H) * 0.42 / bound;
                // Y is flipped so map north is up.
                System.Numerics.Vector2 ToCell(Vec2 p) => new(c.X + (float)((p.X - f.Centre.X) * ppm), c.Y - (float)((p.Y - f.Centre.Y) * ppm));
                string caption;
                if (i < 2)
                {
                    SectorMap.DrawNebula(ui.Draw, small, field, field.Variant, system, sourceRank,
                        NebulaFamilies.Name(field.Variant!.Family), ToCell, ppm, 1f, 1f);
                    if (i == 1) SectorMap.DrawChartedEdge(ui.Draw, field, system, ToCell, 1f, 1);
                    caption = i == 0 ? "A stranger's map: only the gas"
                        : "Read from a sector chart: the charted edge (amber)";
                }
                else
                {
                    ui.Draw.Ring(ToCell(f.Centre), (float)(f.Radius * ppm), 1.4f, Theme.Rgba(110, 160, 255, 255).WithAlpha(0.6f));
                    SectorMap.DrawChartedEdge(ui.Draw, f, Galaxy.Launch.Find(0), ToCell, 1f, 1);
                    caption = "A storm's charted reach";
                }
                ui.Draw.PopClip();
                ui.Draw.Text(small, cell.X + 10, cell.Y + 8, caption, Theme.TextDim);
            }
            uiRenderer.Render(ui.Draw, W, H);
        }
        var (w, h, pixels) = renderer.ReadBackBuffer();
        renderer.Present();
        // Alpha is forced opaque before writing.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        PngWriter.WriteRgba(path, w, h, pixels);
        Console.WriteLine($"Charts proof: sector map sheet saved to {path} ({system.Name}, {field.Phenomenon})");
    }
}
