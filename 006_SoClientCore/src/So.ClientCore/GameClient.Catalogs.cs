using LiteNetLib;
using LiteNetLib.Utils;
using So.Contracts;
using So.Catalog;
using So.Link;
using So.Sim;
using So.Sim.Net;
using So.Sim.World;
using So.Sim.Economy;
using So.Sim.Skills;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Social;
using So.Sim.Fleet;
using So.Sim.Survey;

namespace So.ClientCore;

/// <summary>Snapshot-interpolating game client.</summary>
public sealed partial class GameClient : IDisposable, IFleetControl
{
    private Guid _assistantCommand;
    /// <summary>The system and body the Bar was last queried for.</summary>
    private (uint Sys, uint Body)? _barProbed;
    private Task<string>? _renewing;
    /// <summary>Minimum ticks between two chip notices for the same rock.</summary>
    public const int ChipEveryTicks = 7;
    /// <summary>The catalog fetch in flight or finished, for the build in <see cref="_prefetchFor"/>.</summary>
    private Task<CatalogSet>? _prefetch;
    private (long Serial, string Hash)? _prefetchFor;
    private long _prefetchStartedMs;
    /// <summary>
    /// After a catalog switch, outgoing input is held until this instant
    /// (cleared early when a refit arrives).
    /// </summary>
    private long _holdUntilMs;
    private long _craftingViewAt;
    private long _marketViewAt;
    public const int TargetSlackTicks = 2;
    public const int MaxCatchUpTicks = 4;
    public const int ResyncTicks = 8;
    public const double SmoothingSeconds = 0.12;
    public const int StaleTicks = 60;
    public const int StaleClockTicks = 120;
    private const int History = 128;
    private readonly NetManager _net;
    private (string, int, NetDataWriter)? _connectLater;
    private Task<LinkPublicKey>? _linkKeyFetch;
    private long _fieldTick;
    private OrbitTable _orbits;
    private PilotState _pilot;
    private NetPeer? _peer;
    private bool _hasState;
    private double _accumulator;
    private long _lastSnapshotTick;
    private long _nextPing;
    private Snapshot _pending;
    private readonly string _build;
    private readonly LinkConditions _link;
    private readonly Random _linkRandom;
    private IReadOnlyList<GravityWell>? _wellsAt;
    /// <summary>Ticks after which an unchanged view request is sent again.</summary>
    public const int ViewResendTicks = 15;
    /// <summary>The view we last asked for.</summary>
    private ViewRect? _viewSent;
    public const int StaleAsteroidTicks = 450;
    public const double StaleAsteroidRange = 4000;
    public const double CoarseClearRange = 3500;
    public const int CoarseSettleTicks = 90;
    public const int MaxChatHistory = 200;
    private long _jumpHeld;
    private bool _escortsPace;
    private int _chainLeft;
    private int _chainCovers;
    private long _chainUntil;
    private (int, int)? _chainHop;
    public const int EscortsPaceSlackTicks = 6;
    private Dictionary<uint, string>? _peopleBookAt;
    private Dictionary<string, (StandingLevel, bool)>? _peopleTiers;
    private StandingView? _dangerFrom;
    private PilotStanding? _dangerStanding;
    private StandingView? _dangerStandingFrom;
    private int _hiddenRev;
    private Guid _dockCommand;
    private uint _dockAsked;
    public const int BerthHoldTicks = 5400;
    private const string DroneSpecies = "breaker_drones";
    public const double PodDockedShowSeconds = 90;
    private long _arrivalProtectedFrom;
    public const string LinkKeyUnavailable = "link_key_unavailable";
    public const string CredentialTooLarge = "credential_too_large";
    private const int ConnectRequestHeader = 46;
    public const string SignalHuntingId = "survey.signal_hunting";
    private long _droneAt;
    private (uint, int, IReadOnlyList<LodeSite>) _lodeList;
    private BeltStockView? _stock;
    private InsuranceClaim? _flownClaim;
    private Fit? _biased;
    public const int MaxServerNotices = 200;
    private bool _hallFromChat;
    private (uint, uint)? _hallProbed;
    private bool _printRealms;
    private DateTimeOffset? _renewAt;
    private DateTimeOffset _expiresAt;
    public const string GateNavigationId = "flight.gate_navigation";
    private (uint, Fit, Fit, int, double)? _hackChance;
    public const string TargetAnalysisId = "weapons.target_analysis";
    private uint _padsSystem;
    public const int MaxRecent = 32;
    private bool _printStanding;
    private SovereignView? _sovereign;
    private SovereignHail? _hail;
    private const int ViewMoveDivisor = 10;
}
partial class GameClient
{
    public const double WreckCell = 300;
    public const double AppraiseEverySeconds = 2;
    private uint _wreckMarksSystem;
    private DateTime _appraisedAt;
    private uint _appraisedPiece;

