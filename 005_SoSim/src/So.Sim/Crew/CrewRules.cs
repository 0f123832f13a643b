using So.Sim.Encounters;
using So.Sim.Science;
using So.Sim.Skills;

namespace So.Sim.Crew;

public static class CrewRules
{
    public const string CrewCommand = "leadership.crew_command";
    public const string CrisisLeadership = "leadership.crisis_leadership";
    public const string CrewTraining = "leadership.crew_training";
    public const string MarineCommand = "leadership.marine_command";
    public const string AwayTeams = "leadership.away_teams";
    public const string RecoveryOps = "leadership.recovery_ops";
    public const string CrewRecruitment = "commerce.crew_recruitment";
    public const string SpecialistRecruiting = "commerce.specialist_recruiting";
    public const string CrewQuarters = "manufacturing.crew_quarters";
    public const string SurvivorRecovery = "salvage.survivor_recovery";
    public const string FieldMedicine = "science.field_medicine";
    public const string Triage = "science.triage";
    public const string Sickbay = "science.sickbay";
    public const string MedicalContracts = "science.medical_contracts";
    public const string Xenomedicine = "science.xenomedicine";
    public const string CombatMedicine = "science.combat_medicine";
    public const string CloningPractice = "science.cloning_practice";
    public const string CloneRecords = "science.clone_records";
    public const string CloneBank = "science.clone_bank";
    public const string AugmentMedicine = "science.augment_medicine";
    public const string ChiefSurgeon = "science.chief_surgeon";
    public const string ImplantItem = "aug.crew_implant";

    /// <summary>Four points per skill level on a party.</summary>
    public const int PointsPerLevel = 4;

    /// <summary>A party's points never pass 20, leadership aside.</summary>
    public const int MaxCrewPoints = 20;

    /// <summary>Crisis Leadership: two points per rank, at most four.</summary>
    public const int CrisisLeadershipPerRank = 2;
    public const int CrisisLeadershipMax = 4;

    /// <summary>A marine party is smaller and cruder: one point a level.</summary>
    public const int MarinePointsPerLevel = 1;
    public const int MaxMarinePoints = 10;

    public const double MarineDeathOnFail = 0.25;
    public const double MarineDeathOnSuccess = 0.05;

    public const double PodChance = 0.5;
    public const long PodDriftSeconds = 600;
    public const long PodWakeSeconds = 3_600;

    public const long CloneWakeSeconds = 24 * 3_600;
    public const long TakenSeconds = 7 * 24 * 3_600;
    public const long OfferSeconds = 24 * 3_600;

    /// <summary>How long a wound lasts.</summary>
    public const long WoundSeconds = 24 * 3_600;

    /// <summary>The med kit's six hours, its good, and its bulk.</summary>
    public const long MedKitSeconds = 6 * 3_600;
    public const string MedKitGood = "good.medical_supplies";
    public const double MedKitTonnes = 0.1;

    /// <summary>Training takes a day.</summary>
    public const long TrainSeconds = 24 * 3_600;

    /// <summary>A week between trainings.</summary>
    public const long TrainEverySeconds = 7 * 24 * 3_600;

    /// <summary>Fees in minutes at the port's hourly rate.</summary>
    public const double CloneFeeMinutes = 15;
    public const double HireFeeMinutes = 20;
    public const double HealFeeMinutes = 5;
    public const double TrainFeeMinutes = 30;
    public const double RansomFeeMinutes = 60;

    public const int MaxLevel = 5;

    /// <summary>The record's service history keeps this many lines.</summary>
    public const int ServiceKept = 12;

    /// <summary>Dead records are kept this deep.</summary>
    public const int DeadKept = 10;

    /// <summary>A board shows this many; recruitment widens it.</summary>
    public const int BoardSize = 3;

    /// <summary>A bar shows this many hands.</summary>
    public const int BarHandCount = 2;

    public const double XpPerAction = 10;

    /// <summary>XP needed to pass a level.</summary>
    public static double XpFor(int level) => TrainFeeMinutes * level;

    /// <summary>Crew Command's training multiplier, plus Crew Training's own.</summary>
    public static double XpFactor(int crewCommand, int crewTraining) =>
        1 + (crewCommand >= 3 ? 0.1 : 0) + (crewTraining >= 1 ? 0.15 : 0);

