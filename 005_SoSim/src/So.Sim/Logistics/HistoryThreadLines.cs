/*
 * Defines, as static data, the ten authored story lines behind the history threads. Small factory
 * helpers build each step by fixing its verb and filling the long StoryStepDef constructor with
 * per-verb defaults. Line wraps the steps with the thread's id and name from HistoryThreads.Def.
 * All gathers the lines so Of can look one up by template value. Static fields are initialised in
 * textual order, so Repeat must stay above the lines that read it, and All must stay below the
 * lines it lists.
 */
namespace So.Sim.Logistics;

using So.Catalog;
using So.Sim.History;
using So.Sim.Languages;
using So.Sim.Social;

/// <summary>
/// The ten-line library, in the order of <c>ThreadTemplate</c>. Every one of these lines is
/// authored data: steps, rules, scenes and alternative endings.
/// </summary>
public static class HistoryThreadLines
{
    /// <summary>
    /// Line passes this value into every StoryLineDef it builds. The keep.* ids that follow are
    /// used only as the cargo argument of Deliver steps further down.
    /// </summary>
    public const string People = "people";
    public const string ArkLog = "keep.ark_log";
    public const string Memorial = "keep.war_memorial";
    public const string Letters = "keep.exile_letters";
    public const string FirstProbe = "keep.first_probe";
    public const string Terms = "keep.treaty_terms";
    public const string Reply = "keep.treaty_reply";
    public const string Seal = "keep.treaty_seal";
    public const string Inscription = "keep.inscription";
    public const string Pilgrims = "keep.pilgrims";

    /// <summary>
    /// Each step helper fills every slot it does not take as a parameter with null. A single
    /// optional scene becomes a one-element array, and with no scene the slot stays null rather
    /// than holding an empty array. Visit passes 1 in the numeric slot after place, where Vigil
    /// puts its seconds and Bounty its kill count.
    /// </summary>
    private static StoryStepDef Visit(int n, string title, string text, string place, long cr,
        StepRules? rules = null, StoryScene? scene = null)
    {
        return new StoryStepDef(n, "", title, text, StoryVerb.Visit, place,
            1, 40, cr, null, null, null,
            rules, null, null, scene is null ? null : new[] { scene }, null);
    }

    /// <summary>
    /// Scan passes 30 in the numeric slot after place, where Visit passes 1. It also puts the fixed
    /// string "star" in the slot where Salvage puts its part name. Scan takes no StepRules, so
    /// every scan step runs with that slot null.
    /// </summary>
    private static StoryStepDef Scan(int n, string title, string text, string place, long cr,
        StoryScene? scene = null)
    {
        return new StoryStepDef(n, "", title, text, StoryVerb.Scan, place,
            30, 40, cr, null, null, "star",
            null, null, null, scene is null ? null : new[] { scene }, null);
    }

    /// <summary>
    /// The part name, such as "ark log" or "vault core", goes into the same constructor slot that
    /// Scan fills with "star". Salvage steps take no rules and no alternatives.
    /// </summary>
    private static StoryStepDef Salvage(int n, string title, string text, string place, string part, long cr,
        StoryScene? scene = null)
    {
        return new StoryStepDef(n, "", title, text, StoryVerb.Salvage, place,
            1, 45, cr, null, null, part,
            null, null, null, scene is null ? null : new[] { scene }, null);
    }

    /// <summary>
    /// Deliver is the only helper that accepts alternative endings, and the only one that fills the
    /// cargo slot. Cargo may be null: the Exiles line's third step carries whatever the elders give
    /// rather than a named item. Both rules and alts default to null, so most deliveries pass an
    /// explicit null for rules when they only want a scene.
    /// </summary>
    private static StoryStepDef Deliver(int n, string title, string text, string place, string? cargo,
        long cr, StepRules? rules = null, StoryScene? scene = null, StoryAlt[]? alts = null)
    {
        return new StoryStepDef(n, "", title, text, StoryVerb.Deliver, place,
            1, 45, cr, null, null, null,
            rules, alts, cargo, scene is null ? null : new[] { scene }, null);
    }

    /// <summary>
    /// Holds a station for <paramref name="seconds"/> once the ship has arrived.
    /// </summary>
    private static StoryStepDef Vigil(int n, string title, string text, string place, double seconds,
        long cr, StoryScene? scene = null)
    {
        // The seconds go into the numeric slot that Visit and Salvage set to 1. Both vigils below
        // pass 120.
        return new StoryStepDef(n, "", title, text, StoryVerb.Vigil, place,
            seconds, 45, cr, null, null, null,
            null, null, null, scene is null ? null : new[] { scene }, null);
    }

