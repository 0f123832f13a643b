using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Client.Mining;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// A walk around the sector's authored notable places, rendered the same way the
/// flight scene draws them. One PNG is written per viewpoint, so a change to the
/// rendering can be judged against pictures rather than against a flight you have
/// to steer there.
/// </summary>
internal static class SceneryCapture
{
    static readonly Vec2 Docks = new(-150, 6_380);

    public static void Run(Renderer renderer, WorldScene scene, MiningView mining,
        IReadOnlyList<Body> bodies, string folder)
    {
        Directory.CreateDirectory(folder);
        // View names become the PNG file names, and a "docks" prefix also decides the camera
        // setting below, so renaming a view can change its picture.
        var views = new (string Name, Vec2 Eye, double Altitude, double Elapsed)[]
        {
            ("docks_close", Docks + new Vec2(-300, -300), 320, 40),
            ("docks_mid", Docks, 900, 40),
            ("docks_wide", Docks, 1_800, 40),
            ("earth_night", new Vec2(250, 7_250), 900, 10),
            ("earth_limb", new Vec2(-700, 6_300), 1_200, 10),
            ("belt", new Vec2(-1_500, 4_900), 2_400, 10),
            ("star_far", new Vec2(-200, 800), 5_200, 10),
            ("drift_a", new Vec2(1_500, 4_700), 300, 10),
            ("drift_b", new Vec2(1_580, 4_740), 300, 10),
        };
        foreach (var (name, eye, altitude, elapsed) in views)
        {
            // Only the Docks views get an interior ceiling; every other place draws
            // as on the open map, where the camera uses none.
            double? interiorCeiling = name.StartsWith("docks", StringComparison.Ordinal) ? 78 : null;
            // The map's Y axis is negated into world Z; height comes from altitude, not from this
            // vector's Y.
            var camera = new SpaceCamera(new Vector3((float)eye.X, 0, (float)-eye.Y), altitude,
                renderer.Width, renderer.Height,
                pitch: interiorCeiling);
            renderer.BeginFrame(camera.Frame(elapsed));
            scene.Draw(renderer, camera, bodies, elapsed, true);
            // The rock pass gets 1.8 times the camera altitude, e.g. 1,620 for a 900 view.
            mining.DrawRocks(renderer, null, eye, altitude * 1.8, elapsed);
            renderer.BeginEffects();
            scene.DrawEffects(renderer, elapsed, true);
            renderer.EndFrame();
            // Read back only after EndFrame, so the file also holds the effects pass.
            ScreenCapture.SaveOpaque(renderer, Path.Combine(folder, name + ".png"));
        }
        Console.WriteLine($"Saved {views.Length} scenery captures in {folder}");
    }
}