    /// <summary>The share of points the wounded still give: half from Field Medicine II.</summary>
    public static double WoundedShare(int fieldMedicine) => fieldMedicine >= 2 ? 0.5 : 0;

    /// <summary>The med kit's duration: the formulas' hours from Field Medicine I.</summary>
    public static long MedKitSecondsFor(MedicineNumbers n, int fieldMedicine) =>
        fieldMedicine < 1 ? MedKitSeconds : (long)(n.FieldMedicineKitHours * 3_600);

    /// <summary>Seats aboard by ship tier.</summary>
    public static readonly int[] SeatsByTier = [1, 1, 2, 3, 4, 6, 8];

    /// <summary>The humans: sol, league, independent, or unset.</summary>
    public static bool Human(string people) => people is "sol" or "league" or "independent" or "";

    /// <summary>Danger bands, mildest first.</summary>
    public static readonly string[] Bands = ["safe", "hurt", "deadly", "grave"];

    /// <summary>The beds of the sickbays the rank unlocks.</summary>
    public static int UsableBeds(IEnumerable<(int beds, int rank)> sickbays, int sickbayRank)
    {
        var total = 0;
        foreach (var (beds, rank) in sickbays)
        {
            // Sickbays above the current rank add no beds.
            if (rank > sickbayRank)
                continue;
            total += beds;
        }

        return total;
    }

    /// <summary>
    /// Sickbay shortens the wounds of those aboard, longest first, one per bed.
    /// Non-humans are treated only with Xenomedicine.
    /// </summary>
    public static List<EncounterNpc> Treat(EncounterAccount a, MedicineNumbers n, int beds, int xenomedicine, long now)
    {
        var healed = new List<EncounterNpc>();
        if (beds <= 0)
            return healed;
        var until = now + (long)(n.SickbayHours * 3_600);
        // Take(beds) comes before the shorten check, but the longest wounds come first, so once
        // one is skipped every later one would be skipped too.
        foreach (var m in Aboard(a)
            .Where(m => m.Crew.Wounded(now) && (xenomedicine >= 1 || Human(m.Crew.People)))
            .OrderByDescending(m => m.Crew.WoundedUntil)
            .ThenBy(m => m.Crew.Joined)
            .ThenBy(m => m.Key, StringComparer.Ordinal)
            .Take(beds))
        {
            // Shorten, never extend: a wound already due sooner keeps its date.
            if (m.Crew.WoundedUntil <= until)
                continue;
            m.Crew.WoundedUntil = until;
            Note(m.Crew, "sickbay");
            healed.Add(m);
        }

        if (healed.Count > 0)
            a.Version++;
        return healed;
    }

    /// <summary>Triage's save odds by rank.</summary>
    public static bool TriageSaves(MedicineNumbers n, int triage, double u) => u < n.TriageSave[Math.Clamp(triage, 0, 3)];

    /// <summary>Combat Medicine's save odds by rank.</summary>
    public static bool CombatSaves(MedicineNumbers n, int combatMedicine, double u) =>
        u < n.CombatSave[Math.Clamp(combatMedicine, 0, 3)];

    /// <summary>Chief Surgeon II: one save a week.</summary>
    public static bool SurgeonSaves(CrewBook book, int chiefSurgeon, long now)
    {
        // A SurgeonSaved of 0 means never used. The week is only consumed when a save is granted.
        if (chiefSurgeon < 2 || book.SurgeonSaved > 0 && now - book.SurgeonSaved < 7 * 24 * 3_600)
            return false;
        book.SurgeonSaved = now;
        return true;
    }

    /// <summary>What a clone costs now, the specialist discounts taken.</summary>
    public static long CloneFee(MedicineNumbers n, double nphHour, int level, int cloningPractice, int cloneRecords, double factor = 1)
    {
        var cut = (cloningPractice >= 1 ? n.CloningPracticeCut : 0) + (cloneRecords >= 3 ? n.CloneRecordsCut : 0);
        return (long)Math.Round(Fee(CloneFeeMinutes, nphHour, level) * (1 - cut) * factor, MidpointRounding.AwayFromZero);
    }

