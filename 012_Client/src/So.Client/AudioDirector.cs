using System.Threading.Tasks;
using So.Audio;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Music;

namespace So.Client;

/// <summary>
/// Owns the one <see cref="AudioMixer"/> for a process and feeds it from what the screens
/// already computed: effects, the hull-alarm rule, the engine and mining loops, and the
/// music shelf. The tracks belong to the mixer; this class decides when they speak.
/// </summary>
internal sealed class AudioDirector : IDisposable, ISongBanSource
{
    private static readonly string[] MusicExtensions = { ".ogg", ".mp3", ".flac", ".wav" };

    /// <summary>
    /// A hull below 0.30 of full sounds the alarm, repeated every 1.6 s while it stays there.
    /// </summary>
    public const double AlarmBelow = 0.30;
    public const double AlarmEverySeconds = 1.6;

    public string SettingsPath { get; }

    private readonly Dictionary<Sfx, Sound> _sounds = new();

    /// <summary>
    /// How wide the world spans on screen. The screens change it each frame; until the
    /// first one reports, this default stands.
    /// </summary>
    private double _viewWidth = 140;

    /// <summary>
    /// Negative infinity, so the first chase may play its song at once.
    /// </summary>
    private double _lastChaseSong = double.NegativeInfinity;

    /// <summary>Which system the last sample was in; empty until the first one.</summary>
    private string _lastSector = "";

    /// <summary>
    /// Decoded songs by id; a null entry is decoded again once a file for it exists.
    /// </summary>
    private readonly Dictionary<string, Sound?> _songSounds = new(StringComparer.Ordinal);

    /// <summary>Songs the player switched off in Settings; fetched catalog ones land here too.</summary>
    private readonly HashSet<string> _songsOff = new(StringComparer.Ordinal);

    /// <summary>
    /// Downloads in flight, by catalog id, and the ones that already failed: a dead link
    /// must not cost a retry every frame.
    /// </summary>
    private readonly Dictionary<string, Task<string?>> _fetching = new(StringComparer.Ordinal);
    /// <summary>
    /// Download results: path by song id; and the clock time of each song's last failed fetch.
    /// </summary>
    private readonly Dictionary<string, string> _fetched = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _failedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// One-off songs owed until their file lands, with the clock time they were owed.
    /// </summary>
    private readonly List<(string Id, double At)> _owed = new();
    private readonly HashSet<string> _wantRotation = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wantPreview = new(StringComparer.Ordinal);

    /// <summary>
    /// Songs just received, in arrival order, to lead the next fight.
    /// </summary>
    private readonly Queue<string> _preferred = new();
    private readonly HashSet<string> _owned = new(StringComparer.Ordinal);
    private readonly Queue<string> _heardInFight = new();

    /// <summary>Fight songs played lately, so back-to-back fights differ.</summary>
    private readonly List<string> _recentFights = new();
    private IReadOnlyList<string> _voiceDirs = Array.Empty<string>();

    private readonly Dictionary<string, Sound?> _voices = new(StringComparer.Ordinal);

    /// <summary>
    /// Clips off disk, by logical name: the loaded sound plus the file it came from. A null
    /// sound is looked up again after the next refresh.
    /// </summary>
    private readonly Dictionary<string, (Sound? Sound, string? Path)> _sfxFiles = new(StringComparer.Ordinal);

    private readonly List<string> _sfxDirs;
    private Func<Task<string?>?>? _fetchSfx;
    /// <summary>
    /// Negative infinity, so the first fetch is not held back by the retry window.
    /// </summary>
    private double _sfxFailedAt = double.NegativeInfinity;
    public const double SfxRetrySeconds = 120;

    private Task<string?>? _sfxFetching;
    private bool _sfxFetched;

    private Func<string, Task<string?>>? _fetch;

    private readonly MusicPlayer _music;
    private readonly SfxPlayer _sfx;

    /// <summary>The listener's position in world space; the origin until something sets it.</summary>
    private Vec2 _listener;

    private readonly AudioMixer _mixer;
    private readonly Track _engine;
    /// <summary>Synth until a pack supplies a cached file.</summary>
    private readonly Sound _engineSynth;
    private Sound _engineSound;
    /// <summary>Manifest key behind the sampled engine; null while synth.</summary>
    private string? _engineKey;
    /// <summary>
    /// The docked soundscape: a file for the port we are in, looping under everything else.
    /// Its own track so the music cannot duck it.
    /// </summary>
    private readonly Track _bed;
    /// <summary>The port the decoded bed is for; null while it fades out.</summary>
    private string? _bedOn;
    /// <summary>Bed requested but not found; one attempt per port, not one per frame.</summary>
    private string? _bedTried;
    private double _bedLevel;
    public const double BedLevel = 0.5;
    public const double BedFadeSeconds = 1.5;
    public const double HearingWidth = 330;
    private readonly Track _miningHum;
    public SongShelf Shelf { get; }
    private AudioSettings _settings;
    private bool _firing, _hit, _chased;
    private bool _wasChased;
    private double _throttle;
    private double _idle;
    private double _mining;
    private double _alarmIn;
    private double _hazardIn;
    private int _lastHazard;
    private bool _started;
    private bool _wasDocked;
    private uint _lastTarget;
    private int _fightDraws;
    /// <summary>
    /// Seconds since creation, summed from non-negative frame times; every retry and promise window
    /// is measured on it.
    /// </summary>
    private double _clock;
    private double _chipIn;
    private double _steamIn;
    private double _tickIn;
    private double _lastScrap;
    private uint _cutCount;
    public const double ChaseSongEverySeconds = 240;
    private (string? Tag, double At) _cueFight;

    internal AudioMixer Mixer => _mixer;

    internal string? OncePlaying => _music.Once.Song;

    internal MusicPlayer Player => _music;

