using System.Diagnostics;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.UI;

namespace So.Client;

/// <summary>
/// The one place the game opens, draws and closes a screen. A menu pick, a key, the assistant's
/// <c>panel:*</c> verbs, the agent's hands and QA's steps all come here; every open screen is drawn
/// each frame with what it reads from the <see cref="GameClient"/>; Esc closes the top one, then the
/// menu. Built on <see cref="PanelHost"/> and <see cref="ReturnStack"/>, and needs neither SDL nor a
/// graphics device: the renderer is only the bug report's screenshot.
/// </summary>
/// <remarks>
/// A screen is: a field, a case in <see cref="Open"/> (and, for a key with no menu row, in
/// <see cref="OpenKey"/>; for a QA step inside it, in <see cref="Step"/>), a line in <see cref="Draw"/>,
/// and its entry in the list the constructor gives the <see cref="PanelHost"/>. Each issue's screens
/// keep their fields in their own partial file.
/// </remarks>
internal sealed partial class GameScreens
{
    /// <summary>A screen as the shell knows it: the panel, the name QA and the agent open it by (its
    /// menu row's id after "gamemenu."), and the menu action that opens it.</summary>
    private readonly record struct Screen(IFullPanel Panel, string Name, GameMenuAction Action);

    private readonly UiContext _ui;
    private (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) _fonts;
    private readonly GameMenu _menu;
    private readonly Hud _hud;
    private readonly AudioDirector? _audio;
    private readonly Renderer? _renderer;
    private readonly List<Screen> _screens;
    private readonly PanelHost _host;
    private double _now;

    // ===== The screens of the menu's bottom rows, the notices, the bot and the staff =====
    private readonly SettingsPanel _settings;
    private readonly ReportDialog _report = new();
    private readonly StartOverPanel _startOver = new();
    private Guid _startOverSent;
    private readonly NoticeStackView _notices = new();
    private readonly NoticeFeed _feed = new();
    private bool _noticesOpen;
    private readonly BotPanel _bot = new();
    private readonly BotReports _botReports = new(UserFolder.PathFor("qa"));
    private readonly AdminPanel _admin = new();