    private bool HandleAssistant(object message)
    {
        if (message is AssistantReply ar)
        {
            Assistant = ar;
            AssistantReplies++;
            // Only a reply to the latest ask clears the pending question. Replies to older asks
            // leave it set.
            if (ar.RequestId == AssistantPending) AssistantPending = default;
            // A plan carries the command id its receipt will name.
            if (ar.Kind == AssistantReplyKind.Preview) { _assistantCommand = ar.CommandId; AssistantReceipt = null; }
            return true;
        }
        else if (message is CommandReceipt cr && cr.CommandId != default
                                              && cr.CommandId == _assistantCommand)
        { AssistantReceipt = cr; LastReceipt = cr; return true; }
        return false;
    }

    private bool HandleAmmo(object message)
    {
        if (message is MagazineStatus ms)
        {
            Magazines = ms.Weapons;
            MagazineUpdates++;
            return true;
        }
        else if (message is RestockResult rr)
        {
            LastRestock = rr;
            Credits = rr.Balance;
            return true;
        }
        else if (message is Bursts bb)
        {
            // Keeps only rows within 150 ticks of the new batch's tick, pruning before the batch
            // is added.
            _bursts.RemoveAll(r => bb.Tick - r.Item1 > 150);
            foreach (var row in bb.Items) _bursts.Add((bb.Tick, row));
            return true;
        }
        return false;
    }
}
/// <summary>Mining preference and customs checks.</summary>
partial class GameClient
{
    public SensorFilter? AutoMinePrefer { get; set; }

    public double HoldPoints => CustomsView.HoldPoints(OwnFit, Skills);

    public bool CarriesContraband => CustomsView.CarriesContraband(Jobs);

    /// <summary>Whether entering <paramref name="system"/> would meet a customs
    /// picket that classes something in the hold as contraband.</summary>
    public bool CarriesContrabandInto(uint system)
    {
        if (CarriesContraband) return true;
        var picket = CustomsView.Picket(Galaxy, system);
        // Without a picket in that system, or without a market view, only the job check above can
        // report contraband.
        if (picket is null || Market is not { } market) return false;
        // Hold rows under 1e-6 tonnes are ignored as residue. A class number above zero under the
        // picket's origin counts as contraband.
        return market.Hold.Any(h => h.Tonnes > 1e-6
            && EconomyCatalog.ClassNumber(EconomyCatalog.Default.ClassOf(h.Commodity, picket.Origin)) > 0);
    }
}
/// <summary>Admin commands and their answers.</summary>
partial class GameClient
{
    public AdminStatus? Admin { get; private set; }
    public AdminLookupResult? LastLookup { get; private set; }
    public AdminAuditView? LastAudit { get; private set; }
    /// <summary>The receipt of the last admin command this client sent.</summary>
    public CommandReceipt? AdminReceipt { get; private set; }
    public int AdminReceipts { get; private set; }

    public Guid AdminElevate(string code) =>
        AdminCommand(id => new AdminElevate { CommandId = id, Code = code.Trim() });

    public Guid AdminRequest(AdminRequest request) =>
        AdminCommand(id => request with { CommandId = id });

