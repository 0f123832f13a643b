/*
 * Renders still PNG close-ups of mining and damage effects without a live game. Each shot steps a
 * DetailFx particle set through a fixed number of 1/60 s ticks from scripted calls, then passes it
 * to a local helper. That helper centres a SpaceCamera on a focus point, draws the scene, rocks
 * and particles as solid geometry, then draws the effects pass, and saves the frame. All frames
 * use time 20, so the background is the same in every shot.
 */
using System.Numerics;
using So.Client.Gfx;
using So.Client.Mining;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// Offline proof shots for the close-up work. Each one is a zoomed crop centred on
/// the thing itself, because at the operating zoom a chip is a fraction of a pixel.
/// </summary>
internal static class DetailCapture
{
    /// <summary>
    /// Supplied by the caller to draw the ship at a world position, a heading in radians and a
    /// time.
    /// </summary>
    public delegate void ShipDrawer(Renderer renderer, Vec2 position, double headingRad, double now);

    /// <summary>The mining, break-up, damaged, scorched and lashed set.</summary>
    public static void Run(Renderer renderer, WorldScene scene, MiningView mining, IReadOnlyList<Body> bodies,
        string folder, ShipDrawer drawShip, GpuMesh flake, GpuMesh scrap)
    {
        Directory.CreateDirectory(folder);
        var items = mining.Rocks().ToList();
        // Non-ice rocks only, picking the one with the most tonnes; ice on the next line picks the
        // heaviest ice body the same way.
        var rock = items.Where(r => !Ores.IsIce(r.Ore)).MaxBy(r => r.Tonnes);
        var ice = items.Where(r => Ores.IsIce(r.Ore)).MaxBy(r => r.Tonnes);

        // The ship mining the largest rock and the largest ice body, with the beam.
        DrawMining("rock_chips", rock);
        DrawMining("ice_steam", ice);

        // A small copy of the rock breaking up, a third of a second in.
        var big = rock with { Position = new Vec2(600, 4400), Radius = 6, Tonnes = 0.01 };
        DetailFx breakup = new();
        breakup.Breakup(big);
        // 21 ticks of 1/60 s come to 0.35 s.
        for (int i = 0; i < 21; i++) breakup.Update(0.016666668f);
        DrawAt("rock_breakup", big.Position, 80, 20, breakup, _ => { }, null);

        // A moving body, to show the trailing damage and the drift off behind it.
        Vec2 vel = new(40, 10);
        Vec2 at = new(300, 3600);
        DetailFx fx = new();
        // 150 ticks are 2.5 s, so the body moves from (300, 3600) to (400, 3625), with hits at
        // ticks 60 and 130.
        for (int i = 0; i < 150; i++)
        {
            at += vel * 0.016666668f;
            fx.Damaged(7, at, vel, 0.2f, 16f, 0.016666668f);
            if (i is 60 or 130) fx.Hit(at, vel, 0.2f);
            fx.Update(0.016666668f);
        }
        // Five still pieces, ids 1 to 5, spaced 9 m apart in x from -30 to +6 about the body,
        // alternating between -18 and -8 in y, sized 0.4 to 0.8.
        ScrapView[] pieces = Enumerable.Range(0, 5).Select(k => new ScrapView((uint)(k + 1),
            at + new Vec2(-30 + k * 9, -18 + (k % 2) * 10), Vec2.Zero, 0.4 + k * 0.1, (byte)4)).ToArray();
        // HeadingOf counts a full turn as 65536, so this scales to radians; 16384 becomes π/2.
        double heading = FixedAngle.HeadingOf(vel.X, vel.Y) * 2 * Math.PI / 65536.0;
        // The focus is moved about 25 m back along the direction of travel (40, 10), so the
        // trailing damage stays in frame.
        DrawAt("ship_damage", at + new Vec2(-25, -5), 120, 20, fx,
            t =>
            {
                drawShip(renderer, at, heading, t);
                DetailFx.DrawScrap(renderer, scrap, pieces, 0, t, false);
            },
            t => DetailFx.DrawScrapMarkers(renderer.Fx, pieces, 0, t, false));

        // Both shots follow the same 2.5 s path as the damage shot; only the per-tick effect and
        // its strength differ.
        foreach ((string name, bool lashed) in new[] { ("ship_scorched", false), ("ship_lashed", true) })
        {
            DetailFx f = new();
            Vec2 a = new(40, 10);
            Vec2 at2 = new(300, 3600);
            for (int i = 0; i < 150; i++)
            {
                at2 += a * 0.016666668f;
                if (lashed) f.Lashed(7, at2, a, 1.0f, 16f, 0.016666668f);
                else f.Scorched(7, at2, a, 0.8f, 16f, 0.016666668f);
                f.Update(0.016666668f);
            }
            double shipHeading = FixedAngle.HeadingOf(a.X, a.Y) * 2 * Math.PI / 65536.0;
            DrawAt(name, at2 + new Vec2(-25, -5), 120, 20, f,
                t => drawShip(renderer, at2, shipHeading, t), null);
        }
        Console.WriteLine($"Saved 6 detail captures in {folder}");

        // The solid pass must finish before BeginEffects; additive particles and extraFx draw only
        // after it. Rocks are drawn out to 1.8 times the view width, so rocks at the frame edges
        // are not cut.
        void DrawAt(string name, Vec2 focus, double width, double time, DetailFx shotFx,
            Action<double> extraSolid, Action<double>? extraFx = null)
        {
            // Simulation (x, y) maps to world (x, 0, -y).
            SpaceCamera cam = new(new Vector3((float)focus.X, 0, (float)-focus.Y),
                width, renderer.Width, renderer.Height);
            renderer.BeginFrame(cam.Frame(time));
            scene.Draw(renderer, cam, bodies, time);
            mining.DrawRocks(renderer, null, focus, width * 1.8, time);
            mining.DrawChips(renderer, shotFx, time);
            shotFx.DrawSolid(renderer, null, flake, time);
            extraSolid(time);
            renderer.BeginEffects();
            scene.DrawEffects(renderer, time);
            extraFx?.Invoke(time);
            shotFx.DrawAdditive(renderer.Fx);
            renderer.EndFrame();
            ScreenCapture.SaveOpaque(renderer, Path.Combine(folder, name + ".png"));
            Console.WriteLine($"{name}: {shotFx.Count} particles");
        }

        // The ship sits 60 m outside the surface along dir. The beam contact is at 0.92 of the
        // radius, just inside the outline. The frame centres 60% of the way from ship to contact.
        void DrawMining(string name, AsteroidView target)
        {
            DetailFx mineFx = new();
            Vec2 dir = new(-0.8, -0.6);
            Vec2 from = target.Position + dir * (target.Radius + 60);
            Vec2 contact = target.Position + dir * (target.Radius * 0.92);
            // Uses -dir, so the ship faces the rock.
            double facing = FixedAngle.HeadingOf(-dir.X, -dir.Y) * 2 * Math.PI / 65536.0;
            for (int i = 0; i < 120; i++)
            {
                mineFx.Mining(1, contact, dir, target.Ore, target.Radius, 0.016666668f, 0);
                mineFx.Update(0.016666668f);
            }
            DrawAt(name, from + (contact - from) * 0.6, 110, 20, mineFx,
                t => drawShip(renderer, from, facing, t),
                t => mining.DrawBeamTo(renderer, from, target, t));
        }
    }

