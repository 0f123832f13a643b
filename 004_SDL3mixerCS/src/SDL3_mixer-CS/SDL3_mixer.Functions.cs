using System;
using System.Runtime.InteropServices;

// The SDL3_mixer 3.x functions So.Audio calls, declared the way ppy.SDL3-CS declares SDL3's own
// (DllImport of the native library, cdecl, SDLBool for bool, IntPtr for void *), written by hand
// for this project from SDL_mixer.h; Utf8String overloads stand beside the byte * ones.
namespace SDL
{
    public partial struct MIX_Mixer
    {
    }

    public partial struct MIX_Audio
    {
    }

    public partial struct MIX_Track
    {
    }

    public static unsafe partial class SDL3_mixer
    {
        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_Init();

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern MIX_Mixer* MIX_CreateMixerDevice(SDL_AudioDeviceID devid, [NativeTypeName("const SDL_AudioSpec *")] SDL_AudioSpec* spec);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern MIX_Mixer* MIX_CreateMixer([NativeTypeName("const SDL_AudioSpec *")] SDL_AudioSpec* spec);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern void MIX_DestroyMixer(MIX_Mixer* mixer);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_SetMixerGain(MIX_Mixer* mixer, float gain);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern MIX_Audio* MIX_LoadAudio(MIX_Mixer* mixer, [NativeTypeName("const char *")] byte* path, SDLBool predecode);

        public static MIX_Audio* MIX_LoadAudio(MIX_Mixer* mixer, Utf8String path, SDLBool predecode)
        {
            fixed (byte* __path = path)
                return MIX_LoadAudio(mixer, __path, predecode);
        }

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern MIX_Audio* MIX_LoadRawAudio(MIX_Mixer* mixer, [NativeTypeName("const void *")] IntPtr data, [NativeTypeName("size_t")] nuint datalen, [NativeTypeName("const SDL_AudioSpec *")] SDL_AudioSpec* spec);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern void MIX_DestroyAudio(MIX_Audio* audio);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_PlayAudio(MIX_Mixer* mixer, MIX_Audio* audio);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern MIX_Track* MIX_CreateTrack(MIX_Mixer* mixer);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern void MIX_DestroyTrack(MIX_Track* track);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_SetTrackAudio(MIX_Track* track, MIX_Audio* audio);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_PlayTrack(MIX_Track* track, SDL_PropertiesID options);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_StopTrack(MIX_Track* track, [NativeTypeName("Sint64")] long fade_out_frames);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_TrackPlaying(MIX_Track* track);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        [return: NativeTypeName("Sint64")]
        public static extern long MIX_GetTrackRemaining(MIX_Track* track);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        [return: NativeTypeName("Sint64")]
        public static extern long MIX_TrackFramesToMS(MIX_Track* track, [NativeTypeName("Sint64")] long frames);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_SetTrackGain(MIX_Track* track, float gain);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_SetTrackFrequencyRatio(MIX_Track* track, float ratio);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern SDLBool MIX_SetTrackStereo(MIX_Track* track, [NativeTypeName("const MIX_StereoGains *")] MIX_StereoGains* gains);

        [DllImport("SDL3_mixer", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int MIX_Generate(MIX_Mixer* mixer, IntPtr buffer, int buflen);

        [NativeTypeName("#define MIX_PROP_PLAY_LOOPS_NUMBER \"SDL_mixer.play.loops\"")]
        public static ReadOnlySpan<byte> MIX_PROP_PLAY_LOOPS_NUMBER => "SDL_mixer.play.loops"u8;

        [NativeTypeName("#define MIX_PROP_PLAY_FADE_IN_FRAMES_NUMBER \"SDL_mixer.play.fade_in_frames\"")]
        public static ReadOnlySpan<byte> MIX_PROP_PLAY_FADE_IN_FRAMES_NUMBER => "SDL_mixer.play.fade_in_frames"u8;
    }
}
