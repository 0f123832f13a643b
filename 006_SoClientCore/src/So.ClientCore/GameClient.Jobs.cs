/*
 * Sends port and job commands and turns job records into the text the board and cockpit show. Each
 * command method gives Command a lambda that puts the id it receives onto a new contract message,
 * and returns the Guid that Command returns. FocusJob asks JobFocus which job to show, and
 * Objective passes that job on to ObjectiveText. The static text builders read only the JobInfo
 * they are given. IntroText tries a story offer first, then a taken branch, and otherwise falls
 * back to the target name; on the branch path it calls DeliverText or VerbText, and VerbText uses
 * Span for every countdown.
 */
using So.Contracts;
using So.Link;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.ClientCore;

public sealed partial class GameClient
{
    /// <summary>Ask which services this port offers.</summary>
    public Guid QueryServices() => Command(id => new ServicesQuery { CommandId = id });

    /// <summary>
    /// UseScrap defaults to true, so a bare Repair() asks for a repair that uses scrap; pass false
    /// to ask for one without it.
    /// </summary>
    public Guid Repair(bool useScrap = true) =>
        Command(id => new RepairOrder { CommandId = id, UseScrap = useScrap });

    /// <summary>
    /// Carries no arguments, only the id, so it asks for the whole board; the reply is not read
    /// here.
    /// </summary>
    public Guid QueryJobs() => Command(id => new JobBoardQuery { CommandId = id });
    /// <summary>
    /// AcceptJob, CompleteJob and AbandonJob pass the job id through exactly as given, with no
    /// check for empty or unknown ids at this point.
    /// </summary>
    public Guid AcceptJob(string job) => Command(id => new AcceptJob { CommandId = id, JobId = job });
    public Guid CompleteJob(string job) => Command(id => new CompleteJob { CommandId = id, JobId = job });
    public Guid AbandonJob(string job) => Command(id => new AbandonJob { CommandId = id, JobId = job });

    /// <summary>Charter a ship to carry a cargo to another system and body.</summary>
    public Guid ShipCargo(string item, double quantity,
        uint toSystem, uint toBody, bool exposed) =>
        Command(id => new ShipCargo
        {
            CommandId = id, Item = item, Quantity = quantity,
            ToSystem = toSystem, ToBody = toBody, Exposed = exposed,
        });

    /// <summary>Ask for the supply terms for an item.</summary>
    public Guid QuoteSupply(string item, double quantity, bool exposed = false) =>
        Command(id => new SupplyQuery
        {
            CommandId = id, Item = item, Quantity = quantity, Exposed = exposed,
        });

    /// <summary>Take the supply on, at no more than the given total.</summary>
    public Guid StartSupplying(string item, double quantity, long maxTotal,
        bool exposed = false) =>
        Command(id => new StartSupplying
        {
            CommandId = id, Item = item, Quantity = quantity,
            MaxTotal = maxTotal, Exposed = exposed,
        });

    /// <summary>Draw stored goods from the warehouse into the hold.</summary>
    public Guid LoadFromStorage(string item, double quantity) =>
        Command(id => new LoadFromStorage { CommandId = id, Item = item, Quantity = quantity });

    /// <summary>Store goods from the hold in the warehouse.</summary>
    public Guid StoreInStorage(string item, double quantity, bool all = false) =>
        Command(id => new StoreInStorage { CommandId = id, Item = item, Quantity = quantity, All = all });

    /// <summary>The job the cockpit shows. The choice is JobFocus's and
    /// nobody else's.</summary>
    public JobInfo? FocusJob => JobFocus.Pick(Jobs);

    /// <summary>One line for the focused job, or null when there is none.</summary>
    public string? Objective
    {
        // Reads FocusJob once per get, so JobFocus.Pick runs on the Jobs array as it is at that
        // moment.
        get
        {
            // The pick is held in a local so that the null test and the call below use the same
            // job; reading FocusJob twice would run Pick twice.
            var j = FocusJob;
            // Null when nothing is focused; otherwise ObjectiveText gets the job, the number of
            // entries in Jobs, IntroByDispatcher and this client.
            return j is null ? null : ObjectiveText(j, Jobs.Length, IntroByDispatcher, this);
        }
    }