    private Guid AdminCommand(Func<Guid, object> make)
    {
        var id = Guid.CreateVersion7();
        _adminCommands.Add(id);
        // At 64 outstanding ids the whole set is forgotten, this new id included. Receipts for
        // forgotten ids then fall through to other handlers.
        if (_adminCommands.Count > 64) _adminCommands.Clear();
        // The id is recorded and returned even when nothing is sent because there is no welcome
        // yet.
        if (Welcome is not null) Send(make(id));
        return id;
    }

    private bool HandleAdmin(object message)
    {
        switch (message)
        {
            case AdminStatus status:
                Admin = status;
                return true;
            case AdminLookupResult lookup:
                LastLookup = lookup;
                return true;
            case AdminAuditView audit:
                LastAudit = audit;
                return true;
            case AdminNotice notice:
                AdminNotices.Add(notice);
                // Keeps the 20 newest notices, dropping the oldest first.
                if (AdminNotices.Count > 20) AdminNotices.RemoveAt(0);
                return true;
            // Removing the id both matches and consumes it, so a repeated receipt for the same
            // command is not counted twice.
            case CommandReceipt receipt when _adminCommands.Remove(receipt.CommandId):
                AdminReceipt = receipt;
                AdminReceipts++;
                return true;
            default:
                return false;
        }
    }
}
/// <summary>Alert settings.</summary>
partial class GameClient
{
    public AlertSettings? AlertSettings { get; private set; }
    public int AlertSettingsVersion { get; private set; }

    public void QueryAlerts()
    {
        if (Welcome is not null) Send(new AlertQuery { Fresh = true });
    }

    public Guid Alert(AlertCommandCode code) =>
        Command(id => new AlertCommand { CommandId = id, Code = code, Revision = AlertSettings?.EmailRevision ?? 0 });

    private bool HandleAlerts(object message)
    {
        if (message is not AlertSettings settings) return false;
        AlertSettings = settings;
        AlertSettingsVersion++;
        return true;
    }
}
partial class GameClient
{
    /// <summary>The last report from your assistant.</summary>
    public AssistantReply? Assistant { get; private set; }
    /// <summary>Replies received.</summary>
    public int AssistantReplies { get; private set; }
    /// <summary>The confirmed command the assistant just ran (null until one runs).</summary>
    public CommandReceipt? AssistantReceipt { get; private set; }
    /// <summary>The question outstanding (default when every ask is answered).</summary>
    public Guid AssistantPending { get; private set; }

    /// <summary>Ask the assistant — or, with <paramref name="helpOnly"/>,
    /// ask only for help.</summary>
    public Guid AskAssistant(string text, bool helpOnly = false)
    {
        var id = Guid.CreateVersion7();
        // With no welcome the id is returned but nothing is sent and the pending question is
        // unchanged.
        if (Welcome is null) return id;
        text = text.Trim();
        // Trimmed first, then cut to 200 characters, so surrounding whitespace does not use up the
        // limit.
        if (text.Length > 200) text = text[..200];
        AssistantPending = id;
        Send(new AssistantAsk { RequestId = id, Text = text, HelpOnly = helpOnly });
        return id;
    }

    /// <summary>Confirm the pending plan by its id.</summary>
    public void ConfirmAssistant(Guid planId)
    {
        if (Welcome is not null && planId != default) Send(new AssistantConfirm { PlanId = planId });
    }

    /// <summary>Cancel the pending plan.</summary>
    public void CancelAssistant(Guid planId)
    {
        if (Welcome is not null && planId != default) Send(new AssistantCancel { PlanId = planId });
        // The held reply is dropped even when nothing was sent.
        Assistant = null;
    }

    /// <summary>Report a failed action, with a note of at most 500 characters.</summary>
    public void ReportAssistant(Guid requestId, string note)
    {
        if (Welcome is not null)
            Send(new AssistantReport { RequestId = requestId, Note = note.Length > 500 ? note[..500] : note });
    }
}
/// <summary>Reload: the loaded stock and the latest restock's result.</summary>
partial class GameClient
{
    public int MagazineUpdates { get; private set; }
    public RestockResult? LastRestock { get; private set; }

