using So.Sim.Languages;

namespace So.Sim.Licences;

/// <summary>
/// The gate's language argument, supplied rather than read. Every caller that
/// gates owns a place a player actually is, and resolves that place's
/// <see cref="Place.Tongue"/> to its band in the bloodline's own language
/// (84 DoNot 5) - so the law's level is whatever that square holds for the
/// pilot's own origin, three breaths from a speaker or a thousand in the deep
/// black. <see cref="PlaceFacts.OriginHostLicence"/> has no hook for this
/// argument and was not given one.
/// </summary>
public sealed record LanguageGate(
    string PilotOrigin,
    Func<string, LanguageBand?> BandIn);
