/*
 * Runs the interactive tutorial: a lesson menu, then one lesson at a time whose world a
 * TutorialRunner owns and ticks, while this code reads input, draws the scene, HUD, panels and
 * lesson card, and hands requests back. Each frame polls SDL events, builds a ShipInput from held
 * keys and edge latches, and steps the runner on a fixed-tick accumulator, or a few ticks per
 * frame in a check run. It then renders the player interpolated between the last two ticks. Panel
 * and HUD clicks become pending requests that Step packs into exactly one tick. Completed lesson
 * ids persist in a JSON file that account progress merges into.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using So.ClientCore;
using SDL;
using So.ClientCore.Tutorial;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Loss;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;
using So.UI;
using static SDL.SDL3;

namespace So.Client;

/// <summary>The tutorial, one scene live.</summary>
/// <remarks>
/// A <see cref="TutorialRunner"/> runs the sector tick itself; this only draws and
/// feeds it input. So a lesson is the tick at work, which is why it cannot lie about
/// what the next one expects. The world, camera and HUD are the game's.
/// </remarks>
internal static class TutorialScreen
{
    /// <summary>
    /// Bindings that every gameplay key and mouse lookup in the loop goes through, so a remapped
    /// action is the one the lesson reacts to. It is read fresh each frame.
    /// </summary>
    public static KeyBindings Keys { get; set; } = new();
    /// <summary>
    /// Docking tiles offered at a body with a market. Without a market, DrawDocking is given
    /// ShipTileOnly, so only the fit screen can be opened there.
    /// </summary>
    private static readonly HashSet<string> PortTiles = new() { "Trade", "Ship", "Crafting" };
    private static readonly HashSet<string> ShipTileOnly = new() { "Ship" };

    /// <summary>
    /// Raw scancodes, compared against SDL key events and indices into the keyboard state array.
    /// Esc, Return, keypad Enter and Backspace are compared directly. Gameplay actions go through
    /// Keys instead, so rebinding them works.
    /// </summary>
    private const int ScA = 4, ScD = 7, ScE = 8, ScF = 9, ScJ = 13, ScM = 16, ScN = 17, ScS = 22;
    private const int ScW = 26, ScReturn = 40, ScEsc = 41, ScTab = 43, ScSpace = 44;
    private const int ScF2 = 59, ScF3 = 60, ScSlash = 56;
    private const int ScBackspace = 42;
    private const int ScRight = 79, ScLeft = 80, ScDown = 81, ScUp = 82, ScKeypadEnter = 88;

    /// <summary>The step tick at which a check run saves a snapshot.</summary>
    private const int ShotTick = 45;

    /// <summary>The step tick of a second, later snapshot of the same step.</summary>
    private const int LateShotTick = 300;

    /// <summary>How many ticks a check run steps per drawn frame.</summary>
    private const int ShotTicksPerFrame = 4;

    /// <summary>Tutorial progress on this machine, for signed-out play.</summary>
    public static (IReadOnlyList<string> Completed, bool TourDismissed) LocalProgress()
    {
        // Reads the file afresh on every call. A missing or unreadable file yields no completions
        // and an unanswered tour.
        var p = LoadProgress();
        return (p.Completed, p.TourDismissed);
    }

    /// <summary>Merges account progress into this machine's, and thereby everywhere else.</summary>
    /// <remarks>
    /// Completions nobody had recorded here are the point - that is
    /// how progress made on another machine arrives - and so is a dismissed tour,
    /// which follows you once you have answered it once wherever that was.
    /// </remarks>
    public static void MergeAccountProgress(IEnumerable<string> completed, bool tourAnswered)
    {
        var p = LoadProgress();
        // Keeps only ids the rules accept as lessons, drops guides, and skips ids already recorded
        // here. Merging the same account list twice therefore adds nothing the second time.
        var gained = completed.Where(id => TutorialRules.ValidLessonId(id) && !TutorialRules.IsGuide(id)
                                           && !p.Completed.Contains(id)).ToList();
        // Skips the write when nothing is new and the tour flag would not change, because the tour
        // is already dismissed here or the account has not answered it. Example: no new ids, local
        // dismissed false, tourAnswered true still saves, to record the dismissal.
        if (gained.Count == 0 && (p.TourDismissed || !tourAnswered))
            return;
        p.Completed.AddRange(gained);
        // The record copy shares the Completed list with p, so the ids appended above are in what
        // gets saved. The tour flag can only turn on, never back off. A failed write is reported
        // on the console rather than thrown.
        try { SaveProgress(p with { TourDismissed = p.TourDismissed || tourAnswered }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Console.WriteLine("Tutorial progress not saved: " + ex.Message); }
    }

    /// <summary>
    /// The single progress file under the user folder; LoadProgress reads it whole and SaveProgress
    /// rewrites it whole.
    /// </summary>
    private static string ProgressPath => UserFolder.PathFor("tutorial_progress.json");

    private static Progress LoadProgress()
    {
        // Any failure at all (an absent file, bad JSON, a JSON null) falls back to empty progress.
        // A damaged file is then simply replaced by the next save.
        try { return JsonSerializer.Deserialize<Progress>(File.ReadAllText(ProgressPath)) ?? new Progress([]); }
        catch { return new Progress([]); }
    }

    private static void SaveProgress(Progress p)
    {
        // Creates the folder first, so the first save on a fresh machine has somewhere to go.
        Directory.CreateDirectory(Path.GetDirectoryName(ProgressPath)!);
        File.WriteAllText(ProgressPath, JsonSerializer.Serialize(p));
    }

    /// <summary>
    /// Shape of the progress file: the completed lesson ids, plus whether the tour prompt has been
    /// answered.
    /// </summary>
    private sealed record Progress(List<string> Completed, bool TourDismissed = false);

    /// <summary>Runs the tutorial; returns 1 when a check run got stuck on a step, otherwise 0.</summary>
    public static unsafe int Run(
        SDL_Window* window, Renderer renderer, UiRenderer uiRenderer, Hud hud,
        UiFont title, UiFont body, UiFont small, float uiScale,
        List<GpuMesh> ship, WorldScene scene,
        string lessonFolder, string? shotPath,
        Func<So.Sim.Fitting.Fit, ShipModel?>? modelFor = null,
        TutorialVoice? voice = null)
    {
        // One simulation tick in seconds. The live accumulator, the check-run camera time and the
        // turn-rate estimate all count in units of it.
        const double Dt = 1.0 / SimConstants.SimulationTickHz;
        var args = Environment.GetCommandLineArgs();
        // A shots folder turns the session into a check run. --tutorial-lesson then narrows that
        // run to one lesson id; without the folder it has no effect.
        var shotDir = ArgValue(args, "--tutorial-shots");
        var onlyLesson = ArgValue(args, "--tutorial-lesson");
        var lessons = Lesson.LoadAll(lessonFolder);
        // The origin framing is loaded from beside the lessons and handed to each runner. When it
        // is set, the card shows the runner's Say text instead of the step's own.
        var framing = OriginFraming.Load(OriginFraming.FolderFor(lessonFolder),
                                         ArgValue(args, "--origin"));
        if (shotDir != null && onlyLesson != null)
            lessons = lessons.Where(l => l.Id == onlyLesson).ToList();
        if (shotDir != null)
            Directory.CreateDirectory(shotDir);
        // Auto covers both the single-screenshot mode and check runs. Keyboard and mouse are
        // ignored, and Autopilot decides every tick's input.
        var auto = shotPath != null || shotDir != null;
        // Hidden for the whole tutorial, not just while the world is live: the
        // picture shows this ship and how it moves, and a figure of speed reads as
        // the model's rather than the player's.
        hud.ShowTuning = false;

        // Loaded once per run. A completion made during this session is added to this copy and
        // saved at once.
        var progress = LoadProgress();
        var ui = new UiContext();

        // A sphere that is scaled and tinted at each beacon; it is disposed when the loop ends.
        var marker = Gfx.ModelLoader.Sphere(renderer.Device, 1f, Vector3.Zero, segments: 24);
        var ships = new ShipVisuals();
        // The starter ship, which is what every tutorial scene is: lessons run
        // before you have a hull of your own to fit.
        var shipModel = ShipModel.For(ship);
        // The renderer is given the repository root when one is found above the executable, and
        // null otherwise.
        var rocks = new Mining.AsteroidRenderer(renderer, Path.Combine(AppContext.BaseDirectory, "Shaders"),
                                                FindRepoRoot(AppContext.BaseDirectory));
        var miningHud = new Mining.MiningHud(title, body, small);

        // This placeholder map, used before any lesson starts, has no asteroid fields. ResetView
        // swaps in LessonMap's version.
        var sectorMap = new SectorMap { Content = { Fields = null } };
        var galaxyMap = new GalaxyMap();
        // A lesson can open any panel its script names, so they are all here: the
        // market, the fit screen, crafting and the fleet.
        var tradePanel = new MarketPanel();
        var fitPanel = new FitPanel();
        var craftingPanel = new CraftingPanel(null) { Offline = true };
        var fleetPanel = new FleetPanel();
        // Requests made on the panels since the last tick. Each is carried on the
        // next tick and cleared at once.
        TutorialFit? pendingFit = null;
        TutorialCraft? pendingCraft = null;
        // One host over the four panels. The loop uses it to ask whether any panel is open and to
        // let Esc close them.
        var panels = new PanelHost([tradePanel, fitPanel, craftingPanel, fleetPanel]);
        var detailFx = new DetailFx();
        TutorialTrade? pendingTrade = null;
        BoardActionCode? pendingBoard = null;
        TutorialColonyCommand? pendingColony = null;
        // Assistant questions reach the runner as pendingAsk, like every other request; the answer
        // comes back through runner.LastAssistant.
        var assistant = new AssistantPanel();
        TutorialAsk? pendingAsk = null;
        // Whether the territory card is shown. Its key toggles it, and ResetView resets it from
        // the lesson's view.
        var colonyCard = false;

        // Set by the Jump key or by the galaxy map's offline jump hook. It is carried on the next
        // tick and then cleared.
        bool jumpPressed = false;
        // The world last drawn. When the runner swaps in another one, the
        // interpolation and the sector map start over on it.
        SectorWorld? shownWorld = null;
        // Zoom, stored as the world width the camera shows. The wheel scales it, ResetView takes
        // it from the lesson, and the sector map's camera may adjust it by ref.
        double viewWidth = 260;
        bool autoMapOpen = false;
        // The state of every ship before the latest tick, indexed like the world. The draw loop
        // uses it to estimate each ship's turn rate.
        var before = new List<ShipState>();
        TutorialRunner? runner = null;
        int lessonIndex = -1;
        // Id of the targeted ship or rock; 0 means nothing is targeted.
        uint target = 0;
        // The last held state seen for each scancode. KeyEdge uses it to report a press once, on
        // the frame the key goes down.
        var keyLatch = new bool[512];
        var timer = Stopwatch.StartNew();
        double last = 0;
        var accumulator = 0.0;
        // Incremented once per drawn frame. The check run's menu shot and the single-screenshot
        // capture are both timed by this count.
        int missions = 0;
        double clock = 0;
        double fps = 0;
        int frames = 0;
        bool quit = false;
        int exitCode = 0;
        // The dock key the HUD's Land, the docking prompt and the map's Dock ask for: held from this tick until a step has taken it.
        int? dockAt = null;
        // Frames drawn since the lesson completed. A check run captures the completion card at 30
        // and moves on after that.
        var completeFrames = 0;
        ShipState previous = default;
        ShipInput lastInput = default;
        // Bumped by every start, replay, rewind and restart. This changes the narration key, so
        // the line plays again even when the step is the same.
        int voiceRun = 0;
        (string LessonId, int StepIndex, int Run)? spoken = null;

        // Sets every piece of view state to what the runner's view asks for, or to plain defaults
        // when runner is null. It also drops any pending request, so nothing from the previous
        // lesson or the rewound moment reaches the next tick.
        void ResetView()
        {
            // Rebuilt here so that its asteroid fields read whichever runner is current, through
            // the closure.
            sectorMap = LessonMap(() => runner);
            // Zoom is taken from the runner's current view if positive, else from the lesson's
            // ViewWidth if positive, else it is 260.
            viewWidth = runner != null && runner.View.ViewWidth > 0 ? runner.View.ViewWidth
                : runner?.Lesson is { ViewWidth: > 0.0 } current ? current.ViewWidth
                : 260;
            var view = runner?.View;
            autoMapOpen = view?.MapOpen ?? false;
            galaxyMap = new GalaxyMap();
            if (view?.GalaxyOpen ?? false)
                galaxyMap.Toggle();
            if (view?.Plotted is { } plotted)
                galaxyMap.Select(plotted, null);
            tradePanel.Close();
            if (view?.TradeOpen ?? false)
                tradePanel.Show();
            fitPanel.Close();
            if (view?.FitOpen ?? false)
                fitPanel.Show();
            craftingPanel.Close();
            if (view?.CraftOpen ?? false)
                craftingPanel.Show();
            fleetPanel.Close();
            if (view?.FleetOpen ?? false)
                fleetPanel.Toggle();
            colonyCard = view?.ColonyOpen ?? false;
            pendingColony = null;
            pendingTrade = null;
            pendingFit = null;
            pendingCraft = null;
            jumpPressed = false;
            shownWorld = runner?.World;
            // Snaps the camera onto the player with zero elapsed time, so it does not glide in
            // from where the previous lesson left it.
            var p0 = runner == null ? Vec2.Zero : runner.World.Get(runner.Player).Position;
            sectorMap.Camera(p0, ref viewWidth, 0, false);
        }

        void StartLesson(int index) => Begin(lessons[index], index);

        void Begin(Lesson lesson, int index)
        {
            lessonIndex = index;
            // A fresh runner brings a fresh world. Interpolation is reset to its player so the
            // first frame does not blend from the old lesson's position.
            runner = new TutorialRunner(lesson) { Framing = framing };
            voiceRun++;
            target = 0;
            previous = runner.World.Get(runner.Player);
            before.Clear();
            completeFrames = 0;
            accumulator = 0;
            ResetView();
        }

        void Replayed()
        {
            voiceRun++;
            Rewound();
        }

        void Rewound()
        {
            // After a rewind, the target follows the runner's restored player target rather than
            // keeping what the player had picked.
            target = runner!.PlayerTarget;
            previous = runner.World.Get(runner.Player);
            before.Clear();
            completeFrames = 0;
            ResetView();
        }

        // Two-digit lesson number that sorts a check run's screenshots by lesson.
        string ShotPrefix() => $"{Lesson.Shown(lessons, lessonIndex):00}";

        TutorialView CurrentView()
        {
            // Selecting the system the player is already in does not count as plotting; only
            // another system's id is reported.
            uint? plottedNow = galaxyMap.Selected is { } selected && selected != runner!.System?.Id ? selected : null;
            return new TutorialView(viewWidth, sectorMap.Covering, sectorMap.SelectedBodyId, galaxyMap.Open,
                                    plottedNow, tradePanel.Open, fitPanel.Open, craftingPanel.Open,
                                    fleetPanel.Open, colonyCard, assistant.Open);
        }

        void OfflineJump() => jumpPressed = true;

        void Step(ref ShipInput shipInput)
        {
            // Captures the player's state and every ship's state before ticking. The draw code
            // blends from previous and derives turn rates from before.
            previous = runner!.World.Get(runner.Player);
            before.Clear();
            for (int s = 0; s < runner.World.Count; s++)
                before.Add(runner.World.StateAt(s));
            // Packs every request made since the last tick into this input. Fleet orders are taken
            // from the fleet control through TakePending.
            var stepInput = new TutorialInput(shipInput, target, CurrentView(), pendingTrade, jumpPressed,
                                              pendingFit, pendingCraft, runner.FleetControl.TakePending(),
                                              pendingBoard, pendingColony, pendingAsk);
            if (auto)
            {
                // In a check run, the autopilot decides the whole input, including which maps and
                // panels should be open. The lines below make the real UI match before the tick
                // runs.
                var decided = Autopilot.Decide(runner);
                // The sector map is only driven on steps whose wait kind starts with map_; other
                // steps leave it as it is.
                if (runner.Step.Wait.Kind.StartsWith("map_", StringComparison.Ordinal))
                    DriveMap(sectorMap, runner, decided.View, ref autoMapOpen);
                if (decided.View.GalaxyOpen != galaxyMap.Open)
                    galaxyMap.Toggle();
                if (decided.View.Plotted is { } plot && galaxyMap.Selected != plot)
                    galaxyMap.Select(plot, null);
                if (decided.View.TradeOpen != tradePanel.Open)
                {
                    if (decided.View.TradeOpen) tradePanel.Show();
                    else tradePanel.Close();
                }
                if (decided.View.FitOpen != fitPanel.Open)
                {
                    if (decided.View.FitOpen) fitPanel.Show();
                    else fitPanel.Close();
                }
                if (decided.View.CraftOpen != craftingPanel.Open)
                {
                    if (decided.View.CraftOpen) craftingPanel.Show();
                    else craftingPanel.Close();
                }
                if (decided.View.FleetOpen != fleetPanel.Open)
                    fleetPanel.Toggle();
                colonyCard = decided.View.ColonyOpen;
                if (decided.View.AssistantOpen != assistant.Open)
                {
                    if (decided.View.AssistantOpen) assistant.Show(ui);
                    else assistant.Close(ui);
                }
                // The tick sees the view as the UI now really is, not merely what the autopilot
                // asked for.
                stepInput = decided with { View = CurrentView() };
                target = decided.Target;
            }
            // Requests are cleared after being packed. Each is therefore carried by exactly one
            // tick, even when one frame runs several ticks.
            pendingTrade = null;
            pendingBoard = null;
            pendingColony = null;
            pendingAsk = null;
            pendingFit = null;
            pendingCraft = null;
            jumpPressed = false;
            lastInput = stepInput.Ship;
            runner.Tick(stepInput);
            // The runner can swap in another world mid-lesson. Interpolation, target and sector
            // map then restart on it; otherwise the ship would be drawn blending between positions
            // in two different worlds.
            if (runner.World != shownWorld)
            {
                shownWorld = runner.World;
                previous = runner.World.Get(runner.Player);
                before.Clear();
                target = 0;
                sectorMap = LessonMap(() => runner);
            }
        }

        // Single-screenshot mode skips the menu and starts at the first lesson.
        if (shotPath != null && lessons.Count > 0)
            StartLesson(0);

        while (!quit)
        {
            SDL_Event e = default;
            float wheel = 0;
            var textInput = new StringBuilder();
            int backspaces = 0;
            bool submitted = false;
            bool escClosedAssistant = false;

            while (SDL_PollEvent(&e))
            {
                var type = (SDL_EventType)e.type;
                // Events that Headless.IsInput accepts are dropped here, before any other
                // handling.
                if (Headless.IsInput(type))
                    continue;
                if (type == SDL_EventType.SDL_EVENT_QUIT)
                {
                    quit = true;
                    continue;
                }
                // Typed text goes to the assistant only while it is open; otherwise the event
                // falls through unused.
                if (type == SDL_EventType.SDL_EVENT_TEXT_INPUT && assistant.Open)
                {
                    textInput.Append(PtrToStringUTF8(e.text.text));
                    continue;
                }
                // Key-down events only serve the assistant here; gameplay keys are read from the
                // keyboard state further on. Every key-down handled in this block ends in
                // continue, even a key with no meaning.
                if (type == SDL_EventType.SDL_EVENT_KEY_DOWN && !auto && runner is { Paused: false })
                {
                    int sc = (int)e.key.scancode;
                    if (!assistant.Open && Keys.Is(GameAction.Assistant, sc) && !e.key.repeat)
                    {
                        assistant.Show(ui);
                        Headless.StartTextInput(window);
                        continue;
                    }
                    // Esc closing the assistant is flagged, so the same press cannot also pause
                    // the lesson in this frame.
                    if (assistant.Open && sc == ScEsc && !e.key.repeat)
                    {
                        assistant.Close(ui);
                        SDL_StopTextInput(window);
                        escClosedAssistant = true;
                        continue;
                    }
                    if (assistant.Open && sc == ScBackspace) { backspaces++; continue; }
                    if (assistant.Open && sc is ScReturn or ScKeypadEnter) { submitted = true; continue; }
                    continue;
                }
                if (type == SDL_EventType.SDL_EVENT_WINDOW_RESIZED
                    || type == SDL_EventType.SDL_EVENT_WINDOW_PIXEL_SIZE_CHANGED)
                {
                    int pw, ph;
                    SDL_GetWindowSizeInPixels(window, &pw, &ph);
                    renderer.Resize(pw, ph);
                    continue;
                }
                if (type == SDL_EventType.SDL_EVENT_MOUSE_WHEEL)
                    wheel += e.wheel.y;
            }

            int keyCount;
            SDLBool* keys = Headless.KeyboardState(&keyCount);
            int numKeys = keyCount;
            // While the assistant takes the keyboard, the latch follows the keys so
            // nothing typed there fires an action once it closes.
            if (assistant.Open | escClosedAssistant)
                for (int i = 0; i < Math.Min(numKeys, keyLatch.Length); i++)
                    keyLatch[i] = keys[i];
            float mx, my;
            var buttons = Headless.MouseState(&mx, &my);
            var now = timer.Elapsed.TotalSeconds;
            // Real time since the last frame, capped at 0.25 s so a long stall cannot release a
            // burst of ticks.
            var frame = Math.Min(now - last, 0.25);
            last = now;
            string? shotName = null;
            // How far the camera advances this frame. A check run replaces it with the ticks it
            // actually stepped.
            var simulated = frame;

            // Held keys never count in auto mode, while the assistant is open, or on the frame Esc
            // closed it. Scancodes beyond the state array read as up.
            bool KeyHeld(int sc) => !auto && !assistant.Open && !escClosedAssistant && sc < numKeys && keys[sc];

            bool KeyEdge(int sc)
            {
                // Codes outside the latch array never give an edge. That covers 0, negatives, 512
                // and up, and therefore the mouse codes from 4096. In the frame Esc closed the
                // assistant, no key gives an edge.
                if (sc <= 0 || sc >= keyLatch.Length || escClosedAssistant) return false;
                bool now = KeyHeld(sc), edge = now && !keyLatch[sc];
                keyLatch[sc] = now;
                return edge;
            }

            // Keys are resolved through Keys, so a remapped binding is the one a
            // lesson teaches. Auto takes neither: the autopilot drives the ship.
            bool PressedHeld(GameAction a)
                => KeyHeld(Keys.Primary(a)) || KeyHeld(Keys.Secondary(a));
            // Uses | rather than ||, so both latches update every frame. Short-circuiting would
            // leave the secondary latch stale and fire a spurious edge on a later frame.
            bool PressedEdge(GameAction a)
                => KeyEdge(Keys.Primary(a)) | KeyEdge(Keys.Secondary(a));

            // A mouse button bound to the action counts as pressing it, except over
            // the UI. Binding codes from 4096 up are mouse buttons.
            bool UiClicked(GameAction a)
                => !auto && !ui.MouseOverUi
                && new[] { Keys.Primary(a), Keys.Secondary(a) }
                    .Any(c => c >= 4096 && ((int)buttons & (1 << (c - 4096 - 1))) != 0);

            if (runner != null)
            {
                // Esc first closes any open panels. Only when none is open, or while paused, does
                // it toggle the pause menu.
                if (KeyEdge(ScEsc))
                {
                    if (panels.AnyOpen && !runner.Paused)
                        panels.Escape(ui);
                    else
                        runner.Paused = !runner.Paused;
                }
                // Gameplay keys are ignored while paused and once the lesson is complete.
                if (!runner.Paused && !runner.Completed)
                {
                    if (PressedEdge(GameAction.NextTarget))
                        target = runner.NextTarget(target);
                    // Opening the galaxy map hides a showing sector map, and the sector map key
                    // closes the galaxy map, so the two are never up together.
                    if (PressedEdge(GameAction.GalaxyMap))
                    {
                        if (sectorMap.Showing) sectorMap.Toggle();
                        galaxyMap.Toggle();
                    }
                    if (PressedEdge(GameAction.SectorMap))
                    { galaxyMap.Close(); sectorMap.Toggle(); }
                    // The fleet and territory keys only work in lessons that have a fleet or a
                    // colony.
                    if (PressedEdge(GameAction.Fleet) && runner.HasFleet)
                        fleetPanel.Toggle();
                    if (PressedEdge(GameAction.Territory) && runner.HasColony)
                        colonyCard = !colonyCard;
                    if (PressedEdge(GameAction.Jump))
                        jumpPressed = true;
                    // Each wheel notch multiplies the width by 0.88, so 260 becomes about 229 when
                    // zooming in. The clamp is 7500 to 60000 while the map covers the screen, and
                    // 30 to 1800 in flight.
                    if (wheel != 0 && !ui.MouseOverUi)
                        viewWidth = sectorMap.Covering ? Math.Clamp(viewWidth * Math.Pow(0.88, wheel), 7500, 60000) : Math.Clamp(viewWidth * Math.Pow(0.88, wheel), 30, 1800);
                }

                // Turn is +1 for right, -1 for left, and 0 with both or neither held. Interact is
                // also forced on while dockAt equals the current tick. A Land click made in a
                // frame where no tick runs therefore stays held until a tick does run, and the
                // following frame's input drops it.
                var input = new ShipInput(
                    PressedHeld(GameAction.Thrust),
                    (PressedHeld(GameAction.TurnRight) ? 1 : 0) - (PressedHeld(GameAction.TurnLeft) ? 1 : 0),
                    PressedHeld(GameAction.Brake),
                    PressedHeld(GameAction.Fire) || UiClicked(GameAction.Fire),
                    PressedHeld(GameAction.Interact) || dockAt == runner.Ticks,
                    PressedHeld(GameAction.Mine) || UiClicked(GameAction.Mine),
                    false,
                    false, false);

                if (shotDir != null)
                {
                    // A check run steps a few ticks per frame and stops at a
                    // snapshot tick so the frame drawn next is the one saved.
                    int stepped = 0;
                    // Stops early if the lesson completes or pauses, so a check run never steps
                    // past the end of a lesson.
                    while (stepped < ShotTicksPerFrame && !runner.Completed && !runner.Paused)
                    {
                        Step(ref input);
                        stepped++;
                        int tick = runner.StepTicks;
                        // Breaking here leaves StepTicks at exactly 45 or 300, so the frame drawn
                        // next is the one saved. The following frame steps past it.
                        if ((tick == ShotTick || tick == LateShotTick) && !runner.Completed)
                        {
                            // The file name sorts by lesson number, then by step number; _late
                            // marks the second snapshot of a step.
                            shotName = $"{ShotPrefix()}_{runner.Lesson.Id}_{runner.StepIndex + 1:00}_{runner.Step.Id}{(runner.StepTicks == LateShotTick ? "_late" : "")}.png";
                            break;
                        }
                    }
                    // At least one tick's worth of time is used even when nothing stepped, so the
                    // camera still moves.
                    simulated = Math.Max(1, stepped) * Dt;
                    // A lesson still running after 180 seconds' worth of ticks counts as stuck.
                    // The check run then names the step, sets exit code 1 and stops.
                    if (runner.Ticks > 180 * SimConstants.SimulationTickHz && !runner.Completed)
                    {
                        Console.Error.WriteLine($"Tutorial check: {runner.Lesson.Title} stuck at step '{runner.Step.Id}'.");
                        exitCode = 1;
                        quit = true;
                    }
                }
                else
                {
                    // Pausing empties the accumulator. Otherwise real time is added but capped at
                    // four ticks' worth, so at most four ticks run per frame and the sim falls
                    // behind rather than piling up.
                    accumulator = runner.Paused ? 0 : Math.Min(accumulator + frame, Dt * 4);
                    while (accumulator >= Dt)
                    {
                        Step(ref input);
                        accumulator -= Dt;
                    }
                }
                if (runner.Completed)
                {
                    completeFrames++;
                    // Check runs never record progress. A live completion is saved once, on the
                    // first frame it is seen.
                    if (!auto && !progress.Completed.Contains(runner.Lesson.Id))
                    {
                        progress.Completed.Add(runner.Lesson.Id);
                        try { SaveProgress(progress); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        { Console.WriteLine("Tutorial progress not saved: " + ex.Message); }
                    }
                    // Thirty frames after completion, the completion card is captured.
                    if (shotDir != null && completeFrames == 30)
                        shotName = $"{ShotPrefix()}_{runner.Lesson.Id}_complete.png";
                }
            }

            var state = runner == null ? default : runner.World.Get(runner.Player);
            // The fraction of a tick still waiting in the accumulator, used to draw the player
            // between the previous tick and the current one. With 0.4 Dt waiting, the ship is
            // drawn 40% of the way. A check run uses 1, which draws exactly the ticked state.
            var blend = shotDir != null ? 1.0 : accumulator / Dt;
            var pos = previous.Position + (state.Position - previous.Position) * blend;
            // Heading blends along the signed delta from FixedAngle.Delta, so crossing the wrap
            // point does not spin the ship the long way round.
            var heading = previous.Heading + FixedAngle.Delta(previous.Heading, state.Heading) * blend;
            // Converts fixed heading units to radians at 65536 units per turn; 16384 gives pi/2.
            var headingRad = heading * 2 * Math.PI / 65536;
            var camAt = sectorMap.Camera(pos, ref viewWidth, simulated, false);
            var pitch = CameraRig.PitchForBlend(sectorMap.Blend, CameraRig.FlightTilt);
            // World plane Y maps to negative Z in the 3D scene, and the beacon markers use the
            // same flip.
            var camera = new SpaceCamera(new Vector3((float)camAt.X, 0f, (float)-camAt.Y), viewWidth,
                                         renderer.Width, renderer.Height, pitch, false, 0);
            // Only the player's ship is interpolated; every other ship is drawn at its current
            // tick state.
            var drawn = state with
            { Position = pos,
              Heading = (int)Math.Round(heading) };

            // Points that do not project land far off screen, instead of at the origin.
            Vector2 ToScreen(Vec2 p) => camera.ProjectPlane(p.X, p.Y, 0) ?? new Vector2(-100000f, -100000f);
            (Vector2, float)? BodyOnScreen(Body b) => scene.ProjectOverlay(in camera, b);
            Vector2? Project(Vec2 p) => camera.ProjectPlane(p.X, p.Y, 0);

            var system = runner?.System;
            Program.PlaceSystem(scene, renderer, system);
            // The star shows only in lessons whose runner has a star system.
            scene.ShowStar = runner?.System != null;
            var frameConstants = camera.Frame(now);
            renderer.BeginFrame(in frameConstants);

            if (runner != null)
            {
                var world = runner.World;
                scene.Draw(renderer, in camera, world.Bodies, now, false);
                if (runner.HasAsteroids)
                {
                    // Rocks are drawn in a window 1.8 view widths across, with its height scaled
                    // by the screen's aspect ratio.
                    var span = viewWidth * 1.8;
                    var half = new Vector2((float)span / 2f, (float)(span / 2 * renderer.Height / renderer.Width));
                    rocks.DrawRocks(renderer, world.Asteroids.Select(RockView), camAt, half, target, now);
                }
                var elapsed = shotDir != null ? simulated : frame;
                // Mining chips are spawned only while ship 0, which the draw loop treats as the
                // player, is mining its current target and the lesson is not paused.
                if (!runner.Paused && world.MiningAt(0) && world.FindAsteroid(world.TargetAt(0)) is { } rock)
                {
                    for (int li = 0; li < world.FitAt(0).MiningLasers.Count; li++)
                    {
                        var toRock = rock.Position - world.FitAt(0).MiningLasers[li].Mount.At(drawn);
                        // Skips a laser whose mount is within 1 unit of the rock centre, where the
                        // direction below would be unstable.
                        if (toRock.Length < 1)
                            continue;
                        var dir = toRock * (1 / toRock.Length);
                        // Chips spawn at 92% of the radius on the side facing the laser, moving
                        // back toward it.
                        detailFx.Mining((uint)li, rock.Position - dir * (rock.Radius * 0.92), dir * -1,
                                        rock.Ore, rock.Radius, (float)elapsed, 0);
                    }
                }
                // Effects freeze while the lesson is paused.
                detailFx.Update(runner.Paused ? 0f : (float)elapsed);
                rocks.DrawChips(renderer, detailFx, now);
                for (int i = 0; i < world.Count; i++)
                {
                    var st = i == 0 ? drawn : world.StateAt(i);
                    // Docked ships other than the player are not drawn.
                    if (world.PilotAt(i).Docked && i != 0)
                        continue;
                    var prev = i < before.Count ? before[i] : st;
                    if (i == 0)
                        prev = previous;
                    // Turn rate in radians per second, from one tick's heading change. Example:
                    // 256 units in one tick is pi/128 rad divided by Dt.
                    var turnRate = FixedAngle.Delta(prev.Heading, st.Heading) * 2 * Math.PI / 65536 / Dt;
                    var thrust = (float)world.StateAt(i).ThrustLevel;
                    Vec2? aimAt = null;
                    var aimId = world.TargetAt(i);
                    // Finds the aimed ship by id. When the aimed ship is the player, its
                    // interpolated position is used so the aim meets the drawn hull.
                    if (aimId != 0)
                        for (int j = 0; j < world.Count; j++)
                            if (world.IdAt(j).Value == aimId)
                                aimAt = j != 0 ? world.StateAt(j).Position : drawn.Position;
                    ships.Draw(renderer, modelFor?.Invoke(world.FitAt(i)) ?? shipModel, (uint)i, st.Position,
                               st.Heading * 2 * Math.PI / 65536, turnRate, thrust, now, elapsed, false, null,
                               aimAt, 1f, 0f, default, default, null, null, false);
                    // A beaming ship draws every laser in its fit toward its target. A target id
                    // that matches no ship draws nothing.
                    if (world.BeamingAt(i) && aimId != 0)
                        for (int j = 0; j < world.Count; j++)
                            if (world.IdAt(j).Value == aimId)
                                foreach (var laser in world.FitAt(i).Lasers)
                                {
                                    var look = WeaponLooks.For(laser.Module, null);
                                    WeaponFx.Beam(renderer.Fx, laser.Mount.At(st),
                                                  j != 0 ? world.StateAt(j).Position : pos, in look);
                                }
                }
                // Projectiles take their look from kind and tier alone, with no fit.
                foreach (var shot in world.Projectiles)
                {
                    var shotLook = WeaponLooks.ForShot(shot.Kind, (int)shot.Tier, (Fit?)null, null);
                    WeaponFx.Shot(renderer.Fx, shot.Position, shot.Velocity, shot.Kind, now, shot.Id, in shotLook);
                }
                renderer.BeginEffects();
                detailFx.DrawAdditive(renderer.Fx);
                // The pulse swings between 0.2 and 1.0 brightness.
                var pulse = (float)(0.6 + 0.4 * Math.Sin(now * 4));
                // Each marker is scaled to 0.3 of the beacon radius but never below 8, and lifted
                // 2 units above the plane.
                foreach (var (_, beaconAt, beaconRadius) in runner.Beacons)
                    renderer.Draw(marker,
                        Matrix4x4.CreateScale((float)Math.Max(beaconRadius * 0.3, 8)) * Matrix4x4.CreateTranslation((float)beaconAt.X, 2f, (float)-beaconAt.Y),
                        new Vector3(0.3f, 1.2f, 0.5f) * pulse, 0f);
                // The mining beam is drawn from the first mining laser only.
                if (world.MiningAt(0) && world.FindAsteroid(world.TargetAt(0)) is { } mined)
                    rocks.DrawBeam(renderer, world.FitAt(0).MiningLasers[0].Mount.At(drawn), RockView(mined), now, 0);
            }
            renderer.EndFrame();
            ships.Prune(now);

            int ww, wh;
            SDL_GetWindowSize(window, &ww, &wh);
            // Maps window coordinates to render pixels for the mouse; a 1280-wide window over a
            // 2560-pixel buffer gives 2.
            float pixelScale = ww > 0 ? (float)renderer.Width / ww : 1f;
            // Auto mode feeds no clicks and no wheel, so neither the menu nor the HUD reacts to
            // the mouse during a check run.
            ui.BeginFrame(renderer.Width, renderer.Height, uiScale, new Vector2(mx, my) * pixelScale,
                          !auto && ((int)buttons & 1) != 0, auto ? 0f : wheel);
            ui.Keyboard(textInput.ToString(), backspaces, submitted);
            float scale = uiScale;

            // With no lesson running, the frame shows the lesson list. Clicking a row starts that
            // lesson, and the row's status comes from saved progress.
            if (runner == null)
            {
                float listW = 560f * scale;
                // Row height shares the space left between the lessons but stays between 44 and 54
                // scaled pixels.
                float rowH = MathF.Max(44f * scale, MathF.Min(54f * scale, (ui.Height - 48f * scale - 150f * scale) / Math.Max(1, lessons.Count)));
                float listH = 90f * scale + rowH * lessons.Count + 60f * scale;
                // The list is centred vertically, but its top sits no lower than 16% of the height
                // and no higher than 24 scaled pixels.
                var list = new UiRect((ui.Width - listW) / 2f,
                                      MathF.Max(24f * scale, MathF.Min(ui.Height * 0.16f, (ui.Height - listH) / 2f)),
                                      listW, listH);
                ui.Panel(list);
                ui.Label(title, list.X + 16f * scale, list.Y + 16f * scale, Loc.T("Tutorial"), Theme.Accent);
                ui.Label(small, list.X + 16f * scale, list.Y + 16f * scale + title.LineHeight,
                         Loc.T("One idea at a time. Esc pauses; you can rewind any step."), Theme.TextDim);
                for (int i = 0; i < lessons.Count; i++)
                {
                    bool done = progress.Completed.Contains(lessons[i].Id);
                    var row = new UiRect(list.X + 16f * scale, list.Y + 80f * scale + i * rowH, listW - 32f * scale, rowH - 6f * scale);
                    // The button has an empty caption; the labels drawn over it supply the text.
                    if (ui.Named(Loc.F("Lesson {0}", i + 1)).Button("lesson" + i, row, "", body))
                        StartLesson(i);
                    var name = $"{Lesson.Shown(lessons, i)}.  {Loc.T(lessons[i].Title)}";
                    ui.Label(body, row.X + 14f * scale, row.Y + 5f * scale, name, Theme.Text);
                    var summary = lessons[i].Summary;
                    if (summary != null)
                        ui.Label(small, row.X + 14f * scale, row.Y + 5f * scale + body.LineHeight,
                                 KeyBindings.Expand(Loc.T(summary)), Theme.TextDim);
                    var status = done ? "done" : $"{lessons[i].Steps.Length} steps";
                    ui.Label(small, row.Right - 14f * scale - small.Measure(status.AsSpan()),
                             row.Y + (row.H - small.LineHeight) / 2f, status, done ? Theme.Good : Theme.TextDim);
                }
                if (ui.Button("exit", new UiRect(list.Right - 140f * scale, list.Bottom - 46f * scale, 124f * scale, 34f * scale), Loc.T("Exit"), body))
                    quit = true;
            }
            else
            {
                var world = runner.World;
                var pilot = world.GetPilot(runner.Player);
                // The docked body is found by id. A dockable body is only looked up while flying.
                Body? docked = pilot.Docked ? world.Bodies.First(b => b.Id == pilot.DockedBody) : null;
                Body? dockable = !pilot.Docked ? Piloting.DockableBody(state, world.Bodies, null, 0) : null;
                Body? tooFast = null;
                // When the ship is inside some body's radius yet none is dockable, that body is
                // shown as too fast. If several bodies match, the last one in the list wins.
                if (!docked.HasValue && !dockable.HasValue)
                    foreach (var candidate in world.Bodies)
                        if (!candidate.NoDock && (state.Position - candidate.Position).Length <= candidate.Radius)
                            tooFast = candidate;
                var rockTarget = world.FindAsteroid(target);
                var sector = runner.System?.Name ?? Loc.T("Tutorial");

                // The HUD, panels and docking prompt are drawn only while neither map covers the
                // screen.
                if (!sectorMap.Covering && !galaxyMap.Open)
                {
                    var contacts = new List<HudContact>();
                    // Starts at 1 to leave out the player; docked ships are not listed.
                    for (int i = 1; i < world.Count; i++)
                    {
                        if (world.PilotAt(i).Docked)
                            continue;
                        var id = world.IdAt(i).Value;
                        var defenses = world.DefensesAt(i);
                        var stats = world.DefenseStatsAt(i);
                        // Destroyed outranks Disabled, and Beaming is added on top of either.
                        var flags = (defenses.IsDestroyed ? ShipFlags.Destroyed : defenses.IsDisabled(stats) ? ShipFlags.Disabled : ShipFlags.None)
                                    | (world.BeamingAt(i) ? ShipFlags.Beaming : ShipFlags.None);
                        var combat = new CombatView(CombatView.Share(defenses.Shield, stats.ShieldMax),
                                                    CombatView.Share(defenses.Armour, stats.ArmourMax),
                                                    CombatView.Share(defenses.Hull, stats.HullMax),
                                                    flags, world.TargetAt(i));
                        var label = runner.DroneLabel(id) ?? runner.FleetLabel(id) ?? Loc.T("Ship");
                        // A contact is hostile only while the runner says so and it is neither
                        // disabled nor destroyed, so a beaten drone stops counting toward Urgent.
                        contacts.Add(new HudContact(id, label, world.StateAt(i).Position, world.StateAt(i).Forward, combat,
                                                    runner.IsHostile(id) && (flags & (ShipFlags.Disabled | ShipFlags.Destroyed)) == 0,
                                                    null, null, null, default, null, 0, false, 0));
                    }
                    var own = world.GetDefenses(runner.Player);
                    string? boardLine = null;
                    // The last boarding outcome is rebuilt as a BoardResult so it reads with the
                    // game's own text. A cancelled attempt never counts as destroyed.
                    if (runner.LastBoarding is { } boarding)
                        boardLine = GameClient.ResultText(new BoardResult
                        {
                            Action = (BoardActionCode)boarding.Attempt.Action,
                            Success = boarding.Success,
                            Cancelled = boarding.Cancelled,
                            Percent = boarding.Percent,
                            Destroyed = !boarding.Cancelled && (!boarding.Success || boarding.DestroyedAfter),
                            Amount = boarding.Attempt.Action == default(BoardAction) ? 2 : 0,
                        });
                    // Security falls back to 1 and Credits to none when the lesson has no star
                    // system. RadarRange is 2.5 view widths clamped to 1000–8000, so a 260 view
                    // gives 1000.
                    var frameHud = new HudFrame
                    {
                        Boarding = runner.BoardCard(target),
                        BoardLine = boardLine,
                        Sector = sector,
                        Security = runner.System?.Security ?? 1,
                        Credits = runner.System != null ? runner.Credits : null,
                        ShipName = "BI-18 Workboat (tutorial)",
                        Urgent = contacts.Count(c => c.Hostile),
                        Own = own,
                        OwnFlags = (world.BeamingAt(0) ? ShipFlags.Beaming : ShipFlags.None)
                                | (own.IsDisabled(world.GetDefenseStats(runner.Player)) ? ShipFlags.Disabled : ShipFlags.None),
                        Position = pos,
                        Forward = new Vec2(-Math.Sin(headingRad), Math.Cos(headingRad)),
                        Speed = state.Speed,
                        HeadingDegrees = FixedAngle.ToDegrees(state.Heading),
                        Fps = fps,
                        Contacts = contacts,
                        Bodies = world.Bodies,
                        Target = target,
                        TargetIsRock = rockTarget.HasValue,
                        Docked = docked,
                        Dockable = dockable,
                        TooFast = tooFast,
                        Firing = lastInput.Fire,
                        Combat = runner.HasDrones,
                        ToScreen = ToScreen,
                        PixelsPerMetre = camera.PixelsPerMetre,
                        BodyOnScreen = BodyOnScreen,
                        RadarRange = Math.Clamp(viewWidth * 2.5, 1000, 8000),
                        Rocks = runner.HasAsteroids ? world.Asteroids.Select(RockView) : Array.Empty<AsteroidView>(),
                        RockTarget = target,
                        CargoUsed = state.CargoMass,
                        Hint = CameraHud.Strip(new[]
                        {
                            KeyBindings.Hint(GameAction.GalaxyMap, "Galaxy map"),
                            KeyBindings.Hint(GameAction.Jump, "Jump"),
                            KeyBindings.Hint(GameAction.SectorMap, "Sector map"),
                            KeyBindings.Hint(GameAction.Interact, "Land"),
                            KeyBindings.PrimaryKey(GameAction.Thrust) + "/" + KeyBindings.PrimaryKey(GameAction.TurnRight)
                                + "/" + KeyBindings.PrimaryKey(GameAction.TurnLeft) + " " + Loc.T("fly"),
                            KeyBindings.Hint(GameAction.Brake, "brake"),
                            KeyBindings.Hint(GameAction.Fire, "fire"),
                            KeyBindings.Hint(GameAction.NextTarget, "target"),
                            KeyBindings.Hint(GameAction.Mine, "mine"),
                            "Esc " + Loc.T("pause"),
                        }),
                    };
                    // The HUD returns one action per frame. Land is turned into a dock request
                    // that is held through the next tick.
                    var action = hud.DrawFlight(ui, frameHud);
                    switch (action)
                    {
                        case HudAction.Land:
                            dockAt = runner.Ticks;
                            break;
                        case HudAction.NextTarget:
                            target = runner.NextTarget(target);
                            break;
                        case HudAction.Disengage:
                            target = 0;
                            break;
                        default:
                            // Any other action that BoardingUi maps to a code is queued as a
                            // boarding request for the next tick.
                            if (BoardingUi.ActionOf(action) is { } boardCode)
                                pendingBoard = boardCode;
                            break;
                    }

                    if (runner.HasAsteroids)
                    {
                        var capacity = world.HullAt(0).CargoCapacity;
                        // The status shows Mining only while the world reports mining. A Check
                        // result of Mining without that is shown as Idle.
                        var miningStatus = world.MiningAt(0) ? MiningStatus.Mining : MiningLaser.Check(state, capacity, rockTarget, world.FitAt(0));
                        if (miningStatus == MiningStatus.Mining && !world.MiningAt(0))
                            miningStatus = MiningStatus.Idle;
                        // Surface distance is measured from the first mining laser's mount; it is
                        // 0 when no rock is targeted.
                        var surface = rockTarget is { } aimed
                            ? MiningLaser.SurfaceDistance(world.FitAt(0).MiningLasers[0].Mount.At(state), aimed)
                            : 0;
                        // The cargo box sits below the target card when one is drawn, and at the
                        // HUD's right column otherwise.
                        var cargoTop = hud.RightColumnTop;
                        if (rockTarget is { Depleted: false } live)
                            cargoTop = miningHud.DrawTarget(ui, RockView(live), ToScreen(live.Position),
                                                            (float)(live.Radius * camera.PixelsPerMetre), surface,
                                                            null, out _, null, null, null, null, null);
                        miningHud.DrawProgress(ui, ToScreen(pos), miningStatus, lastInput.Mine, state.CargoMass, capacity, surface, 0);
                        miningHud.DrawCargo(ui, world.GetOre(runner.Player), state.CargoMass, capacity, cargoTop);
                    }

                    var market = runner.DockedMarket;
                    string? tile = null;
                    var colonyShown = colonyCard && runner.HasColony && docked.HasValue && !runner.Completed;
                    // The docking prompt is drawn only when no panel or colony card is over it,
                    // and its click sets dockAt. Without a market, only the Ship tile is offered.
                    if (!panels.AnyOpen && !colonyShown
                        && hud.DrawDocking(ui, docked, dockable, tooFast, sector, market != null, out tile, false,
                                           market == null ? ShipTileOnly : PortTiles, false, null, null, null, null,
                                           true, null, null, false, false, null, false, 0, false))
                        dockAt = runner.Ticks;
                    if (tile == "Trade" && market != null)
                        tradePanel.Show();
                    if (tile == "Ship")
                        fitPanel.Show();
                    if (tile == "Crafting" && market != null)
                        craftingPanel.Show();
                    // Leaving dock closes all three station panels.
                    if (!docked.HasValue)
                    {
                        tradePanel.Close();
                        fitPanel.Close();
                        craftingPanel.Close();
                    }

                    if (fitPanel.Open)
                    {
                        // The status line shows the last fit error. A chosen fit change is queued
                        // for the next tick.
                        var (fitStatus, fitTone) = FitPanel.Status(runner.LastFitError);
                        if (fitPanel.Draw(ui, title, body, small, runner.World.GetFit(runner.Player),
                                          docked?.Name ?? "", fitStatus, fitTone, null, null) is { } fitChoice)
                            pendingFit = new TutorialFit(fitChoice.Item1, fitChoice.Item2);
                    }
                    if (craftingPanel.Open && runner.CraftingView() is { } craftView)
                    {
                        var (craftStatus, craftTone) = CraftingPanel.Status(runner.LastCraftRefusal);
                        // Maps the panel's request to a tutorial craft. Research collects and
                        // every other result keep whatever craft request was already pending.
                        pendingCraft = craftingPanel.Draw(ui, title, body, small, craftView, runner.NowMs,
                                                          docked?.Name ?? "", craftStatus, craftTone,
                                                          null, null, null, null, null, "sol", null) switch
                        {
                            CraftingRequest.Craft craft => TutorialCraft.Craft(craft.Recipe, craft.Runs),
                            CraftingRequest.Collect { IsResearch: false } collect => TutorialCraft.Collect(collect.ToHold),
                            CraftingRequest.Learn learn => TutorialCraft.Learn(learn.Item),
                            _ => pendingCraft,
                        };
                    }
                    if (fleetPanel.Open && runner.HasFleet)
                        fleetPanel.Draw(ui, title, body, small, runner.FleetControl, null);
                    if (tradePanel.Open && runner.MarketView() is { } marketView)
                    {
                        // The trade status comes from the last refusal and the last trade. A
                        // chosen trade is queued as pendingTrade.
                        var (tradeStatus, tradeTone) = TradePanel.Status(runner.LastRefusal, runner.LastTrade);
                        var screen = new TradeScreen(marketView, runner.Credits, tradeStatus, tradeTone, null, null, null, null, null);
                        if (tradePanel.Draw(ui, title, body, small, screen, docked?.Name ?? "", null, docked.HasValue) is { } trade)
                            pendingTrade = new TutorialTrade(trade.Commodity, trade.Tonnes, trade.Sell);
                    }

                    var jump = runner.Jump;
                    // Jump status is shown only on steps waiting on jump_charging, arrived or
                    // jump_clear. The time left before departure divides the remaining ticks by
                    // 30.
                    if (jump != null && runner.Step.Wait.Kind is "jump_charging" or "arrived" or "jump_clear")
                        GalaxyMap.DrawJumpStatus(ui, body, jump, runner.Galaxy, (jump.DepartTick - runner.Ticks) / 30.0,
                                                 false, ui.Height - 210f * scale, 0, runner.JumpPausedAt, false, null, null);
                }

                // The sector map projects with this frame's camera.
                sectorMap.Projector = Project;
                if (!galaxyMap.Open)
                {
                    var mapFrame = new SectorMapFrame(pos, headingRad, state.Velocity, world.Bodies, null, dockable, docked, sector);
                    var request = sectorMap.Draw(ui, title, body, small, in mapFrame);
                    // The map's Dock request is handled exactly like the HUD's Land.
                    if (request == SectorMapRequest.Dock)
                        dockAt = runner.Ticks;
                    if (request == SectorMapRequest.Galaxy)
                        galaxyMap.Toggle();
                }
                // The offline hooks are set only in lessons with a star system: the known list,
                // the current system, and a jump callback that sets jumpPressed.
                galaxyMap.OfflineKnown = runner.System == null ? null : runner.Known;
                galaxyMap.OfflineHere = runner.System?.Id;
                galaxyMap.OfflineJump = runner.System != null ? OfflineJump : null;
                galaxyMap.Draw(ui, title, body, small, null);

                if (voice != null)
                {
                    // Pausing stops the line and forgets it, so resuming plays it again from the
                    // start. Completion leaves the line playing.
                    if (runner.Paused || runner.Completed)
                    {
                        if (spoken.HasValue && runner.Paused)
                        {
                            voice.Stop();
                            spoken = null;
                        }
                    }
                    else if (spoken != (runner.Lesson.Id, runner.StepIndex, voiceRun))
                    {
                        // Each line plays once per lesson, step and voiceRun triple. A new step,
                        // or a rewind to the same step, therefore starts it again.
                        spoken = (runner.Lesson.Id, runner.StepIndex, voiceRun);
                        voice.Play(TutorialVoice.LineId(runner.Lesson.Id, runner.Step.Id));
                    }
                }

                var mapUp = sectorMap.Covering || galaxyMap.Open;
                float cardBottom = 40f * scale;
                if (!runner.Completed)
                {
                    var header = Loc.F("{0}   ·   STEP {1} OF {2}",
                                       Loc.T(runner.Lesson.Title).ToUpper(CultureInfo.CurrentCulture),
                                       runner.StepIndex + 1, runner.Lesson.Steps.Length);
                    // While a panel is open, the card moves bottom-right and narrows. Over a map
                    // it is slimmer and has no header.
                    float cardW = (panels.AnyOpen ? 560 : mapUp ? 600 : 760) * scale;
                    float cardPad = (mapUp ? 6 : 10) * scale;
                    float headH = mapUp ? 0f : small.LineHeight + 2f * scale;
                    // Text is wrapped to the card width less 40 scaled pixels, and the card's
                    // height grows with the line count.
                    var sayLines = body.Wrap(KeyBindings.Expand(runner.Framing == null ? Loc.T(runner.Step.Say) : runner.Say),
                                             cardW - 40f * scale);
                    float cardH = headH + sayLines.Count * body.LineHeight + cardPad * 2f;
                    float cardY = panels.AnyOpen ? ui.Height - cardH - 8f * scale : (mapUp ? 48 : 40) * scale;
                    var card = new UiRect(panels.AnyOpen ? ui.Width - cardW - 16f * scale : (ui.Width - cardW) / 2f,
                                          cardY, cardW, cardH);
                    ui.Panel(card);
                    if (!mapUp)
                        ui.Label(small, card.X + (card.W - small.Measure(header.AsSpan())) / 2f, card.Y + cardPad, header, Theme.Accent);
                    for (int li = 0; li < sayLines.Count; li++)
                        ui.Label(body, card.X + (card.W - body.Measure(sayLines[li].AsSpan())) / 2f,
                                 card.Y + cardPad + headH + li * body.LineHeight, sayLines[li], Theme.Text);
                    // With the card at the bottom, cardBottom stays at 40, so the marker and the
                    // colony card can use the top of the screen.
                    cardBottom = panels.AnyOpen ? 40f * scale : card.Bottom;
                }

                // The territory card is shown only in a colony lesson that is still running, with
                // no map or panel up.
                if (colonyCard && runner.HasColony && !runner.Completed && !mapUp && !panels.AnyOpen)
                {
                    var colonyLines = runner.ColonyLines();
                    var colonyActions = runner.ColonyActions();
                    float colonyW = 440f * scale;
                    float colonyPad = 12f * scale;
                    var wrapped = colonyLines
                        .SelectMany(l => small.Wrap(l.Item1, colonyW - 2f * colonyPad).Select(t => (t, l.Item2)))
                        .ToList();
                    float buttonH = 30f * scale;
                    // Actions are laid out two per row, so 3 actions make 2 rows. Action i sits at
                    // column i%2, row i/2.
                    int rows = (colonyActions.Count + 1) / 2;
                    // The height adds the title, the wrapped lines, the button block if there is
                    // one, and the closing hint line.
                    float colonyH = colonyPad * 2f + title.LineHeight + wrapped.Count * small.LineHeight
                                    + (rows > 0 ? 8f * scale + rows * (buttonH + 6f * scale) : 0f) + small.LineHeight;
                    var colonyRect = new UiRect(16f * scale, cardBottom + 12f * scale, colonyW, colonyH);
                    ui.Panel(colonyRect, 6f * scale, null);
                    ui.Label(title, colonyRect.X + colonyPad, colonyRect.Y + colonyPad, Loc.T("Territory"), Theme.Accent);
                    float lineY = colonyRect.Y + colonyPad + title.LineHeight;
                    foreach (var (line, tone) in wrapped)
                    {
                        ui.Label(small, colonyRect.X + colonyPad, lineY, line, tone switch
                        {
                            CardTone.Dim => Theme.TextDim,
                            CardTone.Good => Theme.Good,
                            CardTone.Warning => Theme.Fuel,
                            _ => Theme.Text,
                        });
                        lineY += small.LineHeight;
                    }
                    lineY += 8f * scale;
                    float buttonW = (colonyW - 2f * colonyPad - 8f * scale) / 2f;
                    for (int ci = 0; ci < colonyActions.Count; ci++)
                    {
                        var (actionLabel, command, enabled) = colonyActions[ci];
                        var buttonRect = new UiRect(colonyRect.X + colonyPad + ci % 2 * (buttonW + 8f * scale),
                                                    lineY + ci / 2 * (buttonH + 6f * scale), buttonW, buttonH);
                        if (ui.Button("terr-" + actionLabel, buttonRect, Loc.T(actionLabel), small, 4f * scale, enabled, null))
                            pendingColony = command;
                    }
                    ui.Label(small, colonyRect.X + colonyPad, colonyRect.Bottom - colonyPad - small.LineHeight,
                             !docked.HasValue
                                 ? Loc.F("{0} closes this card", KeyBindings.Key(GameAction.Territory))
                                 : Loc.F("{0} closes this card, {1} launches", KeyBindings.Key(GameAction.Territory), KeyBindings.Key(GameAction.Interact)),
                             Theme.TextDim);
                }

                if (runner.Marker is { } mark && !runner.Completed && !mapUp)
                {
                    // A mark that does not project is placed far above the screen, so it counts as
                    // off screen.
                    var markAt = camera.ProjectPlane(mark.X, mark.Y, 0) ?? new Vector2(ui.Width / 2f, -100000f);
                    // On screen means inside a 40-pixel margin on each side and below the lesson
                    // card.
                    var onScreen = markAt.X > 40f * scale && markAt.X < ui.Width - 40f * scale
                                   && markAt.Y > cardBottom + 10f * scale && markAt.Y < ui.Height - 40f * scale;
                    // A mark within 1 unit of the targeted rock, or of the targeted ship, is taken
                    // to be that object.
                    Asteroid? markedRock = rockTarget is { } targetRock && (targetRock.Position - mark).Length < 1 ? targetRock : null;
                    var markedShip = target != 0 && !markedRock.HasValue
                                     && runner.World.Contains(new ShipId(target))
                                     && (runner.World.Get(new ShipId(target)).Position - mark).Length < 1;
                    // Distance to a marked rock is measured to its surface from the mining laser;
                    // to anything else it is centre to centre.
                    var markDistance = markedRock is { } markRock
                        ? MiningLaser.SurfaceDistance(world.FitAt(0).MiningLasers[0].Mount.At(state), markRock)
                        : (mark - state.Position).Length;
                    // 1520 shows as 1.5 km and 740 as 740 m; a negative surface distance shows 0
                    // m.
                    var markLabel = markDistance >= 1000 ? $"{markDistance / 1000:0.0} km" : $"{Math.Max(0, markDistance):0} m";
                    // A free mark on screen gets a bracketed distance at its position. Marked
                    // rocks and ships on screen get no label here.
                    if (onScreen && !markedRock.HasValue && !markedShip)
                    {
                        markLabel = "[ " + markLabel + " ]";
                        ui.Label(body, markAt.X - body.Measure(markLabel.AsSpan()) / 2f, markAt.Y - body.LineHeight / 2f, markLabel, Theme.Accent);
                    }
                    else if (!onScreen && !markedShip)
                    {
                        // Off screen, an arrow is drawn where the ray from the player's screen
                        // position toward the mark meets the inset screen edge.
                        var from = ToScreen(pos);
                        var toMark = markAt - from;
                        if (toMark.LengthSquared() > 1f)
                        {
                            toMark = Vector2.Normalize(toMark);
                            float left = 60f * scale;
                            float right = ui.Width - 60f * scale;
                            float top = cardBottom + 30f * scale;
                            float bottom = ui.Height - 60f * scale;
                            // Ray lengths to the vertical and the horizontal edge lines; the
                            // shorter one is the edge actually hit. Example: from (400,300)
                            // heading straight right with the right edge at 1220, tx is 820 and ty
                            // is MaxValue, so the arrow sits at (1220,300).
                            float tx = toMark.X > 0f ? (right - from.X) / toMark.X : toMark.X < 0f ? (left - from.X) / toMark.X : float.MaxValue;
                            float ty = toMark.Y > 0f ? (bottom - from.Y) / toMark.Y : toMark.Y < 0f ? (top - from.Y) / toMark.Y : float.MaxValue;
                            var edge = from + toMark * MathF.Min(tx, ty);
                            // The perpendicular of the direction, used to spread the arrow's base
                            // 9 scaled pixels to each side.
                            var side = new Vector2(-toMark.Y, toMark.X);
                            ui.Draw.Triangle(edge + toMark * 12f * scale,
                                             edge - toMark * 4f * scale + side * 9f * scale,
                                             edge - toMark * 4f * scale - side * 9f * scale, Theme.Accent);
                            // The label sits 30 scaled pixels back from the arrow, toward the
                            // player.
                            var labelAt = edge - toMark * 30f * scale;
                            ui.Label(body, labelAt.X - body.Measure(markLabel.AsSpan()) / 2f, labelAt.Y - body.LineHeight / 2f, markLabel, Theme.Accent);
                        }
                    }
                }

                if (assistant.Open && !runner.Paused)
                {
                    var reply = runner.LastAssistant?.Reply;
                    var plan = runner.LastAssistant;
                    // After an action reply, the note reports the outcome through the last refusal
                    // code.
                    var note = plan != null && plan.Reply.Kind == AssistantReplyKind.Action
                        ? runner.LastRefusal == ReasonCode.None ? "Done." : "Refused: " + ReasonText.Of(runner.LastRefusal, null)
                        : "";
                    // Ask and Confirm each become one pending request for the next tick; Cancel
                    // and client actions just close the panel.
                    switch (assistant.Draw(ui, title, body, small, reply, false, false, note))
                    {
                        case AssistantAction.Ask:
                            pendingAsk = new TutorialAsk(assistant.Asked, assistant.HelpMode, false);
                            break;
                        case AssistantAction.Confirm:
                            pendingAsk = new TutorialAsk(null, false, true);
                            break;
                        case AssistantAction.Cancel:
                        case AssistantAction.ClientAction:
                            assistant.Close(ui);
                            break;
                    }
                }

                if (runner.Completed && !runner.Paused)
                {
                    // Next is the following lesson in list order, or null after the last one.
                    var next = lessonIndex + 1 < lessons.Count ? lessons[lessonIndex + 1] : null;
                    float doneW = 440f * scale;
                    // The card grows by one line when the next lesson has a summary.
                    float doneH = 132f * scale + (next?.Summary == null ? 0f : small.LineHeight);
                    var doneRect = new UiRect((ui.Width - doneW) / 2f, ui.Height * 0.3f, doneW, doneH);
                    ui.Panel(doneRect, 8f * scale, null);
                    float donePad = 18f * scale;
                    ui.Label(title, doneRect.X + donePad, doneRect.Y + donePad, Loc.T("Lesson complete"), Theme.Accent);
                    float textY = doneRect.Y + donePad + title.LineHeight + 4f * scale;
                    ui.Label(body, doneRect.X + donePad, textY,
                             next == null ? Loc.T("That was the last lesson. You are ready to fly.") : Loc.F("Next: {0}", Loc.T(next.Title)),
                             Theme.Text);
                    textY += body.LineHeight;
                    var nextSummary = next?.Summary;
                    if (nextSummary != null)
                        ui.Label(small, doneRect.X + donePad, textY, KeyBindings.Expand(Loc.T(nextSummary)), Theme.TextDim);
                    float buttonHeight = 36f * scale;
                    float buttonY = doneRect.Bottom - donePad - buttonHeight;
                    float buttonWidth = (doneW - donePad * 2f - 20f * scale) / 3f;
                    // An Enter or keypad Enter press also advances, through the latch. KeyEdge
                    // gives no edge in auto mode.
                    bool goNext = next != null
                                  && (ui.Button("next", new UiRect(doneRect.Right - donePad - buttonWidth, buttonY, buttonWidth, buttonHeight),
                                                Loc.T("Next (Enter)"), small, 4f * scale, true, Theme.Accent)
                                      || KeyEdge(ScReturn) || KeyEdge(ScKeypadEnter));
                    if (next == null && ui.Button("finish", new UiRect(doneRect.Right - donePad - buttonWidth, buttonY, buttonWidth, buttonHeight),
                                                  Loc.T("Exit tutorial"), small, 4f * scale, true, Theme.Accent))
                        quit = true;
                    // Replay, Lessons and Next are checked in that order, so at most one of them
                    // acts per frame. A check run advances by itself once past 30 complete frames,
                    // and quits after the last lesson.
                    if (ui.Button("replay", new UiRect(doneRect.X + donePad + buttonWidth + 10f * scale, buttonY, buttonWidth, buttonHeight),
                                  Loc.T("Replay"), small, 4f * scale, true, null))
                    {
                        runner.Restart();
                        Replayed();
                    }
                    else if (ui.Button("list", new UiRect(doneRect.X + donePad, buttonY, buttonWidth, buttonHeight),
                                       Loc.T("Lessons"), small, 4f * scale, true, null))
                    {
                        // Dropping the runner returns to the menu, and ResetView then clears the
                        // view for no lesson.
                        runner = null;
                        ResetView();
                    }
                    else if (goNext || (shotDir != null && completeFrames > 30))
                    {
                        if (next != null)
                            StartLesson(lessonIndex + 1);
                        else if (shotDir != null)
                            quit = true;
                    }
                }

                if (runner != null && runner.Paused)
                {
                    float pauseW = 360f * scale;
                    float rowHeight = 40f * scale;
                    float gap = 8f * scale;
                    // The index of each item selects the matching case in the switch below.
                    string[] items =
                    [
                        Loc.T("Resume"), Loc.T("Rewind this step"), Loc.T("Previous step"),
                        Loc.T("Restart lesson"), Loc.T("Lessons"), Loc.T("Exit tutorial"),
                    ];
                    // The height fits six rows of 40 plus an 8 gap each, plus 70 for the title and
                    // margins, all scaled.
                    float pauseH = items.Length * (rowHeight + gap) + 70f * scale;
                    var pauseRect = new UiRect((ui.Width - pauseW) / 2f, (ui.Height - pauseH) / 2f, pauseW, pauseH);
                    ui.Panel(pauseRect);
                    ui.Label(title, pauseRect.X + 16f * scale, pauseRect.Y + 14f * scale, Loc.T("Paused"), Theme.Accent);
                    for (int pi = 0; pi < items.Length; pi++)
                    {
                        if (!ui.Button("pause" + pi, new UiRect(pauseRect.X + 16f * scale, pauseRect.Y + 56f * scale + pi * (rowHeight + gap),
                                                                pauseW - 32f * scale, rowHeight), items[pi], body))
                            continue;
                        switch (pi)
                        {
                            case 0:
                                runner.Paused = false;
                                break;
                            case 1:
                                runner.RewindToStep(runner.StepIndex);
                                runner.Paused = false;
                                break;
                            case 2:
                                runner.RewindToStep(runner.StepIndex - 1);
                                runner.Paused = false;
                                break;
                            case 3:
                                runner.Restart();
                                runner.Paused = false;
                                break;
                            case 4:
                                runner = null;
                                break;
                            case 5:
                                quit = true;
                                break;
                        }
                        // Rewind, previous step and restart all replay the narration and reset the
                        // view to the rewound point.
                        if (runner != null && pi >= 1 && pi <= 3)
                            Replayed();
                        if (runner == null)
                            ResetView();
                        // At most one menu item acts per frame.
                        break;
                    }
                }
            }

            uiRenderer.Render(ui.Draw, renderer.Width, renderer.Height);
            // A check run shows the menu, captures it on frame 3 counting from 0, and starts the
            // first lesson on the next frame.
            if (shotDir != null && runner == null && !quit && lessons.Count > 0)
            {
                if (missions == 3)
                    shotName = "00_lessons.png";
                else if (missions > 3)
                    StartLesson(0);
            }
            // Single-screenshot mode saves the back buffer on frame 120 counting from 0, then
            // quits.
            if (shotPath != null && missions == 120)
            {
                renderer.SaveBackBufferPng(shotPath);
                quit = true;
            }
            if (shotName != null)
            {
                // For a completed lesson, the log line adds its simulated duration, the runner's
                // ticks divided by 30.
                ScreenCapture.SaveOpaque(renderer, Path.Combine(shotDir!, shotName));
                Console.WriteLine($"Tutorial check: {shotName}{(runner != null && runner.Completed ? $" ({runner.Ticks / 30.0:0.0} s)" : "")}");
            }

            renderer.Present();
            missions++;
            frames++;
            clock += frame;
            // FPS is averaged over windows of at least half a second.
            if (clock >= 0.5)
            {
                fps = frames / clock;
                frames = 0; clock = 0;
            }
        }

        marker.Dispose(); rocks.Dispose();
        // The star is switched back on, since the loop set it from each lesson's system.
        scene.ShowStar = true;
        return exitCode;
    }

    /// <summary>Holds a drivable map's drawn state to what the lesson wants of it.</summary>
    private static void DriveMap(SectorMap map, TutorialRunner runner,
        TutorialView wanted, ref bool open)
    {
        // The open flag records what has been toggled, so the map is toggled only when the wanted
        // state differs.
        if (wanted.MapOpen != open) { map.Toggle(); open = wanted.MapOpen; }
        // A selection is applied only while the map covers the screen and shows another body. An
        // id that matches no body leaves the selection unchanged.
        if (wanted.MapSelection != 0 && map.Covering
            && map.SelectedBodyId != wanted.MapSelection)
            foreach (var b in runner.World.Bodies)
                if (b.Id == wanted.MapSelection)
                    map.Select(b);
    }

    /// <summary>One asteroid as the renderer draws it.</summary>
    private static AsteroidView RockView(Asteroid a) => new(
        a.Id, a.Position, a.Radius, a.Ore, a.Tonnes, a.StartTonnes,
        true, true, -1, -1, 0);

    /// <summary>A drivable sector map over a lesson's asteroid field.</summary>
    private static SectorMap LessonMap(Func<TutorialRunner?> runner) => new()
    {
        Content =
        {
            Fields = new SectorBeltFields(
                () => runner()?.World.Asteroids.Select(RockView) ?? Array.Empty<AsteroidView>()),
        },
    };

    private static string? ArgValue(string[] args, string name)
    {
        // Returns the argument after the first occurrence of name, or null when the flag is
        // missing or is the last argument.
        var i = Array.IndexOf(args, name);
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    private static string? FindRepoRoot(string start)
    {
        // Walks up from start through each parent and returns the first folder that holds So.slnx,
        // or null once past the root.
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "So.slnx")))
                return d.FullName;
        return null;
    }
}