    private static StoryStepDef Bounty(int n, string title, string text, string place, int kills,
        long cr, StoryScene? scene = null)
    {
        // The kill count takes the same numeric slot. The only bounty, the Usurper line's last
        // step, asks for 3.
        return new StoryStepDef(n, "", title, text, StoryVerb.Bounty, place,
            kills, 50, cr, null, null, null,
            null, null, null, scene is null ? null : new[] { scene }, null);
    }

    /// <summary>
    /// HistoryThreads.Def(t) is called twice, once for the line id and once for the name. The
    /// params array becomes the step list in the order written, so each line's step numbers should
    /// match their positions. Repeat is read here while the line fields are being initialised; this
    /// works only because Repeat is declared above them.
    /// </summary>
    private static StoryLineDef Line(ThreadTemplate t, params StoryStepDef[] steps) =>
        new(HistoryThreads.Def(t).LineId, HistoryThreads.Def(t).Name, People, StoryWho.RandomNpc, 3,
            StandingLevel.Known, false, TimeSpan.Zero, steps,
            null, false, true, default, 0, null, Repeat, false);

    /// <summary>The authored line for a thread.</summary>
    public static StoryLineDef Of(ThreadTemplate t) => All[(int)t - 1];

    /// <summary>
    /// Maps an authored line back to its thread, or null.
    /// </summary>
    public static ThreadTemplate? TemplateOf(StoryLineDef line) =>
        HistoryThreads.ByLine(line.Id)?.Template;

    /// <summary>
    /// The band a step is worded in, per thread. The Fallen Capital's third step, the vault,
    /// is worded in the technical band.
    /// </summary>
    public static LanguageBand BandFor(ThreadTemplate t, int step) =>
        t == ThreadTemplate.FallenCapital && step == 3
            ? LanguageBand.Technical
            : HistoryThreads.Def(t).Band;

    /// <summary>
    /// How often a line repeats: three in-game days.
    /// </summary>
    public static readonly TimeSpan Repeat = TimeSpan.FromDays(3);

    /// <summary>
    /// Lists the nine keep ids in declaration order, leaving out People. Each id is the cargo of
    /// one delivery: ArkLog in OverdueArk step 4, Memorial in OldWar step 3, Letters in Exiles step
    /// 2, FirstProbe in FirstFlight step 3, Terms, Reply and Seal in BrokenTreaty steps 2 to 4,
    /// Inscription in SilentNeighbor step 3, and Pilgrims in PilgrimRoad step 2. PlagueYears
    /// carries a catalog good instead, so it has no entry here.
    /// </summary>
    public static readonly string[] Riders =
    {
        ArkLog, Memorial, Letters, FirstProbe, Terms, Reply, Seal, Inscription, Pilgrims,
    };