    /// <summary>A clone's wake time: a day, the formulas' hours from Clone Records I, cut at a fast bank.</summary>
    public static long WakeSeconds(MedicineNumbers n, int cloneRecords, bool ownBankFast) =>
        (long)Math.Round((cloneRecords >= 1 ? n.CloneRecordsWakeHours * 3_600 : CloneWakeSeconds) * (ownBankFast ? 1 - n.BankWakeCut : 1));

    /// <summary>A visit's key: where, and which day.</summary>
    public static string VisitKey(uint system, uint body, long now) =>
        $"{system}.{body}.{now / 86_400}";

    /// <summary>Deposits a clone here; from Cloning Practice III a clone kept elsewhere becomes the second.</summary>
    public static void TakeClone(CrewRecord c, long now, uint system, uint body, string kind, int cloningPractice)
    {
        var snapshot = Snapshot(c, now, system, body, kind);
        // From rank III, a clone taken at a new place pushes the old one to second, replacing any
        // earlier second. Otherwise the clone is overwritten, and a second at this same place is
        // dropped so both never sit at one clinic.
        if (cloningPractice >= 3 && c.Clone is { } old && (old.System != system || old.Body != body))
        {
            c.Clone2 = old;
            c.Clone = snapshot;
            return;
        }

        c.Clone = snapshot;
        if (c.Clone2 is { } second && second.System == system && second.Body == body)
            c.Clone2 = null;
    }

    /// <summary>Why the surgeon will not open: the skill, who, held.</summary>
    public static string ImplantRefusal(CrewRecord c, int augmentMedicine) =>
        augmentMedicine < 1 ? "skill" :
        c == null || !c.Alive || c.Status is "taken" or "pod" ? "who" :
        c.Implant.Length > 0 ? "has" : "";

    public static void Implant(CrewRecord c, MedicineNumbers n, string item, int augmentMedicine, long now)
    {
        c.Implant = item;
        if (augmentMedicine < 2)
            c.WoundedUntil = Math.Max(c.WoundedUntil, now + (long)(n.ImplantWoundHours * 3_600));
        Note(c, "implant");
    }

    /// <summary>Removes an implant; true only at Augment Medicine III.</summary>
    public static bool RemoveImplant(CrewRecord c, int augmentMedicine)
    {
        if (c.Implant.Length == 0)
            return false;
        c.Implant = "";
        Note(c, "implant_out");
        // The implant is always removed. The return value only reports rank III.
        return augmentMedicine >= 3;
    }

    /// <summary>Whether a newcomer arrives unwounded: rescues, survivors and pods only from Field Medicine III.</summary>
    public static bool ArrivesFit(string source, int fieldMedicine) =>
        fieldMedicine >= 3 || source is not ("rescue" or "survivor" or "pod");

    /// <summary>Chief Surgeon's XP bonus at a sickbay.</summary>
    public static double SurgeonXp(MedicineNumbers n, int chiefSurgeon, bool sickbayM) =>
        1 + (chiefSurgeon >= 1 && sickbayM ? n.ChiefSurgeonXp : 0);

    /// <summary>A fee: minutes at the port's hourly rate, per level (at least one).</summary>
    public static long Fee(double minutes, double nphHour, int level = 1) =>
        (long)Math.Round(minutes / RansomFeeMinutes * nphHour * Math.Max(1, level), MidpointRounding.AwayFromZero);

    /// <summary>The NPCs that hold a crew record.</summary>
    public static IEnumerable<EncounterNpc> Members(EncounterAccount a) => a.Npcs.Where(n => n.Crew != null);

    /// <summary>The members on the roster.</summary>
    public static IEnumerable<EncounterNpc> Living(EncounterAccount a) => Members(a).Where(n => n.Crew.OnRoster);

    public static IEnumerable<EncounterNpc> Aboard(EncounterAccount a) => Members(a).Where(n => n.Crew.Status == "aboard");

    public static EncounterNpc Member(EncounterAccount a, string key) =>
        a.Npcs.FirstOrDefault(n => n.Key == key && n.Crew != null);

    public static CrewBook Book(EncounterAccount a) => a.Crew ??= new CrewBook();

    /// <summary>Seats by tier, plus the berths when cabins take crew.</summary>
    public static int Seats(int tier, int berths, bool cabinsForCrew) =>
        SeatsByTier[Math.Clamp(tier, 0, SeatsByTier.Length - 1)] + (cabinsForCrew ? berths : 0);

