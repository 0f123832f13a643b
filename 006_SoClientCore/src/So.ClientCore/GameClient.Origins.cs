namespace So.ClientCore;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using So.Contracts;
using So.Sim.Augments;
using So.Sim.Fitting;
using So.Sim.Logistics;
using So.Sim.Mining;
using So.Sim.World;

/// <summary>
/// Thin, headless game client. Owns networking and local mirrors of the public protocol types.
/// A viewer window or any future client draws what this exposes.
/// </summary>
public sealed partial class GameClient : IDisposable, IFleetControl
{
    // Market-side messages: broker listings, trade results, price history, mail, relocation.
    private bool OnMarkets(object message)
    {
        switch (message)
        {
            case BrokerView broker:
                Broker = broker;
                BrokerViews++;
                // Labels from listings, orders and storage are noted in one pass.
                NoteLexiconLabels(broker.Listings.Select(l => (l.Item, l.Label))
                    .Concat(broker.Orders.Select(o => (o.Item, o.Label)))
                    .Concat(broker.Storage.Select(s => (s.Item, s.Label))));
                return true;
            case BrokerResult result:
                LastBrokerResult = result;
                // The balance in the trade result replaces the credits shown.
                Credits = result.Balance;
                return true;
            case PriceHistory prices:
                Prices = prices;
                return true;
            case MailView mail:
                Mail = mail;
                NoteLexiconLabels(mail.Parcels.Select(p => (p.Item, p.Label)));
                return true;
            case RelocationInfo relocation:
                LastRelocation = relocation;
                return true;
            default:
                return false;
        }
    }

    /// <summary>The latest job boards the server sent, or null before any arrived.</summary>
    public BoardsView? LiveBoards { get; private set; }

    /// <summary>How many board views have arrived — a monotonic count the viewer differences.</summary>
    public int LiveBoardUpdates { get; private set; }

    /// <summary>Ask the server for the job boards in reach.</summary>
    public Guid QueryBoards() => Command(id => new BoardsQuery { CommandId = id });

    private void OnBoardsView(BoardsView v)
    {
        LiveBoards = v;
        LiveBoardUpdates++;
        // Every board is remembered with the view's own timestamp, not local time.
        foreach (var board in v.Boards)
            SeenBoards.Remember(board, v.AtUnixSeconds);
    }

    /// <summary>The end tick of the EMP pulse on this character (sim/07 §3.8.2).</summary>
    public long EmpUntilTick { get; private set; }

    /// <summary>After the pulse, the tick until which a second pulse does nothing (sim/07 §3.8.2).</summary>
    public long EmpImmuneUntilTick { get; private set; }

    /// <summary>The power preset in effect (sim/07 §3.8.4), as last set or reported by the server.</summary>
    public PowerBias PowerBias { get; private set; }

    /// <summary>Whether the last tick applied has an EMP pulse in progress for this character
    /// (sim/07 §3.8.2).</summary>
    public bool EmpAffected => Tick < EmpUntilTick;

    /// <summary>Set the power preset (§3.8.4) locally and tell the server.</summary>
    public void SetPowerBias(PowerBias bias)
    {
        // This is set locally before the server answers. The next CombatStatus overwrites it with
        // the server's bias.
        PowerBias = bias;
        Command(id => new PowerBiasCommand { CommandId = id, Bias = (PowerBiasCode)bias });
    }

    /// <summary>The presets in cycle order (§3.8.4), wrapping.</summary>
    public static PowerBias NextBias(PowerBias b) => (PowerBias)(((byte)b + 1) % 4);

    /// <summary>The last CombatStatus received (sim/07 §3.4E, §3.8.4), or null before one arrived.</summary>
    public CombatStatus? HackStatus { get; private set; }

