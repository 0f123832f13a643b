/*
 * Turns decoded server messages about territory, jump tracking, trade desks, hangars, price alerts
 * and wrecks into client state, and builds the outgoing commands for those features. Each Handle
 * method pattern-matches one message and returns true only when it consumed it, so a caller can
 * offer the same message to other handlers in turn. Most views simply replace the previous one,
 * while notices and signals go into lists capped by dropping the oldest entry. Command helpers
 * pass a builder lambda that receives the command id. Wreck markers live in a per-system grid that
 * is rebuilt when the current system changes.
 */
using LiteNetLib;
using LiteNetLib.Utils;
using So.Catalog;
using So.Contracts;
using So.Link;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Net;
using So.Sim.World;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
    {
    /// <summary>
    /// Keeps one TerritoryView per system, keyed by SystemId; every other case keeps only the
    /// latest message of its type.
    /// </summary>
    private bool HandleTerritory(object message)
    {
        switch (message)
        {
            case So.Contracts.TitleOffers offers:
                TitleOffers = offers;
                return true;
            case TerritoryView view:
                _territory[view.SystemId] = view;
                return true;
            case GateView gates:
                Gates = gates;
                return true;
            case PocketSignal signal:
                _pocketSignals.Add(signal);
                PocketSignalCount++;
                // An Opened signal clears any recorded answer for that gate in _pocketAnswered.
                if (signal.Kind == PocketSignalKind.Opened) _pocketAnswered.Remove(signal.GateId);
                // The list holds at most 50 signals, dropping the oldest; PocketSignalCount keeps
                // rising, so readers can still spot new arrivals once the list is full.
                if (_pocketSignals.Count > 50) _pocketSignals.RemoveAt(0);
                return true;
            case FortView forts:
                Forts = forts;
                return true;
            case So.Contracts.TerritoryMap map:
                TerritoryMap = map;
                return true;
            case TerritoryNotice notice:
                _territoryNotices.Add(notice);
                // Same pattern with a cap of 100: the list is trimmed but TerritoryNoticeCount
                // only grows.
                if (_territoryNotices.Count > 100) _territoryNotices.RemoveAt(0);
                TerritoryNoticeCount++;
                return true;
            default:
                return false;
        }
    }

    public IReadOnlyList<SeenJump> SeenJumps => _seenJumps;
    public JumpTrackStatus? ActiveTrace { get; private set; }
    public JumpTrackStatus? LastTrace { get; private set; }
    public DateTime LastTraceAt { get; private set; }
    public TrackNotice? LastTrackNotice { get; private set; }
    public DateTime LastTrackNoticeAt { get; private set; }

    public void TrackJump(uint traceId) => Send(new So.Contracts.TrackJump { CommandId = Guid.NewGuid(), TraceId = traceId });

    /// <summary>
    /// Picks the most recently added jump whose ExpiresTick has not passed the current Tick, or
    /// null if all have expired.
    /// </summary>
    public SeenJump? TraceableJump => _seenJumps.LastOrDefault(j => j.ExpiresTick >= Tick);

    private bool HandleTracking(object message)
    {
        switch (message)
        {
            case JumpWitnessed seen:
            {
                // Expired jumps are pruned before the new one is added, so the cap of 8 is spent
                // on live entries.
                _seenJumps.RemoveAll(j => j.ExpiresTick < Tick);
                // With a non-empty hull class the label is the ship name followed by the humanized
                // class in parentheses; an empty class leaves the bare ship name.
                var name = seen.HullClass.Length > 0 ? ClientText.F("{0} ({1})", seen.ShipName, Humanize(seen.HullClass)) : seen.ShipName;
                if (seen.WakeOnly) name = ClientText.F("{0} · old wake", name);
                _seenJumps.Add(new SeenJump(seen.TraceId, name, new Vec2(seen.X, seen.Y), seen.ExpiresTick, seen.Traceable));
                if (_seenJumps.Count > 8) _seenJumps.RemoveAt(0);
                return true;
            }
            case JumpTrackStatus status:
            {
                // Tracked means the trace is still running: it becomes ActiveTrace and LastTrace
                // is not touched.
                if (status.Outcome == TrackOutcomeCode.Tracked)
                {
                    ActiveTrace = status;
                    return true;
                }
                // Any other outcome ends a trace, but ActiveTrace is cleared only when the
                // CommandId matches, so a late result for an older command does not clear a newer
                // trace.
                if (ActiveTrace?.CommandId == status.CommandId) ActiveTrace = null;
                LastTrace = status;
                LastTraceAt = DateTime.UtcNow;
                // Only Found and TrailGone remove the jump from the seen list; other outcomes
                // leave it there.
                if (status.Outcome is TrackOutcomeCode.Found or TrackOutcomeCode.TrailGone)
                    _seenJumps.RemoveAll(j => j.TraceId == status.TraceId);
                return true;
            }
            case TrackNotice notice:
                LastTrackNotice = notice;
                LastTrackNoticeAt = DateTime.UtcNow;
                return true;
            default:
                return false;
        }
    }

    public IReadOnlyDictionary<TradeDeskKind, TradeDeskView> TradeDesk => _tradeDesk;
    public int TradeDeskViews { get; private set; }

    private bool HandleTradeDesk(object message)
    {
        // One latest view per desk kind; TradeDeskViews counts every view received, including
        // repeats.
        if (message is not TradeDeskView view) return false;
        _tradeDesk[view.Kind] = view;
        TradeDeskViews++;
        return true;
    }

    public Guid QueryTradeDesk(TradeDeskKind kind, uint toSystem = 0, uint toBody = 0, string item = "", double quantity = 0) =>
        Command(id => new TradeDeskQuery { CommandId = id, Kind = kind, ToSystem = toSystem, ToBody = toBody, Item = item, Quantity = quantity });

    public Guid Bid(Guid lot, long amount, long max) =>
        Command(id => new PlaceBid { CommandId = id, LotId = lot, Amount = amount, MaxAmount = max });

    public Guid SetAuctionWatch(IEnumerable<string> filters) =>
        Command(id => new So.Contracts.SetAuctionWatch { CommandId = id, Filters = filters.ToArray() });

    /// <summary>
    /// The first leg fills the scalar fields and the remaining legs fill three parallel arrays at
    /// matching indexes. Three legs give one scalar leg and arrays of length 2. An empty list
    /// throws at legs[0].
    /// </summary>
    public Guid ShipCargoSplit(string item, bool exposed, IReadOnlyList<(uint System, uint Body, double Quantity)> legs) =>
        Command(id => new ShipCargo
        {
            CommandId = id,
            Item = item,
            Exposed = exposed,
            ToSystem = legs[0].System,
            ToBody = legs[0].Body,
            Quantity = legs[0].Quantity,
            MoreToSystems = legs.Skip(1).Select(l => l.System).ToArray(),
            MoreToBodies = legs.Skip(1).Select(l => l.Body).ToArray(),
            MoreQuantities = legs.Skip(1).Select(l => l.Quantity).ToArray(),
        });

    public HangarView? Hangars { get; private set; }
    public int HangarViews { get; private set; }

    public Guid QueryHangars() => Command(id => new HangarQuery { CommandId = id });

    public Guid BuyBerth(int step) => Command(id => new HangarCommand { CommandId = id, Step = step });

    public PriceAlertView? PriceAlerts { get; private set; }
    public IReadOnlyList<PriceAlertNotice> PriceNotices => _priceNotices;
    public int PriceNoticesReceived { get; private set; }

    public Guid QueryPriceAlerts() => Command(id => new PriceAlertQuery { CommandId = id });

    public Guid SetPriceAlert(uint system, uint body, string commodity, bool above, double price) =>
        Command(id => new PriceAlertCommand { CommandId = id, SystemId = system, BodyId = body, Commodity = commodity, Above = above, Price = price });

    public Guid RemovePriceAlert(Guid alertId) =>
        Command(id => new PriceAlertCommand { CommandId = id, Remove = true, AlertId = alertId });

    /// <summary>
    /// Replaces the hangar and alert views and appends price notices, capped at 50 with a counter
    /// that never drops.
    /// </summary>
    private bool HandleTrust(object message)
    {
        switch (message)
        {
            case HangarView hangars:
                Hangars = hangars;
                HangarViews++;
                return true;
            case PriceAlertView alerts:
                PriceAlerts = alerts;
                return true;
            case PriceAlertNotice notice:
                _priceNotices.Add(notice);
                if (_priceNotices.Count > 50) _priceNotices.RemoveAt(0);
                PriceNoticesReceived++;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Rebuilt from Skills on every access rather than cached.
    /// </summary>
    public SalvageSkills SalvageSkills => SalvageSkills.From(Skills);
    public WreckReport? Appraisal { get; private set; }

    /// <summary>
    /// Yields nothing when the marks belong to a different system than the current one, and skips
    /// marks older than 1800 seconds (30 minutes).
    /// </summary>
    public IEnumerable<(Vec2, DateTime)> WreckMarks
    {
        get
        {
            if (_wreckMarksSystem != SystemId) yield break;
            var since = DateTime.UtcNow.AddSeconds(-1800);
            foreach (var mark in _wreckMarks.Values)
            {
                if (mark.Item2 >= since) yield return mark;
            }
        }
    }

    /// <summary>
    /// Compares squared distances, so no square root is needed. Starting best at reach squared
    /// excludes anything out of reach: with reach 10, best is 100, and a wreck 6 away (36)
    /// qualifies. Because the test is &lt;=, a later wreck at an equal distance wins the tie.
    /// </summary>
    public ScrapView? NearestWreck(Vec2 at, double reach)
    {
        ScrapView? nearest = null;
        var best = reach * reach;
        foreach (var scrap in Scrap)
        {
            var d = (scrap.Position - at).LengthSquared;
            if (d <= best)
            {
                best = d;
                nearest = scrap;
            }
        }
        return nearest;
    }

    public void Appraise(uint piece)
    {
        // Nothing is sent without a piece, before Welcome arrives, or when salvage skill does not
        // show contents.
        if (piece == 0 || Welcome is null || !SalvageSkills.ShowsContents) return;
        var now = DateTime.UtcNow;
        // The same piece is re-queried at most once per AppraiseEverySeconds, and any query at all
        // at most every 0.5 seconds.
        if (piece == _appraisedPiece && (now - _appraisedAt).TotalSeconds < AppraiseEverySeconds) return;
        if ((now - _appraisedAt).TotalSeconds < 0.5) return;
        (_appraisedPiece, _appraisedAt) = (piece, now);
        SendCommand(id => new WreckQuery { CommandId = id, Piece = piece });
    }

    private void NoteWrecks()
    {
        // Entering another system discards all marks from the previous one.
        if (_wreckMarksSystem != SystemId)
        {
            _wreckMarks.Clear();
            _wreckMarksSystem = SystemId;
        }
        if (Scrap.Count == 0 || !SalvageSkills.KeepsMarkers) return;
        var now = DateTime.UtcNow;
        foreach (var scrap in Scrap)
        {
            // Floor division puts positions into grid cells, so each cell keeps one mark and a
            // newer wreck in the same cell overwrites the older one. With a cell size of 100, X =
            // -50 falls in cell -1, not 0.
            var cell = ((long)Math.Floor(scrap.Position.X / WreckCell), (long)Math.Floor(scrap.Position.Y / WreckCell));
            _wreckMarks[cell] = (scrap.Position, now);
        }
        // Pruning runs only above 512 entries and removes only marks older than 30 minutes, so the
        // map can stay above 512 when all marks are recent.
        if (_wreckMarks.Count > 512)
        {
            foreach (var stale in _wreckMarks.Where(kv => kv.Value.Item2 < now.AddSeconds(-1800)).Select(kv => kv.Key).ToList())
                _wreckMarks.Remove(stale);
        }
    }

    private bool HandleWrecks(object message)
    {
        if (message is not WreckReport report) return false;
        Appraisal = report;
        return true;
    }

    /// <summary>
    /// Static, so every GameClient instance shares this one running stopwatch.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly Dictionary<string, string> PeopleNames = new(StringComparer.Ordinal);
    public static readonly EchoLog Echoes = new();
    /// <summary>
    /// Volatile, so readers on other threads see a newly assigned array as a whole reference.
    /// </summary>
    public static volatile Vec2[] ShipPositions = Array.Empty<Vec2>();
    public static readonly ConcurrentDictionary<(uint, long), byte> CollapsedGates = new();
    private static readonly Dictionary<string, string> LexiconLabels = new();
    private static readonly Dictionary<string, string> RealmNames = new(StringComparer.Ordinal);
    public static readonly string[] RealmWarning =
    [
        "THIS IS NOT A COMPACT, A CALCINE OR A REEF.",
        "This realm is held by players. Its law is what its rulers decided today, and they can decide otherwise tomorrow. Its patrols answer to them. Its taxes are theirs to set, inside the limits the galaxy allows. No one here is paid to keep you alive.",
        "You will not lose your ship, your credits or your skills by leaving. You may leave at any time, and the way home is free once.",
        "If this realm falls, its protection falls with it, and its enemies will remember the colours you flew.",
    ];
    public static readonly TimeSpan RenewLead = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan RenewRetry = TimeSpan.FromSeconds(15);

    public readonly record struct PredictedShot(long Tick, Vec2 Position, Vec2 Velocity, int LifeTicks)
    {
        public ModuleDef? Module { get; init; }
    }

    /// <summary>
    /// Tracks one sell-everything run. Lines waiting to be sold sit in Left, the ids of sent
    /// commands in Sent, and the command awaiting a reply in Pending.
    /// </summary>
    public sealed class SellAllRun
    {
        internal Guid Pending;
        internal int Retries;
        public int Lines { get; internal set; }
        public int Sold { get; internal set; }
        public int Refused { get; internal set; }
        public double Tonnes { get; internal set; }
        public long Credits { get; internal set; }
        public long Fees { get; internal set; }
        /// <summary>
        /// The run is finished only when no command is pending and the queue is empty.
        /// </summary>
        public bool Done => Pending == Guid.Empty && Left.Count == 0;
        public bool Owns(Guid command) => Sent.Contains(command);
        internal readonly Queue<CargoLine> Left = new();
        internal readonly HashSet<Guid> Sent = new();
    }

private sealed record Weapon(string Name, double Range, double VsShield, double VsArmour, double VsHull)
{
    /// <summary>
    /// Anything other than "shield" or "armour", including an unknown layer name, uses the hull
    /// value.
    /// </summary>
    public double Vs(string layer) => layer switch { "shield" => VsShield, "armour" => VsArmour, _ => VsHull };
}

}
