using System.Collections.Concurrent;
using So.Contracts;
using So.Protocol;
using So.Sim;
using So.Sim.Flight;
using So.Sim.Languages;
using So.Sim.World;
using So.Link;
using LiteNetLib;
using LiteNetLib.Utils;

namespace So.ClientCore;

/// <summary>
/// Authoritative-server client: connects to a game server, reports its own player commands
/// each tick, applies authoritative snapshots, and keeps a locally predicted body for its
/// current character.
/// </summary>
public sealed partial class GameClient : IFleetControl, IDisposable
{
    /// <summary>The map's standing knowledge, so a system remembers what it was and what a
    /// survey found in it instead of resetting to the unknown grey every visit.</summary>
    public IReadOnlyDictionary<uint, HistorySiteInfo> HistorySites => _historySites;
    /// <summary>Bumped on every table change, so the map repaints its notes only then
    /// instead of recomputing them each frame.</summary>
    public int HistoryVersion { get; private set; }
    /// <summary>The last survey answer itself.</summary>
    public HistoryNotes? LastSurvey { get; private set; }
    /// <summary>
    /// Sorted by site id so the list order stays the same between calls. A fresh list is built on
    /// every call, so callers should not poll it per frame.
    /// </summary>
    public IReadOnlyList<HistorySiteInfo> HistoryIn(uint system)
        => _historySites.Values.Where(s => s.SystemId == system).OrderBy(s => s.SiteId).ToList();
    /// <summary>
    /// Asks the host for a history survey where you are; returns the command id (nothing is
    /// sent before the welcome).
    /// </summary>
    public Guid SurveyHistory()
    {
        // An id is always returned, even before the welcome when nothing goes out. A caller
        // waiting on that id will never see an answer to it.
        var id = Guid.CreateVersion7();
        if (Welcome is not null) Send(new HistoryScan { CommandId = id });
        return id;
    }

    private bool HandleHistory(object message)
    {
        if (message is not HistoryNotes notes) return false;
        // Sites are merged by id. A later notice overwrites a site it repeats, and it never
        // removes a site it leaves out.
        foreach (var site in notes.Sites) _historySites[site.SiteId] = site;
        // Only a scanned answer replaces LastSurvey and re-runs the arrival check. Any other
        // notice only merges its sites.
        if (notes.Scanned)
        {
            LastSurvey = notes;
            CivsOnArrival();
        }
        // Bumped for every notes message, even one with no sites, so the map repaints at least
        // once per answer.
        HistoryVersion++;
        return true;
    }

    /// <summary>Fuel handled here: the decoded answer, how many, and the latest refuel
    /// order's result (the result keeps its last balance - refueling costs credits).</summary>
    private bool HandleFuel(object message)
    {
        switch (message)
        {
            case FuelStatus f: Fuel = f; FuelUpdates++; return true;
            // The refuel answer carries the balance after the charge, so it replaces Credits
            // outright.
            case RefuelResult r: LastRefuel = r; Credits = r.Balance; return true;
            // A contact also marks its system as scanned. The counter lets readers tell a new
            // contact from a repeat of the last.
            case FrontierContact c: LastContact = c; Contacts++; _scanned.Add(c.SystemId); return true;
        }
        return false;
    }

    public HeistBoardView? HeistBoard { get; private set; }
    public int HeistBoardUpdates { get; private set; }

    public Guid HeistAction(HeistCommandCode kind, string heist = "", string role = "") =>
        Command(id => new HeistCommand { CommandId = id, Kind = kind, Heist = heist, Role = role });
    private bool HandleHeists(object decoded)
    {
        if (decoded is not HeistBoardView board) return false;
        HeistBoard = board;
        HeistBoardUpdates++;
        return true;
    }

    /// <summary>The hash of the last verified held-names table: zero is "not having
    /// looked", not "nobody held names".</summary>
    public ulong HeldNamesHash { get; private set; }
    /// <summary>
    /// Counts systems in the accepted table, not entries: duplicates for one system collapse to
    /// one.
    /// </summary>
    public int HeldNameCount => _heldNames.Count;
    /// <summary>A table whose contents did not hash to what the host declared - kept as a
    /// counted thing rather than a thrown one, because a mismatch is something the operator
    /// has to see, not a reason to break control.</summary>
    public int HeldNamesRefused { get; private set; }
    /// <summary>
    /// True only once a table has matched its declared hash. A refused table never sets the hash.
    /// </summary>
    public bool HeldNamesVerified => HeldNamesHash != 0;

