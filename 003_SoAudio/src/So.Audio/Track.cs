using System;
using SDL;
using static SDL.SDL3;
using static SDL.SDL3_mixer;

namespace So.Audio;

/// <summary>
/// One playback voice: bind a <see cref="Sound"/>, drive gain / pitch /
/// stereo balance, then stop or let it run out.
/// </summary>
public sealed class Track
{
    public unsafe Track(MIX_Track* track) => Handle = track;

    internal unsafe MIX_Track* Handle { get; }

    /// <summary>Linear voice gain.</summary>
    public unsafe float Gain
    {
        set => MIX_SetTrackGain(Handle, value);
    }

    public unsafe bool Playing => MIX_TrackPlaying(Handle);

    /// <summary>Seconds of loaded sound left, or null when unknown.</summary>
    public unsafe double? RemainingSeconds
    {
        get
        {
            long frames = MIX_GetTrackRemaining(Handle);
            // A negative frame count means unknown. Frames go through milliseconds: 24000 frames
            // at 48 kHz is 500 ms, so 0.5 s.
            return frames < 0 ? null : (double) MIX_TrackFramesToMS(Handle, frames) / 1000;
        }
    }

    /// <summary>
    /// Resampling ratio: >1 plays faster (higher pitch), &lt;1 slower.
    /// </summary>
    public unsafe float Pitch
    {
        // A ratio of 0 or below becomes 0.1 instead of reaching SDL.
        set => MIX_SetTrackFrequencyRatio(Handle, Math.Clamp(value, 0.1f, 4f));
    }

    /// <summary>Left/right channel gains (0..1).</summary>
    public unsafe void SetStereo(float left, float right)
    {
        MIX_StereoGains gains = new() { left = left, right = right };
        MIX_SetTrackStereo(Handle, &gains);
    }

    /// <summary>
    /// Bind <paramref name="sound"/> and play it from the start, <paramref name="loops"/>
    /// more times after the first (-1 for ever), fading in over <paramref name="fadeInMs"/>.
    /// </summary>
    public unsafe void Play(Sound sound, int loops = 0, long fadeInMs = 0)
    {
        SDL_PropertiesID options = SDL_CreateProperties();
        SDL_SetNumberProperty(options, MIX_PROP_PLAY_LOOPS_NUMBER, loops);
        // SDL takes fades in sample frames: 250 ms × 48000 / 1000 = 12000. Multiplying before
        // dividing keeps short fades from truncating to zero.
        SDL_SetNumberProperty(options, MIX_PROP_PLAY_FADE_IN_FRAMES_NUMBER, fadeInMs * AudioMixer.SampleRate / 1000);
        MIX_SetTrackAudio(Handle, sound.Handle);
        MIX_PlayTrack(Handle, options);
        // The properties are only needed by the play call, so they are freed once it returns.
        SDL_DestroyProperties(options);
    }

    /// <summary>
    /// Same millisecond-to-frame conversion as the fade-in in Play.
    /// </summary>
    public unsafe void Stop(long fadeOutMs = 0) => MIX_StopTrack(Handle, fadeOutMs * AudioMixer.SampleRate / 1000);
}
