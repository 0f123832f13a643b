using So.Contracts;

namespace So.ClientCore;

/// <summary>
/// The boards the pilot has seen, kept past their reach: each one's last-seen state, truthfully dated,
/// never deleted. A newer sighting always wins. Held in memory only: a restart forgets.
/// </summary>
public sealed class BoardMemory
{
    /// <summary>
    /// One snapshot per port, keyed by system and body. Entries are replaced but never removed.
    /// </summary>
    private readonly Dictionary<(uint System, uint Body), Snapshot> _seen = [];

    /// <summary>How many boards the pilot has seen.</summary>
    public int Count => _seen.Count;

    /// <summary>Remember a board seen at a port, dated by its Unix seconds. An older sighting neither overwrites nor erases.</summary>
    public void Remember(JobBoard board, long unixSeconds)
    {
        // Only a strictly older sighting is dropped. An equal timestamp overwrites, so on a tie
        // the later call wins.
        if (_seen.TryGetValue((board.SystemId, board.BodyId), out var known)
            && known.SeenUnixSeconds > unixSeconds) return;
        // The indexer adds a new port or replaces the snapshot already held.
        _seen[(board.SystemId, board.BodyId)] = new Snapshot(board, unixSeconds);
    }

    /// <summary>The pilot's last sighting of this port's board, if they have seen one.</summary>
    public Snapshot? Of(uint system, uint body) =>
        _seen.TryGetValue((system, body), out var snapshot) ? snapshot : null;

    /// <summary>Every remembered board, newest sighting first, ports in id order among equal sightings.</summary>
    public IReadOnlyList<Snapshot> All =>
        [.. _seen.Values.OrderByDescending(s => s.SeenUnixSeconds).ThenBy(s => s.Board.SystemId).ThenBy(s => s.Board.BodyId)];

    /// <summary>A board as the pilot last saw it, and when they saw it.</summary>
    public readonly record struct Snapshot(JobBoard Board, long SeenUnixSeconds);
}
