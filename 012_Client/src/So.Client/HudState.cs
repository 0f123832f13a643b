using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Net;

namespace So.Client;

/// <summary>A nearby contact the HUD draws, named as data rather than read off the world.</summary>
internal readonly record struct HudContact(uint Id, string Name, Vec2 Position, Vec2 Forward, CombatView Combat,
    bool Hostile, string? Portrait = null, string? Pilot = null, string? PilotFace = null,
    ProfileLook PilotLook = default, ContactMarks? Marks = null, int Grade = 0, bool Returned = false,
    int Abandoned = 0);

/// <summary>
/// A shelter the HUD marks, given as data: where it is, how far it reaches, an outward direction,
/// its name, and whether it is held.
/// </summary>
internal readonly record struct ShelterMark(Vec2 Position, double Radius, Vec2 Outward, string Name, bool Held);

/// <summary>One found hidden site: its position, open and dark radii, kind, and whether it
/// has been opened.</summary>
internal readonly record struct FoundSiteMark(
    Vec2 Position, double OpenRadius, HiddenKindCode Kind, bool Opened, bool Beside, double DarkRadius);

// One player-authored waypoint and the markers it brings: a ring and an off-screen arrow.
// JobId names the job that wrote the mark, if any.
internal readonly record struct HudWaypoint(
    uint Body, Vec2 Position, double Radius, string Name, bool Arrow, bool Ring = false, string JobId = "");