    /// <summary>The celebrity asks, or null when this is an ordinary job.
    /// "spot", "escort" and "attack" each have a board line and a cockpit line.</summary>
    public static string? CelebrityText(JobInfo j, bool board)
    {
        // An ordinal prefix test, so the result does not depend on the current culture; any item
        // outside the "celebrity." family returns null, which tells callers this is an ordinary
        // job.
        if (!j.Item.StartsWith("celebrity.", StringComparison.Ordinal)) return null;
        // Takes the text after the last dot, so "celebrity.spot" gives "spot". A suffix other than
        // the three known asks gives null. Spot and attack move to their hand-in line once
        // Progress reaches 1. Escort tests bit 0 of Stage: Stage 3 shows the docked hand-in line,
        // and Stage 2 still asks for the escort.
        return j.Item[(j.Item.LastIndexOf('.') + 1)..] switch
        {
            "spot" => board
                ? ClientText.F("sight the celebrity yacht in {0}", j.TargetName)
                : j.Progress >= 1
                    ? ClientText.T("Sighting filed: hand in where you took the job")
                    : ClientText.F("Sight the celebrity yacht in {0} (stay within 3 km for 20 s)", j.TargetName),
            "escort" => board
                ? ClientText.F("celebrity yacht to {0}", j.TargetName)
                : (j.Stage & 1) != 0
                    ? ClientText.F("Yacht docked: hand in at {0}", j.TargetName)
                    : ClientText.F("Escort the celebrity yacht to {0}", j.TargetName),
            "attack" => board
                ? ClientText.F("hit the celebrity yacht in {0}", j.TargetName)
                : j.Progress >= 1
                    ? ClientText.T("Hit landed: hand in where you took the job")
                    : ClientText.F("Hit the celebrity yacht in {0} (Sol will want you)", j.TargetName),
             _ => null,
        };
    }

