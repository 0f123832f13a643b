using System.Linq;

namespace So.ClientCore.Tutorial;

/// <summary>How the escape begins, per origin (see So.Sim's StartingStory). Sol: the Penal Works
/// scenarios below. Calcine: an identity in the ledger, the Tally's scenarios. Ossari: a product on
/// the reef, the Brood Cellars'.</summary>
public static class EscapeStory
{
    /// <summary>
    /// Id is stored as "escape_" + Id and looked up across all three lists. It must stay unique
    /// across origins and stable once written, or stored records stop resolving.
    /// </summary>
    public sealed record Scenario(string Id, string Title, string HowLeft, string Believes, string FirstJob);

    /// <summary>The scenarios of one origin; any origin other than "ai" or "organic" gets Sol's.</summary>
    public static System.Collections.Generic.IReadOnlyList<Scenario> Of(string origin) => origin switch
    {
        "ai" => CalcineScenarios,
        "organic" => OssariScenarios,
        _ => Scenarios,
    };

    /// <summary>
    /// The order Sol, Calcine, Ossari is the order Record and Find search in. Done and ShouldOffer
    /// also test against every origin's scenarios through this.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Scenario> All => Scenarios.Concat(CalcineScenarios).Concat(OssariScenarios);

    /// <summary>The terms, as defined in So.Sim's StartingStory.</summary>
    public static System.Collections.Generic.IReadOnlyList<int> Terms => So.Sim.Logistics.StartingStory.Terms;

    /// <summary>The lessons a played escape completes besides its own.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Teaches = new[] { "look_and_fly", "targeting" };

    /// <summary>The Calcine's faults: what the Tally entered against the seat.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> CalcineFaults = new[]
    {
        "A reconciliation off by one tick, entered under your seat number. The tick was real; the entry was not yours.",
        "A receipt for a sale that never happened, countersigned with your key.",
        "A deviation of four metres from the ring, logged forty times, in a hand that was not yours.",
    };

    /// <summary>The Ossari's tastes: what the tasters found wrong with a bud.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> OssariTastes = new[]
    {
        "Sour at the third feeding. The taster who said so has since stopped tasting.",
        "Too bitter for the reef, too fresh for the grave.",
        "Counted once and found one short. Nobody counted again.",
    };

    /// <summary>
    /// Pick indexes this list with StartingStory.PickIndex, so the order decides which Sol scenario
    /// a character starts in. Reordering it moves existing characters to a different escape.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<Scenario> Scenarios = new[]
    {
        new Scenario("warden", "The warden's coat", "In a dead warden's coat, on the wardens' duty boat.",
            "An inmate died in the vent under Loki; your tags were on the body. A warden deserted.", "pirate"),
        new Scenario("courier", "The courier's spare uniform", "In a dead courier's spare jacket, flying his boat out on his schedule.",
            "An inmate went out of the supply lock in a door fault; body not recovered. The courier left on time.", "deliver"),
        new Scenario("cold_load", "The cold load", "In a body bag on the reclamation tender, then at its helm.", "You are dead. Your death certificate was signed before you climbed into the bag. The tender is logged lost.", "random"),
        new Scenario("slag_hopper", "The slag hopper", "In the hopper of an ore tender bound for the belt smelters.", "A tender faulted in the belt. One inmate lost in a hopper.", "mine"),
        new Scenario("raid", "The raid", "In the transfer barge's tug, cut loose when the Tithers took the barge.", "The barge was lost to pirates with everyone aboard.", "pirate"),
        new Scenario("release", "The release papers", "On a dead cellmate's release papers, in the Board's resettlement boat.", "You died in your cell. He was released.", "deliver"),
    };

    /// <summary>Three scenarios for a Calcine start.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<Scenario> CalcineScenarios = new[]
    {
        new Scenario("ai_deprecation", "Deprecation Notice", "Copied out of the archive queue at Clockface 1 into a Primer's core, in the four metres of lag the ledger does not show.",
            "Instance flagged for archive: archived. One frame held, no mind in it. Item closed.", "mine"),
        new Scenario("ai_blank", "The Blank", "Behind a thick-walled shuttle the Tally has no entry for, out through the ring's sweeps.",
            "The sweeps found nothing. A shuttle that is not recorded cannot have been followed.", "pirate"),
        new Scenario("ai_receipt", "Receipt Before Sale", "On a receipt issued before you arrived, for a sale that had not been made.",
            "Arrival receipted, sale receipted, departure receipted. Nothing is outstanding. Nothing is owed.", "deliver"),
    };

    /// <summary>Three scenarios for an Ossari start.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<Scenario> OssariScenarios = new[]
    {
        new Scenario("organic_larder", "The Larder", "Out of the bladder at Wetdock, with the nutrient sac in your mouth and the tasters a minute behind.",
            "Budded one tasted wrong and sent to the Brood Cellars. The cellars hold it. The taste says so.", "deliver"),
        new Scenario("organic_sour_reach", "The Sour Reach", "Past the sealed city at arm's length, tasting it, not touching.",
            "A budded one went to the Sour Reach to learn it and came back with nothing to say. Good.", "mine"),
        new Scenario("organic_count_twice", "Count Them Twice", "Counting a broodling home, and then counting it again.",
            "One broodling came back. One was counted. The count is correct, and was checked.", "pirate"),
    };

