using System.Numerics;
using So.Audio;
using So.Assets;
using So.ClientCore;
using So.Contracts;
using So.Sim.Music;
using So.UI;

namespace So.Client;

/// <summary>
/// The settings panel: general, sound, controls, accessibility and account tabs.
/// </summary>
internal sealed class SettingsPanel : IFullPanel
{
    /// <summary>One notch of a sound level.</summary>
    private const float Step = 0.1f;

    /// <summary>The offline client's own settings when no audio director runs, read once from the settings file.</summary>
    private AudioSettings? _offline;

    private bool _open;
    private SettingsTab _tab = SettingsTab.General;

    /// <summary>The connection the phone alerts were last asked of (reset when the panel reopens).</summary>
    private GameClient? _alertsAsked;

    private readonly ScrollList _collection = new();
    private readonly LoadingState _alertsLoad = new(null);

    public SettingsPanel(AccessibilitySettings? access = null, string? accessSavePath = null)
    {
        this.Controls = accessSavePath is not null ? new ControlsPanel(access ?? new AccessibilitySettings()) { SavePath = accessSavePath } : new ControlsPanel(access ?? new AccessibilitySettings());
    }

    public ControlsPanel Controls { get; }

    public bool Open
    {
        get => _open;
        private set
        {
            _open = value;
            Sync();
        }
    }

    public SettingsTab Tab
    {
        get => _tab;
        private set
        {
            _tab = value;
            Sync();
        }
    }

    public GameplaySettings Gameplay { get; private set; } = GameplaySettings.Load(GameplaySettings.DefaultPath);

    /// <summary>The graphics tier actually in force (which may be below the saved choice after a fallback); the setting's note shows the difference.</summary>
    public int EffectiveRenderScale { get; set; } = 100;

    /// <summary>The chosen render scale, and the tier actually in force when the GPU will not take it (which reads "now N%").</summary>
    internal static string RenderScaleLabel(int chosen, int effective) =>
        effective >= chosen ? Loc.T("Render scale") : Loc.F("Render scale (now {0}%)", effective);

    /// <summary>Whether the player is being asked to confirm deleting their account before it is opened in the browser.</summary>
    public bool ConfirmingDelete { get; set; }

    /// <summary>Set when the player confirms deletion: the caller opens <see cref="DeleteAccountUrl"/> in the browser.</summary>
    public bool OpenDeleteAccount { get; set; }

    /// <summary>The account page where an account is deleted.</summary>
    public const string DeleteAccountUrl = "https://id.garsalio.example/Manage/DeleteAccount";

    /// <summary>The delete-account page's title.</summary>
    public const string DeleteAccountLabel = "Delete your GarsaLio account (Arcade, Space and all games)";

    /// <summary>The General tab's uniform row height.</summary>
    private const float GeneralPitch = 35;

    public void Toggle()
    {
        Open = !Open;
        Reset();
    }

    /// <summary>Open on a certain tab.</summary>
    public void Show(SettingsTab tab)
    {
        Reset();
        this.Tab = tab;
        Open = true;
    }

    /// <summary>One tab chosen from the row: the delete confirmation ends and capture is dropped (a half-done remap does not change a key).</summary>
    public void Select(SettingsTab tab)
    {
        ConfirmingDelete = false;
        Controls.CancelCapture();
        Tab = tab;
    }

    public void Close()
    {
        Open = false;
        Reset();
    }

    void IFullPanel.Close(UiContext ui) => Close();

    void IFullPanel.Back(UiContext ui) => Back();

    /// <summary>Back/Escape: on the confirmation it cancels this, else closes.</summary>
    public void Back()
    {
        if (ConfirmingDelete) { ConfirmingDelete = false; }
        else { Close(); }
    }

    /// <summary>Start over: the alerts are asked again, the delete confirmation ends and any capture is dropped.</summary>
    private void Reset()
    {
        _alertsAsked = null;
        ConfirmingDelete = false;
        Controls.CancelCapture();
    }

    private void Sync() => Controls.Open = _open && _tab is SettingsTab.Controls or SettingsTab.Accessibility;

    /// <summary>The camera-angle choice's width: at least <paramref name="lw"/>, wide enough for the widest bracketed choice.</summary>
    private static float AngleWidth(UiContext ui, UiFont body, float lw) =>
        MathF.Max(lw, Angles.Max(l => body.Measure(("[" + Loc.T(l) + "]").AsSpan())) + 10f * ui.Scale);

