/*
 * Turns creature notices into screen lines and keeps the client-side state behind the fauna,
 * fitting, fleet, fort and fuel panels. Incoming server messages update that state. Fauna packs
 * and the notice log go through HandleFauna. Fitting and fleet views replace the stored view and
 * bump a counter, so callers can spot a fresh copy by comparing counts. Each player order is
 * wrapped in a command message with a fresh id through SendCommand or Command, and that id is
 * returned; the reply comes back later as a view or result message. Formatting helpers build
 * fleet-board and notice text from report codes through ClientText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim;
using So.Sim.Creatures;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.World;

namespace So.ClientCore
{
    public sealed partial class GameClient : IDisposable, IFleetControl
    {
        /// <summary>The disturbance notice's line: the text and whether it may interrupt engine cut.</summary>
        public static (string, bool) FaunaLine(FaunaNotice n)
        {
            // A notice with an empty species skips the lookup, and so does a species
            // FaunaCatalog.FindAny cannot find; both fall back to the localized "something" used
            // in the generic lines below.
            var kind = n.Species.Length > 0 ? FaunaCatalog.FindAny(n.Species) : null;
            string species = kind != null ? ClientText.Name(kind.Name) : ClientText.T("something");
            // The good's catalog name is preferred, but an id the economy catalog does not know is
            // shown as the raw id rather than dropped; an empty good gives an empty cargo, and
            // several cases below test that to choose a shorter line.
            string cargo = n.Good.Length > 0 ? ClientText.Name(EconomyCatalog.Default.Find(n.Good)?.Name ?? n.Good) : "";
            // The second value of each tuple marks lines that may interrupt an engine cut.
            // Species-specific lines are tested before the generic line of each code, so a new
            // special case has to go above the generic return.
            switch (n.Code)
            {
                case FaunaNoticeCode.Revealed:
                    // Only the Lantern Maw's reveal is urgent; any other revealed species gets a
                    // plain scan line with no interrupt.
                    if (n.Species == "lantern_maw") return (ClientText.T("Scan: the lamp is a lure. A Lantern Maw hangs behind it, and its mouth is open to the dark. Do not answer it"), true);
                    return (ClientText.F("Scan: {0}", species), false);
                case FaunaNoticeCode.Hunting:
                    if (n.Species == "lantern_maw") return (ClientText.F("The mouth behind the lamp is opening. Turn away now: it comes in {0:0} s", n.Seconds), true);
                    if (n.Species == "hollow_shoal") return (ClientText.T("The dust has turned toward your engines. Cut them and coast"), true);
                    if (n.Species == "hollow_moth") return (ClientText.T("Something is drawn to your signals. Go silent"), true);
                    if (n.Species == DroneSpecies) return (ClientText.F("The drones have stopped ignoring you. They converge in {0:0} s", n.Seconds), true);
                    // Every hunting notice interrupts, whatever the species; Seconds is the time
                    // until it arrives, rounded to whole seconds.
                    return (ClientText.F("{0} has turned on you: it comes in {1:0} s", species, n.Seconds), true);
                case FaunaNoticeCode.Hit:
                    if (n.Species == DroneSpecies) return (ClientText.T("The drones are cutting into the hull"), true);
                    if (n.Species == "lantern_maw") return (ClientText.F("The mouth closed on the hull: {0:0} damage", n.Amount), true);
                    if (n.Species == "hollow_shoal") return (ClientText.T("A thousand small hits strip the paint and the outer modules"), true);
                    return (ClientText.F("{0} struck the hull: {1:0} damage", species, n.Amount), true);
                case FaunaNoticeCode.Escaped:
                    if (n.Species == DroneSpecies) return (ClientText.T("The drones lost your ship"), false);
                    // An escape with no species id gets the lamp line, so the text still reads
                    // when the hunter was never identified.
                    return (n.Species.Length > 0 ? ClientText.F("{0} lost you", species) : ClientText.T("Whatever was behind the lamp has lost you"), false);
                case FaunaNoticeCode.Killed:
                    if (n.Species == DroneSpecies) return (ClientText.T("A cloud of drones broke apart. The station will send more"), false);
                    // Amount is read as tonnes salvaged here but as damage under Hit, so the same
                    // field is scaled differently depending on the code.
                    return (cargo.Length > 0 ? ClientText.F("{0} is dead. Taken from the body: {1:0.0} t of {2}", species, n.Amount, cargo) : ClientText.F("{0} is dead", species), false);
                case FaunaNoticeCode.LampDied: return (ClientText.T("The lamp goes out. Something very large moves where it was"), true);
                case FaunaNoticeCode.Infested: return (ClientText.T("Something moves in the hull's ducts. A brood is growing aboard: a station can purge it"), true);
                // A positive Amount means a sac was cut out and handed over, and the line then
                // names the cargo; with zero only the purge price in Credits is shown.
                case FaunaNoticeCode.Purged: return (n.Amount > 0 ? ClientText.F("The station purged the brood for {0} cr and handed you the cut-out sac: {1:0.0} t of {2}", n.Credits, n.Amount, cargo) : ClientText.F("The station purged the brood for {0} cr", n.Credits), false);
                case FaunaNoticeCode.PurgeRefused: return (ClientText.F("The station will purge the brood for {0} cr. You cannot pay it", n.Credits), true);
                // The interrupt flag follows the count: a sweep that finds riders interrupts, and
                // a clean sweep does not.
                case FaunaNoticeCode.Swept: return (n.Count > 0 ? ClientText.F("Hull sweep: {0} Remora Tick on the hull, signalling. A hard burn will shed them", n.Count) : ClientText.T("Hull sweep: nothing riding the hull"), n.Count > 0);
                case FaunaNoticeCode.Shed: return (ClientText.F("The hard burn tore {0} riders off the hull", n.Count), false);
                case FaunaNoticeCode.Feeding: return (ClientText.T("A Hollow Moth is eating your signals: scanners, comms and the jump charge are dark. Go silent"), true);
                case FaunaNoticeCode.Taken: return (ClientText.F("A dried husk taken aboard: {0:0.00} t of Tun Seed in the hold. Keep it cold", n.Amount), false);
                case FaunaNoticeCode.Stirring: return (ClientText.T("The Tun Seed in the hold stirs in the ship's warmth. Cut the engines"), true);
                case FaunaNoticeCode.Woke: return (ClientText.F("The Tun Seed woke and multiplies: {0:0.00} t in the hold", n.Amount), true);
                case FaunaNoticeCode.Dormant: return (ClientText.T("The Tun Seed went dormant in the cold"), false);
                case FaunaNoticeCode.Gnawing: return (ClientText.T("The hold is full of Tun Seed and it is eating into the hull"), true);
                case FaunaNoticeCode.Scoured: return (ClientText.T("The shoal scoured the hull to bare metal. It will carry the marks"), false);
                // Amount at or below zero is the first contact, when the species is named. A
                // positive Amount is the song's strength as a multiple of the first note: 2.5
                // reads "2.5 times its first note".
                case FaunaNoticeCode.Singing: return (n.Amount <= 0 ? ClientText.F("{0} has found your hull's note and is singing it back. Change frequency: change your speed", species) : ClientText.F("The choir's song is shaking the hull ({0:0.0} times its first note). Change your speed to break it", n.Amount), true);
                case FaunaNoticeCode.Detuned: return (ClientText.T("You changed frequency. The choir lost its note"), false);
                case FaunaNoticeCode.Burst: return (ClientText.F("The Maw Sac burst: {0:0} damage, and something wet is loose in the dark", n.Amount), true);
                // Count above zero means a crew member was taken; either way Amount is the hull
                // damage.
                case FaunaNoticeCode.CrewTaken: return (n.Count > 0 ? ClientText.F("The ship alongside was never a ship. It took one of your crew and bit the hull: {0:0} damage", n.Amount) : ClientText.F("The ship alongside was never a ship. It opened against your hull: {0:0} damage", n.Amount), true);
                case FaunaNoticeCode.Remembered: return (ClientText.T("The rest of the Brood Lattice turned toward you at once. It will remember your ship"), true);
                case FaunaNoticeCode.Forgotten: return (ClientText.T("The last of the Brood Lattice is dead. Nothing is left that remembers you"), false);
                case FaunaNoticeCode.Eating: return (ClientText.F("A Drift Whale is eating the ore out of your hold: {0:0.0} t gone. Feed it (Interact alongside), or fight it", n.Amount), true);
                case FaunaNoticeCode.Fed: return (cargo.Length > 0 ? ClientText.F("You gave the Drift Whale {0:0.0} t of ore. It turned away, and left {1} behind", n.Amount, cargo) : ClientText.F("You gave the Drift Whale {0:0.0} t of ore. It turned away", n.Amount), false);
                case FaunaNoticeCode.Cracking: return (ClientText.F("The ice under you is cracking. Something is coming up through it in {0:0} s. Get clear of the moon", n.Seconds), true);
                // Any code not listed shows only the species name and never interrupts.
                default: return (species, false);
            }
        }

        /// <summary>
        /// Returns true when the message was fully handled here, and false to let other handlers
        /// see it.
        /// </summary>
        private bool HandleFauna(object message)
        {
            switch (message)
            {
                case FaunaView view:
                    // A view with no fauna means the pack is gone, so it is removed instead of
                    // being kept as an empty entry; any other view replaces the pack's stored
                    // view.
                    if (view.Fauna.Length == 0) _faunaPacks.Remove(view.Pack);
                    else _faunaPacks[view.Pack] = view;
                    return true;
                case FaunaNotice notice:
                    LastFaunaNotice = notice;
                    FaunaNotices++;
                    // The log keeps the 64 most recent notices and drops the oldest first, while
                    // FaunaNotices keeps counting past that cap.
                    _faunaLog.Add(notice);
                    if (_faunaLog.Count > 64) _faunaLog.RemoveAt(0);
                    return true;
                // Packs belong to the sector they were seen in, so a new sector clears them.
                // Returning false still lets the rest of the client process SectorInfo.
                case SectorInfo:
                    _faunaPacks.Clear();
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaced whole by each FittingView; null until the first one arrives.
        /// </summary>
        public FittingView Fitting { get; private set; }
        public int FittingViews { get; private set; }

        /// <summary>
        /// The returned id is the command id the reply can be matched against; the view itself
        /// lands later in OnFittingView.
        /// </summary>
        public Guid QueryFitting() => SendCommand(id => new FittingQuery { CommandId = id });

        public Guid FitModule(string socket, string module)
            => SendCommand(id => new FitModule { CommandId = id, Socket = socket, Module = module });

        public Guid RemoveModule(string socket, bool toHold = false)
            => SendCommand(id => new RemoveModule { CommandId = id, Socket = socket, ToHold = toHold });

        public Guid SaveLayout(int slot, string name)
            => SendCommand(id => new SaveLayout { CommandId = id, Slot = slot, Name = name });

        public Guid LoadLayout(int slot) => SendCommand(id => new LoadLayout { CommandId = id, Slot = slot });

        /// <summary>
        /// FittingViews counts every view that arrives, even an identical one, so a caller waiting
        /// on a reply can compare counts before and after.
        /// </summary>
        private void OnFittingView(FittingView view)
        {
            Fitting = view;
            FittingViews++;
        }

        // The fleet of this corporation.
        public FleetView? Fleet { get; private set; }
        public int FleetViews { get; private set; }
        public LogoutSummary? Summary { get; private set; }
        public int Summaries { get; private set; }
        public ShipyardView? Shipyard { get; private set; }
        public int ShipyardViews { get; private set; }
        public IReadOnlyList<FleetReport> Notices => _notices;
        public int NoticeCount { get; private set; }

        /// <summary>
        /// The own-ship set is rebuilt from scratch on each fleet view, so ships that left the
        /// sector drop out. A LiveShipId of zero is never added.
        /// </summary>
        private void OnFleetView(FleetView v)
        {
            Fleet = v;
            FleetViews++;
            _ownLive.Clear();
            foreach (var ship in v.Ships)
            {
                if (ship.LiveShipId != 0) _ownLive.Add(ship.LiveShipId);
            }
        }

        private void OnFleetNotice(FleetNotice n)
        {
            // The board keeps the 32 newest reports, oldest dropped first; NoticeCount goes on
            // counting beyond that.
            _notices.Add(n.Report);
            if (_notices.Count > 32) _notices.RemoveAt(0);
            NoticeCount++;
        }

        /// <summary>Whether a live ship in the sector is one of this corporation's fleet.</summary>
        public bool IsOwnFleetShip(uint shipId) => _ownLive.Contains(shipId);

        public event Action<object>? Received;

        /// <summary>
        /// Lets the screen dismiss the logout summary; a later LogoutSummary message sets it again.
        /// </summary>
        public void ClearSummary() => Summary = null;

        public Guid QueryFleet(int page = -1) => Command(id => new FleetQuery { CommandId = id, Page = page });

        public Guid SetFleetOrder(uint fleetId, FleetOrderInfo order)
            => Command(id => new SetFleetOrder { CommandId = id, FleetId = fleetId, Order = order });

        public Guid RecallShip(uint fleetId)
            => Command(id => new RecallShip { CommandId = id, FleetId = fleetId });

        public Guid QueryShipyard() => Command(id => new ShipyardQuery { CommandId = id });

        public Guid BuyShip(string hullId, string name = "")
            => Command(id => new BuyShip { CommandId = id, HullId = hullId, Name = name });

        public Guid ReplaceShip(uint fleetId)
            => Command(id => new ReplaceShip { CommandId = id, FleetId = fleetId });

        public Guid Overhaul(uint fleetId)
            => Command(id => new OverhaulShip { CommandId = id, FleetId = fleetId });

        public Guid CancelYardOrder(Guid orderId)
            => Command(id => new YardOrderCommand { CommandId = id, OrderId = orderId, Code = YardOrderCode.Cancel });

        public Guid HireMercenary(string offerId)
            => Command(id => new HireMercenary { CommandId = id, OfferId = offerId });

        public Guid DismissMercenary(uint fleetId)
            => Command(id => new DismissMercenary { CommandId = id, FleetId = fleetId });

        public Guid RedeployShip(uint fleetId) => Command(id => new RedeployShip { CommandId = id, FleetId = fleetId });

        public Guid CommandEscort(uint fleetId, EscortCommandCode command) => Command(
            id => new EscortCommand { CommandId = id, FleetId = fleetId, Command = command });

        /// <summary>An approach to a grid square: the patrol hangs off that square, not off the ship.</summary>
        public Guid CommandEscortAt(uint fleetId, EscortCommandCode command, int half = 0) => Command(
            id => new EscortCommand { CommandId = id, FleetId = fleetId, Command = command, X = Predicted.Position.X, Y = Predicted.Position.Y, Half = half });

        public Guid ResumeAll() => Command(id => new ResumeAll { CommandId = id });
        /// <summary>
        /// Collect, MarkWreck and PinShip all send CollectWreck. Mark or Pin tells them apart, and
        /// Stop means stop, clear or release in turn. A piece id of zero is sent as given.
        /// </summary>
        public Guid Collect(uint pieceId = 0, bool stop = false) => Command(
            id => new CollectWreck { CommandId = id, PieceId = pieceId, Stop = stop });
        public Guid MarkWreck(uint pieceId = 0, bool clear = false) => Command(
            id => new CollectWreck { CommandId = id, PieceId = pieceId, Stop = clear, Mark = true });
        public Guid PinShip(uint shipId, bool release = false) => Command(
            id => new CollectWreck { CommandId = id, PieceId = shipId, Stop = release, Pin = true });
        public Guid SetSalvageFilter(int families) => Command(
            id => new BayCommand { CommandId = id, Command = BayCommandCode.SalvageFilter, Families = families });

        /// <summary>
        /// Unknown credits are reported to fleet logic as zero rather than null.
        /// </summary>
        long IFleetControl.Credits => Credits ?? 0L;
        int IFleetControl.LiveRank(string skill) => Skills.LiveRank(skill);
        SkillSet IFleetControl.PilotSkills => Skills;

        IReadOnlyList<ReadyRow> IFleetControl.ReadyRows(HullDef hull) => LicenceRows(hull);

        /// <summary>
        /// The ready-to-fly rows this client reckons for this hull from what this character holds and
        /// knows, with the qualification rows the carrier sent for it added.
        /// </summary>
        public IReadOnlyList<ReadyRow> LicenceRows(HullDef hull)
        {
            // A standing book is built only when a standing view has arrived; otherwise null goes
            // to Licensing, with no faction points.
            StandingBook? standing = null;
            if (Standing is StandingView s)
            {
                standing = new StandingBook();
                foreach (var f in s.Factions) standing.Set(f.Faction, f.Points);
            }
            // Rows computed locally from skills, training and standing come first; Papers rows
            // come only from the server's ready-to-fly data for this hull id.
            var rows = Licensing.ReadyToFly(hull, Skills, Training, standing).ToList();
            if (_readyToFly.TryGetValue(hull.Id, out var sent))
            {
                // Only Papers rows are copied from the server set, with the fields that row
                // carries; the others are filled with zero or default.
                foreach (var r in sent.Rows.Where(r => r.Kind == ReadyRowCode.Papers))
                    rows.Add(new ReadyRow(ReadyRowKind.Papers, r.Met, r.Skill, 0,
                        default, r.Tier, r.Have, r.Need));
            }
            return rows;
        }

        Guid IFleetControl.TrainSkill(string skill) => SelectSkill(skill);

        /// <summary>
        /// One fleet-board line: what the ship reported, in the words the screen keeps. A report that
        /// bundled repeats names the lot once.
        /// </summary>
        public string ReportText(FleetReport r)
        {
            string system = SystemName(r.SystemId);
            // Bundled reports rename the ship in a copy made with `with`, so the stored report is
            // unchanged. Count 3 for "Kestrel" reads "Kestrel and 2 more".
            if (r.Count > 1) r = r with { ShipName = ClientText.F("{0} and {1} more", r.ShipName, r.Count - 1) };
            // Tonnes means cargo in most kinds but hull fraction under Escaped, where P0 turns
            // 0.42 into 42 percent. An unmatched kind falls back to the raw name and code.
            return r.Kind switch
            {
                FleetReportCode.Sold => ClientText.F("{0} sold {1:0.#} t of {2} in {3}", r.ShipName, r.Tonnes, ItemName(r.Item), system),
                FleetReportCode.Delivered => ClientText.F("{0} delivered {1:0.#} t of {2} in {3}", r.ShipName, r.Tonnes, ItemName(r.Item), system),
                FleetReportCode.Lost => ClientText.F("{0} was destroyed in {1} by {2}", r.ShipName, system, r.Cause.Length > 0 ? r.Cause : ClientText.T("an unseen attacker"))
                    + (r.Tonnes > 0 ? ClientText.F("; {0:0.#} t of cargo lost", r.Tonnes) : "")
                    + (r.Live ? "" : ClientText.T(" (settled while nobody was watching)")),
                FleetReportCode.Escaped => r.Cause.Length > 0
                    ? ClientText.F("{0} was attacked in {1} by {2} and got away ({3:P0} hull)", r.ShipName, system, r.Cause, r.Tonnes)
                    : ClientText.F("{0} was attacked in {1} and got away ({2:P0} hull)", r.ShipName, system, r.Tonnes),
                FleetReportCode.Destroyed_Anything => ClientText.F(
                    "{0} destroyed {1} in {2}",
                    r.ShipName,
                    r.Cause.Length > 0 ? r.Cause : ClientText.T("a pirate"),
                    system),
                FleetReportCode.Survey => r.Reason != FleetWaitCode.None
                    ? ClientText.F("{0} skipped {1}: {2}", r.ShipName, system, WaitText(r.Reason))
                    : ClientText.F("{0} surveyed {1}: {2} pirates, {3} patrols, {4} traders, {5} other pilots, {6} belts, {7} stations", r.ShipName, system, r.Pirates, r.Patrols, r.Traders, r.Pilots, r.Belts, r.Stations) + SurveyExtras(r),
                FleetReportCode.Waiting => ClientText.F("{0} is waiting in {1}: {2}", r.ShipName, system, WaitText(r.Reason)),
                FleetReportCode.Replaced => ClientText.F("{0}'s replacement is ready in {1}: Redeploy as before", r.ShipName, system),
                FleetReportCode.EscortWatching => ClientText.F("{0} watching {1}: {2}", r.ShipName, system, r.Item) + (r.Cause.Length > 0 ? " (" + r.Cause + ")" : ""),
                FleetReportCode.EscortWatchingSquare => ClientText.F("{0} watching {1}: {2}", r.ShipName, system, r.Item),
                _ => $"{r.ShipName}: {r.Kind}",
            };
        }

        /// <summary>The optional deposit, odds and site lines after the count one; nothing for a ship that sent none.</summary>
        public static string SurveyExtras(FleetReport r)
        {
            // Each part is added only when the report carried that data. Deposit tonnages pair
            // with the grade at the same index: tonnes [1200, 800] with grades [3] read "belts
            // 1,200 t (M3), 800 t".
            var parts = new List<string>();
            if (r.DepositTonnes.Length > 0)
                parts.Add(ClientText.F("belts {0}", string.Join(", ", r.DepositTonnes.Select((t, i) => i < r.DepositGrades.Length
                    ? ClientText.F("{0:N0} t (M{1})", t, r.DepositGrades[i]) : ClientText.F("{0:N0} t", t)))));
            // Odds lines need both a grade list and a BeltOres row for the system; a system with
            // no row gets no odds even when grades came.
            if (r.DepositGrades.Length > 0 && Sim.Mining.BeltOres.RowOf(r.SystemId) is { } row)
                parts.Add(ClientText.F("odds {0}", Sim.Mining.BeltOres.OddsText(row)));
            // Pools and deep sites use negative values for "not reported", so zero still prints;
            // hidden sites print only when some were found.
            if (r.Pools >= 0) parts.Add(ClientText.F("{0} pools and exotic sites", r.Pools));
            if (r.DeepSites >= 0) parts.Add(ClientText.F("{0} sites deep-scanned", r.DeepSites));
            if (r.HiddenSites > 0) parts.Add(ClientText.F("{0} hidden sites found (added to your record)", r.HiddenSites));
            // The result starts with "; " so it can be appended straight after the count line, or
            // is empty when nothing was added.
            return parts.Count == 0 ? "" : "; " + string.Join("; ", parts);
        }

        /// <summary>The line for a ship that stopped and why, in the words the panel keeps.</summary>
        public static string WaitText(FleetWaitCode w) => ClientText.T(w switch
        {
            FleetWaitCode.Done => "job done",
            FleetWaitCode.NothingToCarry => "nothing to carry",
            FleetWaitCode.NoRoute => "no permitted route",
            FleetWaitCode.NotPermitted => "the work area is not permitted by its Allowed risk",
            FleetWaitCode.Recalled => "recalled",
            FleetWaitCode.StorageFull => "home storage full",
            FleetWaitCode.NothingToMine => "nothing left to mine",
            FleetWaitCode.NoFuel => "out of fuel",
            FleetWaitCode.NoBudget => "its budget is spent",
            FleetWaitCode.LeaderAway => "you are away (holding at the last station)",
            FleetWaitCode.LeftBehind => "left behind (it could not follow you there)",
            FleetWaitCode.Damaged => "damaged; it broke off and is retreating home",
            FleetWaitCode.LeaderLost => "your ship was lost; it is retreating home",
            FleetWaitCode.NothingToSalvage => "no wreckage left in its area",
            FleetWaitCode.LongAbsence => "you were away 30 days (Resume all sends it out again)",
            FleetWaitCode.ThreatClear => "it fled hostiles and waits docked until the system is clear for 10 minutes",
            _ => "",
        });

        /// <summary>
        /// Ids the galaxy does not hold still get a readable "system N" line instead of a lookup
        /// failure.
        /// </summary>
        public string SystemName(uint id) => Galaxy.Launch.Exists(id)
            ? PlaceName(id)
            : ClientText.F("system {0}", id);

        // The forts here, if the sector stream came.
        public FortView? Forts { get; private set; }

        /// <summary>One order to a fort, or to found one: the kind names which.</summary>
        public Guid Fort(
            FortCommandCode kind,
            uint fortId = 0,
            uint bodyId = 0,
            uint gateId = 0,
            FortSizeCode size = FortSizeCode.Watchpost,
            string item = "",
            double quantity = 0,
            bool fromFund = false,
            int slot = 0,
            FortTargetCode target = FortTargetCode.Marks,
            bool holdFire = false,
            bool on = false)
            => Command(id => new FortCommand
            {
                CommandId = id, Kind = kind, FortId = fortId, BodyId = bodyId, GateId = gateId, Size = size,
                Item = item, Quantity = quantity, FromFund = fromFund, Slot = slot,
                Target = target, HoldFire = holdFire, On = on,
            });

        /// <summary>The view's forts, reset when the player has left the system.</summary>
        public IReadOnlyList<FortInfo> FortsHere =>
            Forts is { } f && f.SystemId == SystemId ? f.Forts : [];

        /// <summary>The fort built over a body, if one is.</summary>
        public FortInfo? FortOver(uint body) => FortsHere.FirstOrDefault(f => f.BodyId == body && body != 0);

        /// <summary>The fort built at a gate, if one is.</summary>
        public FortInfo? FortAtGate(uint gate) => FortsHere.FirstOrDefault(f => f.GateId == gate && gate != 0);
        /// <summary>
        /// The last fuel status received, or null before the first one.
        /// </summary>
        public FuelStatus? Fuel { get; private set; }

        /// <summary>How many fuel statuses have arrived; zero until this character has a ship.</summary>
        public int FuelUpdates { get; private set; }

        /// <summary>The last purchase's outcome; null until one is answered.</summary>
        public RefuelResult? LastRefuel { get; private set; }

        /// <summary>The frontier's last report for this character's ship; null until <c>Scan</c> is answered.</summary>
        public FrontierContact? LastContact { get; private set; }

        /// <summary>How many frontier reports have arrived.</summary>
        public int Contacts { get; private set; }

        /// <summary>Every system whose sensor sweep this client has asked for and the frontier has answered.</summary>
        public IReadOnlySet<uint> Scanned => _scanned;

        /// <summary>The number of jumps the tank can still pay for; zero until fuel is known.</summary>
        public int FuelJumps => Fuel is { } f ? JumpFuel.Jumps(f.Fuel, f.PerJump) : 0;

        /// <summary>
        /// Buy propellant at the dock this character stands at. <paramref name="units"/> is what to add;
        /// zero fills the tank. The reply decides how much the tank can hold and what the wallet would
        /// let it take.
        /// </summary>
        public Guid Refuel(double units = 0) => Command(id => new RefuelOrder { CommandId = id, Units = units });

        /// <summary>
        /// Hose propellant between this character's ship and another: <paramref name="units"/> is the
        /// most the receiver takes, zero filling it. The reply decides how much moved.
        /// </summary>
        public Guid HoseFuel(uint ship, double units = 0)
            => Command(id => new FuelTransferOrder { CommandId = id, Ship = ship, Units = units });

        /// <summary>
        /// Pump the propellant out of a drifting wreck: <paramref name="piece"/> is the piece's
        /// id, from the scan.
        /// </summary>
        public Guid PumpWreckFuel(uint piece)
            => Command(id => new FuelTransferOrder { CommandId = id, Ship = piece, Wreck = true });

        /// <summary>Whether the appraised wreck has propellant and this fit has a rig to pump it with.</summary>
        public bool CanPumpWreck => Appraisal is { Fuel: > 0 } && OwnFit.HoseRate > 0
            && SectorWorld.PumpsWrecks(Skills);
        /// <summary>
        /// Unlike the orders above, this sends through Send with no command id, so nothing is
        /// returned to match; the answer arrives as a frontier report and the system is added to
        /// Scanned.
        /// </summary>
        public void ScanSystem(uint system)
        {
            // Nothing is sent before the server has welcomed this client.
            if (Welcome != null) Send(new ScanSystem { SystemId = system });
        }
    }
}
