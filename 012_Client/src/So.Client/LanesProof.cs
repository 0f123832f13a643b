using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>The map's cross-region lanes, proven through the real map, the real house font and the real shader.</summary>
/// <remarks>
/// Two captures. Before: the systems within reach of the lane's near end are known and the
/// map is given no hidden lane. After: the far end and its neighbours are known as well and
/// the lane is given to the map. Each capture logs what the map drew. Returns 0.
/// </remarks>
internal static class LanesProof
{
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        string outDir, float scale)
    {
        Directory.CreateDirectory(outDir);
        const ulong rootSeed = 6003095174085957721UL;
        var seed = GalaxyGenerator.Generate(rootSeed, false);
        var plan = GalaxyPlanner.Build(rootSeed, 10000, SolStamp.Of(seed));
        var galaxy = PlanGalaxy.Build(plan, seed);
        // Hidden lanes placed over the plan with the dev salt.
        var book = HiddenLaneBook.Place(plan, HiddenLaneBook.DevSalt, 30, 0.5);
        // A lane worth the page: the longest that stays out of the web and inside one region,
        // else the longest of all.
        bool empty(HiddenLane l) => !l.CrossWeb &&
                                    galaxy.RegionOf(l.A) == galaxy.RegionOf(l.B);
        // Falls back to the longest lane of all when no lane passes the filter. First() throws
        // when the book holds no lanes at all.
        var lane = book.Lanes.Where(empty).OrderByDescending(l => l.MapJumps).FirstOrDefault()
                   ?? book.Lanes.OrderByDescending(l => l.MapJumps).First();
        // Both captures stand the map at this near end, and the first one selects it too.
        var here = lane.A;
        var hops = galaxy.JumpHops(here);
        // Systems whose hop count is negative are left out, as are those more than 14 jumps from
        // the near end.
        var before = Enumerable.Range(0, hops.Length)
            .Where(i => hops[i] >= 0 && hops[i] <= 14)
            .Select(i => (uint)i).ToHashSet();
        // After: what is known before, plus the far end and its neighbours.
        var after = before.Concat(galaxy.JumpNeighbours(lane.B)).Append(lane.B).ToHashSet();
        Console.WriteLine($"Lanes proof: lane {lane.Index} {galaxy.Locate(lane.A)?.Name} " +
                          $"to {galaxy.Locate(lane.B)?.Name}, {lane.MapJumps} jump-lengths; " +
                          $"known {before.Count} then {after.Count}.");
        float w = renderer.Width, h = renderer.Height;
        var a = galaxy.Locate(lane.A)!.Value.MapPosition;
        var b = galaxy.Locate(lane.B)!.Value.MapPosition;
        // Pixels per map unit, so the lane spans 80% of the height left after 180 scaled pixels.
        // At h 1080 and scale 1 that is 720 px across the lane. Max keeps the divisor non-zero
        // when both ends share a position.
        double ppl = (h - 180 * scale) * 0.8 / Math.Max(0.001, (b - a).Length);
        var ui = new UiContext();
        var sky = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // Before: no hidden lane given to the map.
        Run(before, [], lane.A, "cx_map_before.png");
        // The after capture selects the far end instead.
        Run(after, [(lane.A, lane.B)], lane.B, "cx_map_after.png");
        return 0;
        void Run(IReadOnlySet<uint> known, IReadOnlyList<(uint A, uint B)> lanes, uint select, string file)
        {
            var map = new GalaxyMap
            {
                OfflineKnown = known,
                OfflineHere = here,
                OfflineGalaxy = galaxy,
                OfflineHiddenLanes = lanes
            };
            map.Toggle();
            map.Select(select);
            // Once as selected, then twice at the midpoint between the lane's ends, so nothing
            // is still animating into its place when the frame is kept.
            for (int pass = 0; pass < 3; pass++)
            {
                if (pass == 1) map.SetView((a.X + b.X) / 2, (a.Y + b.Y) / 2, ppl);
                renderer.BeginClassicFrame(sky);
                // The pointer sits off-screen so no hover state colours the capture.
                ui.BeginFrame(w, h, scale, new Vector2(-100f, -100f), false);
                map.Draw(ui, title, body, small);
                uiRenderer.Render(ui.Draw, (int)w, (int)h);
            }
            // Only the last of the three passes is kept.
            UiGallery.Finish(renderer, Path.Combine(outDir, file));
            Console.WriteLine($"  {file}: {map.Last.Stars} systems on screen, " +
                              $"{map.Last.Lanes} lanes, {map.HiddenLanesDrawn} hidden lane(s), " +
                              $"route {map.OfflineRoute?.Jumps.ToString() ?? "none"}");
        }
    }
}