    /// <summary>The reserve ashore is twice the seats.</summary>
    public static int Reserve(int seats) => seats * 2;

    /// <summary>Where a new body lands: aboard while seated, ashore out to the reserve, unlisted past it.</summary>
    public static string PlaceFor(EncounterAccount a, int seats) => Aboard(a).Count() < seats
        ? "aboard"
        : Members(a).Count(n => n.Crew.Status is "ashore" or "training") < Reserve(seats) ? "ashore" : "";

    /// <summary>A crewmate joins the roster: one record, one version, and the dated line that says how.</summary>
    public static EncounterNpc Join(EncounterAccount a, CrewCandidate c, string place, long now, string how)
    {
        var book = Book(a);
        var key = c.Key;
        // The candidate key is reused only when an NPC with that key exists and holds no crew
        // record. A missing NPC, or one already in the crew, gets a fresh serial key.
        if (a.Npc(key) is not { Crew: null })
            key = $"crew.{++book.Serial}";
        var n = a.Remember(key, c.Name, 1, "crew", now);
        n.Crew = new CrewRecord { Role = c.Role, People = c.People, Portrait = c.Portrait, Quirk = c.Quirk, Level = Math.Clamp(c.Level, 1, 5), Status = place, Joined = now };
        Note(n.Crew, $"join:{now}:{how}");
        // Offers are removed by the candidate's key, even when the member was stored under a new
        // serial key.
        book.Offers.RemoveAll(o => o.Key == c.Key);
        a.Version++;
        return n;
    }

    /// <summary>Too few seats: the newest aboard go ashore.</summary>
    public static bool Fit(EncounterAccount a, int seats)
    {
        // Ordered by join time, so everyone past the seat count is among the newest.
        var over = Aboard(a).OrderBy(n => n.Crew.Joined).ThenBy(n => n.Key, StringComparer.Ordinal).ToList();
        if (over.Count <= seats)
            return false;
        foreach (var n in over.Skip(seats))
            n.Crew.Status = "ashore";
        a.Version++;
        return true;
    }

    public static bool Docked(EncounterAccount a, int seats, uint system, uint body, string flownVoid = "")
    {
        // An unbound record always moves. A bound one moves only when its binding matches the void
        // flown.
        var bound = (CrewRecord c) => c.Bound.Length == 0 || c.Bound == flownVoid;
        var changed = false;
        // Those waiting here come ashore.
        foreach (var n in Members(a).Where(n => n.Crew.Status == "waiting" && n.Crew.System == system && n.Crew.Body == body && bound(n.Crew)).ToArray())
        {
            n.Crew.Status = "ashore";
            changed = true;
        }

        // Then the free seats fill from ashore, oldest first.
        foreach (var n in Members(a).Where(n => n.Crew.Status == "ashore" && bound(n.Crew))
            .OrderBy(n => n.Crew.Joined).ThenBy(n => n.Key, StringComparer.Ordinal).ToArray())
        {
            // Aboard is recounted each pass because the loop itself changes statuses.
            if (Aboard(a).Count() >= seats)
                break;
            n.Crew.Status = "aboard";
            changed = true;
        }

        if (changed)
            a.Version++;
        return changed;
    }

    /// <summary>The record's service history, kept ServiceKept lines.</summary>
    public static void Note(CrewRecord c, string line)
    {
        c.Service.Add(line);
        // Drops the oldest lines, so only the last twelve remain.
        if (c.Service.Count > ServiceKept)
            c.Service.RemoveRange(0, c.Service.Count - ServiceKept);
    }

    /// <summary>
    /// A member's level in a role: the main role raised by implant and morph, the
    /// second role two below (at least one), or nothing at all.
    /// </summary>
    public static int LevelFor(CrewRecord c, string role) =>
        c.Role == role ? Math.Min(c.Morph.Length > 0 ? 6 : 5, c.Level + (c.Implant.Length > 0 ? 1 : 0) + (c.Morph.Length > 0 ? 1 : 0))
        : c.Second.Length > 0 && c.Second == role ? Math.Max(1, c.Level - 2) : 0;

    /// <summary>How many of a role may be sent at once.</summary>
    public static int MaxSent(int crewCommand, int awayTeams, bool away) => crewCommand < 2 || away && awayTeams < 2 ? 1 : 2;

