/*
 * Renders nebula test scenes, either to screenshots or to GPU timings. Cloud and Zoned build one
 * synthetic system per family that holds a single nebula field. Shrouded takes a populated
 * generated system and gives it a searched id that rolls a requested shroud form and family. Run
 * draws each scene through Frame at several camera framings, saves a PNG per shot and tiles each
 * set into a sheet with a text legend. Bench draws the same kinds of scenes repeatedly with GPU
 * timing on and reports medians against an empty-zone baseline. Both set scene state such as
 * SimTick at the start and put it back at the end.
 */
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// <c>--nebula-gallery</c> and <c>--nebula-bench</c>. The gallery screenshots every form of
/// every family; the bench measures what the clouds cost.
///
/// Both run over one synthetic system per family, each holding one field, with the same
/// camera, the same passes and nothing else on screen.
/// </summary>
internal static class NebulaGallery
{
    /// <summary>A cloud for one shaped class and one family, placed in a synthetic sector.</summary>
    private static (SpaceField Field, NebulaVariant Variant) Cloud(NebulaFamily family, int index)
    {
        // The index picks the shape class in a cycle of four; for example, index 5 gives 5 % 4 =
        // 1, which is Elongated.
        var wanted = new[] { NebulaShapeClass.Filament, NebulaShapeClass.Elongated, NebulaShapeClass.Lobed, NebulaShapeClass.Round }[index % 4];
        // Launch system 5 is only a template: each probe copies it with its Id replaced by the
        // seed and SectorRadius set to 60,000.
        var sector = Galaxy.Launch.Systems[5];
        NebulaVariant variant = null;
        // Seeds start at 100 + index * 7, so index 2 starts at 114. The loop stops at the first
        // probe that matches, or at seed 4000.
        for (uint seed = (uint)(100 + index * 7); variant is null && seed < 4000; seed++)
        {
            var probe = NebulaVariants.Of(sector with { Id = seed, SectorRadius = 60_000 }, "glowing_nebula");
            // A probe is accepted only if it has the wanted class and a bound above 6,500, so
            // every gallery cloud is large.
            if (probe.ShapeClass == wanted && probe.Shape.Bound > 6500) variant = probe;
        }
        // Only the shape and its class come from the probe. The family, the fixed numeric settings
        // and a per-index value of index * 7919 are set here, so families differ in look but not
        // in setup.
        var spaced = new NebulaVariant(family, 0.8, 0.4, System.Array.Empty<(NebulaFamily, double)>(), variant.Shape, variant.ShapeClass, (ulong)index * 7919, false);
        // The field is centred at (16,000, 3,000) and its radius equals the shape bound. The same
        // variant goes into both the field and the returned tuple.
        return (new SpaceField(Shrouds.ClassOf(family), FieldKind.Nebula, new Vec2(16_000, 3_000),
            spaced.Shape.Bound, (uint)(7 + index)) { Edge = 1_200, Variant = spaced }, spaced);
    }

    /// <summary>
    /// The phenomena list holds the distinct phenomena of the zones. An empty zone list gives an
    /// empty system, which the bench uses as its baseline.
    /// </summary>
    private static SceneSystem Zoned(uint id, string name, IReadOnlyList<SpaceField> zones) =>
        new(id, name, StarClass.K, zones.Select(z => z.Phenomenon).Distinct().ToArray(),
            new Dictionary<uint, SystemBody>(), System.Array.Empty<PhenomenonSite>(), Archetype.Frontier, 1.0, "") { Zones = zones };

    /// <summary>A generated system guaranteed to roll the form and family asked for.</summary>
    private static StarSystem Shrouded(ShroudForm form, NebulaFamily family)
    {
        // A populated system, so the open sky sample carries some stars and the gallery
        // shows the thinning rather than a bare backdrop.
        var galaxy = Galaxy.Launch;
        StarSystem populated = null;
        // This scans the ids after the launch list up to WebCount through Find. It keeps the first
        // eligible system that has at least four bodies, a radius of at least 27,000 and no
        // phenomena.
        for (int i = galaxy.Systems.Count; i < galaxy.WebCount && populated is null; i++)
        {
            var candidate = galaxy.Find((uint)i);
            if (candidate is not null && Shrouds.Eligible(candidate) && candidate.Bodies.Count >= 4
                && candidate.SectorRadius >= 27_000 && candidate.Phenomena.Count == 0) populated = candidate;
        }
        // This is a brute-force search over ids from 60,000,000 up to 60,899,999. It keeps the
        // first id whose rolled form and family both match.
        for (uint id = 60_000_000; id < 60_900_000; id++)
        {
            if (Shrouds.Roll(id) != form || Shrouds.FamilyOf(id, form) != family) continue;
            var s = populated;
            // Everything except the id is copied from the populated system, so only the
            // roll-driven shroud content changes.
            return new StarSystem(id, s.Name, s.MapPosition, s.Star, s.Archetype, s.SectorRadius, s.StarKeepOut,
                s.CoreDepth, s.Security, s.Faction, s.Bodies, s.Belts, s.Phenomena, s.Signature, false);
        }
        // Returned when no id in the range matches; both callers skip that family.
        return null;
    }

