/*
 * Draws a full-screen station window with two tabs, the docked station's services and a jobs
 * journal, and keeps the selections and caches that window needs between frames. Show,
 * ShowMissions and ShowServices set Open, Showing and View, and Draw then picks one section drawer
 * each frame from those three. The hand-off properties are set by the panel and read and cleared
 * by the map host. Small caches keyed on the Galaxy instance keep jump counts and destination
 * lists from being rebuilt every frame. The static text helpers turn a JobInfo into board lines,
 * kind names and detail blocks.
 */
namespace So.Client;

using So.Assistant;
using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Logistics;
using So.Sim.World;
using So.UI;
using System.Numerics;

/// <summary>
/// The logistics board: the services of the docked station, and the jobs
/// journal.
/// </summary>
internal sealed partial class LogisticsPanel : IFullPanel
{
    private bool _exposed;
    private int _shipItem, _shipDest;
    private int _supplyItem, _supplyAmount;
    private int _keepItem, _keepTarget, _keepRefills;

    /// <summary>The standing manifest's asset id.</summary>
    internal const string SupplyPlanningId = "commerce.supply_planning";
    /// <summary>
    /// Holds the id of the most recent command sent through Send, such as the one AcceptJob returns
    /// when a Take button is pressed.
    /// </summary>
    private Guid _lastCommand;

    /// <summary>
    /// Where the cursor hovers: the rich tooltip follows the pointer, so it
    /// reads where you are looking.
    /// </summary>
    private (string Text, Vector2 At)? _detailTip;

    private string? _gateOpen;

    /// <summary>
    /// The job whose detail block is toggled open. ToggleDetail sets or clears it, and Draw clears
    /// it on the Services tab whenever no tooltip was raised that frame.
    /// </summary>
    private string? _detailId;

    /// <summary>
    /// The board's sort order, passed to BoardView for every board DrawJobs lists.
    /// </summary>
    private BoardSort _boardSort;
    /// <summary>
    /// When set, DrawJobs treats the pilot as docked even with no DockedBody, so the Port scope
    /// still reads the port board.
    /// </summary>
    private bool _boardForSheet;
    /// <summary>
    /// An optional category filter for the board. Null keeps every category.
    /// </summary>
    private MissionCategory? _boardOnly;
    /// <summary>
    /// Which boards the Jobs view gathers: the port's own, the system's live boards, boards seen
    /// elsewhere, or seen boards on the route. Show resets it to Port each time the Jobs tab opens.
    /// </summary>
    private JobsScope _scope;
    private JobsSource _source;
    private JournalSort _sort;
    private MissionCategory? _only;
    private bool _hereOnly;
    private float _scroll;
    private PlayerContractKindCode _postKind;
    private bool _postOpenCargo;
    private bool _postNpc;
    private (uint System, uint Body) _postFrom;
    private int _postDest;
    private (uint System, uint Body, string Name, int Hop) _postHere;
    private Guid _postCommand;

    private string? _runHighlight;

    private GameClient? _runningFor;
    private long _runningAt;
    private int _runningDirty;

    private string? _runLit;

    /// <summary>
    /// Jump counts from one origin, indexed by system id; callers here treat negative entries as
    /// unreachable. The array is recomputed only when the Galaxy instance or the origin changes,
    /// and the cached array itself is returned, so writing into it would change what later frames
    /// read.
    /// </summary>
    private int[] HopsFrom(Galaxy galaxy, uint from)
    {
        if (!ReferenceEquals(_hops.Item1, galaxy) || _hops.Item2 != from)
            _hops = (galaxy, from, galaxy.Hops(from));
        return _hops.Item3;
    }

    private MarketSpec[] Destinations(Galaxy galaxy, GameClient online, (uint System, uint Body) here, int[] hops)
    {
        // The cache key is the galaxy instance, the current body and the count of known systems.
        // Learning one more system changes the count and forces a rebuild.
        if (ReferenceEquals(_dests.Item1, galaxy) && _dests.Item2 == here && _dests.Item3 == online.Known.Count)
            return _dests.Item4;
        // Keeps markets in known systems other than the current body, nearest by jumps first. With
        // hops [0, 2, -1], a market in system 1 (2 jumps) sorts before one in system 2
        // (unreachable) and one in system 5 (beyond the array), both of which get int.MaxValue;
        // ties are broken by ordinal name.
        var built = MarketBuilder.Cached(galaxy, EconomyCatalog.Default).Where(m =>
            online.Known.Contains(m.SystemId) && !(m.SystemId == here.System && m.BodyId == here.Body))
            .OrderBy(m => m.SystemId < hops.Length && hops[m.SystemId] >= 0 ? hops[m.SystemId] : int.MaxValue)
            .ThenBy(m => m.Name, StringComparer.Ordinal)
            .ToArray();
        // Stores the key with the result so that identical calls on later frames return the same
        // array without filtering again.
        _dests = (galaxy, here, online.Known.Count, built);
        return built;
    }