    /// <summary>
    /// Four steps run visit, scan, salvage and deliver. The scan and the salvage share the "wreck"
    /// place, so both happen at the same site. Text uses both {People} and {people}; casing is kept
    /// per placeholder. Only the final delivery carries rules, with true in the third slot, the
    /// same rules object used by most plain deliveries below.
    /// </summary>
    public static readonly StoryLineDef OverdueArk = Line(ThreadTemplate.OverdueArk,
        Visit(1, "The Colony That Waited",
            "{People} still keep a berth lit for an ark that left four centuries ago. Go to the world it was bound for and see what waited for it.",
            "bound", 6000, null,
            new StoryScene("The colony site is foundations poured for people who never came. Someone kept the landing lights on for a generation, then stopped. The switch is still on.", null)),
        Scan(2, "The Last Fix",
            "The ark's last position fix is here. Hold close and read the hull. It is cold, and it has been cold for longer than anyone has been looking.",
            "wreck", 8000,
            new StoryScene("The hull is whole. The airlocks are sealed from the inside. Whatever happened, they decided it would happen to them and to nobody else.", null)),
        Salvage(3, "The Log",
            "Cut the log core out of the bridge. Do not read the last entries aloud on an open channel.",
            "wreck", "ark log", 10000,
            new StoryScene("The last entries are a headcount, taken daily. It goes down by one, then by three, then by one again. The final entry is a single number, in a steady hand.", null)),
        Deliver(4, "Overdue",
            "Carry the log home to {people}. Four centuries of a lit berth end when you dock. Someone there will have to switch it off.",
            "home", ArkLog, 12000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false),
            new StoryScene("They take the log without opening it and walk it to the empty berth. The lights go out one panel at a time, by hand. Nobody speaks until the last one.", null)));

    /// <summary>
    /// The memorial delivery names "side_a" as its place, and its one alternative sends the plate
    /// to "side_b" with its own ending text. That alternative passes null for the verb, whereas the
    /// Exiles alternative passes StoryVerb.Visit. The salvage step has no scene, so it resolves
    /// with no scene text.
    /// </summary>
    public static readonly StoryLineDef OldWar = Line(ThreadTemplate.OldWar,
        Scan(1, "The Field",
            "{People} and {other} fought here and both still call it a victory. Read the wreck field, hull by hull, before the salvagers finish forgetting it.",
            "field", 7000,
            new StoryScene("The wrecks lie where they broke, prows still pointed at each other. The salvagers took the metal and left the crews, who are mostly still at their posts.", null)),
        Salvage(2, "The Names",
            "Somewhere in the field is a plate with the names of the dead on it. Cut it free. It weighs what you think it weighs.",
            "field", "names plate", 9000),
        Deliver(3, "The Memorial",
            "Give the memorial to one side. The other will learn who carried it, and will forgive the carrier sooner than the choice.",
            "side_a", Memorial, 12000, null,
            new StoryScene("They hang the plate where the whole port must pass it. Within a day someone has scratched out the other side's names. Within a week someone has scratched them back.", null),
            new[]
            {
                new StoryAlt("side_b", "The Memorial, to the Other Side", null, null, null, null, 0, null,
                    "They take the plate in silence and set it into the floor, so the living walk on it. It is the highest honour they have, and where they keep what they cannot look at.",
                    null, null, null, null),
            }));

    /// <summary>
    /// There is no delivery in this line, so it ends on the salvage. BandFor matches this thread
    /// with step number 3 to switch to the technical band. Renumbering or reordering these steps
    /// would move that wording to a different step.
    /// </summary>
    public static readonly StoryLineDef FallenCapital = Line(ThreadTemplate.FallenCapital,
        Scan(1, "The Capital",
            "The capital of {people} fell and took its name with it. Survey what is left of the city before the ground finishes swallowing it.",
            "ruin", 7000,
            new StoryScene("The streets are laid out for a parade. The parade ground is a pit. Whatever they were celebrating the year it fell, the bodies show it was not the fall.", null)),
        Vigil(2, "The Writing on the Walls",
            "Stay over the ruin while your instruments read the walls. Every wall is written on. Most of it is the same sentence.",
            "ruin", 120, 9000,
            new StoryScene("The sentence is an instruction to wait. It is written ten thousand times, in a hand that gets worse as it goes. The last are only scratches, in the right order.", null)),
        Salvage(3, "The Vault",
            "The vault under the capital is sealed and still powered. Something in it was built to outlast the people who built it. Bring it out.",
            "vault", "vault core", 13000,
            new StoryScene("The vault held a record of everyone in the city on its last day, with a space beside each name for what became of them. Every space is blank.", null)));

    /// <summary>
    /// Step 3 delivers with null cargo and offers one alternative at "elders" with the Visit verb.
    /// So one ending carries an answer to "exiles", and the other is a visit to the elders with
    /// nothing to carry. Step 2's letters are the only cargo in this line drawn from Riders.
    /// </summary>
    public static readonly StoryLineDef Exiles = Line(ThreadTemplate.Exiles,
        Visit(1, "The Far Colony",
            "{People} were left behind when {other} fell back on themselves. They say they were never exiles. They say it often. Go and hear it.",
            "exiles", 6000, null,
            new StoryScene("They meet you at the dock in their elders' old uniforms, mended past knowing. They ask for news of home and then, before you can answer, ask you not to give it.", null)),
        Deliver(2, "Letters Home",
            "Carry their letters to {other}. Three centuries of letters, never sent. The newest is addressed to people who are dead.",
            "elders", Letters, 9000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false)),
        Deliver(3, "The Answer",
            "The elders have an answer, or a silence. Carry what they give you to the exiles, or stand in their hall and hear them refuse.",
            "exiles", null, 12000, null,
            new StoryScene("The answer is short. It says come home. The exiles read it in a circle, hand to hand, and nobody will be the one to say how far home is now.", null),
            new[]
            {
                new StoryAlt("elders", "The Door Stays Shut", StoryVerb.Visit, null, null, null, 0, null,
                    "The elders hear the letters to the end and give you nothing to carry. 'They chose,' says the eldest. 'Tell them we remember choosing too.'",
                    null, null, null, null),
            }));

    /// <summary>
    /// The salvage step has no scene. The delivery to "museum" uses the same rules values as the
    /// other plain deliveries.
    /// </summary>
    public static readonly StoryLineDef FirstFlight = Line(ThreadTemplate.FirstFlight,
        Scan(1, "The First Probe",
            "The first thing {people} ever threw at the stars is still out here, still listening for an answer. Find it.",
            "probe", 6000,
            new StoryScene("It is smaller than you expected, dented where hands handled it with love. Its transmitter still repeats a greeting nobody alive at home can read.", null)),
        Salvage(2, "Bring It In",
            "Cut it out of its orbit gently. It has been waiting longer than their whole written history.",
            "probe", "first probe", 8000),
        Deliver(3, "Home Again",
            "Return it to {people}. They will put it under glass. Some of them will not thank you for the reminder of how hopeful they once were.",
            "museum", FirstProbe, 11000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false),
            new StoryScene("They set it in a hall built for it and left empty for centuries. The greeting is read aloud for the first time. It asks if anyone is out there. The hall is very quiet.", null)));

    /// <summary>
    /// Three deliveries alternate between "party" and "signer", carrying Terms, Reply and Seal in
    /// turn. The seal step's rules differ from the other two only in the first slot, set to true,
    /// which sits beside text forbidding weapon fire on the way.
    /// </summary>
    public static readonly StoryLineDef BrokenTreaty = Line(ThreadTemplate.BrokenTreaty,
        Visit(1, "The Signing Hall",
            "The peace between {people} and {other} was signed once and broken by both. Go to the hall where it was signed and hear their side of it.",
            "signer", 6000, null,
            new StoryScene("The signing table is kept under glass, with the pens where they fell. Half the chairs have been sawn off at the legs. Nobody will say which half, or when.", null)),
        Deliver(2, "The Terms",
            "Carry the old terms to {other}, who have asked for a copy. Among peoples like these, asking for a copy is a threat.",
            "party", Terms, 8000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false)),
        Deliver(3, "The Reply",
            "Carry the reply back to {people}. It is sealed. It weighs more than paper should.",
            "signer", Reply, 10000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false),
            new StoryScene("The reply is read in a closed room. Through the door you hear one word, again and again, in a tone that is no word for peace.", null)),
        Deliver(4, "The Seal",
            "Carry the seal to {other} and fire no weapon on the way. The last courier who fired is the reason the treaty broke.",
            "party", Seal, 13000,
            new StepRules(true, 0, true, 0, 0, 0, false, 0, false),
            new StoryScene("They break the seal before you, which is the custom, then the table it lay on, which is not. The treaty holds. Nobody at that table thinks it will hold long.", null)));

    /// <summary>
    /// Both deliveries carry "good.medical_supplies" and differ from the plain deliveries only by
    /// 120 in the fourth rules slot, next to text asking for speed. The closing Visit has rules
    /// with the first slot true and the third false; it is the only Visit here given rules. Its
    /// text asks the player to fire on no one, the same pairing as BrokenTreaty's seal step.
    /// </summary>
    public static readonly StoryLineDef PlagueYears = Line(ThreadTemplate.PlagueYears,
        Visit(1, "The Old Quarter",
            "Plague broke {people} once, and the fever is back in the old quarter. Go and see it for yourself. They will not believe you came otherwise.",
            "home", 6000, null,
            new StoryScene("The old quarter has been walled since the last time. The wall is new. Behind it the lights are on in every window, and nothing moves in any of them.", null)),
        Deliver(2, "The Fever",
            "Carry medicine to {people}, fast. Every hour you take is counted, by name.",
            "home", "good.medical_supplies", 8000,
            new StepRules(false, 0, true, 120, 0, 0, false, 0, false)),
        Deliver(3, "The Second Run",
            "It was not enough. It never is the first time. Bring a second load before the count passes the old record.",
            "home", "good.medical_supplies", 10000,
            new StepRules(false, 0, true, 120, 0, 0, false, 0, false),
            new StoryScene("The old record is carved on the ward wall. This year's count is chalked beside it, close to the carving now. Someone has stopped writing numbers and started writing names.", null)),
        Visit(4, "The Line",
            "The healthy want out and the sick want in. Hold the quarantine line in orbit and fire on no one. They will test whether you mean it.",
            "home", 12000,
            new StepRules(true, 0, false, 0, 0, 0, false, 0, false),
            new StoryScene("Three ships try the line. None fire, and neither do you. The fourth does not try. It sits at the edge of the line until its lights go out, one deck at a time.", null)));

    /// <summary>
    /// Three steps move from "ruins" to "kin". The salvage step carries no scene, so the
    /// inscription's content surfaces only in the delivery's scene.
    /// </summary>
    public static readonly StoryLineDef SilentNeighbor = Line(ThreadTemplate.SilentNeighbor,
        Scan(1, "The Neighbours",
            "{People} once had neighbours: {other}. Now they have ruins, and have never gone to look. Survey what the neighbours left.",
            "ruins", 7000,
            new StoryScene("The cities are intact and the doors are open. Every table is set for a meal and every chair is pushed back, as if everyone stood at once to see something.", null)),
        Salvage(2, "The Inscription",
            "Cut out the inscription over the city gate. {People} say it is a greeting. Their oldest records say it is something else.",
            "ruins", "gate inscription", 9000),
        Deliver(3, "What They Said",
            "Carry it to {people}. They have argued for a thousand years about what their neighbours last said to them. You are bringing the end of the argument.",
            "kin", Inscription, 12000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false),
            new StoryScene("Their scholars read it in a day and do not publish. The official translation, a month later, says 'welcome'. The scholars who read the original have all asked to be posted elsewhere.", null)));

    /// <summary>
    /// The delivery's cargo is the Pilgrims id rather than a catalog good, and the line ends on a
    /// 120-second vigil at the same "shrine" place. The pilgrims are therefore delivered and then
    /// waited over without moving.
    /// </summary>
    public static readonly StoryLineDef PilgrimRoad = Line(ThreadTemplate.PilgrimRoad,
        Visit(1, "The Gathering",
            "{People} walk a road to a holy place once in a lifetime. The road is space now, and the pilgrims need a ship. Meet them.",
            "gather", 6000, null,
            new StoryScene("The pilgrims are old, mostly, and bring nothing but the clothes they will be buried in. It is the custom. Most of them expect to need them.", null)),
        Deliver(2, "The Road",
            "Carry the pilgrims to the holy place. They will not be hurried and they will not be turned back. Nobody on this road ever has been.",
            "shrine", Pilgrims, 9000,
            new StepRules(false, 0, true, 0, 0, 0, false, 0, false)),
        Vigil(3, "The Vigil",
            "Hold station at the holy place while they pray. It is beautiful and it is not safe. That is rather the point.",
            "shrine", 120, 12000,
            new StoryScene("They pray facing the light until their faceplates frost. Fewer of them come back aboard than went out. They do not count, and they ask you not to.", null)));

    /// <summary>
    /// The only line ending in a bounty. It reaches that bounty through a visit and a scan, and the
    /// last two steps share the "base" place.
    /// </summary>
    public static readonly StoryLineDef Usurper = Line(ThreadTemplate.Usurper,
        Visit(1, "The Old Regime",
            "{Other} ruled {people} once and taught them to whisper. The old ones still do. Go and hear where the regime kept its last base.",
            "subject", 6000, null,
            new StoryScene("Nobody says the regime's name. They draw its sign in spilled drink and wipe it away. The old ones all point the same way, and none of them look where they point.", null)),
        Scan(2, "The Base",
            "Find the base. {People} never did, because nobody who went looking came back to tell them.",
            "base", 9000,
            new StoryScene("The base is dark and not empty. Its beacons answer in an old code. Somebody kept the regime's watch long after the regime was gone, and keeps it still.", null)),
        Bounty(3, "The Last Watch",
            "Put down what still keeps the regime's watch. They call themselves pirates now. The orders they follow are older than they are.",
            "base", 3, 13000,
            new StoryScene("When it is done, the base's last log holds one order, repeated: hold until relieved. Nobody ever came. They held.", null)));

    /// <summary>
    /// Of reads All[(int)t - 1], so this order must match ThreadTemplate's values starting at one.
    /// For example, a template valued 1 yields OverdueArk at index 0. A value of 0 or above ten
    /// falls outside the array and throws. Declaring this list above the line fields would fill it
    /// with nulls, because static initialisers run top to bottom.
    /// </summary>
    public static readonly IReadOnlyList<StoryLineDef> All = new[]
    {
        OverdueArk, OldWar, FallenCapital, Exiles, FirstFlight,
        BrokenTreaty, PlagueYears, SilentNeighbor, PilgrimRoad, Usurper,
    };
}
