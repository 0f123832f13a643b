using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Net;

namespace So.ClientCore;

/// <summary>Which remotes have this ship locked, and the warning line that reports them.</summary>
public static class TargetLocks
{
	/// <summary>A remote targets the ship being watched and carries none of the flags that rule
	/// the lock out.</summary>
	public static bool Locks(GameClient c, RemoteView r)
	{
		// No welcome or an own id of 0 means no remote can lock us.
		if (c.Welcome?.YourShipId is not uint own || own == 0 || r.Combat.Target != own) return false;
		return (r.Combat.Flags & (ShipFlags.Beyond | ShipFlags.Docked)) == 0;
	}

	/// <summary>Whether this client's fit and skills let it sense locks.</summary>
	public static bool Sensed(GameClient c) =>
		LockWarning.Senses(c.OwnFit, c.Skills);

	/// <summary>The lock warning, with <see cref="Sensed"/> computed here.</summary>
	public static string Warning(GameClient c)
	{
		return Warning(c, Sensed(c));
	}

	/// <summary>The lock warning line: null when not flying or when locks are not sensed, otherwise
	/// the locking remotes' names, nearest first, then by id.</summary>
	public static string Warning(GameClient c, bool sensed)
	{
		if (!c.Flying || !sensed) return null;
		// Nearest first, with ties ordered by id so the order does not shuffle. Unnamed remotes
		// read "Ship" plus their id.
		return LockWarning.Text(
			[.. c.Remotes.Where(r => Locks(c, r)).OrderBy(r => (r.Present.Position - c.Predicted.Position).Length).ThenBy(r => r.Id).Select(r => c.NameOf(r.Id) ?? ClientText.F("Ship {0}", r.Id))]);
	}
}
