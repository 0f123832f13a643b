using System.Diagnostics;
using System.Numerics;
using SDL;
using So.Client.Gfx;
using So.Client.Mining;
using So.ClientCore;
using So.ClientCore.Bot;
using So.ClientCore.Tutorial;
using So.Patcher;
using So.Sim;
using So.Sim.Flight;
using So.Sim.World;
using So.UI;
using Velopack;
using Vortice.DXGI;
using static SDL.SDL3;

namespace So.Client;

public static partial class Program
{
    public static int Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks are handled here and end the process.
        VelopackApp.Build().Run();
        // System starts end here with 0, before any profile, crash handler or window is set up.
        if (args.Any(StartArgs.IsSystem))
            return 0;

        // Exit codes of this program: 0 done, 1 failed, 2 bad profile, 3 no Direct3D 11.
        if (UserFolder.Configure(args) is { } profileError)
        {
            Console.Error.WriteLine(profileError);
            return 2;
        }
        // Installed after UserFolder.Configure, so a bad profile argument ends the process before
        // any crash handler is in place.
        CrashReporting.Install(CrashReports.DefaultFolder);
        if (args.Contains("--crash-test"))
        {
            CrashReporting.ForceCrash(CrashReports.DefaultFolder);
            return 1;
        }
        // Play reads Headless.Active and its window flags, so this must run first.
        if (Headless.Wanted(args))
            Headless.Enable();