    /// <summary>The hangar hand-off, read and cleared by the map host.</summary>
    public bool HangarRequest { get; set; }

    /// <summary>The fitting hand-off: the module to install, read and
    /// cleared by the map host.</summary>
    public string? FitRequest { get; set; }

    public bool Open { get; private set; }
    public Tab Showing { get; private set; }

    /// <summary>True when the Ships hand-off was taken.</summary>
    public bool ReturnHomeRequested { get; set; }

    /// <summary>
    /// The Services section the tab shows. It is set through ShowServices and read through Section.
    /// </summary>
    private LogisticsPanel.ServicesSection _section;

    /// <summary>
    /// Opening the Jobs tab lands on the Jobs view when docked, otherwise on the active missions
    /// view. Opening Services requests the station's services and market each time.
    /// </summary>
    public void Show(GameClient online, Tab tab)
    {
        Open = true;
        Showing = tab;
        if (tab == Tab.Jobs)
        {
            View = online.DockedBody is not null ? JobsView.Jobs : JobsView.Active;
            _scope = JobsScope.Port;
            Opened(online);
        }
        else
        {
            // The services query's returned value is handed to _servicesLoad.Asked.
            _servicesLoad.Asked(online.QueryServices());
            online.QueryMarket();
        }
    }

    /// <summary>Opens on the missions view, or closes if it is already
    /// there; from any tab it opens on missions.</summary>
    public void ToggleMissions(GameClient online)
    {
        // Closes only when the panel is already on the Jobs tab's Active view. From Services or
        // any other jobs view, it switches to missions instead.
        if (Open && Showing == Tab.Jobs && View == JobsView.Active) { Close(); return; }
        ShowMissions(online);
    }

    /// <summary>Opens on the missions view.</summary>
    public void ShowMissions(GameClient online)
    {
        Open = true;
        Showing = Tab.Jobs;
        View = JobsView.Active;
        Opened(online);
    }

    /// <summary>Takes a Services hand-off with its section filed.</summary>
    public void ShowServices(GameClient online, ServicesSection section)
    {
        Show(online, Tab.Services);
        // A Hangar hand-off is filed under Storage. Every other section is kept as given.
        _section = section == ServicesSection.Hangar ? ServicesSection.Storage : section;
    }

    /// <summary>The Services tab's current section.</summary>
    public ServicesSection Section => _section;

    /// <summary>The card opens over the sheet, and its close step backs out
    /// of the card first.</summary>
    internal void OpenModuleInfoForSheet(string module)
        => _card.Show(module, null);

    /// <summary>Leaving the station shuts the Services tab.</summary>
    public void Undocked()
    {
        if (Showing == Tab.Services) Close();
    }

    public void Close()
    {
        Open = false;
        // Closing also shuts the picker, so a reopened panel does not come back with the picker
        // still up.
        _picker.Close();
    }