    /// <summary>
    /// A party's points: level times four, the wounded at their share, and on an away
    /// party every body after the first at half; capped at 20, plus Crisis Leadership.
    /// </summary>
    public static int Term(IReadOnlyList<CrewRecord> sent, string role, bool away, int crisisLeadership, long now, double woundedShare = 0.5)
    {
        if (sent.Count == 0)
            return 0;
        double sum = 0;
        for (var i = 0; i < sent.Count; i++)
        {
            var s = PointsPerLevel * LevelFor(sent[i], role) * (sent[i].Wounded(now) ? woundedShare : 1);
            // Only index 0 counts in full on an away party, so the order of sent decides who is
            // halved.
            sum += i > 0 && away ? s / 2 : s;
        }

        // The cap applies before Crisis Leadership is added, so a party can reach 24. A negative
        // rank adds nothing. Example: two level-3 members on an away party give 12 + 6 = 18, and
        // rank 3 adds min(4, 6) = 4, for 22.
        return Math.Min(MaxCrewPoints, (int)Math.Round(sum, MidpointRounding.AwayFromZero)) +
            Math.Min(CrisisLeadershipMax, CrisisLeadershipPerRank * Math.Max(0, crisisLeadership));
    }

    /// <summary>The chances of a wound, a death and a capture by band.</summary>
    public static (double wound, double death, double taken) Chances(string band) =>
        band switch
        {
            "hurt" => (0.4, 0, 0),
            "deadly" => (0.4, 0.15, 0),
            "grave" => (0.3, 0.35, 0.1),
            _ => default
        };

    /// <summary>At the core, the bands past hurt count as hurt; an unknown band is safe.</summary>
    public static string BandHere(string band, bool core) =>
        core && Array.IndexOf(Bands, band) > 1 ? "hurt" : Array.IndexOf(Bands, band) >= 0 ? band : "safe";

    /// <summary>
    /// What a member suffers, by the outcome and a draw: a mixed result halves the
    /// chances, halfDeath halves death again, and recall turns death into a wound.
    /// </summary>
    public static string Fate(string band, EncounterResult result, double u, bool core, bool halfDeath = false, bool recall = false)
    {
        if (result is not (EncounterResult.Mixed or EncounterResult.Bad))
            return "fine";
        var (wound, death, taken) = Chances(BandHere(band, core));
        var half = result == EncounterResult.Mixed ? 0.5 : 1.0;
        (wound, death, taken) = (wound * half, death * half * (halfDeath ? 0.5 : 1), taken * half);
        // One draw covers all outcomes: death first, then capture, then wound. For Bad on grave:
        // under 0.35 dead, under 0.45 taken, under 0.75 wounded, otherwise fine. Recall keeps the
        // death slice but turns it into a wound.
        return u < death
            ? recall ? "wounded" : "dead"
            : u < death + taken ? "taken" : u < death + taken + wound ? "wounded" : "fine";
    }

    /// <summary>XP raises levels, each bar reset; five is the cap.</summary>
    public static bool Gain(CrewRecord c, double points)
    {
        if (c.Level >= MaxLevel)
            return false;
        c.Xp += points;
        var up = false;
        // Several levels can pass on one gain, and the rest carries over. Level 1 with 0 XP
        // gaining 100 spends 30, then 60, and ends at level 3 with 10.
        while (c.Level < MaxLevel && c.Xp >= XpFor(c.Level))
        {
            c.Xp -= XpFor(c.Level);
            c.Level++;
            up = true;
            Note(c, $"level:{c.Level}");
        }

        // At the cap, XP is zeroed and never kept.
        if (c.Level >= MaxLevel)
            c.Xp = 0;
        return up;
    }

    /// <summary>The XP multiplier aboard a grown hull.</summary>
    public static double BondingXp(SkillSet skills, bool grownHull) =>
        grownHull ? 1 + Math.Max(0, skills.Stat("crew_xp_grown")) : 1;

    /// <summary>Applies a fate: a wound for a day, a death, or a week held at another system.</summary>
    public static void Suffer(EncounterNpc n, string fate, long now, uint heldSystem, string why, long wakeSeconds = CloneWakeSeconds)
    {
        CrewRecord c = n.Crew;
        switch (fate)
        {
            case "wounded":
                c.WoundedUntil = Math.Max(c.WoundedUntil, now + WoundSeconds);
                Note(c, "wounded:" + why);
                break;
            case "dead":
                Kill(n, now, why, wakeSeconds);
                break;
            case "taken":
                (c.Status, c.System, c.Body, c.Until) = ("taken", heldSystem, 0, now + TakenSeconds);
                Note(c, $"taken:{heldSystem}");
                break;
        }
    }

