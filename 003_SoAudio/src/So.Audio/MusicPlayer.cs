using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Audio;

/// <summary>What the music is about: calm flight, a fight, or being in port.</summary>
public enum MusicMood
{
    Ambient,
    Fight,
    Docked,
}

/// <summary>
/// Reads the mood off what each frame reports: a shot or a hit starts a fight that lasts until
/// <see cref="FightHoldSeconds"/> pass without either; a dock is the port; a reported chase is
/// remembered for <see cref="ChaseHoldSeconds"/>.
/// </summary>
public sealed class MusicDirector
{
    public const double FightHoldSeconds = 10;
    public const double ChaseHoldSeconds = 6;

    private double _sinceFight = double.PositiveInfinity;
    private double _sinceChase = double.PositiveInfinity;

    public MusicMood Mood { get; private set; }

    /// <summary>Whether something has been chasing the ship lately.</summary>
    public bool Chased => _sinceChase < ChaseHoldSeconds;

    public void Update(double dt, bool firing, bool hit, bool docked, bool chased)
    {
        _sinceFight = firing || hit ? 0 : _sinceFight + Math.Max(0, dt);
        _sinceChase = chased ? 0 : _sinceChase + Math.Max(0, dt);
        Mood = docked ? MusicMood.Docked : _sinceFight < FightHoldSeconds ? MusicMood.Fight : MusicMood.Ambient;
    }
}

/// <summary>
/// The ambient rotation: the tracks by id, the one shown in the player, and the order they come
/// in. Skipped tracks and tracks that would not load sit out.
/// </summary>
public sealed class Playlist
{
    private const int HistoryLength = 50;

    private readonly List<string> _tracks = [];
    private readonly HashSet<string> _skipped = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _broken = new(StringComparer.Ordinal);
    private readonly List<int> _history = [];

    public IReadOnlyList<string> Tracks => _tracks;

    /// <summary>Index into <see cref="Tracks"/> of the track shown (playing, or next to resume); -1 for none.</summary>
    public int ShownTrack { get; private set; } = -1;

    /// <summary>
    /// Picks the next track from the indices that may play and the one just shown (-1: none);
    /// -1 for none. Without one, the rotation goes in order.
    /// </summary>
    public Func<IReadOnlyList<int>, int, int>? Chooser { get; set; }

    internal void Add(string id)
    {
        _broken.Remove(id);
        if (!_tracks.Contains(id)) _tracks.Add(id);
    }

    internal void Skip(IEnumerable<string> ids)
    {
        _skipped.Clear();
        _skipped.UnionWith(ids);
    }

    internal void Broken(string id) => _broken.Add(id);

    /// <summary>Moves to the next track and returns its index, -1 when none may play.</summary>
    internal int Advance()
    {
        var ticked = Enumerable.Range(0, _tracks.Count)
            .Where(i => !_skipped.Contains(_tracks[i]) && !_broken.Contains(_tracks[i])).ToList();
        int next = ticked.Count == 0 ? -1
            : Chooser?.Invoke(ticked, ShownTrack) ?? ticked.FirstOrDefault(i => i > ShownTrack, ticked[0]);
        if (next >= _tracks.Count) next = -1;
        if (ShownTrack >= 0)
        {
            _history.Add(ShownTrack);
            if (_history.Count > HistoryLength) _history.RemoveAt(0);
        }
        return ShownTrack = next;
    }

    /// <summary>Moves back to the track shown before this one, if any.</summary>
    internal int Back()
    {
        if (_history.Count == 0) return ShownTrack;
        ShownTrack = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        return ShownTrack;
    }
}

/// <summary>
/// The music bus. The <see cref="Director"/>'s mood picks what plays: a fight song (the
/// <see cref="CombatPicker"/>'s, else the fixed combat music), the port music, or the ambient
/// <see cref="Playlist"/>; a preview and a one-off song (<see cref="PlayOnce"/>) go first.
/// Two tracks take turns so each change fades.
/// </summary>
public sealed class MusicPlayer
{
    /// <summary>A fight song: its id and how to load it.</summary>
    public sealed record CombatSong(string Id, Func<Sound?> Load);

    private enum Slot { None, Ambient, Once, Preview, Combat, Dock }

    public const long FadeMs = 1500;

    /// <summary>The ambient level in port when there is no port music.</summary>
    public const float DockedAmbientLevel = 0.5f;

    private readonly Track[] _tracks;
    private int _on;
    private Slot _slot;
    private string? _song;
    private readonly Sound? _combat;
    private readonly Sound? _dock;
    private readonly Dictionary<string, Func<Sound?>> _loaders = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Sound> _loaded = new(StringComparer.Ordinal);
    private readonly Queue<string> _ended = new();
    private readonly Queue<string> _heard = new();
    private (string Id, Func<Sound?> Load)? _preview;
    private Func<Sound?>? _onceLoad;
    private float _volume = 1f;

    public MusicPlayer(AudioMixer mixer, IReadOnlyList<(string Id, Func<Sound?> Load)> ambient, Sound? combat, Sound? dock)
    {
        _tracks = [mixer.CreateTrack(), mixer.CreateTrack()];
        foreach (var (id, load) in ambient) AddTrack(id, load);
        _combat = combat;
        _dock = dock;
    }

    public MusicDirector Director { get; } = new();

    public Playlist Playlist { get; } = new();

    /// <summary>Chooses the song for each fight; null or a song that will not load falls back to the combat music.</summary>
    public Func<CombatSong?>? CombatPicker { get; set; }

