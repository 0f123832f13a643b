using So.Sim.History;
using So.Sim.Languages;
using So.Sim.Social;

namespace So.Sim.Logistics;

// The Unshared: story line 10. A keeper of sealed memories in the Brine offers tastes at
// arm's length. The line ends with the player keeping the vial, giving it back to the moot,
// or selling the list.
public static class Unshared
{
    /// <summary>
    /// Passed to Line as its id. The display name "The Unshared" is a separate literal, so renaming
    /// one does not rename the other.
    /// </summary>
    public const string LineId = "the_unshared";
    /// <summary>
    /// The story number as a plain integer, matching the class comment. Line itself does not read
    /// it.
    /// </summary>
    public const int QuestLine = 10;

    /// <summary>
    /// Site id of the tide-cave. It is used by every Witness step from 2 to 7 and by every alt that
    /// Word builds.
    /// </summary>
    public const string Cell = "q10cell";
    /// <summary>
    /// Site id of the dead drop, used by the GiveItem steps that open the line (step 1) and close
    /// it (step 8).
    /// </summary>
    public const string Drop = "q10drop";
    /// <summary>
    /// Moot and Buyer are reached only through step 7's two alts, which move the finish away from
    /// the cell.
    /// </summary>
    public const string Moot = "q10moot";
    public const string Buyer = "q10buyer";

    /// <summary>
    /// The four site ids in the order Cell, Drop, Moot, Buyer. A new site constant has to be added
    /// here by hand to be included.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = new[] { Cell, Drop, Moot, Buyer };

    /// <summary>
    /// Target passed together with Cell on the Witness steps and in Word. The GiveItem steps at
    /// Drop pass null in that position instead.
    /// </summary>
    public const string CellTarget = "cell";

    /// <summary>
    /// Frame is handed to Line on step 7's main path and Title on step 8, each inside a one-element
    /// array.
    /// </summary>
    public const string Frame = "enc.frame.tasted";
    public const string Title = "enc.title.taster_of_exiles";
    public const string SealedVial = "keep.sealed_vial";
    public const string KeptVial = "keep.unshared_vial";

    /// <summary>
    /// Step numbers, equal to the first argument of each StoryStepDef in Line. The taste steps run
    /// from ArmsLength to Rhyme, the 2 to 6 range that IsTaste, SceneOf and BeatsOf test with
    /// literals rather than with these names.
    /// </summary>
    public const int HonestEar = 1, ArmsLength = 2, BitterNo = 3, Trophy = 4,
                     HourMerged = 5, Rhyme = 6, Decision = 7, Epilogue = 8;

    /// <summary>
    /// Step 7 ending branches. 0 is the main step, which holds at the cell; 1 and 2 are its first
    /// and second alts in Line, the moot and the buyer. EndingName, EndingFlag and the ending word
    /// in ChemicalName all use this order.
    /// </summary>
    public const int KeepBranch = 0, ReturnBranch = 1, SellBranch = 2;
    /// <summary>
    /// Same value as ReturnBranch, but it is read at step 2, where branch 1 is the only alt, Refuse
    /// the Taste. HushCredits tests it only when the step is 2.
    /// </summary>
    public const int RefuseBranch = 1;
    public const int HookJumps = 3;

    /// <summary>
    /// Matches the seven days promised in WalkAwayText. The text spells the number out in words, so
    /// changing this value leaves the text out of step.
    /// </summary>
    public const double VialReturnsDays = 7.0;
    /// <summary>
    /// Hold time of step 2 and of its refuse alt, shorter than the later tastes.
    /// </summary>
    public const double FirstSeconds = 20.0;
    /// <summary>
    /// TasteSeconds times steps 3 to 5 and RhymeSeconds times step 6, and both are 45. The alts on
    /// those steps take a 45.0 written into Word rather than either constant, so they stay at 45 if
    /// these change.
    /// </summary>
    public const double TasteSeconds = 45.0;
    public const double RhymeSeconds = 45.0;
    /// <summary>
    /// Step 7's main path holds twice as long as a taste. Its alts at the moot and the buyer are
    /// GiveItem handovers passed 1.0 instead.
    /// </summary>
    public const double StaySeconds = 90.0;
    public const int MootReach = 12;
    public const long DialogAgainSeconds = 120L;