    /// <summary>Recent bursts the server reported, with the tick they arrived at.</summary>
    public IReadOnlyList<(long Tick, BurstInfo Row)> RecentBursts => _bursts;

    /// <summary>Ask the server to top off every loaded weapon from your credits.</summary>
    public Guid RestockRounds() => Command(id => new RestockRounds { CommandId = id });

    /// <summary>Whether driver <paramref name="k"/> is clear to fire: true when
    /// the mount carries no magazine at all or any live weapon still has
    /// rounds.</summary>
    public bool DriverLoaded(int k)
        => k >= Magazines.Count || Magazines[k].Full == 0 || Magazines[k].Shots > 0;
}
partial class GameClient
{
    /// <summary>The last station bar view.</summary>
    public BarView? Bar { get; private set; }
    /// <summary>How many bar views the server sent.</summary>
    public int BarViews { get; private set; }

    /// <summary>The bar view for that body in that system, when it has a
    /// bar, can build one, or has a build time set.</summary>
    public BarView? BarHere(uint system, uint body) =>
        Bar is { } b && b.SystemId == system && b.BodyId == body
        && (b.Kind != BarKindCode.None || b.CanBuild || b.BuildReadyUnixSeconds > 0)
            ? b : null;

    /// <summary>Query the bar once per system and body.</summary>
    public void ProbeBar(uint system, uint body)
    {
        // Repeated probes for the same system and body send nothing until ForgetBar or a probe
        // elsewhere.
        if (_barProbed is { Sys: var s, Body: var b } && s == system && b == body)
            return;
        _barProbed = (system, body);
        QueryBar();
    }

    /// <summary>Let the next probe ask again, and drop the held view.</summary>
    public void ForgetBar()
    {
        _barProbed = null;
        Bar = null;
    }

    /// <summary>Re-read the station's bar.</summary>
    public Guid QueryBar() => Command(id => new BarCommand { CommandId = id, Kind = BarCommandCode.Query });

    public Guid BetAtBar(int pick, long stake, long round)
        => Command(id => new BarCommand { CommandId = id, Kind = BarCommandCode.Bet, Pick = pick, Stake = stake, Round = round });

    public Guid BuyTip(int grade)
        => Command(id => new BarCommand { CommandId = id, Kind = BarCommandCode.Tip, Grade = grade });

    /// <summary>Build a bar on this body.</summary>
    public Guid BuildBar() => Command(id => new BarCommand { CommandId = id, Kind = BarCommandCode.Build });

    private bool HandleBar(object message)
    {
        if (message is BarView b) { Bar = b; BarViews++; return true; }
        return false;
    }
}
partial class GameClient
{
    /// <summary>The latest bay and its movable craft.</summary>
    public BayView? Bays { get; private set; }
    /// <summary>How many bay views the server sent.</summary>
    public int BayViews { get; private set; }

    public IReadOnlyDictionary<uint, CraftEntry> Craft => _craft;

    public bool HasBays => Bays?.Bays is { Length: > 0 };

    /// <summary>The Craft catalog row of the company with that ship id, if the
    /// ship is one we know.</summary>
    public CraftDef? CraftOf(uint shipId) =>
        _craft.TryGetValue(shipId, out var e) ? CraftCatalog.Find(e.CraftId) : null;

    /// <summary>Launch the craft of one bay.</summary>
    public Guid LaunchCraft(int bay = 0, LaunchOnlyCode only = LaunchOnlyCode.All) =>
        Command(id => new BayCommand { CommandId = id, Command = BayCommandCode.Launch, Bay = bay, Only = only });

    /// <summary>Recall launched craft.</summary>
    public Guid RecallCraft() => Command(id => new BayCommand { CommandId = id, Command = BayCommandCode.Recall });