    /// <summary>What a story step's verb asks, read from the job's own fields.</summary>
    public static string VerbText(JobInfo j, Sim.Logistics.StoryVerb verb, long unix)
    {
        // The finished test depends on the verb. Scene counts as finished only when bit 128 of
        // Stage is set, Witness when Progress reaches 1, and every other verb when Progress
        // reaches Quantity (20 of 20 s is finished). Because Scene ignores Progress here, a Scene
        // with Progress at or above Quantity but without the bit falls through to its own "get out
        // before it closes" line.
        var done = verb == Sim.Logistics.StoryVerb.Scene ? (j.Stage & 128) != 0
            : verb == Sim.Logistics.StoryVerb.Witness ? j.Progress >= 1
            : j.Progress >= j.Quantity;
        // Rescue gets its own wording for a recovered part; every other finished verb shares one
        // report-back line.
        if (done) return verb == Sim.Logistics.StoryVerb.Rescue
            ? ClientText.T("part recovered: report where you took it")
            : ClientText.T("done: report where you took it");
        // Only the fallback run-silent line uses this, so its emission reading and threshold
        // always print with a dot and two decimals, such as 0.42, whatever the user's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Site coordinates are divided by 1000 to print in km, so SiteX 12500 shows as 12.5. Feel
        // shows Reading as a percentage: 0.18 prints as 18%. Count and timed keep watch divide
        // seconds by 60 to give minutes. Vigil uses its period line only when VigilPeriod is above
        // zero. Scene, the egg-sac stage and the Sundered Standard items compare unix with the
        // window's open time, then show either a countdown to opening or the time left to closing.
        // Witness says "now" only while unix lies in [open, closed); after the close it still
        // shows the waiting line. A verb not matched here falls to run silent.
        return verb switch
        {
            Sim.Logistics.StoryVerb.Scan => ClientText.F("scan {0}: hold within {1:0} km ({2:0}/{3:0} s)",
                j.Item == "star" ? ClientText.T("the star")
                : j.Item == "site:ring" ? ClientText.T("the hull at the ring")
                : j.Item == "cell" ? ClientText.T("the cave mouth")
                : j.Item == "auditorhulk" ? ClientText.T("the hulk")
                : j.Item == "gardenvault" ? ClientText.T("the tick")
                : j.Item == "gardennext" ? ClientText.T("the sealed vault")
                : j.Item == "lodgerarm" ? ClientText.T("the dock arm")
                : j.Item == "lodgerwall" ? ClientText.T("the wall")
                : j.Item == "bellbeacon" ? ClientText.T("the old beacon")
                : j.Item == "bellfourth" ? ClientText.T("the mark on the chart")
                : j.Item == "bellcross" ? ClientText.T("the crossing")
                : j.Item == "standardshape" ? ClientText.T("the edge of the slow water")
                : j.Item == "standardarchive" ? ClientText.T("the face of the archive")
                : j.Item == "standardmark" ? ClientText.T("the mark in the line")
                : j.Item is "crownhub" or "crownring" ? ClientText.T("the Crown")
                : j.Item == "trophybuoy" ? ClientText.T("the buoy")
                : j.Item == "trophyhall" ? ClientText.T("the rack")
                : j.Item == "choirwreck" ? ClientText.T("the small wreck")
                : j.Item == "sourguest" ? ClientText.T("the guest's sealed hull")
                : j.Item == "herd" ? ClientText.T("the herd's ground")
                : j.Item == "sac" ? ClientText.T("the egg-sac")
                : j.Item.StartsWith("site:", StringComparison.Ordinal) ? ClientText.T("the marked site")
                : j.TargetName, 3d, j.Progress, j.Quantity),
            // So the line gives you where to look; without it the crossing jobs never say the part you are sent for.
            Sim.Logistics.StoryVerb.Rescue => ClientText.F("recover the {0} from the wreck in {1} ({2:0.0}, {3:0.0} km)",
                j.Item.Length > 0 ? j.Item : ClientText.T("part"), j.TargetName, j.SiteX / 1000d, j.SiteY / 1000d),
            Sim.Logistics.StoryVerb.Standard => ClientText.F("stay inside the hazard in {0} ({1:0}/{2:0} s)",
                j.TargetName, j.Progress, j.Quantity),
            // Both cruisers are already there: the job is to be between them, not to scan one.
            Sim.Logistics.StoryVerb.Feel => ClientText.F("hold formation between the cruisers in {0}: stay within {1:0}% ({2:0}/{3:0} s; now {4:0}%)",
                j.TargetName, 25d, j.Progress, j.Quantity, j.Reading * 100),
            Sim.Logistics.StoryVerb.Count => ClientText.F("count the hulls leaving {0}: {1} so far ({2:0}/{3:0} min watched)",
                j.TargetName, (int)Math.Round(j.Reading), j.Progress / 60, j.Quantity / 60),
            Sim.Logistics.StoryVerb.Escort => (j.Stage & 32) != 0
                ? ClientText.F("escort the ward to {0} and be there when it docks", j.TargetName)
                : ClientText.F("get to {0}: the ward leaves from there",
                    Galaxy.Launch.Find(j.IssuerSystem)?.Name ?? ClientText.T("its port")),
            Sim.Logistics.StoryVerb.Vigil => Sim.Logistics.StoryVerbs.VigilPeriod(j.Item) is > 0 and var vp
                ? ClientText.F("keep the watch at {0}: come back at least every {1}, {2} visits so far ({3} left)",
                    j.TargetName, Span((long)vp), (int)Math.Round(j.Reading), Span((long)Math.Max(0, j.Quantity - j.Progress)))
                : ClientText.F("keep watch in {0} ({1:0}/{2:0} min)", j.TargetName, j.Progress / 60, j.Quantity / 60),
            // The window lies ahead of you, so the job says where to be and when it opens.
            Sim.Logistics.StoryVerb.Scene => Sim.Logistics.StoryVerbs.WindowSchedule(j.Item) is (var dp, var dl)
                ? Sim.Logistics.StoryVerbs.SceneWindow(Sim.Logistics.StoryVerbs.KeyOf(j.Id), j.TargetSystem, unix, dp, dl) switch
                {
                    var (o, _) when unix < o => ClientText.F("{0} opens in {1}", j.TargetName, Span(o - unix)),
                    var (_, e) when j.Progress >= j.Quantity => ClientText.F("get out of {0} before it closes ({1} left)", j.TargetName, Span(e - unix)),
                    var (_, e) => ClientText.F("inside {0}: {1:0}/{2:0} s, it closes in {3}", j.TargetName, j.Progress, j.Quantity, Span(e - unix)),
                }
                : ClientText.F("go to {0}", j.TargetName),
            // The interior facts live on the page body, because the client deliberately carries no copy of the
            // catalogue.
            Sim.Logistics.StoryVerb.CrownInterior => j.Item switch
            {
                "crowngibbet" => ClientText.F("read gibbet {0:0} of {1:0}: hold within {2:0} km of it at ({3:0.0}, {4:0.0} km)",
                    j.Progress + 1, j.Quantity, 3d, j.SiteX / 1000d, j.SiteY / 1000d),
                "crownconvoy" => ClientText.F("stop the tithe convoys: {0:0}/{1:0}; one on a slow burn at ({2:0.0}, {3:0.0} km)",
                    j.Progress, j.Quantity, j.SiteX / 1000d, j.SiteY / 1000d),
                "crownbreach" => ClientText.F("cut the hull anchors in order, then break the fort in {0}: declare your attack on its card", j.TargetName),
                "crownbounty" or "crownraid" => ClientText.F("put down who comes for the frame: {0:0}/{1:0}", j.Progress, j.Quantity),
                "crownlord" => ClientText.F("disable the flagship in {0}, then hold alongside and go aboard", j.TargetName),
                "gardenlane" => ClientText.F("stay under {0:0} m/s within {1:0} km of the herd: {2:0}/{3:0} s",
                    60d, 3d, j.Progress, j.Quantity),
                "gardenstray" => ClientText.F("push the strayed pods home from the right side: {0:0}/{1:0}", j.Progress, j.Quantity),
                "gardenharvest" => ClientText.F("go to the split pod at {0}: under {1:0} m/s",
                    j.TargetName, 60d),
                "gardenwait" => j.Progress >= 3
                    ? ClientText.T("go into the gap in the ring and keep still for a minute")
                    : ClientText.F("come back to {0} on different days: {1:0}/{2:0}",
                        j.TargetName, j.Progress, 3),
                "gardenmessage" => ClientText.F("go to the gap at {0}", j.TargetName),
                "lodgertable" or "lodgercount" or "lodgerchoice" => ClientText.F("go to the dock arm at {0}: within {1:0} km",
                    j.TargetName, 3d),
                "lodgerrooms" => ClientText.F("put down the rooms of the house: {0:0}/{1:0}", j.Progress, j.Quantity),
                "standardentry" or "standardbreak" or "standardescorts" or "standardbridge" =>
                    Sim.Logistics.SunderedStandard.Alignment(j.TargetSystem, unix) switch
                    {
                        var (sOpen, _) when unix < sOpen => ClientText.F("the slow water at {0} opens in {1}", j.TargetName, Span(sOpen - unix)),
                        var (_, sClose) => j.Item switch
                        {
                            "standardentry" => ClientText.F("go in at {0}: within {1:0.0} km of the largest hull. It closes in {2}",
                                j.TargetName, 3.5, Span(sClose - unix)),
                            "standardbreak" => ClientText.F("go straight for the flagship: within {0:0.0} km. It closes in {1}",
                                1.5, Span(sClose - unix)),
                            "standardescorts" => ClientText.F("put down the escorts: {0:0}/{1:0}. It closes in {2}",
                                j.Progress, j.Quantity, Span(sClose - unix)),
                            _ => ClientText.F("hold within {0:0} km of the flagship and choose. It closes in {1}",
                                3d, Span(sClose - unix)),
                        },
                    },
                "trophybuoy" => ClientText.F("disable the buoy in {0}, do not break it ({1:0.0}, {2:0.0} km)",
                    j.TargetName, j.SiteX / 1000d, j.SiteY / 1000d),
                "trophyrun" => ClientText.F("jump: {0:0}/{1:0} made; a cache at ({2:0.0}, {3:0.0} km)",
                    j.Progress, j.Quantity, j.SiteX / 1000d, j.SiteY / 1000d),
                "trophyduel" => (Sim.Logistics.StoryLines.ParseBranch(j.Id)?.Item3 ?? 0) switch
                {
                    1 => ClientText.F("destroy the hunter at the plate in {0}", j.TargetName),
                    2 => ClientText.F("let the hunter break your ship at the plate in {0}", j.TargetName),
                    _ => ClientText.F("disable the hunter at the plate in {0} and hold your fire", j.TargetName),
                },
                _ => j.Quantity <= 1
                    ? ClientText.F("finish it at the egg-sac in {0} ({1:0.0}, {2:0.0} km)",
                        j.TargetName, j.SiteX / 1000d, j.SiteY / 1000d)
                    : (int)j.Progress switch
                    {
                        1 => ClientText.T("it is on your hull: fire when it opens, or burn hard to tear it off"),
                        2 => ClientText.T("it is inside your ship"),
                        3 => ClientText.F("follow it to the egg-sac in {0} ({1:0.0}, {2:0.0} km)",
                            j.TargetName, j.SiteX / 1000d, j.SiteY / 1000d),
                        _ => Sim.Logistics.StoryVerbs.WindowSchedule(j.Item) is (var dpw, var dlw)
                            ? Sim.Logistics.StoryVerbs.SceneWindow(Sim.Logistics.StoryVerbs.KeyOf(j.Id), j.TargetSystem,
                                unix, dpw, dlw) switch
                            {
                                var (ow, _) when unix < ow => ClientText.F("be at {0} with the lantern cargo: low water in {1}",
                                    j.TargetName, Span(ow - unix)),
                                var (_, ew) => ClientText.F("low water at {0} for {1}: lantern cargo aboard, undocked", j.TargetName, Span(ew - unix)),
                            }
                            : ClientText.F("go to {0}", j.TargetName),
                    },
            },
            Sim.Logistics.StoryVerb.Witness => Sim.Logistics.StoryVerbs.WitnessWindow(
                Sim.Logistics.StoryVerbs.KeyOf(j.Id), j.TargetSystem, unix, Galaxy.Launch) switch
            {
                var (open, closed) when unix >= open && unix < closed
                    => ClientText.F("be in {0} now: it is happening", j.TargetName),
                var (open, _) => ClientText.F("be in {0} when it happens (in {1})", j.TargetName,
                    open - unix >= 3600 ? ClientText.F("{0} h {1} min", (open - unix) / 3600, (open - unix) % 3600 / 60)
                    : ClientText.F("{0} min", Math.Max(1L, (open - unix) / 60))),
            },
            _ => ClientText.F("run silent in {0}: emission {1} of {2} ({3:0}/{4:0} s)",
                j.TargetName, j.Reading.ToString("0.00", inv), Sim.Logistics.StoryVerbs.ThresholdOf(j.Item).ToString("0.00", inv), j.Progress, j.Quantity),
        };
    }

