using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// The environment look, taken apart. EnvCapture composes each look deliberately, one scene at a time: an
/// isolated body, a star, a sky phenomenon, a nebula family, a shrouded system, a strange system. Each is
/// saved as its own PNG, so a look is seen in isolation and not mistaken for the background of something else.
/// </summary>
internal static class EnvCapture
{
    public static void Run(Renderer renderer, WorldScene scene, string folder, string? only = null)
    {
        // Null means no filter at all. Empty pieces are dropped and spaces trimmed, so "planet_,
        // star_" gives two prefixes.
        var prefixes = only?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Directory.CreateDirectory(folder);
        int count = 0;

        // One fixed camera position per subject. Only the width (which is the zoom) and the system change.
        var spot = new Vec2(6000, 6000);
        var roster = new[]
        {
            ("planet_rock", PlanetClass.Rock, 600.0, false), ("planet_desert", PlanetClass.Desert, 700.0, false),
            ("planet_ice", PlanetClass.Ice, 650.0, false), ("planet_ocean", PlanetClass.Ocean, 750.0, false),
            ("planet_gas_giant", PlanetClass.Giant, 1400.0, true), ("planet_ice_giant", PlanetClass.IceGiant, 1200.0, false),
            ("planet_lava", PlanetClass.Lava, 600.0, false),
        };
        uint bodyId = 40;
        foreach (var (name, type, radius, ring) in roster)
        {
            var body = new SystemBody(1, name, BodyKind.Planet, type, spot, radius, false, Rings: ring);
            // Ids count up from 40, one per roster entry, so each planet scene is its own nonzero
            // system.
            var sys = new SceneSystem(bodyId++, name, StarClass.Starless, [],
                new Dictionary<uint, SystemBody> { [1] = body }, [], Archetype.Frontier, 1.0, "");
            var view = ring ? 1.9 : 1.0; // a ringed body is shown wider, so the ring and its shadow are framed
            // The width is 3.6 body radii, widened 1.9 times for a ring. A 600 m rock gets 2160,
            // and the ringed giant gets 1400 × 3.6 × 1.9 = 9576.
            Capture(name, sys, new[] { body.ToBody() }, spot, radius * 3.6 * view);
        }
        // Earth larger than life, from the simulation's own Sol.
        var sol = SceneSystem.Sol;
        var solBodies = Galaxy.Launch.Systems[0].SimBodies().ToArray();
        Capture("planet_earth", sol, solBodies, new Vec2(-700, 6300), 1200, 10);
        // Mars up close, in a Sol of its own.
        var mars = new SystemBody(5, "Mars", BodyKind.Planet, PlanetClass.Desert, spot, 380, false, Rings: false);
        // 1368 is 3.6 times Mars's radius of 380, the same framing the roster uses.
        Capture("sol_mars", new SceneSystem(0, "Sol", StarClass.Starless, [], new Dictionary<uint, SystemBody> { [5] = mars }, [], Archetype.Frontier, 1.0, ""),
            [mars.ToBody()], spot, 1368, 20);
        var empty = new Dictionary<uint, SystemBody>();
        // The Sol star itself.
        Capture("star_g", sol, solBodies, new Vec2(-200, 800), 5200, 10);
        // A flare star.
        var red = new SceneSystem(61, "red", StarClass.M, ["flare_star"], empty, [], Archetype.Frontier, 1.0, "");
        Capture("star_m_flare", red, [], new Vec2(-200, 800), 5200, 5.9);
        // A white dwarf: the collapse remnant, a small hot solid ball.
        var white = new SceneSystem(62, "white", StarClass.WhiteDwarf, [], empty, [], Archetype.Frontier, 1.0, "");
        Capture("star_white_dwarf", white, [], new Vec2(-200, 800), 5200, 10);
        // The sky phenomena: a glowing nebula, an ion storm.
        var sky = new SceneSystem(70, "glow", StarClass.G, ["glowing_nebula"], empty, [], Archetype.Frontier, 1.0, "");
        Capture("sky_emission_nebula", sky, [], new Vec2(9000, -4000), 2600, 20);
        var storm2 = new SceneSystem(71, "storm", StarClass.M, ["ion_storm"], empty, [], Archetype.Frontier, 1.0, "");
        Capture("sky_ion_storm", storm2, [], new Vec2(9000, -4000), 2600, 20);
        // A dark nebula occluding its star's light.
        var ink = new SceneSystem(72, "ink", StarClass.M, ["dark_nebula"], empty, [], Archetype.Frontier, 1.0, "");
        Capture("sky_dark_nebula", ink, [], new Vec2(9000, -4000), 2600, 20);
        // A black hole, from the galaxy's generator rather than the edited archetype.
        var blackHoleSys = Galaxy.Launch.FindByName("Wolf 359");
        // First throws unless Wolf 359 has a black-hole site.
        var blackHole = blackHoleSys.Sites.First(s => s.IsBlackHole).Position;
        var blackHoleScene = SceneSystem.From(blackHoleSys);
        var blackHoleBodies = blackHoleSys.SimBodies().ToArray();
        Capture("black_hole_close", blackHoleScene, blackHoleBodies, blackHole + new Vec2(0, -350), 2600);
        Capture("black_hole_mid", blackHoleScene, blackHoleBodies, blackHole + new Vec2(0, -2500), 9000);
        Capture("black_hole_far", blackHoleScene, blackHoleBodies, blackHole + new Vec2(0, -5000), 26000);
        // Phenomena composed as a set: a glowing nebula beside a comet tail.
        scene.SimTick = 0;
        Capture("phenomena_gas_and_dust", ExampleScene(80, "dust",
                [ new("glowing_nebula", FieldKind.Gas, new(-2500, 0), 5000, 11) { Edge = 1200 },
                  new("comet_tail", FieldKind.CometTail, new(5500, 1500), 7000, 12) { Period = 648000 } ]),
            [], new Vec2(1500, 0), 16000);
        // Space weather: an ion storm and a supernova shock, anchored at a fixed tick of their schedules.
        scene.SimTick = 16200;
        Capture("phenomena_space_weather", ExampleScene(81, "weather",
                [ new("ion_storm", FieldKind.IonStorm, Vec2.Zero, 20000, 13) { Length = 2000, Speed = 40, Period = 108000 },
                  new("supernova_shock", FieldKind.Blastwall, new(6000, -3000), 15000, 14) { Length = 900, Speed = 8, Period = 72000, Edge = 2500 } ]),
            [], new Vec2(2000, 0), 22000);

        // The strange space fields around a wormhole mouth, anchored after the wormhole opens.
        var hole = Wormholes.Of(Galaxy.Launch, 0, 0)!;
        var mouth = hole.AtA;
        scene.SimTick = hole.Opens + 18000;
        Capture("phenomena_strange_space", ExampleScene(hole.A, "strange",
                [ new("null_zone", FieldKind.NullZone, mouth + new Vec2(-6500, 3500), 3000, 15) { Edge = 600 },
                  new("time_pocket", FieldKind.TimePocket, mouth + new Vec2(6000, 3500), 2500, 16) { Rate = 0.5 },
                  new("gravity_eddy", FieldKind.Eddy, mouth + new Vec2(-6000, -4500), 4000, 17) { Rate = 1.0 },
                  new("spatial_seam", FieldKind.Seam, mouth + new Vec2(6000, -4500), 2000, 18) { Length = 3000, Axis = new Vec2(0.8, 0.6) } ]),
            [], mouth, 24000);

        // Each nebula family as a zone of its own, sized to its variant's bound and framed past it, with its
        // sky seen from afar and an edge check of the drawn gas against the claimed outline.
        if (prefixes is null || prefixes.Any(p => "nebula_".StartsWith(p, StringComparison.Ordinal) || p.StartsWith("nebula_", StringComparison.Ordinal) || p.StartsWith("sky_family", StringComparison.Ordinal)))
        {
            var nearest = Galaxy.Launch.Systems[5];
            // One shape class per family, in turn.
            var classes = new[] { NebulaShapeClass.Lobed, NebulaShapeClass.Filament, NebulaShapeClass.Elongated, NebulaShapeClass.Round };
            int ci = 0;
            foreach (var family in Enum.GetValues<NebulaFamily>())
            {
                // Shape classes cycle with the families, so a fifth family wants Lobed again.
                var wish = classes[ci++ % classes.Length];
                NebulaVariant? v = null;
                // The first system whose variant has the wanted shape class and a bound past 6500 wins.
                for (uint id = 100; v is null && id < 2000; id++)
                {
                    var c = NebulaVariants.Of(nearest with { Id = id, SectorRadius = 60000 }, "glowing_nebula");
                    if (c.ShapeClass == wish && c.Shape.Bound > 6500) v = c;
                }
                // The family is set on the found variant, keeping its shape.
                v = new NebulaVariant(family, 0.8, 0.4, [], v.Shape, v.ShapeClass, v.ContentsSeed);
                var domain = family is NebulaFamily.Shadow or NebulaFamily.Pale or NebulaFamily.Mire ? "dark_nebula"
                    : family == NebulaFamily.Lanes ? "dust_lanes" : "glowing_nebula";
                var here = new Vec2(16000, 3000);
                var zone = new SpaceField(domain, FieldKind.Gas, here, v.Shape.Bound, 7) { Edge = 1200, Variant = v };
                scene.SimTick = 900;
                // Nebula scenes take ids from 90 and sky scenes from 120, offset by the family's
                // number, so they stay distinct while there are fewer than 30 families. A bound
                // over 6500 makes this width over 16900.
                Capture($"nebula_{NebulaFamilies.Name(family)}", ExampleScene(90u + (byte)family, "nebula", [zone]), [], here, v.Shape.Bound * 2.6, 30);
                if (prefixes is null || prefixes.Any(q => "sky_family".StartsWith(q, StringComparison.Ordinal) || q.StartsWith("sky_family", StringComparison.Ordinal)))
                    Capture($"sky_family_{NebulaFamilies.Name(family)}", ExampleScene(120u + (byte)family, "nebula sky", [zone]), [], here, 40000, 30);
                // The claimed outline under the shape pass, so the alignment is read off the same placed
                // gas the body draws.
                if (prefixes is null || prefixes.Any(q => "nebula_edge".StartsWith(q, StringComparison.Ordinal) || q.StartsWith("nebula_edge", StringComparison.Ordinal)))
                {
                    // This is a static switch read by the scene. The finally turns it off even if
                    // the capture throws, so no later capture draws in test mode.
                    WorldScene.NebulaEdgeTest = true;
                    // The check runs after EndFrame and before the save, so it reads the same
                    // frame the PNG holds. It reuses the nebula capture's id and framing.
                    try { Capture($"nebula_edge_{NebulaFamilies.Name(family)}", ExampleScene(90u + (byte)family, "nebula", [zone]), [], here, v.Shape.Bound * 2.6, 30, after: camera => EdgeCheck(renderer, camera, zone, v, here)); }
                    finally { WorldScene.NebulaEdgeTest = false; }
                }
            }
        }

        // Bodies inside a nebula: a rock, a ringed giant and a moon, framed wide and close.
        if (prefixes is null || prefixes.Any(p => "gasworld".StartsWith(p, StringComparison.Ordinal) || p.StartsWith("gasworld", StringComparison.Ordinal)))
        {
            var source = Galaxy.Launch.Systems[5];
            NebulaVariant? wide = null;
            for (uint id = 100; wide is null && id < 2000; id++)
            {
                var c = NebulaVariants.Of(source with { Id = id, SectorRadius = 60000 }, "glowing_nebula");
                if (c.ShapeClass == NebulaShapeClass.Round && c.Shape.Bound > 6500) wide = c;
            }
            var v = new NebulaVariant(NebulaFamily.Emission, 0.8, 0.4, [], wide.Shape, wide.ShapeClass, wide.ContentsSeed);
            var here = new Vec2(16000, 3000);
            var zone = new SpaceField("glowing_nebula", FieldKind.Gas, here, v.Shape.Bound, 7) { Edge = 1200, Variant = v };
            var rock = new SystemBody(1, "gas_rock", BodyKind.Planet, PlanetClass.Rock, here + new Vec2(-300, 0), 1400, false, Rings: false);
            var giant = new SystemBody(2, "gas_giant", BodyKind.Planet, PlanetClass.Giant, here + new Vec2(4200, 600), 1100, false, Rings: true);
            var moon = new SystemBody(3, "gas_moon", BodyKind.Moon, PlanetClass.Rock, here + new Vec2(-2600, 1900), 260, false, Rings: false);
            var gasSys = new SceneSystem(130, "gasworld", StarClass.M, ["glowing_nebula"],
                new Dictionary<uint, SystemBody> { [1] = rock, [2] = giant, [3] = moon }, [], Archetype.Frontier, 1.0, "")
            { Zones = [zone] };
            var gasBodies = new[] { rock.ToBody(), giant.ToBody(), moon.ToBody() };
            scene.SimTick = 900;
            Capture("gasworld_wide", gasSys, gasBodies, here + new Vec2(900, 300), 12000, 30);
            Capture("gasworld_close", gasSys, gasBodies, rock.Position, 4200, 30);
            Capture("gasworld_giant", gasSys, gasBodies, giant.Position, 5200, 30);
        }

        // Shrouded systems, built from a template system at ids whose shroud roll gives the wanted form and family.
        if (prefixes is null || prefixes.Any(p => "shroud_".StartsWith(p, StringComparison.Ordinal) || p.StartsWith("shroud_", StringComparison.Ordinal)))
        {
            var galaxy = Galaxy.Launch;
            // The template: an eligible system past the listed ones, with at least four bodies, a wide
            // sector and no phenomena.
            StarSystem? template = null;
            for (int id = galaxy.Systems.Count; id < galaxy.WebCount && template is null; id++)
            {
                var s = galaxy.Find((uint)id);
                if (s is not null && Shrouds.Eligible(s) && s.Bodies.Count >= 4 && s.SectorRadius >= 27000 && s.Phenomena.Count == 0) template = s;
            }

            foreach (var family in new[] { NebulaFamily.Shadow, NebulaFamily.Mire, NebulaFamily.Pale, NebulaFamily.Lanes })
            {
                var system = FindShroud(ShroudForm.Full, family, ref template);
                // A full shroud is framed on its core field. The family is skipped when no system
                // or no such field turns up.
                var shroud = system?.Fields.FirstOrDefault(f => f.Variant?.Shroud == ShroudForm.Core);
                if (system is null || shroud is null) continue;
                scene.SimTick = 900;
                var scene2 = SceneSystem.From(system);
                // Close on the shroud itself.
                Capture($"shroud_full_{NebulaFamilies.Name(family)}_core", scene2, system.SimBodies().ToArray(),
                    shroud.Centre + new Vec2(shroud.Radius * 1.4, 0), shroud.Radius * 4.5, 30);
                // The whole sector, to place it.
                Capture($"shroud_full_{NebulaFamilies.Name(family)}_open", scene2, system.SimBodies().ToArray(),
                    new Vec2(0, 0), system.SectorRadius * 1.6, 30);
            }
            foreach (var family in new[] { NebulaFamily.Emission, NebulaFamily.Shadow, NebulaFamily.Reflection, NebulaFamily.Lanes })
            {
                var system = FindShroud(ShroudForm.Bank, family, ref template);
                var shroud = system?.Fields.FirstOrDefault(f => f.Variant?.Shroud == ShroudForm.Bank);
                if (system is null || shroud is null) continue;
                scene.SimTick = 900;
                // Framed halfway towards the bank's centre.
                Capture($"shroud_bank_{NebulaFamilies.Name(family)}", SceneSystem.From(system), system.SimBodies().ToArray(),
                    new Vec2(shroud.Centre.X * 0.5, shroud.Centre.Y * 0.5), system.SectorRadius * 1.9, 30);
            }
        }

        // One instance of each strange kind the generator builds, searched in the launch galaxy and then in
        // further seeds. A kind with a far site is framed two ways, far and wide; the rest are framed whole.
        if (prefixes is null || prefixes.Any(p => "strange_".StartsWith(p, StringComparison.Ordinal) || p.StartsWith("strange_", StringComparison.Ordinal)))
            foreach (var kind in StrangeKinds.All)
            {
                StarSystem? system = null;
                for (ulong salt = 0; system is null && salt < 10; salt++)
                {
                    // Salt 0 is the launch galaxy; salts 1 to 9 generate galaxies from seeds one
                    // to nine past the fixed seed. The search stops at the first galaxy that has
                    // the kind.
                    var g = salt == 0 ? Galaxy.Launch : GalaxyGenerator.Generate(6003095174085957721ul + salt, teachingSinkholeAtWolf359: true);
                    // The chosen system must also have at least MinStars(kind) stars.
                    system = g.OpenSpace.Select(id => g.Find(id)!).FirstOrDefault(x => StrangeKinds.Of(x) == kind && StarBody.Of(x).Count >= MinStars(kind));
                }
                if (system is null) continue;
                scene.SimTick = 900;
                var sys = SceneSystem.From(system);
                var bodies = system.SimBodies().ToArray();
                var name = StrangeKinds.Id(kind);
                var far = StrangeStars.FarOf(system);
                if (far is not null)
                {
                    // The far-away face, then the system seen wide.
                    Capture($"strange_{name}_far", sys, bodies, far.Centre, far.Radius * 2.6, 30);
                    Capture($"strange_{name}_wide", sys, bodies, new Vec2(far.Centre.X * 0.5, far.Centre.Y * 0.5), system.SectorRadius * 1.5, 30);
                }
                else
                {
                    // The whole system seen at once, with a margin past the furthest thing in it.
                    var starEdge = sys.Stars.Count == 0 ? 0 : sys.Stars.Max(st => st.Centre.Length + st.GlareRadius);
                    var bodyEdge = Math.Max(bodies.Length == 0 ? 0 : bodies.Max(b => b.Position.Length + b.Radius),
                        system.Belts.Count == 0 ? 0 : system.Belts.Max(b => b.Centre.Length + Math.Max(b.RadiusAlong, b.RadiusAcross)));
                    // These kinds are framed by their bodies and belts rather than by the stars' glare.
                    var nearWorld = kind is StrangeKind.GlobularCluster or StrangeKind.BlackShore or StrangeKind.SleepingHole
                        or StrangeKind.Grinder or StrangeKind.RubbleSea or StrangeKind.Cinder or StrangeKind.OrphanMoons or StrangeKind.Circumbinary;
                    // This is divided by 2.6 so the × 2.6 below leaves the body edge plus a
                    // quarter. A body edge of 8000 gives 3846, then a width of 10000. With no
                    // bodies or belts, the star edge stays.
                    if (nearWorld) starEdge = bodyEdge > 0 ? bodyEdge / 2.6 * 1.25 : starEdge;
                    // A flickering arrival is framed close on its site; a twilight junction between its stars.
                    var focus = kind == StrangeKind.StarBlackHole ? system.Sites[0].Position : kind == StrangeKind.ContactBinary ? sys.Stars[1].Centre * 0.5 : Vec2.Zero;
                    // The width is never under 6000. The flickering arrival is fixed at 11000, and
                    // a giant–neutron pair is framed at 4.5 edges instead of 2.6.
                    Capture($"strange_{name}", sys, bodies, focus, kind == StrangeKind.StarBlackHole ? 11000 : Math.Max(6000, starEdge * (kind == StrangeKind.GiantNeutronPair ? 4.5 : 2.6)), 30);
                }
            }

        // Frame cost of star rendering, only when asked for: a binary system's stars, one, four and six of
        // them, timed on the GPU.
        if (prefixes is not null && prefixes.Any(p => p.StartsWith("cost_", StringComparison.Ordinal)))
        {
            StarSystem? sys = null;
            for (ulong salt = 0; sys is null && salt < 12; salt++)
            {
                var g = salt == 0 ? Galaxy.Launch : GalaxyGenerator.Generate(6003095174085957721ul + salt, teachingSinkholeAtWolf359: true);
                sys = g.OpenSpace.Select(id => g.Find(id)!).FirstOrDefault(x => StrangeKinds.Of(x) == StrangeKind.MixedPair);
            }
            if (sys is not null)
            {
                var scene3 = SceneSystem.From(sys);
                // Six stars means the system's own stars plus copies of its first two, shifted.
                var six = scene3 with { Stars = [.. scene3.Stars, scene3.Stars[0] with { Centre = scene3.Stars[0].Centre + new Vec2(900, 700) }, scene3.Stars[1] with { Centre = scene3.Stars[1].Centre + new Vec2(-800, 600) }] };
                // One, four and six stars, so the per-star cost is a measured difference. Reported, not
                // asserted: a frame time depends on the machine that ran it.
                var oneStar = scene3 with { Stars = [scene3.Stars[0]] };
                Body[] noBodies = [];
                renderer.GpuTiming = true;
                renderer.VSync = false; // a vsynced present folds the wait into the GPU time.
                foreach (var (label, system) in new[] { ("one star", oneStar), ("four stars", scene3), ("six stars", six) })
                {
                    scene.SetSystem(renderer, system);
                    var gpu = new List<double>();
                    for (int frame = 0; frame < 160; frame++)
                    {
                        // Time advances 16 ms a frame from 20 s, the same start as the stills.
                        var time = 20 + frame * 0.016;
                        var camera = new SpaceCamera(Vector3.Zero, 12000, renderer.Width, renderer.Height, null, false, 0);
                        var constants = camera.Frame(time);
                        renderer.BeginFrame(in constants);
                        scene.Draw(renderer, in camera, noBodies, time, false);
                        renderer.BeginEffects();
                        scene.DrawEffects(renderer, time, false, noBodies);
                        renderer.EndFrame();
                        renderer.Present();
                        // The first 60 frames are warm-up and are dropped, as are frames with no
                        // GPU time, leaving at most 100. The median of 100 is the 51st sorted
                        // value.
                        if (frame >= 60 && !double.IsNaN(renderer.LastGpuMs)) gpu.Add(renderer.LastGpuMs);
                    }
                    gpu.Sort();
                    // gpu[Count / 2] is the upper median for an even count, and the result is NaN
                    // when nothing was timed.
                    Console.WriteLine($"frame cost {renderer.Width}x{renderer.Height} {label}: median GPU {(gpu.Count > 0 ? gpu[gpu.Count / 2] : double.NaN):0.00} ms over {gpu.Count} frames");
                }
            }
        }

        // This puts the shared scene back on Sol at tick 0 once the captures have moved it
        // elsewhere.
        scene.SimTick = 0;
        scene.SetSystem(renderer, SceneSystem.Sol);
        Console.WriteLine($"Saved {count} environment captures in {folder}");

        void Capture(string name, SceneSystem system, IReadOnlyList<Body> bodies, Vec2 focus, double width, double time = 20, Action<SpaceCamera>? after = null)
        {
            // A capture runs only when its name starts with one of the prefixes, compared
            // ordinally; with no prefixes, every capture runs. A skipped capture neither switches
            // the scene nor adds to the count.
            if (prefixes is not null && !prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal))) return;
            scene.SetSystem(renderer, system);
            // The plane's Y maps to negative Z, with the camera at height 0.
            var camera = new SpaceCamera(new Vector3((float)focus.X, 0, (float)-focus.Y), width, renderer.Width, renderer.Height, null, false, 0);
            var constants = camera.Frame(time);
            renderer.BeginFrame(in constants);
            // Id 0 marks a scene as Sol for drawing. The close Mars scene takes id 0 for that
            // reason, while every made-up system takes a nonzero id.
            scene.Draw(renderer, in camera, bodies, time, system.Id == 0);
            renderer.BeginEffects();
            scene.DrawEffects(renderer, time, system.Id == 0, bodies);
            renderer.EndFrame();
            after?.Invoke(camera);
            ScreenCapture.SaveOpaque(renderer, Path.Combine(folder, name + ".png"));
            count++;
        }

        // The scene's phenomena are those of its zones, each listed once.
        SceneSystem ExampleScene(uint id, string name, IReadOnlyList<SpaceField> zones) =>
            new(id, name, StarClass.M, zones.Select(z => z.Phenomenon).Distinct().ToArray(), empty, [], Archetype.Frontier, 1.0, "") { Zones = zones };
    }

    /// <summary>
    /// This is the fewest stars a system of this kind needs to be chosen; kinds not listed need
    /// two.
    /// </summary>
    private static int MinStars(StrangeKind k) => k switch { StrangeKind.GlobularCluster or StrangeKind.StarBlackHole => 1, StrangeKind.BlackShore or StrangeKind.SleepingHole or StrangeKind.Grinder or StrangeKind.RemnantCentred or StrangeKind.RubbleSea or StrangeKind.Cinder or StrangeKind.OrphanMoons or StrangeKind.GraveyardDrift => 0, StrangeKind.Circumbinary => 1, _ => 2 };

    /// <summary>
    /// The claimed outline against the placed gas itself, on the back buffer the shape pass drew into: at
    /// each sample point, whether the pixel is lit is compared with whether the shape's depth says gas, and
    /// how often and how far they disagree is printed.
    /// </summary>
    private static void EdgeCheck(Renderer renderer, SpaceCamera camera, SpaceField zone, NebulaVariant v, Vec2 centre)
    {
        // There are four bytes per pixel, row by row, so pixel (x, y) starts at (y·w + x)·4.
        var (w, h, rgba) = renderer.ReadBackBuffer();
        // A lit pixel is bright in all three channels.
        bool Bright(int px, int py) => px >= 0 && py >= 0 && px < w && py < h
            && rgba[(py * w + px) * 4] > 200 && rgba[(py * w + px) * 4 + 1] > 200 && rgba[(py * w + px) * 4 + 2] > 200;
        // This is metres per pixel: a view 20000 m wide on 1000 pixels gives 20.
        var one = camera.ViewWidth / w;
        double worst = 0;
        int samples = 0, gas = 0, disagree = 0, stray = 0;
        // The grid is 401 × 401 points reaching 5% past the bound on every side, so there are
        // 160801 points at most.
        var span = v.Shape.Bound * 1.05;
        for (int j = -200; j <= 200; j++) for (int i = -200; i <= 200; i++)
        {
            var world = centre + new Vec2(i * span / 200, j * span / 200);
            // Points that do not project are left out of every count.
            if (camera.Project(new Vector3((float)world.X, -18, (float)-world.Y)) is not { } p) continue;
            int x = (int)p.X, y = (int)p.Y;
            if (x < 0 || y < 0 || x >= w || y >= h) continue;
            // Lit, and with at least two lit neighbours, so a single speckle does not count as gas.
            var lit = Bright(x, y) && !((Bright(x - 1, y) ? 1 : 0) + (Bright(x + 1, y) ? 1 : 0) + (Bright(x, y - 1) ? 1 : 0) + (Bright(x, y + 1) ? 1 : 0) < 2);
            // Depth is positive inside the gas and is measured in the same metres as the pixel
            // size it is compared with below.
            var depth = v.Shape.Depth(world - centre);
            samples++;
            if (depth > 0) gas++;
            if (lit == (depth > 0)) continue;
            // A pixel that is lit more than two pixels away from the claimed edge is a stray highlight rather
            // than the edge running out of place: a star's glare, a streak.
            if (Math.Abs(depth) > 2 * one && lit)
            {
                stray++;
                continue;
            }
            disagree++;
            worst = Math.Max(worst, Math.Abs(depth));
        }
        // Max(1, samples) keeps the percentage finite when no point projected.
        Console.WriteLine($"edge check {NebulaFamilies.Name(v.Family)}: {samples} samples, {gas} gas, {disagree} disagree ({100.0 * disagree / Math.Max(1, samples):0.00}%), worst {worst:0.0} m from the sim edge, a pixel is {one:0.0} m; {stray} stray bright pixels well outside the gas (stars, streaks) not counted");
    }

    private static StarSystem? FindShroud(ShroudForm form, NebulaFamily family, ref StarSystem? template)
    {
        // The first id from 60000000 onward, across 900000 ids, with the wanted form and family
        // wins. The system copies the template in everything but the id, and the result is null
        // when none matches.
        for (uint id = 60000000; id < 60900000; id++)
            if (Shrouds.Roll(id) == form && Shrouds.FamilyOf(id, form) == family)
                return new StarSystem(id, template.Name, template.MapPosition, template.Star, template.Archetype, template.SectorRadius, template.StarKeepOut, template.CoreDepth, template.Security, template.Faction, template.Bodies, template.Belts, template.Phenomena, template.Signature, template.HandBuilt);
        return null;
    }
}