    /// <summary>Buy deployable craft of one type from the wallet.</summary>
    public Guid BuyCraft(string craftId, int count) =>
        Command(id => new BuyCraft { CommandId = id, CraftId = craftId, Count = count });

    /// <summary>Load craft into a bay, or with <paramref name="unload"/> return them.</summary>
    public Guid LoadCraft(string craftId, int count, bool unload = false) =>
        Command(id => new LoadCraft { CommandId = id, CraftId = craftId, Count = count, Unload = unload });
}
partial class GameClient
{
    private bool HandleBayCraft(object message)
    {
        if (message is BayView bv)
        {
            Bays = bv;
            BayViews++;
            return true;
        }

        if (message is CraftShips cs)
        {
            // Order matters. A full list clears first, then removals apply, then entries. An id
            // both removed and listed ends up present.
            if (cs.Full) _craft.Clear();
            foreach (var id in cs.Removed) _craft.Remove(id);
            foreach (var e in cs.Entries) _craft[e.ShipId] = e;
            return true;
        }

        return false;
    }

    private Fit? CraftFit(uint shipId) => CraftOf(shipId)?.Fit;

    /// <summary>The display name for a known craft ship, with its clock while
    /// downed; <c>null</c> for any ship id we don't know, so the caller's
    /// own word stands.</summary>
    private string? CraftLabel(uint shipId)
    {
        // An unknown ship, or a craft id missing from the catalog, yields null so the caller's own
        // label stands.
        if (!_craft.TryGetValue(shipId, out var e) || CraftCatalog.Find(e.CraftId) is not { } def) return null;
        var name = e.Yours ? ClientText.F("Your {0}", ClientText.Name(def.Name).ToLowerInvariant())
            : ClientText.Name(def.Name);
        if (e.State != CraftStateCode.Downed) return name;
        // Whole seconds left, clamped so a passed deadline shows 0:00. Integer division drops the
        // partial second. For example, 125 s left prints as "2:05".
        var left = Math.Max(0L, (e.UntilTick - Tick) / SimConstants.SimulationTickHz);
        var clock = $"{left / 60}:{left % 60:00}";
        return ClientText.F(e.Claimable ? "{0} · claimable {1}" : e.Yours ? "{0} · recover {1}" : "{0} · deactivated, claimable in {1}", name, clock);
    }
}
partial class GameClient
{
    /// <summary>Seconds left in a rock's fracture stage, counted from when it
    /// was last seen (0 for an unfractured or unknown rock).</summary>
    public double FractureSecondsLeft(uint rock)
    {
        if (!_asteroids.TryGetValue(rock, out var a) || !a.Fractured) return 0;
        // A rock never stamped as seen counts as seen this tick, so its elapsed time is zero.
        // Elapsed ticks are divided by 30, so 90 ticks gives 3 s. The result never goes below
        // zero.
        var elapsed = (Tick - _asteroidSeen.GetValueOrDefault(rock, Tick)) / 30d;
        return System.Math.Max(0, a.FractureSeconds - elapsed);
    }

    /// <summary>The next folded rock chip, if any arrived since this was last
    /// asked — in arrival order.</summary>
    public bool TryTakeChippedRock(out RockChipped chipped) => _chipped.TryDequeue(out chipped!);