    /// <summary>
    /// Death: with a clone the member wakes at its clinic (the nearer of two when a
    /// distance is given, sooner at a fast bank); without one the record is dead.
    /// </summary>
    public static void Kill(EncounterNpc n, long now, string why, long wakeSeconds = CloneWakeSeconds, Func<CloneRecord, int> distance = null)
    {
        CrewRecord c = n.Crew;
        Note(c, $"died:{why}");
        c.WoundedUntil = 0;
        c.PodId = 0;
        // The two clones swap only when both exist and a distance is given, so the nearer one
        // becomes Clone and is the one used.
        if (c.Clone2 is { } second && c.Clone is { } first && distance != null && distance(second) < distance(first))
            (c.Clone, c.Clone2) = (second, first);
        if (c.Clone is { } clone)
        {
            // A fast bank's cut comes from the default catalogue's medicine numbers, not from a
            // caller's.
            var wake = clone.Fast ? (long)Math.Round(wakeSeconds * (1 - ScienceCatalog.Default.Medicine.BankWakeCut)) : wakeSeconds;
            (c.Status, c.System, c.Body, c.Until) = ("cloning", clone.System, clone.Body, now + wake);
        }
        else
        {
            // Only without a clone are the record and the NPC marked dead. A cloning member keeps
            // its NPC status.
            c.Status = "dead";
            c.Until = now;
            n.Status = "dead";
        }
    }

    /// <summary>The clinic kind a people's clone needs.</summary>
    public static string CloneKindFor(string people) => people switch { "ai" => "archive", "organic" => "vat", _ => "medical" };

    /// <summary>A clone deposited at a clinic, with the progress it had gained then.</summary>
    public static CloneRecord Snapshot(CrewRecord c, long now, uint system, uint body, string kind) =>
        new() { Date = now, System = system, Body = body, Kind = kind, Level = c.Level, Xp = c.Xp, Role = c.Role, Second = c.Second, Crises = c.Crises, Boardings = c.Boardings, Service = [.. c.Service] };

    /// <summary>The member wakes with the clone's progress, waiting at its clinic.</summary>
    public static void Restore(CrewRecord c, long now)
    {
        if (c.Clone is not { } clone)
            return;
        (c.Level, c.Xp, c.Role, c.Second, c.Crises, c.Boardings, c.Service) = (clone.Level, clone.Xp, clone.Role, clone.Second, clone.Crises, clone.Boardings, [.. clone.Service]);
        (c.Status, c.System, c.Body, c.Until, c.WoundedUntil) = ("waiting", clone.System, clone.Body, 0L, 0L);
        c.Implant = "";  // the new body carries none of the old
        (c.Morph, c.Bound) = ("", "");  // nor the morph or the binding
        Note(c, $"woke:{now}:{clone.Kind}");
    }