    /// <summary>
    /// Returns days from two days (172800 s) up, so 90000 s prints as "25 h 0 min" and 200000 s as
    /// "2 days". Below an hour, whole minutes are shown with a floor of 1, so 30 s and any negative
    /// span both print "1 min". Division truncates, so 7199 s prints as "1 h 59 min".
    /// </summary>
    private static string Span(long seconds) =>
        seconds >= 2 * 86400 ? ClientText.F("{0} days", seconds / 86400)
        : seconds >= 3600 ? ClientText.F("{0} h {1} min", seconds / 3600, seconds % 3600 / 60)
        : ClientText.F("{0} min", Math.Max(1L, seconds / 60));

    /// <summary>
    /// Tries the untaken story offer first and then a taken branch; if neither parses from the id,
    /// the bare target name is returned, which may be empty.
    /// </summary>
    public static string? IntroText(JobInfo j)
    {
        // Prints the step number against the line's step count, so step 2 of a five-step line
        // reads "2/5". When TargetName is empty the bracketed part is dropped. Otherwise a Bring
        // step shows its delivery line and any other verb shows "in" plus the target.
        if (StoryLines.OfferOf(j.Id) is (var line, var st))
        {
            // The body also runs for commandless hands, so this is prose, not input.
            return j.TargetName.Length == 0 ? ClientText.F("{0} {1}/{2}: {3}", ClientText.Name(line.Name), st.Number, line.Steps.Count, ClientText.Name(st.Title))
            : ClientText.F("{0} {1}/{2}: {3} ({4})", ClientText.Name(line.Name), st.Number, line.Steps.Count, ClientText.Name(st.Title),
                st.Verb is StoryVerb.Bring ? DeliverText(st, j) : ClientText.F("in {0}", j.TargetName));
        }
        // A taken branch names its line, the step's number and the ending it runs on.
        if (StoryLines.ParseBranch(j.Id) is (var lineId, var number, var ending)
            && StoryLines.Find(lineId) is { } def
            && def.Steps.FirstOrDefault(s => s.Number == number) is { } step)
        {
            // The chosen ending supplies both the verb and the title below, so a branch can ask
            // something different from the step's offer.
            var end = step.Ending(ending);
            // Visit on "good.food" always asks for a fixed 6 t, whatever Quantity holds. Other
            // Visits count as done once Progress reaches 1, and Destroy when Progress reaches
            // Quantity. Every remaining verb goes to VerbText with the current UTC time, so its
            // countdowns are taken at the moment this is called.
            var what = end.Verb switch
            {
                StoryVerb.Bring => DeliverText(end, j),
                StoryVerb.Visit => j.Item == "good.food"
                    ? ClientText.F("bring {0:0} t of {1} to {2}", 6d, ItemName(j.Item), j.TargetName)
                    : j.Progress >= 1 ? ClientText.T("done: report where you took it") : ClientText.F("go to {0}", j.TargetName),
                StoryVerb.Destroy => j.Progress >= j.Quantity
                    ? ClientText.T("done: report where you took it")
                    : ClientText.F("destroy hostiles in {0} ({1:0}/{2:0})", j.TargetName, j.Progress, j.Quantity),
                var verb => VerbText(j, verb, DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            };
            // The number comes from the parsed id, not from the matched step, although the two are
            // equal by the FirstOrDefault match above.
            return ClientText.F("{0} {1}/{2}: {3} ({4})", ClientText.Name(def.Name), number, def.Steps.Count, ClientText.Name(end.Title), what);
        }
        // Reached only when the id is neither an offer nor a branch whose line and step both
        // resolve.
        return j.TargetName;
    }

    /// <summary>The delivery line for a step: the job's cargo, else the step's,
    /// and the free hold it needs when the step carries cargo.</summary>
    public static string DeliverText(StoryStepDef st, JobInfo j)
    {
        // The job's own item wins; the step's cargo is used only when the job has none. With
        // neither, name stays empty.
        string name = j.Item.Length > 0 ? ItemName(j.Item) : st.Cargo != null ? ItemName(st.Cargo) : "";
        // With no cargo name, only the destination is given.
        if (name.Length == 0) return ClientText.F("deliver to {0}", j.TargetName);
        // The quantity and free-hold figure appear only for a single-ending step whose rule
        // carries cargo or that names cargo. The format "0.#" prints 12 as "12" and 12.5 as
        // "12.5", and the free hold asked for equals the quantity delivered.
        return st.Endings == 1 && (st.Rule.CarriesCargo || st.Cargo != null)
            ? ClientText.F("deliver {0:0.#} t {1} to {2} (needs {0:0.#} t of free hold)", j.Quantity,
                name, j.TargetName)
            : ClientText.F("deliver {0} to {1}", name, j.TargetName);
    }

    /// <summary>The delivery job's own pay, split into what the goods and the
    /// haul are each worth.</summary>
    public static string? CivOrderPay(JobInfo j) =>
        JobBoards.IsCivOrderJob(j.Id) && j.HaulFee > 0
            ? ClientText.F("pays {0:N0} Cr for the goods + {1:N0} Cr haul",
                Math.Max(0L, j.Reward - j.HaulFee), j.HaulFee)
            : null;
}
