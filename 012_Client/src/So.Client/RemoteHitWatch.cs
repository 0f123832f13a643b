using So.ClientCore;
using So.Sim.Combat;
using So.Sim.Net;

namespace So.Client;

/// <summary>What a remote's replicated combat status says happened to it since the last frame.</summary>
internal enum RemoteHit : byte { None, Shield, Structure }

/// <summary>
/// Watches each remote's combat bytes from frame to frame: shield going down is a shield hit,
/// armour or hull going down a structure hit, and a destroyed flag coming on a death. A remote
/// seen for the first time (or again after dropping out of view) only sets its baseline, so
/// arriving in range is never read as damage.
/// </summary>
internal sealed class RemoteHitWatch
{
    private const ShipFlags Dead = ShipFlags.Destroyed;

    private Dictionary<uint, CombatView> _last = [];
    private Dictionary<uint, CombatView> _now = [];

    /// <summary>The hit this remote took since last frame; <paramref name="died"/> is set when
    /// it was destroyed in between (and left alone otherwise).</summary>
    public RemoteHit Look(RemoteView remote, ref bool died)
    {
        var c = remote.Combat;
        _now[remote.Id] = c;
        if (!_last.TryGetValue(remote.Id, out var was)) return RemoteHit.None;
        if ((was.Flags & Dead) == 0 && (c.Flags & Dead) != 0) died = true;
        if (c.Armour < was.Armour || c.Hull < was.Hull) return RemoteHit.Structure;
        if (c.Shield < was.Shield) return RemoteHit.Shield;
        return RemoteHit.None;
    }

    /// <summary>Ends the frame: what was looked at becomes the baseline, the rest is forgotten.</summary>
    public void EndFrame()
    {
        (_last, _now) = (_now, _last);
        _now.Clear();
    }
}