    /// <summary>
    /// The clock's pass: heals, pods home, escapes, wakes and finished training;
    /// stale offers, hires and asks expire, and old dead records are dropped.
    /// </summary>
    public static List<(string key, string what)> Step(EncounterAccount a, long now)
    {
        var changed = new List<(string, string)>();
        foreach (var n in Members(a).ToArray())
        {
            CrewRecord c = n.Crew;
            // Only the living heal. A dead record keeps its date, because Kill zeroes it first.
            if (c.WoundedUntil != 0 && c.WoundedUntil <= now && c.Alive)
            {
                c.WoundedUntil = 0;
                changed.Add((n.Key, "healed"));
            }

            // An Until of 0 means no timer is running.
            if (c.Until == 0 || c.Until > now)
                continue;
            switch (c.Status)
            {
                case "pod":
                    (c.Status, c.Until, c.PodId) = ("waiting", 0, 0);
                    Note(c, "pod_home");
                    changed.Add((n.Key, "pod"));
                    break;
                case "taken":
                    (c.Status, c.Until, c.System, c.WoundedUntil) = ("ashore", 0, 0, now + WoundSeconds);
                    Note(c, "escaped");
                    changed.Add((n.Key, "escaped"));
                    break;
                case "cloning":
                    Restore(c, now);
                    changed.Add((n.Key, "woke"));
                    break;
                case "training":
                    c.Status = "ashore";
                    c.Until = 0;
                    // Training at the cap still ends and reports, but grants no level.
                    if (c.Level < MaxLevel)
                    {
                        c.Level++;
                        c.Xp = 0;
                        Note(c, $"level:{c.Level}");
                    }

                    changed.Add((n.Key, "trained"));
                    break;
            }
        }

        var book = Book(a);
        book.Offers.RemoveAll(o => o.Expires <= now);
        // Hired keys carry the day as their fourth dot part, as in "b.system.body.day.i". On day
        // 100 only keys from day 98 and later survive. A key whose fourth part is not a number is
        // never dropped.
        book.Hired.RemoveAll(k => long.TryParse(k.Split('.').ElementAtOrDefault(3), out var d) && d < now / 86_400 - 2);
        // Asks are kept back to yesterday's day.
        book.Asks.RemoveAll(x => x.Day < now / 86_400 - 1);
        // Past the kept depth, the oldest dead lose their record.
        foreach (var n in Members(a).Where(n => n.Crew.Status == "dead").OrderByDescending(n => n.Crew.Until).Skip(DeadKept).ToArray())
            n.Crew = null;

        if (changed.Count > 0)
            a.Version++;
        return changed;
    }

    /// <summary>A captive freed: ashore, and wounded for a day unless unwounded.</summary>
    public static bool Release(EncounterNpc n, long now, bool unwounded, string how)
    {
        CrewRecord c = n.Crew;
        if (c == null || c.Status != "taken")
            return false;
        (c.Status, c.Until, c.System) = ("ashore", 0, 0);
        if (!unwounded)
            c.WoundedUntil = Math.Max(c.WoundedUntil, now + WoundSeconds);
        Note(c, "freed:" + how);
        return true;
    }

    /// <summary>
    /// A marine party's points: a point a level, one more each from Marine Command I,
    /// the wounded at their share, capped at MaxMarinePoints.
    /// </summary>
    public static int MarineTerm(IEnumerable<CrewRecord> marines, int marineCommand, long now, double woundedShare = 0.5)
    {
        double points = 0;
        foreach (var c in marines)
            points += (LevelFor(c, "marine") + (marineCommand >= 1 ? 1 : 0)) * (c.Wounded(now) ? woundedShare : 1);
        return Math.Min(MaxMarinePoints, (int)Math.Round(points, MidpointRounding.AwayFromZero));
    }

    public static List<int> MarineDeaths(int count, bool success, int marineCommand, ulong seed)
    {
        var rng = new SplitMix(seed);
        var dead = new List<int>();
        for (var i = 0; i < count; i++)
        {
            // One draw per marine in order, so the same seed gives the same losses.
            if (rng.NextDouble() < (success ? MarineDeathOnSuccess : MarineDeathOnFail))
                dead.Add(i);
        }

        // Marine Command II: a loss keeps the last body.
        if (!success && marineCommand >= 2 && dead.Count > 0)
            dead.RemoveAt(dead.Count - 1);
        return dead;
    }

    /// <summary>A ransom: an hour per level, 30% off from Recovery Ops III.</summary>
    public static long RansomFee(int level, double nphHour, int recoveryOps) =>
        (long)Math.Round(Fee(RansomFeeMinutes, nphHour, level) * (recoveryOps >= 3 ? 0.7 : 1), MidpointRounding.AwayFromZero);

    /// <summary>Crew Recruitment II's hire discount: ten percent off.</summary>
    public static long HireFee(int level, double nphHour, int crewRecruitment) =>
        (long)Math.Round(Fee(HireFeeMinutes, nphHour, level) * (crewRecruitment >= 2 ? 0.9 : 1), MidpointRounding.AwayFromZero);

