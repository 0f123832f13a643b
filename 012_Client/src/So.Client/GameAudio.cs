using So.Assets;
using So.Audio;
using So.Sim;
using So.Sim.World;
namespace So.Client;

/// <summary>One frame of the game exactly as the audio layer sees it, so the soundscape can be
/// pinned in tests with no audio device in the loop.</summary>
internal readonly record struct AudioFrame(
    bool Flying, bool Thrust, bool Brake, double SpeedFraction, bool Mining, bool Docked,
    uint Target, double HullFraction, string Sector,
    // The hazard bed; a default-constructed frame stays in the calm.
    int Hazard = 0,
    double Scrap = 0,
    // Seconds until a gun fires at the ship, infinite while it is safe.
    double BeamEta = double.PositiveInfinity,
    // null is the default engine.
    string? Engine = null,
    // Which planet bed to crossfade to; null until one is chosen.
    string? Bed = null);