    /// <summary>The one-off song playing or waiting, and whether it plays on through a fight.</summary>
    public (string? Song, bool HoldsInFight) Once { get; private set; }

    /// <summary>The picked fight song playing now, if any.</summary>
    public string? CombatSongPlaying => _slot == Slot.Combat ? _song : null;

    /// <summary>Music level (0..1).</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            _tracks[_on].Gain = Level;
        }
    }

    private float Level => _volume * (_slot == Slot.Ambient && Director.Mood == MusicMood.Docked ? DockedAmbientLevel : 1f);

    /// <summary>Leaves these ids out of the rotation (replacing the last list).</summary>
    public void Skip(IEnumerable<string> ids)
    {
        Playlist.Skip(ids);
        Wake();
    }

    public void AddTrack(string id, Func<Sound?> load)
    {
        _loaders[id] = load;
        _loaded.Remove(id);
        Playlist.Add(id);
        Wake();
    }

    /// <summary>Plays a song once, ahead of the rotation; a fight cuts it off unless it holds.</summary>
    public void PlayOnce(string id, Func<Sound?> load, bool holdsInFight)
    {
        Once = (id, holdsInFight);
        _onceLoad = load;
        if (Wanted() == Slot.Once) Start(Slot.Once);
    }

    /// <summary>Plays a song now, ahead of everything, leaving the rotation as it was.</summary>
    public void Preview(string id, Func<Sound?> load)
    {
        _preview = (id, load);
        Start(Slot.Preview);
    }

    /// <summary>Asks the picker again, mid-fight.</summary>
    public void RePickCombat()
    {
        if (_slot == Slot.Combat) Start(Slot.Combat);
    }

    public void Next() => Turn(Playlist.Advance);

    public void Previous() => Turn(Playlist.Back);

    /// <summary>A song that played to its end, oldest first; null when none.</summary>
    public string? TakeEnded() => _ended.TryDequeue(out var id) ? id : null;

    /// <summary>A fight song that started under a fight, oldest first; null when none.</summary>
    public string? TakeCombatHeard() => _heard.TryDequeue(out var id) ? id : null;

    public void Update(double dt, bool firing, bool hit, bool docked, bool chased)
    {
        Director.Update(dt, firing, hit, docked, chased);
        bool ended = _song is not null && _slot is Slot.Ambient or Slot.Once or Slot.Preview && !_tracks[_on].Playing;
        if (ended)
        {
            if (_slot == Slot.Preview) _preview = null;
            else _ended.Enqueue(_song!);
            if (_slot == Slot.Once) Once = default;
        }
        var want = Wanted();
        if (want != _slot || ended) Start(want);
        else _tracks[_on].Gain = Level;
    }

    private Slot Wanted()
    {
        if (_preview is not null) return Slot.Preview;
        if (Once.Song is not null && (Director.Mood != MusicMood.Fight || Once.HoldsInFight)) return Slot.Once;
        return Director.Mood switch
        {
            MusicMood.Fight => Slot.Combat,
            MusicMood.Docked when _dock is not null => Slot.Dock,
            _ => Slot.Ambient,
        };
    }

    private void Turn(Func<int> move)
    {
        _preview = null;
        Once = default;
        move();
        if (Wanted() == Slot.Ambient) Start(Slot.Ambient, advance: false);
    }

    /// <summary>An idle rotation tries again when what may play changes.</summary>
    private void Wake()
    {
        if (_slot == Slot.Ambient && _song is null) Start(Slot.Ambient);
    }

    private void Start(Slot slot, bool advance = true)
    {
        Sound? sound = null;
        string? song = null;
        int loops = 0;
        switch (slot)
        {
            case Slot.Preview:
                (song, var loadPreview) = _preview!.Value;
                if ((sound = loadPreview()) is null) { _preview = null; Start(Wanted()); return; }
                break;
            case Slot.Once:
                song = Once.Song;
                if ((sound = _onceLoad?.Invoke()) is null) { Once = default; Start(Wanted()); return; }
                break;
            case Slot.Combat:
                if (!Once.HoldsInFight) Once = default;
                loops = -1;
                if (CombatPicker?.Invoke() is { } pick && pick.Load() is { } picked)
                {
                    (song, sound) = (pick.Id, picked);
                    _heard.Enqueue(pick.Id);
                }
                else sound = _combat;
                break;
            case Slot.Dock:
                (sound, loops) = (_dock, -1);
                break;
            case Slot.Ambient:
                (song, sound) = NextAmbient(advance);
                break;
        }
        _tracks[_on].Stop(FadeMs);
        _on ^= 1;
        _slot = slot;
        _song = song;
        if (sound is null) return;
        _tracks[_on].Gain = Level;
        _tracks[_on].Play(sound, loops, FadeMs);
    }

    private (string? Song, Sound? Sound) NextAmbient(bool advance)
    {
        for (var tries = 0; tries <= Playlist.Tracks.Count; tries++)
        {
            int i = advance || Playlist.ShownTrack < 0 ? Playlist.Advance() : Playlist.ShownTrack;
            advance = true;
            if (i < 0) return (null, null);
            var id = Playlist.Tracks[i];
            if (_loaded.TryGetValue(id, out var sound)) return (id, sound);
            if (_loaders.TryGetValue(id, out var load) && load() is { } loaded) return (id, _loaded[id] = loaded);
            Playlist.Broken(id);
        }
        return (null, null);
    }
}