    public GameScreens(UiContext ui, (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, GameMenu menu, Hud hud,
        AccessibilitySettings access, AudioDirector? audio = null, Renderer? renderer = null)
    {
        (_ui, _fonts, _menu, _hud, _audio, _renderer) = (ui, fonts, menu, hud, audio, renderer);
        // The settings screen takes the song shelf and preview from the audio director when there
        // is one. Without a renderer the render scale reads 100; with one it is the scale as a
        // percent, so a RenderScale of 0.75 shows as 75.
        _settings = new SettingsPanel(access)
        {
            Shelf = audio?.Shelf ?? SongShelf.Empty,
            PreviewSong = audio is null ? null : audio.PreviewSong,
            EffectiveRenderScale = renderer is null ? 100 : (int)MathF.Round(renderer.RenderScale * 100f),
        };
        // The mission markers' own toggle and the setting are one value.
        MissionMarks.Restore(_settings.Gameplay.MissionMarkers);
        MissionMarks.Saved = _settings.SetMissionMarkers;
        // In the order Esc closes them: the screens, then the menu under them.
        _screens =
        [
            new(_crafting, "crafting", GameMenuAction.Crafting),
            new(_hangar, "hangar", GameMenuAction.Fleet),
            new(new PanelHook(() => _jobs.Open && _jobs.View == LogisticsPanel.JobsView.Jobs, ui => ((IFullPanel)_jobs).Close(ui), true), "jobs", GameMenuAction.Jobs),
            new(_settings, "settings", GameMenuAction.Settings),
            new(_report, "report", GameMenuAction.BugReport),
            new(_startOver, "startover", GameMenuAction.StartOver),
            new(_admin, "admin", GameMenuAction.None),
            new(_assistant, "assistant", GameMenuAction.Assistant),
            new(_market, "market", GameMenuAction.Market),
            new(_store, "store", GameMenuAction.Store),
            new(_bar, "bar", GameMenuAction.None),
            new(_hall, "hall", GameMenuAction.None),
            new(_shelter, "shelter", GameMenuAction.None),
            new(_bot, "bot", GameMenuAction.Bot),
            new(new PanelHook(() => _noticesOpen, _ => ToggleNotices()), "notices", GameMenuAction.Notices),
            new(_comms.Encounters, "encounter", GameMenuAction.None),
            new(_quest, "quest", GameMenuAction.None),
            new(_journal, "journal", GameMenuAction.Missions),
            new(_holdings, "holdings", GameMenuAction.Territory),
            new(_you, "you", GameMenuAction.You),
            new(_skills, "skills", GameMenuAction.Skills),
            new(_galaxy, "galaxy", GameMenuAction.GalaxyMap),
            new(new PanelHook(() => _sector.Showing, _ => _sector.Toggle()), "sector", GameMenuAction.SectorMap),
            new(menu, "menu", GameMenuAction.None),
        ];
        // The host gets the panels in this list's order. That is the order Esc closes them in, and
        // the order OpenWindow searches for the top screen.
        _host = new PanelHost(_screens.ConvertAll(s => s.Panel));
    }

    /// <summary>The connection, once there is one; null on the front end.</summary>
    public GameClient? Online { get; set; }

    /// <summary>The bot, in the bot modes.</summary>
    public BotDriver? Bot { get; set; }

    /// <summary>The server the menu names.</summary>
    public string? Server { get; set; }

    /// <summary>The signed-in account the menu names (and offers to switch), null when none.</summary>
    public string? Account { get; set; }

    /// <summary>The gameplay choices as the settings screen holds them: saved, and read by the parts they steer.</summary>
    public GameplaySettings Gameplay => _settings.Gameplay;

    /// <summary>Makes the fonts again at the interface and text sizes chosen on the settings screen, as the
    /// start makes them; the screens and the HUD draw with them from then on.</summary>
    public Func<(UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold)?>? MakeFonts { get; set; }

    /// <summary>The notice stack the client's notices are posted to.</summary>
    public NoticeStack Notices { get; } = new();

    /// <summary>Whether any screen the player can close is open.</summary>
    public bool AnyOpen => _host.AnyOpen;

    /// <summary>Whether an open screen covers the HUD, and so keeps the flight keys.</summary>
    public bool Covered => _host.Covered;

    /// <summary>The menu offer, the same for the rows drawn, the keys and QA's pass: the front end's
    /// before a connection, the game's after.</summary>
    public GameMenuOffer Offer() => Online is not { } online
        ? new GameMenuOffer(InGame: false, FrontEnd: true, Server: Server)
        : new GameMenuOffer(Online: true, Docked: online.DockedBody.HasValue, CraftingHere: online.CraftingHere, Account: Account, Bot: Bot != null, Server: Server);

    /// <summary>The menu's rows as offered now.</summary>
    public IReadOnlyList<GameMenuItem> MenuItems() => _menu.Items(Offer());

    // ===== Opening =====

    /// <summary>The one open switch: shows the screen a menu action opens. False when it opens none here.</summary>
    private bool Open(GameMenuAction action)
    {
        // A case with a guard falls to default when the guard fails. So every in-game screen
        // returns false on the front end, where there is no connection.
        switch (action)
        {
            case GameMenuAction.Settings:
                _settings.Show(SettingsTab.General);
                return true;
            case GameMenuAction.BugReport:
                if (_renderer != null) _report.Capture(_renderer, _ui);
                else _report.OpenBug(_ui, [], 0, 0);
                return true;
            case GameMenuAction.StartOver when Online != null:
                _startOver.Show(Online.StartOverUpdates);
                return true;
            case GameMenuAction.Notices when Online != null:
                // Notices and the bot toggle, so each is toggled only when closed; opening twice
                // keeps it open.
                if (!_noticesOpen) ToggleNotices();
                return true;
            case GameMenuAction.Assistant when Online != null:
                _assistant.Show(_ui);
                return true;
            case GameMenuAction.Bot when Bot != null:
                if (!_bot.Open) _bot.Toggle();
                return true;
            case GameMenuAction.GalaxyMap or GameMenuAction.SectorMap or GameMenuAction.Skills or GameMenuAction.You
                or GameMenuAction.Territory or GameMenuAction.Missions when Online != null:
                OpenMaps(action, Online);
                return true;
            case GameMenuAction.Fleet when Online != null:
                ShowHangar(Online, HangarTab.Fleet);
                return true;
            case GameMenuAction.Ship when Online != null:
                ShowHangar(Online, HangarTab.Fit);
                return true;
            case GameMenuAction.Looks when Online != null:
                ShowHangar(Online, HangarTab.Looks);
                return true;
            case GameMenuAction.Crew when Online != null:
                ShowHangar(Online, HangarTab.Crew);
                return true;
            // Crafting needs both a dock and crafting at it. Without either, the pick opens
            // nothing.
            case GameMenuAction.Crafting when Online is { DockedBody: not null, CraftingHere: true }:
                _crafting.Show(Online.QueryCrafting());
                return true;
            case GameMenuAction.Jobs when Online != null:
                _jobs.Show(Online, LogisticsPanel.Tab.Jobs);
                return true;
            case GameMenuAction.Market when Online != null:
                ShowMarket(Online);
                return true;
            case GameMenuAction.Store when Online != null:
                _store.Show(Online);
                return true;
            default:
                return false;
        }
    }

    /// <summary>The keys with no menu row: what each opens or closes. False when the key opens nothing here.</summary>
    private bool OpenKey(GameAction key)
    {
        switch (key)
        {
            case GameAction.Admin when Online != null:
                _admin.Toggle(_ui, Online);
                return true;
            case GameAction.Crew when Online != null:
                _hangar.ToggleCrew();
                return true;
            // Any other key is offered to the map keys; true when one of them handled it.
            case var other when MapKey(other):
                return true;
            default:
                return false;
        }
    }

    /// <summary>QA's steps inside a screen: opens what the step names and says what shows it. Null when
    /// no screen here answers to it.</summary>
    private Func<bool>? Step(string id)
    {
        // The id is split on dots, so an id like "market.tab.<name>" matches as three parts, and
        // the tab name is matched without regard to case. Ids no case here takes go to the map
        // steps, then to the station steps.
        switch (id.Split('.'))
        {
            case ["settings", "tab", var tab] when Enum.TryParse(tab, true, out SettingsTab t):
                _settings.Show(t);
                return () => _settings.Open && _settings.Tab == t;
            case ["market", "tab", var tab] when Online != null && Enum.TryParse(tab, true, out MarketPanel.Tab t):
                _market.Show(Online, t);
                return () => _market.Open && _market.Showing == t;
            case ["hangar", "tab", var tab] when Online != null && Enum.TryParse(tab, true, out HangarTab t):
                ShowHangar(Online, t);
                return () => _hangar.Open && _hangar.Tab == t;
            case var _ when MapStep(id) is { } mapStep:
                return mapStep;
            case var _ when StationStep(id) is { } stationStep:
                return stationStep;
            default:
                return null;
        }
    }

    /// <summary>The assistant's <c>panel:*</c> verb: the screen its key opens. False when none here.</summary>
    public bool OpenForAssistant(string clientAction) => Open(GameMenu.ForAssistant(clientAction));

    /// <summary>A row picked on the menu: its screen opens, and in the game the menu gives way to it
    /// and comes back when Esc steps back. False when the pick is the shell's own (resume, quit, ...).</summary>
    public bool Pick(GameMenuAction action)
    {
        // Only an action that opened a screen goes on; the shell's own picks come back false,
        // untouched.
        if (!Open(action))
            return false;
        // On the front end the menu stays under the opened screen. In the game the menu closes,
        // and a return entry reopens it once the screen is no longer open. An action with no entry
        // in the list finds a default Screen whose Panel is null, and pushes nothing.
        if (Online != null && _screens.Find(s => s.Action == action) is { Panel: { } panel } screen)
        {
            _menu.Close();
            ReturnStack.Shared.Push(screen.Name, "menu", () => panel.Open, _menu.Show);
        }
        return true;
    }

    /// <summary>A key pressed this frame (a scancode, or a mouse button from <see cref="KeyBindings.MouseBase"/>):
    /// a rebind takes it first, Esc steps back, a text box keeps the rest, and a bound key opens its
    /// screen or, open, closes it.</summary>
    public void Key(int code)
    {
        // A control being rebound swallows every key, Esc included.
        if (_settings.Controls.Capture(code))
            return;
        if (code == KeyBindings.Esc)
        {
            Escape();
            return;
        }
        // A focused text box keeps every other key, so typing never opens screens.
        if (_ui.WantsTextInput)
            return;
        var rows = MenuItems();
        // Every binding is checked, so a code bound to two actions acts on both in the same frame.
        foreach (GameAction key in KeyBindings.All)
        {
            if (!KeyBindings.Current.Is(key, code))
                continue;
            // A key with no row in the current offer goes to OpenKey. A key with a row toggles: it
            // closes its screen when open, else opens it. A row with no entry in the screen list
            // finds a null Panel, and so always opens.
            if (rows.FirstOrDefault(i => i.Key == key) is not { } row)
                OpenKey(key);
            else if (_screens.Find(s => s.Action == row.Action).Panel is { Open: true } open)
                open.Close(_ui);
            else
                Open(row.Action);
        }
    }

    /// <summary>Esc: the top screen steps back, else the menu opens.</summary>
    public void Escape()
    {
        // The host steps back the top screen; when there was nothing to step back, Esc brings up
        // the menu.
        if (!_host.Escape(_ui))
            _menu.Show();
    }

    /// <summary>Closes every screen and the menu.</summary>
    public void CloseAll() => _host.CloseAll(_ui);

    /// <summary>The screen a name opens (a menu row's id, or "menu"), opened; null when none here answers to it.</summary>
    private IFullPanel? OpenNamed(string name)
    {
        if (name == "menu")
        {
            _menu.Show();
            return _menu;
        }
        // Null both when no entry has the name and when Open refuses the action, as a game screen
        // does with no connection.
        return _screens.Find(s => s.Name == name) is { Panel: { } panel } screen && Open(screen.Action) ? panel : null;
    }

    /// <summary>The agent's <c>open_panel</c>: null when the screen is up, else why not.</summary>
    public string? OpenPanel(string name) => OpenNamed(name) != null ? null
        : _menu.Items(Offer() with { Docked = true, CraftingHere = true }).Any(i => i.Id == "gamemenu." + name) ? name + ": needs a dock that has it"
        : name + ": no such screen in this game";

    /// <summary>The toast the report dialog shows, null when none shows.</summary>
    public string? Toast => _report.ShownToast;

    /// <summary>The name of the top open screen (the menu last), null when none is open.</summary>
    public string? OpenWindow() => _screens.Find(s => s.Panel.Open).Name;

    /// <summary>QA's step: the screen it names opened, and what shows it; skipped when no screen here answers.</summary>
    public QaGo Run(QaStep step)
    {
        // A port chore takes the step before any screen is looked for.
        if (PortChore(step.Id) is { } command)
            return new QaGo(Command: command);
        const string row = "open:gamemenu.";
        // "open:gamemenu" alone opens the menu, and "open:gamemenu.hangar" opens the screen named
        // "hangar". Any other id is left to Step.
        var panel = step.Id == "open:gamemenu" ? OpenNamed("menu")
            : step.Id.StartsWith(row, StringComparison.Ordinal) ? OpenNamed(step.Id[row.Length..])
            : null;
        // A screen opened by name counts as shown while its panel is open; a step inside a screen
        // brings its own test.
        Func<bool>? showing = panel != null ? () => panel.Open : Step(step.Id);
        return showing != null ? new QaGo(Showing: showing) : QaGo.Skipped(step.Window + ": no screen in this game for this step");
    }

    // ===== Drawing =====

    /// <summary>The menu with the one offer: a picked row's screen opens; the picks that are the
    /// shell's own (resume, play, quit, ...) come back.</summary>
    public GameMenuAction DrawMenu()
    {
        var picked = _menu.Draw(_ui, _fonts.Bold, _fonts.Text, _fonts.Small, Offer());
        // A pick that opened a screen is used up here and reported as None; any other pick is the
        // shell's to handle.
        return Pick(picked) ? GameMenuAction.None : picked;
    }

    /// <summary>Every open screen, each with what it reads from the connection; the notices on the
    /// HUD; a back step the frame before asked for.</summary>
    public void Draw(double now)
    {
        // Kept for ToggleNotices, which a key or a pick can call between frames.
        _now = now;
        ReturnStack.Shared.Update();
        // Taken before the settings screen can change the fonts, so the rest of this frame draws
        // with the old ones. New fonts show from the next frame.
        var (title, body, small, tiny) = _fonts;
        if (Online is { } online)
        {
            _feed.Pump(online, Notices, now);
            DrawMaps(online, now);
            // While flying, the stack stops 8 px above the HUD's right column; otherwise it may
            // run to the bottom of the screen.
            _notices.Draw(_ui, small, small, Notices, now, quiet: false, top: NoticeStackView.Top(_ui, tiny),
                limit: online.Flying ? _hud.RightColumnTop - 8f : _ui.Height);
            if (Bot != null)
                _bot.Draw(_ui, title, body, small, Bot.Progress, _botReports, now);
            if (_admin.Open)
                _admin.Draw(_ui, title, body, small, online, now);
            DrawStartOver(online);
            DrawAssistant(online);
            DrawHangarScreens(online);
            DrawStation(online);
        }
        // The settings screen is handed each frame what it shows but does not own; the song
        // rotation setter is null with no connection.
        _settings.Controls.EffectiveScale = _ui.Scale;
        _settings.OwnedSongs = Online?.Songs;
        _settings.SetSongRotation = Online is { } songs ? songs.SetSongRotation : null;
        if (_renderer != null)
            _settings.EffectiveRenderScale = (int)MathF.Round(_renderer.RenderScale * 100f);
        _settings.Draw(_ui, title, body, small, _audio, Online);
        // The flag is cleared only when new fonts were made. If MakeFonts is absent or returns
        // null, the change stays pending and is tried again each frame.
        if (_settings.Controls.ScaleChanged && MakeFonts?.Invoke() is { } made)
        {
            _settings.Controls.ScaleChanged = false;
            _fonts = made;
            _hud.SetFonts(made.Bold, made.Text, made.Small, made.Semibold);
        }
        if (_settings.OpenDeleteAccount)
        {
            // Cleared before the browser starts, so one request opens the page once.
            _settings.OpenDeleteAccount = false;
            Process.Start(new ProcessStartInfo(SettingsPanel.DeleteAccountUrl) { UseShellExecute = true });
        }
        _report.Draw(_ui, title, body, small, Online, Online?.Predicted.Position ?? default, now);
    }

    /// <summary>Start over, and what its steps ask to send: the preview for the manifest, then the
    /// confirm with the manifest's stamp. The answer to either, refused, is shown.</summary>
    private void DrawStartOver(GameClient online)
    {
        // Only a refusal of the command this screen last sent is shown; receipts for other
        // commands are ignored.
        var refused = online.LastReceipt is { Accepted: false } r && r.CommandId == _startOverSent ? r.Reason : (So.Contracts.ReasonCode?)null;
        _startOver.Draw(_ui, _fonts.Bold, _fonts.Text, _fonts.Small, online.StartOver, online.StartOverUpdates, refused);
        switch (_startOver.Pending)
        {
            case StartOverPanel.Request.Preview: _startOverSent = online.PreviewStartOver(); break;
            case StartOverPanel.Request.Confirm: _startOverSent = online.ConfirmStartOver(_startOver.ConfirmStamp); break;
        }
        // Cleared every frame, so a request is sent once, on the frame the panel asks for it.
        _startOver.Pending = StartOverPanel.Request.None;
    }

    /// <summary>The notice history opens (all read) or closes.</summary>
    private void ToggleNotices()
    {
        // Uses the time of the last drawn frame.
        _notices.Toggle(Notices, _now);
        _noticesOpen = !_noticesOpen;
    }
}