    public static CrewCandidate Candidate(ulong seed, string key, string people, string role, int level, string source, long expires, long fee = 0)
    {
        var rng = new SplitMix(seed);
        // The role is drawn only when the given one is not a known role, so that draw shifts every
        // later draw (level, name, portrait, quirk). The same seed with and without a role gives
        // different people.
        var r = CrewRoles.Is(role) ? role : CrewRoles.All[rng.Next() % (ulong)CrewRoles.All.Length];
        // An unset level is drawn: 55% one, 35% two, the rest three.
        var l = level;
        if (l <= 0)
        {
            var u = rng.NextDouble();
            // Thresholds at 0.55 and 0.9 give the 55/35/10 split.
            l = u < 0.55 ? 1 : u < 0.9 ? 2 : 3;
        }

        return new CrewCandidate { Key = key, Name = CrewNames.Make(people, rng.Next()), Role = r, People = people, Portrait = CrewNames.Portrait(people, rng.Next()), Quirk = CrewNames.Quirk(rng.Next()), Level = Math.Clamp(l, 1, 5), Source = source, Expires = expires, Fee = fee };
    }

    /// <summary>Today's offers at a port: keyed by where and by the day, so a re-open sees the same people and one day's hires stay hired; Crew Recruitment and Specialist Recruiting adjust the hands on offer.</summary>
    public static List<CrewCandidate> Board(uint system, uint body, string people, long day, int crewRecruitment, int specialist, string specialistRole, string askedRole, double nphHour, IReadOnlyCollection<string> hired, long now)
    {
        var size = BoardSize + (crewRecruitment >= 1 ? 2 : 0);
        var offers = new List<CrewCandidate>();
        // Two more slots: the specialist's role, then the role asked for.
        for (var i = 0; i < size + 2; i++)
        {
            var key = $"b.{system}.{body}.{day}.{i}";
            // The seed depends only on place, day and slot, so re-opening the board gives the same
            // people. Slots run at most from 0 to 6, below 16, so day*16+i never overlaps with the
            // next day's slots.
            var seed = SplitMix.Mix(50_403UL, (ulong)system << 32 | body, (ulong)(day * 16) + (ulong)i);
            var r = i == size && specialist >= 1 ? specialistRole : i == size + 1 && specialist >= 2 ? askedRole : "";
            // Extra slots with no role are skipped, including the specialist slot when
            // specialistRole is empty.
            if (i >= size && r.Length == 0)
                continue;
            // An offer expires at the start of the next day. Day 100 runs out at 8,726,400.
            var offer = Candidate(seed, key, people, r, 0, "board", (day + 1) * 86_400);
            offer.Fee = HireFee(offer.Level, nphHour, crewRecruitment);
            if (!hired.Contains(key))
                offers.Add(offer);
        }

        return offers;
    }

    /// <summary>A bar's two hands: a level better, at half again the fee.</summary>
    public static List<CrewCandidate> BarHands(uint system, uint body, string people, long day, int crewRecruitment, double nphHour, IReadOnlyCollection<string> hired)
    {
        var offers = new List<CrewCandidate>();
        for (var i = 0u; i < 2; i++)
        {
            var key = $"r.{system}.{body}.{day}.{i}";
            var offer = Candidate(SplitMix.Mix(47_692UL, (ulong)system << 32 | body, (ulong)(day * 16) + i), key, people, "", 0, "bar", (day + 1) * 86_400);
            // Drawn levels 1 to 3 become 2 to 3.
            offer.Level = Math.Min(3, offer.Level + 1);  // better than a board's
            // The fee uses the raised level, and the half-again is integer division, so 75 becomes
            // 112.
            offer.Fee = HireFee(offer.Level, nphHour, crewRecruitment) * 3 / 2;
            if (!hired.Contains(key))
                offers.Add(offer);
        }

        return offers;
    }

    /// <summary>An offer joins the account; at most eight are kept, the oldest dropped.</summary>
    public static CrewCandidate Offer(EncounterAccount a, ulong seed, string people, string role, int level, string source, long now, int specialist = 0)
    {
        var book = Book(a);
        var offer = Candidate(seed, $"o.{++book.Serial}", people, role, level, source, now + OfferSeconds);
        // Specialist Recruiting III: a rescue, salvage, or encounter offer lands a level up.
        if (specialist >= 3 && source is "rescue" or "survivor" or "pod" or "encounter" && offer.Level < 3)
            offer.Level++;
        book.Offers.Add(offer);
        // The oldest offer sits at index 0, so removing it keeps the newest eight.
        if (book.Offers.Count > 8)
            book.Offers.RemoveAt(0);
        a.Version++;
        return offer;
    }
}