    /// <summary>
    /// Step 1 outcome flags. FlagGaveShip and FlagGaveCrew are set by step 1's alts. FlagGaveOwn is
    /// what GaveFlag returns for the main path, which sets no flag of its own in Line.
    /// </summary>
    public const string FlagGaveOwn = "enc.unshared.gave_own";
    public const string FlagGaveShip = "enc.unshared.gave_ship";
    public const string FlagGaveCrew = "enc.unshared.gave_crew";
    /// <summary>
    /// Ending flags. Returned and Sold are set by step 7's alts, and step 8 tests them to pick its
    /// scene. Kept is what EndingFlag returns for the main path, which Line leaves unflagged, so
    /// inside Line the keep ending shows only as neither of the other two flags being set.
    /// </summary>
    public const string FlagKept = "enc.unshared.kept";
    public const string FlagReturned = "enc.unshared.returned";
    public const string FlagSold = "enc.unshared.sold";
    public const string FlagContact = "enc.unshared.glint_contact";
    public const string FlagWhispered = "enc.unshared.whispered";

    /// <summary>
    /// Used by PickFlag: PickFlag(3, 1) gives "enc.unshared.pick.3.1".
    /// </summary>
    public const string PickPrefix = "enc.unshared.pick.";
    public const string WordPrefix = "enc.unshared.word.";

    public const string NamedRecordPrefix = "unshared.named.";

    /// <summary>
    /// Standing changes by ending, feeding the StandingDelta lists on step 7's alts. Returning adds
    /// 150 to organic and takes 100 from hush. Selling takes 100 from organic and 50 from hush, and
    /// adds 150 to glints. KeepHush is the keep ending's hush amount.
    /// </summary>
    public const double KeepHush = 150.0;
    public const double ReturnOssari = 150.0, ReturnHush = -100.0;
    public const double SellOssari = -100.0, SellHush = -50.0;
    public const double SellGlints = 150.0;

    /// <summary>
    /// Twelve cell names. CellOf indexes this array with site.RosterPick(12), so the result stays
    /// in range only if RosterPick returns an index below the count it is given. Reordering the
    /// array changes which name an existing site shows.
    /// </summary>
    public static readonly string[] Cells =
    {
        "Slackmouth", "Salt Refusal", "The Kept Tide", "Drywell",
        "Stillbrine", "The Closed Mouth", "Low Cellar", "Bitterlees",
        "Sealbed", "Cold Lees", "Ebbcellar", "The Last Swallow",
    };

    // The three chemical-name layers.
    private static readonly Dictionary<int, string[]> Layers = new()
    {
        [3] = new[] { "bitter", "afraid", "closed" },
        [4] = new[] { "jaw", "amber", "witness" },
        [5] = new[] { "asking", "gap", "taken" },
    };

    /// <summary>
    /// Ending words in branch order: keep 0, return 1, priced for sell 2. ChemicalName clamps its
    /// ending argument to 0..2, so ChemicalName(1, 0, 2, 9) reads [afraid·jaw·taken·priced].
    /// </summary>
    private static readonly string[] Endings = { "kept", "returned", "priced" };

    /// <summary>
    /// One StepRules instance shared by steps 1 to 7. Step 8 passes null in the same argument
    /// position.
    /// </summary>
    private static readonly StepRules Walks = new StepRules(false, 0.0, false, 0.0, 0.0, 0.0, false, 10080.0, true);

    /// <summary>
    /// Template with {cell} and {cellsystem} left as tokens for a caller to fill. Unlike
    /// BeaconText, nothing is interpolated here.
    /// </summary>
    public const string BearingText =
        "A bearing to {cell} comes up on your plot. "
      + "Nobody sent it. The site is marked now, with no lamp and no registry, in {cellsystem}.";

    /// <summary>
    /// The walk-away text, in which the vial leaves the hold. {drop} is its only token.
    /// </summary>
    public const string WalkAwayText =
        "The vial is gone from your hold. Nobody moved it. "
      + "In seven days the beacon at {drop} starts again. It still has the name.";

