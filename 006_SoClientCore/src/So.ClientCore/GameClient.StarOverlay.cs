using System.Collections.Concurrent;
using So.Contracts;
using So.Sim;
using So.Sim.Skills;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.World;
using So.Sim.Traffic;
using So.Link;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>The hash of the newest star overlay table the server sent.</summary>
    public ulong StarOverlayHash { get; private set; }
    /// <summary>How many star overlay tables arrived.</summary>
    public int StarOverlayTables { get; private set; }
    /// <summary>Whether the overlay in use hashes to what the server announced.</summary>
    public bool StarOverlayVerified => StarOverlayTables > 0 && StarOverlay.Hash() == StarOverlayHash;

    /// <summary>
    /// Returns false for any other message so the caller can offer it elsewhere. A table replaces
    /// the whole overlay rather than merging rows.
    /// </summary>
    bool HandleStarOverlay(object decoded)
    {
        if (decoded is not StarOverlayTable table) return false;
        StarOverlay = new StarOverlay(table.Rows.Select(r => new OverlayRow(r.SystemId, r.Id, r.Pin, r.Hint)));
        StarOverlayHash = table.Hash;
        StarOverlayTables++;
        // Galaxy takes the new overlay before the zones below are read back from it, so the
        // rebuilt fields come from this table.
        Galaxy.UseOverlay(StarOverlay);
        // The current system's fields follow the new overlay; site storms stay on top.
        if (SystemId != 0 || _zones.Count > 0)
            _zones = _siteStorms.Count > 0
                ? [.. Galaxy.Find(SystemId)?.Fields ?? [], .. _siteStorms]
                : Galaxy.Find(SystemId)?.Fields ?? _zones;
        return true;
    }
}