    private bool HandleHeldNames(object decoded)
    {
        if (decoded is not HeldNameTable t) return false;
        // Page 0 starts a fresh series and drops whatever a previous, unfinished series left
        // behind.
        if (t.Page == 0) _heldIncoming.Clear();
        foreach (var e in t.Entries) _heldIncoming.Add(new(e.SystemId, e.People, e.Name, e.Code, e.Nickname, ""));
        // Pages before the last are still claimed, so no later handler sees them. With Pages of 1
        // the first page is also the last and is checked at once.
        if (t.Page < t.Pages - 1) return true;  // wait for the last page
        // A page sequence is trusted as a table only when the host's declared hash matches
        // what arrived: a half-lost series never becomes the table the rest of the session reads.
        if (NamedPlaces.HeldHash(_heldIncoming) != t.Hash)
        {
            // The table already in force is kept as it was. A mismatch neither clears names nor
            // flushes the caches.
            HeldNamesRefused++;
            Console.Error.WriteLine($"Held names: the table ({_heldIncoming.Count} entries) does not match the host's hash {t.Hash:x16}; dropped, keys shown instead.");
        }
        else
        {
            // When one system appears more than once, the entry that arrived last wins.
            _heldNames = _heldIncoming.GroupBy(n => n.System).ToDictionary(g => g.Key, g => g.Last());
            HeldNamesHash = t.Hash;
            // Every cached label, name and body name was built from the old table, so all three
            // are dropped together.
            ClearPlaceCaches();
        }
        // Cleared on both outcomes, so the next series cannot inherit pages from this one.
        _heldIncoming.Clear();
        return true;
    }
    private void ClearPlaceCaches() { _labelCache.Clear(); _nameCache.Clear(); _bodyCache.Clear(); }

    /// <summary>What a system is always called: the player's name, else the procedural one. One
    /// resolution per system, shared by every surface that names it.</summary>
    public PlaceLabel PlaceLabelOf(uint system)
    {
        // Labels depend on Origin. A change of origin invalidates all three caches, not just this
        // one.
        if (_labelOrigin != Origin) { _labelOrigin = Origin; ClearPlaceCaches(); }
        if (_labelCache.TryGetValue(system, out var hit)) return hit;
        _heldNames.TryGetValue(system, out var held);
        // A system the galaxy does not know still gets a readable label rather than an empty one.
        var generated = Galaxy.Locate(system)?.Name ?? ClientText.F("system {0}", system);
        var label = NamedPlaces.Label(held, generated, Origin);
        _labelCache[system] = label;
        return label;
    }

    /// <summary>A system's displayed name, cached per system.</summary>
    public string PlaceName(uint system)
    {
        // The origin is checked here too. Otherwise a name cached under the old origin would be
        // served before PlaceLabelOf had a chance to clear it.
        if (_labelOrigin == Origin && _nameCache.TryGetValue(system, out var cached)) return cached;
        var n = ClientText.Name(PlaceLabelOf(system).Shown);
        _nameCache[system] = n;
        return n;
    }

    /// <summary>A body's displayed name under its system's label, falling back to the host's
    /// name when the system is unknown.</summary>
    public string BodyName(uint system, string body)
    {
        // Same origin guard as PlaceName. For a system the galaxy does not know, the host's body
        // string is cached unchanged.
        if (_labelOrigin == Origin && _bodyCache.TryGetValue((system, body), out var cached)) return cached;
        var n = Galaxy.Locate(system) is var loc && loc.HasValue
            ? NamedPlaces.BodyLabel(body, loc.Value.Name, PlaceLabelOf(system))
            : body;
        _bodyCache[(system, body)] = n;
        return n;
    }

    /// <summary>A displayed target: a system name resolves through the system table, a body
    /// through its system's.</summary>
    public string ShownName(uint system, string name) =>
        Galaxy.Locate(system) is var loc && loc.HasValue && name == loc.Value.Name
            ? PlaceName(system)
            : BodyName(system, name);

    /// <summary>An offer with its target under the display rule, so the surfaces that show it
    /// cannot disagree.</summary>
    public JobInfo Shown(JobInfo j) =>
        j.TargetName.Length == 0 || ShownName(j.TargetSystem, j.TargetName) == j.TargetName
            ? j : j with { TargetName = ShownName(j.TargetSystem, j.TargetName) };