    /// <summary>
    /// Fold one sampled rock's share change into the chip queue. A fracture
    /// starting is queued at once; a rock being cut by a beam right now is
    /// skipped; other cuts accumulate until <see cref="ChipEveryTicks"/> has
    /// passed since the rock's last chip.
    /// </summary>
    private void NoteRockChange(in AsteroidView was, in AsteroidView now)
    {
        var cut = was.Share - now.Share;
        bool begun = now.Fractured && !was.Fractured;
        // Share losses under 0.0005, and share gains, are ignored unless a fracture has just
        // started.
        if (cut < 0.0005 && !begun) return;
        bool cuttingNow = !begun && BeamCutting(now.Id);
        // A cut made while a beam is on the rock is dropped, not owed, so it never appears in a
        // later chip.
        if (cuttingNow)
            return;
        // A rock with no entry reads as zero owed and last chip at tick 0, so its first change
        // passes the throttle once Tick reaches ChipEveryTicks.
        _chipOwed.TryGetValue(now.Id, out var owed);
        owed.Item1 += Math.Max(0, cut);
        // Inside the throttle window the cut is only added to the amount owed. A fracture start
        // skips this and is queued at once.
        if (!begun && Tick - owed.Item2 < ChipEveryTicks) { _chipOwed[now.Id] = owed; return; }
        // Resets the owed amount and stamps this tick as the rock's last chip. The queued notice
        // below still carries the total owed, including this cut.
        _chipOwed[now.Id] = (0, Tick);
        // Caps the table at 256 rocks. Clearing drops every rock's unreported cut and throttle
        // stamp together.
        if (_chipOwed.Count > 256) _chipOwed.Clear();
        _chipped.Enqueue(new RockChipped(now, owed.Item1, begun));
        while (_chipped.Count > MaxRecent) _chipped.Dequeue();
    }

    /// <summary>Whether a rock is being cut this tick — by our own beam, or by
    /// any other pilot's beam targeting it as of their last sample.</summary>
    private bool BeamCutting(uint rock)
    {
        // Our own beam counts only while firing at this exact rock. Remote pilots are judged from
        // their last sampled combat state.
        if ((OwnFlags & ShipFlags.Firing) != 0 && OwnTarget == rock) return true;
        foreach (var r in Remotes)
            if ((r.Combat.Flags & ShipFlags.Firing) != 0 && r.Combat.Target == rock) return true;
        return false;
    }

}
/// <summary>Coordinated catalog switches: the client loads the announced
/// content first, then answers the server with whether the hash matched.</summary>
public sealed partial class GameClient
{
    /// <summary>Whether a switch also replaces the process-wide active catalog.</summary>
    public bool CatalogSwitchIsProcessWide { get; init; }
    /// <summary>Where catalog bodies come from, given a serial and hash;
    /// null when unavailable. Runs off-thread.</summary>
    public Func<long, string, CatalogFiles?>? CatalogSource { get; set; }
    public Action<long, string>? CatalogAnnounced { get; set; }
    /// <summary>The latest announce (null until one arrives).</summary>
    public CatalogNotice? LatestCatalog { get; private set; }
    public int CatalogSwitches { get; private set; }
    public int CatalogSwitchesRefused { get; private set; }

    /// <summary>Switch the design data this client simulates with. The
    /// process-wide active catalog follows only when
    /// <see cref="CatalogSwitchIsProcessWide"/> is set.</summary>
    public void SwitchCatalogs(CatalogSet next)
    {
        ArgumentNullException.ThrowIfNull(next);
        SimCatalogs.Load(next);
        Catalogs = next;
        // Skills are rebound to the new set's skill part so skill lookups follow the switch.
        Skills.Bind(next.Get<SkillCatalog>(SkillCatalog.Part));
        // The process-wide active catalog is replaced last, and only when this client is
        // configured to do so.
        if (CatalogSwitchIsProcessWide) CatalogSet.SetActive(next);
    }

    /// <summary>Scope work to this client's catalog rather than the active one.</summary>
    public CatalogSet.Scope UseCatalogs() => CatalogSet.Use(Catalogs);

    private bool HandleCatalogs(object message)
    {
        switch (message)
        {
            case CatalogNotice notice:
            {
                LatestCatalog = notice;
                // Start fetching now, off the hot path.
                if (notice.Hash != Catalogs.Hash) Prefetch(notice.Serial, notice.Hash);
                CatalogAnnounced?.Invoke(notice.Serial, notice.Hash);
                return true;
            }
            case CatalogSwitch ask:
                AnswerSwitch(ask);
                return true;
            default:
                return false;
        }
    }

