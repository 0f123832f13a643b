using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>
/// The screens of the menu's Fly and Own rows: the galaxy map (its route, its jump and its politics
/// overlay), the sector map risen over the flight view, skills, You (with its charts tab), holdings,
/// and the journal with its quest window; and the encounter dialog, shown when the server's offer is
/// held. Each is drawn from the <see cref="GameClient"/> and sends what it asks through it.
/// </summary>
internal sealed partial class GameScreens
{
    private readonly GalaxyMap _galaxy = new() { Prefs = MapPrefs.Load(MapPrefs.DefaultPath) };
    private readonly SectorMap _sector = new();
    /// <summary>
    /// The system the sector chart was built for; it is null before the first build, and any other
    /// system triggers a rebuild.
    /// </summary>
    private uint? _sectorFor;
    /// <summary>
    /// The sim tick at which interact was asked for; the key reads as held only while the client is
    /// still at that tick.
    /// </summary>
    private long? _interactAt;
    private readonly SkillsPanel _skills = new() { SettingsPath = UserFolder.SettingsPath, Goal = SkillsPanel.LoadGoal(UserFolder.SettingsPath) };
    private readonly YouPanel _you = new();
    private readonly TerritoryPanel _holdings = new();
    private readonly LogisticsPanel _journal = new();
    private readonly QuestWindow _quest = new();
    private readonly AlienComms _comms = new();

    /// <summary>The sector map's own glide, for the flight camera: the camera's centre this frame, with the
    /// view width widened toward the overview while the map rises and narrowed back as it falls.</summary>
    public Vec2 MapCamera(Vec2 ship, ref double viewWidth, double dt)
    {
        // The chart is rebuilt before the camera reads it, so after a jump the glide never uses
        // the old system.
        if (Online is { } online && _sectorFor != online.SystemId)
            SectorFor(online);
        return _sector.Camera(ship, ref viewWidth, dt);
    }

    /// <summary>Holds the interact key, as a press of the key itself would, until the client's next sim tick
    /// has taken it: the sector map's Dock, the port's Launch and the flight's Land and Dock ask for it.</summary>
    public void HoldInteract() => _interactAt = Online?.Tick;

    /// <summary>Whether the interact key is held this frame, as the flight input reads it.</summary>
    public bool Interacting => _interactAt is { } at && at == Online?.Tick;

    /// <summary>Whether the galaxy map is open.</summary>
    public bool GalaxyOpen => _galaxy.Open;

    /// <summary>The skills screen's goal as one line for the HUD, searched again at most once a second.</summary>
    public string? GoalLine(double now) => Online is { } online ? _skills.GoalLineEverySecond(online.Skills, now) : null;

    /// <summary>Opens the quest window on a held job, over the journal.</summary>
    public void OpenQuest(string jobId)
    {
        // The journal opens on missions only when it is shut, so an open journal keeps the view it
        // shows.
        if (Online is { } online && !_journal.Open)
            _journal.ShowMissions(online);
        _quest.Show(jobId);
    }

    /// <summary>The screen a Fly or Own row opens.</summary>
    private void OpenMaps(GameMenuAction action, GameClient online)
    {
        switch (action)
        {
            case GameMenuAction.GalaxyMap:
                // The galaxy and sector maps never show together: the sector map drops first.
                // Toggle runs only when shut, so asking again never closes the map.
                if (_sector.Showing) _sector.Toggle();
                if (!_galaxy.Open) _galaxy.Toggle();
                break;
            case GameMenuAction.SectorMap:
                _galaxy.Close();
                // The chart is rebuilt only when the ship is in another system than it was built
                // for.
                if (_sectorFor != online.SystemId) SectorFor(online);
                _sector.Open();
                break;
            case GameMenuAction.Skills:
                if (!_skills.Open) _skills.Toggle();
                break;
            case GameMenuAction.You:
                if (!_you.Open) _you.Toggle();
                // The ledger is asked for on every open, even when the screen is already showing.
                _you.Asked(online.QueryLedger());
                break;
            case GameMenuAction.Territory:
                _holdings.Show(online);
                break;
            case GameMenuAction.Missions:
                _journal.ShowMissions(online);
                break;
        }
    }

    /// <summary>The keys these screens answer with no menu row of their own: the politics overlay on the
    /// galaxy map, and the encounter dialog's open and choice keys.</summary>
    private bool MapKey(GameAction key)
    {
        // The politics key is taken only while the galaxy map is open. Otherwise the key goes to
        // the encounter keys, and with no connection it is not taken.
        if (key == GameAction.Politics && _galaxy.Open)
        {
            _galaxy.Politics = !_galaxy.Politics;
            return true;
        }
        return Online is { } online && _comms.Encounters.Keys(online, a => a == key);
    }

