using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Fleet;
using So.Sim.History;
using So.Sim.Territory;
using So.Sim.Social;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// Renders the galaxy map screen the way it looks in use, at the client's window size. It times each view's draw and
/// submit, times the route planner against the fewest-jumps search, and saves a capture of every view. Optional modes set
/// up proof scenes for territory shading, for gates with tolls and fuel stops, and for danger cards. A golden capture
/// checks a fixed scene against a reference image.
/// </summary>
internal static class GalaxyMapGallery
{
    /// <summary>
    /// Exit code is 0 on every path that returns. Captures are written beside outPath, and the two
    /// proof modes write into their own folders.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath, string[] args, float scale)
    {
        int w = renderer.Width, h = renderer.Height;
        var galaxy = Galaxy.Launch;
        // The system id is parsed with the invariant culture. Without --here the map starts at
        // system 0.
        uint here = Program.ArgValue(args, "--here") is { } sh ? uint.Parse(sh, System.Globalization.CultureInfo.InvariantCulture) : 0;
        string knownArg = Program.ArgValue(args, "--known") ?? "all";

        galaxy.RegionOf(here);
        var hops = galaxy.JumpHops(here);
        var known = new HashSet<uint>();
        if (knownArg == "all")
        {
            for (uint id = 0; id < galaxy.WebCount; id++) known.Add(id);
        }
        else
        {
            // Any --known value other than "all" is a count of the nearest reachable systems to
            // treat as known.
            int near = int.Parse(knownArg, System.Globalization.CultureInfo.InvariantCulture);
            // Unreachable systems (negative hop count) are left out. Ties on hop count go by id,
            // so the same count always yields the same set. The start itself has zero hops and is
            // taken first; for example --known 50 means the start plus its 49 nearest.
            foreach (int i in Enumerable.Range(0, hops.Length).Where(i => hops[i] >= 0).OrderBy(i => hops[i]).ThenBy(i => i).Take(near)) known.Add((uint)i);
        }
        Console.WriteLine($"Galaxy {galaxy.AllCount:N0} systems ({(galaxy.Plan is null ? "launch" : "plan")}); known {known.Count:N0}; screen {w}x{h} at scale {scale}.");

        var map = new GalaxyMap { OfflineKnown = known, OfflineHere = here };
        map.Toggle();
        var ui = new UiContext();
        var sky = new SkyConstants
        {
            Camera = new System.Numerics.Vector4(0f, 0f, w / 140f, 0f),
            Screen = new System.Numerics.Vector4(w, h, 0f, 0f),
        };

        // The farthest known system that can be reached, for the route.
        uint far = (uint)Enumerable.Range(0, hops.Length).Where(i => known.Contains((uint)i) && hops[i] >= 0)
            .OrderByDescending(i => hops[i]).First();

        (double compose, double submit) Run(int frames, string? save)
        {
            // dT times map.Draw building the UI draw list, and dU times uiRenderer.Render
            // submitting it, so the two costs are reported apart.
            var dT = new List<double>();
            var dU = new List<double>();
            for (int f = 0; f < frames; f++)
            {
                renderer.BeginClassicFrame(sky);
                ui.BeginFrame(w, h, scale, new System.Numerics.Vector2(-100, -100));
                long a0 = System.Diagnostics.Stopwatch.GetTimestamp();
                map.Draw(ui, title, body, small);
                long a1 = System.Diagnostics.Stopwatch.GetTimestamp();
                uiRenderer.Render(ui.Draw, w, h);
                long a2 = System.Diagnostics.Stopwatch.GetTimestamp();
                dT.Add(System.Diagnostics.Stopwatch.GetElapsedTime(a0, a1).TotalMilliseconds);
                dU.Add(System.Diagnostics.Stopwatch.GetElapsedTime(a1, a2).TotalMilliseconds);
            }
            // Only the last of the frames is saved. No golden path is passed, so nothing is
            // compared.
            if (save is not null) UiGallery.Finish(renderer, save, null, false);
            return (MedianMs(dT), MedianMs(dU));
        }

        void Frame(int frames) => Run(frames, null);

        // The first frame is timed apart from the medians. The label names the index and the
        // opening view as part of its cost, which the later frames do not repeat.
        long firstStart = System.Diagnostics.Stopwatch.GetTimestamp();
        Frame(1);
        Console.WriteLine($"First frame (index, opening view): {System.Diagnostics.Stopwatch.GetElapsedTime(firstStart).TotalMilliseconds:0.0} ms.");

        // Captures share this stem, e.g. an outPath of out/map.png gives out/map_1_opening.png,
        // out/map_2_wide.png and so on.
        string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!, Path.GetFileNameWithoutExtension(outPath));
        // Where the map opens, and the zoom every other view is measured against.
        var (openX, openY, oppl) = map.View;
        // Twenty frames per view; the printed numbers are the medians and the last frame is the capture.
        void Cost(string name, string @file)
        {
            var a = Run(20, stem + "_" + @file + ".png");
            Console.WriteLine($"{name,-10} on screen {map.Last.Stars,7:N0}  lanes {map.Last.Lanes,7:N0}  look {map.Last.Look,-8}  draw {a.compose,6:0.00} ms  submit {a.submit,6:0.00} ms  ({oppl:0.###} px/ly opening)");
        }
        Cost("opening", "1_opening");
        // Zoom is in pixels per light year, so halving it shows twice the width around the same
        // centre.
        map.SetView(openX, openY, oppl * 0.5);
        Cost("wide", "2_wide");
        map.SetView(openX, openY, oppl * 0.2);
        Cost("middle", "2b_middle");