    void IFullPanel.Close(UI.UiContext ui) => Close();
    void IFullPanel.Back(UI.UiContext ui)
    {
        // Back steps out of an open module card first and closes the panel only when no card is
        // showing.
        if (_card.Open) { _card.Close(); return; }
        Close();
    }

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online, string station)
    {
        // Nothing is drawn while closed, so per-frame state such as _detailTip is left untouched.
        if (!Open) return;
        float s = ui.Scale;
        float pad = 18f * s;
        // The window is 900 by 620 at scale, shrunk to fit the screen less margins. At scale 1 on
        // an 800-wide screen the width is min(900, 768) = 768.
        var rect = HudChrome.FullPanel(ui, System.MathF.Min(900f * s, ui.Width - 32f * s), System.MathF.Min(620f * s, ui.Height - 96f * s));
        using var _ = PanelChrome.Window(ui, "jobs", ref rect, title, pad);

        string tabName = Showing == Tab.Services ? Loc.F("{0}  ·  {1}", station.ToUpperInvariant(), Loc.T("SERVICES")) : Loc.T("JOURNAL");
        var head = StationChrome.BackBar(ui, rect, title, body, small, [tabName], "log", pad);
        // The header's close control only clears Open; it does not go through Close.
        if (head.Closed) Open = false;

        long? credits = online.Credits;
        // With credits unknown the balance is an empty string. Its measured width then adds
        // nothing to the hint and label positions below.
        string balance = credits is { } cr ? Loc.F("Credits {0:N0} Cr", cr) : "";
        // Only the Jobs tab draws view tabs. They are centred vertically in the band between the
        // header top and its lower edge, and the hint is placed after where they end.
        float barX = Showing == Tab.Jobs
            ? DrawViewTabs(ui, small, online, head.TitleRight + 18f * s, head.Top + (head.Below - head.Top - small.LineHeight - 8f * s) / 2f) : head.TitleRight;
        PanelChrome.Hint(ui, ref head, small, Showing == Tab.Jobs ? GameAction.Missions : null, barX + body.Measure(balance) + 12f * s);
        float ty = head.Top;
        ui.Label(body, head.ToolsRight - body.Measure(balance), ty + 2f * s, balance, Theme.Text);

        ty = head.Below + 12f * s;
        float bottom = rect.Bottom - pad - small.LineHeight;
        // The tooltip is cleared before the sections draw, so it shows only if a section sets it
        // again during this frame.
        _detailTip = null;
        if (Showing == Tab.Services) DrawServices(ui, body, small, online, rect, ty, bottom);
        else switch (View)
            {
                case JobsView.Jobs: DrawJobs(ui, body, small, online, station, rect, ty, bottom); break;
                case JobsView.Missions: DrawStories(ui, body, small, online, rect, ty, bottom); break;
                case JobsView.Post: DrawPost(ui, body, small, online, rect, ty, bottom); break;
                case JobsView.Running: DrawRunning(ui, body, small, online, rect, ty, bottom); break;
                default: DrawJournal(ui, body, small, online, rect, ty, bottom); break;
            }

        var (status, statusColor) = Status(online);
        if (status.Length > 0) ui.Label(small, rect.X + pad, bottom, status, statusColor);
        // The tooltip is drawn after every section, so it lies over them.
        if (_detailTip is var (dt, dtAt)) DrawDetail(ui, small, dt, dtAt);
        else if (Showing == Tab.Services) _detailId = null;
    }

    /// <summary>
    /// Returns the id it was given, so a call can both record the command and pass the id on.
    /// </summary>
    private Guid Send(Guid id) => _lastCommand = id;

    /// <summary>
    /// Kinds without an entry here fall back to the enum member's name.
    /// </summary>
    private static string KindName(JobKindCode k) => k switch
    {
        JobKindCode.Delivery => Loc.T("Delivery"),
        JobKindCode.Supply => Loc.T("Supply contract"),
        JobKindCode.Mining => Loc.T("Mining contract"),
        JobKindCode.Sell => Loc.T("Sell order"),
        JobKindCode.Craft => Loc.T("Crafting job"),
        JobKindCode.Bounty => Loc.T("Hunt contract"),
        JobKindCode.DataCourier => Loc.T("Data courier"),
        JobKindCode.Passenger => Loc.T("Passengers"),
        JobKindCode.Escort => Loc.T("Escort"),
        JobKindCode.Wanted => Loc.T("Wanted bounty"),
        JobKindCode.Patrol => Loc.T("Patrol"),
        JobKindCode.Survey => Loc.T("Survey"),
        JobKindCode.Salvage => Loc.T("Salvage"),
        JobKindCode.Rescue => Loc.T("Rescue"),
        JobKindCode.ReliefFuel => Loc.T("Fuel relief"),
        JobKindCode.Settlers => Loc.T("Colony run"),
        JobKindCode.HazardStudy => Loc.T("Hazard data"),
        JobKindCode.Smuggling => Loc.T("Smuggling"),
        JobKindCode.Training => Loc.T("Training contract"),
        JobKindCode.StoryStep => Loc.T("Story step"),
        JobKindCode.EncounterStep => Loc.T("Encounter"),
        JobKindCode.Evacuation => Loc.T("Evacuation"),
        JobKindCode.BlockadeRun => Loc.T("Blockade run"),
        JobKindCode.Resurvey => Loc.T("Resurvey"),
        JobKindCode.ExpeditionLeg => Loc.T("Expedition leg"),
        JobKindCode.Archaeology => Loc.T("Archaeology"),
        JobKindCode.Tow => Loc.T("Tow"),
        JobKindCode.Mission => Loc.T("Mission"),
        _ => k.ToString()
    };

    /// <summary>A station's class as the manifest reads it.</summary>
    private static string ClassWord(int cls) => cls switch
    {
        0 => Loc.T("Outpost"), 1 => Loc.T("Colony"), 2 => Loc.T("Port"), 3 => Loc.T("Hub"), _ => Loc.T("Capital")
    };

    /// <summary>
    /// Builds the one-line summary a board card shows for a job.
    /// </summary>
    private static string What(JobInfo j)
    {
        // A celebrity job's own text wins over every kind-based line below.
        if (GameClient.CelebrityText(j, board: true) is { } named) return named;
        // The first matching arm wins, so the pilot-posted Delivery with open cargo must stay
        // above the plain pilot one. Smuggling's class letter is 'A' plus grade minus one, clamped
        // at A: grade 3 gives C, and grade 0 gives A. A Survey item starting with "sample:" (seven
        // characters) names a sample kind after the prefix. It is shown by its catalogue name, or
        // the raw id when the catalogue has none.
        return j.Kind switch
        {
            JobKindCode.Delivery when j.Poster.Length > 0 && j.OpenCargo =>
                Loc.F("{0:0.#} t {1} to {2}, for {3}, open cargo", j.Quantity, GameClient.ItemName(j.Item), j.TargetName, j.Poster),
            JobKindCode.Delivery when j.Poster.Length > 0 =>
                Loc.F("{0:0.#} t {1} to {2}, for {3}", j.Quantity, GameClient.ItemName(j.Item), j.TargetName, j.Poster),
            JobKindCode.Delivery => Loc.F("{0:0} t cargo to {1}", j.Quantity, j.TargetName),
            JobKindCode.Supply when j.Poster.Length > 0 => Loc.F("{0:0.#} {1} wanted at {2}, for {3}", j.Quantity, GameClient.ItemName(j.Item), j.TargetName, j.Poster),
            JobKindCode.Supply when JobBoards.IsCivOrderJob(j.Id) => CivOrderWhat(j),
            JobKindCode.Supply => Loc.F("{0:0} t {1} to {2}", j.Quantity, GameClient.ItemName(j.Item), j.TargetName),
            JobKindCode.Wanted when j.Poster.Length > 0 => GameClient.WantedText(j),
            JobKindCode.Wanted => j.Item + ", " + j.TargetName + (j.PartySize > 1 ? Loc.F(" (party of {0})", j.PartySize) : ""),
            JobKindCode.Mining => Loc.F("{0:0} t {1}, here", j.Quantity, j.Item.Length > 0 ? GameClient.ItemName(j.Item) : Loc.T("ore")),
            JobKindCode.Sell => Loc.F("sell {0:0} t at a market", j.Quantity),
            JobKindCode.Craft => Loc.F("craft {0:0} module(s)", j.Quantity),
            JobKindCode.Mission => MissionTexts.What(j),
            JobKindCode.Bounty => Loc.F("{0:0} pirates in {1}", j.Quantity, j.TargetName),
            JobKindCode.StoryStep when StoryLines.OfferOf(j.Id) is not null => GameClient.IntroText(j),
            JobKindCode.StoryStep when j.Grade == StoryLines.GradeOf(StoryVerb.Withdraw) && j.Item.Length > 0 =>
                Loc.F("{0:0} t {1} to {2}", j.Quantity, GameClient.ItemName(j.Item), j.TargetName),
            JobKindCode.DataCourier => Loc.F("{0:0} data units to {1}", j.Quantity, j.TargetName),
            JobKindCode.Passenger when j.Grade == 3 => Loc.F("{0:0} prisoners under guard to {1}: needs a Brig", j.Quantity, j.TargetName),
            JobKindCode.Passenger => Loc.F("{0:0} {1} passengers to {2}", j.Quantity, j.Grade == 2 ? Loc.T("luxury") : j.Grade == 1 ? Loc.T("comfort") : Loc.T("standard"), j.TargetName),
            JobKindCode.Settlers => Loc.F("{0:0} t colonist pods to {1}", j.Quantity, j.TargetName),
            JobKindCode.Smuggling => Loc.F("{0:0} t class {1} contraband to {2}", j.Quantity, (char)('A' + System.Math.Max(0, j.Grade - 1)), j.TargetName),
            JobKindCode.Escort => Loc.F("freighter to {0}", j.TargetName),
            JobKindCode.Patrol => Loc.F("hold {0} {1:0} min", j.TargetName, j.Quantity),
            JobKindCode.HazardStudy => Loc.F("{0:0} min in {1}'s phenomenon", j.Quantity, j.TargetName),
            JobKindCode.Survey when j.Item.StartsWith("sample:", System.StringComparison.Ordinal) =>
                Loc.F("scan {0}, {1:0} {2} samples", j.TargetName, j.Quantity, Loc.T(Sim.Science.ScienceCatalog.Default.Kind(j.Item[7..])?.Name ?? j.Item[7..]).ToLowerInvariant()),
            JobKindCode.Survey => Loc.F("scan {0}", j.TargetName),
            JobKindCode.Salvage => Loc.F("{0:0} wreck items, {1}", j.Quantity, j.TargetName),
            JobKindCode.Rescue => Loc.F("{0:0} survivors from {1}", j.Quantity, j.TargetName),
            JobKindCode.ReliefFuel => Loc.F("stranded ship in {0}", j.TargetName),
            JobKindCode.Training => ((TrainingKind)j.Grade) switch
            {
                TrainingKind.FlightLesson => Loc.T("flight lesson: a marker in this system"),
                TrainingKind.HaulingRun => Loc.F("hauling run: {0:0} t to {1}", j.Quantity, j.TargetName),
                TrainingKind.Exercise => Loc.F("exercise: hold {0} {1:0} min", j.TargetName, j.Quantity),
                _ => Loc.F("piloting challenge: {0:0} gates against the clock", j.Quantity)
            },
            JobKindCode.Evacuation => Loc.F("{0:0} evacuees to {1}, no late hand-in", j.Quantity, j.TargetName),
            JobKindCode.BlockadeRun => Loc.F("{0:0} t relief goods into {1}", j.Quantity, j.TargetName),
            JobKindCode.Resurvey => Loc.F("rescan {0}", j.TargetName),
            JobKindCode.ExpeditionLeg => Loc.F("scan {0:0} systems outward, the first {1}", j.Quantity, j.TargetName),
            JobKindCode.Archaeology => Loc.F("{0:0} artifacts from a ruin in {1}", j.Quantity, j.TargetName),
            _ => j.TargetName
        };
    }

    /// <summary>
    /// The job's faction portrait and kind icon at the line's left,
    /// answered with the width they take or zero when neither art is in
    /// the build.
    /// </summary>
    private static float Lead(UiContext ui, string faction, string station, JobKindCode kind, float x, float y, float rowH)
    {
        // The art box is the row height less 6 scaled pixels. At scale 1 with rowH 30 the box is
        // 24, so both images give 28 + 28 + 2 = 58, the icon alone gives 28 + 2 = 30, and neither
        // gives 0.
        float box = rowH - 6f * ui.Scale;
        string portrait = GameArt.RolePortrait("missions", faction, station);
        float lead = ArtImages.Cover(ui.Draw, "portraits", portrait, new UiRect(x, y + 3f * ui.Scale, box, box), 256, 3f * ui.Scale)
            ? box + 4f * ui.Scale : 0f;
        // The icon is placed after the portrait when the portrait was drawn, or at x when it was
        // not.
        if (ArtImages.Cover(ui.Draw, "icons", GameArt.JobIcon(kind), new UiRect(x + lead, y + 3f * ui.Scale, box, box), 128, 3f * ui.Scale)) lead += box + 4f * ui.Scale;
        // The extra 2 scaled pixels of gap are added only when some art was drawn, so a line with
        // no art starts flush at x.
        return lead > 0 ? lead + 2f * ui.Scale : 0f;
    }

    /// <summary>The job's kind in its list line, ellipsized into what the
    /// lead left of it.</summary>
    private static void KindLabel(
        UiContext ui,
        UiFont body,
        float x,
        float ty,
        float right,
        float lead,
        JobKindCode kind)
        => ui.Label(body, x + lead, ty, lead > 0
            ? Hud.Fit(body, KindName(kind), right - x - lead - 6f * ui.Scale) : KindName(kind), Theme.Text);

    /// <summary>
    /// The tutorial chapter's note, or null off the chapter: the first
    /// time the job's chapter opens, then a reminder that skipping is
    /// here.
    /// </summary>
    internal static string? IntroHint(GameClient online, JobInfo j)
    {
        // Returns null for non-intro jobs, for kinds with no intro verb, and for verbs with no
        // chain step.
        if (!StoryLines.IsIntro(j.Id)) return null;
        var verb = IntroChain.VerbOf((JobKind)j.Kind);
        if (verb is null) return null;
        var step = IntroChain.All.FirstOrDefault(s => s.Verb == verb);
        if (step is null) return null;
        // A lesson counts as seen when either the server's tutorial record or the local progress
        // lists it as completed. A null Tutorial falls back to the local record alone.
        var tutorialDone = online.Tutorial?.Completed.Contains(step.Lesson) == true;
        bool seen = tutorialDone || TutorialScreen.LocalProgress().Completed.Contains(step.Lesson);
        return !seen
            ? Loc.F("New to this? Press {0} and ask the assistant how. Abandon skips the intro.", KeyBindings.FirstKey(GameAction.Assistant))
            : Loc.T("Abandon skips the rest of the intro.");
    }

    /// <summary>
    /// The desk a job was posted at; jobs off every board read as their
    /// kind.
    /// </summary>
    private static string TypeText(JobInfo j)
    {
        // Jobs found on a board read as that board's desk. Missions off every board read as their
        // mission desk, and other jobs read as their kind.
        var place = JobBoards.PlaceOf(j.Id);
        return place is null ? j.Kind == JobKindCode.Mission ? MissionTexts.Desk(j) : KindName(j.Kind) : Loc.T(place.Desk);
    }

    /// <summary>
    /// A window for a duration, named approximately: "~1.5 h" for a known
    /// one and no answer otherwise.
    /// </summary>
    internal static string ApproxText(double minutes) => minutes > 0 ? minutes >= 90 ? Loc.F("~{0:0.#} h", minutes / 60.0) : Loc.F("~{0:0} min", minutes) : "—";

    /// <summary>
    /// The board's answer to "jumps to" and "risk": how far the gates
    /// reach and how exposed that is.
    /// </summary>
    internal static string DistanceText(int jumps, double danger)
    {
        // A negative jump count reads as a dash. Risk is appended only above 1, so 3 jumps at
        // danger 1.46 reads "3 jumps  ·  risk 1.5", and at danger 0.8 just "3 jumps".
        string far = jumps < 0 ? "—" : jumps switch { 0 => Loc.T("here"), 1 => Loc.T("1 jump"), _ => Loc.F("{0} jumps", jumps) };
        return danger > 1 ? Loc.F("{0}  ·  risk {1:0.0}", far, danger) : far;
    }

    /// <summary>
    /// The offer hand-over's request: the offer's job and a flag. Read and
    /// cleared by the host.
    /// </summary>
    public (JobInfo, bool)? OfferRequested { get; set; }

    /// <summary>True for a job a pilot posted.</summary>
    internal static bool ByPilot(JobInfo j) => j.Poster.Length > 0;

    /// <summary>Toggle the detail block for one job or wanted job id.</summary>
    private void ToggleDetail(string id) => _detailId = _detailId == id ? null : id;

    /// <summary>
    /// The job's detail block: its kind, objective, where, pay and time.
    /// </summary>
    internal static string DetailText(JobInfo j, bool offer, Func<uint, string> systemName, bool dispatcher = false, string? gate = null, long nowUnix = 0)
    {
        // Builds the detail block line by line and joins the lines with newlines. Mission jobs
        // lead with their name and desk, and others lead with their kind name.
        var lines = new List<string>();
        string desk = j.Kind == JobKindCode.Mission ? MissionTexts.Desk(j) : "";
        lines.Add(desk.Length > 0 ? Loc.F("{0} · {1}", MissionTexts.Name(j), desk) : KindName(j.Kind));
        string? line = MissionTexts.Line(j);
        if (line is not null && line.Length > 0) lines.Add("\"" + line + "\"");
        lines.Add(GameClient.ObjectiveText(j, 1, dispatcher));

        // A pilot-posted escort under the Wanted kind follows its client, so it gets a fixed
        // "wherever they are" instead of a waypoint.
        bool service = j.Kind == JobKindCode.Wanted && j.Poster.Length > 0 && j.ContractKind == PlayerContractKindCode.Escort;
        if (service) lines.Add(Loc.T("Where: wherever they are"));
        else if (JobWaypoints.For(j) is { } goal)
        {
            // An expedition leg's goal is a system, not the job's target.
            uint system = j.Kind == JobKindCode.ExpeditionLeg && !goal.HandIn ? goal.System : j.TargetSystem;
            // For an expedition leg not yet at hand-in, the goal is a whole system. The body and
            // body name are blanked so only the system name prints.
            uint body = j.Kind == JobKindCode.ExpeditionLeg && !goal.HandIn ? 0u : j.TargetBody;
            string bodyName = j.Kind == JobKindCode.ExpeditionLeg && !goal.HandIn ? "" : j.TargetName;
            string where = systemName(system);
            // A single name is printed when there is no body, no body name, or the body shares the
            // system's name. If the system name is empty, the body name is used instead.
            lines.Add(body == 0 || bodyName.Length == 0 || bodyName == where
                ? Loc.F("Where: {0}", where.Length > 0 ? where : bodyName)
                : Loc.F("Where: {0}, in {1}", bodyName, where));
        }

        // A deposit takes precedence over a civilian order's pay note, and a job with neither
        // shows the bare reward.
        lines.Add(j.Deposit > 0 ? Loc.F("Pay: {0:N0} Cr (deposit {1:N0} Cr)", j.Reward, j.Deposit)
            : GameClient.CivOrderPay(j) is { } civ ? Loc.F("Pay: {0:N0} Cr ({1})", j.Reward, civ)
            : Loc.F("Pay: {0:N0} Cr", j.Reward));
        // An offer shows its full deadline. A taken job shows the minutes left, clamped at zero,
        // counted from nowUnix when one is passed and from the current UTC time otherwise. For
        // example, 600 seconds left reads 10 min.
        if (offer) lines.Add(Loc.F("Time: {0:0} min once taken", j.DeadlineMinutes));
        else if (j.UntilUnixSeconds > 0) lines.Add(Loc.F("Time left: {0:0} min", System.Math.Max(0L, j.UntilUnixSeconds - (nowUnix > 0 ? nowUnix : DateTimeOffset.UtcNow.ToUnixTimeSeconds())) / 60.0));
        if (gate is not null) lines.Add(AcceptGateHelp(j, gate));
        return string.Join("\n", lines);
    }

    /// <summary>A civilian order's line: what to obtain and where, with its
    /// pay when it has one.</summary>
    internal static string CivOrderWhat(JobInfo j)
    {
        // The bid premium is a fraction, so 0.15 prints as "(bid +15%)". A premium of zero or less
        // adds nothing.
        string what = Loc.F("Obtain {0:0} t of {1} and deliver it to {2}", j.Quantity, GameClient.ItemName(j.Item), j.TargetName)
            + (j.BidPremium > 0 ? Loc.F(" (bid +{0:0}%)", j.BidPremium * 100) : "");
        string? pay = GameClient.CivOrderPay(j);
        return pay is null ? what : what + "  ·  " + pay;
    }

    /// <summary>The Jobs view: where and whose boards on top, then the board's sort, type and search,
    /// then every board in scope under its heading with its offers as cards. Only the live board of
    /// the port you are docked at can be taken from; the others are read.</summary>
    private void DrawJobs(UiContext ui, UiFont body, UiFont small, GameClient online, string station, UiRect r, float y, float footer)
    {
        // Asks for the boards first, then lays out the scope bar and board tools, each of which
        // returns the y below it.
        float s = ui.Scale, pad = 18f * s, left = r.X + pad, right = r.Right - pad;
        AskBoards(online);
        y = DrawScopeBar(ui, small, online, left, right, y);
        y = DrawBoardTools(ui, small, left, right, y);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // When the current system is not in the galaxy, hops is empty and every job's jump count
        // comes out as -1.
        int[] hops = online.Galaxy.Exists(online.SystemId) ? HopsFrom(online.Galaxy, online.SystemId) : [];
        int Jumps(JobInfo j) => j.TargetSystem < hops.Length ? hops[j.TargetSystem] : -1;

        // The boards in scope: the port's own (live), the system's live boards, the ones seen
        // elsewhere, or the seen ones on the planned route.
        var boards = new List<(JobBoard Board, bool Live, long Seen)>();
        // A board opened for the sheet counts as docked here.
        bool docked = online.DockedBody is not null || _boardForSheet;
        // Port scope lists the docked port's board only when one has arrived. System scope lists
        // live boards only if they belong to the current system. The seen scopes skip the current
        // system, and Route also requires the board's system to be on the planned route; seen
        // boards are never live.
        if (_scope == JobsScope.Port && docked && online.Board is { } here) boards.Add((here, true, now));
        else if (_scope == JobsScope.System && online.LiveBoards is { } live && live.SystemId == online.SystemId)
            boards.AddRange(live.Boards.Select(b => (b, true, live.AtUnixSeconds)));
        else if (_scope is JobsScope.Elsewhere or JobsScope.Route)
            boards.AddRange(online.SeenBoards.All
                .Where(x => x.Board.SystemId != online.SystemId && (_scope == JobsScope.Elsewhere || online.Route.Contains(x.Board.SystemId)))
                .Select(x => (x.Board, false, x.SeenUnixSeconds)));

        var rows = new List<OfferRow>();
        foreach (var (board, isLive, seen) in boards)
        {
            // Offers first pass SourceKeeps and then BoardView's sort, category and search
            // filters. A board with nothing left is skipped, heading included.
            var shown = BoardView(board.Offers.Where(SourceKeeps).ToList(), _boardSort, _boardOnly, _boardFind, Jumps, j => j.TargetName);
            if (shown.Count == 0) continue;
            // A heading row carries a null job and a non-empty Header, and the draw loop below
            // tells the two row types apart by Header alone.
            rows.Add(new OfferRow(null!, BoardHeading(online, board, isLive, seen, now)));
            // Take is enabled only on a live board in Port scope, so boards in other scopes are
            // read-only.
            bool takeable = isLive && _scope == JobsScope.Port;
            rows.AddRange(shown.Select(j => new OfferRow(j, "", takeable)));
        }
        if (rows.Count == 0)
        {
            // Without a dock in Port scope, the message points to the seen boards. Otherwise it
            // says the boards here are empty, naming the station when its name is known.
            StationChrome.Empty(ui, body, small, left, y, right - left, _scope == JobsScope.Port && !docked
                ? Loc.T("Dock at a port to read its board, or look at the boards seen elsewhere.")
                : Loc.F("No work on the boards here{0}.", station.Length > 0 ? Loc.F(" at {0}", station) : ""));
            return;
        }
        float headH = small.LineHeight + 10f * s, cardH = body.LineHeight + small.LineHeight + 14f * s;
        // The list area is never shorter than one card, even when the footer leaves less room.
        var area = new UiRect(left - 4f * s, y, right - left + 8f * s, Math.Max(cardH, footer - 6f * s - y));
        // The scroll content height uses the same row heights as the loop: headH for a heading,
        // and a card plus 6 scaled pixels of gap.
        float top = _boardList.Begin(ui, area, rows.Sum(x => x.Header.Length > 0 ? headH : cardH + 6f * s));
        float takeW = Em.ButtonW(ui, small, Loc.T("Take"), 80f, 20f);
        foreach (var (job, header, takeable, _) in rows)
        {
            // top advances for every row, drawn or not, so rows keep their positions as the list
            // scrolls.
            float h = header.Length > 0 ? headH : cardH + 6f * s, at = top;
            top += h;
            // Rows outside the visible area are skipped without drawing.
            if (!RowShows(area, at, h)) continue;
            if (header.Length > 0)
            {
                ui.Label(small, left, at + 4f * s, Hud.Fit(small, header, right - left), Theme.Accent);
                continue;
            }
            var card = new UiRect(left, at, right - left - 10f * s, cardH);
            ui.Draw.RoundRect(card, 5f * s, Theme.WindowWell(150));
            float textW = card.W - takeW - 30f * s;
            ui.Label(body, card.X + 10f * s, card.Y + 6f * s, Hud.Fit(body, What(job), textW), Theme.Text);
            int jumps = Jumps(job);
            string sub = Loc.F("{0:N0} Cr", job.Reward) + (job.TargetName.Length > 0 ? "  ·  " + job.TargetName : "")
                + (jumps >= 0 ? "  ·  " + Loc.F("{0} jumps", jumps) : "") + (ByPilot(job) ? "  ·  " + Loc.T("posted by a pilot") : "");
            ui.Label(small, card.X + 10f * s, card.Y + 8f * s + body.LineHeight, Hud.Fit(small, sub, textW), Theme.TextDim);
            // A press counts only while the mouse is inside the list area, so a button scrolled
            // partly out of view cannot be clicked from outside the list.
            if (ui.Named(Loc.F("Take {0}", What(job))).Button("job.take." + job.Id,
                    new UiRect(card.Right - 10f * s - takeW, card.Y + (cardH - 28f * s) / 2f, takeW, 28f * s), Loc.T("Take"), small, 4f * s, takeable)
                && area.Contains(ui.Mouse))
                Send(online.AcceptJob(job.Id));
        }
        // Closes the scroll region that Begin opened above.
        _boardList.End(ui);
    }

    /// <summary>
    /// The tooltip's width is capped at 480 scaled pixels or 60% of the window, whichever is
    /// smaller.
    /// </summary>
    private static void DrawDetail(
        UiContext ui,
        UiFont small,
        string text,
        Vector2 at) => DrawGateTip(ui, small, text, at, System.MathF.Min(480f * ui.Scale, ui.Width * 0.6f));
}