    /// <summary>
    /// Builds the director on the playback device; null when sound is off or there is no device.
    /// </summary>
    public static AudioDirector? Create(bool silent, string? repoRoot, string baseDir,
        string? onDemandSongRoot = null, Func<string, Task<string?>>? fetch = null,
        string? onDemandSfxRoot = null, Func<Task<string?>?>? fetchSfx = null)
    {
        if (silent)
            return null;
        AudioMixer mixer;
        try { mixer = AudioMixer.CreateDevice(); }
        catch (InvalidOperationException e)
        {
            Console.WriteLine("Sound off: " + e.Message);
            return null;
        }
        // Checked as well as the catch, so a device that cannot be made either way leaves sound
        // off.
        if (mixer is null)
        {
            Console.WriteLine("Sound off: no playback device.");
            return null;
        }
        // Local asset trees to feed the library from. The repo one only exists in a
        // checkout; the shipped one lives next to the executable.
        var localRoots = new List<string> { Path.Combine(baseDir, "assets_local", "audio") };
        // The checkout's tree goes first and wins over the shipped one.
        if (repoRoot is not null)
            localRoots.Insert(0, Path.Combine(repoRoot, "assets_local", "audio"));
        var sfxDirs = localRoots.Select(d => Path.Combine(d, "sfx")).ToList();
        // After the sweeps, so a local file still overrules a downloaded one (precedence by list order).
        if (onDemandSfxRoot is not null)
            sfxDirs.Add(onDemandSfxRoot);
        var director = new AudioDirector(mixer,
            musicDirs: localRoots,
            ambientDirs: AmbientTracks.Folders(baseDir, repoRoot),
            SongFiles.WithAmbientFallback(baseDir, repoRoot, onDemandSongRoot),
            settingsPath: UserFolder.SettingsPath,
            sfxDirs: sfxDirs) { _fetch = fetch, _fetchSfx = fetchSfx,
                _voiceDirs = TutorialVoice.Folders(baseDir, repoRoot) };
        // Current is set only here; ForTest leaves it alone.
        Current = director;
        return director;
    }

    /// <summary>
    /// The same director without touching a sound card: for tests.
    /// </summary>
    internal static AudioDirector ForTest(string settingsPath, IReadOnlyList<string> songDirs,
        Func<string, Task<string?>>? fetch = null, IReadOnlyList<string>? sfxDirs = null,
        Func<Task<string?>?>? fetchSfx = null) =>
        new(AudioMixer.CreateOffline(), musicDirs: Array.Empty<string>(),
            ambientDirs: Array.Empty<string>(), songDirs, settingsPath,
            sfxDirs: sfxDirs) { _fetch = fetch, _fetchSfx = fetchSfx };

    /// <summary>
    /// The tutorial voice, riding this director's mixer and effects level.
    /// </summary>
    public static TutorialVoice? Voice(AudioDirector? audio, string? assetRoot, string? repoRoot) =>
        TutorialVoice.OnMixer(audio?._mixer, assetRoot, repoRoot,
            audio == null ? 0f : MathF.Max(audio._settings.Effects, 0.5f));

    public AudioSettings Settings
    {
        get => _settings;
        // Clamped, then applied to the mixer at once.
        set { _settings = value.Clamped(); Apply(); }
    }

    public static AudioDirector? Current { get; private set; }

    public bool SaveSettings() => _settings.Save(SettingsPath);