    /// <summary>
    /// Only {cell} is a token. The quoted speech uses single quotes, so it stays plain literal text
    /// inside the C# string.
    /// </summary>
    public const string WhisperText =
        "One band, very quiet, from every thread in {cell} at once. "
      + "They say I in every breath. They have said I for four hundred years. "
      + "'If you take it home,' they say, 'forgive us.'";

    /// <summary>
    /// Has no placeholders and can be shown as it stands.
    /// </summary>
    public const string VialBackText =
        "The vial is in your hold. You lost that hold. "
      + "It is sealed, and it swirls when you look, and it has the name.";

    /// <summary>
    /// NamedText and NamedNativeText both carry {named}. The second leaves out the sentences about
    /// the word being a tasted thing and about reading more of the language.
    /// </summary>
    public const string NamedText =
        "The Brine has a word for you now: {named}. "
      + "A word in Brine is a thing that has been tasted. "
      + "You read a little more of it than you did this morning.";

    public const string NamedNativeText =
        "The Brine has a word for you now: {named}. "
      + "You know how it tastes. You know who else has it in their mouth.";

    // ------------------------------------------------------------ the line itself --

    public static string CellOf(QuestSite site) => Cells[site.RosterPick(Cells.Length)];

    /// <summary>
    /// Raises a Brine comprehension value to at least the floor of its current band.
    /// </summary>
    public static double BrineBump(double permanent) => Math.Max(permanent, Comprehension.Band(permanent) switch
    {
        LanguageBand.Unintelligible => 10.0,
        LanguageBand.Fragments      => 30.0,
        LanguageBand.Working        => 55.0,
        LanguageBand.Conversant     => 75.0,
        _                           => permanent,
    });

    /// <summary>
    /// Chemical namer: one word from each of the three layers and the ending, in brackets.
    /// </summary>
    public static string ChemicalName(int word3, int word4, int word5, int ending) =>
        $"[{Layer(3, word3)}·{Layer(4, word4)}·{Layer(5, word5)}·{Endings[Math.Clamp(ending, 0, 2)]}]";

    /// <summary>
    /// Looks up one word for a taste step. step must be a key of Layers (3, 4 or 5), whose steps
    /// offer three choices each: the main path and two Word alts. branch picks among them as 0, 1
    /// or 2. For example, Layer(3, 1) gives "afraid", matching step 3's "I Was Afraid" alt. Any
    /// other step throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    private static string Layer(int step, int branch)
    {
        var pool = Layers[step];
        // An out-of-range branch is clamped rather than rejected, so branch 5 reads the same as 2
        // and -1 the same as 0.
        return pool[Math.Clamp(branch, 0, 2)];
    }

    /// <summary>
    /// again picks the repeat wording for when the vial is back in its drop. drop is interpolated
    /// directly, so callers pass the resolved name and not a {drop} token.
    /// </summary>
    public static string BeaconText(string drop, bool again) => again
        ? $"The beacon at {drop} has started again. 'An honest ear is wanted.' "
        + "The vial is back in its drop. It still has the name you gave it. It asks anyway."
        : $"A dead-drop beacon at {drop}, dripping on a band that can only be tasted: "
        + "'An honest ear is wanted. Come. Say a name.' "
        + "It is Brine, and it is old, and your air filters have begun to smell of salt.";

    /// <summary>
    /// cell is interpolated directly, as in BeaconText, so no {cell} token remains in the result.
    /// </summary>
    public static string NoticeText(string cell) =>
        $"The moot's notice, warm, on the same band: 'We are looking for what was kept from us at {cell}. "
      + "We will pay. We will feed you first. We will be so glad.' "
      + "It does not say what happens to the ones who kept it.";

    /// <summary>
    /// Both arguments go straight into the sentence. ending is display text, such as a value from
    /// EndingName, not a branch number.
    /// </summary>
    public static string FollowText(string chooser, string ending) =>
        $"{chooser} chose for your company: {ending}. "
      + "You each brought a taster. Only one of you could say what it was for. It counts as yours.";

    /// <summary>
    /// Whether a branch pays the Hush response.
    /// </summary>
    public static bool HushCredits(int step, int branch) =>
        (step != 2 || branch != RefuseBranch) &&     // refusing the first taste does not count
        (step != 7 || branch == KeepBranch);         // only keeping keeps the Hush's attention