    /// <summary>The five tabs in row order.</summary>
    private static (SettingsTab Tab, string Label)[] Tabs() =>
        [(SettingsTab.General, Loc.T("General")), (SettingsTab.Sound, Loc.T("Sound")),
         (SettingsTab.Controls, Loc.T("Controls")), (SettingsTab.Accessibility, Loc.T("Accessibility")), (SettingsTab.Account, Loc.T("Account"))];

    /// <summary>Draw the panel (does nothing while closed).</summary>
    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, AudioDirector? audio, GameClient? online = null)
    {
        if (!Open) { return; }
        float s = ui.Scale, pad = 20 * s;
        // The graphics-level rows' width to share: the widest label bracketed, so each source's choices fit too.
        float lw = MathF.Max(78 * s, Levels.Concat(Depth).Max(l => body.Measure(("[" + Loc.T(l) + "]").AsSpan())) + 10 * s);
        // The widest name the graphics rows put in their label column.
        float labelW = MathF.Max(body.Measure(Loc.T("Graphics").AsSpan()),
            MathF.Max(body.Measure(Loc.T("Black hole lens").AsSpan()), body.Measure(Loc.T("Depth layers").AsSpan())));
        // The tab row: small buttons above the section the tab shows.
        var tabs = Tabs();
        float tabRows = small.LineHeight + 8f * s;
        float tabW = tabs.Sum(t => small.Measure(t.Label.AsSpan()) + 24f * s) + 6f * s * (tabs.Length - 1);
        float height = MathF.Max(640f * s, 2 * pad + labelW + 16f * s + 3f * (lw + 6f * s));
        height = MathF.Max(height, 2 * pad + tabW);
        // Enough for the camera-angle row's choices.
        height = MathF.Max(height, 2 * pad + body.Measure(Loc.T("Camera angle").AsSpan()) + 16f * s + Angles.Length * (AngleWidth(ui, body, lw) + 6f * s));
        height = MathF.Max(height, 2 * pad + title.Measure(Loc.T("Settings").AsSpan()) + 24f * s + small.Measure(PanelChrome.CloseHint(GameAction.Settings).AsSpan()) + 12f * s + MathF.Max(90f * s, body.Measure(Loc.T("Close").AsSpan()) + 20f * s));
        var panel = HudChrome.FullPanel(ui, height, 760 * s);
        using var window = PanelChrome.Window(ui, "settings", ref panel, title, pad);
        var head = PanelChrome.Begin(ui, panel, title, body, Loc.T("Settings"), "settings", pad);
        if (head.Closed) { Close(); return; }
        PanelChrome.Hint(ui, ref head, small, GameAction.Settings);
        // The tab row: the selected tab accented, wrapping to a new row when the width runs out — picking one shows its section below.
        float ty = head.Below + 10f * s;
        float tx = panel.X + pad;
        foreach ((SettingsTab t, string label) in tabs)
        {
            float tw = small.Measure(label.AsSpan()) + 24f * s;
            if (tx + tw > panel.Right - pad && tx > panel.X + pad) { tx = panel.X + pad; ty += tabRows + 6f * s; }
            if (ui.Button($"settings.tab.{t}", new UiRect(tx, ty, tw, tabRows), label, small, radius: 5 * s, edge: Tab == t ? Theme.Accent : null) && Tab != t) { Select(t); }
            tx += tw + 6f * s;
        }
        // The chosen tab's own section, in the span under it.
        float y = ty + tabRows + 14f * s;
        var area = new UiRect(panel.X + pad, y, panel.W - 2 * pad, panel.Bottom - pad - y);
        switch (Tab)
        {
            case SettingsTab.General: DrawGeneral(ui, body, small, area, lw); break;
            case SettingsTab.Sound: DrawSound(ui, body, small, area, audio); break;
            case SettingsTab.Controls: Controls.DrawKeys(ui, body, small, area); break;
            case SettingsTab.Accessibility: Controls.DrawAccessibility(ui, body, small, area); break;
            case SettingsTab.Account: DrawAccount(ui, body, small, area, online); break;
        }
    }

    /// <summary>The Sound tab: the three sliders, the track player switch, then the collection of songs.</summary>
    private void DrawSound(UiContext ui, UiFont body, UiFont small, UiRect area, AudioDirector? audio)
    {
        float s = ui.Scale, pitch = 40 * s, y = area.Y;
        // The levels, with the audio director's settings when there is one — else the offline client's own, read once from the settings file.
        var cur = audio?.Settings ?? (_offline ??= AudioSettings.Load(AudioSavePath).Renamed(Shelf.Canon));
        float master = cur.Master, music = cur.Music, effects = cur.Effects;
        if (Row(ui, body, small, "master", Loc.T("Master volume"), ref master, area, y, prefix: "sound") |
            Row(ui, body, small, "music", Loc.T("Music"), ref music, area, y + pitch, prefix: "sound") |
            Row(ui, body, small, "effects", Loc.T("Effects"), ref effects, area, y + 2 * pitch, prefix: "sound"))
        { SaveAudio(cur with { Master = master, Music = music, Effects = effects }, audio); }
        y += 3 * pitch;
        bool showPlayer = cur.ShowPlayer;
        if (ui.Checkbox("sound.track_player", new UiRect(area.X, y, area.W, 30 * s), Loc.T("Show the track player on the HUD"), body, ref showPlayer))
        { SaveAudio(cur = cur with { ShowPlayer = showPlayer }, audio); }
        y += 38 * s + 6 * s;

        // The tracks, in a scroll list.
        ui.Label(body, area.X, y, Loc.T("Music tracks"), Theme.Text);
        y += body.LineHeight + 8 * s;
        float chipY = area.Bottom - small.LineHeight - 10 * s;
        cur = Canon(cur);
        if (Shelf.Entries.Count == 0) { ui.Label(small, area.X, y, Loc.T("No music tracks installed."), Theme.TextDim); }
        else { DrawCollection(ui, small, new UiRect(area.X, y, area.W, chipY - y), cur, audio); }
        ui.Label(small, area.X, area.Bottom - small.LineHeight, audio is null ? Loc.T("Sound is off in this run (--mute or no device)") : SavedTo(), Theme.TextDim);
    }

    /// <summary>Set the collection's scroll position.</summary>
    internal void ScrollCollection(float to) => _collection.Scroll = to;

    /// <summary>The music shelf, grouped by album.</summary>
    public SongShelf Shelf { get; set; } = SongShelf.Empty;

    /// <summary>Replaces the shelf with the given loose music tracks.</summary>
    public IReadOnlyList<string> MusicTracks { set => Shelf = SongShelf.Loose(value); }

    /// <summary>The songs this player owns, keyed by song id (none offline), each row's chip.</summary>
    public IReadOnlyDictionary<string, SongOwned>? OwnedSongs { get; set; }

    /// <summary>A rotation tick on an owned song: song id and whether it is in rotation.</summary>
    public Action<string, bool>? SetSongRotation { get; set; }

    /// <summary>A row's play button: plays that song.</summary>
    public Action<string>? PreviewSong { get; set; }

    /// <summary>The settings with every song id canonicalised; the same settings when nothing was renamed.</summary>
    private AudioSettings Canon(AudioSettings settings) =>
        settings.SkippedTracks.Concat(settings.BannedTracks).Any(n => Shelf.Canon(n) != n) ? settings.Renamed(Shelf.Canon) : settings;

    /// <summary>The albums' fold states, keyed by album name.</summary>
    private readonly InfoFold _albumFolds = new();

    /// <summary>The collection: every album with a foldable heading and its count of owned tracks, then its tracks; a note under the list when every background track is unticked.</summary>
    private void DrawCollection(UiContext ui, UiFont small, UiRect view, AudioSettings settings, AudioDirector? audio)
    {
        float s = ui.Scale, head = small.LineHeight + 10 * s, pitch = 26 * s;
        float rowH = 24 * s; // a track row's height; the rows are spaced by `pitch`
        var owned = OwnedSongs;

        // The albums in the shelf's order, those without a base track last; owned-only tracks show once owned.
        var albums = Shelf.Entries.Select(e => e.Album).Distinct(StringComparer.Ordinal).OrderBy(a => Shelf.Entries.Any(e => e.Album == a && e.Kind == 0) ? 0 : 1).ToList();
        var groups = new List<(string Album, List<SongEntry> Tracks, int Owned)>();
        foreach (string album in albums)
        {
            var tracks = Shelf.Entries.Where(e => e.Album == album).ToList();
            var shown = tracks.Where(e => e.Kind == 0 || owned?.ContainsKey(e.Id) == true).ToList();
            if (shown.Count > 0 || owned is not null) { groups.Add((album, shown, tracks.Count(e => e.Kind != 0))); }
        }
        // Every background track unticked: room for a note under the list.
        bool allBanned = Shelf.Background.Count > 0 && Shelf.Background.All(t => !settings.Plays(t.Id));
        if (allBanned) { view = new UiRect(view.X, view.Y, view.W, view.H - small.LineHeight - 6 * s); }
        float contentH = groups.Sum(a => (a.Album.Length > 0 ? head : 0) + (ShowsTracks(a.Album) ? a.Tracks.Count * pitch : 0)) + (allBanned ? small.LineHeight : 0);
        float top = _collection.Begin(ui, view, contentH);
        float innerW = view.W - (contentH > view.H ? 12 * s : 0);
        bool hovering = view.Contains(ui.Mouse);
        int row = 0, heading = 0;
        foreach (var (album, tracks, total) in groups)
        {
            bool expanded = ShowsTracks(album);
            if (album.Length > 0)
            {
                if (top + head > view.Y && top < view.Bottom)
                {
                    // The heading: a clickable row with the fold mark.
                    string count = total > 0 ? Loc.F("{0} of {1}", tracks.Count(t => t.Kind != 0), total) : "";
                    float w = count.Length > 0 ? small.Measure(count.AsSpan()) + 8 * s : 0;
                    var hr = new UiRect(view.X, top + 1 * s, innerW, head - 2 * s);
                    if (ui.Hovered(hr)) { ui.Draw.RoundRect(hr, 3 * s, Theme.Button); }
                    if (ui.Named(expanded ? Loc.F("Close the album {0}", album) : Loc.F("Open the album {0}", album)).ClickArea($"sound.album.{heading}", hr) && hovering) { _albumFolds.Toggle(album); }
                    string mark = InfoFold.Mark(small, expanded) + " ";
                    float markW = small.Measure(mark.AsSpan());
                    ui.Label(small, view.X + 4 * s, top + (head - small.LineHeight) / 2, mark, Theme.TextDim);
                    ui.Label(small, view.X + 4 * s + markW, top + (head - small.LineHeight) / 2, Hud.Fit(small, album, innerW - w - markW - 4 * s), Theme.Accent);
                    if (count.Length > 0) { ui.Label(small, view.X + innerW - w + 8 * s, top + (head - small.LineHeight) / 2, count, Theme.TextDim); }
                }
                top += head;
                heading++;
            }

            // A folded album's tracks still count towards the row numbers.
            if (!expanded) { row += tracks.Count; continue; }
            foreach (var song in tracks)
            {
                var at = new UiRect(view.X, top, innerW, rowH);
                if (top + pitch > view.Y && top < view.Bottom) { DrawCollectionRow(ui, small, at, row, song, settings, audio); }
                top += pitch;
                row++;
            }
        }
        _collection.End(ui);
        if (allBanned) { ui.Label(small, view.X, view.Bottom + 6 * s, Loc.T("Every track is unticked: no ambient music."), Theme.TextDim); }
    }

    /// <summary>Whether an album's tracks are listed: always for the loose tracks without an album.</summary>
    private bool ShowsTracks(string album) => album.Length == 0 || !_albumFolds.IsOpen(album);

    /// <summary>One track row of the collection: a play button and the ownership chip at the right, the tick with the title to their left; a banned title shows with Restore at the right edge instead.</summary>
    private void DrawCollectionRow(UiContext ui, UiFont font, UiRect at, int i, SongEntry song, AudioSettings settings, AudioDirector? audio)
    {
        float s = ui.Scale, h = at.H;

        // Banned: the title in place of the controls, Restore right.
        if (settings.IsBanned(song.Id))
        {
            string restore = Loc.T("Restore");
            float rw = font.Measure(restore.AsSpan()) + 16 * s;
            var rb = new UiRect(at.Right - rw, at.Y, rw, h);
            string title = Hud.Fit(font, song.Title + " " + Loc.T("(banned)"), at.W - rw - 8 * s);
            ui.Label(font, at.X, at.Y + (h - font.LineHeight) / 2, title, Theme.TextDim);
            if (ui.Named(Loc.F("Restore {0}", song.Title)).Button($"sound.track.restore.{i}", rb, restore, font, 4 * s)) { SaveAudio(settings.WithRestore(song.Id), audio); }
            return;
        }

        float right = at.Right;

        // The play button at the row's right edge, for a song that can be played here.
        if (PreviewSong is { } preview && (audio?.CanPlay(song) ?? song.Path is not null))
        {
            var pb = new UiRect(right - h, at.Y, h, h);
            if (ui.Named(Loc.F("Play {0}", song.Title)).Button($"sound.play.{i}", pb, "", font, 4 * s)) { preview(song.Id); }
            // The play mark: a triangle, hover-accented.
            float u = pb.W / 20;
            ui.Draw.ConvexFill([new Vector2(pb.X + 7 * u, pb.Y + 5.5f * u), new Vector2(pb.X + 15 * u, pb.Y + 10 * u), new Vector2(pb.X + 7 * u, pb.Y + 14.5f * u)],
                ui.Hovered(pb) ? Theme.Accent : Theme.Text);
            right = pb.X - 8 * s;
        }
        
        // The ownership chip: where an owned song came from, right-aligned in the free space.
        SongOwned? sl = song.Kind != 0 ? OwnedSongs?.GetValueOrDefault(song.Id) : null;
        if (sl is { Where: { Length: > 0 } } sr)
        {
            string me = Hud.Fit(font, sr.Where, (right - at.X) * 0.4f);
            float mw = font.Measure(me.AsSpan());
            ui.Label(font, right - mw, at.Y + (h - font.LineHeight) / 2, me, Theme.TextDim);
            right -= mw + 10 * s;
        }

        // The tick, hit box widened to the title: an owned song's in-rotation flag, else the offline track list.
        bool on = sl?.InRotation ?? settings.Plays(song.Id);
        var box = new UiRect(at.X, at.Y, right - at.X, h);
        string text = Hud.Fit(font, song.Title, box.W - font.LineHeight - 10 * s);

        // An owned fight song shows its title only, without a tick.
        if (sl is not null && song.IsFightSong) { ui.Label(font, box.X, box.Y + (h - font.LineHeight) / 2, text, Theme.Text); return; }
        if ((text == song.Title ? ui : ui.Named(song.Title)).Checkbox($"sound.track.{i}", box, text, font, ref on))
        {
            // An owned song's tick goes to the server; otherwise the track list is saved.
            if (sl is not null) { SetSongRotation?.Invoke(song.Id, on); return; }
            SaveAudio(settings.WithTrack(song.Id, on), audio);
        }
    }

    /// <summary>The file the sound levels are saved to.</summary>
    public string AudioSavePath { get; init; } = UserFolder.SettingsPath;

    /// <summary>Save the levels: into the audio director when there is one, else to the offline client's settings file.</summary>
    private void SaveAudio(AudioSettings updated, AudioDirector? audio)
    {
        if (audio is not null) { audio.Settings = updated; audio.SaveSettings(); return; }
        _offline = updated; updated.Save(AudioSavePath);
    }

    /// <summary>Where the settings file lives, shown under the rows.</summary>
    private static string SavedTo() => Loc.T("Saved to") + " " + UserFolder.Display("settings.json");

    /// <summary>One sound level row: a label, a meter you can click (in steps of 5 %) and a -/+ pair; <paramref name="shown"/> overrides the percentage text. Returns whether the value changed.</summary>
    internal static bool Row(UiContext ui, UiFont body, UiFont small, string id, string label, ref float value,
        UiRect area, float y, string prefix = "sound", string? shown = null)
    {
        float s = ui.Scale, pitch = 28 * s, x = area.X;
        ui.Label(body, x, y + (pitch - body.LineHeight) / 2, label, Theme.Text);
        var minus = new UiRect(x + MathF.Max(130 * s, body.Measure(label.AsSpan()) + 12 * s), y, pitch, pitch);
        var plus = new UiRect(area.Right - 52 * s - pitch, y, pitch, pitch);
        var meter = new UiRect(minus.Right + 12 * s, y + pitch / 2 - 4 * s, plus.X - 12 * s - (minus.Right + 12 * s), 8 * s);
        float before = value;
        if (ui.Named(Loc.F("Decrease {0}", label)).Button($"{prefix}.{id}.minus", minus, "-", body, 6 * s)) { value = Snap(value - Step); }
        if (ui.Named(Loc.F("Increase {0}", label)).Button($"{prefix}.{id}.plus", plus, "+", body, 6 * s)) { value = Snap(value + Step); }
        if (ui.Named(Loc.F("{0} level", label)).ClickArea($"{prefix}.{id}.meter", new UiRect(meter.X, y, meter.W, pitch)))
        { value = MathF.Round(Math.Clamp((ui.Mouse.X - meter.X) / meter.W, 0, 1) * 20) / 20; }
        ui.Meter(meter, value, Theme.Accent);
        string text = shown ?? $"{MathF.Round(value * 100):0}%";
        ui.Label(small, area.Right - small.Measure(text.AsSpan()), y + (pitch - small.LineHeight) / 2, text, Theme.TextDim);
        return value != before;
    }

    private static float Snap(float v) => Math.Clamp(MathF.Round(v * 10) / 10, 0, 1);

    /// <summary>The General tab: gameplay switches, graphics rows, the frame cap, interface size, camera angle, layout reset and the saved-to note.</summary>
    private void DrawGeneral(UiContext ui, UiFont body, UiFont small, UiRect area, float lw)
    {
        float s = ui.Scale, y = area.Y;
        bool guidance = this.Gameplay.Guidance;
        if (ui.Checkbox("settings.guidance", new UiRect(area.X, y, area.W, 30 * s), Loc.T("Guidance (job arrows and hints)"), body, ref guidance))
        { Save(this.Gameplay with { Guidance = guidance }); }
        y += GeneralPitch * s;
        bool safeFire = this.Gameplay.SafeFire;
        if (ui.Checkbox("settings.safe_fire", new UiRect(area.X, y, area.W, 30 * s), Loc.T("Safe fire (hold blasting while a ship is in the line of fire)"), body, ref safeFire))
        { Save(this.Gameplay with { SafeFire = safeFire }); }
        y += GeneralPitch * s;
        bool orbit = this.Gameplay.OrbitLines;
        if (ui.Checkbox("settings.orbit_lines", new UiRect(area.X, y, area.W, 30 * s), Loc.T("Orbit lines on the sector map"), body, ref orbit))
        { Save(this.Gameplay with { OrbitLines = orbit }); }
        y += GeneralPitch * s;
        if (Choices(ui, body, "settings.graphics", Loc.T("Graphics"), Levels, this.Gameplay.GraphicsLevel, area, y, lw) is { } lvl)
        { Save(this.Gameplay.WithGraphicsLevel(lvl)); }
        y += GeneralPitch * s;
        if (Choices(ui, body, "settings.lens", Loc.T("Black hole lens"), Levels, this.Gameplay.LensQuality, area, y, lw) is { } lens)
        { Save(this.Gameplay with { LensQuality = lens }); }
        y += GeneralPitch * s;
        if (Choices(ui, body, "settings.depth", Loc.T("Depth layers"), Depth, this.Gameplay.DepthLayers, area, y, lw) is { } dep)
        { Save(this.Gameplay with { DepthLayers = dep }); }
        y += GeneralPitch * s;
        // The scale row's label shows the tier actually in force when it is below the saved choice; the saved choice is untouched.
        if (Choices(ui, body, "settings.render_scale", RenderScaleLabel(this.Gameplay.RenderScale, this.EffectiveRenderScale), Scales,
            Array.IndexOf(GameplaySettings.RenderScales, this.Gameplay.RenderScale), area, y, lw) is { } sc)
        { Save(this.Gameplay with { RenderScale = GameplaySettings.RenderScales[sc] }); }
        y += GeneralPitch * s;
        if (Choices(ui, body, "settings.frame_cap", Loc.T("Frame cap"), Caps, Array.IndexOf(FrameCap.Choices, this.Gameplay.FrameCapFps), area, y, lw) is { } cap)
        { Save(this.Gameplay with { FrameCapFps = FrameCap.Choices[cap] }); }
        y += GeneralPitch * s;
        bool fullscreen = this.Gameplay.Fullscreen;
        if (ui.Checkbox("settings.fullscreen", new UiRect(area.X, y, area.W, 30 * s), Loc.T(""), body, ref fullscreen))
        { Save(this.Gameplay with { Fullscreen = fullscreen }); }
        y += GeneralPitch * s;
        Controls.InterfaceSize(ui, body, small, "settings.ui_scale", area, y);
        y += MathF.Max(38 * s, Em.Row(ui, body, 28, 1) + 10 * s);
        bool autoReports = this.Gameplay.AutoCrashReports;
        if (ui.Checkbox("settings.auto_crash_reports", new UiRect(area.X, y, area.W, 30 * s), Loc.T("Send crash reports automatically"), body, ref autoReports))
        { Save(this.Gameplay with { AutoCrashReports = autoReports }); }
        y += GeneralPitch * s;
        int cam = this.Gameplay.TopDown ? 0 : 1; // 0 Top-down, 1 Slight tilt
        if (Choices(ui, body, "settings.camera_angle", Loc.T("Camera angle"), Angles, cam, area, y, AngleWidth(ui, body, lw)) is { } a)
        { Save(this.Gameplay with { TopDown = a == 0 }); }
        y += GeneralPitch * s;
        // Puts every moved HUD panel back; enabled only when a panel was moved.
        float resetW = MathF.Max(160 * s, body.Measure(Loc.T("Reset layout").AsSpan()) + 28 * s);
        if (ui.Named(Loc.T("Reset layout: put every moved panel back")).Button(
            "settings.reset_layout", new UiRect(area.X, y, resetW, 30 * s), Loc.T("Reset layout"), body, 6 * s,
            enabled: ui.Layout.Spots.Count > 0)) { ui.Layout.Reset(); }
        ui.Label(small, area.X, area.Bottom - small.LineHeight, SavedTo(), Theme.TextDim);
    }

    /// <summary>Turns the mission markers on or off and saves the setting.</summary>
    public void SetMissionMarkers(bool on) => Save(this.Gameplay with { MissionMarkers = on });

    private void Save(GameplaySettings g)
    {
        this.Gameplay = g;
        this.Gameplay.Save(GameplaySettings.DefaultPath);
    }

    /// <summary>One compact label-then-choices row: returns the clicked choice (or null).</summary>
    private static int? Choices(UiContext ui, UiFont body, string id, string label, string[] choices, int chosen,
        UiRect area, float y, float lw)
    {
        float s = ui.Scale;
        ui.Label(body, area.X, y + 4 * s, label, Theme.Text);
        int? clicked = null;
        for (int i = 0; i < choices.Length; i++)
        {
            var r = new UiRect(area.Right - (choices.Length - i) * (lw + 6 * s) + 6 * s, y, lw, 28 * s);
            if (ui.Button($"{id}.{i}", r, chosen == i ? "[" + Loc.T(choices[i]) + "]" : Loc.T(choices[i]), body, 6 * s) && chosen != i)
            { clicked = i; }
        }

        return clicked;
    }

    /// <summary>The Account tab: phone alerts (when connected) above the delete-account button, which asks for confirmation before the account page is opened in the browser.</summary>
    private void DrawAccount(UiContext ui, UiFont body, UiFont small, UiRect area, GameClient? online)
    {
        float s = ui.Scale, y = area.Y;
        if (online is not null) { DrawAlerts(ui, body, small, online, area, y); y += AlertsHeight(s, body, small); }
        else
        {
            ui.Label(body, area.X, y, Loc.T("Phone alerts"), Theme.Text);
            ui.Label(small, area.X, y + body.LineHeight + 6 * s, Loc.T("Phone alerts need a connection to the server."), Theme.TextDim);
            y += body.LineHeight + 6 * s + small.LineHeight + 18 * s;
        }
        if (!ConfirmingDelete)
        {
            if (ui.Named(Loc.T(DeleteAccountLabel)).Button("settings.delete_account",
                new UiRect(area.X, y, area.W, 30 * s), Loc.T("Delete account…"), body, 6 * s, edge: Theme.Warning)) { ConfirmingDelete = true; }
            return;
        }
        // Confirm: the warning, then open the account page; Cancel ends the confirmation.
        foreach (string line in small.Wrap(Loc.T("Opens your GarsaLio account page in the browser. Deletion covers Arcade, Space and all games."), area.W))
        { ui.Label(small, area.X, y, line, Theme.Warning); y += small.LineHeight; }
        y += 6 * s;
        float cancelW = MathF.Max(90 * s, body.Measure(Loc.T("Cancel").AsSpan()) + 24 * s);
        float openW = area.W - cancelW - 8 * s;
        if (ui.Named(Loc.T(DeleteAccountLabel)).Button("settings.delete_account.open",
            new UiRect(area.X, y, openW, 30 * s), Loc.T("Open account page"), body, 6 * s, edge: Theme.Warning))
        { ConfirmingDelete = false; OpenDeleteAccount = true; }
        if (ui.Button("settings.delete_account.cancel", new UiRect(area.Right - cancelW, y, cancelW, 30 * s), Loc.T("Cancel"), body, 6 * s))
        { ConfirmingDelete = false; }
    }

    /// <summary>The phone-alert block's height.</summary>
    private static float AlertsHeight(float s, UiFont body, UiFont small) => body.LineHeight + 8 * s + 120 * s + small.LineHeight + 22 * s;

    /// <summary>The phone-alerts block: the account's QR code beside the steps, the device count, the email switch and the two stop buttons.</summary>
    private void DrawAlerts(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect area, float y)
    {
        float s = ui.Scale;
        if (_alertsAsked != online) { _alertsAsked = online; online.QueryAlerts(); _alertsLoad.Asked(); }
        ui.Label(body, area.X, y, Loc.T("Phone alerts"), Theme.Text);
        y += body.LineHeight + 8 * s;
        var a = online.AlertSettings;
        float qrSize = 120 * s;
        var qr = new UiRect(area.Right - qrSize, y, qrSize, qrSize);
        DrawQr(ui, qr, a);
        float x = area.X, w = qr.X - 10 * s - x; // left of the code
        if (a is null)
        {
            // No answer yet: a loading placeholder with a retry.
            if (_alertsLoad.Draw(ui, small, small, x, y, Loc.T("Loading…"), Loc.T("Couldn't load phone alerts, try again."), Loc.T("Retry loading phone alerts"), "settings.alerts_retry"))
            { online.QueryAlerts(); _alertsLoad.Asked(); }
            return;
        }
        _alertsLoad.Loaded();
        ui.Label(small, x, y, Loc.T("Turn on phone notifications on"), Theme.TextDim);
        ui.Label(small, x, y + small.LineHeight, Loc.T("the portal page (scan the code):"), Theme.TextDim);
        ui.Label(small, x, y + 2 * small.LineHeight, "space.garsalio.example/portal", Theme.Accent);
        float ry = y + 3 * small.LineHeight + 6 * s;
        ui.Label(small, x, ry, !a.PushAvailable ? Loc.T("Phone: not on this server")
            : a.PushDevices == 0 ? Loc.T("Phone: no devices yet") : a.PushDevices == 1 ? Loc.F("Phone: {0} device", a.PushDevices) : Loc.F("Phone: {0} devices", a.PushDevices), Theme.Text);
        ry += small.LineHeight + 6 * s;
        bool email = a.EmailEnabled;
        if (a.EmailAvailable)
        {
            if (ui.Checkbox("settings.alert_email", new UiRect(x, ry, w, 26 * s), Loc.F("Email if no phone (max {0}/day)", Math.Max(1, a.EmailPerDay)), small, ref email))
            { online.Alert(email ? AlertCommandCode.EmailOn : AlertCommandCode.EmailOff); }
        }
        else { ui.Label(small, x, ry + 4 * s, Loc.T("Alert emails: unavailable"), Theme.TextDim); }
        ry += 30 * s;
        // Stop phone turns off the devices; Unsubscribe stops all alerts.
        float half = (w - 6 * s) / 2;
        if (ui.Button("settings.alert_push_off", new UiRect(x, ry, half, 26 * s), Loc.T("Stop phone"), small, 5 * s, enabled: a.PushDevices > 0))
        { online.Alert(AlertCommandCode.PushOffAll); }
        if (ui.Button("settings.alert_stop_all", new UiRect(x + half + 6 * s, ry, half, 26 * s), Loc.T("Unsubscribe"), small, 5 * s, enabled: a.PushDevices > 0 || a.EmailEnabled))
        { online.Alert(AlertCommandCode.StopAll); }
        if (a.Note.Length > 0) { ui.Label(small, x, qr.Bottom + 2 * s, a.Note.Length > 64 ? a.Note[..63] + "…" : a.Note, Theme.Warning); }
    }

    /// <summary>The code's modules, one rect per dark module, on a white plate with a quiet zone.</summary>
    private static void DrawQr(UiContext ui, UiRect r, AlertSettings? a)
    {
        ui.Draw.Rect(r, Theme.Rgba(255, 255, 255)); // the light margin every scanner expects around a drawn code
        if (a is null || a.QrSize <= 0 || a.QrModules.Length * 4 < a.QrSize * a.QrSize) { return; } // the server's hex carries four modules per digit
        int n = a.QrSize;
        float cell = r.W / (n + 4); // the quiet zone: two modules around the code
        float x0 = r.X + (r.W - cell * n) / 2, y0 = r.Y + (r.H - cell * n) / 2;
        uint dark = Theme.Rgba(0, 0, 0);
        for (int idx = 0; idx < n * n; idx++)
        {
            if ((Convert.ToInt32(a.QrModules[idx / 4].ToString(), 16) & 8 >> (idx % 4)) == 0) { continue; }
            ui.Draw.Rect(new UiRect(x0 + idx % n * cell, y0 + idx / n * cell, cell + 0.5f, cell + 0.5f), dark); // +0.5 kills seams between cells
        }
    }

    private static readonly string[] Levels = ["Low", "Medium", "High"];
    private static readonly string[] Depth = ["Off", "Low", "Full"];
    private static readonly string[] Caps = ["Off", "60", "30"]; // the frame choices (FrameCap)
    private static readonly string[] Scales = ["100%", "75%", "50%"]; // the render-scale tiers (GameplaySettings.RenderScales), best first
    private static readonly string[] Angles = ["Top-down (90°)", "Slight tilt"]; // the choices, index = TopDown ? 0 : 1 (GameplaySettings.TopDown)
}
