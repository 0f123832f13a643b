using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Net;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.Survey;

namespace So.ClientCore;

/// <summary>The client's reads of the sensor fact sheet and of the contact model, evaluated
/// against this client's own fit and skills (<see cref="SensorPicture"/>, <see cref="Sensors"/>,
/// <see cref="Hostility"/>).</summary>
public static class SensorView
{
	/// <summary>The band tuned to right now.</summary>
	public static SensorBand Band(GameClient c) => SensorPicture.Band(c.OwnFit);

	/// <summary>Which classification layers this ship may read.</summary>
	public static ContactLayers Layers(GameClient c) => SensorPicture.Layers(c.OwnFit, c.Skills);

	/// <summary>A remote counts as hostile when it locks this ship: always when locks are sensed,
	/// otherwise only when it carries the hostile flag.</summary>
	public static bool Hostile(GameClient c, RemoteView r, bool senseLocks)
	{
		// Sensed locks are always hostile; otherwise a lock counts only when the remote also
		// carries the hostile flag.
		if (TargetLocks.Locks(c, r)) return senseLocks || (r.Combat.Flags & ShipFlags.MissIsHostile) != 0;
		return false;
	}

	/// <summary>Hostility judged without a lock: an NPC through the standing check, a pilot through
	/// a war between factions. Never for a remote out of detection range, friendly, or flagged away.</summary>
	public static bool HostileFromAfar(GameClient c, RemoteView r)
	{
		// Beyond, docked or destroyed remotes are never judged hostile.
		if ((r.Combat.Flags & (ShipFlags.Beyond | ShipFlags.Docked | ShipFlags.Destroyed)) != 0) return false;
		if ((r.Present.Position - c.Predicted.Position).Length > Sensors.DetectionRange(c.OwnFit)) return false;
		if (Friendly(c, r)) return false;
		var standing = c.Standing;
		var npc = c.NpcOf(r.Id);
		// NPCs are judged by standing. A law faction counts as hostile when it holds the pilot
		// wanted.
		if (npc != null)
			return Hostility.NpcHostile(c.DangerStanding(), npc.Faction, npc.Role == NpcRoleCode.Pirate,
				npc.Role == NpcRoleCode.Patrol, law => standing?.Wanted.Any(w => w.Faction == law) ?? false);
		// A pilot is hostile only when both sides have a faction and those factions are at war.
		if (standing is { Primary.Length: > 0 } && c.BadgeOf(r.Id).Allegiance is { Length: > 0 } badFaction)
			return Factions.AtWar(standing.Primary, badFaction);
		return false;
	}

	/// <summary>A Pirate role, or a Pirates faction.</summary>
	public static bool IsPirate(Contracts.NpcShipEntry npc) =>
		npc.Role == NpcRoleCode.Pirate || Factions.IsPirateBook(npc.Faction);

	/// <summary>A remote the client is already friendly with: in their fleet, in their party, or
	/// sharing their alliance tag.</summary>
	public static bool Friendly(GameClient c, RemoteView r)
	{
		if (c.Fleet?.Ships.Any(f => f.LiveShipId == r.Id) == true) return true;
		if (c.PilotNameOf(r.Id) is { Length: > 0 } pilot && c.Party?.Members.Any(m => m.Name == pilot) == true) return true;
		return c.Alliance?.Tag is { Length: > 0 } tag && c.BadgeOf(r.Id).AllianceTag == tag;
	}

	/// <summary>The marks for one remote: standing, size, brightness, roles and threat, each only
	/// as far as the earned layers allow.</summary>
	public static ContactMarks Marks(GameClient c, RemoteView r, ContactLayers layers, bool senseLocks, double detectionMetres)
	{
		bool hostile = Hostile(c, r, senseLocks);
		// Hostile wins, so a remote is never marked both hostile and friendly.
		bool friendly = !hostile && Friendly(c, r);
		// With no layers, hostility and friendship are still shown; only the earned marks are
		// dropped.
		if (layers == ContactLayers.None) return ContactMarks.Plain with { Hostile = hostile, Friendly = friendly };

		var contact = c.FitOf(r.Id);
		var mine = c.OwnFit;
		// Without the tier layer, size is -1 and brightness 0.
		int size = (layers & ContactLayers.Tier) != 0 ? SensorPicture.SizeClass(contact.Hull) : -1;
		int glow = (layers & ContactLayers.Tier) != 0 ? SensorPicture.Brightness(contact.Hull, mine.Hull) : 0;
		// Roles are read only within half the detection range.
		bool inRange = (r.Present.Position - c.Predicted.Position).Length <=
			detectionMetres * 0.5;
		// With a detection of 20000 m, roles show within 10000 m.
		var roles = (layers & ContactLayers.Role) != 0 && inRange
			? SensorPicture.Roles(contact) : ContactRoles.None;
		// A friendly remote is never marked a threat.
		bool threat = (layers & ContactLayers.Threat) != 0 && !friendly && SensorPicture.Outclasses(contact, mine);
		return new ContactMarks(hostile, friendly, size, glow, roles, threat);
	}

	/// <summary>The detection edge in metres: the fit's detection range scaled by the clutter
	/// factor for the given environment.</summary>
	public static double DetectionEdge(Fit fit, double environmentFactor) =>
		Sensors.DetectionRange(fit) * Sensors.ClutterFactor(fit, environmentFactor);
}