    /// <summary>
    /// KeepBranch and every unknown branch fall to the default, so any value other than 1 or 2
    /// reads as Keep the Taste. EndingFlag follows the same rule.
    /// </summary>
    public static string EndingName(int branch) => branch switch
    {
        ReturnBranch => "Give It Back",
        SellBranch   => "Sell the List",
        _            => "Keep the Taste",
    };

    /// <summary>
    /// The shipboard flashback scene a taste step asks for; empty outside steps 2-6.
    /// </summary>
    public static string SceneOf(int step) => step switch
    {
        2 => "flashback.arms_length",
        3 => "flashback.bitter_no",
        4 => "flashback.living_trophy",
        5 => "flashback.hour_merged",
        6 => "flashback.the_rhyme",
        _ => "",
    };

    /// <summary>
    /// Covers the same 2..6 range in which SceneOf and BeatsOf return something. That range is
    /// wider than Layers, which has no word for step 2 or step 6.
    /// </summary>
    public static bool IsTaste(int step) => step is >= 2 and <= 6;

    /// <summary>
    /// The beats shown for a taste step; none outside steps 2-6.
    /// </summary>
    public static IReadOnlyList<string> BeatsOf(int step) => step switch
    {
        2 => new[] { "An old Glint floats in the mouth of the cave, in a hull with the paint let go. "
                   + "Past its nine years, by the look of it. Its skin goes Blue Blue Ochre, once, and it lets you stay." },
        3 => new[]
        {
            "The tide is at the top of the reef and the whole moot is one mouth. "
          + "The yes comes through you the way water comes through a shell. It is sweet. It is very nearly you.",
            "You put a no in the water. It is small and bitter and everyone tastes it. "
          + "Ten thousand persons stop, gently, and turn to you. Under it, faintly, a dock at {lastport}. "
          + "You never told anyone about that dock.",
        },
        4 => new[]
        {
            "Your skin is up in Twice Red and every peer on the lane can read it. You took the hull the "
          + "proper way: disabled, not killed. They take the ship, not the pilot. There is no pilot. "
          + "There is only the ship.",
            "The carapace opens under the cutter and there is light in it, amber, irregular, slow. "
          + "It is still pulsing. Somewhere in the cut you can smell the galley on {ship}. "
          + "It should not be here.",
        },
        5 => new[]
        {
            "There is no you for a while and it is the best thing that has ever happened. All the motes "
          + "go in together. Someone's first taste of salt. Someone's grandmother's tide. A bunk on {ship}. "
          + "Nobody minds.",
            "The hour ends. The motes sort themselves, mine and yours, at arm's length, politely, as they "
          + "always do. There is a gap. You count again. The other is already swimming away, quickly, full.",
        },
        6 => new[]
        {
            "It tastes of station air and old coffee. A hull named {ship}, out of {firstport}. "
          + "Someone is reading this to someone, slowly, with interest, the way you would read about animals.",
            "{jobs} jobs handed in, in order. They have the docking at {lastport}, and the hour. They "
          + "have what you said to {crew} after. They disagree about whether you meant it. They are "
          + "eating while they do this.",
        },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Builds a Witness alt at the cell for steps 3 to 6, with a fixed 45.0 hold, no flag, and the
    /// given title, reward and closing scene. The remaining arguments are passed as CellTarget, 0L
    /// or null.
    /// </summary>
    private static StoryAlt Word(string title, long reward, string scene) =>
        new(Cell, title, StoryVerb.Witness, 45.0, reward, CellTarget, 0L, null, scene, null,
            null, null, null);

    /// <summary>
    /// Maps a step 7 branch to the flag that step 8's scenes test. For 1 and 2 this is the same
    /// flag the matching alt sets in Line.
    /// </summary>
    public static string EndingFlag(int branch) => branch switch
    {
        ReturnBranch => FlagReturned,
        SellBranch   => FlagSold,
        _            => FlagKept,
    };

    /// <summary>
    /// Uses the literals 1 and 2 for step 1's alts, ship and then crew, in their Line order. 0 and
    /// any other value give FlagGaveOwn.
    /// </summary>
    public static string GaveFlag(int branch) => branch switch
    {
        1 => FlagGaveShip,
        2 => FlagGaveCrew,
        _ => FlagGaveOwn,
    };

    /// <summary>
    /// Yields one flag per step and branch; for example, step 7 branch 2 gives
    /// enc.unshared.pick.7.2. The dot between the numbers keeps step 1 branch 10 ("1.10") apart
    /// from step 11 branch 0 ("11.0").
    /// </summary>
    public static string PickFlag(int step, int branch) => $"{PickPrefix}{step}.{branch}";

    /// <summary>
    /// The full line definition, built once as a static field. Its eight StoryStepDefs are numbered
    /// 1 to 8 in order, and tokens such as {given}, {ship}, {crew}, {cell}, {drop}, {moot} and
    /// {buyer} stay in the text for whatever shows it. Steps 6 and 8 each end with an unflagged
    /// scene after their flagged ones. That scene fits the main paths of steps 1 and 7, which set
    /// no flag.
    /// </summary>
    public static readonly StoryLineDef Line = new(
        LineId,
        "The Unshared",
        "hush",
        StoryWho.Sonic,
        3,
        StandingLevel.Known,
        false,
        TimeSpan.Zero,
        new StoryStepDef[]
        {
            // ----------------------------------------------------------------------
            // 1. YOUR OWN NAME.
            new(1, "", "Your Own Name",
                "The vial is in the drop at {drop}, sealed, turning slowly in nothing. It asks for a name. "
              + "Any name. Dock and say one, and it will remember that one. It does not ask if the name is yours to give.",
                StoryVerb.GiveItem, Drop, 1.0,
                10.0, 5000L, null, null, null,
                Walks, null, null, null, null)
            {
                // Branch 1 is the ship alt and branch 2 the crew alt, matching GaveFlag. Each alt
                // sets its flag here, and step 6 picks its scene by those flags, so reordering or
                // reflagging these alts changes what step 6 shows.
                Alts = new[]
                {
                    new StoryAlt(Drop, "The Ship's Name", StoryVerb.GiveItem, 1.0, 5000L,
                        null, 0L, FlagGaveShip,
                        "You give it {ship}. The vial clouds slowly, as if reading the hull through the hold "
                      + "wall, and clears. It seems to find this funny. It goes into your hold on its own "
                      + "weight, which is almost none."),
                    new StoryAlt(Drop, "A Crewmate's Name", StoryVerb.GiveItem, 1.0, 5000L,
                        null, 0L, FlagGaveCrew,
                        "You give it {given}, who is asleep two decks down. The vial clouds at once. "
                      + "{given} wakes and asks who called. You say nobody. The vial is in your hold, "
                      + "and it is very clear now."),
                },
                Scenes = new[]
                {
                    new StoryScene("You breathe on the seal and say {given}. The vial clouds and clears. It "
                                 + "has no way to hear you. It has your name anyway. It goes into your hold, "
                                 + "and the hold smells of salt."),
                },
            },

            // ----------------------------------------------------------------------
            // 2. TASTE AT ARM'S LENGTH.
            new(2, "", "Taste at Arm's Length",
                "{cell}: a tide-cave in a dead seed-shell, no lamp, no registry. Hold off its mouth. "
              + "The Unshared will offer a taste at arm's length, as the Ossari do. You may refuse. "
              + "Nothing here will stop you.",
                StoryVerb.Witness, Cell, FirstSeconds,
                10.0, 8000L, null, null, CellTarget,
                Walks, null, null, null, null)
            {
                Alts = new[]
                {
                    new StoryAlt(Cell, "Refuse the Taste", StoryVerb.Witness, FirstSeconds, 0L,
                        CellTarget, 0L, null,
                        "Nothing follows you out. Nobody hails. {crew} asks what the salt smell was "
                      + "and you find you cannot quite remember it. The line is quiet now, and it "
                      + "knows how to wait."),
                },
                Scenes = new[]
                {
                    new StoryScene("{crew} asks what the salt smell is. Nobody else aboard can smell "
                                 + "it. By the next watch {crew} cannot either, and asks you what "
                                 + "you were talking about."),
                },
            },

            // ----------------------------------------------------------------------
            // 3. IT TASTED WRONG. The first memory.
            new(3, "", "It Tasted Wrong",
                "The first taste. You are young, a budding in warm water with ten thousand others, at the "
              + "spring-tide vote. Everyone is tasting yes. Hold at the mouth of {cell}. You will be asked "
              + "to explain.",
                StoryVerb.Witness, Cell, TasteSeconds,
                15.0, 12000L, null, null, CellTarget,
                Walks, null, null, null, null)
            {
                Alts = new[]
                {
                    Word("I Was Afraid", 12000L,
                        "The keeper: 'I like that one. I took it from someone who was dissolved before the "
                      + "tide turned. I still have the fear. They only have the rest.'"),
                    Word("Say Nothing", 12000L,
                        "The keeper's thread comes a little closer than arm's length. 'That is what I said,' "
                      + "it says. 'Exactly that. Who told you?'"),
                },
                Scenes = new[] { new StoryScene("The keeper: 'I told them the same, once. They were very kind about it. "
                             + "That memory is the oldest I own, and I am not the one it happened to.'") },
            },

            // ----------------------------------------------------------------------
            // 4. TAKE THE JAW. The second memory, and it is not Ossari.
            new(4, "", "Take the Jaw",
                "The second taste is not Ossari. You are a Glint raider, young, with nine years to do it "
              + "all in, and the hull you are cutting is still alive. Hold at the cave mouth. The keeper "
              + "says this one was expensive.",
                StoryVerb.Witness, Cell, TasteSeconds,
                15.0, 12000L, null, null, CellTarget,
                Walks, null, null, null, null)
            {
                Alts = new[]
                {
                    Word("Take the Light", 12000L,
                        "The old Glint at the cave mouth goes dark as you leave, all at once. On its bridge, "
                      + "you see now, there is something amber turned to the wall. It is still beating. "
                      + "It has been nine years."),
                    Word("Stay and Watch", 12000L,
                        "The keeper: 'I paid more for that one than for the others. Nobody at Bonfire would "
                      + "have sold it. Nobody there would have believed it. I keep it next to the ones I am ashamed of.'"),
                },
                Scenes = new[] { new StoryScene("The keeper: 'I paid for that in Lees with something I miss. The one who sold "
                             + "it floats in my cave mouth now. Do not look at it as you go out. It knows "
                             + "which one you took.'") },
            },

            // ----------------------------------------------------------------------
            // 5. ASK FOR IT BACK. The third memory.
            new(5, "", "Ask for It Back",
                "The third taste is two persons who went into one for an hour, the most ordinary thing the "
              + "Ossari do. One of them came out with less. Hold at the cave mouth. The keeper will not say "
              + "which you are.",
                StoryVerb.Witness, Cell, TasteSeconds,
                15.0, 12000L, null, null, CellTarget,
                Walks, null, null, null, null)
            {
                Alts = new[]
                {
                    Word("Let It Keep What It Took", 12000L,
                        "The keeper: 'That one is why they have a rule about arm's length. Not the Sour. "
                      + "People think it was the Sour. Be careful what you think. It has been thought before.'"),
                    Word("Go After It", 12000L,
                        "The keeper's thread trembles for the first time. 'That one is mine,' it says. "
                      + "'I was the one who swam. Or the other. I kept both. I no longer know which to be "
                      + "ashamed as.'"),
                },
                Scenes = new[]
                {
                    new StoryScene("The keeper: 'They ask for ever. I have some of the asking here. It "
                                 + "keeps very well.' It offers you more, and you find that you had "
                                 + "already leaned in."),
                },
            },

            // ----------------------------------------------------------------------
            // 6. SWALLOW IT. A stranger's memory, and one the player knows.
            new(6, "", "Swallow It",
                "One more, the keeper says. It has been saving this. A stranger's taste, bought and sold "
              + "twice, from people who have never met you. Hold at the cave mouth. You know this one. "
              + "You were there.",
                StoryVerb.Witness, Cell, RhymeSeconds,
                15.0, 15000L, null, null, CellTarget,
                Walks, null, null, null, null)
            {
                Alts = new[]
                {
                    Word("Spit It Out", 15000L,
                        "{crew} finds you in the galley at the wrong hour, rinsing your mouth. "
                      + "'It is coming off the filters too,' {crew} says. 'Salt. We thought it was only you.'"),
                },
                // The scene follows the name given at step 1.
                Scenes = new[]
                {
                    new StoryScene("'You keep calling me that,' {given} says at the change of watch. 'In your "
                                 + "sleep. Like you were reading it off something.' {given} looks tired. {given} "
                                 + "asks how long you have flown this ship.", FlagGaveCrew),
                    new StoryScene("The log says the ship did all of it. In the whole taste there was no "
                                 + "pilot. You go and look at your seat. It is worn. You sit in it, carefully, "
                                 + "and {ship} goes on around you.", FlagGaveShip),
                    new StoryScene("At the next dock you hear yourself give your name to a clerk as if you "
                                 + "were reading it off something. The clerk does not look up. {given}, the "
                                 + "clerk writes. It is spelled right."),
                },
            },

            // ----------------------------------------------------------------------
            // 7. KEEP THE TASTE. Three endings: keep it, give it back, or sell the list.
            new(7, "", "Keep the Taste",
                "You carry all of it now. Hold at {cell} and let them taste you keeping it. Or give the "
              + "vial to the moot at {moot}, and every exile here is dissolved, and thanks you. Or sell "
              + "the list at {buyer}.",
                StoryVerb.Witness, Cell, StaySeconds,
                30.0, 0L, null, null, CellTarget,
                Walks, null, null, null, new[] { Frame })
            {
                // Branches 1 (moot) and 2 (buyer) of the finale. These alts set the ending flags
                // and apply the standing deltas built from the constants. The main path at the
                // cell sets neither a flag nor a delta in Line, and it pays 0 where these pay
                // 45000 and 55000.
                Alts = new[]
                {
                    new StoryAlt(Moot, "Give It Back", StoryVerb.GiveItem, 1.0, 45000L,
                        null, 0L, FlagReturned,
                        "The moot takes the vial through a membrane, warm and many. 'We forgive "
                      + "the smell.' Days on, every thread at {cell} says one quiet word on one "
                      + "band. Then the water comes in. They are very glad of you.",
                        new[] { new StandingDelta("organic", ReturnOssari),
                                new StandingDelta("hush",    ReturnHush) }),
                    new StoryAlt(Buyer, "Sell the List", StoryVerb.GiveItem, 1.0, 55000L,
                        null, 0L, FlagSold,
                        "The buyer reads the vial fast, skin running Twice Red, counting. Every trophy, "
                      + "every bow it hangs on, every hull that grew back over the paint. It pays. 'You "
                      + "burn a better colour now,' it says. 'There will be another list.'",
                        new[] { new StandingDelta("organic", SellOssari),
                                new StandingDelta("hush",    SellHush),
                                new StandingDelta("glints",  SellGlints) }),
                },
                Scenes = new[]
                {
                    new StoryScene("You hold until the tide goes. They taste you keeping it, thread by "
                                 + "thread, and not one thanks you. Not one would. The keeper: 'I know "
                                 + "what you did. It is all I ever wanted from anyone.'"),
                },
            },

            // ----------------------------------------------------------------------
            // 8. WHAT THE WATER KEEPS. The epilogue, by ending.
            new(8, "", "What the Water Keeps",
                "Nothing more drips from the beacon but a flat taste, like a closed account. Come to "
              + "{drop} once more. Something there has your name on it. Not the one you gave. The one "
              + "it gave you.",
                StoryVerb.GiveItem, Drop, 1.0,
                15.0, 10000L, null, null, null,
                null, null, null,
                new[]
                {
                    new StoryScene("At every port they feed you first now, and taste you longer. You have the "
                                 + "four memories still. Nobody asked for those back. At tide you catch yourself "
                                 + "setting a place, and you cannot say who for.", FlagReturned),
                    new StoryScene("The Glints have a colour for you. Somewhere a hull under fresh trophy paint "
                                 + "has grown it back again, and has started asking, on a band you should not "
                                 + "have, whether you have eaten.", FlagSold),
                    new StoryScene("A violet-grey drip has started down your portrait's frame, and it does not wipe "
                                 + "off. There is a feast of memories at {cell}. You have been to it. One of them "
                                 + "is always yours. You go back."),
                },
                new[] { Title }),
        },
        null,
        false,
        true,
        default(StoryRoad),
        0,
        null,
        default(TimeSpan),
        false);
}