    private void Prefetch(long serial, string hash)
    {
        // Read once into a local so the background fetch uses the source present now, even if the
        // property is reassigned before it runs.
        var source = CatalogSource;
        if (source is null) return;
        // Already fetching or fetched this build:
        if (_prefetchFor is (var s, var h) && s == serial && h == hash
            && (_prefetch is not { IsCompleted: true } || _prefetch is { IsCompletedSuccessfully: true, Result: not null }))
            return;
        _prefetchFor = (serial, hash);
        // Starts the two-second budget that the switch answer waits against. It is reset on every
        // fresh fetch, including retries.
        _prefetchStartedMs = Clock.ElapsedMilliseconds;
        _prefetch = Task.Run(() =>
        {
            var files = source(serial, hash);
            // Bodies whose own hash differs from the one asked for become null, so a mismatched
            // set is never loaded or switched to.
            if (files is null || files.Hash != hash) return null;   // never load a lie
            return SimCatalogs.Load(CatalogSet.From(files));
        });
    }

    /// <summary>Answer a switch request: acknowledge when the set is already
    /// loaded, otherwise wait briefly for the prefetch and switch on a hash
    /// match, refusing when it isn't ready.</summary>
    private void AnswerSwitch(CatalogSwitch ask)
    {
        CatalogSet? next = null;
        // Nothing to load, so the current set is reused and acknowledged without waiting or
        // fetching.
        if (ask.Hash == Catalogs.Hash) next = Catalogs;                 // already there: an ack
        else
        {
            Prefetch(ask.Serial, ask.Hash);
            try
            {
                // Wait out what remains of two seconds since the fetch began.
                var wait = TimeSpan.FromSeconds(2)
                    - TimeSpan.FromMilliseconds(Clock.ElapsedMilliseconds - _prefetchStartedMs);
                // Blocks the caller for at most the part of the two-second budget that is left
                // since the fetch began. Once that budget is spent (wait at or below zero), only a
                // task that has already completed is used. For example, a fetch started 1.5 s ago
                // gets 0.5 s more; one started 3 s ago gets no wait. A null result means the set
                // was unavailable, and the refusal below handles it.
                if (_prefetch is { } t && (t.IsCompleted || (wait > TimeSpan.Zero && t.Wait(wait))))
                    next = t.Result;        // null == unavailable: refused below
            }
            catch (AggregateException) { next = null; }
        }
        // Refuses both when nothing is ready in time and when the loaded set's hash differs from
        // the request. The refusal leaves the current catalogs untouched.
        if (next is null || next.Hash != ask.Hash)
        {
            CatalogSwitchesRefused++;
            Send(new CatalogSwitched { Serial = ask.Serial, Hash = ask.Hash, Ok = false });
            return;
        }
        // On the acknowledge path the set is already loaded and in use, so switching again is
        // skipped.
        if (!ReferenceEquals(next, Catalogs)) SwitchCatalogs(next);
        CatalogSwitches++;
        // Input goes out as none for up to 2000 ms after any acknowledged switch, including a bare
        // acknowledgement. A refit arriving clears this early.
        _holdUntilMs = Clock.ElapsedMilliseconds + 2000;
        Send(new CatalogSwitched { Serial = ask.Serial, Hash = ask.Hash, Ok = true });
    }

    /// <summary>The catalog-switch hold: for up to 2 s after a switch, input
    /// goes out as <see cref="ShipInput.None"/>.</summary>
    private ShipInput CatalogHold(ShipInput input) =>
        _holdUntilMs > 0 && Clock.ElapsedMilliseconds < _holdUntilMs ? ShipInput.None : input;

    /// <summary>A refit arrived: the hold ends.</summary>
    private void CatalogRefitArrived() => _holdUntilMs = 0;
}
/// <summary>The charting surface: chart commands go over the wire, and the
/// answers are held here.</summary>
public sealed partial class GameClient
{
    /// <summary>The latest chart answer.</summary>
    public ChartView? Charts { get; private set; }
    /// <summary>The most recent chart notices (up to 16).</summary>
    public IReadOnlyList<ChartNotice> ChartNotices => _chartNotices;
    /// <summary>How many ChartNotices arrived.</summary>
    public int ChartNoticeCount { get; private set; }
    /// <summary>Readings whose window is still open.</summary>
    public IReadOnlyList<ThroatReadingInfo> ThroatReadings =>
        _readings.Where(r => r.ClosesTick > Tick).ToArray();

