using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.Survey;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The survey end to end: the explicit scan command and its progress, the
/// verified knowledge each delivery records, and the gear each deep read was taken with.</summary>
public sealed partial class GameClient
{
    /// <summary>
    /// Set only by a Started status. It is cleared by a later non-Started status that carries the
    /// same CommandId, and that status becomes LastScan.
    /// </summary>
    public ScanStatus? ActiveScan { get; private set; }
    public ScanStatus? LastScan { get; private set; }
    /// <summary>A counter that moves whenever the knowledge map changes, so the State
    /// can rebuild its covered areas and extra markers without polling the map.</summary>
    public int KnowledgeVersion { get; private set; }

    /// <summary>Everything the verified channel has told this client to know, keyed by
    /// kind, system and object.</summary>
    public IReadOnlyDictionary<(ScanKindCode Kind, uint System, uint Id), KnownScan> Scans => _scans;

    /// <summary>
    /// Null when nothing is recorded under this exact (kind, system, object) key.
    /// </summary>
    public KnownScan? ScanOf(ScanKindCode kind, uint system, uint id)
        => _scans.TryGetValue((kind, system, id), out var scan) ? scan : null;

    /// <summary>Ask the server to scan an object. The answer arrives as ScanStatus, then
    /// as the verified knowledge it records.</summary>
    public Guid Scan(ScanKindCode kind, uint objectId, bool deep = false)
    {
        // The id is made even before Welcome arrives. Nothing is sent then, so no ScanStatus will
        // ever answer it.
        var command = Guid.CreateVersion7();
        if (Welcome is not null) Send(new ScanObject { CommandId = command, Kind = kind, ObjectId = objectId, Deep = deep });
        return command;
    }

    /// <summary>The running scan's progress — 0 at its start tick, 1 at its end —
    /// measured against the simulation tick.</summary>
    public double? ScanProgress(ScanKindCode kind, uint objectId)
    {
        // Null unless the running scan is for this very kind and object. Null too when the span is
        // empty or reversed, so the division below never sees zero.
        if (ActiveScan is not { Kind: var k, ObjectId: var id, EndTick: var end, StartTick: var start }
            || k != kind || id != objectId || end <= start) return null;
        // Example: start 100, end 200, Tick 150 gives 0.5. A Tick past 200 still reads 1.
        return Math.Clamp((double)(Tick - start) / (end - start), 0d, 1d);
    }
    /// <summary>Record one verified batch or an outcome of the pilot's own scan.</summary>
    bool HandleSurvey(object message)
    {
        switch (message)
        {
            case ScanRecords batch:
                // Replace these records — the channel re-sends a record it re-issues.
                foreach (var r in batch.Records)
                {
                    var key = (r.Kind, r.SystemId, r.ObjectId);
                    // This runs again on every re-send of the same edge record.
                    if (r.Kind == ScanKindCode.EdgeSystem) _edgeSystems.Add(r.SystemId);
                    // Depth is clamped to 0..Deep before the cast, so an out-of-range wire value
                    // becomes None or Deep. The age becomes an absolute time: AgeSeconds 300 means
                    // five minutes before now.
                    _scans[key] = new KnownScan((ScanDepth)(byte)Math.Clamp(r.Depth, 0, (int)ScanDepth.Deep), r.Remote,
                        DateTime.UtcNow - TimeSpan.FromSeconds(r.AgeSeconds), r.FirstChartedBy);
                    // A fresh deep read records the gear it was read with; an older one
                    // only fills a gap.
                    if (r.Kind == ScanKindCode.Anomaly && r.Depth >= (int)ScanDepth.Deep && !r.Remote)
                    {
                        // A record 10 seconds old or younger counts as just read and takes the
                        // current gear. An older one keeps any gear already stored.
                        if (r.AgeSeconds <= 10u) _scanGear[key] = CurrentGear;
                        else _scanGear.TryAdd(key, CurrentGear);
                    }
                }
                // Bumped once per batch, even an empty one.
                KnowledgeVersion++;
                return true;
            case ScanStatus status:
                if (status.Outcome == ScanOutcomeCode.Started) ActiveScan = status;
                else
                {
                    // A finish for some other command leaves the running scan in place.
                    if (ActiveScan?.CommandId == status.CommandId) ActiveScan = null;
                    LastScan = status;
                }
                KnowledgeVersion++;
                return true;
        }
        // False tells the caller this was not a survey message.
        return false;
    }

    /// <summary>The gear the pilot can scan with right now.</summary>
    public ScanGear CurrentGear => ScanGear.Of(OwnFit, Skills);

    /// <summary>How deep a finding of this kind can go — never past what the fit reaches.</summary>
    public static ScanDepth ReachableDepth(ScanKindCode kind, Fit fit, SkillSet skills)
    {
        // With no scan range nothing is reachable, whatever the kind.
        if (Sensors.ScanRange(fit) <= 0) return ScanDepth.None;
        // Only these three kinds can go Deep, and only with a deep scan range.
        return kind is ScanKindCode.Anomaly or ScanKindCode.Phenomenon or ScanKindCode.Field
               && Sensors.DeepScanRange(fit, skills) > 0 ? ScanDepth.Deep : ScanDepth.Quick;
    }

    /// <summary>What the client offers the pilot about a finding, from verified
    /// knowledge and reach only: no record or a remote one → scan; a record below
    /// reach → scan again; a deep read taken with gear the current gear beats → scan
    /// again; everything else complete.</summary>
    public ScanView ScanOfferFor(ScanKindCode kind, uint system, uint objectId)
        => Decide(kind, ScanOf(kind, system, objectId), ReachableDepth(kind, OwnFit, Skills),
            _scanGear.TryGetValue((kind, system, objectId), out var gear) ? gear : null, CurrentGear);

