/*
 * Turns server job, boarding, insurance and auction data into localized player text, folds
 * loss-related replies into this client's state, and wraps the matching outbound commands.
 * HandleLoss takes each reply, keeps the latest card, result or auction view along with a counter,
 * and keeps notices and claims in lists capped at 16. The static text helpers then format those
 * records for the screens. Commands go out either through Command or through Post, and Post sends
 * only once Welcome is set. Lexicon labels live in a shared static dictionary guarded by a lock,
 * and abandoned-wreck timers are kept as tick-count deadlines.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Assistant;
using So.Catalog;
using So.Contracts;
using So.ClientCore.Tutorial;
using So.Link;
using So.Sim;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Logistics;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>The objective as ONE localized line: the fixed title from the server's packet, then the exact
    /// obligation from what this client's own catalog names (markets, crafts, drops, kills). When the target is a
    /// snapshot entity only its eyes have seen (or one still in loading range) its LIVE name wins over the packet's.
    /// The label is the POSTER's: yours as you fly, the dispatcher's as they direct (faction voice, same contract).</summary>
    public static string ObjectiveText(JobInfo j, int count, bool dispatcher = false, GameClient? viewer = null)
    {
        // When a viewer is given, its Shown version of the job replaces j before any text is
        // built, so every branch below reads that version.
        if (viewer is not null) j = viewer.Shown(j);
        // A count of 3 adds "  (+2)"; a count of 0 or 1 adds nothing.
        string more = count > 1 ? $"  (+{count - 1})" : "";
        // CelebrityText is tried first, and the kind switch runs only when it returns null. The
        // first matching arm wins, so a Freight job with Stage bit 2 set reads as "collect again"
        // even when it has a poster. Procurement with no poster on a civ-order id matches no
        // Procurement arm and falls through to the generic "{Kind} for {TargetName}" line. Site
        // coordinates are metres divided by 1000, so SiteX 12500 shows as 12.5 km.
        string line = CelebrityText(j, false) ?? (j.Kind switch
        {
            JobKindCode.Freight when (j.Stage & 2) != 0 => ClientText.T("Collect the parcel again where you took the job (it was lost with the ship)"),
            JobKindCode.Freight when j.Poster.Length > 0 =>
                ClientText.F("Deliver {0:0.#} t of {1} for {2} to {3}", j.Quantity, ItemName(j.Item), j.Poster, j.TargetName),
            JobKindCode.Freight => ClientText.F("Deliver {0:0.#} t of cargo to {1}", j.Quantity, j.TargetName),
            JobKindCode.Procurement when j.Poster.Length > 0 =>
                ClientText.F("Bring {0:0.#} {1} of your own to {2} for {3}", j.Quantity, ItemName(j.Item), j.TargetName, j.Poster),
            JobKindCode.Procurement when !JobBoards.IsCivOrderJob(j.Id) =>
                ClientText.F("Obtain {0:0.#} t of {1} and deliver it to {2}", j.Quantity, ItemName(j.Item), j.TargetName),
            JobKindCode.Bounty when j.Poster.Length > 0 => WantedText(j),
            JobKindCode.Bounty => ClientText.F("Bounty: destroy {0} in {1}: {2:0}/{3:0}", j.Item, j.TargetName, j.Progress, j.Quantity),
            JobKindCode.Mining => ClientText.F("Mine {0:0.#} t of {1}, hand in where you took the job", j.Quantity, j.Item.Length > 0 ? ItemName(j.Item) : ClientText.T("ore")),
            JobKindCode.HaulOrder => ClientText.F("Sell {0:0.#}/{1:0} t at a market, then hand in where you took the job", j.Progress, j.Quantity),
            JobKindCode.FabricationOrder => j.Progress >= j.Quantity ? ClientText.T("Module built (it is in your storage here or your hold; the Ship screen fits it): hand in where you took the job") : j.Item.Length > 0 ? IntroCraft.Line(j.Item) : ClientText.F("Craft {0:0} module(s) at a workshop", j.Quantity),
            JobKindCode.Defense =>
                ClientText.F("Destroy pirates in {0}: {1:0}/{2:0}", j.TargetName, j.Progress, j.Quantity),
            JobKindCode.DataCourier =>
                ClientText.F("Carry {0:0} data units to {1}", j.Quantity, j.TargetName),
            JobKindCode.Passenger when j.Grade == 3 => ClientText.F("Fly {0:0} prisoners to the court at {1}", j.Quantity, j.TargetName),
            JobKindCode.Passenger => ClientText.F("Fly {0:0} passengers to {1}", j.Quantity, j.TargetName),
            JobKindCode.Transport =>
                ClientText.F("Carry {0:0.#} t of colonist pods to {1}", j.Quantity, j.TargetName),
            JobKindCode.Smuggling =>
                ClientText.F("Run {0:0.#} t of contraband to {1} past the patrols", j.Quantity, j.TargetName),
            JobKindCode.Escort when (j.Stage & 1) != 0 => ClientText.F("Freighter delivered: hand in at {0}", j.TargetName),
            JobKindCode.Escort => ClientText.F("Escort the freighter to {0}", j.TargetName),
            JobKindCode.Patrol =>
                ClientText.F("Patrol {0}: {1:0}/{2:0} min", j.TargetName, j.Progress, j.Quantity),
            JobKindCode.PhenomenonHold =>
                ClientText.F("Hold in the phenomenon at {0}: {1:0}/{2:0} min", j.TargetName, j.Progress, j.Quantity),
            JobKindCode.Science when ScienceTexts.Step(j.Item, j.Quantity) is { } task =>
                j.Progress >= 1.0 ? ClientText.F("Survey filed. {0}", task) : ClientText.F("Survey {0} (a minute in space there). {1}", j.TargetName, task),
            JobKindCode.Science =>
                j.Progress >= 1.0 ? ClientText.T("Survey filed: hand in where you took the job") : ClientText.F("Survey {0} (a minute in space there)", j.TargetName),
            JobKindCode.Salvage =>
                ClientText.F("Collect wreck items in {0} (site {1:0.0}, {2:0.0} km): {3:0}/{4:0}",
                    j.TargetName, j.SiteX / 1000.0, j.SiteY / 1000.0, j.Progress, j.Quantity),
            JobKindCode.Rescue =>
                (j.Stage & 1) != 0 ? ClientText.T("Survivors aboard: fly them home")
                : ClientText.F("Rescue: go alongside the wreck in {0} ({1:0.0}, {2:0.0} km)", j.TargetName, j.SiteX / 1000.0, j.SiteY / 1000.0),
            JobKindCode.Relief =>
                (j.Stage & 1) != 0 ? ClientText.T("Fuel delivered: hand in where you took the job")
                : ClientText.F("Fuel relief: go alongside in {0} ({1:0.0}, {2:0.0} km)", j.TargetName, j.SiteX / 1000.0, j.SiteY / 1000.0),
            JobKindCode.Tutorial => IntroText(j),
            JobKindCode.EncounterStep => EncounterTexts.JobLine(j, null),
            JobKindCode.Tow => (j.Stage & 1) != 0 ? ClientText.F("Derelict towed in: hand in at {0}", j.TargetName) : ClientText.F("Tow {0} to {1}: take it in tow with a tractor and dock with it", j.Item.Length > 0 ? j.Item : ClientText.T("the derelict"), j.TargetName),
            JobKindCode.Training => (TrainingKind)j.Grade switch
            {
                TrainingKind.FlightLesson => (j.Stage & 1) != 0 ? ClientText.T("Lesson flown: hand in where you took it") : ClientText.F("Flight lesson: come alongside the marker ({0:0.0}, {1:0.0} km) below 30 m/s", j.SiteX / 1000.0, j.SiteY / 1000.0),
                TrainingKind.HaulingRun => ClientText.F("Hauling run: carry {0:0.#} t to {1}", j.Quantity, j.TargetName),
                TrainingKind.Exercise => ClientText.F("Exercise: hold {0} in space {1:0}/{2:0} min", j.TargetName, j.Progress, j.Quantity),
                _ => j.Progress >= j.Quantity ? ClientText.T("Challenge flown: hand in where you took it") : ClientText.F("Piloting challenge: gate {0:0}/{1:0} at ({2:0.0}, {3:0.0} km)", j.Progress + 1, j.Quantity, j.SiteX / 1000.0, j.SiteY / 1000.0),
            },
            JobKindCode.Evacuation => ClientText.F("Evacuate {0:0} people to {1} before the deadline", j.Quantity, j.TargetName),
            JobKindCode.Humanitarian => ClientText.F("Run {0:0.#} t of relief goods into {1}", j.Quantity, j.TargetName),
            JobKindCode.Resurvey =>
                j.Progress >= 1.0 ? ClientText.T("Resurvey filed: hand in where you took the job")
                : ClientText.F("Resurvey {0} (a minute in space there)", j.TargetName),
            JobKindCode.MapTrading =>
                j.Progress >= j.Quantity ? ClientText.T("Expedition filed: hand in where you took the job")
                : ClientText.F("Expedition: scan system {0:0}/{1:0} (a minute in space in each)", j.Progress + 1, j.Quantity),
            JobKindCode.Archaeology =>
                (j.Stage & 1) != 0 ? ClientText.F("Collect the artifacts in {0}: {1:0}/{2:0}", j.TargetName, j.Progress, j.Quantity)
                : ClientText.F("Archaeology: scan the ruin in {0} alongside ({1:0.0}, {2:0.0} km)", j.TargetName, j.SiteX / 1000.0, j.SiteY / 1000.0),
            JobKindCode.Escape => So.ClientCore.Tutorial.EscapeLines.Current.Objective(j),
            JobKindCode.JobChain => MissionTexts.Objective(j),
            _ => ClientText.F("{0} for {1}", j.Kind, j.TargetName)
        });
        // Intro steps are numbered out of a fixed 5. A pilot on step 2 sees "Intro 2/5: …", while
        // a dispatcher's prefix depends on faction: "ai" gives Entry, "organic" gives Feeding, and
        // any other faction gives Dispatch.
        int intro = IntroChain.StepOf(j.Id);
        if (intro > 0) line = dispatcher ? (j.Faction == "ai"
            ? ClientText.F("Entry {0}/{1}: {2}", intro, 5, line)
            : j.Faction == "organic" ? ClientText.F("Feeding {0}/{1}: {2}", intro, 5, line)
            : ClientText.F("Dispatch {0}/{1}: {2}", intro, 5, line))
            : ClientText.F("Intro {0}/{1}: {2}", intro, 5, line);
        // Only a dispatcher on an intro step gets the invite, looked up as "note_" plus the
        // lowercased verb; if either the verb or the line lookup is null, the text stays as it is.
        if (dispatcher && IntroChain.StepOf(j.Id) > 0 && IntroChain.VerbOf((JobKind)(byte)j.Kind) is { } verb
            && DispatcherLines.Current.Line("note_" + verb.ToString().ToLowerInvariant(), j.Faction) is { } invite)
            line = line + " " + invite;
        // The "(+n)" suffix goes on last, after any intro prefix and invite.
        return line + more;
    }

    /// <summary>A commodity's or blueprint's display name. Players are told ONE name per thing (the website's
    /// canonical one), or the same market line reads differently in every screen.</summary>
    public static string ItemName(string id)
    {
        // Lexicon ids resolve only through labels already recorded by NoteLexiconLabels, and get a
        // fixed placeholder until one arrives.
        if (id.StartsWith("lexicon:", StringComparison.Ordinal))
            return LexiconLabelOf(id) ?? "Data cartridge (unreadable)";
        // This one id is matched before any catalog is searched.
        if (id == "keep.winter_stores") return ClientText.T("Winter Stores");
        // Catalogs are searched in order: commodities, crafted items, blueprints (named after what
        // they teach), modules, then hulls. The first hit wins, and a hull counts only when
        // WornHulls marks the id as worn.
        if (EconomyCatalog.Default.Find(id) is { } commodity) return ClientText.Name(commodity.Name);
        var crafting = CraftingCatalog.Default;
        if (crafting.Item(id) is { } item) return ClientText.Name(item.Name);
        if (crafting.Teaches(id) is { } teaches) return ClientText.F("Blueprint: {0}", ClientText.Name(teaches.Name));
        if (So.Sim.Fitting.Modules.Find(id) is { } module) return ClientText.Name(module.Name);
        if (So.Sim.Fitting.WornHulls.IsWorn(id) && So.Sim.Fitting.Hulls.Find(id) is { } hull) return ClientText.Name(hull.Name);
        // Ids unknown to every catalog are shown in their humanized form.
        return Humanize(id);
    }

    /// <summary>
    /// Builds a readable name from an id when no catalog names it.
    /// </summary>
    public static string Humanize(string id)
    {
        // The text after the last '.', '/' or ':' is kept, and LastIndexOfAny's -1 turns into
        // index 0 when none is present. "ore.raw_iron" becomes ["raw", "iron"].
        var words = id[(id.LastIndexOfAny(new[] { '.', '/', ':' }) + 1)..]
            .Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Each word gets a capital first letter, so "ore.raw_iron" gives "Raw Iron". An id ending
        // in a separator, or made only of underscores, yields no words and is returned unchanged.
        return words.Length == 0 ? id : string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Each reply property is paired with a counter that rises on every arrival, so a screen can
    /// tell a repeated reply apart from no new reply.
    /// </summary>
    public BoardingCard? Boarding { get; private set; }
    public int BoardingCards { get; private set; }
    public BoardResult? LastBoardResult { get; private set; }
    public int BoardResults { get; private set; }
    public AuctionView? Auctions { get; private set; }
    public int AuctionViews { get; private set; }
    /// <summary>
    /// Exposes the capped notice list that Keep maintains.
    /// </summary>
    public IReadOnlyList<AuctionNotice> AuctionNotices => _auctionNotices;

    /// <summary>The claims the dossier carries, oldest first (the dossier sends all of them each build; this holds
    /// what this session has been told, so a payout notice and the ledger agree).</summary>
    public IReadOnlyList<InsuranceClaim> Claims => _claims;

    /// <summary>Fold the loss-and-claims replies into this client's book; false for any other message.</summary>
    private bool HandleLoss(object message)
    {
        switch (message)
        {
            // Each of the first three cases replaces the previous record and bumps its counter.
            case BoardingCard card: Boarding = card; BoardingCards++; return true;
            case BoardResult outcome: LastBoardResult = outcome; BoardResults++; return true;
            case AuctionView view: Auctions = view; AuctionViews++; return true;
            // Notices are appended through Keep, so only the newest 16 remain.
            case AuctionNotice notice: Keep(_auctionNotices, notice); return true;
            // Claims also go through the 16-entry cap, and ClaimsReceived keeps counting after old
            // claims fall off.
            case InsuranceClaim claim:
                Keep(_claims, claim);
                ClaimsReceived++;
                // A claim with FleetId 0 is also remembered separately, replacing any earlier one.
                if (claim.FleetId == 0) _flownClaim = claim;
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Counts every InsuranceClaim folded this session, including ones since dropped from Claims.
    /// </summary>
    public int ClaimsReceived { get; private set; }

    /// <summary>
    /// The arms are checked in order: paid claims first, which may be PvP or not, then PvP losses,
    /// then bank-bought replacements, then queued ones. A claim that is none of these returns null.
    /// An empty Material reads as "its delivery".
    /// </summary>
    public static string? ClaimText(InsuranceClaim? c) => c switch
    {
        null => null,
        { Paid: true, Queued: true } => ClientText.F("Insurance paid {0:N0} Cr ({1}): the replacement waits for {2} (Fleet)", c.Payout, PvpWord(c), c.Material.Length > 0 ? c.Material : ClientText.T("its delivery")),
        { Paid: true, Replaced: true } => ClientText.F("Insurance paid {0:N0} Cr ({1}): your replacement, fitted as it was, waits there", c.Payout, PvpWord(c)),
        { Paid: true } => ClientText.F("Insurance paid {0:N0} Cr ({1}) into your bank: no replacement was bought", c.Payout, PvpWord(c)),
        { Pvp: true, Replaced: true } => ClientText.T("PvP loss: only PvP cover pays it. A replacement bought from your bank waits there"),
        { Pvp: true } => ClientText.T("PvP loss: only PvP cover pays it, so no claim was paid"),
        { Replaced: true } => ClientText.T("Not insured: a replacement bought from your bank waits there"),
        { Queued: true } => ClientText.T("Not insured: the replacement bought from your bank waits for its material (Fleet)"),
        _ => null,
    };

    /// <summary>One line for the player's own wreck, and only when there is something to say (an insured non-PvP
    /// win, or a PvP loss): an uninsured loss is silence, as it always was.</summary>
    public static string? OwnedClaimText(InsuranceClaim c) => c.Paid
        ? ClientText.F("{0}: insurance paid {1:N0} Cr ({2})", c.ShipName, c.Payout, PvpWord(c))
        : c.Pvp ? ClientText.F("{0}: a PvP loss, and only PvP cover pays it. No claim was paid", c.ShipName) : null;

    /// <summary>
    /// Supplies the "PvP" or "not PvP" word used inside the paid-claim lines.
    /// </summary>
    private static string PvpWord(InsuranceClaim c) => c.Pvp ? ClientText.T("PvP") : ClientText.T("not PvP");

    /// <summary>
    /// Bounded append: when a 17th item is added, the oldest at index 0 is removed.
    /// </summary>
    private static void Keep<T>(List<T> list, T item)
    {
        list.Add(item);
        if (list.Count > 16) list.RemoveAt(0);
    }

    /// <summary>
    /// Each of these wraps its message in Command, which supplies the command id that comes back to
    /// the caller.
    /// </summary>
    public Guid QueryBoarding(uint target)
        => Command(id => (object)new BoardQuery { CommandId = id, TargetShipId = target });

    /// <summary>
    /// AbandonFleetId is sent only with Capture; for any other action it is 0 whatever abandon
    /// holds.
    /// </summary>
    public Guid StartBoarding(uint target, BoardActionCode action, uint abandon = 0)
        => Command(id => (object)new BoardStart { CommandId = id, TargetShipId = target, Action = action, AbandonFleetId = action == BoardActionCode.Capture ? abandon : 0 });

    public Guid ClaimShip(uint ship)
        => Command(id => (object)new ClaimShip { CommandId = id, ShipId = ship });

    public Guid CancelBoarding()
        => Command(id => (object)new BoardCancel { CommandId = id });

    /// <summary>
    /// All three insurance switches go out together for one fleet.
    /// </summary>
    public Guid SetInsurance(uint fleetId, bool keepInsured, bool pvpCover, bool replaceIfUninsured)
        => Command(id => (object)new SetInsurance
        {
            CommandId = id,
            FleetId = fleetId,
            KeepInsured = keepInsured,
            PvpCover = pvpCover,
            ReplaceIfUninsured = replaceIfUninsured
        });

    /// <summary>
    /// Requests a fresh auction listing.
    /// </summary>
    public Guid QueryAuctions()
        => Command(id => (object)new AuctionQuery { CommandId = id });

    /// <summary>
    /// The bid amount is sent exactly as the caller gives it.
    /// </summary>
    public Guid Bid(Guid lot, long amount)
        => Command(id => (object)new PlaceBid { CommandId = id, LotId = lot, Amount = amount });

    /// <summary>
    /// Any code other than the three take actions reads as "Capture".
    /// </summary>
    public static string ActionText(BoardActionCode action) => ClientText.T(action switch
    {
        BoardActionCode.TakeFuel => "Take fuel",
        BoardActionCode.TakeCargo => "Take cargo",
        BoardActionCode.TakeMoney => "Take carried money",
        _ => "Capture",
    });

    /// <summary>
    /// An unlisted block code maps to an empty string before localization.
    /// </summary>
    public static string BlockText(BoardBlockCode block) => ClientText.T(block switch
    {
        BoardBlockCode.NotDisabled => "Only a disabled ship can be boarded.",
        BoardBlockCode.OutOfReach => "Come alongside: within 40 m, matching its speed.",
        BoardBlockCode.CannotAct => "Your ship cannot board right now.",
        BoardBlockCode.NoRights => "Whoever did the most damage boards first.",
        BoardBlockCode.Busy => "Someone is already boarding.",
        BoardBlockCode.ProtectedSpace => "Boarding is an attack: not in protected space.",
        BoardBlockCode.SameSide => "That ship is on your side.",
        BoardBlockCode.FleetFull => "Every escort and prize slot is in use. Bring an escort you are willing to abandon.",
        _ => "",
    });

    /// <summary>
    /// A cancelled result is reported before success is checked, and a failure shows the percent
    /// the server sent.
    /// </summary>
    public static string ResultText(BoardResult r)
    {
        if (r.Cancelled)
            return ClientText.F("{0} cancelled.", ActionText(r.Action));
        if (!r.Success)
            return ClientText.F("{0} failed ({1}%): the ship was destroyed, leaving salvage.", ActionText(r.Action), r.Percent);
        // Fuel is shown with up to two decimals, cargo with one, and money as whole credits; any
        // other action reads as a capture.
        string took = r.Action switch
        {
            BoardActionCode.TakeFuel => ClientText.F("Took {0:0.##} fuel.", r.Amount),
            BoardActionCode.TakeCargo => ClientText.F("Took {0:0.#} t of cargo.", r.Amount),
            BoardActionCode.TakeMoney => ClientText.F("Took {0:0} Cr.", r.Amount),
            _ => ClientText.T("Captured. The prize waits at the nearest station."),
        };
        // The destruction note is added only when the result is both destroyed and successful.
        return took + (r.Destroyed && r.Success ? " " + ClientText.T("A captured hull never survives: it was destroyed.") : "");
    }

    /// <summary>
    /// Instance method because the won line needs SystemName to name the delivery system; any
    /// unlisted kind reads as a recovery auction opening.
    /// </summary>
    public string AuctionNoticeText(AuctionNotice n) => n.Kind switch
    {
        AuctionNoticeCode.Outbid => ClientText.F("Outbid on \"{0}\": {1:N0} Cr returned.", n.Title, n.Amount),
        AuctionNoticeCode.Won => ClientText.F("Won \"{0}\" for {1:N0} Cr: delivered to storage in {2}.", n.Title, n.Amount, SystemName(n.SystemId)),
        _ => ClientText.F("Recovery auction: \"{0}\" from {1:N0} Cr.", n.Title, n.Amount),
    };

    /// <summary>
    /// Heading shown above the abandon choices when the fleet is full.
    /// </summary>
    public static string AbandonHeader => ClientText.T("Fleet full: choose an escort to abandon if the capture works.");

    /// <summary>
    /// With no hullName function, or one that returns null, the raw hull id is shown. Bound escorts
    /// get an extra note saying they are left as a wreck.
    /// </summary>
    public static string AbandonRowText(AbandonChoiceInfo c, Func<string, string>? hullName = null)
        => ClientText.F("{0}  ·  {1}  ·  ~{2:N0} Cr  ·  {3} modules  ·  {4:0.#} t", c.Name, hullName?.Invoke(c.Hull) ?? c.Hull, c.Value, c.Modules, c.CargoTonnes)
            + (c.Bound ? "  ·  " + ClientText.T("bound: left as a wreck") : "");

    /// <summary>
    /// A fleet that isn't full is always ready. A full fleet needs a nonzero pick that is among the
    /// card's AbandonChoices, so a pick of 0 returns false.
    /// </summary>
    public static bool CaptureReady(BoardingCard card, uint pick)
        => !card.FleetFull || (pick != 0 && card.AbandonChoices.Any(c => c.FleetId == pick));

    /// <summary>
    /// Turns a scan's remaining seconds into a local deadline: 90 s becomes now plus 90000 ms. A
    /// ship that is no longer abandoned, or has 0 seconds left, loses its entry, and
    /// AbandonedSecondsLeft then returns 0.
    /// </summary>
    private void NoteAbandoned(NpcShipEntry n)
    {
        if (n.Abandoned && n.AbandonedSeconds > 0)
            _abandonedUntilMs[n.ShipId] = Environment.TickCount64 + n.AbandonedSeconds * 1000L;
        else
            _abandonedUntilMs.Remove(n.ShipId);
    }

    /// <summary>Seconds left on an abandoned wreck, 0 for everything else. Counted down locally from one read of the
    /// wall clock at fold time, so a minute-readout does not wait for the next scan to tick over.</summary>
    public int AbandonedSecondsLeft(uint shipId)
        => _abandonedUntilMs.TryGetValue(shipId, out long until)
            ? (int)Math.Max(0L, (until - Environment.TickCount64 + 999L) / 1000L) : 0;

    /// <summary>One label, whole-minutes while the grace still runs minutes and then whole hours: it is a countdown,
    /// not a clock, and seconds only look like a timer that needs watching.</summary>
    public static string AbandonedLine(int seconds)
        => seconds < 3600
            ? ClientText.F("Abandoned: anyone may claim it within 2 km for {0} min more", Math.Max(1, (seconds + 59) / 60))
            : ClientText.F("Abandoned: anyone may claim it within 2 km for {0} h more", (seconds + 3599) / 3600);

    /// <summary>Credits being carried in the pilot's face (0 when no ship is flown).</summary>
    public long Carried { get; private set; }
    /// <summary>The basic-send timer and whether the decodes chain is waiting, for the hold note on the Ops desk.</summary>
    public int HoldMinutes { get; private set; }
    /// <summary>
    /// Read together with HoldMinutes by OnHold.
    /// </summary>
    public bool HoldChain { get; private set; }
    /// <summary>The first-contract writing still on the ship book, in you (0 once collected or past the hold).</summary>
    public long StarterHeld { get; private set; }
    /// <summary>A basic message is on its way; the F12 panel draws a plain wait note beside Send (otc-first-contract).</summary>
    public bool OnHold => HoldMinutes > 0 || HoldChain;

    /// <summary>
    /// The lock guards the static dictionary, which lookups share across threads. Empty labels and
    /// non-lexicon items are skipped, and a later row for the same item overwrites the earlier one.
    /// </summary>
    private static void NoteLexiconLabels(IEnumerable<(string, string)> rows)
    {
        lock (LexiconLabels)
            foreach (var (item, label) in rows)
                if (label.Length > 0 && item.StartsWith("lexicon:", StringComparison.Ordinal))
                    LexiconLabels[item] = label;
    }

    /// <summary>
    /// Returns null for an item no row has named yet; ItemName then uses its fallback.
    /// </summary>
    public static string? LexiconLabelOf(string item)
    {
        lock (LexiconLabels) return LexiconLabels.GetValueOrDefault(item);
    }

    /// <summary>
    /// Set elsewhere from broker, price, mail and relocation replies.
    /// </summary>
    public BrokerView? Broker { get; private set; }
    public int BrokerViews { get; private set; }
    public BrokerResult? LastBrokerResult { get; private set; }
    public PriceHistory? Prices { get; private set; }
    public MailView? Mail { get; private set; }
    public RelocationInfo? LastRelocation { get; private set; }

    /// <summary>
    /// The message is sent only once Welcome exists. The id is returned either way, so a call made
    /// before that yields an id for a command that was never sent.
    /// </summary>
    private Guid Post(object message, Guid id)
    {
        if (Welcome is not null) Send(message);
        return id;
    }

    /// <summary>
    /// Every Post-based command gets a fresh version-7 Guid, which is time-ordered. System and body
    /// default to 0.
    /// </summary>
    public Guid QueryBroker(uint system = 0, uint body = 0)
    {
        var id = Guid.CreateVersion7();
        return Post(new BrokerQuery { CommandId = id, SystemId = system, BodyId = body }, id);
    }

    /// <summary>
    /// The record's with-copy stamps a new CommandId, replacing any id the caller set.
    /// </summary>
    public Guid BrokerAction(BrokerCommand command)
    {
        var id = Guid.CreateVersion7();
        return Post(command with { CommandId = id }, id);
    }

    /// <summary>
    /// Asks for one commodity's price history at a given system and body.
    /// </summary>
    public Guid QueryPrices(uint system, uint body, string commodity)
    {
        var id = Guid.CreateVersion7();
        return Post(new PriceHistoryQuery { CommandId = id, SystemId = system, BodyId = body, Commodity = commodity }, id);
    }

    /// <summary>
    /// The amount is sent as given, including the default of 0.
    /// </summary>
    public Guid DepositCarried(long amount = 0)
    {
        var id = Guid.CreateVersion7();
        return Post(new DepositCarried { CommandId = id, Amount = amount }, id);
    }

    /// <summary>
    /// Money and cod travel as separate fields beside the item and its quantity.
    /// </summary>
    public Guid SendParcel(string pilot, string item, double quantity, long money, long cod)
    {
        var id = Guid.CreateVersion7();
        return Post(new SendParcel { CommandId = id, ToPilot = pilot, Item = item, Quantity = quantity, Money = money, Cod = cod }, id);
    }

    /// <summary>
    /// The same message either collects or, with decline set, declines the parcel.
    /// </summary>
    public Guid CollectParcel(Guid parcel, bool decline = false)
    {
        var id = Guid.CreateVersion7();
        return Post(new CollectParcel { CommandId = id, ParcelId = parcel, Decline = decline }, id);
    }

    /// <summary>
    /// toHold is passed through unchanged on the custody request.
    /// </summary>
    public Guid CollectCustody(Guid lot, bool toHold = false)
    {
        var id = Guid.CreateVersion7();
        return Post(new CollectCustody { CommandId = id, LotId = lot, ToHold = toHold }, id);
    }

    /// <summary>
    /// As with BrokerAction, the caller's order is copied with a fresh CommandId.
    /// </summary>
    public Guid SetSupplyOrder(SetSupplyOrder order)
    {
        var id = Guid.CreateVersion7();
        return Post(order with { CommandId = id }, id);
    }

    /// <summary>
    /// confirm is sent as given, so the same call serves both an unconfirmed and a confirmed
    /// request.
    /// </summary>
    public Guid RelocateShip(uint fleetId, uint toSystem, uint toBody, bool confirm)
    {
        var id = Guid.CreateVersion7();
        return Post(new RelocateShip { CommandId = id, FleetId = fleetId, ToSystem = toSystem, ToBody = toBody, Confirm = confirm }, id);
    }
}
