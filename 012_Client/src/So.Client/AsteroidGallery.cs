using System.Numerics;
using So.Assets.Procedural;
using So.Client.Gfx;
using So.Client.Mining;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;

namespace So.Client;

/// <summary>The visual proof for the asteroid replacement, saved as pictures. Three sheets: the grid
/// of shapes and minerals close up and at mid range, and each mineral whole beside its mined-down
/// remnant. Nothing here is a playthrough; the playtest gate stays.</summary>
internal static class AsteroidGallery
{
    private static readonly OreType[] Minerals =
    {
        OreType.WaterIce, OreType.SilicaSand, OreType.Iron, OreType.Platinum,
    };

    public static void Run(Renderer renderer, WorldScene scene, MiningView mining,
        IReadOnlyList<Body> bodies, string folder, string shaderDir, string repoRoot)
    {
        Directory.CreateDirectory(folder);
        AsteroidLibrary.WaitAll();
        using var rocks = new AsteroidRenderer(renderer, shaderDir, repoRoot);
        Console.WriteLine($"Asteroid gallery: {rocks.Source}");
        // The grid of shapes and minerals, placed beside the largest rock in the field.
        var origin = mining.Rocks().MaxBy(r => r.Tonnes).Position + new Vec2(0, 900);
        Capture("asteroids_close", origin, 250, Grid(14, 38));
        Capture("asteroids_mid", origin, 900, Grid(14, 38));

        // Each mineral whole and mined down to a quarter: what mining does to a rock.
        var mined = new List<AsteroidView>();
        for (var k = 0; k < Minerals.Length; k++)
        {
            // k % 4 cycles through the first four archetypes, so each of the four minerals gets a
            // different shape.
            var id = AsteroidRenderer.IdWith((RockArchetype)(k % 4), 5);
            // Centres the row on the origin: k - 1.5 gives x offsets of -69, -23, 23 and 69.
            var l = origin + new Vec2((k - 1.5) * 46, 0);
            mined.Add(new(id, l + new Vec2(0, 24), 18, Minerals[k], 1000, 1000,
                SizeKnown: true, OreKnown: true));
            // The radius scales with the cube root of the tonnage fraction, since volume goes as
            // r³. A quarter of 1000 t gives 18 × 0.63 ≈ 11.3.
            mined.Add(new(id, l + new Vec2(0, -24), 18 * Math.Cbrt(0.25), Minerals[k], 250, 1000,
                SizeKnown: true, OreKnown: true));
        }
        Capture("asteroids_mined", origin, 200, mined);
        Console.WriteLine($"Saved 3 asteroid sheets in {folder}");

        void Capture(string name, Vec2 focus, double width, IReadOnlyList<AsteroidView> views)
        {
            // Sim Y maps to negative Z in the 3D scene.
            var camera = new SpaceCamera(new Vector3((float)focus.X, 0, (float)-focus.Y),
                width, renderer.Width, renderer.Height);
            renderer.BeginFrame(camera.Frame(20));
            scene.Draw(renderer, camera, bodies, 20, overlay: true);
            rocks.DrawRocks(renderer, views, focus,
                new Vector2((float)(width * 0.9), (float)(width * 0.9)), 0, 20);
            renderer.BeginEffects();
            scene.DrawEffects(renderer, 20, overlay: true);
            renderer.EndFrame();
            ScreenCapture.SaveOpaque(renderer, Path.Combine(folder, $"{name}.png"));
            Console.WriteLine($"{name}: {views.Count} rocks");
        }

        List<AsteroidView> Grid(double radius, double spacing)
        {
            var views = new List<AsteroidView>();
            foreach (var shape in Enum.GetValues<RockArchetype>().Take(4))
                for (var m = 0; m < Minerals.Length; m++)
                {
                    var id = AsteroidRenderer.IdWith(shape, m);
                    // Columns are 1.25 × spacing apart and rows 1 × spacing apart, with the first
                    // archetype on top. With spacing 38, columns fall at ±23.75 and ±71.25 and
                    // rows at ±19 and ±57.
                    var at = origin + new Vec2((m - 1.5) * spacing * 1.25, (1.5 - (int)shape) * spacing);
                    views.Add(new(id, at, radius, Minerals[m], 1000, 1000, SizeKnown: true, OreKnown: true));
                }
            return views;
        }
    }
}