    /// <summary>The active hack statuses as display lines with their icons — empty when nothing
    /// is active.</summary>
    public IReadOnlyList<(string Icon, string Text, bool Hidden)> HackStatusLines()
    {
        var lines = new List<(string Icon, string Text, bool Hidden)>();
        // No status received yet gives an empty list, the same as nothing active.
        if (HackStatus is not { } status) return lines;
        // Ticks are turned into seconds at 30 per second: 90 ticks left shows as "3 s". Only the
        // hacked line is marked hidden.
        if (status.HackedUntilTick > Tick)
            lines.Add(("icon_status_disabled_system",
                ClientText.F("HACKED: your {0} offline {1:0} s", SystemWord(status.HackedSystem), (status.HackedUntilTick - Tick) / 30.0),
                true));
        if (status.SlippedUntilTick > Tick)
            lines.Add(("icon_status_slipped", ClientText.F("SLIPPED: no hold catches you for {0:0} s", (status.SlippedUntilTick - Tick) / 30.0), false));
        if (status.ColoursUntilTick > Tick)
            lines.Add(("icon_status_false_colours", ClientText.F("FALSE COLOURS: {0} patrols read you Neutral, {1:0} s", status.ColoursPower, (status.ColoursUntilTick - Tick) / 30.0), false));
        // A forged berth shows only while its time runs and a body is named. A zero ForgedBody
        // hides it even within the time.
        if (status.ForgedUntilTick > Tick && status.ForgedBody != 0)
            lines.Add(("icon_status_forged_clearance", ClientText.T("FORGED BERTH held: services only"), false));
        return lines;
    }

    /// <summary>Whether the Power management skill has arrived on this character (sim/07 §3.8.4) —
    /// before it, only the balanced preset is choosable.</summary>
    public bool BiasPresetsUnlocked => Skills.LiveRank("weapons.power_management") >= 1;

