using So.ClientCore;
using So.Contracts;

namespace So.Client;

// what the fight music keys off: whether a locked ship is chasing us, and
// whose it is -- the faction tag of the nearest locking ship, or of our target.
internal static class FightMusic
{
    // how close a locking ship must be before it counts as a chase
    public const double ChaseRange = 3_000;

    // the tag a ship's music goes by: pirates share one, any other ship its faction
    public static string TagOf(NpcShipEntry npc) =>
        npc.Role == NpcRoleCode.Pirate ? "pirate"
        : npc.Faction.Length > 0 ? npc.Faction : null;

    // the nearest tagged ship locking us, else the ship we have targeted
    public static string FoeTagOf(GameClient online)
    {
        if (!online.Flying) return null;
        var (lockedRange, lockedFaction) = NearestLocker(online, tagged: true);
        // a locking ship's tag beats our target's; Target 0 means none
        return lockedFaction ?? (online.Target != 0 && online.NpcOf(online.Target) is { } npc ? TagOf(npc) : null);
    }

    public static bool Chased(GameClient online) => online.Flying && NearestLocker(online, tagged: false).Range <= ChaseRange;

    private static (double Range, string Tag) NearestLocker(GameClient online, bool tagged)
    {
        string tag = null;
        // with no locker, MaxValue stays, so Chased is false and the tag null
        var range = double.MaxValue;
        foreach (var remote in online.Remotes)
        {
            if (!TargetLocks.Locks(online, remote)) continue;
            var npc = online.NpcOf(remote.Id);
            // remotes with no npc entry never count as lockers
            if (npc is null) continue;

            var distance = (remote.Present.Position - online.Predicted.Position).Length;
            var candidate = TagOf(npc);
            // with tagged set, untagged lockers are skipped so the nearest tagged one wins;
            // otherwise any locker counts. Ties keep the earlier one.
            if (distance < range && (candidate != null || !tagged))
            {
                range = distance;
                tag = candidate;
            }
        }

        return (range, tag);
    }
}