        string? repoRoot = FindRepoRoot(AppContext.BaseDirectory);
        // The tools run before SDL starts; Play runs only when no tool was asked for.
        return RunTool(args, repoRoot) ?? Play(args, repoRoot);
    }

    /// <summary>The modes that draw nothing: each runs to its result before a window opens.
    /// Null when the command line asks for none of them.</summary>
    internal static int? RunTool(string[] args, string? repoRoot)
    {
        // The value after the switch is taken as the feed only when it is not another switch, so
        // "--update-check-test --apply" checks the built-in feed and applies.
        if (args.Contains("--update-check-test"))
            return Updater.RunCheckTest(ArgValue(args, "--update-check-test") is { } feed && !feed.StartsWith("--") ? feed : Updater.BuiltInFeed,
                args.Contains("--apply"));
        if (ArgValue(args, "--patch-test") is { } store)
            return PatchTest(store, args);
        int skin = Array.IndexOf(args, "--make-skin");
        // --make-skin needs a value after it, and its second value defaults to "". Given as the
        // last argument it asks for nothing, and the command line falls through to Play. Without a
        // repository root it does nothing and ends with 0.
        if (skin >= 0 && skin + 1 < args.Length)
            return repoRoot != null ? SkinTool.Make(repoRoot, args[skin + 1], skin + 2 < args.Length ? args[skin + 2] : "") : 0;
        return null;
    }

    /// <summary>The content patcher against <paramref name="store"/> (a URL or a local folder):
    /// brings the content folder to the signed manifest's version, 0 when it is playable.</summary>
    private static int PatchTest(string store, string[] args)
    {
        // This blocks on the patch, which is fine here: no window or UI loop is running yet.
        PatchResult result = ContentPatcher(store, args).RunAsync().GetAwaiter().GetResult();
        Console.WriteLine($"Patch test: {result.Outcome}, content {result.Manifest?.Version ?? "none"}: {result.Message} " +
            $"({result.BlobsDownloaded} files, {result.BytesDownloaded} bytes downloaded, {result.Repaired} repaired, {result.Removed} removed)");
        // Only a playable content folder ends with 0; any other outcome gives 1, even when files
        // were repaired.
        return result.Playable ? 0 : 1;
    }

    /// <summary>The patcher for this install: the manifest checked against the build's content key
    /// (or <c>--catalog-key</c>), the content kept in <c>--content-dir</c> or beside the program.</summary>
    private static So.Patcher.Patcher ContentPatcher(string store, string[] args) => new(new PatchOptions
    {
        ContentUrl = store,
        PublicKey = CatalogBoot.KeyFrom(args),
        ContentDir = ArgValue(args, "--content-dir") ?? AppContext.BaseDirectory,
        ClientVersion = Updater.GameVersion(Updater.BuiltInFeed),
        Log = Console.WriteLine,
    });

    /// <summary>Where the launcher looks for content: SO_CONTENT_URL, else the store folder beside the program.</summary>
    private static string ContentStore =>
        Environment.GetEnvironmentVariable("SO_CONTENT_URL") is { Length: > 0 } url ? url : Path.Combine(AppContext.BaseDirectory, "content");

    private static unsafe int Play(string[] args, string? repoRoot)
    {
        bool headless = Headless.Active;
        bool agentWanted = AgentRunner.Wanted(args), qaWanted = QaPlan.Wanted(args), pirate = PirateGoalSource.Wanted(args);
        bool bot = args.Contains("--bot", StringComparer.OrdinalIgnoreCase) || args.Contains("--bot-mode", StringComparer.OrdinalIgnoreCase);
        bool noFocus = WindowFocus.Wanted(args, bot);
        WindowArg? placed = WindowArg.Parse(ArgValue(args, "--window"));
        string baseDir = AppContext.BaseDirectory, shaderDir = Path.Combine(baseDir, "Shaders");

        if (!SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO | SDL_InitFlags.SDL_INIT_EVENTS))
        {
            Console.Error.WriteLine("SDL: " + SDL_GetError());
            return 1;
        }
        SDL_Rect usable;
        SDL_DisplayID display = SDL_GetPrimaryDisplay();
        SDL_GetDisplayUsableBounds(display, &usable);
        // --window gives the exact size, and the same bounds later centre the window when no
        // --window is given.
        var (width, height) = placed is { } p ? (p.W, p.H) : WindowPlacement.InitialSize(usable.w, usable.h);
        WindowFocus.BeforeCreate(new WindowFocus.HintsOnly(), noFocus);
        SDL_Window* window = SDL_CreateWindow("Something Online", width, height,
            WindowFocus.CreateFlags(placed != null, true, Headless.WindowFlags, noFocus));
        if (window == null)
        {
            Console.Error.WriteLine("SDL window: " + SDL_GetError());
            return 1;
        }
        var (x, y) = placed is { } at ? (at.X, at.Y) : WindowPlacement.Centred(usable.x, usable.y, usable.w, usable.h, width, height);
        SDL_SetWindowPosition(window, x, y);
        // A headless window is never shown.
        if (!headless)
            WindowFocus.Show(new WindowFocus.Sdl(window), noFocus);

        // The graphics device: Direct3D 11 on the card the player asked for (--gpu) or the best one.
        long videoMb;
        // Only a missing Direct3D library is handled here, with exit code 3 once SDL is shut down;
        // any other failure in the adapter listing propagates.
        try
        {
            using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            var (cards, byPreference, adapters) = AdapterChoice.List(factory);
            AdapterChoice.Card? card = AdapterChoice.Pick(cards, byPreference, ArgValue(args, "--gpu"));
            CrashReporting.Cards = AdapterChoice.Describe(cards);
            CrashReporting.Gpu = card?.Name;
            // With no card picked the video memory is 0, and WatchSettings gets that 0.
            videoMb = card?.DedicatedMb ?? 0;
            // The adapters are only read for names and memory, then released; the Renderer opens
            // its own device.
            foreach (IDXGIAdapter1 adapter in adapters)
                adapter.Dispose();
        }
        catch (DllNotFoundException)
        {
            Console.Error.WriteLine("No Direct3D 11 on this machine: the game cannot draw here.");
            SDL_DestroyWindow(window);
            SDL_Quit();
            return 3;
        }

        int pw, ph;
        SDL_GetWindowSizeInPixels(window, &pw, &ph);
        var hwnd = SDL_GetPointerProperty(SDL_GetWindowProperties(window), SDL_PROP_WINDOW_WIN32_HWND_POINTER, IntPtr.Zero);
        using var renderer = new Renderer(hwnd, pw, ph);
        var (settings, gameplay) = SavedSettings(renderer);
        // This comes after SavedSettings, so the switch overrides the saved render scale. It is
        // read as a factor with the invariant culture ("0.75" on any locale), while the saved
        // value is a percentage divided by 100.
        if (ArgValue(args, "--render-scale") is { } rs && float.TryParse(rs, System.Globalization.CultureInfo.InvariantCulture, out float renderScale))
            renderer.RenderScale = renderScale;
        // An explicit --window or a headless run always stays windowed, whatever was saved.
        if (gameplay.Fullscreen && placed == null && !headless)
            SDL_SetWindowFullscreen(window, true);
        using var uiRenderer = new UiRenderer(renderer, shaderDir);
        float autoScale = WindowPlacement.AutoScale(SDL_GetDisplayContentScale(display), usable.h, pw);
        float uiScale = WindowPlacement.Effective(autoScale, settings.UiScale, pw);
        if (CreateFonts(uiRenderer, uiScale, settings.TextScale * WindowPlacement.AutoText(ph, uiScale)) is not { } fonts)
        {
            Console.Error.WriteLine("No UI fonts found.");
            return 1;
        }
        WatchSettings watch = WatchSettings.From(args, bot, videoMb);
        // This overrides the frame cap that SavedSettings set just before; a cap of 0 or less
        // keeps the saved one.
        if (watch.FpsCap > 0)
            FrameCap.Current = watch.FpsCap;
        CrashReporting.Mode = placed != null ? "windowed at " + ArgValue(args, "--window") : "windowed";

        string? Out(string flag) => ArgValue(args, flag);
        // These proofs need only the renderer and the fonts, so they run before the ship art is
        // loaded.
        if (Out("--ui-gallery") is { } galleryOut)
            return RunUiGallery(args, renderer, uiRenderer, fonts, galleryOut, uiScale);
        if (Out("--lanes-proof") is { } lanes)
            return LanesProof.Run(renderer, uiRenderer, fonts.Bold, fonts.Text, fonts.Small, lanes, uiScale);

        // The art every other mode draws with: the ship catalogue and the starter, the fits, the scene and the rocks.
        string root = repoRoot ?? baseDir;
        var catalogue = new ShipCatalogue(baseDir, root, "ships");
        // This fallback path is used when the catalogue has no starter.
        string starterPath = catalogue.Starter?.LodPaths[0] ?? Path.Combine(baseDir, "assets", "ships", "starter_00_bi18", "starter_00_bi18.glb");
        List<GpuMesh> starter = ModelLoader.Load(renderer, starterPath);
        var art = new Art(catalogue, starter, starterPath, new WorldScene(baseDir, repoRoot),
            new FitModels(renderer, starter, starterPath, ModuleKits.LoadOrEmpty(baseDir), catalogue), new MiningView(renderer, shaderDir, root));
        art.Mining.SetFonts(fonts.Bold, fonts.Text, fonts.Small);
        if (RunGalleries(args, window, renderer, uiRenderer, fonts, uiScale, art, baseDir, shaderDir, repoRoot) is int galleryResult)
            return galleryResult;

        // news.json is read once, when the launcher or the front end first asks: the news and the credits both come from that read.
        using var feedHttp = new HttpClient();
        // Lazy, so news.json is only fetched when the launcher or the front end first asks for
        // .Value. Both then share the one task, and the news and the credits come from that single
        // read.
        var feed = new Lazy<Task<(IReadOnlyList<NewsItem> News, CreditsDoc? Credits)>>(() => NewsFeed.FetchWithCreditsAsync(feedHttp, NewsUrl(ContentStore), CancellationToken.None));
        // Quitting from the launcher is not a failure: the process ends with 0.
        if (!StartArgs.SkipsLauncher(args) && !Launcher(renderer, uiRenderer, uiScale, args, feed))
            return 0;

        return RunGame(args, window, renderer, uiRenderer, fonts, uiScale, autoScale, settings, watch, art, bot, agentWanted, qaWanted, pirate, baseDir, repoRoot, feed);
    }

    /// <summary>The saved settings the start puts in force: the accessibility choices (keys, palette,
    /// flashing, window backing) live, and the gameplay ones the start reads (the frame cap, the render
    /// scale, the camera angle; the caller makes the window fullscreen).</summary>
    internal static (AccessibilitySettings Access, GameplaySettings Gameplay) SavedSettings(Renderer renderer)
    {
        var access = AccessibilitySettings.Load(AccessibilitySettings.DefaultPath);
        access.Apply();
        var gameplay = GameplaySettings.Load(GameplaySettings.DefaultPath);
        FrameCap.Current = gameplay.FrameCapFps;
        // Render scale is saved as a percentage: 75 gives 0.75.
        renderer.RenderScale = gameplay.RenderScale / 100f;
        CameraRig.FlightTilt = CameraRig.TiltFor(gameplay.TopDown);
        return (access, gameplay);
    }

    /// <summary>A gameplay choice made on the settings screen since <paramref name="was"/>, in force as the
    /// start puts it (<see cref="SavedSettings"/>, the window made fullscreen), and the depth layers with it:
    /// the sky's features placed again.</summary>
    internal static unsafe void Chosen(GameplaySettings was, GameplaySettings now, Renderer renderer, SDL_Window* window, WorldScene scene)
    {
        if (now.FrameCapFps != was.FrameCapFps)
            FrameCap.Current = now.FrameCapFps;
        if (now.RenderScale != was.RenderScale)
            renderer.RenderScale = now.RenderScale / 100f;
        if (now.Fullscreen != was.Fullscreen && !Headless.Active)
            SDL_SetWindowFullscreen(window, now.Fullscreen);
        CameraRig.FlightTilt = CameraRig.TiltFor(now.TopDown);
        // Only a change in depth layers places the scene again, on the system it already shows.
        // The tilt above is cheap and applied every time.
        if (now.DepthLayers != was.DepthLayers)
        {
            scene.DepthLayers = now.DepthLayers;
            scene.SetSystem(renderer, scene.System);
        }
    }

    /// <summary>The scene on the pilot's system: placed on the first frame (its sky unpicked yet) and again on each jump.</summary>
    internal static void PlaceSystem(WorldScene scene, Renderer renderer, StarSystem? system)
    {
        // A null system (not yet known) leaves the scene as it is. A null SkyPick means the scene
        // was never placed, so it is placed even when the id already matches.
        if (system != null && (scene.System.Id != system.Id || scene.SkyPick is null))
            scene.SetSystem(renderer, SceneSystem.From(system));
    }

    /// <summary>What the modes draw the ships, the scene and the rocks with.</summary>
    private sealed record Art(ShipCatalogue Catalogue, List<GpuMesh> Starter, string StarterPath, WorldScene Scene, FitModels Fits, MiningView Mining);

    /// <summary>The gallery, capture and bench modes: each renders what it was asked for and
    /// gives the process's result. Null when none is asked for.</summary>
    private static unsafe int? RunGalleries(string[] args, SDL_Window* window, Renderer renderer, UiRenderer uiRenderer,
        (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, float uiScale, Art art, string baseDir, string shaderDir, string? repoRoot)
    {
        string? Out(string flag) => ArgValue(args, flag);
        string root = repoRoot ?? baseDir;
        var (catalogue, starter, starterPath, scene, fitModels, mining) = art;

        if (Out("--charts-proof") is { } chartsOut)
            return ChartsProof.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, chartsOut);
        if (Out("--looks-gallery") is { } looks)
            return LooksGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, looks, Out("--only"), Out("--wear") ?? "");
        if (Out("--people-worlds-gallery") is { } people)
            return PeopleWorldsGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, scene, people, Out("--set") ?? "all");
        // Only the presence of --tutorial-shots is tested here.
        if (Out("--tutorial-shots") != null)   // the tutorial reads the folder and the lesson from the command line
            return TutorialScreen.Run(window, renderer, uiRenderer, new Hud(fonts.Bold, fonts.Text, fonts.Small, fonts.Semibold), fonts.Bold, fonts.Text,
                fonts.Small, uiScale, starter, scene, Path.Combine(baseDir, "assets", "tutorial", "lessons"), null, fit => ShipModel.For(fitModels.For(fit)));

        Action<Renderer, WorldScene, string>? sceneRun =
            Out("--sky-gallery") != null ? SkyGallery.Run
            : Out("--sky-features-gallery") != null ? SkyFeatureGallery.Run
            : Out("--sky-features-bench") != null ? SkyFeatureGallery.Bench
            : Out("--nebula-bench") != null ? NebulaGallery.Bench
            : Out("--planet-variants-gallery") != null ? PlanetVariantGallery.Run
            : null;
        if (sceneRun != null)
        {
            scene.SyncSky = true;
            // This chain of ?? must list the flags in the same order as the chain choosing
            // sceneRun above, so when several are given, the runner and its value belong to the
            // same flag. The ! holds because sceneRun is only non-null when one of these flags has
            // a value.
            sceneRun(renderer, scene, Out("--sky-gallery") ?? Out("--sky-features-gallery") ?? Out("--sky-features-bench")
                ?? Out("--nebula-bench") ?? Out("--planet-variants-gallery")!);
            return 0;
        }
        if (Out("--nebula-gallery") is { } nebulae)
        {
            NebulaGallery.Run(renderer, scene, nebulae, Out("--only") ?? "");
            return 0;
        }
        if (Out("--env-test") is { } env)
        {
            EnvCapture.Run(renderer, scene, env, Out("--only"));
            return 0;
        }
        if (Out("--scenery-test") is { } scenery)
        {
            SceneryCapture.Run(renderer, scene, mining, OfflineBodies, scenery);
            return 0;
        }
        if (Out("--asteroid-gallery") is { } rocks)
        {
            AsteroidGallery.Run(renderer, scene, mining, OfflineBodies, rocks, shaderDir, root);
            return 0;
        }
        if (Out("--detail-test") is { } detail)
        {
            var (flake, scrap) = DebrisMeshes(renderer);
            ShipModel starterModel = ShipModel.For(starter);
            var visuals = new ShipVisuals();
            DetailCapture.Run(renderer, scene, mining, OfflineBodies, detail,
                (r, at, heading, now) => visuals.Draw(r, starterModel, 1u, at, heading, 0, false, now, 1.0 / 60), flake, scrap);
            return 0;
        }

        if (args.Contains("--screenshot-test") || args.Contains("--handedness-test") || args.Contains("--bench") || args.Contains("--bench-ships"))
            return RunOffline(args, renderer, art);
        if (Out("--postcard-test") is { } postcardOut)
        {
            // First throws when the offline bodies hold no station.
            Body station = OfflineBodies.First(b => b.Kind == BodyKind.Station);
            var (w, h) = Postcards.SizeFor(uiScale);
            StageTarget surface = renderer.CreateStageTarget(w, h);
            var postcardArt = new Postcards.ShotArt(ShipModel.For(starter), name => catalogue.ByName(name) is { } ship ? catalogue.ModelNow(renderer, ship) : null,
                catalogue.All.Select(c => c.Name).ToList(), ship => scene.Stations.ModelNow(renderer, ship));
            if (!Postcards.Render(renderer, scene, surface, new ShipVisuals(), scene.System, OfflineBodies, station, postcardArt, false, out string bought))
                return 1;
            PngWriter.WriteRgba(postcardOut, w, h, renderer.ReadStage(surface));
            Console.WriteLine($"Postcard test: {bought}, in {postcardOut}");
            return 0;
        }

        // MakeSkin is always null here; --make-skin is handled in RunTool before any window opens.
        var o = (MakeSkin: (string?)null, Backdrops: Out("--backdrops"), Markings: Out("--marking-gallery"), Weapons: Out("--weapon-gallery"),
            Tiers: Out("--tier-gallery"), ModuleArt: Out("--module-gallery"), SkinPreview: Out("--skin-preview"), Stations: Out("--station-gallery"),
            Fleet: Out("--fleet-gallery"), Carriers: Out("--carrier-gallery"), Starters: Out("--starter-gallery"), Ships: Out("--ship-gallery"));
        if ((o.Backdrops ?? o.Markings ?? o.Weapons ?? o.Tiers ?? o.ModuleArt ?? o.SkinPreview ?? o.Stations
            ?? o.Fleet ?? o.Carriers ?? o.Starters ?? o.Ships) is not null)
            return RunModelGallery(args, renderer, uiRenderer, fonts, catalogue, fitModels,
                new FitModels(renderer, starter, starterPath, ModuleKits.LoadOrEmpty(root), catalogue), starter, starterPath, scene, repoRoot, o);
        return null;
    }

    /// <summary>The checks that fly with no server: the starter thrusts and turns through Sol, and
    /// then <c>--screenshot-test</c> saves the frame, <c>--handedness-test</c> checks its running lights
    /// and its shape, and <c>--bench</c> writes the frame numbers.</summary>
    private static int RunOffline(string[] args, Renderer renderer, Art art)
    {
        const double Dt = 1.0 / SimConstants.SimulationTickHz;
        var (catalogue, scene, mining) = (art.Catalogue, art.Scene, art.Mining);
        ShipBench? crowd = args.Contains("--bench-ships")
            ? new ShipBench(int.TryParse(ArgValue(args, "--bench-ships"), out int ships) ? ships : 200, 600) : null;
        // The crowd bench runs until crowd.Done ends it; --bench flies 600 frames and the other
        // checks 60.
        int frames = crowd != null ? int.MaxValue : args.Contains("--bench") ? 600 : 60;
        ShipModel model = ShipModel.For(art.Starter);
        var visuals = new ShipVisuals();
        var perf = new PerfStats();
        var bench = new BenchPerf();
        CrashReporting.Perf = () => perf.Summary(renderer);
        Body start = OfflineBodies.First(b => b.Kind == BodyKind.Station);
        var state = new ShipState(start.Position + new Vec2(0, start.Radius * 3), Vec2.Zero, 0, 0);
        for (int frame = 0; frame < frames; frame++)
        {
            // Time comes from the frame count at one simulation tick per frame, not from the wall
            // clock, so every run flies the same path.
            double now = frame * Dt;
            // Scripted input: thrust on for the first 60 of every 90 frames, turning right for the
            // first 90 of every 180 and straight for the rest.
            var input = new ShipInput(frame % 90 < 60, frame % 180 < 90 ? 1 : 0, false);
            Vec2 from = state.Position;
            state = FlightModel.Step(state, input, HullStats.Starter);
            mining.OfflineStep(from, ref state, input, HullStats.Starter, false);
            double view = crowd?.ViewWidth(frame) ?? 260;
            // The flight plane's Y maps to -Z in the 3D view.
            var camera = new SpaceCamera(new Vector3((float)state.Position.X, 0f, (float)-state.Position.Y), view, renderer.Width, renderer.Height);
            renderer.BeginFrame(camera.Frame(now));
            scene.Draw(renderer, in camera, OfflineBodies, now);
            mining.DrawRocks(renderer, null, state.Position, view, now);
            // Heading is in 65536 steps per full turn: 16384 gives π/2.
            visuals.Draw(renderer, model, 1u, state.Position, state.Heading * 2 * Math.PI / 65536, input.Turn, input.Thrust, now, Dt);
            var shipPath = Stopwatch.StartNew();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; crowd != null && i < crowd.Ships; i++)
            {
                // The crowd: a square of varied hulls about the flown ship, every one turning slowly.
                int side = (int)Math.Ceiling(Math.Sqrt(crowd.Ships));
                var at = state.Position + new Vec2((i % side - side / 2) * 120.0, (i / side - side / 2) * 120.0);
                // The starter model stands in when the catalogue is empty or a hull's model is not
                // ready yet.
                ShipModel hull = catalogue.All.Count > 0 && catalogue.Model(renderer, catalogue.All[i % catalogue.All.Count], renderer.Width / view, 2u + (uint)i) is { } m ? m : model;
                visuals.Draw(renderer, hull, 2u + (uint)i, at, now * 0.1 + i, 0.1, false, now, Dt);
            }
            double shipMs = shipPath.Elapsed.TotalMilliseconds;
            scene.DrawEffects(renderer, now, false, OfflineBodies);
            renderer.EndFrame();
            perf.BeforePresent();
            // The last frame is drawn but never presented, so the screenshot and the handedness
            // check below read that frame from the back buffer.
            if (frame == frames - 1)
                break;
            renderer.Present();
            perf.AfterPresent(renderer);
            bench.Add(renderer, perf);
            if (crowd == null)
                continue;
            crowd.TryStart(frame, catalogue);
            if (crowd.Measuring)
                crowd.Record(perf.LastCpuMs + perf.LastPresentWaitMs, perf.LastCpuMs, shipMs, GC.GetAllocatedBytesForCurrentThread() - allocated, renderer, crowd.Ships + 1);
            if (crowd.Done)
                return crowd.Report(renderer, catalogue, null);
        }
        if (ArgValue(args, "--screenshot-test") is { } shot)
        {
            ScreenCapture.SaveOpaque(renderer, shot);
            Console.WriteLine("Screenshot test: " + shot);
        }
        if (args.Contains("--handedness-test"))
        {
            var (w, h, rgba) = renderer.ReadBackBuffer();
            return Handedness.Check(rgba, w, h);
        }
        if (args.Contains("--bench"))
            Console.WriteLine(bench.Report(renderer));
        return 0;
    }

    /// <summary>The launcher in the game's window: the game build and the content are checked,
    /// Update applies what was found, Play goes on into the game. False when the player quits.</summary>
    private static unsafe bool Launcher(Renderer renderer, UiRenderer uiRenderer, float uiScale, string[] args, Lazy<Task<(IReadOnlyList<NewsItem> News, CreditsDoc? Credits)>> feed)
    {
        var fonts = LauncherScreen.CreateFonts(uiRenderer, uiScale);
        using var logo = LauncherScreen.Logo(uiRenderer, uiScale, 40f);
        var patcher = ContentPatcher(ContentStore, args);
        var settings = LauncherSettings.Load(LauncherSettings.DefaultPath);
        var ui = new UiContext();
        var scan = LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
        var account = PlatformAccount.ForThisUser();
        Task? signIn = null;
        using var http = new HttpClient();
        string newsUrl = NewsUrl(ContentStore);
        var feeds = LauncherFeeds(http, newsUrl, feed.Value, account);
        Task<PatchResult>? update = null;
        string status = Loc.T("Checking for updates"), gameVersion = Updater.GameVersion(Updater.BuiltInFeed);
        bool autoUpdated = false;
        float origin = 0f, end = 0f;
        int tab = 0;
        while (true)
        {
            float wheel = 0f;
            SDL_Event e;
            while (SDL_PollEvent(&e))
            {
                var type = (SDL_EventType)e.type;
                if (type == SDL_EventType.SDL_EVENT_QUIT)
                    return false;
                if (type == SDL_EventType.SDL_EVENT_MOUSE_WHEEL)
                    wheel += e.wheel.y;
                if (type == SDL_EventType.SDL_EVENT_WINDOW_PIXEL_SIZE_CHANGED)
                    renderer.Resize(e.window.data1, e.window.data2);
            }

            bool busy = !scan.IsCompleted || update is { IsCompleted: false };
            // A failed scan leaves both results null, so Play and Update stay off until a new scan
            // succeeds.
            var (game, content) = scan.IsCompletedSuccessfully ? scan.Result : (null, null);
            if (update is { IsCompleted: true })
            {
                status = update.IsCompletedSuccessfully ? update.Result.Message : update.Exception!.GetBaseException().Message;
                // After an update the files are scanned again, so the view shows what is now
                // installed.
                scan = LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
                update = null;
            }
            else if (content != null && update == null)
                status = content.Message + " · " + game!.Message;
            if (signIn is { IsCompleted: true })
            {
                if (!signIn.IsCompletedSuccessfully)
                    Console.Error.WriteLine("Sign-in did not finish: " + signIn.Exception?.GetBaseException().Message);
                signIn = null;
                // The lists are asked for again after sign-in, so the featured items are fetched
                // with the signed-in account.
                feeds = LauncherFeeds(http, newsUrl, feed.Value, account);
            }
            bool updateWaiting = game is { UpdateAvailable: true } || content is { Outcome: ScanOutcome.UpdateAvailable };
            // Only once per launcher run, and only when both scan results are in.
            if (settings.AutoUpdate && updateWaiting && !busy && !autoUpdated && game != null && content != null)
            {
                autoUpdated = true;   // once: a failed update waits for the player's press
                update = LauncherTasks.Update(patcher, game, content, args, said => status = said);
            }
            var view = LauncherShows(status, busy, updateWaiting, gameVersion, content, settings, account, signIn, feeds);

            float mx, my;
            var buttons = Headless.MouseState(&mx, &my);
            renderer.BeginClassicFrame(new SkyConstants { Screen = new Vector4(renderer.Width, renderer.Height, 0, 0) });
            renderer.EndFrame();
            ui.BeginFrame(renderer.Width, renderer.Height, uiScale, new Vector2(mx, my), (buttons & SDL_MouseButtonFlags.SDL_BUTTON_LMASK) != 0, wheel);
            var (action, opened) = LauncherScreen.Draw(ui, fonts, logo.Font, view, Loc.Translator, ref origin, ref end, ref tab);
            uiRenderer.Render(ui.Draw, renderer.Width, renderer.Height);
            renderer.Present();

            switch (action)
            {
                case LauncherAction.Play:
                    return true;
                case LauncherAction.Quit:
                    return false;
                // Update is ignored until both scan results exist.
                case LauncherAction.Update when game != null && content != null:
                    update = LauncherTasks.Update(patcher, game, content, args, said => status = said);
                    break;
                case LauncherAction.CheckFiles when !busy:
                    scan = LauncherTasks.Scan(Updater.BuiltInFeed, patcher);
                    break;
                case LauncherAction.ToggleAutoUpdate:
                    settings = settings with { AutoUpdate = !settings.AutoUpdate };
                    settings.Save(LauncherSettings.DefaultPath);
                    break;
                case LauncherAction.OpenLink when opened != null:
                    Process.Start(new ProcessStartInfo(opened) { UseShellExecute = true });
                    break;
                case LauncherAction.SignIn:
                    signIn = AccountPressed(action, account, OpenBrowser);
                    break;
                case LauncherAction.SignOut:
                    AccountPressed(action, account, OpenBrowser);
                    // Sign-out is not awaited; the lists are rebuilt at once.
                    feeds = LauncherFeeds(http, newsUrl, feed.Value, account);
                    break;
            }
        }

        static void OpenBrowser(Uri url) => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>What the launcher shows: Play only when nothing is running and the scan finds the
    /// content playable, the account with its Sign in or Sign out, the news and the store's featured items.</summary>
    internal static LauncherView LauncherShows(string status, bool busy, bool updateWaiting, string gameVersion, ScanResult? content,
        LauncherSettings settings, PlatformAccount account, Task? signIn,
        Task<(IReadOnlyList<NewsItem> News, IReadOnlyList<FeaturedItem> Featured)> feeds) =>
        new(status, "", busy ? 0.5 : 1.0, "", busy ? [status] : [], !busy && !updateWaiting && content is { Playable: true }, busy,
            $"game {gameVersion} · content {content?.Installed?.Version ?? "-"}", feeds.IsCompletedSuccessfully ? feeds.Result.News : [],
            feeds.IsFaulted ? feeds.Exception!.GetBaseException().Message : "",
            content?.Manifest ?? new ContentManifest(), UpdateShown: updateWaiting, UpdateEnabled: !busy, AutoUpdate: settings.AutoUpdate,
            AccountShown: true, AccountName: account.Name, SignedIn: account.SignedIn, SigningIn: signIn is { IsCompleted: false },
            Featured: feeds.IsCompletedSuccessfully ? feeds.Result.Featured : null);

    /// <summary>The prompt's account buttons: Sign in sends the player through the platform's pages in
    /// <paramref name="browser"/>; Sign out forgets the session (the vault is cleared) and revokes it.
    /// The task under way, null for any other press.</summary>
    internal static Task? AccountPressed(LauncherAction action, PlatformAccount account, Action<Uri> browser) => action switch
    {
        LauncherAction.SignIn => account.SignInAsync(browser),
        LauncherAction.SignOut => account.SignOutAsync(),
        _ => null,
    };

    /// <summary>The launcher's news file, beside the content store: news.json in the folder or at the
    /// address the store sits in.</summary>
    internal static string NewsUrl(string store) =>
        store.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || store.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? new Uri(new Uri(store.TrimEnd('/')), "news.json").AbsoluteUri
            : Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(store))) ?? store, "news.json");

    /// <summary>The launcher's lists: the news <paramref name="feed"/> read from <paramref name="newsUrl"/>, and the store's featured
    /// items from the feed beside it, asked for with the signed-in account.</summary>
    internal static async Task<(IReadOnlyList<NewsItem> News, IReadOnlyList<FeaturedItem> Featured)> LauncherFeeds(
        HttpClient http, string newsUrl, Task<(IReadOnlyList<NewsItem> News, CreditsDoc? Credits)> feed, PlatformAccount account)
    {
        // A failed news fetch faults this task, so the featured items are lost with it.
        var news = (await feed).News;
        var featured = FeaturedFeed.UrlBeside(newsUrl) is { } url ? await LauncherTasks.Featured(http, account, url) : [];
        return (news, featured);
    }

    /// <summary>The front end's words with the credits the launcher's feed carries, when it carries any.</summary>
    internal static async Task<FrontEndText> FrontEndCredits(Task<(IReadOnlyList<NewsItem> News, CreditsDoc? Credits)> feed, FrontEndText text) =>
        text.WithFeed((await feed).Credits);

    /// <summary>The game: the front end unless skipped, the sign-in, the connection, and the frame
    /// loop (input, the bot, the simulation step, the scene, the HUD, the panels, present, the cap).</summary>
    private static unsafe int RunGame(string[] args, SDL_Window* window, Renderer renderer, UiRenderer uiRenderer,
        (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, float uiScale, float autoScale, AccessibilitySettings access, WatchSettings watch, Art art,
        bool botWanted, bool agentWanted, bool qaWanted, bool pirate, string baseDir, string? repoRoot, Lazy<Task<(IReadOnlyList<NewsItem> News, CreditsDoc? Credits)>> feed)
    {
        var clock = Stopwatch.StartNew();
        var ui = new UiContext();
        var menu = new GameMenu();
        var hud = new Hud(fonts.Bold, fonts.Text, fonts.Small, fonts.Semibold);
        var (scene, mining) = (art.Scene, art.Mining);
        var visuals = new ShipVisuals();
        using var stageArt = new StageArt(renderer, uiRenderer, hull => art.Catalogue.ByName(ShipCatalogue.HullArt.GetValueOrDefault(hull, hull)) is { } ship
            && art.Catalogue.ModelNow(renderer, ship) is { } model ? model : ShipModel.For(art.Starter))
        {
            PlanModels = fit => ShipModel.For(art.Fits.For(fit)),
            Low = watch.Low,
        };
        var postcard = new LivePostcard();
        var crash = new CrashPrompt(CrashReports.DefaultFolder);
        using var audio = AudioDirector.Create(args.Contains("--mute", StringComparer.OrdinalIgnoreCase) || Headless.Active, repoRoot, baseDir);
        var screens = new GameScreens(ui, fonts, menu, hud, access, audio, renderer);
        screens.Art = stageArt;
        // Sizes chosen on the settings screen: the fonts made again at the interface scale they give, with the text size.
        screens.MakeFonts = () =>
        {
            // These assign the captured uiScale and fonts, so Frame and every later closure use
            // the new sizes. When CreateFonts fails, the old fonts are kept.
            uiScale = WindowPlacement.Effective(autoScale, access.UiScale, renderer.Width);
            fonts = CreateFonts(uiRenderer, uiScale, access.TextScale * WindowPlacement.AutoText(renderer.Height, uiScale)) ?? fonts;
            art.Mining.SetFonts(fonts.Bold, fonts.Text, fonts.Small);
            return fonts;
        };
        var gameplay = screens.Gameplay;
        scene.DepthLayers = gameplay.DepthLayers;
        var perf = new PerfStats();
        CrashReporting.Perf = () => perf.Summary(renderer);
        var limiter = new FrameLimiter(FrameCap.Current);
        // A newer game build downloads while the game runs and goes in when the player quits.
        Updater? updater = args.Contains("--no-update", StringComparer.OrdinalIgnoreCase) ? null : Updater.StartBackground(Updater.BuiltInFeed);
        var keyLatch = new bool[512];
        var pressedKeys = new List<int>();
        SDL_MouseButtonFlags heldButtons = 0;
        bool quit = false;
        GameClient? online = null;
        double viewWidth = 2000, last = 0;

        // Where to join: --join host:port, then server.txt, then the server last joined, then the shipped address.
        string? join = ArgValue(args, "--join");
        var prefs = FrontEndPrefs.Load(UserFolder.SettingsPath);
        var (address, serverId, locked) = ServerFor(join, prefs);
        var flow = new FrontEndFlow(FrontEndFlow.WantedFor(args, Headless.Active, botWanted, address != null, true),
            !prefs.Seen);
        var reachable = new Dictionary<string, Task<bool>>();
        var text = FrontEndText.Load(FrontEndText.PathFor(baseDir));
        // The credits are fetched only when the front end is shown; otherwise the text stays as
        // loaded.
        var credited = flow.Wanted ? FrontEndCredits(feed.Value, text) : Task.FromResult(text);

        bool Frame(Func<bool> draw)
        {
            SDL_Event e;
            float wheel = 0f;
            bool pressed = false;
            string typed = AgentInput.TakeTyped();
            while (SDL_PollEvent(&e))
            {
                var type = (SDL_EventType)e.type;
                // Input events that Headless.IsInput marks are dropped before the game sees them.
                if (Headless.IsInput(type))
                    continue;
                if (type == SDL_EventType.SDL_EVENT_QUIT)
                    quit = true;
                else if (type == SDL_EventType.SDL_EVENT_KEY_DOWN)
                    pressed = true;
                else if (type == SDL_EventType.SDL_EVENT_TEXT_INPUT)
                    typed += PtrToStringUTF8(e.text.text);
                else if (type == SDL_EventType.SDL_EVENT_MOUSE_WHEEL)
                    wheel += e.wheel.y;
                else if (type == SDL_EventType.SDL_EVENT_WINDOW_PIXEL_SIZE_CHANGED)
                    renderer.Resize(e.window.data1, e.window.data2);
            }
            // The keys and the bindable mouse buttons (middle, right, the two side ones) pressed since the last frame.
            int keyCount;
            SDLBool* keys = Headless.KeyboardState(&keyCount);
            pressedKeys.Clear();
            // Edge detection: a key joins pressedKeys only on the frame it goes down, then the
            // latch holds it until release. Scancodes at or above the latch's 512 entries are
            // never seen.
            for (int k = 0; k < Math.Min(keyCount, keyLatch.Length); k++)
            {
                if (keys[k] && !keyLatch[k])
                    pressedKeys.Add(k);
                keyLatch[k] = keys[k];
            }
            float mx, my;
            var buttons = Headless.MouseState(&mx, &my);
            // Buttons 2 to 5 (middle, right and the two side ones) come from SDL's mask, where
            // button b is bit 1 << (b - 1); e.g. right (3) is 0b100. The left button is left out
            // because it is the UI's click. Only buttons down now and not held last frame count.
            for (int b = 2; b <= 5; b++)
                if (((int)buttons & ~(int)heldButtons & 1 << (b - 1)) != 0)
                    pressedKeys.Add(KeyBindings.MouseBase + b);
            heldButtons = buttons;
            ui.BeginFrame(renderer.Width, renderer.Height, uiScale, new Vector2(mx, my), (buttons & SDL_MouseButtonFlags.SDL_BUTTON_LMASK) != 0, wheel);
            // Backspace is counted once per press within the frame, so fast repeats are not lost.
            ui.Keyboard(typed, pressedKeys.Count(k => k == ScBackspace), pressedKeys.Contains(ScReturn) || pressedKeys.Contains(ScKeypadEnter));
            foreach (int key in pressedKeys)
                screens.Key(key);
            // draw() is evaluated before the key flag on purpose: written the other way round, a
            // key press would short-circuit the OR and the frame's UI would not be drawn at all.
            bool go = draw() || pressed;
            bool typing = SDL_TextInputActive(window);
            // Text input runs only while a UI field wants it, so typing keys do not also fly the
            // ship.
            if (ui.WantsTextInput && !typing)
                Headless.StartTextInput(window);
            else if (!ui.WantsTextInput && typing)
                SDL_StopTextInput(window);
            // Settings changes are applied once, when the chosen gameplay record differs from the
            // one in force.
            if (screens.Gameplay is var chosen && chosen != gameplay)
            {
                Chosen(gameplay, chosen, renderer, window, scene);
                gameplay = chosen;
            }
            // The limiter is rebuilt only when the cap changes.
            if (limiter.Fps != FrameCap.Current)
                limiter = new FrameLimiter(FrameCap.Current);
            crash.AutoSend = gameplay.AutoCrashReports;
            crash.Draw(ui, fonts.Bold, fonts.Text, fonts.Small, online, clock.Elapsed.TotalSeconds);
            uiRenderer.Render(ui.Draw, renderer.Width, renderer.Height);
            perf.BeforePresent();
            renderer.Present();
            perf.AfterPresent(renderer);
            limiter.Wait();
            return go;
        }

        // The front end: the title, the company, then the menu with the server screen behind it.
        while (flow.Wanted && flow.Stage != FrontEndStage.Connecting && !quit)
        {
            double now = clock.Elapsed.TotalSeconds;
            flow.Update(now);
            renderer.BeginClassicFrame(new SkyConstants { Screen = new Vector4(renderer.Width, renderer.Height, 0, 0) });
            renderer.EndFrame();
            bool skipped = Frame(() =>
            {
                switch (flow.Stage)
                {
                    case FrontEndStage.Intro:
                    case FrontEndStage.Splash:
                        flow.DrawSplash(ui, fonts.Bold, now);
                        return false;
                    case FrontEndStage.Company:
                        flow.DrawCompany(ui, fonts.Bold, text.Company, now);
                        return false;
                    case FrontEndStage.Servers:
                        // Each address is probed once and the task is kept in reachable; until it
                        // succeeds the server shows as unknown (null).
                        var servers = ServerList.For(join, UserServerFile(), ShippedServerFile());
                        string? picked = FrontEndFlow.DrawServers(ui, fonts.Bold, fonts.Text, fonts.Small, servers, serverId, locked, a =>
                        {
                            var probe = reachable.TryGetValue(a, out var known) ? known : reachable[a] = ServerList.ProbeAsync(a);
                            return probe.IsCompletedSuccessfully ? probe.Result : null;
                        });
                        // A picked id missing from the list still returns to the menu, with the
                        // address unchanged.
                        if (servers.FirstOrDefault(s => s.Id == picked) is { } server)
                            (address, serverId) = (server.Address, server.Id);
                        if (picked != null)
                            flow.Go(FrontEndStage.Menu, now);
                        return false;
                    case FrontEndStage.Credits:
                        // Until the credits fetch succeeds, the credits are the ones loaded from
                        // the file.
                        if (FrontEndFlow.DrawCredits(ui, fonts.Bold, fonts.Text, fonts.Small, (credited.IsCompletedSuccessfully ? credited.Result : text).Credits, (float)flow.In(now)))
                            flow.Go(FrontEndStage.Menu, now);
                        return false;
                    default:
                        menu.Show();
                        screens.Server = address;
                        switch (screens.DrawMenu())
                        {
                            case GameMenuAction.Play: flow.Arrived(); break;
                            case GameMenuAction.Server: flow.Go(FrontEndStage.Servers, now); break;
                            case GameMenuAction.Credits: flow.Go(FrontEndStage.Credits, now); break;
                            case GameMenuAction.Quit: quit = true; break;
                        }
                        screens.Draw(now);
                        return false;
                }
            });
            if (skipped)
                flow.Skip(now);
        }
        menu.Close();
        if (quit)
            return 0;
        if (address == null)
        {
            Console.Error.WriteLine("No server to join: give --join host:port or a server.txt.");
            return 1;
        }

        // Signing in: a saved invite, the developer's token file, else the platform account in the browser.
        string? invite = SavedInvite();
        // The token file is read only when there is no saved invite, and the platform account is
        // used only when there is neither.
        string? token = invite == null ? ReadDevToken() : null;
        PlatformAccount? account = null;
        if (invite == null && token == null)
        {
            account = PlatformAccount.ForThisUser();
            // The browser is opened only when a window is shown and the account is not already
            // signed in.
            var signIn = PlatformSignIn(account, !Headless.Active && !account.SignedIn);
            // Frames keep running while the browser sign-in goes on, so the window stays live and
            // can be closed.
            while (!signIn.IsCompleted && !quit)
                Frame(() =>
                {
                    ui.Label(fonts.Text, 32f * uiScale, 32f * uiScale, Loc.T("Signing in: finish in your browser..."), Theme.Text);
                    return false;
                });
            token = signIn.IsCompletedSuccessfully ? signIn.Result : null;
            if (token == null)
            {
                Console.Error.WriteLine("Sign-in did not finish: " + (signIn.Exception?.GetBaseException().Message ?? "no token"));
                return 1;
            }
        }
        online = Connect(address, token, invite, account, ArgValue(args, "--origin"), InstallIdentity.DefaultFolder);
        // The server is remembered as soon as the session is made, before the connection is heard
        // from.
        Joined(prefs, serverId, UserFolder.SettingsPath);
        Console.WriteLine($"Connecting to {address}");
        (screens.Online, screens.Server, screens.Account) = (online, address, account?.Name);

        // Live content: the catalog, art and plan a server runs on, fetched while the game runs.
        string installDir = ArgValue(args, "--content-dir") ?? baseDir;
        var live = new LiveContent(new LiveContentOptions
        {
            ContentUrl = ContentStore, PublicKey = CatalogBoot.KeyFrom(args), InstallDir = installDir,
            CacheRoot = UserFolder.PathFor("content"), SimBuild = SimBuild.Id, Log = Console.WriteLine,
        });
        var liveArt = new LiveArt(live, InstallState.Load(installDir).Serial);
        Console.WriteLine(Upkeep(live.Options.CacheRoot, installDir, CrashReports.DefaultFolder, UserFolder.Current));

        // The bot modes: the scripted bot, with the pirate ladder, the QA explorer or the agent on top.
        var autoMine = new AutoMine();
        var assist = new FlightAssistPilot();
        BotDriver? bot = Bot(botWanted, pirate, UserFolder.PathFor("bot"));
        QaRunner? qa = qaWanted ? new QaRunner(UserFolder.PathFor("qa")) : null;
        AgentRunner? agent = agentWanted
            ? new AgentRunner(UserFolder.PathFor("agent"), UserFolder.PathFor("qa"), AgentRunner.Timeout(args), ArgValue(args, "--persona") ?? "", 0)
            : null;
        screens.Bot = bot;
        // The new pilot's coaching, loaded from its lines beside the tutorial's lessons.
        var flight = new Flight(ui, online, screens, hud, audio, autoMine, assist, bot)
        {
            Guidance = Guidance.Load(Guidance.PathFor(Path.Combine(baseDir, "assets", "tutorial", "lessons"))),
        };
        var qaHands = flight.QaHands();
        var agentHands = new AgentHands
        {
            Keys = KeyBindings.Current,
            OpenPanel = (name, c, now) => screens.OpenPanel(name)!,
            OpenWindow = () => screens.OpenWindow()!,
            PlanRoute = (system, c) => c.PlotRoute(system),
            Notices = () => screens.Notices,
            Toast = () => screens.Toast ?? crash.ShownToast!,
            PixelsPerPoint = () => uiScale,
            AutoMine = autoMine,
            Assist = assist,
            Zoom = (how, to) => viewWidth = to ?? viewWidth,
        };
        // The escape, offered to a new character once the account's tutorial progress is heard.
        EscapeStory.Offer? escape = null;
        int tutorialHeard = 0;
        bool playEscape = false;

        while (!quit)
        {
            // The step is capped at 0.25 s, so a stall (the blocking fetch on a disconnect, a
            // dragged window) never feeds the simulation one huge step. On the first frame last is
            // 0, so the step is the time since the clock started, also capped.
            double now = clock.Elapsed.TotalSeconds, frameSeconds = Math.Min(now - last, 0.25);
            last = now;
            if (agent != null)
                AgentInput.BeginFrame(now);
            int keyCount;
            SDLBool* keys = Headless.KeyboardState(&keyCount);
            var down = new bool[keyLatch.Length];
            for (int k = 0; k < Math.Min(keyCount, down.Length); k++)
                down[k] = keys[k];
            // A binding of 0 means unbound; a key outside the latch is never held.
            bool Held(GameAction a) => KeyBindings.Current.Primary(a) is var k && k > 0 && k < down.Length && down[k]
                || KeyBindings.Current.Secondary(a) is var k2 && k2 > 0 && k2 < down.Length && down[k2];
            // Presses made while typing never act as game keys.
            bool Edge(int sc) => pressedKeys.Contains(sc) && !ui.WantsTextInput;
            if (Edge(KeyBindings.Current.Primary(GameAction.NextTarget)))
                online.Target = NextTarget(online);

            // While a screen covers the view the ship gets no input from the keys; flight.Keys
            // still sees the presses.
            var input = screens.Covered ? ShipInput.None : new ShipInput(Held(GameAction.Thrust),
                (Held(GameAction.TurnRight) ? 1 : 0) - (Held(GameAction.TurnLeft) ? 1 : 0), Held(GameAction.Brake),
                Held(GameAction.Fire), Held(GameAction.Interact), Held(GameAction.Mine));
            input = flight.Keys(pressedKeys, down, (int)heldButtons, input, now);
            // The bot's input replaces the player's only while it is in game; otherwise flight
            // assist acts only while flying.
            if (bot != null && BotDriver.InGame(online))
            {
                input = bot.Apply(online, input, autoMine, assist, now);
                qa?.Drive(online, bot, autoMine, assist, now, qaHands);
            }
            else if (online.Flying)
                input = assist.Apply(online, input);
            online.Update(frameSeconds, input);
            Headless.MouseMuted = WindowFocus.MutesMouse(bot != null, bot?.Active ?? false, online.InSession);
            if (online.DisconnectReason is { } reason && !online.Connected)
            {
                if (reason.Contains("catalog_required"))
                    Console.WriteLine(CatalogRequiredText(reason));
                var fetched = liveArt.FetchForLogin(reason);
                // This blocks the frame loop until the login art is fetched.
                fetched.Wait();
                Console.WriteLine(reason.Contains("plan_required") ? FetchPlanForLogin(live, reason)
                    : reason.Contains("catalog_required") ? LiveArt.ApplyLoginCatalog(fetched) : PlainDisconnect(reason));
                qa?.WriteSummary(now);
                // A pilot reset starts the game again and ends with 0; every other disconnect ends
                // with 1.
                return reason.Contains(PilotResetReason) ? Restart(args) : 1;
            }
            // The escape is only offered when no bot is flying, and it is worked out again each
            // time the tutorial progress changes.
            if (bot == null && online.TutorialUpdates != tutorialHeard)
                (tutorialHeard, escape) = (online.TutorialUpdates, EscapeOffer(online.Origin, online.Tutorial));

            // The scene about the ship.
            ShipState own = online.Predicted;
            StarSystem? system = online.Galaxy.Find(online.SystemId);
            PlaceSystem(scene, renderer, system);
            // Speed is passed as a fraction of the hull's top speed, and the hull as a fraction of
            // its maximum.
            audio?.Update(frameSeconds, new AudioFrame(online.Flying, input.Thrust, input.Brake, own.Velocity.Length / online.Hull.MaxSpeed,
                input.Mine, online.DockedBody.HasValue, online.Target, online.OwnDefenses.Hull / online.OwnFit.Defenses.HullMax, system?.Name ?? ""));
            Vec2 eye = screens.MapCamera(own.Position, ref viewWidth, frameSeconds);
            var camera = flight.Camera(eye, ref viewWidth, renderer.Width, renderer.Height, frameSeconds);
            renderer.BeginFrame(camera.Frame(now));
            scene.Draw(renderer, in camera, online.Bodies, now);
            mining.DrawRocks(renderer, online, own.Position, viewWidth, now);
            ShipModel ownModel = ShipModel.For(art.Fits.For(online.OwnFit));
            stageArt.Flown = ownModel;
            if (online.Flying && online.Welcome is { } welcome)
                visuals.Draw(renderer, ownModel, welcome.YourShipId, own.Position, own.Heading * 2 * Math.PI / 65536, input.Turn,
                    input.Thrust ? 1f : 0f, now, frameSeconds, markings: OwnMarkings(online, null));
            mining.DrawBeams(renderer, online, own, 1.0, now);
            scene.DrawEffects(renderer, now, false, online.Bodies);
            renderer.EndFrame();
            postcard.Update(renderer, stageArt, scene, online.Bodies, online.DockedBody, true, art.Catalogue, art.Fits, uiScale);
            stageArt.Flush();

            Frame(() =>
            {
                if (online.Flying)
                    flight.DrawCamera(ui, fonts);
                if (online.Flying)
                    flight.Act(hud.DrawFlight(ui, flight.Frame(camera, scene, mining.DrawnRocks(online), now)), now);
                if (online.Flying)
                    flight.Draw(ui, fonts, camera, now);
                screens.Draw(now);
                if (escape != null && DrawEscapeOffer(ui, fonts, escape) is { } play)
                {
                    escape = null;
                    if (play) playEscape = true;
                    else RecordEscape(online, online.Tutorial, skipped: true);
                }
                switch (screens.DrawMenu())
                {
                    case GameMenuAction.Resume: menu.Close(); break;
                    // This waits for the sign-out, then starts a new process back at the launcher.
                    case GameMenuAction.SwitchAccount: StartSelf(SwitchAccount(account, args)); quit = true; break;
                    case GameMenuAction.Quit: quit = true; break;
                }
                if (bot != null && agent != null)
                    agent.Frame(ui, renderer, online, bot, now, agentHands);
                if (bot != null)
                    qa?.Inspect(ui, online, bot, now, frameSeconds, renderer, qaHands);
                return false;
            });
            // The tutorial is played after the UI frame has ended, never inside it.
            if (playEscape || screens.OpenTutorial)
            {
                (playEscape, screens.OpenTutorial) = (false, false);
                PlayEscape(window, renderer, uiRenderer, hud, fonts, uiScale, art, baseDir, online);
            }
        }
        qa?.WriteSummary(clock.Elapsed.TotalSeconds);
        // A newer build is applied only on a normal quit; the disconnect returns above skip it.
        updater?.ApplyAfterExitAndRestart();
        return 0;
    }

    /// <summary>Where a start joins: <c>--join</c>, then server.txt, then the server last joined from
    /// the menu, then the shipped address.</summary>
    internal static (string? Address, string Id, bool Locked) ServerFor(string? join, FrontEndPrefs prefs) =>
        ServerList.Resolve(join, UserServerFile(), prefs.Server, ShippedServerFile());

    /// <summary>A server joined: remembered in settings.json for the next start, with this machine
    /// marked as having played.</summary>
    internal static void Joined(FrontEndPrefs prefs, string serverId, string settingsPath)
    {
        prefs.Seen = true;
        prefs.Server = serverId;
        prefs.Save(settingsPath);
    }

    /// <summary>The session with <paramref name="address"/>: this install's id in its Hello and, where the
    /// player signed in with the platform, the platform's renewal answering the server's deadline.</summary>
    internal static GameClient Connect(string address, string? token, string? invite, PlatformAccount? account, string? origin, string installFolder)
    {
        string[] hostPort = address.Split(':');
        // With no port in the address, 7777 is used; a port that is not a number makes int.Parse
        // throw.
        var online = new GameClient(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1], System.Globalization.CultureInfo.InvariantCulture) : 7777,
            token ?? "", inviteCode: invite, origin: origin, installId: InstallIdentity.LoadOrCreate(installFolder));
        if (account != null)
            online.RenewToken = async ct => await account.RenewAsync(ct) ?? "";
        return online;
    }

    /// <summary>The running client's upkeep pass over the content cache, the art packs, the crash
    /// reports and the logs, measured against the content installed in <paramref name="installDir"/>.</summary>
    internal static string Upkeep(string cacheRoot, string installDir, string crashFolder, string logFolder) =>
        LiveArt.Hygiene(cacheRoot, InstallState.Load(installDir).Serial, new ArtPackStore(installDir).Installed, crashFolder, logFolder);

    /// <summary>The scripted bot for <c>--bot</c>: it knows who it flies for, so its goal.json and notes
    /// are kept in <paramref name="folder"/>; the pirate ladder goes on top when asked for.</summary>
    internal static BotDriver? Bot(bool wanted, bool pirate, string folder)
    {
        BotDriver? bot = wanted ? new BotDriver() : null;
        bot?.Progress.UseFolder(folder);
        // The pirate ladder wraps the goals the bot already has and does not replace them.
        if (bot != null && pirate)
            bot.Progress.Goals = new PirateGoalSource(bot.Progress.Goals);
        return bot;
    }

    /// <summary>Switch account: signed out of the platform, the game starts again at the start-up prompt.</summary>
    internal static string[] SwitchAccount(PlatformAccount? account, string[] args)
    {
        account?.SignOutAsync().Wait();
        return StartArgs.BackToLauncher(args);
    }

    /// <summary>Starts the game again with the switches it keeps, for a pilot reset.</summary>
    private static int Restart(string[] args)
    {
        // The restart always adds the sign-in option to the switches kept.
        StartSelf(StartArgs.RestartArgs(args).Append(StartArgs.SignInOption));
        return 0;
    }
}