    /// <summary>The blast, in one frame: the thinned rock mid-fracture, the fragments
    /// around it and the scoop beam on the nearest one; and the rock as it was.</summary>
    public static void RunBlast(Renderer renderer, WorldScene scene, MiningView mining, IReadOnlyList<Body> bodies,
        string folder, ShipDrawer drawShip, GpuMesh flake)
    {
        Directory.CreateDirectory(folder);
        // Waits for the asteroid library before any rock is read.
        AsteroidLibrary.WaitAll();
        var items = mining.Rocks().ToList();

        // The largest rock between 14 m and 32 m, knocked down to 60% of its tonnes.
        var rock = items.Where(r => !Ores.IsIce(r.Ore) && r.Radius is > 14 and < 32)
            .OrderByDescending(r => r.Radius).First();
        // The view is rebuilt as an Asteroid so that WithTonnes gives the radius that 60% of the
        // tonnes would have.
        Asteroid before = new Asteroid(rock.Id, rock.Position, rock.Radius, rock.Ore, rock.Tonnes, rock.StartTonnes);
        var survivor = before.WithTonnes(rock.Tonnes * 0.6);
        AsteroidView blasted = rock with { Tonnes = survivor.Tonnes, Radius = survivor.Radius, FractureSteps = 120 };
        // Every other rock is kept, with the blasted one swapped in by Id.
        var drawn = items.Select(r => r.Id == rock.Id ? blasted : r).ToList();

        // The ship off to one side, facing the rock.
        Vec2 cleave = new Vec2(-0.8, -0.6);
        Vec2 shipAt = rock.Position + cleave * (blasted.Radius + 90);
        double heading = FixedAngle.HeadingOf(-cleave.X, -cleave.Y) * 2 * Math.PI / 65536.0;

        DetailFx fx = new();
        // 24 ticks (0.4 s): a strong chip with the flag set at tick 0 and a weaker one without it
        // at tick 12.
        for (int i = 0; i < 24; i++)
        {
            if (i == 0) fx.Chipped(blasted, 0.12, true);
            if (i == 12) fx.Chipped(blasted, 0.04, false);
            fx.Update(0.016666668f);
        }

        // Twelve fragments in an arc round the rock, drifting outwards; a few of them larger.
        List<ScrapView> pieces = [];
        // A fixed seed keeps the fragment layout the same on every run.
        Random rng = new(7);
        for (int i = 0; i < 12; i++)
        {
            // Angles start at -2.4 rad and step 0.42 rad, with up to 0.2 rad of jitter, so i = 11
            // lands near 2.22 rad. Range runs from 5 m to 43 m beyond the surface.
            double head = -2.4 + i * 0.42 + rng.NextDouble() * 0.2;
            double range = blasted.Radius + 5 + rng.NextDouble() * 38;
            var at = blasted.Position + new Vec2(Math.Cos(head), Math.Sin(head)) * range;
            // Bit 64 is always set. i = 0, 4 and 8 add 32; i = 3 and 9 add nothing; the rest add
            // 128, so i = 1 gives 192.
            byte marks = (byte)(64 | (i % 4 == 0 ? 32 : i % 3 == 0 ? 0 : 128));
            // Each fragment drifts outwards at 6 m/s. Indices 1, 6 and 11 are the larger pieces at
            // 5.5; the others fall between 0.8 and 3.2.
            pieces.Add(new ScrapView((uint)(900 + i), at,
                new Vec2(Math.Cos(head), Math.Sin(head)) * 6.0,
                i % 5 == 1 ? 5.5 : 0.8 + rng.NextDouble() * 2.4, (byte)rock.Ore) { Marks = marks });
        }
        // Picks the fragment nearest the ship by squared distance among those not claimed by
        // another; First throws if every fragment is claimed.
        ScrapView scooped = pieces.OrderBy(p => (p.Position - shipAt).LengthSquared).First(p => !p.ClaimedByOther);

        // Fairly pulled in, between the rock and the ship.
        Save("blast_fracture", blasted.Position + cleave * (blasted.Radius + 35), 190, drawn, true);
        // Close in, at 2.6 times its radius.
        Save("blast_fracture_close", blasted.Position, 2.6 * blasted.Radius + 20, drawn, true);
        // And the rock as it was, without effects.
        Save("blast_before", rock.Position, 2.6 * rock.Radius + 20, items, false);
        Console.WriteLine($"Saved 3 blast captures in {folder} (rock {rock.Id} at {rock.Position.X:0},{rock.Position.Y:0}, {Ores.Name(rock.Ore)}, {rock.Radius:0.0} m to {blasted.Radius:0.0} m)");

        // With withFx false, only the scene and rocks are drawn, and the counts printed are zero.
        void Save(string name, Vec2 focus, double focusW, IReadOnlyList<AsteroidView> drawnRocks, bool withFx)
        {
            SpaceCamera cam = new(new Vector3((float)focus.X, 0, (float)-focus.Y),
                focusW, renderer.Width, renderer.Height);
            const double time = 20;
            renderer.BeginFrame(cam.Frame(time));
            scene.Draw(renderer, cam, bodies, time);
            // rock.Id is passed with the rock list so the drawing can single out the blasted rock;
            // the 1.8 margin matches the one in Run.
            mining.DrawRockViews(renderer, drawnRocks, focus, focusW * 1.8, rock.Id, time);
            if (withFx)
            {
                mining.DrawChips(renderer, fx, time);
                fx.DrawSolid(renderer, null, flake, time);
                mining.DrawFragmentViews(renderer, pieces, time);
                drawShip(renderer, shipAt, heading, time);
            }
            renderer.BeginEffects();
            scene.DrawEffects(renderer, time);
            if (withFx)
            {
                mining.DrawScoopBeamTo(renderer, shipAt, scooped, time);
                fx.DrawAdditive(renderer.Fx);
                DetailFx.DrawScrapMarkers(renderer.Fx, pieces, 0, time, false);
            }
            renderer.EndFrame();
            ScreenCapture.SaveOpaque(renderer, Path.Combine(folder, name + ".png"));
            Console.WriteLine($"{name}: {(withFx ? fx.Count : 0)} particles, {(withFx ? pieces.Count : 0)} fragments");
        }
    }
}
