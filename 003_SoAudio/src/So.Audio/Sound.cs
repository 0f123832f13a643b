using SDL;

namespace So.Audio;

/// <summary>
/// A loaded sound: SDL_mixer audio owned by the <see cref="AudioMixer"/>
/// that loaded it, played through a <see cref="Track"/> or as a one-shot.
/// </summary>
public sealed class Sound
{
    public unsafe Sound(MIX_Audio* audio) => Handle = audio;

    internal unsafe MIX_Audio* Handle { get; }
}