    /// <summary>The reason a system's Details card should carry: the why of the contact that
    /// bought the knowledge. Empty before one has been heard.</summary>
    public string PlaceWhy(uint system) => _whys.GetValueOrDefault(system, "");

    /// <summary>Remember a contact's why for the system it describes.</summary>
    private void NoteWhy(uint system, string why) { if (why.Length > 0) _whys[system] = why; }

    /// <summary>True when the text is a name this system answers to: its own, the displayed
    /// name, or any alias the host gave it.</summary>
    public bool PlaceIs(uint system, string text)
    {
        // Trimmed, so " Sol " matches exactly. PlaceMatches does not trim.
        var t = text.Trim();
        // Blank text and unknown systems never match, whatever the aliases.
        if (t.Length == 0 || Galaxy.Locate(system) is not { } loc) return false;
        var label = PlaceLabelOf(system);
        return loc.Name.Equals(t, StringComparison.OrdinalIgnoreCase)
            || PlaceName(system).Equals(t, StringComparison.OrdinalIgnoreCase)
            || label.AlsoCalled.Any(a => a.Equals(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Containment counterpart of <see cref="PlaceIs"/>: the canonical name, the
    /// displayed name, or any alias carrying the text (case-insensitive). Nickname substrings
    /// count on purpose ("frost" finds "Frost's rest"); empty text matches nothing.</summary>
    public bool PlaceMatches(uint system, string text)
    {
        // No trimming here: surrounding spaces must appear in the name to match.
        if (text.Length == 0 || Galaxy.Locate(system) is not { } loc) return false;
        return loc.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
            || PlaceName(system).Contains(text, StringComparison.OrdinalIgnoreCase)
            || PlaceLabelOf(system).AlsoCalled.Any(a => a.Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The nearest elder history site of the local system within 1500 m, or null
    /// when there is none.</summary>
    public uint? NearestElderSite()
    {
        // Measured from the predicted position, not the last authoritative one.
        var me = Predicted.Position;
        uint? best = null;
        // Starting at the limit means sites beyond 1500 m never qualify. A site at exactly the
        // best distance so far replaces it, so ties go to the later site in enumeration.
        var bestD = 1500.0;
        foreach (var s in _historySites.Values)
        {
            // Only these two kinds count as elder sites, and only in the current system.
            if (s.SystemId != SystemId || s.Kind is not (HistorySiteKindCode.FourthSocietyArchive or HistorySiteKindCode.GrazerBoneyard)) continue;
            var d = (new Vec2(s.X, s.Y) - me).Length;
            if (d > bestD) continue;
            best = s.SiteId;
            bestD = d;
        }
        return best;
    }

    public GrazerHerdState? Herd { get; private set; }
    public int HerdUpdates { get; private set; }
    /// <summary>The host's last grazer notice.</summary>
    public GrazerNotice? LastGrazerNotice { get; private set; }
    public int GrazerNotices { get; private set; }
    /// <summary>The system a Titan was last reported in; zero when none.</summary>
    public uint TitanSystem { get; private set; }
    /// <summary>The last Titan gesture and its tick.</summary>
    public (HazardNoticeCode Code, long Tick) TitanGesture { get; private set; }
    /// <summary>The last hazard notice.</summary>
    public HazardNotice? LastHazardNotice { get; private set; }
    /// <summary>Every hazard and minefield gesture you were there for, counted so the main
    /// client can tell a new one from the last.</summary>
    public int HazardNotices { get; private set; }
    /// <summary>
    /// Codes not listed here are ignored; other hazard handling is outside this method.
    /// </summary>
    private void TitanNotice(HazardNotice hazard)
    {
        switch (hazard.Code)
        {
            case HazardNoticeCode.TitanDetected:
                TitanSystem = hazard.SystemId;
                return;
            case HazardNoticeCode.TitanRaise:
            case HazardNoticeCode.TitanSnap:
                TitanSystem = hazard.SystemId;
                // Stamped with the local tick, not the host's, so it compares against this
                // client's Tick.
                TitanGesture = (hazard.Code, Tick);
                return;
            case HazardNoticeCode.TitanGone:
                // Only clears the system if the departure is for the system on record. The gesture
                // is cleared either way.
                if (TitanSystem == hazard.SystemId) TitanSystem = 0;
                TitanGesture = default;
                return;
            case HazardNoticeCode.StarDimmed:
                StarDims[hazard.SystemId] = hazard.Share;
                return;
        }
    }
    /// <summary>
    /// Linear search: the first language with the handle wins, and null is returned when none
    /// matches.
    /// </summary>
    public LanguageInfo? LanguageOf(uint handle) => Languages.FirstOrDefault(l => l.Handle == handle);
    /// <summary>One memoized sheet per alphabet, built on first use from the language's seed
    /// and script.</summary>
    public AlienScript? ScriptOf(uint handle) =>
        _scripts.TryGetValue(handle, out var hit) ? hit
            : LanguageOf(handle) is { } info ? _scripts[handle] = new AlienScript(info.ScriptSeed, (So.Sim.Languages.ScriptSystem)info.Script)
            : null;

    public void QueryLanguages()
    {
        if (Welcome is not null) Send(new LanguageQuery());
    }

    public int NameLayerUpdates { get; private set; }

    /// <summary>
    /// The current system prefers the live layers, but only when there are any. Otherwise the
    /// per-system answers are used, else an empty list.
    /// </summary>
    public IReadOnlyList<NameLayer> NameLayersOf(uint system) =>
        system == SystemId && NameLayersHere.Count > 0 ? NameLayersHere
        : _nameLayers.TryGetValue(system, out var layers) ? layers : Array.Empty<NameLayer>();

    public void QuerySystemNames(uint system)
    {
        // Each other system is asked at most once. The welcome check comes before the Add, so a
        // query made before the welcome does not mark the system as asked.
        if (Welcome is null || system == SystemId || !_layersAsked.Add(system)) return;
        Send(new SystemNamesQuery { Systems = [system] });
    }
    public FamilyGraphView? FamilyGraph { get; private set; }
    public int FamilyGraphViews { get; private set; }

    public void QueryFamilyGraph()
    {
        if (Welcome is not null) Send(new FamilyGraphQuery());
    }

    /// <summary>The reward per jump of a delivery or trade run, rounded away from zero; null
    /// for other job kinds. A target without a hop count counts as one jump.</summary>
    public static long? HaulFeePerJump(So.Sim.World.Galaxy galaxy, JobInfo job)
    {
        // Only delivery and trade runs have a per-jump fee.
        if (job.Kind is not (JobKindCode.Delivery or JobKindCode.TradeRun)) return null;
        var hops = galaxy.JumpHops(job.IssuerSystem);
        // Hops are indexed by system id. An id past the table or a zero count is treated as one
        // jump. Example: reward 1001 over 2 jumps is 500.5, which rounds to 501.
        int k = job.TargetSystem < hops.Length && hops[job.TargetSystem] > 0 ? hops[job.TargetSystem] : 1;
        return (long)Math.Round(job.Reward / (double)k, MidpointRounding.AwayFromZero);
    }

    /// <summary>The herd-behaviour summary: each non-zero mood fraction as a phrase in
    /// a fixed order. Empty when every mood is zero (quiescent).</summary>
    public static string HerdBehaviour(GrazerHerdState herd)
    {
        var parts = new List<string>();
        // A mood appears only when its count is positive, as its share of Total. Example: 3
        // grazing out of 4 shows "grazing 75%".
        void Add(GrazerMood mood, string phrase) { if (herd.Mood[(int)mood] > 0) parts.Add(ClientText.F(phrase, $"{(double)herd.Mood[(int)mood] / herd.Total:P0}")); }
        // Fixed order, not whatever index order GrazerMood happens to be declared in.
        Add(GrazerMood.Graze, "grazing {0}");
        Add(GrazerMood.Drift, "drifting {0}");
        Add(GrazerMood.Flee, "fleeing {0}");
        Add(GrazerMood.Defend, "defending {0}");
        return string.Join(", ", parts);
    }

    public FlownInsuranceView? FlownInsurance { get; private set; }
    public string FlownVoid => FlownMarks?.Void ?? "";
    public int FlownInsuranceViews { get; private set; }
    public RareWreckView? Wrecks { get; private set; }
    public int WreckViews { get; private set; }
    public PodNotice? LastPodNotice { get; private set; }
    public int PodNotices { get; private set; }
    /// <summary>When the pod docks, in seconds on the local clock; zero when no pod is under way.</summary>
    public double PodDocksAt { get; private set; }
    /// <summary>
    /// Both are needed: a docked notice zeroes PodDocksAt, and only an ejection sets it.
    /// </summary>
    public bool InPod => LastPodNotice is { } pod && pod.Kind == PodNoticeCode.Ejected && PodDocksAt > 0;

    private bool HandleHulls(object message)
    {
        switch (message)
        {
            case FlownInsuranceView view: FlownInsurance = view; FlownInsuranceViews++; return true;
            case FlownShipMarks marks: FlownMarks = marks; FlownMarksViews++; return true;
            case RareWreckView wrecks: Wrecks = wrecks; WreckViews++; return true;
            case PodNotice pod:
                LastPodNotice = pod;
                PodNotices++;
                // TickCount64 is milliseconds since boot. Dividing by 1000 puts the docking time
                // on the same seconds clock that PodSecondsLeft reads.
                PodDocksAt = pod.Kind == PodNoticeCode.Ejected ? Environment.TickCount64 / 1000.0 + pod.Seconds : 0;
                if (pod.Kind == PodNoticeCode.Ejected)
                {
                    // Captured at ejection, while OwnFit and the predicted cargo still describe
                    // the lost ship.
                    LostHull = FlownMarks is { Name: { Length: > 0 } shipName }
                        ? shipName + " (" + OwnFit.Hull.Name + ")"
                        : OwnFit.Hull.Name;
                    LostCargoTonnes = Predicted.CargoMass;
                    PodReplaced = pod.Replaced;
                    // The claim moves to this loss and is cleared, so one claim is never reported
                    // against two losses.
                    PodClaim = _flownClaim;
                    _flownClaim = null;
                    PodFrom = (SystemId, Predicted.Position);
                }
                else
                {
                    // Any non-ejection notice starts the window during which PodLines shows the
                    // docked summary.
                    PodDockedAt = Environment.TickCount64 / 1000.0;
                }
                return true;
        }
        return false;
    }

    /// <summary>Where the ship was lost: system and position.</summary>
    public (uint System, Vec2 Position) PodFrom { get; private set; }
    /// <summary>When the pod docked, in seconds on the local clock; zero before it has.</summary>
    public double PodDockedAt { get; private set; }

    public string PodPortName(PodNotice p)
    {
        var system = Galaxy.Find(p.SystemId);
        var port = system?.Bodies.FirstOrDefault(b => b.Id == p.BodyId)?.Name;
        // With no system there is no port either, so the generic hangar text is used.
        if (system is null) return ClientText.T("your hangar");
        return port is not null
            ? ClientText.Name(port) + ", " + ClientText.Name(system.Name)
            : ClientText.Name(system.Name);
    }

    /// <summary>The pod notice as lines: while the pod is under way, and for
    /// <see cref="PodDockedShowSeconds"/> after it docks.</summary>
    public IReadOnlyList<string> PodLines()
    {
        // No notice has ever arrived, so there is nothing to show.
        if (LastPodNotice is not { } pod) return Array.Empty<string>();
        var port = PodPortName(pod);
        if (InPod)
        {
            var lines = new List<string>
            {
                ClientText.F("Ship lost: {0}, its fittings and its hold", LostHull.Length > 0 ? LostHull : ClientText.T("your ship")),
                ClientText.F("Escape pod (it cannot be harmed): docking at {0} in {1} s", port, PodSecondsLeft),
            };
            // A recoverable wreck takes precedence over both the claim text and the insurance
            // wording.
            lines.Add(pod.RareWreck
                ? ClientText.T("The wreck left sections you can recover (Fleet)")
                : ClaimText(PodClaim) ?? (pod.Replaced
                    ? ClientText.T("Insurance paid: your replacement, fitted as it was, waits there")
                    : ClientText.T("Not insured: a ship of yours waiting there, else a starter Workboat")));
            lines.AddRange(CrewLossLines());
            return lines.AsReadOnly();
        }
        // Shown only after a dock has been recorded, and only for PodDockedShowSeconds after it.
        if (PodDockedAt <= 0 || Environment.TickCount64 / 1000.0 - PodDockedAt > PodDockedShowSeconds) return Array.Empty<string>();
        var docked = new List<string>
        {
            pod.Kind == PodNoticeCode.Refuge
                ? ClientText.F("Your pod docked at {0}, a neutral refuge: Services offers Return home", port)
                : pod.Boarded.Length > 0
                    ? ClientText.F("Your pod docked at {0}: you boarded {1}", port, pod.Boarded)
                    : ClientText.F("Your pod docked at {0}: a starter Workboat with its factory fit (the lost ship's fittings and hold are gone)", port),
        };
        if (pod.Kind != PodNoticeCode.Refuge)
        {
            docked.Add(pod.Boarded.Length <= 0
                ? ClientText.T("The Workboat is free; Keep insured on the Ship tile covers your next ship.")
                : !PodReplaced
                    ? ClientText.T("It was waiting here for you, with its own fit and hold.")
                    : PodClaim is { Paid: false }
                        ? ClientText.T("It is the replacement bought from your bank, fitted as the lost ship was.")
                        : ClientText.T("It is your insurance replacement, fitted as the lost ship was."));
        }
        if (LostHull.Length > 0)
        {
            // Under 0.05 t the "0.#" format would print 0, so the cargo clause is dropped.
            docked.Add(LostCargoTonnes > 0.05
                ? ClientText.F("Lost: {0}, its fittings and {1:0.#} t of cargo.", LostHull, LostCargoTonnes)
                : ClientText.F("Lost: {0} and its fittings.", LostHull));
        }
        docked.AddRange(CrewLossLines());
        return docked;
    }

    /// <summary>What the loss meant for each crew member: a pod, or a death with or without a clone.</summary>
    public IEnumerable<string> CrewLossLines()
    {
        if (Crew is not { } crew) yield break;
        foreach (var member in crew.Members)
        {
            // Only the latest service entry decides. An empty history reads as "", which matches
            // neither branch.
            var last = member.Service.Length == 0 ? "" : member.Service[^1];
            if (last == "pod" || member.Status == "pod")
            {
                yield return member.Status == "waiting"
                    ? ClientText.F("{0} reached a pod and waits at {1}", member.Name, SystemName(member.System))
                    : ClientText.F("{0} is in a pod drifting where your ship died; anyone alongside picks it up", member.Name);
            }
            else if (last.StartsWith("died:ship_lost", StringComparison.Ordinal))
            {
                // Negative remaining time is clamped to zero before it becomes hours. Example:
                // 7200 s left shows 2 h.
                yield return member.Status == "cloning"
                    ? ClientText.F("{0} died; their clone wakes at {1} in {2:0} h", member.Name, SystemName(member.System), Math.Max(0L, member.UntilUnixSeconds - crew.NowUnixSeconds) / 3600.0)
                    : ClientText.F("{0} died. No clone was kept.", member.Name);
            }
        }
    }

    public double LostCargoTonnes { get; private set; }
    public bool PodReplaced { get; private set; }
    public InsuranceClaim? PodClaim { get; private set; }
    /// <summary>
    /// Rounded up, so 0.2 s left still shows 1. It is never negative, and always zero outside the
    /// pod.
    /// </summary>
    public int PodSecondsLeft => !InPod ? 0 : (int)Math.Max(0.0, Math.Ceiling(PodDocksAt - Environment.TickCount64 / 1000.0));
    public FlownShipMarks? FlownMarks { get; private set; }
    public int FlownMarksViews { get; private set; }

    public Guid NameShip(uint fleetId, string name) =>
        Command(id => new NameShip { CommandId = id, FleetId = fleetId, Name = name.Length > 64 ? name.Substring(0, 64) : name });
    public Guid QueryWrecks() => Command(id => new RareWreckQuery { CommandId = id });
    public Guid CommandWreck(Guid wreckId, RareWreckCommandCode code) =>
        Command(id => new RareWreckCommand { CommandId = id, WreckId = wreckId, Code = code });

    public LogoutStatus? Logout { get; private set; }
    public bool RejoinedHeldShip { get; private set; }
    /// <summary>
    /// Remaining ticks are divided by 30 and rounded up. Example: 45 ticks left shows 2. It is zero
    /// when there is no calm tick or it has passed.
    /// </summary>
    public int LogoutSecondsLeft =>
        Logout is not { } logout || logout.CalmAtTick <= 0 || logout.CalmAtTick <= Tick
            ? 0
            : (int)Math.Ceiling((logout.CalmAtTick - Tick) / 30.0);
    /// <summary>
    /// The ship stays while logout is disabled or the calm countdown is still running.
    /// </summary>
    public bool LogoutKeepsShip => Logout is { Stays: true } logout && (logout.Disabled || LogoutSecondsLeft > 0);
    public long ArrivalProtectedUntil { get; private set; }
    /// <summary>
    /// Strictly greater, so protection ends on the tick it names.
    /// </summary>
    public bool ArrivalProtected => ArrivalProtectedUntil > Tick;
    public HudTimer? ArrivalTimer => HudReadouts.Arrival(ArrivalProtectedUntil, _arrivalProtectedFrom, Tick, SimConstants.SimulationTickHz);
    public (HudTimer, string)? WantedTimer => HudReadouts.Wanted(Standing?.Wanted, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    public ColonyIncome? ColonyIncome => HudReadouts.Colonies(YourColonies, LedgerSummary);
    public int KillSwitchedRefusals { get; private set; }
    public ReasonCode HeldReason { get; private set; }
    public void ClearRejoined() => RejoinedHeldShip = false;

    private bool HandleIntegrity(object message)
    {
        switch (message)
        {
            case LogoutStatus logout:
                Logout = logout;
                // Latched: it stays true until ClearRejoined, even if later statuses say
                // otherwise.
                if (logout.Rejoined) RejoinedHeldShip = true;
                return true;
            case ArrivalProtection arrival:
                ArrivalProtectedUntil = arrival.UntilTick;
                // The local start tick lets the arrival timer show elapsed progress as well as the
                // end.
                _arrivalProtectedFrom = Tick;
                return true;
            // These refusals are claimed here, ahead of the general receipt case in Deliver. Even
            // a refused chat line with one of these reasons lands here, not in ChatRefusal.
            case CommandReceipt { Accepted: false, Reason: ReasonCode.KillSwitched or ReasonCode.ShipHeld or ReasonCode.LogoutHeld } receipt:
                KillSwitchedRefusals++;
                HeldReason = receipt.Reason;
                LastReceipt = receipt;
                return true;
        }
        return false;
    }

    private void FinishLinkKey()
    {
        // Acts only when the fetch has finished and a connect is waiting. Both are cleared first,
        // so a second call does nothing.
        var fetch = _linkKeyFetch;
        if (fetch is not { IsCompleted: true } || _connectLater is not { } later) return;
        var (host, port, hello) = later;
        _linkKeyFetch = null;
        _connectLater = null;
        if (fetch.IsCompletedSuccessfully && fetch.Result is { } key)
        {
            // The key is installed before Connect so the handshake already uses it.
            _linkLayer.SetHost(key);
            _net.Connect(host, port, hello);
            return;
        }
        // A faulted fetch and a null key both end here, with no connect and a reason recorded.
        DisconnectReason = LinkKeyUnavailable;
    }

    /// <summary>
    /// How far, in metres, the predicted position lies inside the star's keep-out or a body's
    /// or well's clearance circle: zero when the jump is clear.
    /// </summary>
    public double JumpClearMetres()
    {
        var system = Galaxy.Find(SystemId);
        if (system is null) return 0;
        var own = Predicted.Position;
        // Starts at zero, so a position outside every circle reports zero.
        var worst = 0.0;
        void Circle(Vec2 centre, double radius)
        {
            // Positive only inside the circle; the deepest penetration of all circles wins.
            var penetration = radius - (own - centre).Length;
            if (penetration > worst) worst = penetration;
        }
        // The star sits at the origin.
        Circle(Vec2.Zero, system.StarKeepOut);
        // Bodies get a 1500 m margin beyond their radius, and wells a 1000 m margin beyond their
        // proximity radius.
        foreach (var body in Bodies) Circle(body.Position, body.Radius + 1500.0);
        foreach (var well in system.Wells) Circle(well.Centre, well.ProximityRadius + 1000.0);
        return worst;
    }

    /// <summary>One received raw payload.</summary>
    public event Action<byte[]>? RawReceived;

    /// <summary>Translation sheets held.</summary>
    public int LanguageSheets { get; private set; }

    public int TransmissionsReceived { get; private set; }
    /// <summary>The newest comprehension gain.</summary>
    public ComprehensionGain? LastComprehension { get; private set; }
    public int ComprehensionGains { get; private set; }

    internal void SendForTests(object message) => Send(message);
    /// <summary>
    /// Encoded and sent as reliable ordered, so it goes through decoding and the handlers, never
    /// the snapshot path.
    /// </summary>
    internal void DeliverForTests(object message) => Deliver(Wire.Encode(message), DeliveryMethod.ReliableOrdered);
}