        // The whole known map, scaled to fit the space the panels leave.
        double span = Math.Max(Math.Max(KnownSpan(galaxy, known, 0), KnownSpan(galaxy, known, 1)), 6);
        var c = Centre(galaxy, known);
        // Width loses 180 and 380 pixels (times scale) to the panels and height loses 180; the 0.9
        // leaves a margin. Example: 1920x1080 at scale 1 with a 100 ly span gives min(13.6, 9.0) *
        // 0.9 = 8.1 px/ly. The span has a floor of 6 so that a tiny known set cannot produce an
        // enormous zoom.
        double sheetScale = Math.Min((w - 180 * scale - 380 * scale) / span, (h - 180 * scale) / span) * 0.9;
        map.SetView(c.X, c.Y, sheetScale);
        Cost("whole", "3_whole");

        map.SetView(openX, openY, oppl * 2.5);
        Cost("close", "4_close");
        // The selection is made before the whole-map view, so the route to it is drawn across the
        // full known map.
        map.Select(far);
        map.SetView(c.X, c.Y, sheetScale);
        Frame(2);
        UiGallery.Finish(renderer, stem + "_5_route.png", null, false);
        var costs = new List<double>(); var costsOld = new List<double>();
        // Repeated, so the printed figure is a median rather than a single noisy reading.
        const int reps = 7;
        PlannedRoute? planned = null; List<uint>? oldW = null;
        for (int r = 0; r < reps; r++)
        {
            long a0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Both searches get the same From, To and Passable predicate, so their timings and
            // jump counts compare like for like.
            planned = RoutePlanner.Plan(galaxy, new RouteRequest { From = here, To = far, Passable = known.Contains });
            costs.Add(System.Diagnostics.Stopwatch.GetElapsedTime(a0).TotalMilliseconds);
            long a1 = System.Diagnostics.Stopwatch.GetTimestamp();
            oldW = galaxy.JumpRoute(here, far, known.Contains);
            costsOld.Add(System.Diagnostics.Stopwatch.GetElapsedTime(a1).TotalMilliseconds);
        }
        // A jump route lists systems including both ends, so jumps are one fewer than its count.
        // When no route is found this prints -1.
        Console.WriteLine($"Route planner (A*): Sol to system {far}, {planned?.Jumps ?? 0:N0} jumps through {known.Count:N0} known systems: median {MedianMs(costs):0.00} ms, worst {costs.Max():0.00} ms" +
            $" (fewest-jumps search: {(oldW?.Count ?? 0) - 1:N0} jumps, median {MedianMs(costsOld):0.00} ms).");
        Console.WriteLine($"Galaxy map sheets: {stem}_1_opening.png ... _5_route.png");

        string? territoryDir = Program.ArgValue(args, "--territory-proof");
        // --territory-proof takes precedence: when both flags are given, only the territory proof
        // runs.
        if (territoryDir is not null) return TerritoryProof(renderer, uiRenderer, title, body, small, galaxy, here, known, territoryDir, scale, ui, sky);