    /// <summary>QA's steps inside these screens: a route on the galaxy map, a tab of You, of Skills, a view of the journal
    /// (its board at the port's or the system's scope).</summary>
    private Func<bool>? MapStep(string id)
    {
        if (Online is not { } online)
            return null;
        // Ids split on dots, and each list pattern needs exactly that many parts, so
        // "galaxy.route.x" matches nothing.
        switch (id.Split('.'))
        {
            case ["galaxy", "route"]:
                OpenMaps(GameMenuAction.GalaxyMap, online);
                // 0 is what FirstOrDefault returns when no jump neighbour is known, and then no
                // system is selected.
                if (online.Galaxy.JumpNeighbours(online.SystemId).FirstOrDefault(online.Known.Contains) is var next and not 0)
                    _galaxy.Select(next, online);
                // The step is done once the galaxy map is open and a route exists.
                return () => _galaxy.Open && online.Route.Count > 0;
            case ["you", "tab", var tab] when Enum.TryParse(tab, true, out YouPanel.Tab t):
                _you.Show(t);
                return () => _you.Open && _you.Showing == t;
            case ["skills", "tab", var tree]:
                _skills.Show(tree);
                return () => _skills.Open && _skills.Tree == tree;
            // An enum view name is tried first; "board" and "boards" reach the next case only when
            // they are not JobsView names.
            case ["journal", "view", var view] when Enum.TryParse(view, true, out LogisticsPanel.JobsView v):
                _journal.ShowView(online, v);
                return () => _journal.Open && _journal.View == v;
            case ["journal", "view", var board and ("board" or "boards")]:
                // "board" shows the port's jobs; "boards" shows the whole system's.
                var scope = board == "board" ? LogisticsPanel.JobsScope.Port : LogisticsPanel.JobsScope.System;
                _journal.ShowView(online, LogisticsPanel.JobsView.Jobs, scope);
                return () => _journal.Open && _journal.View == LogisticsPanel.JobsView.Jobs && _journal.Scope == scope;
            default:
                return null;
        }
    }

    /// <summary>The sector map's chart of the system the ship is in, and the galaxy map's visit to it.</summary>
    private void SectorFor(GameClient online)
    {
        _sectorFor = online.SystemId;
        // Besides the chart, the galaxy map is told the system was visited.
        _sector.Content = SectorMapContent.ForSystem(online.Galaxy, online.SystemId, online.Known, SectorBeltFields.Sol, online.PlaceName);
        _galaxy.Visit(online.SystemId);
    }

    /// <summary>These screens, each from what the connection holds, and what each asks sent.</summary>
    private void DrawMaps(GameClient online, double now)
    {
        var (title, body, small, tiny) = _fonts;
        // The maps' mission marks, from the journal's entries, while a map shows and the Mission markers setting is on.
        var entries = _settings.Gameplay.MissionMarkers && (_galaxy.Open || _sector.Blend > 0) ? LogisticsPanel.Entries(online) : null;
        // With no entries the galaxy marks are null and the sector's are empty, so stale marks
        // never linger once both maps are down.
        _galaxy.Missions = entries is null ? null : MissionJournal.MapMarks(entries);
        _sector.Missions = entries is null ? [] : MissionMarks.InSystem(online.SystemId, entries, online.Bodies, online.Asteroids, online.Predicted.Position);
        // While the galaxy map is open the sector map is not drawn at all.
        if (_galaxy.Open)
            _galaxy.Draw(_ui, title, body, small, online);
        else
            DrawSector(online);

        _skills.Docked = online.DockedBody.HasValue;
        _skills.Tier = online.Skills.Catalog.HullTier(online.OwnFit.Hull.Id);
        if (_skills.Draw(_ui, title, body, small, online.Skills, online.SelectedSkills, tiny) is { } train)
            online.SelectSkill(train);
        // The goal is written to the settings file once per change, and the flag is cleared so it
        // is not written every frame.
        if (_skills.GoalChanged)
        {
            _skills.GoalChanged = false;
            SkillsPanel.SaveGoal(UserFolder.SettingsPath, _skills.Goal);
        }
        if (_skills.TakeLink() is { } link)
            FollowLink(link, online);

        if (_you.Open)
        {
            _you.Draw(_ui, title, body, small, YouOf(online));
            SendYou(online);
        }

        _holdings.Draw(_ui, title, body, small, online, Notices, now);

        _journal.Draw(_ui, title, body, small, online, online.DockedBody?.Name ?? "");
        if (_journal.QuestRequested is { } job)
        {
            _journal.QuestRequested = null!;
            _quest.Show(job);
        }
        // An offer comes with whether it can be taken, and both go to the quest window.
        if (_journal.OfferRequested is var (offer, takeable))
        {
            _journal.OfferRequested = null;
            _quest.ShowOffer(offer, takeable);
        }
        // The quest window is drawn after the journal, so a job or offer asked for this frame
        // shows in the same frame.
        _quest.Draw(_ui, title, body, small, online, _journal);

        _comms.Draw(_ui, body, small, online, now);
    }