    private bool HandleCharts(object message)
    {
        switch (message)
        {
            case ChartView view:
                Charts = view;
                return true;
            case ChartNotice notice:
                _chartNotices.Add(notice);
                // Keeps the 16 newest notices. The count keeps rising past that.
                if (_chartNotices.Count > 16) _chartNotices.RemoveAt(0);
                ChartNoticeCount++;
                return true;
            case ThroatReadingInfo row:
                // Expired readings are pruned on every arrival, before the new row is placed.
                _readings.RemoveAll(r => r.ClosesTick <= Tick);
                if (!row.Second) _readings.Add(row);
                else
                {
                    // A second reading replaces the earlier second reading for the same lane pair,
                    // keeping that entry's reading id. If there is none, it is added.
                    var i = _readings.FindIndex(r => r.Second && r.LaneA == row.LaneA && r.LaneB == row.LaneB);
                    if (i >= 0) _readings[i] = row with { ReadingId = _readings[i].ReadingId };
                    else _readings.Add(row);
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Send a chart action by kind. <paramref name="chartId"/> and
    /// <paramref name="entryId"/> name a chart and an entry;
    /// <paramref name="confirm"/> confirms the action.
    /// </summary>
    public Guid ChartAction(ChartCommandCode kind, uint siteId = 0, Guid chartId = default,
        Guid entryId = default, bool confirm = false)
        => Command(id => new ChartCommand { CommandId = id, Kind = kind, SiteId = siteId,
            ChartId = chartId, EntryId = entryId, Confirm = confirm });

    /// <summary>Systems at the edge.</summary>
    public IReadOnlySet<uint> EdgeSystems => _edgeSystems;

    /// <summary>Copy a sector chart.</summary>
    public Guid CopySector(uint system)
        => Command(id => new ChartCommand { CommandId = id, Kind = ChartCommandCode.Copy, Chart = ChartKindCode.Sector, SystemId = system });

    /// <summary>Sell a sector chart.</summary>
    public Guid SellSector(uint system)
        => Command(id => new ChartCommand { CommandId = id, Kind = ChartCommandCode.Sell, Chart = ChartKindCode.Sector, SystemId = system, Confirm = true });

    /// <summary>Copy or sell a lane chart.</summary>
    public Guid LaneAction(ChartCommandCode kind, uint a, uint b, bool confirm = false)
        => Command(id => new ChartCommand { CommandId = id, Kind = kind, Chart = ChartKindCode.Lane, SystemId = a, SiteId = b, Confirm = confirm });

    /// <summary>Ask for the current chart view.</summary>
    public Guid QueryCharts() => ChartAction(ChartCommandCode.Query);

    /// <summary>Launch a probe.</summary>
    public Guid LaunchProbe()
        => Command(id => new ProbeCommand { CommandId = id });

    /// <summary>The chart id a chart result row names, if any.</summary>
    public static Guid? ChartIdOf(string item) =>
        SiteCharts.TryItem(item, out _, out var id) ? id : null;

    /// <summary>How a site's capacity came to be known.</summary>
    public static string LearnedLine(SiteLearnedCode how)
    {
        string capacity = ClientText.T(how switch
        {
            SiteLearnedCode.Chart => "read from a chart",
            SiteLearnedCode.Shared => "shared by your party",
            SiteLearnedCode.Library => "read from the alliance library",
            SiteLearnedCode.Scout => "a scout's report",
            SiteLearnedCode.Public => "published by the institute",
            _ => "found by deep survey",
        });
        return capacity;
    }

}
public sealed partial class GameClient
{
    /// <summary>Every polity as this client knows it.</summary>
    public IReadOnlyDictionary<uint, CivView> CivViews => _civViews;
}