    // Tackle links, the tactical read and the combat status ride the ship feed.
    private bool HandleModuleFamilies(object message)
    {
        switch (message)
        {
            case TackleLinks links:
                Links = links.Links;
                return true;
            case TacticalRead read:
                Tactical = read;
                return true;
            case CombatStatus status:
                EmpUntilTick = status.EmpUntilTick;
                EmpImmuneUntilTick = status.EmpImmuneUntilTick;
                // The server's reported bias replaces any local choice made by SetPowerBias.
                PowerBias = (PowerBias)status.Bias;
                ApplyTackleStatus(status);
                HackStatus = status;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Whether the primary star of the current system is a bright one.</summary>
    private bool BrightPrimary
    {
        get
        {
            // A system the galaxy does not know counts as not bright.
            var primary = Galaxy.Find(SystemId);
            return primary is not null && FrameSpecials.Bright(primary.Star);
        }
    }

    /// <summary>The name shown for a ship: an AI or Organics ship we hold no server name for is
    /// named through the name view, everything else as usual.</summary>
    public string ShownNameOf(uint shipId)
    {
        // A server-sent name always wins. A ship that is neither named nor a known NPC also uses
        // NameOf.
        if (_names.ContainsKey(shipId) || !_npcs.TryGetValue(shipId, out var npc))
            return NameOf(shipId);
        // Only the "ai" and "organic" factions go through the name view.
        if (npc.Faction is not ("ai" or "organic"))
            return NameOf(shipId);
        return NameView.Shown(this, npc.Name, npc.Faction, npc.Language);
    }

    /// <summary>The crew view exactly as the server sent it, before names are shown.</summary>
    public CrewView? CrewAsSent { get; private set; }

    /// <summary>
    /// Each member, board entry and offer is copied with its shown name. The sent view keeps the
    /// raw names for rereads.
    /// </summary>
    private CrewView ShownCrew(CrewView v) => v with
    {
        Members = v.Members.Select(m => m with { Name = NameView.Shown(this, m.Name, m.People, 0) }).ToArray(),
        Board = v.Board.Select(c => c with { Name = NameView.Shown(this, c.Name, c.People, 0) }).ToArray(),
        Offers = v.Offers.Select(c => c with { Name = NameView.Shown(this, c.Name, c.People, 0) }).ToArray(),
    };

    /// <summary>
    /// This rebuilds from CrewAsSent rather than Crew, so names pass through NameView once, not
    /// once per reread.
    /// </summary>
    private void RereadCrewNames()
    {
        if (CrewAsSent is not { } sent) return;
        Crew = ShownCrew(sent);
        foreach (var member in Crew.Members)
            CrewTexts.Names[member.Key] = member.Name;
    }

    /// <summary>Every server notice received, oldest first, up to the last 200.</summary>
    public IReadOnlyList<ServerNotice> ServerNoticeHistory => _serverNotices;
    /// <summary>How many server notices have arrived — a monotonic count the viewer differences per
    /// frame, exactly as ChatReceived drives chat.</summary>
    public int ServerNoticesReceived { get; private set; }
    /// <summary>A server notice landed: journal it, count it.</summary>
    private void OnServerNotice(ServerNotice n)
    {
        _serverNotices.Add(n);
        // The oldest notice is dropped once the journal exceeds MaxServerNotices. The received
        // count keeps growing regardless.
        if (_serverNotices.Count > MaxServerNotices) _serverNotices.RemoveAt(0);
        ServerNoticesReceived++;
    }

    // The server names what happened; the client picks how the character's log files it: the
    // level, what it is about, and whether it pops the window.
    public static (NoticeLevel Level, NoticeSubject Subject, bool Show) Filing(ServerNoticeCode kind) =>
        kind switch
        {
            ServerNoticeCode.ForgeryFound or ServerNoticeCode.ForgeryCleared or ServerNoticeCode.ForgeryRefused =>
                new ValueTuple<NoticeLevel, NoticeSubject, bool>(NoticeLevel.Trouble, NoticeSubject.Body, false),
            ServerNoticeCode.BumpedOut => new(NoticeLevel.Trouble, NoticeSubject.Hull, false),
            ServerNoticeCode.InsuranceRestored or ServerNoticeCode.OwedTax or ServerNoticeCode.RealmSworn =>
                new(NoticeLevel.Trouble, NoticeSubject.None, false),
            ServerNoticeCode.ShipLost => new(NoticeLevel.Work, NoticeSubject.Hull, false),
            ServerNoticeCode.CaptainLost => new(NoticeLevel.Work, NoticeSubject.Ship, false),
            ServerNoticeCode.InsuranceTyped => new(NoticeLevel.Work, NoticeSubject.Body, false),
            ServerNoticeCode.FrontierDash or ServerNoticeCode.AsleepEnough =>
                new(NoticeLevel.Work, NoticeSubject.None, false),
            ServerNoticeCode.InsuranceLapsed => new(NoticeLevel.Note, NoticeSubject.Body, true),
            _ => new ValueTuple<NoticeLevel, NoticeSubject, bool>(NoticeLevel.Note, NoticeSubject.None, false),
        };

    /// <summary>The native body this character logged into, from the handshake — "sol" when the
    /// server named none.</summary>
    public string Origin => Welcome?.Origin is { Length: > 0 } o ? o : "sol";

    /// <summary>The tasting hall at the body we are at (sim/07 §3.5.4), nothing at all until we
    /// ask — QueryTastingHall, or ProbeTastingHall.</summary>
    public TastingHallView? TastingHall { get; private set; }

    /// <summary>The most recent origin notice. Its text is also put into chat.</summary>
    public OriginNotice? LastOriginNotice { get; private set; }

    /// <summary>How many art keys have arrived — a monotonic count the viewer differences per frame.</summary>
    public int ArtKeysReceived { get; private set; }

    /// <summary>Drain the art keys received since the last call (§3.2.2). Empty when nothing is new.</summary>
    public IReadOnlyList<ArtKey> TakeArtKeys()
    {
        // The list is copied before clearing, so the caller's array is not emptied by the Clear.
        if (_artKeys.Count == 0) return [];
        var drained = _artKeys.ToArray();
        _artKeys.Clear();
        return drained;
    }

    /// <summary>How many origin notices have arrived (§3.5.3) — a trigger the viewer's
    /// chat differences, like ChatReceived; the text itself is already a chat line.</summary>
    public int OriginNotices { get; private set; }

    /// <summary>What mark, if any, is struck on this body — nothing until a BodyMarks batch
    /// names it (§3.2.2).</summary>
    public BodyMarkCode BodyMarkOf(uint system, uint body) =>
        _bodyMarks.GetValueOrDefault((system, body));

    /// <summary>The marks known within one system.</summary>
    public IEnumerable<(uint BodyId, BodyMarkCode Mark)> BodyMarksIn(uint system) =>
        _bodyMarks.Where(kv => kv.Key.Item1 == system).Select(kv => (kv.Key.Item2, kv.Value));

    /// <summary>How many BodyMarks batches have arrived — the viewer's per-frame trigger to
    /// rebuild what it draws from the marks.</summary>
    public int BodyMarksReceived { get; private set; }

    /// <summary>Ask the tasting hall at the current body for its menu (sim/07 §3.5.4), one page
    /// starting at the given offset.</summary>
    public Guid QueryTastingHall(int offset = 0)
        => Command(id => new TastingHallQuery { CommandId = id, Offset = offset });

    // Tell the hall at (system, body) we've arrived (§3.5.3): each (system, body) is asked once
    // until the probe is forgotten, and only in Organics regions.
    public void ProbeTastingHall(uint system, uint body)
    {
        // The probe is recorded before the region check. A body outside an Organics region is not
        // looked up again until ForgetTastingHall clears it.
        if (_hallProbed == (system, body)) return;
        _hallProbed = (system, body);
        // An unknown region gives a null origin, which fails this test, so no query is sent.
        if (Galaxy.RegionOf(system)?.Origin != "organic") return;
        QueryTastingHall();
    }

    // Leaving the body forgets the probe, so arriving again asks again (§3.5.3).
    public void ForgetTastingHall() => _hallProbed = null;

    /// <summary>Buy from the tasting menu at the body we're at (sim/07 §3.5.4), optionally
    /// paying with a voucher (§3.5.2).</summary>
    public Guid BuyFromHall(string item, int quantity = 1, bool useVoucher = false)
        => Command(id => new TastingHallBuy
            { CommandId = id, Item = item, Quantity = quantity, UseVoucher = useVoucher });

    // The Organics side rides the ship feed: TastingHallView, ArtKeys, BodyMarks, OriginNotice.
    private bool HandleOrigins(object message)
    {
        switch (message)
        {
            case TastingHallView hall:
                TastingHall = hall;
                // Asked from chat: say the hall's greeting and list what it offers.
                if (_hallFromChat)
                {
                    // The flag is cleared before any output, so a later hall view, such as one
                    // from a probe, is stored but not printed. Only the first 12 unlocked lines
                    // are listed.
                    _hallFromChat = false;
                    Line(hall.Greeting);
                    foreach (var line in hall.Lines.Where(l => !l.Locked).Take(12))
                        Line(string.Format(CultureInfo.InvariantCulture,
                            "{0} (T{1}): {2:N0} Cr  [/hall buy {3}]{4}",
                            line.Name, line.Tier, line.Price, line.Item,
                            line.VoucherCovers
                                ? string.Format(CultureInfo.InvariantCulture, "  [/hall buy {0} 1 voucher]", line.Item)
                                : ""));
                }
                return true;
            case ArtKeys sectorKeys: // a batch of art keys (§3.2.2)
                // The counter grows by the number of keys, not batches, and keeps growing after
                // TakeArtKeys drains the list.
                _artKeys.AddRange(sectorKeys.Keys);
                ArtKeysReceived += sectorKeys.Keys.Length;
                return true;
            case BodyMarks marks: // the marks we know of (§3.5.3)
                // Each BodyMarks batch replaces the whole set. A mark missing from the new batch
                // is dropped, not kept from before.
                _bodyMarks.Clear();
                // Only indices present in all three arrays are read, so a batch with mismatched
                // lengths is cut to the shortest. A zero mark is never stored, and BodyMarkOf
                // already returns the default for an absent key.
                for (int i = 0; i < Math.Min(marks.SystemIds.Length, Math.Min(marks.BodyIds.Length, marks.Marks.Length)); i++)
                    if (marks.Marks[i] != 0) _bodyMarks[(marks.SystemIds[i], marks.BodyIds[i])] = (BodyMarkCode)marks.Marks[i];
                BodyMarksReceived++;
                return true;
            case OriginNotice notice:
                LastOriginNotice = notice;
                OriginNotices++;
                Line(notice.Text);
                return true;
            default:
                return false;
        }
    }

    // /hall — the typed path to the tasting hall: "/hall" lists it, "/hall buy item [qty] [voucher]" buys.
    private bool OriginCommand(string[] words)
    {
        // Returning false lets other chat command handlers try the words.
        if (words.Length == 0 || words[0] != "hall") return false;
        if (words.Length >= 3 && words[1] == "buy")
        {
            // The quantity falls back to 1 when the fourth word is missing or not an integer. A
            // parsed zero or negative count is passed on unchanged.
            var qty = words.Length >= 4 && int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1;
            // The voucher flag is read only from the fifth word, so "/hall buy item voucher" buys
            // one without a voucher.
            BuyFromHall(words[2], qty, words.Length >= 5 && words[4] == "voucher");
        }
        else
        {
            _hallFromChat = true;
            QueryTastingHall();
        }
        return true;
    }

    /// <summary>Add a client-made line to the chat log, keeping the last 200 lines.</summary>
    private void Line(string text)
    {
        // Empty text adds no line and does not bump ChatReceived, so an empty greeting or notice
        // text is silent.
        if (text.Length == 0) return;
        // ServerTick 0 marks the line as made by the client.
        _chat.Add(new ChatLine { Kind = ChatKind.Op, Text = text, ServerTick = 0 });
        if (_chat.Count > MaxChatHistory) _chat.RemoveAt(0);
        ChatReceived++;
    }

    /// <summary>The deck collector's current material (§3.4J); null when it has none set.</summary>
    public ExoticMaterial? CollectorMaterial => Collector.Material.Length == 0
        ? null : ExoticMaterials.Find(Collector.Material);

    /// <summary>This hull's effective hazard resistances (§3.4J): the fit's own, scaled while the
    /// deck collector is running with a known material.</summary>
    public HazardResist OwnHazard
    {
        get
        {
            // Running is tested first so CollectorMaterial, which reads Collector.Material without
            // a null check, is only evaluated when Collector is set.
            if (Collector?.Running == true && CollectorMaterial is { } material)
                return OwnFit.Hazard.Times(Collecting.WhileCollecting(Skills, material));
            return OwnFit.Hazard;
        }
    }

    /// <summary>How many shredding notices have arrived (§3.2.1) — a trigger the viewer
    /// differences, like ChatReceived.</summary>
    public int ShreddingReceived { get; private set; }

    /// <summary>Set the automatic skim mode (§3.5.6).</summary>
    public void SetSkimMode(SkimModeCode mode) => Send(new SkimCommand { Mode = mode });

    /// <summary>Whether this hull carries a fuel scoop at all (§3.9.2).</summary>
    public bool HasFuelScoop => OwnFit.Modules.Any(m => m.Module.FuelScoop > 0);
    /// <summary>Apply this slice's inbound phenomena messages (sim/07 §3.5.6); returns false for
    /// anything else.</summary>
    private bool HandlePhenomena(object decoded)
    {
        switch (decoded)
        {
            case CollectorStatus status: Collector = status; break;
            case SkimStatus status: Skim = status; break;
            // The notice is stored and counted. The counter is what tells the viewer a new one
            // arrived.
            case ShreddingNotice notice: Shredding = notice; ShreddingReceived++; break;
            default: return false;
        }
        return true;
    }

    /// <summary>The plans views received, by hull id (sim/13).</summary>
    public IReadOnlyDictionary<string, PlansView> Plans => _plans;

    /// <summary>How many plans views have arrived — a monotonic count.</summary>
    public int PlansViews { get; private set; }

    /// <summary>The plans held for a hull, or null when none have been received.</summary>
    public PlansView? PlansFor(string hullId) => _plans.GetValueOrDefault(hullId);

    /// <summary>Ask for the plans held for a hull (sim/13).</summary>
    public Guid QueryPlans(string hullId)
        => SendCommand(id => new PlansQuery { CommandId = id, HullId = hullId });

    /// <summary>Save a layout as a plan (sim/13).</summary>
    public Guid SavePlan(string hullId, int plan, string name,
        IEnumerable<(string Socket, string Module)> modules) =>
        SendCommand(id => new SavePlan { CommandId = id, HullId = hullId, Plan = plan, Name = name,
            Modules = modules.Select(m => new FittedModule { Socket = m.Socket, Module = m.Module }).ToArray() });

    /// <summary>Delete a plan (sim/13).</summary>
    public Guid DeletePlan(string hullId, int plan) =>
        SendCommand(id => new DeletePlan { CommandId = id, HullId = hullId, Plan = plan });

    /// <summary>Fit from a plan (sim/13) at the expected cost.</summary>
    public Guid FitPlan(int plan, long expectedCost) =>
        SendCommand(id => new FitPlan { CommandId = id, Plan = plan, ExpectedCost = expectedCost });

    private void OnPlansView(PlansView view)
    {
        // A later view for the same hull replaces the earlier one.
        _plans[view.HullId] = view;
        PlansViews++;
    }

    /// <summary>Your augments view (§3.4E, sim/07 §3.1.2), or null before one arrived.</summary>
    public AugmentView? Augments { get; private set; }

    /// <summary>How many augment views have arrived — a monotonic count.</summary>
    public int AugmentViews { get; private set; }

    /// <summary>The ready-to-fly views received, by hull id (sim/13).</summary>
    public IReadOnlyDictionary<string, ReadyToFlyView> ReadyToFly => _readyToFly;

    /// <summary>How many ReadyToFlyView lines have arrived — a monotonic count.</summary>
    public int ReadyToFlyViews { get; private set; }

    /// <summary>The ready-to-fly view for a hull, or null before the server has answered one
    /// (sim/13).</summary>
    public ReadyToFlyView? ReadyFor(string hullId) => _readyToFly.GetValueOrDefault(hullId);

    /// <summary>Build from the lab blueprint (§3.4E).</summary>
    public Guid BuildLab() => SendCommand(id => new BuildLab { CommandId = id });

    /// <summary>Ask for a hull's ready-to-fly view (§3.4E).</summary>
    public Guid QueryReadyToFly(string hullId) =>
        SendCommand(id => new ReadyToFlyQuery { CommandId = id, HullId = hullId });

    /// <summary>Take command of a fleet.</summary>
    public Guid TakeCommand(uint fleetId) =>
        SendCommand(id => new TakeCommand { CommandId = id, FleetId = fleetId });

    /// <summary>Install an augment you hold (§3.4E), optionally replacing another.</summary>
    public Guid InstallAugment(string item, string replace = "") =>
        SendCommand(id => new InstallAugment { CommandId = id, Item = item, Replace = replace });

    /// <summary>Remove an installed augment (§3.4E).</summary>
    public Guid RemoveAugment(string item) =>
        SendCommand(id => new RemoveAugment { CommandId = id, Item = item });

    /// <summary>Name the work saved to one layout (§3.4E).</summary>
    public Guid RenameLayout(int slot, string name) =>
        SendCommand(id => new RenameLayout { CommandId = id, Slot = slot, Name = name });

    /// <summary>Delete a saved layout (§3.4E).</summary>
    public Guid DeleteLayout(int slot) =>
        SendCommand(id => new DeleteLayout { CommandId = id, Slot = slot });

    private void OnAugmentView(AugmentView view)
    {
        Augments = view;
        AugmentViews++;
        // Apply the implants and development to the skills the moment a view arrives, and refit
        // our own ship with the new effects.
        AugmentCatalog.Apply(Skills, view.Implants, view.Development);
        // With no handshake yet this is 0, and only a fit stored under id 0 would be refit.
        var myId = Welcome?.YourShipId ?? 0;
        if (_fits.TryGetValue(myId, out var current))
            _fits[myId] = current.WithSkills(Skills.Effects());
    }

    /// <summary>Known player sovereignties and how to travel to one (sim/07 §3.5.7).</summary>
    public RealmList? Realms { get; private set; }
    public int RealmUpdates { get; private set; }

    /// <summary>Ask for the player realms this character may learn about.</summary>
    public Guid QueryRealms() => Command(id => new RealmQuery { CommandId = id });

    /// <summary>Travel to a sovereignty's port (sim/07 §3.5.7).</summary>
    public Guid TakeRealmTrip(Guid alliance) =>
        Command(id => new RealmTrip { CommandId = id, AllianceId = alliance });

    /// <summary>Travel back to this character's native body (sim/07 §3.5.6).</summary>
    public Guid RealmTripHome() => Command(id => new RealmTrip { CommandId = id, Home = true });

    // The one RealmInfo line (sim/07 §3.5.7), in plain words.
    public static string RealmRow(RealmInfo r) => ClientText.F("[{0}] {1}: {2} systems, {3} citizens, {4} days old. Player-run. Ruled by {5}. Its law may change.",
        r.Tag, r.Name, r.Systems, r.Citizens, r.AgeDays, r.Sovereign)
        + (r.Suspended ? " " + ClientText.T("Suspended: closed to new arrivals.") : "");

    /// <summary>The line naming the realm a trip took you to (§3.5.7), or null when there was no
    /// trip or the realm is not listed.</summary>
    public static string? GraduationRealmLine(RealmList? list)
    {
        // Guid.Empty stands for no trip taken.
        if (list is null || list.TripRealm == Guid.Empty) return null;
        var realm = list.Realms.FirstOrDefault(r => r.AllianceId == list.TripRealm);
        // The trip realm may be absent from the list, and then no line is given.
        if (realm is null) return null;
        return ClientText.F("The realm road is taken: the Realm of {0} took you in, one of its citizens. Its law is what its rulers decide, and they decide it daily.",
            realm.Name);
    }

    /// <summary>The "what next" line for the story line of your origin — naming the step already
    /// in your jobs, or saying it will arrive — or null when the origin has no story line.</summary>
    public static string? GraduationNextLine(string? origin, IEnumerable<JobInfo> jobs)
    {
        // A null or empty origin falls back to "sol", as the Origin property does.
        var line = DarkSpine.Of(origin is { Length: > 0 } o ? o : "sol");
        if (line is null) return null;
        foreach (var job in jobs)
        {
            // The step is clamped into 1..Count before turning it into an index. With four steps,
            // step 0 names the first and step 9 names the fourth.
            if (StoryLines.Parse(job.Id) is (var lineId, var step, _) && lineId == line.Id)
                return ClientText.F("What next: {0}, \"{1}\", is in your jobs.", ClientText.Name(line.Name),
                    ClientText.Name(line.Steps[Math.Clamp(step, 1, line.Steps.Count) - 1].Title));
        }
        // With no matching job in the list, the step is said to be on its way.
        return ClientText.F("What next: {0} reaches you in a few seconds. Watch your jobs.", ClientText.Name(line.Name));
    }

    // Remember a realm's in-world name for a realm faction tag.
    private void NoteRealmName(string faction, string name)
    {
        // Only tags starting with "e:" (ordinal) and a non-empty name are kept. A later name for
        // the same tag overwrites the earlier one.
        if (faction.StartsWith("e:", StringComparison.Ordinal) && name.Length > 0)
            RealmNames[faction] = name;
    }
}