    /// <summary>The sector map over the flight view, as far as it has risen; its Dock holds the dock key a
    /// moment, its Galaxy opens the galaxy map.</summary>
    private void DrawSector(GameClient online)
    {
        var own = online.Predicted;
        // Heading is in 65536 units per turn; 16384 gives π/2 radians.
        var frame = new SectorMapFrame(own.Position, own.Heading * 2 * Math.PI / 65536, own.Velocity, online.Bodies, online,
            online.DockableBody, online.DockedBody, online.PlaceName(online.SystemId));
        _sector.OrbitLines = _settings.Gameplay.OrbitLines;
        switch (_sector.Draw(_ui, _fonts.Bold, _fonts.Text, _fonts.Small, in frame))
        {
            case SectorMapRequest.Dock:
                // Dock acts as the interact key, held until the next tick takes it.
                HoldInteract();
                break;
            case SectorMapRequest.Galaxy:
                OpenMaps(GameMenuAction.GalaxyMap, online);
                break;
        }
    }

    /// <summary>The screen a skill's link names.</summary>
    private void FollowLink(SkillLink link, GameClient online)
    {
        switch (link)
        {
            case SkillLink.MapGalaxy: OpenMaps(GameMenuAction.GalaxyMap, online); break;
            case SkillLink.MapSector: OpenMaps(GameMenuAction.SectorMap, online); break;
            case SkillLink.Territory: OpenMaps(GameMenuAction.Territory, online); break;
            case SkillLink.Missions: OpenMaps(GameMenuAction.Missions, online); break;
            case SkillLink.YouLanguages: _you.Show(YouPanel.Tab.Languages); break;
            case SkillLink.YouStanding: _you.Show(YouPanel.Tab.Standing); break;
            case SkillLink.YouCharts: _you.Show(YouPanel.Tab.Charts); break;
            case SkillLink.SettingsControls: _settings.Show(SettingsTab.Controls); break;
            case SkillLink.HangarFit: Open(GameMenuAction.Ship); break;
            case SkillLink.HangarReady or SkillLink.HangarYard or SkillLink.Fleet: Open(GameMenuAction.Fleet); break;
            case SkillLink.Crew: Open(GameMenuAction.Crew); break;
            case SkillLink.Crafting: Open(GameMenuAction.Crafting); break;
            case SkillLink.Market or SkillLink.MarketBroker: Open(GameMenuAction.Market); break;
            case SkillLink.Jobs: Open(GameMenuAction.Jobs); break;
        }
    }

    /// <summary>What the You screen shows, from the connection.</summary>
    private static YouData YouOf(GameClient online)
    {
        // T translates the texts built below for the screen.
        var T = Loc.Translator;
        var hull = online.OwnFit.Hull;
        // A ship whose hull is not found shows its raw hull id as the hull name.
        return new YouData
        {
            Name = online.OwnName ?? "",
            Hull = Loc.Name(hull.Name),
            Tier = YouPanel.HullTier(hull.Id, T),
            Skills = online.Skills,
            Selected = online.SelectedSkills,
            Credits = online.Credits,
            Ledger = online.LedgerSummary,
            Receipt = online.LastReceipt,
            Ships = online.Fleet?.Ships.Select(x => new YouShip(x.Name, Loc.Name(So.Sim.Fitting.Hulls.Find(x.Hull)?.Name ?? x.Hull),
                FleetPanel.StatusText(online, x))).ToList() ?? [],
            Holdings = online.TerritoryViews.Values.Where(v => v.Holdings.Any(h => h.YouOwn)).Select(v => new YouHolding(
                online.PlaceName(v.SystemId) + ": " + string.Format(T(v.Holdings.Count(h => h.YouOwn) == 1 ? "{0} holding" : "{0} holdings"), v.Holdings.Count(h => h.YouOwn))
                + "  ·  " + (v.YouControl ? T("you control it") : v.ControllerName.Length > 0 ? string.Format(T("controlled by {0}"), v.ControllerName) : T("CONTESTED")),
                v.YouControl ? Theme.Good : v.ControllerName.Length > 0 ? Theme.Text : Theme.Warning)).ToList(),
            Colonies = online.Colonies.Values.Where(c => c.YouOwn).ToList(),
            Reports = online.ColonyReports.Select(r => YouPanel.ReportText(r, T)).ToList(),
            Languages = online.Languages,
            LanguageSheets = online.LanguageSheets,
            Graph = online.FamilyGraph,
            FindTranslators = () => YouData.TranslatorSales(online),
            Training = online.Training,
            Augments = online.Augments,
            Encounters = YouPanel.EncounterLines(online.EncounterLog, T),
            Standing = online.Standing,
            Records = online.Records,
            Codex = online.Codex,
            CodexCards = online.Codex?.Cards.Select(c => new YouCodexCard(c.Kind, CodexTexts.Title(c), CodexTexts.State(c),
                CodexTexts.Text(c, online.SystemName))).ToList() ?? [],
            Board = YouBoard.From(online, T),
            Charts = YouCharts.From(online, T),
            Marks = online.DeadMarks?.Marks.Select(m => (CodexTexts.Mark(m), m.Yours)).ToList() ?? [],
            ReturnHome = online.ReturnHome,
            ReturnHomeUpdates = online.ReturnHomeUpdates,
            Flying = online.Flying,
            Competitions = online.Competitions,
            Route = online.Route,
            Docked = online.DockedBody.HasValue,
            SystemName = online.SystemName,
        };
    }