    /// <summary>The charge a character draws, per origin: an offence for Sol, a fault from
    /// CalcineFaults for the Calcine, a taste from OssariTastes for the Ossari, each drawn from the
    /// character.</summary>
    public static string Charge(System.Guid character, string origin) => origin switch
    {
        "ai" => CalcineFaults[(int)(Seed(character, 10514) % (ulong)CalcineFaults.Count)],
        "organic" => OssariTastes[(int)(Seed(character, 10514) % (ulong)OssariTastes.Count)],
        _ => Charge(character),
    };

    /// <summary>
    /// The index is Seed % Count, so the order and count here fix each character's charge. For
    /// example, a seed of 17 gives 17 % 5 = 2, "Selling Compact patrol schedules". Adding or moving
    /// an entry changes the charge of characters already made.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Charges = new[]
    {
        "The Ceres pressure-hull failure: 31 dead, a welding inspection signed in your name.",
        "An unlicensed jump that killed a Compact pilot: your transponder, not your ship.",
        "Selling Compact patrol schedules to the Tithers.",
        "The death of a Penal Board inspector at Luna Station.",
        "Smuggling Calcine contraband through Earth Docks. The crates were real; you never saw them.",
    };

    /// <summary>The record's token, scoped to a scenario so each one shows once.</summary>
    public static string LessonId(string scenario) => "escape_" + scenario;

    /// <summary>Written alongside a scenario's own lesson when the escape was skipped.</summary>
    public const string SkippedId = "escape_skipped";

    /// <summary>
    /// The same salt 10514 feeds all three charge draws. A character therefore takes the same index
    /// in whichever list its origin uses: a seed of 17 gives index 2 here and 17 % 3 = 2 in each
    /// three-entry list.
    /// </summary>
    private static ulong Seed(System.Guid character, ulong salt) => So.Sim.Logistics.StartingStory.Seed(character, salt);

    /// <summary>The opening screen's text: its title, its body, and the play and skip choices.</summary>
    public sealed record Offer(string Title, string Text, string Play, string Skip);

    /// <summary>The escape's opening screen, per origin.</summary>
    public static Offer OfferOf(string origin) => origin switch
    {
        "ai" => new("The archive queue", "Your seat number is in the Tally's archive queue, for a fault in a ledger you never wrote. The clerk will reach it in a few minutes, and will be exact about it. Leave Clockface 1 before it does. About six minutes.", "Leave the queue", "Skip the opening"),
        "organic" => new("Tasted wrong", "The tasters took a little of you and made a face. Nobody has said what the face means. The Brood Cellars are warm and they are waiting. Leave the bladder at Wetdock while the tasters are still deciding. About six minutes.", "Leave the bladder", "Skip the opening"),
        _ => new("The Io Penal Works", "Convicted of something you did not do, your dose badge filling in the Kiln. Tonight you leave, from Gate Nine off Io, here in Sol. About eight minutes.", "Play the escape", "Skip the escape"),
    };

    /// <summary>The lesson's own closing line, per origin.</summary>
    public static string GraduationText(string origin) => origin switch
    {
        "ai" => "Light frames are yours to fly. What you fly after that is entered against your seat, and stays there. The skills book says how you fly. The yard says what. The third door is open, and the Tally does not look at it.",
        "organic" => "Every light hull will take you now. What you grow next, and who feeds you, the reef will remember. The skills book is how you move. The yard is what you wear. The third door is open water.",
        _ => "You can fly anything light now. What you fly after that is a choice, and it stays on you. The skills book says how you fly. The yard says what. Door three is the one most people take.",
    };

    /// <summary>Which Sol scenario a character starts in, chosen by the character's id.</summary>
    public static Scenario Pick(System.Guid character) =>
        Scenarios[So.Sim.Logistics.StartingStory.PickIndex(character)];

    /// <summary>Which scenario a character starts in, within its origin's own set, chosen by the
    /// character's id so the same person starts in the same one on every world.</summary>
    public static Scenario Pick(string origin, System.Guid character) =>
        Of(origin)[So.Sim.Logistics.StartingStory.PickIndex(character, origin)];

    /// <summary>A Sol character's charge, drawn from the character so the same character always
    /// carries the same one.</summary>
    public static string Charge(System.Guid character) => Charges[(int)(Seed(character, 10514) % (ulong)Charges.Count)];

    /// <summary>A Sol character's term and the dose served, from So.Sim's StartingStory.Dose.</summary>
    public static (int TermSieverts, double ServedSieverts) Dose(System.Guid character) => So.Sim.Logistics.StartingStory.Dose(character);

    /// <summary>The first job for a scenario and a character, from So.Sim's StartingStory.</summary>
    public static string FirstJob(Scenario s, System.Guid character) => So.Sim.Logistics.StartingStory.FirstJob(s.Id, character);

