using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SDL;
using static SDL.SDL3;
using static SDL.SDL3_mixer;

namespace So.Audio;

/// <summary>
/// The node's sound manager: owns the SDL_mixer mixer and creates the
/// two kinds of voice — <see cref="PlayOneShot"/> for UI cues and
/// <see cref="Track"/>s for everything else.
/// </summary>
/// <remarks>
/// Two construction modes. In the desktop game the mixer drives a default
/// audio output device and renders itself on the device's own thread, so
/// there is no per-frame pump. For headless exports there is no device:
/// the mixer is created without one (<see cref="CreateOffline"/>) and the
/// capture loop drains it explicitly with <see cref="Generate"/>.
/// </remarks>
public sealed class AudioMixer : IDisposable
{
    // Everything the node plays and captures is this one format.
    public const int SampleRate = 48000;
    public const int Channels = 2;

    /// <summary>
    /// SDL and SDL_mixer are initialised once per process and shared by every mixer. The lock stops
    /// two mixers created on different threads from initialising twice.
    /// </summary>
    private static readonly Lock InitLock = new();
    private static bool _initialised;

    private readonly unsafe MIX_Mixer* _mixer;
    /// <summary>
    /// Native handles are stored as nint because pointer types cannot be generic arguments. Dispose
    /// frees everything held in these lists.
    /// </summary>
    private readonly List<nint> _audio = [];
    private readonly List<nint> _tracks = [];

    private unsafe AudioMixer(MIX_Mixer* mixer) => _mixer = mixer;

    private static SDL_AudioSpec Spec() =>
        new() { format = SDL_AudioFormat.SDL_AUDIO_F32LE, channels = Channels, freq = SampleRate };

    private static void Init()
    {
        using Lock.Scope scope = InitLock.EnterScope();
        if (_initialised)
            return;
        if (!SDL_Init(SDL_InitFlags.SDL_INIT_AUDIO) || !MIX_Init())
            throw new InvalidOperationException(SDL_GetError());
        _initialised = true;
    }

    /// <summary>
    /// Offline mixer for headless captures. The caller must drain it with
    /// <see cref="Generate"/>.
    /// </summary>
    public static unsafe AudioMixer CreateOffline()
    {
        Init();
        SDL_AudioSpec spec = Spec();
        MIX_Mixer* mixer = MIX_CreateMixer(&spec);
        if (mixer == null)
            throw new InvalidOperationException(SDL_GetError());
        return new AudioMixer(mixer);
    }

    /// <summary>
    /// Device-backed mixer for the playable game: SDL opens (and owns)
    /// the default audio output device and renders on its own thread.
    /// Returns null when no audio hardware is available — the node then
    /// simply runs silently rather than failing.
    /// </summary>
    public static unsafe AudioMixer CreateDevice()
    {
        Init();
        SDL_AudioSpec spec = Spec();
        MIX_Mixer* mixer = MIX_CreateMixerDevice(SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, &spec);
        return mixer == null ? null : new AudioMixer(mixer);
    }

    /// <summary>
    /// Wrap already-synthesised interleaved stereo floats as a sound.
    /// Copies into SDL's own audio buffer, so the input array is not
    /// retained.
    /// </summary>
    public unsafe Sound Load(float[] interleavedStereo)
    {
        SDL_AudioSpec spec = Spec();
        MIX_Audio* audio;
        fixed (float* pcm = interleavedStereo)
            audio = MIX_LoadRawAudio(_mixer, (nint) pcm,
                (nuint) (interleavedStereo.Length * sizeof(float)), &spec);
        if (audio == null)
            throw new InvalidOperationException(SDL_GetError());
        _audio.Add((nint) audio);
        return new Sound(audio);
    }

    /// <summary>
    /// Decode an audio asset file; null when the file is missing or
    /// cannot be decoded.
    /// </summary>
    public unsafe Sound LoadFile(string path, bool predecode = false)
    {
        // Checked first so that a missing asset returns null, the same as a decode failure.
        if (!File.Exists(path))
            return null;
        MIX_Audio* audio = MIX_LoadAudio(_mixer, (Utf8String) path, predecode);
        if (audio == null)
            return null;
        _audio.Add((nint) audio);
        return new Sound(audio);
    }

    /// <summary>
    /// Master output gain (0..1).
    /// </summary>
    public unsafe float MasterGain
    {
        // Out-of-range values are clamped rather than rejected.
        set => MIX_SetMixerGain(_mixer, Math.Clamp(value, 0f, 1f));
    }

    /// <summary>
    /// A new playback voice, freed when the mixer is disposed.
    /// </summary>
    public unsafe Track CreateTrack()
    {
        MIX_Track* track = MIX_CreateTrack(_mixer);
        if (track == null)
            throw new InvalidOperationException(SDL_GetError());
        _tracks.Add((nint) track);
        return new Track(track);
    }

    /// <summary>
    /// Fire-and-forget playback for UI cues.
    /// </summary>
    public unsafe void PlayOneShot(Sound sound) => MIX_PlayAudio(_mixer, sound.Handle);

    /// <summary>
    /// Render the next chunk of the mix into <paramref name="buffer"/>
    /// (interleaved stereo floats) — the offline drain. The return value
    /// is the number of floats written.
    /// </summary>
    public unsafe int Generate(Span<float> buffer)
    {
        fixed (float* pcm = &buffer.GetPinnableReference())
        {
            // Both the request and the result are byte counts. Dividing by sizeof(float) turns
            // 4096 bytes back into 1024 floats, which is 512 frames. A negative count means SDL
            // failed.
            int bytesWritten = MIX_Generate(_mixer, (nint) pcm, buffer.Length * sizeof(float));
            if (bytesWritten < 0)
                throw new InvalidOperationException(SDL_GetError());
            return bytesWritten / sizeof(float);
        }
    }

    public unsafe void Dispose()
    {
        // Tracks are destroyed first since they may still be bound to loaded audio. The mixer goes
        // last because every track and audio was created from it. The process-wide initialisation
        // stays in place for other mixers.
        foreach (nint t in _tracks)
            MIX_DestroyTrack((MIX_Track*) t);
        foreach (nint a in _audio)
            MIX_DestroyAudio((MIX_Audio*) a);
        MIX_DestroyMixer(_mixer);
    }
}