        string? proofDir = Program.ArgValue(args, "--proof");
        if (proofDir is not null) return Proof(renderer, uiRenderer, title, body, small, galaxy, here, known, proofDir, scale, ui, sky);

        return 0;
    }

    /// <summary>Territory shading off and on in several views (the whole map, the opening view zoomed out and in, a minor
    /// holder's system and a player realm), with the median frame cost of each and the cost of the first frame on.</summary>
    private static int TerritoryProof(
        Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        Galaxy galaxy, uint here, HashSet<uint> known, string dir, float scale, UiContext ui, SkyConstants sky)
    {
        // Each proof view is saved twice into this folder, once with territory off and once with
        // it on.
        Directory.CreateDirectory(dir);
        int w = renderer.Width, h = renderer.Height;
        string world = galaxy.Plan is null ? "launch" : "plan";
        var hops = galaxy.JumpHops(here);

        var realm = new HashSet<uint>();
        if (galaxy.Plan is null)
        {
            // A player realm around a system twelve jumps out: everything within two jumps of it outside the protected core.
            uint realmCentre = known.Where(id => id < hops.Length && hops[(int)id] == 12).OrderBy(id => id).FirstOrDefault();
            // FirstOrDefault gives 0 when no known system is exactly twelve jumps out, and the
            // realm then centres on system 0.
            var afar = galaxy.JumpHops(realmCentre);
            // The realm is every known system at zero to two jumps from its centre, minus the
            // protected core.
            realm = known.Where(id => id < afar.Length && afar[(int)id] is >= 0 and <= 2 && !galaxy.IsProtectedCore(id)).ToHashSet();
        }
        var map = new GalaxyMap
        {
            OfflineKnown = known, OfflineHere = here,
            OfflineTerritory = id => realm.Contains(id) ? new TerritoryOwner("p:Ashen Compact", "Ashen Compact (player realm)", TerritoryField.Condition(0x18C29CU, false)) : null,
        }; map.Toggle();
        // No fade in flight, so the captured palette is the map's own rather than a frame partway up its ease.
        GalaxyMap.FixedTime = 3.25f;
        // Both of these statics are process-wide. The finally below resets them even if a capture
        // throws, so later screens are not left on a frozen clock.
        GalaxyMap.TerritorySynchronous = true;
        // Every MapProofPanel call overwrites this with its own first frame. The printed value is
        // therefore the latest "on" panel's first frame.
        double firstOn = 0;
        try
        {
        map.Draw(ui, title, body, small);
        var (openX, openY, openZoom) = map.View;
        double sSpan = Math.Max(Math.Max(KnownSpan(galaxy, known, 0), KnownSpan(galaxy, known, 1)), 6);
        var cc = Centre(galaxy, known);
        double sScale = Math.Min((w - 180 * scale - 380 * scale) / sSpan, (h - 180 * scale) / sSpan) * 0.9;
        // Each view is a map x (Pan), a map y (Offset) and a zoom in px/ly. The "out" view uses
        // the same fit as the whole view in Run.
        var views = new (string What, double Pan, double Offset, double Zoom)[]
        {
            ("out", cc.X, cc.Y, sScale),
            ("middle", openX, openY, openZoom * 0.4),
            ("in", openX, openY, openZoom * 1.6),
        };
        // The nearest system held by a minor holder, and the player realm, when there is one.
        uint? home = known.Where(id => id < hops.Length && hops[(int)id] > 0 && Holders.At(galaxy, id) is { Length: > 0 } hs
                && Holders.Of(hs)?.Role is null or HolderRole.Independent or HolderRole.Aligned)
            .OrderBy(id => hops[(int)id]).ThenBy(id => id).Select(id => (uint?)id).FirstOrDefault();
        // The minor view is added only when some known system other than the start has holders
        // whose role is null, Independent or Aligned; the nearest by hops, then id, is used.
        if (home is { } minor) { var p = galaxy.Locate(minor)!.Value.MapPosition; views = [.. views, ("minor", p.X, p.Y, openZoom * 0.7)]; }
        // The realm is empty on a planned galaxy, so the realm view is skipped there. Otherwise it
        // centres on the realm's lowest id.
        if (realm.Any()) { var r = galaxy.Locate(realm.OrderBy(id => id).First())!.Value.MapPosition; views = [.. views, ("realm", r.X, r.Y, openZoom * 0.9)]; }
        foreach (var (what, pan, offset, zoom) in views)
        {
            map.SetView(pan, offset, zoom);
            // The overlay is turned off only if it is on, so every "off" capture really is off
            // whatever the previous view left. The next Toggle then turns it on.
            if (map.Prefs.Has(MapOverlay.Territory)) map.Prefs.Toggle(MapOverlay.Territory);
            double off = MapProofPanel($"{world}_{what}_territory_off.png");
            map.Prefs.Toggle(MapOverlay.Territory);
            double on = MapProofPanel($"{world}_{what}_territory_on.png");
            // The build figures read here are from after the "on" panel.
            var b = map.TerritoryLast;
            Console.WriteLine($"Territory {world} {what,-7} on screen {map.Last.Stars,7:N0}  picture {b.Width}x{b.Height} from {b.Systems:N0} systems in {b.Ms:0.0} ms (builds so far {map.TerritoryBuilds})  frame draw off {off:0.00} ms, on {on:0.00} ms (first frame on, with the assignment and the build: {firstOn:0.0} ms)");
        }
        }
        finally
        {
            GalaxyMap.FixedTime = null;
            GalaxyMap.TerritorySynchronous = false;
        }
        Console.WriteLine("Territory proof: " + dir);
        return 0;

        double MapProofPanel(string file)
        {
            // Fifteen frames; the first one's draw time is kept apart, the median is returned and the last frame is saved.
            var timings = new List<double>();
            for (int f = 0; f < 15; f++)
            {
                renderer.BeginClassicFrame(sky);
                ui.BeginFrame(w, h, scale, new System.Numerics.Vector2(-100, -100));
                long a = System.Diagnostics.Stopwatch.GetTimestamp();
                map.Draw(ui, title, body, small);
                timings.Add(System.Diagnostics.Stopwatch.GetElapsedTime(a).TotalMilliseconds);
                if (f == 0) firstOn = timings[0];
                uiRenderer.Render(ui.Draw, w, h);
            }
            UiGallery.Finish(renderer, Path.Combine(dir, file), null, false);
            timings.Sort();
            // With 15 timings, index 7 is the exact median.
            return timings[timings.Count / 2];
        }
    }

    /// <summary>A route through gates with tolls, a waypoint and bookmarks: the search, the route view, the route priced
    /// with a half tank and fuel stops, and the minimap over the waypoint.</summary>
    private static int Proof(
        Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        Galaxy galaxy, uint here, HashSet<uint> known, string dir, float scale, UiContext ui, SkyConstants sky)
    {
        Directory.CreateDirectory(dir);
        int w = renderer.Width, h = renderer.Height;
        GalaxyMap.FixedTime = 3.25f;
        var hops = galaxy.JumpHops(here);

        // The placed NPC gates in the home web, each pair added from both ends.
        var gates = new List<KnownGateInfo>();
        // The record carries only the galaxy seed, so placement follows from that seed.
        var npcGates = So.Sim.Territory.NpcGates.Place(galaxy, new So.Sim.History.HistoryRecord { GalaxySeed = galaxy.Seed });
        // Only gates whose near end lies in web 0 are used.
        foreach (var g in npcGates.Where(p => galaxy.WebOf(p.Near) == 0))
        {
            // The toll is priced on the difference in hop counts when both ends are reachable and
            // the far end is not the start, otherwise on MapJumps. Example: far at 9 hops and near
            // at 4 gives DefaultToll(5, MapJumps).
            long tariff = So.Sim.Territory.GateWorks.DefaultToll(g.Far < hops.Length && hops[(int)g.Far] > 0 && hops[(int)g.Near] >= 0 ? Math.Abs(hops[(int)g.Far] - hops[(int)g.Near]) : g.MapJumps, g.MapJumps);
            // Each pair is added once per end so that both systems list the gate.
            gates.Add(new KnownGateInfo { GateId = g.NearGate, SystemId = g.Near, LinkGateId = g.FarGate, LinkSystemId = g.Far, Toll = tariff, Npc = g.Faction, LegJumps = g.MapJumps, VoidJumps = g.VoidJumps });
            gates.Add(new KnownGateInfo { GateId = g.FarGate, SystemId = g.Far, LinkGateId = g.NearGate, LinkSystemId = g.Near, Toll = tariff, Npc = g.Faction, LegJumps = g.MapJumps, VoidJumps = g.VoidJumps });
        }
        // Without any placed gate, one pair from a known system six jumps out to the farthest known system.
        if (gates.Count == 0)
        {
            // This fallback needs a known system exactly six jumps out. First throws without one.
            uint from = (uint)Enumerable.Range(0, hops.Length).Where(i => known.Contains((uint)i) && hops[i] == 6).First();
            uint to = (uint)Enumerable.Range(0, hops.Length).Where(i => known.Contains((uint)i) && hops[i] >= 0).MaxBy(i => hops[i]);
            gates.Add(new KnownGateInfo { GateId = 1, SystemId = from, LinkGateId = 2, LinkSystemId = to, Toll = 450, LegJumps = hops[(int)to] - 6 });
            gates.Add(new KnownGateInfo { GateId = 2, SystemId = to, LinkGateId = 1, LinkSystemId = from, Toll = 450, LegJumps = hops[(int)to] - 6 });
        }

        // The gate nearest to here; the route goes to its far end by way of a waypoint a third of the way out.
        var glint = gates.OrderBy(g => g.SystemId >= hops.Length || hops[(int)g.SystemId] < 0 ? int.MaxValue : hops[(int)g.SystemId]).First();
        // Gates at unreachable systems sort last through int.MaxValue. The route then ends at the
        // far side of the nearest gate.
        var far = glint.LinkSystemId;
        var nearHops = galaxy.JumpHops(glint.SystemId);
        // For example, a gate system 12 hops out puts the waypoint 4 hops out; at 7 hops, 7 / 3 =
        // 2 is raised to 3.
        int third = Math.Max(3, hops[(int)glint.SystemId] / 3);
        // From the known systems at that hop count, the one farthest from the gate is chosen. A
        // zero hop count, the gate's own system, is excluded.
        uint mid = (uint)Enumerable.Range(0, hops.Length).Where(i => known.Contains((uint)i) && hops[i] == third && nearHops[i] > 0).MaxBy(i => nearHops[i]);

        var routeGates = gates.Select(g => new RouteGate(g.GateId, g.SystemId, g.LinkSystemId, g.Toll, g.Npc)).ToArray();
        var planned = RoutePlanner.Plan(galaxy, new RouteRequest
        {
            From = here, To = far, Waypoints = [mid], Gates = routeGates, Passable = known.Contains,
        });
        var tRoute = planned.Systems().ToArray();
        foreach (uint sid in tRoute) galaxy.Find(sid);
        // The tank is a third of the lane jumps, at least 4, and the start is half of it. Example:
        // 30 lane jumps gives a tank of 10 starting at 5.
        int tank = Math.Max(4, planned.LaneJumps / 3), tankDefault = tank / 2;

        var map = new GalaxyMap
        {
            OfflineKnown = known, OfflineHere = here,
            OfflineGates = gates,
            OfflineFuel = (tankDefault, tank),
            OfflinePort = id => GameClient.FuelPort(galaxy, id),
            OfflineLongJumps = true,
        };
        map.Prefs.Toggle(MapOverlay.Void);
        map.Toggle();
        map.Select(far);
        map.AddWaypointForSheet(mid);
        map.Prefs.ToggleBookmark(far); map.Prefs.ToggleBookmark(mid);
        foreach (uint sid in tRoute.Take(6).Reverse()) map.Prefs.Visit(sid);

        // Pan and zoom so the whole route fits beside the panels.
        {
        List<Vec2> points = tRoute.Select(s => galaxy.Locate(s)!.Value.MapPosition).ToList();
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        double span = Math.Max(Math.Max(maxX - minX, maxY - minY), 6);
        // Vertical room loses 260 pixels here rather than 180, and the margin is 0.85.
        double scaleTo = Math.Min((w - 180 * scale - 380 * scale) / span, (h - 260 * scale) / span) * 0.85;
        // The centre moves right by 60 screen pixels, turned into light years by dividing by the
        // zoom. At scale 1 and 10 px/ly that is 6 ly.
        map.SetView((minX + maxX) / 2 + 60 * scale / scaleTo, (minY + maxY) / 2, scaleTo);
        }

        // First the search for the waypoint's name, then the route in node view.
        var tHit = galaxy.Locate(mid)!.Value.Name;
        // The search uses the first two letters, or the whole name when it is shorter.
        map.SearchText = tHit[..Math.Min(2, tHit.Length)];
        Save("mga_search.png");
        // The search is cleared so it does not show in the route capture.
        map.SearchText = "";
        map.NodeView = true;
        Save("mga_route.png");

        // The same route with half a tank, so it names its fuel stops.
        var tPlanned = RoutePlanner.Plan(galaxy, new RouteRequest
        {
            From = here, To = far, Waypoints = [mid], Gates = routeGates, Passable = known.Contains,
            TankJumps = tank / 2, FullTankJumps = tank, Port = id => GameClient.FuelPort(galaxy, id),
        });
        // With half a tank against a tank sized from the route, the planner has to name fuel
        // stops; when it cannot cover the route it reports FuelShort.
        Console.WriteLine($"Proof route: {galaxy.Locate(here)!.Value.Name} via {tHit} to {galaxy.Locate(far)!.Value.Name}: {tPlanned.Jumps} jumps ({tPlanned.GateLegs} gate leg, toll {tPlanned.Tolls:N0} cr), " +
            $"tank {tank / 2}/{tank} jumps, fuel stops {tPlanned.FuelStops.Count} ({string.Join(", ", tPlanned.FuelStops.Select(s => galaxy.Locate(s)!.Value.Name))}){(tPlanned.FuelShort ? ", SHORT" : "")}.");

        // And the minimap with the list open, zoomed in on the waypoint.
        map.NodeView = false;
        map.Prefs.Toggle(MapOverlay.Hazards);
        map.ListOpen = true;
        // The zoom is the current one after the fit above, and the waypoint view is three times
        // closer.
        var (_, _, offlineZoom) = map.View;
        map.SetView(galaxy.Locate(mid)!.Value.MapPosition.X, galaxy.Locate(mid)!.Value.MapPosition.Y, offlineZoom * 3);
        Save("mga_minimap.png");
        GalaxyMap.FixedTime = null;
        Console.WriteLine("MG-A proof: " + Path.Combine(dir, "mga_search.png") + ", mga_route.png, mga_minimap.png");
        return 0;

        // Several frames are drawn and only the last one is captured.
        void Save(string file, int frames = 3)
        {
            for (int f = 0; f < frames; f++)
            {
                renderer.BeginClassicFrame(sky);
                ui.BeginFrame(w, h, scale, new System.Numerics.Vector2(-100, -100));
                map.Draw(ui, title, body, small);
                uiRenderer.Render(ui.Draw, w, h);
            }
            UiGallery.Finish(renderer, Path.Combine(dir, file), null, false);
        }
    }

    /// <summary>Danger readings on the map: the overview for a fresh pilot and for one the league dislikes, one card per
    /// danger level, and the dangerous card again once the pilot stands well with the pirates.</summary>
    public static int RunDangerProof(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string dir, float scale)
    {
        Directory.CreateDirectory(dir);
        int w = renderer.Width, h = renderer.Height;
        var galaxy = Galaxy.Launch;
        uint here = 0;
        var hops = galaxy.JumpHops(here);
        // Known is the 400 nearest reachable systems, by hops and then id, so the scene repeats
        // run to run.
        var known = Enumerable.Range(0, galaxy.WebCount).Where(i => hops[i] >= 0).OrderBy(i => hops[i]).ThenBy(i => i)
            .Take(400).Select(i => (uint)i).ToHashSet();
        var points = new Dictionary<string, double>(StringComparer.Ordinal) { ["league"] = -2_000, ["sol"] = 400 };
        // A new standing is built on every Read from the current points. Changing points therefore
        // changes the next draw, and a missing key reads as 0.
        PilotStanding Pilot() => new(p => StandingRules.Level(points.GetValueOrDefault(p)), _ => false, (uint _) => false);
        DangerReading Read(uint id) => MapDanger.DangerTo(Pilot(), galaxy, id, MapDanger.BookAt(galaxy, id));
        var map = new GalaxyMap
        {
            OfflineKnown = known, OfflineHere = here,
            OfflineDanger = Read,
        }; map.Toggle();
        // No fade in flight, so the captured palette is the map's own rather than a frame partway up its ease.
        GalaxyMap.FixedTime = 2.5f;
        var ui = new UiContext();
        var sky = new SkyConstants
        {
            Camera = new System.Numerics.Vector4(0f, 0f, w / 140f, 0f),
            Screen = new System.Numerics.Vector4(w, h, 0f, 0f),
        };

        void Save(string n) { for (int f = 0; f < 3; f++) { renderer.BeginClassicFrame(sky); ui.BeginFrame(w, h, scale, new System.Numerics.Vector2(-100, -100)); map.Draw(ui, title, body, small); uiRenderer.Render(ui.Draw, w, h); } UiGallery.Finish(renderer, Path.Combine(dir, n), null, false); }
        // Picks the nearest match other than the start, by hops and then id. First throws if none
        // qualifies.
        uint Pick(Func<uint, bool> where) => known.Where(id => id != here && where(id)).OrderBy(id => hops[(int)id]).ThenBy(id => id).First();

        // These picks run while points still holds the league at -2000, so each one reads at its
        // level under those standings.
        uint hostile = Pick(id => Holders.At(galaxy, id) == "Colony League" && Read(id).Level == Danger.Hostile);
        uint dangerous = Pick(id => Holders.At(galaxy, id) == "Tithers" && Read(id).Level == Danger.Dangerous);
        uint neutral = Pick(id => Holders.At(galaxy, id) == "Independent" && Read(id).Level == Danger.Caution);
        uint safe = Pick(id => galaxy.IsProtectedCore(id) && Read(id).Level == Danger.Safe);

        try
        {
            // The overview around here, at a zoom taken from the span of the known systems.
            var pts = known.Select(id => galaxy.Locate(id)!.Value.MapPosition).ToList();
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            double span = Math.Max(Math.Max(maxX - minX, maxY - minY), 6);
            double sc = Math.Min((w - 180 * scale - 380 * scale) / span, (h - 260 * scale) / span);
            map.SetView(galaxy.Locate(here)!.Value.MapPosition.X, galaxy.Locate(here)!.Value.MapPosition.Y, sc * 2.2);
            // The standings are copied and cleared to give the fresh pilot all zeros; they are put
            // back after this capture.
            var oh = new Dictionary<string, double>(points, StringComparer.Ordinal); points.Clear();
            Save("danger_overview_fresh_pilot.png");
            Console.WriteLine($"Fresh pilot: " + string.Join(", ", known.GroupBy(id => Read(id).Level).OrderBy(gr => gr.Key).Select(gr => $"{gr.Key} {gr.Count()}")));
            // The pilot's standings back, with the league against them.
            foreach (var kv in oh) points[kv.Key] = kv.Value;
            Save("danger_overview_barred_by_league.png");
            Console.WriteLine($"Barred by the League: " + string.Join(", ", known.GroupBy(id => Read(id).Level).OrderBy(gr => gr.Key).Select(gr => $"{gr.Key} {gr.Count()}")));

            // One card per level, each on the nearest system that reads at it.
            foreach (var (id, file) in new[] { (hostile, "danger_hostile_card.png"), (dangerous, "danger_dangerous_card.png"), (neutral, "danger_neutral_card.png"), (safe, "danger_safe_card.png") })
            {
                map.Select(id);
                var at = galaxy.Locate(id)!.Value.MapPosition; map.SetView(at.X, at.Y, sc * 4);
                Save(file);
                Console.WriteLine($"{file}: {galaxy.Locate(id)!.Value.Name} ({Holders.At(galaxy, id)}), {Read(id).Level}: {string.Join(", ", Read(id).Reasons)}");
            }

            // The dangerous card again, with the pilot well liked by the pirates.
            points["glints"] = 2_000;
            // The glints entry is added on top of the restored standings, so the league stays at
            // -2000.
            map.Select(dangerous);
            var q = galaxy.Locate(dangerous)!.Value.MapPosition; map.SetView(q.X, q.Y, sc * 4);
            Save("danger_pirate_friend_card.png");
            Console.WriteLine($"danger_pirate_friend_card.png: {galaxy.Locate(dangerous)!.Value.Name}, {Read(dangerous).Level}: {string.Join(", ", Read(dangerous).Reasons)}");
        }
        finally { GalaxyMap.FixedTime = null; }
        Console.WriteLine("Danger proof: " + dir);
        return 0;
    }

    public static int RunGolden(
        Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        string outPath, string goldenPath, bool updateGolden)
    {
        // The scene is fixed: start 0, the 80 nearest systems, the clock held, and UI scale 1, so
        // the capture does not depend on the caller's scale.
        int w = renderer.Width, h = renderer.Height;
        // A fixed scene: the 80 nearest systems, the farthest of them selected, and one gate pair between a system three
        // jumps out and a known neighbour of the selected one.
        var galaxy = Galaxy.Launch;
        uint here = 0;
        var hops = galaxy.JumpHops(here);
        var known = Enumerable.Range(0, galaxy.WebCount).Where(i => hops[i] >= 0).OrderBy(i => hops[i]).ThenBy(i => i)
            .Take(80).Select(i => (uint)i).ToHashSet();
        uint far = known.OrderByDescending(i => hops[(int)i]).ThenBy(i => i).First();
        // Last picks the highest id three jumps out, excluding the selected system.
        uint gateFrom = known.Where(i => hops[(int)i] == 3 && i != far).OrderBy(i => i).Last();
        uint gateTo = galaxy.JumpNeighbours(far).Where(known.Contains).OrderBy(i => i).First();
        var gates = new[]
        {
            new KnownGateInfo { GateId = 1, SystemId = gateFrom, LinkGateId = 2, LinkSystemId = gateTo, Toll = 452, LegJumps = 4, VoidJumps = 3 },
            new KnownGateInfo { GateId = 2, SystemId = gateTo, LinkGateId = 1, LinkSystemId = gateFrom, Toll = 452, LegJumps = 4, VoidJumps = 3 },
        };

        var map = new GalaxyMap
        {
            OfflineKnown = known, OfflineHere = here,
            OfflineGates = gates,
            OfflineFuel = (1, 2),
            OfflinePort = id => id % 3 == 0 || id == here,
        };
        map.Prefs.Toggle(MapOverlay.Void); map.Prefs.Toggle(MapOverlay.Hazards);
        map.Toggle();
        map.Select(far);
        map.AddWaypointForSheet(gateFrom);
        map.Prefs.ToggleBookmark(far);
        GalaxyMap.FixedTime = 2.5f;
        try
        {
            var ui = new UiContext();
            var sky = new SkyConstants
            {
                Camera = new System.Numerics.Vector4(0f, 0f, w / 140f, 0f),
                Screen = new System.Numerics.Vector4(w, h, 0f, 0f),
            };
            for (int i = 0; i < 3; i++)
            {
                renderer.BeginClassicFrame(sky);
                ui.BeginFrame(w, h, 1f, new System.Numerics.Vector2(-100, -100));
                map.Draw(ui, title, body, small);
                uiRenderer.Render(ui.Draw, w, h);
            }
        }
        finally
        {
            GalaxyMap.FixedTime = null;
        }
        // Finish's result is the exit code. The capture is taken after the clock is released, from
        // the frames already drawn.
        return UiGallery.Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>The whole known map's span along one axis, in light years.</summary>
    private static double KnownSpan(Galaxy g, HashSet<uint> known, int axis)
    {
        // With no located system this returns double.MinValue - double.MaxValue, which is negative
        // infinity; callers floor the span at 6.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (uint id in known)
            if (g.Locate(id) is { } s)
            {
                double c = axis == 0 ? s.MapPosition.X : s.MapPosition.Y;
                lo = Math.Min(lo, c); hi = Math.Max(hi, c);
            }
        return hi - lo;
    }

    /// <summary>
    /// The centre of the known systems' bounding box. With none located, MaxValue + MinValue gives
    /// (0, 0).
    /// </summary>
    private static (double X, double Y) Centre(Galaxy g, HashSet<uint> known)
    {
        double lox = double.MaxValue, hix = double.MinValue, loy = double.MaxValue, hiy = double.MinValue;
        foreach (uint id in known)
            if (g.Locate(id) is { } s) { lox = Math.Min(lox, s.MapPosition.X); hix = Math.Max(hix, s.MapPosition.X); loy = Math.Min(loy, s.MapPosition.Y); hiy = Math.Max(hiy, s.MapPosition.Y); }
        return ((lox + hix) / 2, (loy + hiy) / 2);
    }

    /// <summary>
    /// Sorts the caller's list in place and takes the upper middle: with 20 entries, index 10. An
    /// empty list throws.
    /// </summary>
    internal static double MedianMs(List<double> v) { v.Sort(); return v[v.Count / 2]; }
}