    private AudioDirector(AudioMixer mixer, IReadOnlyList<string> musicDirs, IReadOnlyList<string> ambientDirs,
        IReadOnlyList<string> songDirs, string settingsPath, IReadOnlyList<string>? sfxDirs = null)
    {
        _mixer = mixer;
        _sfxDirs = (sfxDirs ?? Array.Empty<string>()).ToList();
        SettingsPath = settingsPath;
        _sfx = new SfxPlayer(mixer, 48);

        _sounds[Sfx.Laser] = mixer.Load(Synth.Laser(0.12f));
        _sounds[Sfx.Shot] = mixer.Load(Synth.Shot(0.12f));
        _sounds[Sfx.Explosion] = mixer.Load(Synth.Explosion(3, 1.2f));
        _sounds[Sfx.ShieldHit] = mixer.Load(Synth.ShieldHit(31, 0.45f));
        _sounds[Sfx.ArmourHit] = mixer.Load(Synth.ArmourHit(37, 0.55f));
        _sounds[Sfx.HullAlarm] = mixer.Load(Synth.HullAlarm(0.7f));
        _sounds[Sfx.DockingClamp] = mixer.Load(Synth.DockingClamp(41, 1.6f));
        _sounds[Sfx.Launch] = mixer.Load(Synth.Launch(43, 1.8f));
        _sounds[Sfx.TargetLock] = mixer.Load(Synth.TargetLock(0.22f));
        _sounds[Sfx.UiClick] = mixer.Load(Synth.UiClick(0.035f));
        _sounds[Sfx.Jump] = mixer.Load(Synth.JumpWarp(47, 3.4f));
        _sounds[Sfx.RockImpact] = mixer.Load(Synth.RockImpact(41, 0.6f));
        _sounds[Sfx.HazardCaution] = mixer.Load(Synth.HazardWarning(1, 0.6f));
        _sounds[Sfx.HazardDanger] = mixer.Load(Synth.HazardWarning(2, 0.6f));
        _sounds[Sfx.HazardLethal] = mixer.Load(Synth.HazardWarning(3, 0.6f));
        _sounds[Sfx.RockChip] = mixer.Load(Synth.RockChip(7, 0.22f));
        _sounds[Sfx.IceSteam] = mixer.Load(Synth.IceSteam(13, 0.9f));
        _sounds[Sfx.Pickup] = mixer.Load(Synth.Pickup(0.35f));
        _sounds[Sfx.PulsarTick] = mixer.Load(Synth.PulsarTick(0.09f));
        _sounds[Sfx.ChoirHail] = mixer.Load(Synth.ChoirHail(2.4f));
        _sounds[Sfx.BellChime] = mixer.Load(Synth.BellChime(18f));
        _sounds[Sfx.Charge] = mixer.Load(Synth.Charge(53, 0.5f));

        _engine = mixer.CreateTrack();
        // Engine and hum loops run from the start at zero gain; Update only moves their gain.
        _engine.Gain = 0f;
        // The synthesised loop stands until a pack supplies a sampled engine; the loop
        // restarts on the same track when it arrives.
        _engineSynth = mixer.Load(Synth.EngineThrust(11, 3f));
        _engineSound = _engineSynth;
        _engine.Play(_engineSynth, loops: -1);

        _bed = mixer.CreateTrack();
        _bed.Gain = 0f;

        _miningHum = mixer.CreateTrack();
        _miningHum.Gain = 0f;
        _miningHum.Play(mixer.Load(Synth.MiningHum(23, 2f)), loops: -1);

        AmbientTrack[] ambient;
        {
            // Without an ambient folder, a loose music file named for it stands in.
            var ambientFile = AmbientTracks.Find(ambientDirs).Count == 0 ? First("ambient") : null;
            ambient = ambientFile is not null
                ? new[] { new AmbientTrack(AmbientTracks.NameOf(ambientFile), ambientFile, "") }
                : Array.Empty<AmbientTrack>();
        }

        Shelf = SongShelf.Build(SongCatalog.Current, ambientDirs, songDirs, ambient);

        var ambientTracks = Shelf.Background
            .Select(t => (t.Id, (Func<Sound?>)(() => this.Load(t.Path)))).ToList();
        var combatFile = First("combat");
        var dockFile = First("port", "dock");
        _music = new MusicPlayer(mixer, ambientTracks, Load(combatFile), Load(dockFile))
        { CombatPicker = PickCombat };
        Console.WriteLine(ambientTracks.Count > 0 || combatFile != null || dockFile != null
            ? $"Music: ambient playlist of {ambientTracks.Count} ({string.Join(", ", Shelf.Background.Select(t => t.Title))}), combat {Name(combatFile)}, port {Name(dockFile) ?? "(ambient, quieter)"}"
            : "Music: none (no ambient tracks in assets/audio/ambient or assets_local/audio)");

        _settings = AudioSettings.Load(settingsPath)
            .Renamed(ostId => Shelf.Canon(ostId));
        // Runs after the player exists and the settings are loaded, since Apply sets both.
        Apply();

        // Folders in list order, files in each sorted case-insensitively; the first music file
        // whose name contains any of the words wins.
        string? First(params string[] words) => musicDirs.Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            .FirstOrDefault(f => MusicExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                                 && words.Any(w => Path.GetFileName(f).Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    private Sound? Load(string? file)
    {
        if (file is null) return null;
        var s = _mixer.LoadFile(file, false);
        if (s is null) Console.WriteLine("Music: could not decode " + Path.GetFileName(file));
        return s;
    }

    private static string? Name(string? file) => file is null ? null : Path.GetFileName(file);

    /// <summary>Turn the four sliders into the four gain knobs. Master is a real master: it gates every bus.</summary>
    private void Apply()
    {
        _mixer.MasterGain = _settings.Master;
        _music.Volume = _settings.Music;
        // Session-only bans count as off for the picker too.
        _music.Skip(_settings.NeverPlayed.Concat(_songsOff));
        _sfx.Volume = _settings.Effects;
    }

    /// <summary>Where the camera is, and how far sound carries; called by whatever owns the scene each frame.</summary>
    public void SetListener(Vec2 centre, double viewWidth)
    {
        _listener = centre;
        _viewWidth = viewWidth;
    }

    /// <summary>
    /// A tutorial voice line: false when it is not there, and the text carries on alone.
    /// </summary>
    public bool Voice(string lineId)
    {
        if (!_voices.TryGetValue(lineId, out var v))
        {
            var file = TutorialVoice.FindLine(_voiceDirs, lineId);
            // A missing line is cached as null, so it is not searched for again.
            v = _voices[lineId] = file is not null ? _mixer.LoadFile(file, false) : null;
        }
        if (v is null)
            return false;
        _sfx.Play(v, 1f, null, 1f, 0);
        return true;
    }

    public void Play(Sfx sfx, float gain = 1, float pitch = 1)
    {
        _sfx.Play(_sounds[sfx], gain, null, pitch, 1);
    }

    public void PlayAt(Sfx sfx, Vec2 at, float gain = 1, float pitch = 1)
    {
        var rel = at - _listener;
        // Placed by the offset from the listener against the view width and HearingWidth.
        _sfx.Play(_sounds[sfx], gain, Spatial.Place(rel.X, rel.Y, _viewWidth, HearingWidth), pitch, 0);
    }

    /// <summary>
    /// A clip off disk by its manifest key: the first directory holding it wins, and either
    /// wins over the synthesis.
    /// </summary>
    private (Sound? Sound, string? Path) FileSound(string key)
    {
        if (_sfxFiles.TryGetValue(key, out var cached))
            return cached;
        (Sound? Sound, string? Path) decoded = (null, null);
        var entry = SfxManifest.Current.Find(key); // a test manifest may omit the key
        if (entry is not null)
        {
            var file = SfxManifest.FileIn(entry, _sfxDirs);
            if (file is not null)
            {
                // Looping clips are decoded up front.
                decoded = (_mixer.LoadFile(file, predecode: entry.Loop), file);
                if (decoded.Sound is null)
                    Console.WriteLine($"Sound: could not decode {file}; {key} keeps its synth");
            }
        }
        // Misses are cached too; RefreshSfx clears them.
        return _sfxFiles[key] = decoded;
    }

    /// <summary>
    /// The synth behind a manifest key, read off the manifest (its <c>synth</c> field).
    /// null for a key the manifest does not know.
    /// </summary>
    internal static Sfx? SynthOf(string key)
    {
        var entry = SfxManifest.Current.Find(key);
        return entry is null || !Enum.TryParse<Sfx>(entry.Synth, out var s) ? null : s;
    }

    private Sound? Resolve(string key, Sfx? synth)
    {
        Sound? sound = FileSound(key).Sound;
        if (sound is null)
        {
            var s = synth ?? SynthOf(key);
            if (s is null) return null;
            sound = _sounds[s.Value];
        }
        return sound;
    }

    /// <summary>What a key plays this session: a file path, or "synth:" with the sound. Null for unknown keys.</summary>
    internal string? SourceOf(string key)
    {
        var (sound, path) = FileSound(key);
        // "file:" only when a file both exists and decoded; otherwise the manifest's synth, or
        // null.
        return sound is not null && path is not null ? "file:" + path : SynthOf(key) is { } s ? "synth:" + s : null;
    }

    /// <summary>
    /// Fires a sound by its manifest key: the clip provided for it, else the synthesised
    /// <paramref name="synth"/>, else <see cref="SynthOf"/>. Keys nothing resolves stay silent.
    /// </summary>
    public void Play(string key, float gain = 1, float pitch = 1, Sfx? synth = null)
    {
        if (Resolve(key, synth) is { } sound)
            _sfx.Play(sound, gain, null, pitch, 1);
    }

    /// <summary>
    /// Positioned version of <see cref="Play(string, float, float, Sfx?)"/>.
    /// </summary>
    public void PlayAt(string key, Vec2 at, float gain = 1, float pitch = 1, Sfx? synth = null)
    {
        if (Resolve(key, synth) is not { } sound)
            return;
        var rel = at - _listener;
        _sfx.Play(sound, gain, Spatial.Place(rel.X, rel.Y, _viewWidth, HearingWidth), pitch, 0);
    }

    /// <summary>
    /// Forgets every key that had no file, so a pack extracted mid-session is picked up
    /// here, not at the next launch.
    /// </summary>
    private void RefreshSfx()
    {
        // Materialised first so removing does not change the dictionary being enumerated.
        foreach (var key in _sfxFiles.Where(e => e.Value.Sound is null).Select(e => e.Key).ToList())
            _sfxFiles.Remove(key);
        _engineKey = null; // looked up again on the next frame, wherever the pack landed
        _bedTried = null;  // a fetched bed may have arrived for the port we are in
    }

    /// <summary>Fetches the sound pack once, retrying after a failure.</summary>
    private void PumpSfx()
    {
        // Nothing to do without a fetcher, and nothing more after one completed fetch.
        if (_fetchSfx is null || _sfxFetched) return;
        if (_sfxFetching is null)
        {
            // After a failure, the next attempt waits 120 s of clock time.
            if (_clock - _sfxFailedAt < SfxRetrySeconds) return;
            // A throw on start counts as a failure; completion is checked on later frames.
            try { _sfxFetching = _fetchSfx(); }
            catch (Exception e) when (e is IOException or HttpRequestException or InvalidOperationException)
            { _sfxFailedAt = _clock; }
            return;
        }
        if (!_sfxFetching.IsCompleted) return;
        var done = _sfxFetching;
        _sfxFetching = null;
        if (!done.IsCompletedSuccessfully)
        {
            _ = done.Exception; // observed
            _sfxFailedAt = _clock;
            return;
        }
        // Marked done even when the result is null, so that fetch is not repeated.
        _sfxFetched = true;
        if (done.Result is not { } dir) return;
        // Appended, not inserted: the download never outranks a same-key local file.
        if (!_sfxDirs.Contains(dir, StringComparer.OrdinalIgnoreCase))
            _sfxDirs.Add(dir);
        RefreshSfx();
    }

    internal bool SfxFetched => _sfxFetched;

    internal string? BedPlaying => _bedOn;

    /// <summary>The key behind the running engine loop, or null while the synth stands.</summary>
    internal string? EngineFile => _engineSound != _engineSynth ? _engineKey : null;

    /// <summary>
    /// The engine turns into the sampled loop as soon as its file is available: a fresh
    /// loop on the same track.
    /// </summary>
    private void UpdateEngine(string? key)
    {
        // Only a key change does anything; a null key or an undecodable file falls back to the
        // synth.
        if (key == _engineKey) return;
        _engineKey = key;
        var sound = (key is null ? null : FileSound(key).Sound) ?? _engineSynth;
        // Restarted only when the sound changes, so a running loop does not jump back to its
        // start.
        if (sound == _engineSound) return;
        _engineSound = sound;
        _engine.Play(sound, loops: -1);
    }

    /// <summary>
    /// Drives the bed level to the port's request: the old bed fades out before a new one
    /// is loaded, and the new one fades in from quiet.
    /// </summary>
    private void UpdateBed(double dt, string? want)
    {
        // Fading takes BedFadeSeconds from full: at 60 frames a second each frame lowers the level
        // by about 0.011, about 90 frames in all.
        if (want != _bedOn)
        {
            _bedLevel = Math.Max(0, _bedLevel - dt / BedFadeSeconds);
            if (_bedLevel <= 0)
            {
                if (_bedOn is not null) _bed.Stop();
                _bedOn = null;
                // One load attempt per port; a missing bed is not looked up every frame.
                if (want is not null && want != _bedTried)
                {
                    _bedTried = want;
                    var file = FileSound(want).Sound;
                    if (file is not null) { _bed.Play(file, loops: -1); _bedOn = want; }
                }
                if (want is null) _bedTried = null; // undocked: ask again next port
            }
        }
        else if (_bedOn is not null)
            _bedLevel = Math.Min(1, _bedLevel + dt / BedFadeSeconds);
        // Gain is 0.5 times the fade level times the effects slider: level 0.4 at effects 0.8
        // gives 0.16.
        _bed.Gain = (float)(BedLevel * _bedLevel * _settings.Effects);
    }

    /// <summary>
    /// A mining laser cutting rock or ice: rate-limited chips or steam, each at a slightly
    /// different pitch so repeated cuts do not sound identical.
    /// </summary>
    public void Cutting(Vec2 at, bool ice, double dt)
    {
        _cutCount++;
        // A byte taken from the scrambled cut count sets the pitch between 0.92 and 1.08.
        var pitch = 0.92f + 0.16f * (float)((_cutCount * 2654435761u >> 24) & 255) / 255f;
        if (ice)
        {
            if (_steamIn > 0) return;
            PlayAt(Sfx.IceSteam, at, 0.5f, pitch);
            // Steam waits between 0.8 and 0.88 s, longer at higher pitch.
            _steamIn = 0.8 + 0.5 * (pitch - 0.92);
        }
        else
        {
            if (_chipIn > 0) return;
            PlayAt(Sfx.RockChip, at, 0.45f, pitch);
            // Chips wait between 0.22 and about 0.48 s, depending on the pitch.
            _chipIn = 0.22 + AlarmEverySeconds * (pitch - 0.92);
        }
    }

    public void Breakup(Vec2 at, bool ice) =>
        PlayAt(ice ? Sfx.IceSteam : Sfx.RockChip, at, 0.9f, 0.6f);

    /// <summary>
    /// These flags hold for one frame: Update passes them to the music and clears them.
    /// </summary>
    public void ReportFiring() => _firing = true;
    public void ReportHit() => _hit = true;
    public void ReportChase() => _chased = true;
    public bool Chased => _music.Director.Chased;

    /// <summary>The next song for a chase.</summary>
    private SongEntry? ChaseSong() => CueSong("chase");

    /// <summary>
    /// The next song the catalog offers for a gesture: a ready one drawn from the tag's pool,
    /// starting downloads for the rest. null while nothing is ready; the caller decides what
    /// silence means.
    /// </summary>
    private SongEntry? CueSong(string tag)
    {
        var options = Shelf.Entries.Where(e => e.Pool.Contains(tag) && !_settings.IsBanned(e.Id)
                        && (!e.Homed || _owned.Contains(e.Id)) && Request(e)).ToList();
        // The draw seed holds the fight draw count, which only PickCombat advances, so repeated
        // cues between fights draw the same index; the modulo keeps it in range.
        return options.Count == 0
            ? null
            : options[(int)(SkyMixer.U($"{tag}:{_fightDraws}") * options.Count) % options.Count];
    }

    /// <summary>The most recent <c>Cue</c>, for tests.</summary>
    public (string Name, int Strength)? LastCue { get; private set; }

    /// <summary>
    /// A named gesture from the simulation. A fight cue fetches its songs and promises one to
    /// the combat picker for ten minutes; any other cue plays a ready song once, or owes it
    /// until the file lands.
    /// </summary>
    public void Cue(string? name, int strength)
    {
        if (name is null) return;
        LastCue = (name, strength);
        // Whether a file is ready does not matter here; only tag, bans and ownership.
        var tuned = Shelf.Entries.Where(e => e.Pool.Contains(name) && !_settings.IsBanned(e.Id)
                                             && (!e.Homed || _owned.Contains(e.Id))).ToList();
        if (tuned.Count == 0)
        {
            // A gesture nobody has a song for is left to the score.
            return;
        }
        if (MusicCues.IsFight(name))
        {
            foreach (var e in tuned) Request(e);
            _cueFight = (name, _clock + 600); // the promise stands for ten minutes
            // Reach the fight itself, not just the cache, unless its song already answers the cue.
            if (_music.Director.Mood == MusicMood.Fight)
            {
                // The playing fight song already carries the cued tag, so it keeps playing.
                if (_music.CombatSongPlaying is { } cur
                    && Shelf.Find(cur) is { } playing && playing.Pool.Contains(name))
                    return;
                _music.RePickCombat();
            }
        }
        else if (CueSong(name) is { } song)
            _music.PlayOnce(song.Id, () => SongSound(song), song.HoldsInFight);
        else if (CanPlay(tuned[0])) // queued for when the file lands
            _owed.Add((tuned[0].Id, _clock));
    }

    /// <summary>The current mood, for tests; the audible signal is the music itself.</summary>
    public MusicMood MusicMood => _music.Director.Mood;

    /// <summary>
    /// The region picks the playlist's order from its theme and system.
    /// </summary>
    public void SetRegionTheme(string theme, uint systemId) =>
        _music.Playlist.Chooser = RegionMusic.Chooser(theme, systemId,
            i => i >= 0 && i < _music.Playlist.Tracks.Count ? _music.Playlist.Tracks[i] : "");

    /// <summary>Album and title for the overlay, or null when the player hid it (the settings' Show the player)
    /// or the shown track isn't on the shelf.</summary>
    public (string Album, string Title)? NowPlaying
    {
        get
        {
            if (!_settings.ShowPlayer || ShownId is not { } id || Shelf.Find(id) is not { } e) return null;
            return (e.Album, e.Title);
        }
    }

    /// <summary>Whether the shown track is kept in the player's rotation.</summary>
    public bool NowPlayingKept => ShownId is { } id && _settings.IsKept(id);

    /// <summary>What is playing: the one-off song, else the playlist's shown track.</summary>
    private string? ShownId
    {
        get
        {
            // A one-off song outranks the playlist; an out-of-range shown index gives null.
            if (_music.Once.Song is not { } once)
            {
                var p = _music.Playlist;
                if (p.ShownTrack < 0 || p.ShownTrack >= p.Tracks.Count) return null;
                once = p.Tracks[p.ShownTrack];
            }
            return once;
        }
    }

    private Sound? SongSound(SongEntry song)
    {
        // A cached null is retried once a file for the song exists.
        if (!_songSounds.TryGetValue(song.Id, out var s) || (s is null && FileOf(song) is not null))
            _songSounds[song.Id] = s = Load(FileOf(song));
        return s;
    }

    /// <summary>Where the bytes are: beside the binary, or downloaded this session.</summary>
    internal string? FileOf(SongEntry song) => song.Path ?? _fetched.GetValueOrDefault(song.Id);

    /// <summary>Playable now, or worth a download attempt for anyone who fetches catalog music.</summary>
    internal bool CanPlay(SongEntry song) => FileOf(song) is not null || (_fetch is not null && song.Group == "music");

    /// <summary>
    /// Asks for the song's file when the client has a fetcher for that group and there is
    /// no retry backoff against it; false until the file lands.
    /// </summary>
    /// <param name="song">The entry to request.</param>
    /// <returns>True when a file is already on disk; otherwise false until a download succeeds.</returns>
    private bool Request(SongEntry song)
    {
        if (FileOf(song) is not null) return true;
        // Also false when a download has just started or is already running.
        if (_fetch is null || song.Group != "music" || _fetching.ContainsKey(song.Id)) return false;
        // A failed song is asked for again only 30 s after it failed.
        if (_failedAt.TryGetValue(song.Id, out var at) && _clock - at < AudioDirector.RetryFetchSeconds) return false;
        try { _fetching[song.Id] = _fetch(song.RelativeFile); }
        catch (Exception e) when (e is IOException or HttpRequestException or InvalidOperationException)
        { _failedAt[song.Id] = _clock; }
        return false;
    }

    public const double RetryFetchSeconds = 30;
    public const double OwedAfterSeconds = 60;

    /// <summary>Which kind of fight the player is in, for choosing tagged fight songs.</summary>
    public string? FoeTag { get; set; }

    /// <summary>One fight song that played under a fight since last asked.</summary>
    public string? TakeFightSongHeard() => _heardInFight.TryDequeue(out var id) ? id : null;

    /// <summary>The fight song playing right now, if any.</summary>
    public string? FightSongPlaying => _music.CombatSongPlaying;

    /// <summary>
    /// Turns finished downloads into playable songs: owed one-offs, rotation additions and
    /// previews waiting on their file, and reports fight songs heard. A failed download is
    /// forgotten; the song tries again after the retry window.
    /// </summary>
    private void PumpSongs(in AudioFrame f)
    {
        // Materialised first, since finished downloads are removed while iterating.
        foreach (var id in _fetching.Keys.ToList())
        {
            var task = _fetching[id];
            if (!task.IsCompleted) continue;
            _fetching.Remove(id);
            if (task.IsCompletedSuccessfully && task.Result is { } path) _fetched[id] = path;
            else
            // Observing a faulted task's exception marks it handled.
            { _ = task.Exception; _failedAt[id] = _clock; }
        }
        // Walked backwards so RemoveAt does not skip the next entry.
        for (var i = _owed.Count - 1; i >= 0; i--)
        {
            var (id, since) = _owed[i];
            // Dropped when gone from the shelf or banned, or when it has no file, is not
            // downloading and failed before.
            if (Shelf.Find(id) is not { } song || _settings.IsBanned(id)) _owed.RemoveAt(i);
            else if (FileOf(song) is null) { if (!_fetching.ContainsKey(id) && _failedAt.ContainsKey(id)) _owed.RemoveAt(i); }
            else if (_clock - since <= AudioDirector.OwedAfterSeconds || (!f.Docked && _music.Director.Mood == MusicMood.Ambient))
            // A song that arrived late waits for calm flight.
            {
                _owed.RemoveAt(i);
                _music.PlayOnce(song.Id, () => SongSound(song), song.HoldsInFight);
            }
        }
        foreach (var id in _wantRotation.ToList())
        {
            if (Shelf.Find(id) is not { } song || FileOf(song) is null) continue;
            _wantRotation.Remove(id);
            _music.AddTrack(song.Id, () => SongSound(song));
            _songsOff.Remove(song.Id);
            // Applied again so the song, now off the switched-off set, is no longer skipped.
            Apply();
        }
        // A preview downloading in Settings plays when it lands.
        foreach (var id in _wantPreview.ToList())
        {
            if (Shelf.Find(id) is not { } song || FileOf(song) is not { } path) continue;
            _wantPreview.Remove(id);
            _music.Preview(song.Id, () => SongSound(song));
        }
        // A fight song the player does not own yet, heard under a fight.
        while (_music.TakeCombatHeard() is { } heard)
            if (Shelf.Find(heard) is { Pool.Count: > 0 } h && !h.Homed && !_owned.Contains(heard)) _heardInFight.Enqueue(heard);
        // Banned while it was playing: change tracks on the spot.
        if (_music.CombatSongPlaying is { } playing && _settings.IsBanned(playing)) _music.RePickCombat();
    }

    /// <summary>Fetches every song that can score any fight, in the background.</summary>
    private void PrefetchFightSongs()
    {
        foreach (var e in Shelf.Entries)
            if (e.Pool.Contains("any") && (!e.Homed || _owned.Contains(e.Id)) && !_settings.IsBanned(e.Id))
                Request(e);
    }

    /// <summary>
    /// The combat song's pick order: a preferred song the moment it is cached; then a
    /// promised cue's song; then a draw from the ready pool, avoiding the last two fights'
    /// songs and favouring tagged songs two draws in three.
    /// </summary>
    private MusicPlayer.CombatSong? PickCombat()
    {
        // Each queued song is looked at once per pick, so the uncached ones put back cannot loop
        // forever and keep their order.
        for (var n = _preferred.Count; n > 0; n--)
        {
            var id = _preferred.Dequeue();
            if (Shelf.Find(id) is not { } wanted || _settings.IsBanned(id)) continue; // banned while queued
            if (!Request(wanted)) { _preferred.Enqueue(id); continue; } // not cached yet: keep the place
            // The promised cue is answered if this song carries its tag.
            if (_cueFight.Tag is { } c && wanted.Pool.Contains(c)) _cueFight = default;
            return new MusicPlayer.CombatSong(wanted.Id, () => SongSound(wanted));
        }
        // A fight named itself: the tagged song now; an overdue promise lapses to the draw below.
        if (_cueFight.Tag is { } cued)
        {
            // A promise older than its 600 s lapses to the draw below.
            if (_clock > _cueFight.At) _cueFight = default;
            else if (CueSong(cued) is { } tagged)
            {
                _cueFight = default;
                _recentFights.Add(tagged.Id);
                while (_recentFights.Count > 2) _recentFights.RemoveAt(0);
                return new MusicPlayer.CombatSong(tagged.Id, () => SongSound(tagged));
            }
        }
        var tag = FoeTag;
        var cached = (Shelf.Entries
            .Where(e => e.Pool.Count > 0 && !_settings.IsBanned(e.Id)
                        && (e.Pool.Contains("any") || (tag is not null && e.Pool.Contains(tag)))
                        && (!e.Homed || _owned.Contains(e.Id)))
            .Where(Request)).ToList();
        if (cached.Count == 0) return null;
        // Any song the last two fights played sits this one out if anything else is ready.
        var options = cached.Where(e => !_recentFights.Contains(e.Id)).ToList();
        // When every ready song played in the last two fights, the repeat is allowed.
        if (options.Count == 0) options = cached;
        // Tagged songs draw two turns in three; songs for any fight are the fallback.
        var general = options.Where(e => !e.Pool.Contains("any")).ToList();
        // Draws 0 and 1 use tagged songs, draw 2 all options, draw 3 tagged again, while any
        // tagged one is ready.
        var pool = general.Count > 0 && _fightDraws % 3 != 2 ? general : options;
        // The count advances only here, on a pool draw.
        var chosen = pool[(int)(SkyMixer.U($"fight:{tag}:{_fightDraws++}") * pool.Count) % pool.Count];
        _recentFights.Add(chosen.Id);
        while (_recentFights.Count > 2) _recentFights.RemoveAt(0);
        return new MusicPlayer.CombatSong(chosen.Id, () => SongSound(chosen));
    }

    /// <summary>
    /// The catalog's ids against the player's owned ones: every track but the ship rewards
    /// defaults off, and owned ones in rotation are turned on or fetched.
    /// </summary>
    public void SetCollection(IEnumerable<SongOwned> owned)
    {
        // Every non-background song starts off; owned ones in rotation are turned back on below.
        _songsOff.Clear();
        foreach (var e in Shelf.Entries)
            if (e.Kind != SongKind.Background) _songsOff.Add(e.Id);
        _owned.Clear();
        foreach (var o in owned)
        {
            _owned.Add(o.SongId);
            if (!o.InRotation) continue;
            // Fight songs stay out of the ambient rotation; the rest are added now or once fetched.
            if (Shelf.Find(o.SongId) is not { } song || song.IsFightSong) continue;
            if (Request(song)) { _music.AddTrack(song.Id, () => SongSound(song)); _songsOff.Remove(song.Id); }
            else if (CanPlay(song)) _wantRotation.Add(song.Id);
        }
        Apply();
        // Ownership is known only now, so homed fight songs become fetchable here.
        PrefetchFightSongs(); // songs not fetchable until now
    }

    /// <summary>
    /// A song the player just received: a fight song leads the next fight, anything else
    /// plays now if it is cached, else as soon as it is.
    /// </summary>
    public void PlayArrival(string id)
    {
        if (_settings.IsBanned(id) || Shelf.Find(id) is not { } song) return;
        _owned.Add(id);
        if (song.IsFightSong)
        {
            if (song.Pool.Count > 0 && !song.Homed) return;
            // Queued even when not cached; PickCombat takes it once Request reports the file.
            _preferred.Enqueue(id); Request(song); // already cached: PickCombat rotates it in at once
            if (_music.Director.Mood == MusicMood.Fight) _music.RePickCombat();
        }
        else if (Request(song))
            _music.PlayOnce(song.Id, () => SongSound(song), song.HoldsInFight);
        else if (CanPlay(song)) _owed.Add((id, _clock)); // fetchable: the tune lands when the file does
    }

    /// <summary>
    /// The Collection's preview button: the song plays now. The rotation is untouched.
    /// </summary>
    public void PreviewSong(string id)
    {
        if (Shelf.Find(id) is not { } song) return;
        if (Request(song))
            _music.Preview(song.Id, () => SongSound(song));
        else if (CanPlay(song))
            _wantPreview.Add(id); // plays when the file lands (PumpSongs)
    }

    /// <summary>A song that came to its end, skipping banned ones.</summary>
    public string? TakeEndedSong()
    {
        // Banned songs that ended are taken and dropped.
        while (_music.TakeEnded() is { } id)
            if (!_settings.IsBanned(id)) return id;
        return null;
    }

    /// <summary>The record player's back button: turn to the previous ambient song.</summary>
    public void PreviousTrack() => _music.Previous();

    /// <summary>Forward to the next song.</summary>
    public void NextTrack() => _music.Next();

    /// <summary>Bans the shown song, saved at once, and skips it.</summary>
    public SongBans.Ban? BanShownTrack(string pilot, DateTime nowUtc)
    {
        if (ShownId is not { } id) return null;
        // Through the Settings setter, so it is clamped and applied, which makes the player skip
        // the song.
        Settings = _settings.WithBan(id);
        SaveSettings();
        _music.Next();
        return BanOf(id, pilot, nowUtc);
    }

    /// <summary>
    /// Keeps the shown song in the player's rotation, saved at once; the record carries the
    /// keep verdict.
    /// </summary>
    public SongBans.Ban? KeepShownTrack(string pilot, DateTime nowUtc)
    {
        if (ShownId is not { } id || _settings.IsKept(id)) return null;
        Settings = _settings.WithKeep(id);
        SaveSettings();
        var ban = BanOf(id, pilot, nowUtc);
        return ban is null ? null : ban with { Verdict = SongVerdict.Keep };
    }

    /// <summary>The submitted record for a shelf entry, by any of the names it can go by.</summary>
    public SongBans.Ban? BanOf(string track, string pilot, DateTime nowUtc)
    {
        // Any name the track goes by resolves to the shelf's canonical id first.
        if (Shelf.Find(Shelf.Canon(track)) is not { } s) return null; // only on-shelf tracks qualify
        return new SongBans.Ban(s.Id, s.Title, s.Album, s.RelativeFile, s.Source, pilot, nowUtc, SongVerdict.Ban);
    }

    public void Update(double dt, in AudioFrame f)
    {
        _clock += Math.Max(0, dt);
        PumpSongs(f);
        PumpSfx();
        _music.Update(dt, _firing, _hit, f.Docked, _chased);
        // Cleared after the music consumed them, so each report counts for one frame.
        _firing = _hit = _chased = false;
        // The start of a chase plays the shelf's chase pick, at most once every few minutes.
        bool chasedNow = _music.Director.Chased;
        // Only at the start of a chase, with no one-off song playing, and at least 240 s after the
        // last chase song.
        if (chasedNow && !_wasChased && _music.Once.Song is null
            && _clock - _lastChaseSong >= AudioDirector.ChaseSongEverySeconds
            && ChaseSong() is { } chase)
        {
            _music.PlayOnce(chase.Id, () => SongSound(chase), false);
            _lastChaseSong = _clock;
        }
        _wasChased = chasedNow;

        var flying = f.Flying && !f.Docked;
        // Full thrust aims at 1, braking at 0.55, coasting or not flying at 0.
        var targetThrottle = !flying ? 0.0 : f.Thrust ? 1.0 : (f.Brake ? 0.55 : 0.0);
        // Rises at 4 per second, falls at 1.8: from rest to full thrust in 0.25 s.
        _throttle = Approach(_throttle, targetThrottle, dt * (targetThrottle > _throttle ? 4 : 1.8));
        _idle = Approach(_idle, flying ? 1 : 0, dt * 1.5);

        // At effects 1, idle alone gives 0.07 and full throttle adds 0.36, 0.43 at most.
        _engine.Gain = (float)((_idle * 0.07 + _throttle * 0.36) * _settings.Effects);
        // Pitch runs from 0.82 to 1.18 with throttle and speed.
        _engine.Pitch = (float)(0.82 + 0.28 * _throttle + 0.08 * Math.Clamp(f.SpeedFraction, 0, 1));
        UpdateEngine(f.Engine);
        UpdateBed(dt, f.Docked ? f.Bed : null);

        _mining = Approach(_mining, flying && f.Mining ? 1 : 0, dt * (f.Mining ? 8 : 4));
        _miningHum.Gain = 0.45f * (float)_mining * _settings.Effects;

        // The first frame only records a baseline, so starting docked, targeted or in a system
        // plays no transition sound.
        if (_started)
        {
            if (f.Docked && !_wasDocked) Play("dock_clamp", 0.9f);
            else if (!f.Docked && _wasDocked) Play("undock_release", 0.8f);
            if (f.Target != 0 && f.Target != _lastTarget) Play(Sfx.TargetLock, 0.7f);
            // Plays only when both sectors are known and differ; an empty sector keeps the last
            // known one.
            if (f.Sector.Length > 0 && _lastSector.Length > 0 && f.Sector != _lastSector) Play("jump", 0.9f);
        }
        _started = true;
        _wasDocked = f.Docked;
        _lastTarget = f.Target;
        if (f.Sector.Length > 0) _lastSector = f.Sector;

        // A pickup each time scrap lands in the hold.
        if (flying && !f.Docked && f.Scrap > _lastScrap + 0.005)
            Play(Sfx.Pickup, 0.6f);
        _lastScrap = f.Scrap;

        _chipIn = Math.Max(_chipIn - dt, 0);
        _steamIn = Math.Max(_steamIn - dt, 0);

        // Pulsar ticks speed up as the beam closes in.
        _tickIn -= dt;
        if (flying && !f.Docked && f.BeamEta <= 8 && _tickIn <= 0)
        {
            var urgency = 1 - f.BeamEta / 8.0; // 0 at the edge, 1 when the beam arrives
            Play(Sfx.PulsarTick, 0.45f, (float)(1 + 0.4 * urgency));
            // Ticks every 0.1 + 0.12 × ETA seconds: 1.06 s at 8, 0.1 s at arrival.
            _tickIn = 0.1 + 0.12 * f.BeamEta;
        }

        // The hazard warning tone: heard when the level rises, repeated as a reminder from danger up.
        _hazardIn -= dt;
        if (flying && !f.Docked && f.Hazard > 0)
        {
            // A rise plays at once; from level 2 up the tone repeats, every 3 s, or every 1.2 s at
            // level 3.
            if (f.Hazard > _lastHazard || (f.Hazard >= 2 && _hazardIn <= 0))
            {
                Play(f.Hazard >= 3 ? Sfx.HazardLethal : f.Hazard == 2 ? Sfx.HazardDanger : Sfx.HazardCaution, 0.7f);
                _hazardIn = f.Hazard >= 3 ? 1.2 : 3.0;
            }
        }
        // Reset when not flying, so coming back into a hazard counts as a rise.
        _lastHazard = f.Flying ? f.Hazard : 0;

        _alarmIn -= dt;
        if (f.Flying && f.HullFraction < AudioDirector.AlarmBelow)
        {
            if (_alarmIn <= 0)
            {
                Play(Sfx.HullAlarm, 0.6f);
                _alarmIn = AlarmEverySeconds;
            }
        }
        else
        {
            // Reset so the alarm sounds at once the next time the hull drops below the threshold.
            _alarmIn = 0;
        }
    }

    /// <summary>
    /// Steps toward the target and never overshoots it.
    /// </summary>
    private static double Approach(double value, double target, double step) =>
        value < target ? Math.Min(target, value + step) : Math.Max(target, value - step);

    public void Dispose() => _mixer.Dispose();
}