    /// <summary>
    /// The world draws before BeginEffects and the effects after it. This does not present; Bench
    /// calls Present itself after each frame.
    /// </summary>
    private static void Frame(Renderer renderer, WorldScene scene, SpaceCamera camera, IReadOnlyList<Body> bodies, double time)
    {
        renderer.BeginFrame(camera.Frame(time));
        scene.Draw(renderer, camera, bodies, time);
        renderer.BeginEffects();
        scene.DrawEffects(renderer, time, overlay: false, bodies: bodies);
        renderer.EndFrame();
    }

    /// <summary>Screenshots every form, family and scale into <paramref name="folder"/>.</summary>
    public static void Run(Renderer renderer, WorldScene scene, string folder, string only)
    {
        Directory.CreateDirectory(folder);
        scene.SyncSky = true;
        scene.Stations.Synchronous = true;   // the gallery screenshots, it never measures
        // A null value means every set is wanted. Entries are trimmed and empties dropped, so "
        // wide , mid" gives wide and mid, while an empty string gives no entries and so no shots.
        var wanted = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        const int warm = 30;
        // This starts the simulation 30 seconds in, matching the time of 30 passed to every Frame.
        scene.SimTick = SimConstants.SimulationTickHz * warm;
        var sets = new Dictionary<string, List<(string Name, string Path)>>();

        bool Wanted(string set) => wanted is null || wanted.Contains(set);
        void Shot(string set, string name, SceneSystem system, IReadOnlyList<Body> bodies, Vec2 focus, double width)
        {
            if (!Wanted(set)) return;
            scene.SetSystem(renderer, system);
            // The camera maps the 2D point (X, Y) to the 3D point (X, 0, -Y). Width is the span of
            // the world shown across the screen.
            var camera = new SpaceCamera(new System.Numerics.Vector3((float)focus.X, 0f, (float)-focus.Y), width, renderer.Width, renderer.Height);
            Frame(renderer, scene, camera, bodies, 30);
            var path = Path.Combine(folder, set + "_" + name + ".png");
            ScreenCapture.SaveOpaque(renderer, path);
            (sets.TryGetValue(set, out var list) ? list : sets[set] = new()).Add((name, path));
        }

        int i = 0;
        foreach (var family in Enum.GetValues<NebulaFamily>())
        {
            var (field, variant) = Cloud(family, i++);
            // Ids are 90 plus the family value, so each family gets its own system.
            var system = Zoned(90u + (byte)family, "nebula", new[] { field });
            var set = NebulaFamilies.Name(family);
            // The framings go from the whole cloud at 2.6 times its bound, through a fixed 5,200
            // just off the core and a 260 flight zoom near the core, to a fixed 42,000 view of the
            // sector.
            Shot("wide", set, system, System.Array.Empty<Body>(), field.Centre, variant.Shape.Bound * 2.6);
            Shot("mid", set, system, System.Array.Empty<Body>(), field.Centre + new Vec2(variant.Shape.CoreRadius * 0.55, 0), 5_200);
            Shot("flight", set, system, System.Array.Empty<Body>(), field.Centre + new Vec2(variant.Shape.CoreRadius * 0.3, variant.Shape.CoreRadius * 0.15), 260);
            Shot("sector", set, system, System.Array.Empty<Body>(), new Vec2(8_000, 1_500), 42_000);
        }

        // A shroud, so its sky plate and the faint sky behind it are both on screen.
        foreach (var family in new[] { NebulaFamily.Ember, NebulaFamily.Static, NebulaFamily.Ink, NebulaFamily.Pale })
        {
            var system = Shrouded(ShroudForm.Full, family);
            if (system is null) continue;
            // Although the system was rolled as Full, the shot centres on its Core field; a system
            // without one is skipped.
            var field = system.Fields.FirstOrDefault(f => f.Variant?.Shroud == ShroudForm.Core);
            if (field is null) continue;
            var scenic = SceneSystem.From(system);
            var shown = system.SimBodies().ToArray();
            var set = NebulaFamilies.Name(family);
            if (Wanted("shroud"))
            {
                var pick = scene.SkyPickFor(scenic);
                // This logs which sky was picked and where its art was found, with "nowhere" when
                // there is no path.
                if (pick is not null) Console.WriteLine($"shroud {set}: sky A {pick.A} (plate gain {pick.PlateGain:0.00}) from {(pick.A is not null ? GameArt.Find("sky", pick.A, GameArt.AssetRoot, scene.RepoRoot)?.Path ?? "nowhere" : "nowhere")}; repo root {scene.RepoRoot ?? "none"}");
            }
            // The open shot is centred on the sector origin at 1.6 times the sector radius, so the
            // sky plate and the sky beyond it both show.
            Shot("shroud", set + "_open", scenic, shown, new Vec2(0, 0), system.SectorRadius * 1.6);
            Shot("shroud", set + "_core", scenic, shown,
                field.Centre + new Vec2(field.Radius * 1.4, 0), field.Radius * 4.5);
            Shot("shroud", set + "_flight", scenic, shown,
                new Vec2(system.SectorRadius * 0.45, 2_000), 260);
        }

        // A bank, which has no ring arrangement of its own.
        foreach (var family in new[] { NebulaFamily.Reflection, NebulaFamily.Ember, NebulaFamily.Dust, NebulaFamily.Pale })
        {
            var system = Shrouded(ShroudForm.Bank, family);
            if (system is null) continue;
            var field = system.Fields.FirstOrDefault(f => f.Variant?.Shroud == ShroudForm.Bank);
            if (field is null) continue;
            // The focus is halfway between the sector origin and the bank's centre.
            Shot("bank", NebulaFamilies.Name(family), SceneSystem.From(system), system.SimBodies().ToArray(), new Vec2(field.Centre.X * 0.5, field.Centre.Y * 0.5), system.SectorRadius * 1.9);
        }

        // A frame per set, so the whole gallery is one image that can be read at a glance.
        foreach (var (set, shots) in sets) Sheet(Path.Combine(folder, $"_sheet_{set}.png"), shots);

        // The plates, drawn whole, with a black stage round them.
        if (Wanted("plates"))
        {
            var plates = new List<(string Name, string Path)>();
            // Plates missing on disk are skipped, and no sheet is written when none is found.
            foreach (var stem in new[] { "sky_shroud_ink", "sky_shroud_fog", "sky_shroud_veil", "sky_shroud_lanes" })
            {
                var found = WorldScene.FindLocalArt(scene.RepoRoot, stem);
                if (found is not null) plates.Add((stem, found));
            }
            if (plates.Count > 0) Sheet(Path.Combine(folder, "_sheet_plates.png"), plates);
        }

        // This resets SimTick and goes back to Sol so the scene is left as a normal run expects.
        scene.SimTick = 0;
        scene.SetSystem(renderer, SceneSystem.Sol);
        Console.WriteLine($"Nebula gallery saved in {folder}");
    }

