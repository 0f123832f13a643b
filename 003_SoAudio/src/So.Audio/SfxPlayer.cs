using System;

namespace So.Audio;

/// <summary>
/// The effects bus: a fixed pool of <see cref="Track"/>s that short sounds
/// borrow. A sound takes a free voice; when every voice is busy it takes the
/// one of lowest priority (the nearest to its end among equals), unless all
/// of them outrank it, in which case it is dropped.
/// </summary>
public sealed class SfxPlayer
{
    private readonly Track[] _voices;
    private readonly int[] _priority;

    public SfxPlayer(AudioMixer mixer, int voices)
    {
        _voices = new Track[voices];
        _priority = new int[voices];
        for (var i = 0; i < voices; i++)
            _voices[i] = mixer.CreateTrack();
    }

    /// <summary>Effects level (0..1), applied to each sound as it starts.</summary>
    public float Volume { get; set; } = 1f;

    /// <summary>
    /// Play <paramref name="sound"/> once at <paramref name="gain"/> and
    /// <paramref name="pitch"/>, placed by <paramref name="place"/> (null:
    /// both sides at full). Returns whether a voice took it.
    /// </summary>
    public bool Play(Sound sound, float gain, (float Left, float Right)? place, float pitch, int priority)
    {
        var (left, right) = place ?? (1f, 1f);
        if (left <= 0 && right <= 0)
            return false; // out of earshot
        int voice = -1;
        double best = double.MaxValue;
        for (var i = 0; i < _voices.Length; i++)
        {
            if (!_voices[i].Playing) { voice = i; break; }
            if (_priority[i] > priority) continue;
            double rank = _priority[i] * 1e6 + (_voices[i].RemainingSeconds ?? 1e5);
            if (rank < best) { best = rank; voice = i; }
        }
        if (voice < 0)
            return false;
        Track track = _voices[voice];
        _priority[voice] = priority;
        track.Gain = Math.Max(0, gain) * Volume;
        track.Pitch = pitch;
        track.SetStereo(left, right);
        track.Play(sound);
        return true;
    }
}