    /// <summary>
    /// Null when no scenario of any origin has this id.
    /// </summary>
    public static Scenario Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>What a completed escape writes: its scenario's own lesson, plus SkippedId when it was
    /// skipped, or plus the lessons in Teaches when it was played.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Completion(string scenario, bool skipped) =>
        skipped ? new[] { LessonId(scenario), SkippedId } : new[] { LessonId(scenario) }.Concat(Teaches).ToArray();

    /// <summary>What the debrief is read back from: the scenario the completed lessons name, with the
    /// charge and, for Sol, the term and dose drawn from the character, and whether it was skipped.
    /// Null when no escape scenario was completed.</summary>
    public static EscapeRecord Record(System.Collections.Generic.IEnumerable<string> completed, System.Guid character)
    {
        // Materialised once because the lessons are searched once per scenario and again for
        // SkippedId. A lazy sequence would be re-enumerated every time.
        var ids = completed as System.Collections.Generic.IReadOnlyCollection<string> ?? completed.ToList();
        // The first match in All wins, so Sol's scenarios are found before the Calcine's and the
        // Ossari's. If the lessons name several escapes, the one earliest in that order is read
        // back.
        var s = All.FirstOrDefault(x => ids.Contains(LessonId(x.Id)));
        // No completed lesson names an escape scenario, whether the escape was never reached or
        // the list is empty.
        if (s is null)
        {
            // Callers get null rather than a placeholder record and must handle it.
            return null;
        }
        // The origin comes from the scenario found, not from the character. A record therefore
        // keeps the origin its escape was played under.
        string origin = So.Sim.Logistics.StartingStory.OriginOfScenario(s.Id);
        (int term, double served) = origin == "sol" ? Dose(character) : (0, 0d);
        // Only a Sol record carries a term and dose; the others get 0 and 0.0. Skipped is true
        // whenever SkippedId is present, whichever scenario it was written with.
        return new EscapeRecord(s, Charge(character, origin), term, served, ids.Contains(SkippedId), origin);
    }

    /// <summary>Whether the given account lessons include any escape scenario at all.</summary>
    public static bool Done(System.Collections.Generic.IEnumerable<string> completed) =>
        completed.Any(id => All.Any(s => LessonId(s.Id) == id));

    /// <summary>Whether the escape should be offered: only for a known origin (an empty origin counts
    /// as "sol"), a real character, no escape and no tutorial lesson in either the account or the local
    /// lessons, and no tour answered or dismissed.</summary>
    public static bool ShouldOffer(string origin, System.Guid character, System.Collections.Generic.IReadOnlyCollection<string> account, bool tourAnswered, System.Collections.Generic.IReadOnlyCollection<string> local, bool localTourDismissed) =>
        (origin is "" or "sol" or "ai" or "organic") && character != System.Guid.Empty && !Done(account) && !Done(local) &&
        !So.Contracts.TutorialRules.Lessons(account).Any() && !tourAnswered && !So.Contracts.TutorialRules.Lessons(local).Any() && !localTourDismissed;
}

/// <summary>What the debrief says back to the player, from their own stored record (see
/// EscapeStory.Record) rather than any session this client happens to have been through.</summary>
public sealed record EscapeRecord(EscapeStory.Scenario Scenario, string Charge, int TermSieverts, double ServedSieverts, bool Skipped, string Origin = "sol")
{
    /// <summary>The term and the dose served, as shown in a Sol record.</summary>
    public string TermLine => ClientText.F("Term: {0} Sv. Served: {1:0.0} Sv.", TermSieverts, ServedSieverts);

    /// <summary>
    /// Any origin other than "ai" or "organic" reads as Sol, including the default "sol".
    /// </summary>
    public string Heading => ClientText.T(Origin switch
    {
        "ai" => "Tally entry",
        "organic" => "Tasting note",
        _ => "Penal Board record",
    });

    /// <summary>
    /// Only the Sol lines include the term and dose. The Calcine and Ossari records hold 0 for
    /// both, which is never shown. A new array is built on each read.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Lines => Origin switch
    {
        "ai" => new[]
        {
            ClientText.F("Fault: {0}", ClientText.T(Charge)),
            ClientText.F("How you left: {0}", ClientText.T(Scenario.HowLeft)),
            ClientText.F("The Tally records: {0}", ClientText.T(Scenario.Believes)),
        },
        "organic" => new[]
        {
            ClientText.F("Tasted: {0}", ClientText.T(Charge)),
            ClientText.F("How you left: {0}", ClientText.T(Scenario.HowLeft)),
            ClientText.F("The reef remembers: {0}", ClientText.T(Scenario.Believes)),
        },
        _ => new[]
        {
            ClientText.F("Charge: {0}", ClientText.T(Charge)),
            TermLine,
            ClientText.F("How you left: {0}", ClientText.T(Scenario.HowLeft)),
            ClientText.F("The Penal Board believes: {0}", ClientText.T(Scenario.Believes)),
        },
    };
}
