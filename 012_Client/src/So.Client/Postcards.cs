using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// The postcard a docked port shows: the body it orbits seen from its station, the pilot's own
/// ship holding off the dock and up to three other hulls passing, drawn into a stage surface.
/// The passers are picked from the system and body ids, so one port always shows the same card.
/// </summary>
internal static class Postcards
{
    /// <summary>What a postcard draws from: the flown ship, a hull by art name when it has
    /// loaded, the hulls there are to pick from, and a station's model when it has loaded.</summary>
    internal sealed record ShotArt(ShipModel? Flown, Func<string, ShipModel?> Ship, IReadOnlyList<string> Hulls,
        Func<CatalogueShip, ShipModel?> Station);

    /// <summary>The card's size in pixels at a UI scale: 16:9, 420 wide at 1.</summary>
    public static (int Width, int Height) SizeFor(double uiScale)
        => ((int)Math.Round(420 * uiScale), (int)Math.Round(236 * uiScale));

    /// <summary>Draws the card; false (nothing drawn) while a model it wants is still loading
    /// and <paramref name="refresh"/> allows waiting. <paramref name="bought"/> says what it holds.</summary>
    public static bool Render(Renderer renderer, WorldScene scene, StageTarget surface, ShipVisuals visuals,
        SceneSystem system, IReadOnlyList<Body> bodies, Body docked, ShotArt shots, bool refresh, out string bought)
    {
        bought = "";
        var passers = new List<(ShipModel Model, Vec2 At, double Heading)>();
        // The seed depends only on the system and docked body ids, so one port always picks the
        // same hulls and angles. Products wrap in uint.
        uint seed = system.Id * 2654435761u ^ docked.Id * 40503u;
        for (int i = 0; i < 3 && shots.Hulls.Count > 0; i++)
        {
            // One generator step per passer, so each of the three gets its own hull and angle from
            // the same port seed.
            seed = seed * 1664525u + 1013904223u;
            string name = shots.Hulls[(int)(seed % (uint)shots.Hulls.Count)];
            if (shots.Ship(name) is not { } model)
            {
                // With refresh, an unloaded hull gives up the whole card so it can be drawn
                // complete later. Without refresh the hull is skipped, so fewer than three may
                // pass.
                if (refresh) return false;
                continue;
            }
            // Degrees 0 to 359 from the bits above the low eight. For example, 90 becomes π/2.
            double angle = (seed >> 8) % 360 * Math.PI / 180;
            // Each passer rides one ring further out: 1.3, 1.5 and 1.7 radii from the body's
            // centre.
            var at = docked.Position + new Vec2(Math.Cos(angle), Math.Sin(angle)) * (docked.Radius * (1.3 + 0.2 * i));
            // A quarter turn past its angle, so it heads along its ring.
            passers.Add((model, at, angle + Math.PI / 2));
        }
        if (shots.Flown is null && refresh) return false;

        // The sim's Y becomes the scene's -Z.
        var camera = new SpaceCamera(new Vector3((float)docked.Position.X, 0f, (float)-docked.Position.Y),
            docked.Radius * 4.5, surface.Width, surface.Height, pitch: 55);
        var frame = camera.Frame(0);
        var own = docked.Position + new Vec2(-docked.Radius * 1.15, -docked.Radius * 0.6);
        renderer.RenderStage(surface, in frame, new Vector4(0f, 0f, 0f, 1f), r =>
        {
            scene.Draw(r, camera, bodies, 0);
            if (shots.Flown is { } flown) visuals.Draw(r, flown, 1u, own, 0.6, 0, false, 0, 0, still: true);
            for (int i = 0; i < passers.Count; i++)
                visuals.Draw(r, passers[i].Model, 2u + (uint)i, passers[i].At, passers[i].Heading, 0, true, 0, 0, still: true);
        });
        bought = $"{docked.Name}, {(shots.Flown is null ? "no own ship" : "own ship")}, {passers.Count} passing";
        return true;
    }
}