    /// <summary>What the You screen asked for this frame, sent.</summary>
    private void SendYou(GameClient online)
    {
        // Each flag is cleared before its command is sent, so each is sent once.
        if (_you.ReloadRequested)
        {
            _you.ReloadRequested = false;
            _you.Asked(online.QueryLedger());
        }
        if (_you.LooksRequested)
        {
            _you.LooksRequested = false;
            Open(GameMenuAction.Looks);
        }
        // One pending request is sent per frame, and it is reset to None afterwards, so it never
        // repeats.
        switch (_you.Pending)
        {
            case YouPanel.Request.QueryStanding: online.QueryStanding(); break;
            case YouPanel.Request.PreviewReturnHome: online.QueryReturnHome(); break;
            case YouPanel.Request.ConfirmReturnHome: online.ConfirmReturnHome(_you.ConfirmStamp); break;
            case YouPanel.Request.Surrender: online.FactionAction(FactionCommandCode.Surrender); break;
            case YouPanel.Request.QueryRecords: online.QueryRecords(); break;
            case YouPanel.Request.QueryCodex: online.QueryCodex(); break;
            case YouPanel.Request.PlaceMark: online.PlaceDeadMark(_you.MarkPhrase); break;
            case YouPanel.Request.QueryHeists: online.HeistAction(HeistCommandCode.Query); break;
            case YouPanel.Request.HeistOrder: online.HeistAction(_you.HeistOrder.Kind, _you.HeistOrder.Heist, _you.HeistOrder.Role); break;
            case YouPanel.Request.QueryRacing: online.QueryCompetitions(); break;
            case YouPanel.Request.EnterCompetition: _you.RacingSent = online.EnterCompetition(_you.PendingCompetition); break;
            case YouPanel.Request.PlaceBet: _you.RacingSent = online.PlaceBet(_you.PendingTeam, _you.PendingStake); break;
            case YouPanel.Request.RigHeat: _you.RacingSent = online.RigHeat(_you.PendingTeam); break;
            case YouPanel.Request.BanTable: _you.RacingSent = online.EnterBanTable(_you.PendingBan); break;
            case YouPanel.Request.Marshal: _you.RacingSent = online.MarshalCourse(_you.PendingRoute); break;
            // Languages also asks for the family graph that the same tab draws.
            case YouPanel.Request.QueryLanguages: online.QueryLanguages(); online.QueryFamilyGraph(); break;
            case YouPanel.Request.QueryCharts: online.QueryCharts(); break;
            case YouPanel.Request.ChartOrder:
                var (kind, site, chart, entry, confirm) = _you.ChartAsk;
                online.ChartAction(kind, site, chart, entry, confirm);
                break;
            case YouPanel.Request.LaunchProbe: online.LaunchProbe(); break;
            case YouPanel.Request.SectorOrder:
                // A sector order of any kind but Sell is sent as a copy.
                if (_you.SectorAsk.Kind == ChartCommandCode.Sell) online.SellSector(_you.SectorAsk.System);
                else online.CopySector(_you.SectorAsk.System);
                break;
            case YouPanel.Request.LaneOrder:
                online.LaneAction(_you.LaneAsk.Kind, _you.LaneAsk.A, _you.LaneAsk.B, _you.LaneAsk.Confirm);
                break;
        }
        _you.Pending = YouPanel.Request.None;
    }
}
