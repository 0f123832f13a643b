using System.Runtime.CompilerServices;
using static SDL.SDL3;

namespace So.Tests.Audio;

/// <summary>No sound card is needed: before any test starts SDL's audio, the dummy driver is chosen, so
/// the playback device pulls a device mixer as a sound card would, whatever the machine has and
/// whichever test comes first.</summary>
static class DummyAudio
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test can start SDL's audio.
    /// </summary>
    [ModuleInitializer]
    internal static void Choose() => SDL_SetHint(SDL_HINT_AUDIO_DRIVER, "dummy");
}