    private static void Sheet(string path, List<(string Name, string Path)> shots)
    {
        const int cell = 800, rows = 450;
        // There are two columns of 800 by 450 cells and the rows round up; for example, 5 shots
        // give 3 rows, so the sheet is 1600 by 1350.
        int cols = 2, w = cell * cols, h = rows * ((shots.Count + cols - 1) / cols);
        var pixels = new byte[w * h * 4];
        // Every alpha byte is set to 255 first, so an empty last cell stays opaque black.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        var legend = new System.Text.StringBuilder();
        for (int n = 0; n < shots.Count; n++)
        {
            var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(shots[n].Path), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            int ox = (n % cols) * cell, oy = (n / cols) * rows;
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cell; x++)
                {
                    // Each pixel is a nearest sample; for example, x = 400 in a 1920-wide source
                    // reads sx = 400 * 1920 / 800 = 960.
                    int sx = x * image.Width / cell, sy = y * image.Height / rows;
                    int s = (sy * image.Width + sx) * 4, d = ((oy + y) * w + ox + x) * 4;
                    // Only red, green and blue are copied, so the alpha stays 255 from the fill
                    // above.
                    pixels[d] = image.Data[s]; pixels[d + 1] = image.Data[s + 1]; pixels[d + 2] = image.Data[s + 2];
                }
            // Rows and columns are numbered from 1 to match how the sheet is read.
            legend.AppendLine($"row {n / cols + 1} col {n % cols + 1}: {shots[n].Name}");
        }
        So.Client.Gfx.PngWriter.WriteRgba(path, w, h, pixels);
        // The legend is written next to the sheet with the same name and a .txt extension.
        File.WriteAllText(Path.ChangeExtension(path, ".txt"), legend.ToString());
    }

    // --- the cost bench -------------------------------------------------------------

    private static double Median(List<double> v) { v.Sort(); return v.Count == 0 ? double.NaN : v[v.Count / 2]; }

    /// <summary>
    /// <c>--nebula-bench</c>. Every cloud, in two situations: from outside the cloud, the
    /// whole patch on screen at once, and up in its dense middle with the sun shown. The
    /// zones pass is timed alone and the whole frame beside it.
    /// </summary>
    public static void Bench(Renderer renderer, WorldScene scene, string output)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        scene.SyncSky = true;
        scene.ShowStar = true;
        // With VSync off, Present is not held to the display rate, and GpuTiming fills the
        // per-pass timings that BenchShot reads.
        renderer.VSync = false;
        renderer.GpuTiming = true;
        scene.SimTick = 900;

        var report = new System.Text.StringBuilder();
        report.AppendLine($"Nebula GPU cost at {renderer.Width}x{renderer.Height}, adapter {renderer.AdapterSummary()}");
        report.AppendLine("Median of 60 frames after 12 warm-up frames; zones = the zone pass alone, frame = BeginFrame to Present.");
        report.AppendLine();
        // The same frame with no zone at all, measured first so every nebula line below it is
        // a difference.
        var (baseZones, baseFrame) = BenchShot(Zoned(4_000, "bench", System.Array.Empty<SpaceField>()), System.Array.Empty<Body>(),
            new Vec2(16_000, 3_000), 260, renderer, scene);
        // The baseline line compares against itself, so its difference is zero.
        Line("no nebula", (baseZones, baseFrame), baseZones, ref report);

        int i = 0;
        foreach (var family in Enum.GetValues<NebulaFamily>())
        {
            var (field, variant) = Cloud(family, i++);
            // Ids start at 4,001 so none of them clashes with the baseline's 4,000.
            var system = Zoned(4_001u + (byte)family, "bench", new[] { field });
            var name = NebulaFamilies.Name(family);
            Line(name + " inside, flight zoom", BenchShot(system, System.Array.Empty<Body>(),
                field.Centre + new Vec2(variant.Shape.CoreRadius * 0.3, 0), 260, renderer, scene), baseZones, ref report);
            Line(name + " outside, the whole cloud", BenchShot(system, System.Array.Empty<Body>(),
                field.Centre, variant.Shape.Bound * 2.2, renderer, scene), baseZones, ref report);
        }

        // A shrouded system, timed on the same frames the gallery screenshots use.
        foreach (var family in new[] { NebulaFamily.Ember, NebulaFamily.Ink })
        {
            var system = Shrouded(ShroudForm.Full, family);
            if (system is null) continue;
            var field = system.Fields.FirstOrDefault(f => f.Variant?.Shroud == ShroudForm.Core);
            if (field is null) continue;
            var scenic = SceneSystem.From(system);
            var shown = system.SimBodies().ToArray();
            var label = "shroud " + NebulaFamilies.Name(family);
            Line(label + " open, flight zoom", BenchShot(scenic, shown, new Vec2(system.SectorRadius * 0.45, 2_000), 260, renderer, scene), baseZones, ref report);
            Line(label + " in a core, flight zoom", BenchShot(scenic, shown, field.Centre, 260, renderer, scene), baseZones, ref report);
            Line(label + " the whole sector", BenchShot(scenic, shown, Vec2.Zero, system.SectorRadius * 1.6, renderer, scene), baseZones, ref report);
        }

        scene.SimTick = 0;
        File.WriteAllText(output, report.ToString());
        Console.Write(report.ToString());
    }

    /// <summary>Times one shot; camera width decides whether the cloud fills the screen.</summary>
    private static (double Zones, double Frame) BenchShot(SceneSystem system, IReadOnlyList<Body> bodies,
        Vec2 focus, double width, Renderer renderer, WorldScene scene)
    {
        scene.SetSystem(renderer, system);
        var camera = new SpaceCamera(new System.Numerics.Vector3((float)focus.X, 0f, (float)-focus.Y), width, renderer.Width, renderer.Height);
        var zones = new List<double>();
        var frames = new List<double>();
        // There are 72 frames and the first 12 are warm-up, so at most 60 samples are kept.
        for (int frame = 0; frame < 72; frame++)
        {
            Frame(renderer, scene, camera, bodies, 30);
            renderer.Present();
            if (frame < 12) continue;
            // When no pass is named "zones", this returns a default entry whose Name is null, and
            // the frame is skipped.
            var timing = renderer.LastGpuPasses.FirstOrDefault(p => p.Name == "zones");
            // Skipped frames shrink the sample, and if every frame is skipped both medians are
            // NaN.
            if (timing.Name is null || double.IsNaN(renderer.LastGpuMs)) continue;
            zones.Add(timing.Ms); frames.Add(renderer.LastGpuMs);
        }
        return (Median(zones), Median(frames));
    }

    /// <summary>
    /// The name is padded left to 44 characters and each time is printed with three decimals, so
    /// the report lines up in columns.
    /// </summary>
    private static void Line(string name, (double Zones, double Frame) m, double baseZones, ref System.Text.StringBuilder sb)
        => sb.AppendLine($"{name,-44} zones {m.Zones,7:0.000} ms   (+{m.Zones - baseZones,7:0.000})   frame {m.Frame,7:0.000} ms");
}