    /// <summary>
    /// Order matters: absence and remoteness are settled first, then reach, then gear. With no gear
    /// stored for the read, the gear check cannot fire, so the result is Complete.
    /// </summary>
    public static ScanView Decide(ScanKindCode kind, KnownScan? record, ScanDepth reach, ScanGear? readWith, ScanGear now)
    {
        if (record is null || record.Value.Remote) return new(ScanOffer.Scan, false, null);
        // The flag asks for a deep scan only when the fit reaches Deep.
        if (record.Value.Depth < reach) return new(ScanOffer.Again, reach == ScanDepth.Deep, ClientText.T("Your scanner can read more here"));
        if (kind == ScanKindCode.Anomaly && record.Value.Depth == ScanDepth.Deep
            && readWith is { } read && now.Beats(read))
            return new(ScanOffer.Again, true, ClientText.T("Your sensors have improved since"));
        return new(ScanOffer.Complete, false, null);
    }

    /// <summary>The mark of a finding with nothing more to read, or null while a scan
    /// is still on offer.</summary>
    public string? ScanMark(ScanKindCode kind, uint system, uint objectId)
    {
        // Null whenever there is no record, even though the offer would be Scan.
        var o = ScanOfferFor(kind, system, objectId);
        if (ScanOf(kind, system, objectId) is not { } r || o.Offer != ScanOffer.Complete) return null;
        return r.Depth == ScanDepth.Deep ? ClientText.T("Deep scanned  ·  nothing more to read")
                                         : ClientText.T("Scanned  ·  nothing more to read");
    }

    /// <summary>How long ago a ship's scanner gear was last announced — null when no
    /// announce reached this client.</summary>
    public TimeSpan? ShipScanAge(uint ship)
        => _shipScanAt.TryGetValue(ship, out var sent) ? DateTime.UtcNow - sent : null;

    /// <summary>How long ago a survey finding was made, as prose: "just now", "7 min
    /// ago", "3 h ago", "2 days ago".</summary>
    public static string Ago(TimeSpan age) =>
        age.TotalSeconds < 60 ? ClientText.T("just now")
        : age.TotalMinutes < 60 ? ClientText.F("{0} min ago", (int)age.TotalMinutes)
        : age.TotalHours < 48 ? ClientText.F("{0} h ago", (int)age.TotalHours)
        : ClientText.F("{0} days ago", (int)age.TotalDays);

    /// <summary>A panel line for one finding: "scanned 3 h ago", "deep scanned just now",
    /// or "not scanned", beside "Live" when live contact exists.</summary>
    public string KnowledgeLine(ScanKindCode kind, uint system, uint objectId, bool live)
    {
        var record = ScanOf(kind, system, objectId);
        // Deep is tested before Remote, so a deep remote record reads "deep scanned".
        var read = record is { } r
            ? ClientText.F(r.Depth == ScanDepth.Deep ? "deep scanned {0}" : r.Remote ? "remote scan {0}" : "scanned {0}", Ago(r.Age))
            : ClientText.T("not scanned");
        // Live contact wins over the record, and the record wins over "not scanned".
        return live ? ClientText.F("Live  ·  {0}", read)
               : record is not null ? ClientText.F("Record: {0}  ·  not live", read)
               : ClientText.T("Not scanned  ·  no live contact");
    }

    /// <summary>The first-charted credit of a finding, or null when nobody's name is
    /// recorded in the knowledge.</summary>
    public string? CharterLine(ScanKindCode kind, uint system, uint objectId)
        => ScanOf(kind, system, objectId) is { FirstChartedBy: { Length: > 0 } who }
            ? ClientText.F("First charted by {0}", who) : null;

    /// <summary>Whether the pilot holds a sector chart of their own for this system.</summary>
    public bool SystemCharted(uint system)
        => ScanOf(ScanKindCode.Sector, system, system) is { Remote: false };

    /// <summary>Whether the edge of a phenomenon's field in this system is charted.</summary>
    public bool EdgeCharted(uint system, string phenomenon)
        => PhenomenonIndex(phenomenon) is var index && index >= 0
           && ScanOf(ScanKindCode.HazardEdge, system, (uint)index) is not null;

    /// <summary>How deep the pilot's knowledge of a phenomenon reaches.</summary>
    public ScanDepth PhenomenonDepth(uint system, string phenomenon)
        => PhenomenonIndex(phenomenon) is var index && index >= 0
               && ScanOf(ScanKindCode.Phenomenon, system, (uint)index) is { } record
            ? record.Depth : ScanDepth.None;

    /// <summary>The tooltip prose a phenomenon offers at the depth the pilot knows it to.</summary>
    public IReadOnlyList<string> PhenomenonLines(StarSystem system, string phenomenon)
    {
        // Only a black-hole site yields a gravity well. Without one, null is passed on.
        var hole = system.Sites.FirstOrDefault(s => s.Phenomenon == phenomenon && s.IsBlackHole);
        var well = hole is null ? null : GravityWell.For(hole);
        var field = system.Fields.FirstOrDefault(f => f.Phenomenon == phenomenon);
        // The depth comes from verified knowledge, so the prose never goes past what the pilot has
        // read.
        return PhenomenonKnowledge.Describe(phenomenon, PhenomenonDepth(system.Id, phenomenon), well, field);
    }
}
