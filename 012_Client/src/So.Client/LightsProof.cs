using System.Numerics;
using So.Client.Gfx;
using So.Client.Mining;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Net;
using So.UI;

namespace So.Client;

/// <summary>
/// Lights, seen whole. Renders a grid of cells in a dark site and writes them to one PNG:
/// a basic beam on a wreck, a long one reaching a station, a floodlight on rocks, the
/// coloured beams, the 360 light, a light drone, and the same wreck with no light at all.
/// It then times frames with more and more ships carrying beams.
/// </summary>
internal static class LightsProof
{
    /// <summary>
    /// Returns 0 on every path, even when there is no ship art. outDir is created before that
    /// check, so it exists even when nothing is written.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont small, ShipCatalogue ships,
        FitModels fits, StationVisuals stations, string shaderDir, string repoRoot, string outDir)
    {
        Directory.CreateDirectory(outDir);
        if (!ships.Available) { Console.WriteLine("Lights proof: no ship art here; nothing to render."); return 0; }

        // Waits on the asteroid library before the asteroid renderer is built and any rock cell is
        // drawn.
        AsteroidLibrary.WaitAll();
        using var asteroids = new AsteroidRenderer(renderer, shaderDir, repoRoot);

        // Each cell: what is lit, where the camera is, and which lamp hull carries the beam.
        Cell[] cells =
        {
            new("Sol basic beam on a dark wreck", Scene.Wreck, LightPeopleCode.Everyone, 800, 30, "sol_10_frigate"),
            new("Sol long beam on a station", Scene.Station, LightPeopleCode.Everyone, 2600, 12, "sol_10_frigate"),
            new("Sol floodlight on rocks", Scene.Rocks, LightPeopleCode.Everyone, 1300, 80, "sol_10_frigate"),
            new("Calcine beam (red) on the wreck", Scene.Wreck, LightPeopleCode.Calcine, 800, 30, "ai_52_verge_gunship"),
            new("Ossari beam (amber-gold) on the wreck", Scene.Wreck, LightPeopleCode.Ossari, 800, 30, "organic_07_medium"),
            new("Sol 360 light (ring)", Scene.Wreck, LightPeopleCode.Everyone, 1000, 360, "sol_10_frigate"),
            new("Light drone burning in a dark site", Scene.Drone, LightPeopleCode.Everyone, 0, 0, "sol_10_frigate"),
            new("The same dark wreck, no light", Scene.Dark, LightPeopleCode.Everyone, 0, 0, "sol_10_frigate"),
        };
        // Timing-only runs skip the atlas, so they pass a fresh ShipVisuals. The full run hands
        // Timing the one the cells used.
        if (Environment.GetEnvironmentVariable("SO_LIGHTS_TIMING_ONLY") == "1")
        {
            Timing(renderer, ships, fits, new ShipVisuals(), outDir);
            return 0;
        }
        const int cellW = 560, cellH = 340;
        // Rows round up: 8 cells over 4 columns give (8 + 3) / 4 = 2 rows, and a ninth cell would
        // add a third.
        int cols = 4, rows = (cells.Length + cols - 1) / cols;
        // RGBA at 4 bytes a pixel: 4 × 560 × 2 × 340 × 4 = 6,092,800 bytes for the 8 cells.
        var atlas = new byte[cols * cellW * rows * cellH * 4];

        var ui = new UiContext();
        var visuals = new ShipVisuals();
        var fx = new LightFx();
        var drones = new DroneLights();
        var lamp = Model(renderer, ships, fits, "sol_18_hauler"); // the hull that stands in for the wreck

        // A station for the long beam to reach.
        CatalogueShip? postC = stations.ByName("station_sol_lamp_post");
        ShipModel? post = postC != null ? stations.ModelNow(renderer, postC) : null;

        for (int i = 0; i < cells.Length; i++)
        {
            Cell cell = cells[i];
            // Resized every cell so the readback below comes back one cell in size.
            renderer.Resize(cellW, cellH);
            ShipModel? diver = Model(renderer, ships, fits, cell.LampHull);

            // Where the lamp ship sits, and where the camera looks.
            Vec2 cam = new(-190, 0), aim = new(-80, 0);
            double dist = 340;
            // Minus 90 degrees is the heading the diver is drawn at (-π/2), so the beam leaves
            // along the hull.
            int camHeading = FixedAngle.FromDegrees(-90);
            var beams = new Dictionary<uint, LightBeam>();   // keyed by ship; 1 is the diver here
            // Beam stops are (id, centre, half size). Every prop here uses id 0, which leaves 1
            // for the diver.
            var used = new List<(uint Id, Vec2 At, double Half)>();

            // These run in order, so the 360 cell, a Wreck scene, takes its closer camera from the
            // last line.
            if (cell.Scene == Scene.Station) { cam = new(-520, 0); aim = new(-240, 0); dist = 760; } // a wide shot of the station
            if (cell.Scene == Scene.Rocks) { cam = new(-170, 0); aim = new(0, 0); dist = 460; }
            if (cell.Scene == Scene.Drone) { aim = new(0, 0); dist = 340; }
            if (cell.Cone >= 360) { cam = new(-70, 0); aim = new(-20, 0); dist = 300; }
            // Range 0 marks a cell with no beam at all: the drone cell and the dark cell.
            if (cell.Range > 0)
            {
                beams[1] = new LightBeam { ShipId = 1, On = true, Aim = camHeading, RangeM = cell.Range,
                                           ConeDeg = cell.Cone, People = cell.People };
            }

            // A rock field for the lit asteroid cell.
            AsteroidView[] field = cell.Scene == Scene.Rocks ? new[]
            {
                new AsteroidView(900, new Vec2(10, -30), 34, OreType.CarbonRock, 300, 300, true, true, -1, -1, 0),
                new AsteroidView(901, new Vec2(70, 45), 26, OreType.Iridium, 200, 200, true, true, -1, -1, 0),
                new AsteroidView(902, new Vec2(150, -10), 40, OreType.RareEarth, 400, 400, true, true, -1, -1, 0),
                new AsteroidView(903, new Vec2(-30, 60), 18, OreType.Platinum, 80, 80, true, true, -1, -1, 0),
            } : Array.Empty<AsteroidView>();

            // The props the beam stops at: the station's hull, the wreck, the rocks.
            if (cell.Scene == Scene.Station && post != null)
                used.Add((0, Vec2.Zero, Math.Max(post.Length, post.Width) * 0.35));
            // Drone and Dark draw the same wreck at the origin, so the dark cell matches the first
            // cell but unlit.
            bool groundLit = cell.Scene is Scene.Wreck or Scene.Drone or Scene.Dark;
            if (groundLit && lamp != null) used.Add((0, Vec2.Zero, lamp.Length * 0.5));
            foreach (AsteroidView a in field) used.Add((0, a.Position, a.Radius));

            // Cleared every cell so the drone of one cell never burns in the next, which is the
            // dark one.
            drones.Clear();
            if (cell.Scene == Scene.Drone) drones.Add(new Vec2(-45, 12), -38, 120);

            // One fixed time of day for every cell, so cells differ only in their lights.
            const double tod = 2.0;
            for (int pass = 0; pass < 2; pass++) // two frames: the first draws only the effects pass, the second the scene
            {
                // The beams first: they fill the spot lights the frame is lit by.
                fx.Draw(renderer, beams, 0, cam, id => id == 1 ? cam : null, used, tod);
                // The drone's lights are taken at the same point it was added at.
                ReadOnlySpan<SpotLight> beamsLit = drones.Lights(tod, new Vec2(-45, 12));
                // Only the drone cell is lit by the drone; every other cell is lit by the beams'
                // spots.
                renderer.SetLights(cell.Scene == Scene.Drone ? beamsLit : fx.Spots);

                // The sim's Y runs along world -Z.
                var target = new Vector3((float)aim.X, 0, (float)-aim.Y);
                var camera = new SpaceCamera(target, dist, cellW, cellH, 55, false, 0);
                FrameConstants frame = camera.Frame(tod);
                // A dark site: no sun, no star, and the ambient cut low so the beams do the lighting.
                frame = frame with { LightDir = frame.LightDir with { W = 0 }, Ambient = frame.Ambient * 0.12f, Star = default };
                renderer.BeginFrame(frame);

                // The first pass ends after an empty effects stage; only the second pass is read
                // back.
                if (pass == 0)
                {
                    renderer.BeginEffects();
                    renderer.EndFrame();
                    continue;
                }

                if (cell.Scene == Scene.Station && post != null)
                    stations.DrawModel(renderer, post, StationVisuals.Placement(post, Vec2.Zero,
                        new Vec2(-0.7, -0.45)), 1, light: 1f);
                else if (groundLit && lamp != null)
                    visuals.Draw(renderer, lamp, 7, new Vec2(0, 0), 0.55, 0, 0f, tod, 1.0 / 60,
                        mark: default, lights: default,
                        markings: null);
                if (cell.Scene == Scene.Rocks)
                    asteroids.DrawRocks(renderer, field, new Vec2(0, 0), new Vector2(cellW, cellH), 0, tod);
                if (cell.Range > 0 && diver != null)
                    visuals.Draw(renderer, diver, 1, cam, -Math.PI / 2, 0, 0f, tod, 1.0 / 60,
                        mark: default, lights: default,
                        markings: null);

                renderer.BeginEffects();
                // The beams are drawn again inside the effects stage. The call above only filled
                // the spots before SetLights.
                fx.Draw(renderer, beams, 0, cam, id => id == 1 ? cam : null, used, tod);
                if (cell.Scene == Scene.Drone) drones.Draw(renderer, tod);
                renderer.EndFrame();
            }

            // Each cell's title, its own little UI frame.
            ui.BeginFrame(cellW, cellH, 1, new Vector2(-1000, -1000), false);
            // The pointer was placed at (-1000, -1000), so nothing in this title frame shows
            // hover.
            ui.Draw.Text(small, 10, 8, cell.Title, Theme.Text);
            uiRenderer.Render(ui.Draw, cellW, cellH);
            (int width, int height, byte[] pixels) = renderer.ReadBackBuffer();
            renderer.Present();
            // Cells fill row by row, so cell 5 lands at column 1, row 1.
            int col = i % cols, row = i / cols;
            // Copies at most one cell's width of each row into an atlas cols × cellW pixels wide.
            // For cell 5 at y = 0 it starts at byte (340 × 2240 + 560) × 4.
            for (int y = 0; y < Math.Min(height, cellH); y++)
                Buffer.BlockCopy(pixels, y * width * 4, atlas, ((row * cellH + y) * cols * cellW + col * cellW) * 4, Math.Min(width, cellW) * 4);
        }

        // Every fourth byte from offset 3 is alpha. It is forced to 255 so the PNG is opaque
        // whatever the readback held.
        for (int p = 3; p < atlas.Length; p += 4) atlas[p] = 255; // opaque
        string png = Path.Combine(outDir, "lights_proof.png");
        PngWriter.WriteRgba(png, cols * cellW, rows * cellH, atlas);
        Console.WriteLine($"Lights proof saved to {png}");

        Timing(renderer, ships, fits, visuals, outDir);
        return 0;
    }

    /// <summary>
    /// Times frames with 0, 1, 4, 12 and 24 of 24 ships carrying a beam in a dark site, waiting
    /// on the GPU each frame, and writes the milliseconds a frame to lights_timing.txt.
    /// </summary>
    private static void Timing(Renderer renderer, ShipCatalogue ships, FitModels fits, ShipVisuals visuals,
        string outDir)
    {
        // All five ship counts are timed at this one size.
        renderer.Resize(1280, 720);
        CatalogueShip? pc = ships.ByName("sol_10_frigate");
        ShipModel? diver = pc != null && ships.ModelNow(renderer, pc) is { } pm ? fits.OnHull(pm, HullCatalog.YardFit(pc.Name)) : null;
        // Without the frigate, no timing file is written at all.
        if (diver == null) return;

        var log = new List<string> { "Lights timing (hidden; the adapter the run found): milliseconds a frame, 1280x720, ships in a dark site, GPU waited on." };
        foreach (int n in new[] { 0, 1, 4, 12, 24 })
        {
            var beams = new Dictionary<uint, LightBeam>();
            var places = new Dictionary<uint, Vec2>();
            var fx = new LightFx();
            // All 24 ships are placed for every count and only ids up to n carry a beam, so the
            // load changes only by beams.
            for (uint id = 1; id <= 24; id++)
            {
                // Six columns 110 apart. Id 7 sits at ((1 - 3) × 110, (1 - 2) × 110) = (-220,
                // -110), and with ids 1 to 24, y spans -220 to 220.
                places[id] = new Vec2(((int)(id % 6) - 3) * 110, ((int)(id / 6) - 2) * 110);
                // Headings step 37 degrees per id, every fifth id burns a 360 ring, and People
                // cycles through codes 0, 1 and 2.
                if (id <= n) beams[id] = new LightBeam { ShipId = id, On = true,
                    Aim = FixedAngle.FromDegrees((id * 37) % 360), RangeM = 900,
                    ConeDeg = id % 5 == 0 ? 360 : 40, People = (LightPeopleCode)(byte)(id % 3) };
            }
            int vertices = 0;
            // Started before the 30 frames, so the elapsed time divided by 30 is the mean frame.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int f = 0; f < 30; f++)
            {
                fx.Draw(renderer, beams, 0, Vec2.Zero, id => places.TryGetValue(id, out Vec2 v) ? v : null,
                    Array.Empty<(uint, Vec2, double)>(), 2 + f / 30.0);
                renderer.SetLights(fx.Spots);
                var camera = new SpaceCamera(System.Numerics.Vector3.Zero, 900, 1280, 720, 55, false, 0);
                // Time of day moves by 1/30 each frame, from 2.0 to just under 3.0.
                FrameConstants frame = camera.Frame(2 + f / 30.0);
                renderer.BeginFrame(frame with { Ambient = frame.Ambient * 0.12f });
                foreach ((uint id, Vec2 at) in places)
                    visuals.Draw(renderer, diver, id, at, id * 0.3, 0, 0f, 2.0, 1.0 / 60,
                        mark: default, lights: default, markings: null);
                renderer.BeginEffects();
                fx.Draw(renderer, beams, 0, Vec2.Zero, id => places.TryGetValue(id, out Vec2 v) ? v : null,
                    Array.Empty<(uint, Vec2, double)>(), 2 + f / 30.0);
                // Read after the beams are drawn and before EndFrame, so it counts this frame's
                // effect vertices.
                vertices = renderer.Fx.Count;
                renderer.EndFrame();
                renderer.ReadBackBuffer(); // GPU work completes and reads back; this is the frame's real cost
            }
            // "unplaced" counts beams with no position. With ids 1 to 24 all placed, it reads 0.
            log.Add($"  {n,4} lit of {places.Count} ships ({beams.Count} beams told, {beams.Keys.Count(id => places.TryGetValue(id, out _) == false)} unplaced): {sw.Elapsed.TotalMilliseconds / 30,7:0.00} ms a frame ({fx.Drawn} beams drawn, {renderer.SpotLightsLit} spot lights, {vertices} effect vertices)");
        }
        File.WriteAllLines(Path.Combine(outDir, "lights_timing.txt"), log);
        foreach (string l in log) Console.WriteLine(l);
    }

    /// <summary>
    /// Null when the hull is not in the catalogue or has no model yet; otherwise the model with its
    /// yard fit.
    /// </summary>
    private static ShipModel? Model(Renderer renderer, ShipCatalogue ships, FitModels fits, string hull)
    {
        CatalogueShip? c = ships.ByName(hull);
        return c != null && ships.ModelNow(renderer, c) is { } m ? fits.OnHull(m, HullCatalog.YardFit(c.Name)) : null;
    }

    /// <summary>
    /// Range 0 means no beam. Cone 360 draws the ring light and moves the camera in.
    /// </summary>
    private sealed record Cell(string Title, Scene Scene, LightPeopleCode People, int Range, int Cone, string LampHull);

    private enum Scene
    {
        Wreck,
        Station,
        Rocks,
        Drone,
        Dark,
    }
}
