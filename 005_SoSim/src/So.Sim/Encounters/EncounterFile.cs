/*
 * Loads one library file of authored encounters (scenarios, name pools, hunts and heists) and
 * checks it, collecting readable error strings rather than throwing. Validate walks each scenario
 * field by field, and its local Err closures prefix every message with the scenario id, and the
 * step and choice where one applies. Outcomes and effects go through the Requirement, Outcome and
 * Effects helpers, and Effects recurses into nested effects while adding payouts to one running
 * total per outcome. Hunts and heists are then checked by ValidateHunts and ValidateHeists, which
 * append to the same list. Last come the checks across scenarios: chain lengths and steps, which
 * scenarios schedule which chain steps, story-site scenes, and the required "any" name pool.
 */
using System.Text.Json.Serialization;

namespace So.Sim.Encounters;

/// <summary>One file of the authored encounter library: scenarios, name pools, hunts and heists.</summary>
public sealed partial class EncounterFile
{
    /// <summary>
    /// Each collection defaults to empty, so a file that omits a key still loads and validates
    /// without nulls; an omitted "names" key then fails the final check for the "any" pool.
    /// </summary>
    [JsonPropertyName("scenarios")] public Scenario[] Scenarios { get; set; } = [];
    /// <summary>The name pools generated characters draw from (an "any" pool is required).</summary>
    [JsonPropertyName("names")] public Dictionary<string, string[]> Names { get; set; } = new();
    /// <summary>The hunts.</summary>
    [JsonPropertyName("hunts")] public So.Sim.Secrets.HuntDef[] Hunts { get; set; } = [];
    /// <summary>The heists.</summary>
    [JsonPropertyName("heists")] public So.Sim.Heists.HeistDef[] Heists { get; set; } = [];
}

/// <summary>
/// Checks the authored encounter library: its scenarios, hunts and heists, against the ceilings
/// and the vocabulary.
/// </summary>
public static partial class EncounterValidator
{
    /// <summary>
    /// The payout multiplier ceiling: an outcome's credits, in NPH minutes, may not exceed this K
    /// times the scenario's Minutes. For example, Minutes 20 allows at most 30 paid minutes per
    /// outcome, and less if the scenario's own PayoutK is lower. Job, rider and bounty K values
    /// share the same ceiling.
    /// </summary>
    public const double MaxPayoutK = 1.5;
    /// <summary>
    /// The character ceilings for hook, step and outcome text are measured with Room, so voice
    /// references count at their longest line; labels and speakers are measured by plain Length.
    /// </summary>
    public const int HookChars = 300;
    public const int StepChars = 420;
    public const int LabelChars = 48;
    public const int OutcomeChars = 420;
    public const int SpeakerChars = 48;

    /// <summary>A mild scenario's ceilings: the credits (NPH minutes) and the standing it may cost.</summary>
    public const double MildLossMinutes = 30;
    /// <summary>
    /// Used as a negative bound: a mild scenario's standing effect with fewer than -40 points, such
    /// as -41, is reported.
    /// </summary>
    public const double MildStandingLoss = 40;
    /// <summary>A canned bark: one short line, no variables.</summary>
    public const int SayChars = 160;

    /// <summary>The story tags that keep an unscheduled chain step from being reported.</summary>
    public const string LossTag = "loss", FlashbackTag = "flashback", SetPieceTag = "setpiece", CrewTakenTag = "crew_taken";

    /// <summary>
    /// Matches a brace-wrapped name of lower-case letters, underscores and dots, such as
    /// {voice.greeting}, and captures the name without the braces. Room uses it to widen voice
    /// references, and Text uses it to check every variable against the vocabulary.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\{([a-z_.]+)\\}")]
    private static partial System.Text.RegularExpressions.Regex VariableRx();

    /// <summary>
    /// A text's room in characters: the text, with each {voice.*} reference counted as that
    /// voice's longest line.
    /// </summary>
    public static int Room(string text) => text.Length
        + VariableRx().Matches(text).Where(m => m.Groups[1].Value.StartsWith("voice.", StringComparison.Ordinal))
            .Sum(m => VoicePacks.Longest(m.Groups[1].Value[6..]) - m.Length);

    /// <summary>
    /// Returns every problem found in the file, in the order found; an empty list means the file
    /// passed. Scenario checks come first, then hunts, heists and the rules across scenarios.
    /// Nothing stops at the first error, so one faulty field can produce several messages.
    /// </summary>
    public static IReadOnlyList<string> Validate(EncounterFile file,
                                                 So.Sim.Skills.SkillCatalog? skills = null,
                                                 So.Sim.Economy.EconomyCatalog? economy = null)
    {
        // Without explicit catalogues, skill and good names are checked against the default ones.
        skills ??= So.Sim.Skills.SkillCatalog.Default;
        economy ??= So.Sim.Economy.EconomyCatalog.Default;
        var errors = new List<string>();
        // Ordinal comparison, so scenario ids differing only in case count as distinct.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in file.Scenarios)
        {
            // Falls back to "?" when the id is empty, so the message still shows which entry it
            // came from.
            void Err(string m) => errors.Add($"{(s.Id.Length > 0 ? s.Id : "?")}: {m}");
            // Two accepted shapes. "trade.lost_cargo" passes the first as group.slug.
            // "gen.who.problem.twist" passes the second. An id with uppercase letters, spaces or
            // an extra dot outside the gen form fails both.
            if (!System.Text.RegularExpressions.Regex.IsMatch(s.Id, "^[a-z]+\\.[a-z0-9_]+$")
                && !System.Text.RegularExpressions.Regex.IsMatch(s.Id, "^gen\\.[a-z0-9_]+\\.[a-z0-9_]+\\.[a-z0-9_]+$"))
                Err("id must be group.slug (gen.who.problem.twist when generated)");
            // HashSet.Add returns false for an id seen before, so each repeat after the first is
            // reported, empty ids included.
            if (!ids.Add(s.Id)) Err("duplicate id");
            if (s.Title.Length == 0) Err("no title");
            if (!EncounterVocabulary.Rarities.Contains(s.Rarity)) Err($"rarity '{s.Rarity}'");
            if (!EncounterVocabulary.Tones.Contains(s.Tone)) Err($"tone '{s.Tone}'");
            if (s.Triggers.Length == 0) Err("no triggers");
            foreach (var t in s.Triggers) if (!EncounterVocabulary.Triggers.Contains(t)) Err($"trigger '{t}'");
            if (s.Regions.Length == 0) Err("no regions");
            foreach (var r in s.Regions) if (!EncounterVocabulary.Regions.Contains(r)) Err($"region '{r}'");
            // Only a scenario marked Mild may list the protected region.
            if (s.Regions.Contains("protected") && !s.Mild)
                Err("only mild scenarios run in the protected core");
            if (!EncounterVocabulary.Casts.Contains(s.Cast)) Err($"cast '{s.Cast}'");
            foreach (var c in s.Casts) if (!EncounterVocabulary.Casts.Contains(c)) Err($"cast '{c}'");
            // The casts that decide "a people" are the Casts list when it has entries, and
            // otherwise the single Cast.
            var firstCasts = s.Casts.Length > 0 ? s.Casts : new[] { s.Cast };
            // A scenario counts as meeting a people when any of those casts is "people" or a voice
            // that VoicePacks.Worn accepts; first meetings, alien lines and language effects all
            // depend on this.
            var aPeople = firstCasts.Any(c => c == "people" || VoicePacks.Worn(c));
            if (s.FirstMeeting && !aPeople) Err("a first meeting is with a people (cast 'people' or a worn voice)");
            // An alien line on the hook must be a known alien line and needs a people's cast.
            if (s.Hook.Alien.Length > 0)
            {
                if (!EncounterVocabulary.AlienLines.Contains(s.Hook.Alien)) Err($"hook alien line '{s.Hook.Alien}'");
                if (!aPeople) Err("an alien line needs a people's cast");
                // When the alien line is "truth", the scenario must have truths, and each truth's
                // fact must itself be an alien line other than "truth". One truth that fails this
                // is enough for the error.
                if (s.Hook.Alien == "truth" && (s.Truth.Length == 0
                        || s.Truth.Any(t => t.Fact == "truth" || !EncounterVocabulary.AlienLines.Contains(t.Fact))))
                    Err("an alien line that says the truth needs truths that are alien lines (plea, warning...)");
            }
            // Written as !(Weight > 0) so that NaN is rejected along with zero and negatives.
            foreach (var t in s.Truth)
                if (t.Fact.Length == 0 || !(t.Weight > 0)) Err("a truth names its fact and a positive weight");
            // AllEffects also reaches nested effects and rider arrival beats, so a language effect
            // hidden there still needs a people's cast.
            if (AllEffects(s).Any(e => e.Kind == "language") && !aPeople)
                Err("a contact exchange (language) needs a people's cast");
            if (!EncounterVocabulary.Wheres.Contains(s.Where)) Err($"where '{s.Where}'");
            // Each weight key is checked in two ways: its value must be positive (NaN fails), and
            // its name must be one WeightKey accepts.
            foreach (var (key, w) in s.Weights)
            {
                if (!(w > 0)) Err($"weight '{key}' must be positive");
                if (!WeightKey(key, economy)) Err($"weight key '{key}'");
            }
            if (!(s.Minutes > 0)) Err("minutes must be positive");
            // The 1e-9 allowance keeps a PayoutK that rounds to just above 1.5 in floating point
            // from being reported.
            if (s.PayoutK > MaxPayoutK + 1e-9) Err($"payout K {s.PayoutK} above {MaxPayoutK}");
            if (!EncounterVocabulary.Hooks.Contains(s.Hook.Kind)) Err($"hook kind '{s.Hook.Kind}'");
            // Empty hook text fails, and so does text whose Room exceeds 300, where a voice
            // reference counts as that voice's longest line rather than its literal length.
            if (s.Hook.Text.Length == 0 || Room(s.Hook.Text) > HookChars) Err($"hook text must be 1-{HookChars} characters");
            if (s.Hook.Speaker.Length > SpeakerChars) Err("speaker too long");
            // Both the hook text and the speaker are checked for unknown variables and double
            // spaces.
            Text(s.Hook.Text, Err);
            Text(s.Hook.Speaker, Err);
            // A scenario tagged "mystery" must carry a Solution.
            if (s.Tags.Contains("mystery") && s.Solution is null)
                Err("a mystery needs a solution (CE1 answer 6)");
            // A solution needs at least one requirement; each is checked like any other, may not
            // depend on a run's facts, and must point at a choice id that exists in some step.
            if (s.Solution is { } sol)
            {
                if (sol.Needs.Length == 0) Err("a solution names what must be true before its choice appears");
                foreach (var r in sol.Needs)
                    Requirement(r, skills, economy, Err);
                if (sol.Needs.Any(r => r.Fact is not null))
                    Err("a solution's needs are kept between visits (flags, skills), not a run's facts");
                // The search covers the choices of every step, so the solving choice may sit in
                // any step.
                if (!s.Steps.SelectMany(st => st.Choices).Any(c => c.Id == sol.Choice))
                    Err($"solution choice '{sol.Choice}' is not a choice of the scenario");
            }
            if (s.Chain is { } chain)
            {
                // Needs a non-empty chain id, a length of at least 1 and a step within 1..Of. For
                // example, Of 3 with Step 4 is reported, and so is Step 0.
                if (chain.Id.Length == 0 || chain.Of < 1
                    || chain.Step < 1 || chain.Step > chain.Of) Err($"a chain names its id, its step (1..of) and its length");
            }
            // Conditions are checked with the same rules as choice requirements, but may not name
            // a fact, since facts exist only inside a run.
            foreach (var c in s.Conditions)
                Requirement(c, skills, economy, Err);
            if (s.Conditions.Any(c => c.Fact is not null))
                Err("a fact is only known inside a run (choice requirements, not conditions)");
            // A single Port value must be in the vocabulary, while each entry in Places is checked
            // with IsPlace.
            if (!EncounterVocabulary.Ports.Contains(s.Port)) Err($"port '{s.Port}'");
            foreach (var p in s.Places) if (!EncounterVocabulary.IsPlace(p)) Err($"place '{p}'");
            // The phenomenon rule applies only when Places is non-empty: an in_phenomenon scenario
            // with no places passes, but one with places needs at least one entry starting "in:"
            // or "phenomenon:".
            if (s.Triggers.Contains("in_phenomenon") && s.Places.Length > 0
                && !s.Places.Any(p => p.StartsWith("in:", StringComparison.Ordinal)
                    || p.StartsWith("phenomenon:", StringComparison.Ordinal)))
                Err("an in_phenomenon scenario names the phenomena whose zones it happens in (in:...)");
            // The thing in space: its kind, state and role come from the vocabulary, and any hull
            // it names must be a catalogue model.
            if (s.Object is { } obj)
            {
                if (!EncounterVocabulary.ObjectKinds.Contains(obj.Kind)) Err($"object kind '{obj.Kind}'");
                if (!EncounterVocabulary.ObjectStates.Contains(obj.State)) Err($"object state '{obj.State}'");
                if (!EncounterVocabulary.ObjectRoles.Contains(obj.Role)) Err($"object role '{obj.Role}'");
                // An empty hull skips the catalogue lookup; only a hulk must name one.
                if (obj.Hull.Length > 0 && So.Sim.Fitting.HullCatalog.ForModel(obj.Hull) is null)
                    Err($"object hull '{obj.Hull}' is not a catalogue ship");
                if (obj.Kind == "hulk" && obj.Hull.Length == 0) Err("a hulk names its hull");
                // A yacht is allowed only in a public scenario whose places include "celebrity".
                if (obj.Kind == "yacht"
                    && (!s.Public || !s.Places.Contains("celebrity")))
                    Err("the celebrity yacht is a public flare's thing in space, where the yacht is (places: celebrity)");
                // "pirate" is accepted as a faction here in addition to whatever Faction accepts.
                if (obj.Faction != "pirate" && !Faction(obj.Faction)) Err($"object faction '{obj.Faction}'");
                // Bounds are inclusive: 500 and 8000 pass, 499 and 8001 fail.
                if (obj.Distance is < 500 or > 8_000) Err("object distance must be 500-8000 m");
                if (obj.Name.Length > 48) Err("object name too long");
                Text(obj.Name, Err);
                // A scenario with an object may not also trigger at the dock.
                if (s.Triggers.Contains("dock")) Err("a scenario with a thing in space cannot surface at the dock");
            }
            // The facts the scenario's choices reveal, and its truths.
            var facts = s.Steps.SelectMany(st => st.Choices).SelectMany(c => c.AllOutcomes).SelectMany(o => o.Effects)
                .Where(e => e.Kind == "reveal" && (e.Fact ?? "").Length > 0).Select(e => e.Fact!)
                .Concat(s.Truth.Select(t => t.Fact))
                .ToHashSet(StringComparer.Ordinal);
            // A scenario with no steps gets one error, and all the step, choice and catalogue
            // checks in the else branch are skipped for it.
            if (s.Steps.Length == 0) Err("no steps");
            else
            {
                // Step ids must be unique within the scenario because goto targets are matched
                // against them.
                var stepIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var step in s.Steps)
                {
                    // Both a repeated id and an empty id are reported with the same message.
                    if (!stepIds.Add(step.Id) || step.Id.Length == 0) Err($"step id '{step.Id}'");
                    if (step.Text.Length == 0 || Room(step.Text) > StepChars) Err($"step {step.Id}: text must be 1-{StepChars} characters");
                    Text(step.Text, Err);
                    // Any choice with a Requires counts as a prepared choice and raises the
                    // allowed number of choices from 4 to 5.
                    var logged = step.Choices.Any(x => x.Requires is not null);
                    // The hunt and heist "notes" scenarios are exempt because their choices are
                    // word lists: ValidateHunts and ValidateHeists look words up as choice ids in
                    // their step "notes", so these steps may hold any number of choices.
                    if (step.Choices.Length < 2 || step.Choices.Length > (logged ? 5 : 4))
                        if (s.Hunt != "notes" && s.Heist != "notes")
                            Err($"step {step.Id}: two to four choices (five when one is a prepared choice)");
                    // Choice ids are unique per step only; the same id may appear in different
                    // steps.
                    var choiceIds = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var c in step.Choices)
                    {
                        // Adds the step and choice ids inside the scenario prefix, giving messages
                        // such as "id: step/choice: text".
                        void ErrC(string m) => Err($"{step.Id}/{c.Id}: {m}");
                        // "leave" is refused as a choice id, and so is an empty or repeated id.
                        if (c.Id.Length == 0 || c.Id == "leave" || !choiceIds.Add(c.Id)) ErrC("choice id");
                        if (c.Label.Length == 0 || c.Label.Length > LabelChars) ErrC($"label must be 1-{LabelChars} characters");
                        if (c.Action is { } a && !EncounterVocabulary.Actions.Contains(a)) ErrC($"action '{a}'");
                        // A prepared choice's requirement is checked like a condition; in
                        // addition, any fact it needs must be one the scenario can reveal, through
                        // a reveal effect in some outcome or through a truth.
                        if (c.Requires is { } need)
                        {
                            Requirement(need, skills, economy, ErrC);
                            if (need.Fact is { } rf && !facts.Contains(rf))
                                ErrC($"requires fact '{rf}' that nothing in the scenario reveals");
                        }
                        // A verb on a thing in space needs the scenario's object, or an accomplice a spawn sends
                        if (EncounterRunner.NeedsObject(c) && s.Object is null
                            && !AllEffects(s).Any(e => e is not null
                                && e.Kind == "spawn" && e.Role == "accomplice"))
                            ErrC($"'{c.Action}' needs a thing in space (an object, or an accomplice sent earlier)");
                        // The upper bound comes from MaxSeconds for the choice's action, so the
                        // same Seconds may pass for one verb and fail for another.
                        if (c.Seconds < 0 || c.Seconds > EncounterVocabulary.MaxSeconds(c.Action))
                            ErrC($"seconds must be 0-{EncounterVocabulary.MaxSeconds(c.Action)}");
                        // Tow and salvage both need the scenario's own object to be a hulk or pod;
                        // any other kind, or no object, is reported.
                        if (c.Action is "tow" && s.Object is not { Kind: "hulk" or "pod" })
                            ErrC("tow needs a derelict (a hulk or pod) to tow");
                        if (c.Action is "salvage" && s.Object is not { Kind: "hulk" or "pod" })
                            ErrC("salvage needs a wreck (a hulk or pod) to recover the part from");
                        // A negative After or Within is reported before the timed-verb rules
                        // below.
                        if (c.After is < 0 || c.Within is < 0) ErrC("a timed verb's window is positive");
                        // A positive Within makes the choice timed: it must be a presence verb,
                        // must roll no check, must have both outcomes and fail outcomes, and its
                        // window must open before it closes.
                        if (c.Within > 0)
                        {
                            if (!EncounterVocabulary.IsPresence(c.Action)) ErrC("only a presence verb is timed");
                            if (c.Check is not null) ErrC("a timed verb rolls no check: its own outcomes when held in time, its fail outcomes when missed");
                            if (c.Outcomes.Length == 0 || c.Fail.Length == 0) ErrC("a timed verb needs outcomes and fail outcomes (missed)");
                            // After must be strictly less than Within; After 10 with Within 10 is
                            // reported.
                            if (c.After >= c.Within) ErrC("a timed verb's window opens before it closes");
                        }
                        // Seconds above zero are only allowed on presence verbs, timed or not.
                        if (c.Seconds > 0 && !EncounterVocabulary.IsPresence(c.Action)) ErrC("seconds only time a presence verb");
                        // Escort needs an encounter ship, and every outcome except one with result
                        // "bad" must carry a direct job effect of kind escort; nested effects are
                        // not searched.
                        if (c.Action is "escort")
                        {
                            if (s.Object is not { Kind: "ship" }) ErrC("escort needs an encounter ship");
                            if (c.AllOutcomes.Any(o => o.Result != "bad" && !o.Effects.Any(e => e.Kind == "job" && e.Job == "escort")))
                                ErrC("every escort outcome but a Bad one (B9: his navy was waiting) hands off an Escort job");
                        }
                        // A fight outcome without a direct spawn effect is reported, whatever its
                        // result.
                        if (c.Action is "fight"
                            && c.AllOutcomes.Any(o => !o.Effects.Any(e => e.Kind == "spawn")))
                            ErrC("every fight outcome sends ships (spawn)");
                        // A crew hook sends a crew member of a role into a risk band.
                        if (c.Crew is { } hook)
                        {
                            // A crew hook's role must be a known crew role and its risk one of the
                            // CrewRules bands; a mild scenario may not use the "grave" band.
                            if (!So.Sim.Crew.CrewRoles.Is(hook.Role)) ErrC($"crew role '{hook.Role}'");
                            if (Array.IndexOf(So.Sim.Crew.CrewRules.Bands, hook.Risk) < 0) ErrC($"crew risk '{hook.Risk}' (safe, hurt, deadly, grave)");
                            if (hook.Risk == "grave" && s.Mild) ErrC("a mild scenario's crew band is at most deadly");
                        }
                        // A crew-prepared choice sends the crew member of the role it requires.
                        if (c.Requires?.CrewRole is { } needs
                            && (!So.Sim.Crew.CrewRoles.Is(needs) || c.Crew?.Role != needs))
                            ErrC("a crew-prepared choice (requires crewRole) sends that crew member: give it a crew hook of the role");
                        // A check names one or two known skills and a base of 10 to 90 inclusive,
                        // and needs both success and fail lists; without a check, success outcomes
                        // are refused, and so are fail outcomes unless the choice is timed.
                        if (c.Check is { } check)
                        {
                            if (skills.Find(check.Skill) is null) ErrC($"check skill '{check.Skill}'");
                            if (check.Also is { } also && skills.Find(also) is null) ErrC($"check skill '{also}'");
                            if (check.Base is < 10 or > 90) ErrC("check base must be 10-90");
                            if (c.Success.Length == 0 || c.Fail.Length == 0) ErrC("a check needs success and fail outcomes");
                        }
                        else if (c.Success.Length > 0 || (c.Fail.Length > 0 && !(c.Within > 0))) ErrC("success and fail outcomes need a check");
                        // AllOutcomes on a choice is used both for this emptiness test and for the
                        // per-outcome checks below.
                        if (!c.AllOutcomes.Any()) ErrC("no outcomes");
                        // The mild ceilings apply only when the scenario is mild, the choice
                        // carries no Consequence label and its requirement is not marked Core
                        // false. A labelled consequence is what lets a mild scenario cost damage
                        // or Wanted by the pilot's own choice.
                        foreach (var o in c.AllOutcomes)
                            Outcome(s, o, skills, economy, ErrC, s.Mild && c.Consequence is null && c.Requires is not { Core: false }, s.Steps.Select(x => x.Id));
                        // Checks the plain, success and fail lists separately: a list in which
                        // every outcome has a 'when' must still cover every case, through a pair
                        // Complementary accepts.
                        foreach (var list in new[] { c.Outcomes, c.Success, c.Fail })
                            if (list.Length > 0 && list.All(o => o.When is not null) && !Complementary(list))
                                ErrC("an outcome list needs one outcome without a 'when' (or a flag and its notFlag, or core true and false, between them)");
                        // A consequence label may be at most 96 characters and is checked for
                        // variables and double spaces.
                        if (c.Consequence is { Length: > 96 }) ErrC("consequence too long");
                        if (c.Consequence is { } con) Text(con, ErrC);
                    }
                }
                // The leave outcome is checked like any other, under the scenario's own Mild flag,
                // with messages prefixed "leave:".
                if (s.Leave is { } leave) Outcome(s, leave, skills, economy, m => Err($"leave: {m}"), s.Mild, s.Steps.Select(x => x.Id));
                // A scenario the catalogue would never offer is an error while it is written
                var probe = new EncounterFile { Scenarios = [s], Names = file.Names };
                // Builds a catalogue over a one-scenario file that shares this file's name pools
                // and has every capability, then asks whether the scenario is offered at all.
                var probeCat = new EncounterCatalog(probe, EncounterCapabilities.All);
                // A public scenario is counted among live flares and live scheduled entries, and
                // any other among Live; a count of zero means it could never be offered.
                var reachable = s.Public ? probeCat.LiveFlares.Count + probeCat.LiveScheduled.Count : probeCat.Live.Count;
                // The message differs for quiet scenarios, which are held to a choice to make and
                // no bad outcome, instead of at least one good and one bad outcome.
                if (reachable == 0) Err(s.Quiet ? "a quiet scenario needs a choice to make and no bad outcome" : "needs at least one good and one bad outcome");
                // Applies to any scenario with a hull effect in an outcome, whether direct or
                // nested, including rider arrival beats.
                if (HasHull(s))
                {
                    // The hull gift is allowed only on the last step of a worthy chain (Step equal
                    // to Of), and no outcome that grants it may go to another step.
                    if (s.Chain is not { Worthy: true, Step: var rareStep, Of: var rareOf } || rareStep != rareOf
                        || HullOutcomes(s).Any(o => (o.Goto ?? "").Length > 0))
                        Err("a rare hull only at the end of a worthy chain");
                }
                // A public scenario's thing in space is a hulk, a pod or the celebrity yacht
                if (s.Public && s.Object is { Kind: "ship" })
                    Err("a flare's thing in space is a hulk, a pod or the celebrity yacht (shared by everyone in the system)");
                // Only the values listed in Schedules are accepted: none, or "signal".
                if (!Schedules.Contains(s.Schedule)) Err($"schedule '{s.Schedule}'");
                // Any non-empty schedule requires the scenario to be public.
                if (s.Schedule.Length > 0 && !s.Public) Err("a scheduled scenario is public (offered to everyone it reaches)");
                // A quiet scenario may have no outcome with result "bad", and no direct later
                // effect whose result is "bad".
                if (s.Quiet && AllOutcomes(s).Any(o => o.Result == "bad"
                    || o.Effects.Any(e => e.Kind == "later" && e.Result == "bad")))
                    Err("a quiet scenario has no bad outcome (§11.15: it takes nothing)");
                // Checks across the scenario's effects, including nested effects and rider
                // arrivals.
                foreach (var e in AllEffects(s))
                {
                    // A record must be "$signal" or an id of 1 to 64 characters that starts with a
                    // lower-case letter or digit, followed by letters, digits, underscores, dots
                    // or hyphens.
                    if (e.Kind == "record" && (e.Record is not "$signal" && (e.Record is null || !System.Text.RegularExpressions.Regex.IsMatch(e.Record, "^[a-z0-9][a-z0-9_.-]{0,63}$"))))
                        Err("record names its public record ($signal or an id)");
                    // "$signal" is reserved for scenarios on the signal schedule.
                    if (e.Kind == "record" && e.Record == "$signal" && s.Schedule != "signal")
                        Err("$signal is only the signal schedule's record");
                    // A story effect must name a story line that StoryLines finds and that is
                    // marked Hooked.
                    if (e.Kind == "story" && (e.Story is null || So.Sim.Logistics.StoryLines.Find(e.Story) is not { Hooked: true }))
                        Err($"story '{e.Story}' is not a story line opened from a hook");
                    if (e.Kind == "rival" && !RivalOps.Contains(e.Rival ?? ""))
                        Err($"rival op '{e.Rival}' (race, ran, insult, meet)");
                }
                // A rival's scene must name a rival in Rivals.Known and be a chain step.
                if (s.Rival.Length > 0)
                {
                    if (!Rivals.Known.Contains(s.Rival)) Err($"rival '{s.Rival}' is not a rival the rules know");
                    if (s.Chain is null) Err("a rival's scene is a chain step her rules schedule (never the director)");
                }
                // Rival effects are allowed only in a rival's own scene, or when the hook names
                // one particular character key.
                if (AllEffects(s).Any(e => e.Kind == "rival") && s.Rival.Length == 0
                    && s.Hook.Character != "kestrel_vane")
                    Err("a rival effect belongs in a rival's scene or her meeting");
                // A character key is 2 to 40 characters: a lower-case letter, then lower-case
                // letters, digits or underscores.
                if (s.Hook.Character.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(s.Hook.Character, "^[a-z][a-z0-9_]{1,39}$"))
                    Err($"character '{s.Hook.Character}' (a lower-case key)");
                // A spoken bark needs a character to say it, is at most 160 characters, and may
                // contain no '{' or '|', so variables and alternatives are both excluded.
                if (s.Hook.Say.Length > 0)
                {
                    if (s.Hook.Character.Length == 0) Err("a spoken bark needs the character who says it");
                    if (s.Hook.Say.Length > SayChars || s.Hook.Say.Contains('{') || s.Hook.Say.Contains('|'))
                        Err($"a spoken bark is 1-{SayChars} characters with no text variables");
                }
                // The hunt names "notes" and "hunger" are accepted without a library entry; every
                // other hunt name must match a hunt's id, and the scene must be a chain step.
                if (s.Hunt.Length > 0)
                {
                    if (s.Hunt != "notes" && s.Hunt != "hunger" && !file.Hunts.Any(h => h.Id == s.Hunt))
                        Err($"hunt '{s.Hunt}' is not a hunt in the library");
                    if (s.Chain is null) Err("a hunt's scene is a chain step the hunt schedules (never the director)");
                }
                // A hunt effect must name a hunt in this file whose Start is "effect"; a missing
                // or differently started hunt gets the same message.
                foreach (var e in AllEffects(s).Where(e => e.Kind == "hunt"))
                {
                    var hunt = file.Hunts.FirstOrDefault(h => h.Id == e.Hunt);
                    if (hunt is null || hunt.Start != "effect")
                        Err($"hunt effect '{e.Hunt}' is not a hunt that starts from an encounter");
                }
            }
        }
        // The hunt and heist checks run after every scenario has been checked, and add to the same
        // list.
        ValidateHunts(file, errors);
        ValidateHeists(file, skills, economy, errors);
        // Groups the scenarios that carry a non-empty chain id, so the steps of each chain can be
        // checked together.
        foreach (var chain in file.Scenarios.Where(x => x.Chain?.Id is { Length: > 0 }).GroupBy(x => x.Chain!.Id!))
        {
            // The length is taken from the first member, so when steps disagree the step-count
            // loop below uses that first value.
            var of = chain.First().Chain!.Of;
            if (chain.Any(x => x.Chain!.Of != of)) errors.Add($"chain {chain.Key}: its steps disagree on its length");
            // Each step from 1 to Of must occur exactly once. For example, Of 3 with steps 1, 2, 2
            // reports step 2 (twice) and step 3 (missing).
            for (var step = 1; step <= of; step++)
                if (chain.Count(x => x.Chain!.Step == step) != 1)
                    errors.Add($"chain {chain.Key}: step {step} must exist exactly once");
            // Worthiness is all or none across a chain's steps.
            var net = chain.Any(x => x.Chain!.Worthy);
            if (net && chain.Any(x => !x.Chain!.Worthy)) errors.Add($"chain {chain.Key}: every step says worthy, or none");
            // A worthy chain shorter than 4 steps needs at least one step marked Dangerous whose
            // regions include middle, deep or graveyard. A 3-step worthy chain with no such step
            // is reported, and a 4-step one passes without it.
            if (net && of < 4
                && !chain.Any(x => x.Chain!.Dangerous && x.Regions.Any(r => r is "middle" or "deep" or "graveyard")))
                errors.Add($"chain {chain.Key}: a worthy chain is at least 4 steps, or has a marked-dangerous step in the middle or deep frontier");
        }
        // Every later step is scheduled by some other scenario's chain: a step nothing reaches
        // is unreachable, which is a content error the validator names
        var scheduled = new HashSet<string>(StringComparer.Ordinal);
        // Collects every scenario that some chain effect names, and checks that each target is a
        // chain step.
        foreach (var s in file.Scenarios)
            foreach (var e in AllEffects(s).Where(e => e.Kind == "chain"))
            {
                // A chain effect with no scenario adds an empty string, which matches no scenario
                // id.
                scheduled.Add(e.Scenario ?? "");
                var to = file.Scenarios.FirstOrDefault(x => x.Id == e.Scenario);
                if (to is null || to.Chain is null)
                    errors.Add($"{s.Id}: chain to '{e.Scenario}', which is not a step of a chain");
                else if (s.Chain is { } from && from.Id != to.Chain.Id && from.Step != from.Of)
                    errors.Add($"{s.Id}: chain to '{e.Scenario}' leaves its own chain before its end");
            }
        // Every chain step, whatever its step number, must be named by some chain effect unless it
        // belongs to a rival, hunt or heist, is a story site's scene, or carries one of the four
        // exempting tags.
        foreach (var s in file.Scenarios.Where(x => x.Chain is not null && x.Rival.Length == 0 && x.Hunt.Length == 0
            && x.Heist.Length == 0 && !SiteScene(x)
            && !x.Tags.Contains(LossTag) && !x.Tags.Contains(CrewTakenTag)
            && !x.Tags.Contains(FlashbackTag) && !x.Tags.Contains(SetPieceTag)
            && !scheduled.Contains(x.Id)))
            errors.Add($"{s.Id}: a chain step nothing schedules (no chain effect names it)");
        // A first chain step that lists a "dead:" place must be the scene that site names, as
        // SiteScene checks.
        foreach (var s in file.Scenarios.Where(x => x.Places.Any(p => p.StartsWith("dead:", StringComparison.Ordinal))
            && x.Chain is { Step: 1 } && !SiteScene(x)))
            errors.Add($"{s.Id}: a scene at a story site must be the one its site names (dead_before.json scene)");
        // Each story site's scene must include the near_body trigger.
        foreach (var s in file.Scenarios.Where(SiteScene))
            if (!s.Triggers.Contains("near_body"))
                errors.Add($"{s.Id}: a story site's scene comes as the pilot comes near it (trigger near_body)");
        // Generated characters need the "any" name pool, so its absence is reported once for the
        // whole file.
        if (!file.Names.ContainsKey("any")) errors.Add("names: an 'any' pool is required");
        return errors;
    }

    /// <summary>
    /// Hunts: each hunt's shape, and the words it needs in hunt.notes.
    /// </summary>
    private static void ValidateHunts(EncounterFile file, List<string> errors)
    {
        // hunt.notes holds the hunts' words as choice ids; it is only required when the file has
        // hunts.
        Scenario? notes = file.Scenarios.FirstOrDefault(x => x.Id == "hunt.notes");
        if (file.Hunts.Length != 0 && notes is null)
            errors.Add("hunts: the words scenario hunt.notes is missing");
        // True only when hunt.notes exists, has a step "notes", and a choice in that step has
        // exactly the word as its id; a missing scenario or step gives false.
        bool Has(string word) => notes?.Step("notes")?.Choices.Any(c => c.Id == word) == true;
        // Hunt ids must be unique within the file, compared ordinally.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var h in file.Hunts)
        {
            void Err(string m) => errors.Add($"hunt {(h.Id.Length > 0 ? h.Id : "?")}: {m}");
            // A hunt id is 2 to 40 characters: a lower-case letter, then lower-case letters,
            // digits or underscores.
            if (!System.Text.RegularExpressions.Regex.IsMatch(h.Id, "^[a-z][a-z0-9_]{1,39}$")) Err("id (a lower-case key)");
            if (!ids.Add(h.Id)) Err("duplicate id");
            if (h.Title.Length == 0) Err("no title");
            if (!So.Sim.Secrets.Hunts.Tiers.Contains(h.Tier)) Err($"tier '{h.Tier}'");
            if (!So.Sim.Secrets.Hunts.Starts.Contains(h.Start)) Err($"start '{h.Start}'");
            if (!So.Sim.Secrets.Hunts.Anchors.Contains(h.Anchor)) Err($"anchor '{h.Anchor}'");
            if (!So.Sim.Secrets.Hunts.NeedsWords.Contains(h.Needs)) Err($"needs '{h.Needs}'");
            // Legs 1 to 12 inclusive; the jump range needs 0 <= Min <= Max, so Min 3 with Max 2 is
            // reported.
            if (h.Legs is < 1 or > 12) Err("legs 1-12");
            if (h.Min < 0 || h.Max < h.Min) Err("jumps: 0 <= min <= max");
            // Both the site kinds a cache can sit at and the kinds a search start comes from must
            // be searchable remains kinds.
            foreach (var k in h.Sites.Concat(h.From))
                if (!So.Sim.Secrets.Hunts.CacheKinds.Contains(k)) Err($"site kind '{k}' (a searchable remains kind)");
            // A search start must be per pilot (tier "player"), must name the kinds it comes from
            // with a chance in (0, 1], and may not be anchored to the galaxy.
            if (h.Start == "search")
            {
                if (h.Tier != "player") Err("a search start is per pilot (the seed includes the account)");
                if (h.From.Length == 0 || h.Chance <= 0 || h.Chance > 1) Err("a search start names its kinds and a chance in (0, 1]");
                if (h.Anchor == "galaxy") Err("a per-pilot cache sits within jumps of where it was found");
            }
            // A rumour reaches everyone, so a rumour start may not be per pilot.
            if (h.Start == "rumour" && h.Tier == "player")
                Err("a rumour is per chapter or a myth (everyone hears it)");
            // Anchor "start" is reserved for search starts.
            if (h.Anchor == "start" && h.Start != "search")
                Err("anchor 'start' is the site a search found it at");
            // Each good must be a prize good from the hunts' list, with 0 < Min <= Max tonnes.
            foreach (var g in h.Goods)
            {
                if (!So.Sim.Secrets.Hunts.PrizeGoods.Contains(g.Good)) Err($"good '{g.Good}' is not an M2-M4 prize good (rule 3: never new M5 or M6 stock)");
                if (g.Min <= 0 || g.Max < g.Min) Err($"good '{g.Good}': 0 < min <= max");
            }
            // && binds tighter than ||, so this reports negative picks, or more picks than goods
            // when goods are listed; with no goods, any non-negative pick count passes.
            if (h.Picks < 0 || h.Goods.Length != 0 && h.Picks > h.Goods.Length) Err("picks: at most the goods listed");
            if (h.Bait < 0 || h.Bait > 1) Err("bait: a share in [0, 1]");
            // A reveal is "any" or a site kind, and any reveal needs a positive range.
            if (h.Reveal.Length > 0 && h.Reveal != "any" && !EncounterVocabulary.SiteKinds.Contains(h.Reveal)) Err($"reveal '{h.Reveal}'");
            if (h.Reveal.Length > 0 && h.Range <= 0) Err("a lead names its range in jumps");
            if (h.Shrine && h.Tier != "chapter")
                Err("a shrine (Cold Cases) keeps a per-chapter hunt's solvers");
            // A title flag has the form enc.title.<key>, with a key of lower-case letters, digits,
            // underscores and dots.
            if (h.Flag.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(h.Flag, "^enc\\.title\\.[a-z0-9_.]+$"))
                Err("a title flag is enc.title.<key>");
            // A myth pays, reveals and keeps nothing, and must target a whole system; any other
            // tier must not target a system.
            if (h.Tier == "myth")
            {
                if (h.Goods.Length != 0 || h.Keepsake || h.Flag.Length > 0
                    || h.Reveal.Length > 0 || h.Shrine || h.Bait > 0 || h.Finale.Length > 0)
                    Err("a myth confirms nothing and pays nothing");
                if (!h.SystemTarget) Err("a myth is a place (a system), never a cache");
            }
            else if (h.SystemTarget)
                Err("a hunt's caches sit at history sites (only a myth is a whole system)");
            // Each word key comes from the Hunts helper for this hunt; rumour words are needed for
            // rumour starts only.
            if (h.Start == "rumour" && !Has(So.Sim.Secrets.Hunts.RumourWord(h)))
                Err($"its rumour's words ({So.Sim.Secrets.Hunts.RumourWord(h)}) are not in hunt.notes");
            // Clue words are needed unless the hunt is a single-leg rumour, and an empty Clue
            // counts as missing words.
            if ((h.Start != "rumour" || h.Legs > 1) && (h.Clue.Length == 0 || !Has(So.Sim.Secrets.Hunts.ClueWord(h))))
                Err($"its clue's words ({So.Sim.Secrets.Hunts.ClueWord(h)}) are not in hunt.notes");
            // Found words are needed for search starts and myths; end words for every tier except
            // myth.
            if ((h.Start == "search" || h.Tier == "myth") && !Has(So.Sim.Secrets.Hunts.FoundWord(h)))
                Err($"its find's words ({So.Sim.Secrets.Hunts.FoundWord(h)}) are not in hunt.notes");
            if (h.Tier != "myth" && !Has(So.Sim.Secrets.Hunts.SolvedWord(h)))
                Err($"its end's words ({So.Sim.Secrets.Hunts.SolvedWord(h)}) are not in hunt.notes");
            // A hunt with bait needs the scenario hunt.hunger_bite to exist, be a chain step and
            // name a hunt.
            if (h.Bait > 0 && file.Scenarios.FirstOrDefault(x => x.Id == "hunt.hunger_bite") is not { Chain: not null, Hunt.Length: > 0 })
                Err("a biting cache needs the bite scene hunt.hunger_bite");
            // When the finale is not a chain step, continue skips the next check, whose First
            // would throw when no scenario has that id.
            if (h.Finale.Length > 0 && file.Scenarios.FirstOrDefault(x => x.Id == h.Finale) is not { Chain: not null })
            {
                Err($"finale '{h.Finale}' is not a chain step");
                continue;
            }
            // The finale scene must name this hunt in its Hunt field.
            if (h.Finale.Length > 0 && file.Scenarios.First(x => x.Id == h.Finale).Hunt != h.Id)
                Err($"finale '{h.Finale}' is not this hunt's scene");
        }
        // Checked once for the file when any hunt exists: these five words are shared by every
        // hunt.
        if (file.Hunts.Length != 0)
            foreach (var word in new[] { "cache", "bitten", "shrine", "hint_inscribe", "no_room" })
                if (!Has(word))
                    errors.Add($"hunts: the words '{word}' are not in hunt.notes");
    }


    /// <summary>
    /// A story site's scene: the first step of a chain that its dead: site names as its scene.
    /// </summary>
    public static bool SiteScene(Scenario s) => s.Chain is { Step: 1 }
        && s.Places.Any(p => p.StartsWith("dead:", StringComparison.Ordinal)
            && So.Sim.History.DeadBefore.Find(p[5..])?.Scene == s.Id);

    /// <summary>
    /// Gathers every outcome of every choice, the leave outcome if present, and the arrival beats
    /// of rider effects found directly on those outcomes. Riders inside nested effects are not
    /// searched.
    /// </summary>
    private static IEnumerable<OutcomeDef> AllOutcomes(Scenario s)
    {
        var outcomes = s.Steps.SelectMany(st => st.Choices).SelectMany(c => c.AllOutcomes).ToList();
        if (s.Leave is { } leave) outcomes.Add(leave);
        // Arrival beats are appended after the scenario's own outcomes, so checks that take this
        // list also cover what happens when riders arrive.
        return outcomes.Concat(outcomes.SelectMany(o => o.Effects).Where(e => e.Kind == "rider").SelectMany(e => e.Arrive));
    }

    /// <summary>
    /// Lists each effect followed by its own nested effects, one level deep, through Prepend;
    /// effects nested inside nested effects are not included.
    /// </summary>
    public static IEnumerable<EffectDef> AllEffects(Scenario s) =>
        AllOutcomes(s).SelectMany(o => o.Effects).SelectMany(e => e.Effects.Prepend(e));

    /// <summary>
    /// The outcomes that grant a hull, directly or in a nested effect; HasHull is true when there
    /// is at least one.
    /// </summary>
    private static IEnumerable<OutcomeDef> HullOutcomes(Scenario s) =>
        AllOutcomes(s).Where(o => o.Effects.SelectMany(e => e.Effects.Prepend(e)).Any(e => e.Kind == "hull"));

    private static bool HasHull(Scenario s) => HullOutcomes(s).Any();

    /// <summary>
    /// Reports each {variable} the vocabulary does not know, once per occurrence, and any run of
    /// two spaces; neither check limits length.
    /// </summary>
    private static void Text(string text, Action<string> err)
    {
        foreach (System.Text.RegularExpressions.Match m in VariableRx().Matches(text))
            if (!EncounterVocabulary.Variables.Contains(m.Groups[1].Value))
                err($"unknown text variable {{{m.Groups[1].Value}}}");
        // Reported once per text, however many double spaces it holds.
        if (text.Contains("  ")) err("double space in text");
    }

    /// <summary>
    /// Decides whether a list in which every outcome has a 'when' still covers every case.
    /// &amp;&amp; binds tighter than ||, so it passes on either a flag pair (one condition setting
    /// a flag and another whose NotFlag is that same flag) or a Core true and Core false pair, each
    /// of which must pass Only for its kind.
    /// </summary>
    private static bool Complementary(OutcomeDef[] list)
    {
        var whens = list.Select(o => o.When!).ToArray();
        return whens.Any(a => Only(a, true, false, false) && whens.Any(b => Only(b, false, true, false) && b.NotFlag == a.Flag))
            || whens.Any(a => a.Core == true && Only(a, false, false, true))
                && whens.Any(b => b.Core == false && Only(b, false, false, true));
    }

    /// <summary>
    /// Readable flags are the encounter's own enc.* flags, plus the origin flags the vocabulary
    /// lists.
    /// </summary>
    private static bool ReadableFlag(string flag) =>
        flag.StartsWith("enc.", StringComparison.Ordinal) || EncounterVocabulary.OriginFlags.Contains(flag);

    /// <summary>
    /// Checks each field a requirement sets against its catalogue or vocabulary; unset (null)
    /// fields are skipped, so an empty requirement passes.
    /// </summary>
    private static void Requirement(Requirement r, So.Sim.Skills.SkillCatalog skills,
        So.Sim.Economy.EconomyCatalog economy, Action<string> err)
    {
        if (r.Skill is { } skill && skills.Find(skill) is null) err($"skill '{skill}'");
        if (r.Also is { } also && skills.Find(also) is null) err($"skill '{also}'");
        // "*" is accepted as any good.
        if (r.Good is { } good && good != "*" && economy.Find(good) is null) err($"good '{good}'");
        // A standing level must parse as a StandingLevel name.
        if (r.Level is { } level && !Enum.TryParse<So.Sim.Social.StandingLevel>(level, out _)) err($"standing level '{level}'");
        if (r.Faction is { } faction && !Faction(faction)) err($"faction '{faction}'");
        if (r.Flag is { } flag && !ReadableFlag(flag))
            err($"flags are named enc.* (an ordinary origin line's ending may be read: {string.Join(", ", EncounterVocabulary.OriginFlags)})");
        if (r.NotFlag is { } notFlag && !ReadableFlag(notFlag))
            err($"flags are named enc.* (an ordinary origin line's ending may be read: {string.Join(", ", EncounterVocabulary.OriginFlags)})");
        // An empty npc key is reported; a null one means no npc requirement.
        if (r.Npc is { Length: 0 }) err("npc requirement needs a key");
        // Each disposition bound, when set, must lie in -3..3 inclusive.
        if (r.Min is < -3.0 or > 3.0 || r.Max is < -3.0 or > 3.0) err("npc disposition is -3 to +3");
        // IndexOf below 1 rejects both unknown bands (-1) and the first band (0), so the lowest
        // band cannot be required.
        if (r.Comprehension is { } band && Array.IndexOf(EncounterVocabulary.Bands, band) < 1) err($"comprehension band '{band}'");
        if (r.Place is { } place && !EncounterVocabulary.IsPlace(place)) err($"place '{place}'");
    }

    /// <summary>
    /// Known weight keys: the fixed names, director strategic keys, regions,
    /// "&lt;faction&gt;_space", "flag:&lt;flag&gt;" and "cargo:&lt;good&gt;". For example,
    /// "pirate_space" checks the faction "pirate", since [..^6] strips the six characters of
    /// "_space".
    /// </summary>
    private static bool WeightKey(string key, So.Sim.Economy.EconomyCatalog economy) => key switch
    {
        "border" or "docked" or "wanted" => true,
        _ when Director.StrategicKeys.Contains(key) || EncounterVocabulary.Regions.Contains(key) => true,
        _ when key.EndsWith("_space", StringComparison.Ordinal) => Faction(key[..^6]),
        _ when key.StartsWith("flag:", StringComparison.Ordinal) => ReadableFlag(key[5..]),
        _ when key.StartsWith("cargo:", StringComparison.Ordinal) => economy.Find(key[6..]) is not null,
        _ => false,
    };

    /// <summary>
    /// "$system" and "$cast" stand for the current system's faction and the scenario's cast;
    /// otherwise a known faction or a cast name passes.
    /// </summary>
    private static bool Faction(string token) => token is "$system" or "$cast"
        || So.Sim.Social.Factions.Find(token) is not null || EncounterVocabulary.Casts.Contains(token);

    /// <summary>
    /// Checks one outcome: its 'when', result, weight, text and goto, then its effects, and finally
    /// the total it pays against the scenario's ceilings.
    /// </summary>
    private static void Outcome(Scenario s, OutcomeDef o, So.Sim.Skills.SkillCatalog skills,
        So.Sim.Economy.EconomyCatalog economy, Action<string> err, bool mild, IEnumerable<string> stepIds)
    {
        if (o.When is { } condition)
        {
            Requirement(condition, skills, economy, err);
            // A 'when' may read a fact only when the scenario's truths define it; facts revealed
            // during the run are refused.
            if (condition.Fact is { } fact && !s.Truth.Any(t => t.Fact == fact))
                err("a 'when' reads the pilot and place, or the run's hidden truth (E4), not facts revealed later");
            // An outcome that applies only when core is false is freed from the mild ceilings,
            // together with its effects.
            if (condition.Core == false) mild = false;
        }
        if (!EncounterVocabulary.Results.Contains(o.Result)) err($"result '{o.Result}'");
        if (!(o.Weight > 0)) err("weight must be positive");
        if (o.Text.Length == 0 || Room(o.Text) > OutcomeChars) err($"outcome text must be 1-{OutcomeChars} characters");
        Text(o.Text, err);
        // A non-empty goto must name a step id of the same scenario.
        if (o.Goto is { Length: > 0 } target && !stepIds.Contains(target)) err($"goto '{target}'");
        // The payout total starts at zero for each outcome, including each rider arrival beat, so
        // totals are never pooled across outcomes.
        var paid = 0.0;
        Effects(s, o.Effects, economy, err, mild, ref paid);
        // Both ceilings apply. For example, PayoutK 1.2 and Minutes 20 give min(1.2, 1.5) × 20 =
        // 24 minutes; an outcome paying 25 is reported.
        if (paid > MaxPayoutK * s.Minutes + 1e-9 || paid > s.PayoutK * s.Minutes + 1e-9)
            err($"pays {paid:0.#} NPH minutes, above K {Math.Min(s.PayoutK, MaxPayoutK)} × E {s.Minutes}");
    }

    /// <summary>
    /// Checks each effect by kind, adding credit minutes to paid; later effects recurse with the
    /// same paid, so their payouts count toward the outcome that schedules them.
    /// </summary>
    private static void Effects(Scenario s, EffectDef[] effects, So.Sim.Economy.EconomyCatalog economy,
        Action<string> err, bool mild, ref double paid)
    {
        foreach (var e in effects)
        {
            // An unknown kind is reported once, and its fields are not checked further.
            if (!EncounterVocabulary.Effects.Contains(e.Kind))
            {
                err($"effect '{e.Kind}'");
                continue;
            }
            switch (e.Kind)
            {
                case "credits":
                    // Repay is checked against the K ceiling; otherwise positive minutes are
                    // required.
                    if (e.Repay > 0)
                    {
                        if (e.Repay > MaxPayoutK) err($"repay at most {MaxPayoutK} × what was taken");
                    }
                    else if (!(e.Minutes > 0)) err("credits need minutes or repay");
                    // Minutes are added in both cases, so a repay credit with minutes set also
                    // counts toward the payout ceiling.
                    paid += e.Minutes;
                    break;
                // Losses are not counted as payouts; the cap, in NPH hours, must be 0 to 3, and a
                // mild scenario may lose at most 30 minutes.
                case "lose_credits":
                    if (!(e.Minutes > 0)) err("lose_credits need minutes");
                    if (e.Cap is < 0 or > 3) err("lose_credits cap is 0-3 NPH hours");
                    if (mild && e.Minutes > MildLossMinutes) err($"a mild scenario loses at most {MildLossMinutes} NPH minutes");
                    break;
                case "cargo":
                case "lose_cargo":
                    // The good must be named: "*" is accepted here but refused for cargo below,
                    // "$stolen" is accepted only for cargo, and any other value must be in the
                    // economy catalogue.
                    if (e.Good is null || e.Good != "*" && !(e.Good == "$stolen" && e.Kind == "cargo") && economy.Find(e.Good) is null)
                        err($"good '{e.Good}'");
                    if (e.Good == "*" && e.Kind == "cargo") err("cargo needs a named good");
                    // Tonnes must be positive for both gaining and losing cargo.
                    if (!(e.T > 0)) err("cargo needs tonnes");
                    break;
                case "fuel":
                    // Only zero jumps are reported, so a negative jump count passes.
                    if (e.Jumps == 0) err("fuel needs jumps");
                    break;
                case "standing":
                    // Points must be non-zero and within ±300; a mild scenario may not lose more
                    // than 40.
                    if (e.Points == 0) err("standing needs points");
                    if (Math.Abs(e.Points) > 300) err("standing at most ±300 (legendary)");
                    if (e.Faction is { } standingFaction && !Faction(standingFaction)) err($"faction '{standingFaction}'");
                    if (mild && e.Points < -MildStandingLoss) err($"a mild scenario costs at most {MildStandingLoss} standing");
                    break;
                case "damage":
                    // The share of damage must be above 0 and at most 0.5; under the mild ceilings
                    // any damage at all is refused.
                    if (e.Share is <= 0 or > 0.5) err("damage share must be in (0, 0.5]");
                    if (mild) err("no damage in a mild scenario except by the pilot's own labelled choice");
                    break;
                case "wanted":
                    // Wanted may name a faction; under the mild ceilings it is refused.
                    if (e.Faction is { } wantedFaction && !Faction(wantedFaction)) err($"faction '{wantedFaction}'");
                    if (mild) err("no Wanted status in a mild scenario except by the pilot's own labelled choice");
                    break;
                case "flag":
                    // A null flag fails too, because the comparison is with true.
                    if (e.Flag?.StartsWith("enc.", StringComparison.Ordinal) != true) err("flags are named enc.*");
                    break;
                case "later":
                    // A later effect needs at least one way of coming due: hours, the next dock, a
                    // jump count, or here.
                    if (!e.NextDock && !(e.Hours > 0) && e.AfterJumps <= 0 && !e.Here)
                        err("later needs hours, nextDock, afterJumps or here");
                    // Its text is 1 to 420 characters and is checked for variables only when that
                    // length test passes.
                    if (e.Text is not { Length: > 0 and <= OutcomeChars } laterText) err("later needs a text");
                    else Text(laterText, err);
                    // A missing result is tested as "none".
                    if (!EncounterVocabulary.Results.Contains(e.Result ?? "none")) err($"later result '{e.Result}'");
                    if (e.Effects.Any(x => x.Kind == "later")) err("a later effect cannot nest another");
                    // Nested later effects are refused, and so are run-only kinds, since the run
                    // has ended by then.
                    if (e.Effects.Any(x => EncounterVocabulary.RunOnly.Contains(x.Kind)))
                        err("a later effect cannot hand off a job, send ships or reveal (the run is over)");
                    Effects(s, e.Effects, economy, err, mild, ref paid);
                    break;
                case "job":
                    // The job kind must be known; tow and escort jobs also need the matching kind
                    // of object.
                    if (!EncounterVocabulary.JobKinds.Contains(e.Job ?? "")) err($"job '{e.Job}'");
                    if (e.Job == "tow" && s.Object is not { Kind: "hulk" or "pod" })
                        err("a Tow job tows the scenario's derelict (a hulk or pod)");
                    if (e.Job == "escort" && s.Object is not { Kind: "ship" })
                        err("an Escort job needs an encounter ship");
                    // Quantity 0 to 40 inclusive, and K at most the payout ceiling.
                    if (e.Qty is < 0 or > 40) err("job quantity must be 0-40");
                    if (e.K < 0 || e.K > MaxPayoutK) err($"job K at most {MaxPayoutK}");
                    break;
                case "spawn":
                    // Accepts the vocabulary's spawn roles and any role that IsFaunaRole accepts.
                    if (!EncounterVocabulary.SpawnRoles.Contains(e.Role ?? "") && !EncounterVocabulary.IsFaunaRole(e.Role))
                        err($"spawn role '{e.Role}'");
                    // An accomplice is refused when the scenario has its own object; spawning the
                    // object needs an encounter ship whose role is not hauler, miner or salvager.
                    if (e.Role == "accomplice" && s.Object is not null)
                        err("an accomplice becomes the run's thing in space: the scenario has none of its own");
                    if (e.Role == "object" && s.Object is not { Kind: "ship" })
                        err("spawn object needs an encounter ship");
                    if (e.Role == "object" && s.Object is { Kind: "ship", Role: "hauler" or "miner" or "salvager" })
                        err("spawn object needs a ship that fights (patrol or pirate role)");
                    // Count may be 0 to 3; under the mild ceilings any spawn is refused.
                    if (e.Count is < 0 or > 3) err("spawn at most 3 ships");
                    if (mild) err("no hostile ships in a mild scenario");
                    break;
                case "reveal":
                    if (e.Fact is not { Length: > 0 }) err("reveal needs a fact");
                    break;
                case "rider":
                    // A missing nature is tested as "honest" and missing pay as "none", so both
                    // may be left out.
                    if (!EncounterVocabulary.Natures.Contains(e.Nature ?? "honest")) err($"rider nature '{e.Nature}'");
                    if (!EncounterVocabulary.RiderPay.Contains(e.Pay ?? "none")) err($"rider pay '{e.Pay}'");
                    if (e.Qty is < 0 or > 12) err("riders 1-12 at a time");
                    if (e.K < 0 || e.K > MaxPayoutK) err($"rider K at most {MaxPayoutK}");
                    // An arrival list that is non-empty must include one beat without a 'when'.
                    if (e.Arrive.Length != 0 && e.Arrive.All(o => o.When is not null))
                        err("a rider's arrival needs one beat without a 'when'");
                    // Each arrival beat is checked as a full outcome, with its own payout total
                    // and messages prefixed "arrive:"; beats may not add riders, jobs or reveals.
                    foreach (var arrival in e.Arrive)
                    {
                        if (arrival.Effects.Any(x => x.Kind is "rider" or "reveal" or "job"))
                            err("an arrival beat takes no rider, job or fact");
                        Outcome(s, arrival, So.Sim.Skills.SkillCatalog.Default, economy, m => err($"arrive: {m}"), mild, s.Steps.Select(x => x.Id));
                    }
                    break;
                case "npc":
                    // An npc effect needs a key, a disposition change within -3..3 and a known
                    // status; its name, when given, is checked as text.
                    if (e.Npc is not { Length: > 0 }) err("npc needs a key");
                    if (e.Disposition is < -3 or > 3) err("npc disposition change is -3 to +3");
                    if (!EncounterVocabulary.NpcStatus.Contains(e.Status ?? "")) err($"npc status '{e.Status}'");
                    if (e.Name is { } npcName) Text(npcName, err);
                    break;
                case "bounty":
                    // A bounty names its NPC by key or by name, keeps K within the ceiling, and is
                    // refused under the mild ceilings.
                    if (e.Npc is not { Length: > 0 } && e.Name is not { Length: > 0 })
                        err("a bounty names its NPC (npc key or name)");
                    if (e.K < 0 || e.K > MaxPayoutK) err($"bounty K at most {MaxPayoutK}");
                    if (mild) err("no bounty posting in a mild scenario");
                    break;
                case "chain":
                    // The target scenario itself is checked after all scenarios, where chain
                    // effects are collected.
                    if (e.Scenario is not { Length: > 0 }) err("chain names the scenario it continues with");
                    if (e.Days is < 0 or > 60) err("a chain step waits 0-60 days");
                    if (e.WaitHours is < 0 or > 240) err("a chain step's wall-clock wait is 0-240 hours");
                    // The wall-clock wait must be shorter than the lapse, which is Days × 24
                    // hours, or 14 days when Days is 0. For example, Days 2 allows up to 47 hours,
                    // and 48 is reported.
                    if (e.WaitHours > 0 && e.WaitHours >= (e.Days > 0 ? e.Days : 14) * 24)
                        err("a chain step must be able to come before it lapses");
                    break;
                case "cosmetic":
                    // Item and variant use the same id shape as a record; only mysteries (with a
                    // Solution) or legendary scenarios may award one.
                    if (e.Item is null || !System.Text.RegularExpressions.Regex.IsMatch(e.Item, "^[a-z0-9][a-z0-9_.-]{0,63}$"))
                        err("cosmetic names its item (a store item id)");
                    if (e.Variant is { } variant && !System.Text.RegularExpressions.Regex.IsMatch(variant, "^[a-z0-9][a-z0-9_.-]{0,63}$"))
                        err("cosmetic variant must be a store item id");
                    if (s.Solution is null && s.Rarity != "legendary")
                        err("a cosmetic is earned only from a mystery or a legendary scenario");
                    break;
                case "news":
                    // News is at most 200 characters and, like cosmetics, limited to mysteries and
                    // legendary scenarios.
                    if (e.Text is not { Length: > 0 and <= 200 } newsText) err("news needs a text of at most 200 characters");
                    else Text(newsText, err);
                    if (s.Solution is null && s.Rarity != "legendary")
                        err("news only for legendary results and first solves (§5.6)");
                    break;
                case "language":
                    // 0 to 100 points; the message says that 0 stands for the default of 25.
                    if (e.Points is < 0 or > 100) err("a contact exchange awards 0-100 language points (0: the default 25)");
                    break;
                case "hull":
                    // Each failure breaks out at once, so a missing or unknown hull is reported
                    // only once.
                    if (e.Hull is not { Length: > 0 } hull)
                    {
                        err("hull names the rare hull");
                        break;
                    }
                    var hullDef = So.Sim.Fitting.Hulls.Find(hull);
                    if (hullDef is null)
                    {
                        err($"hull '{hull}' is not a catalogue hull");
                        break;
                    }
                    // The hull must pass Shipyards.Giftable; the message gives the condition as
                    // limited supply or a Tasting Hall's, and not NPC-only.
                    if (!So.Sim.Fleet.Shipyards.Giftable(hullDef))
                        err($"hull '{hull}' must be limited supply or a Tasting Hall's (sold by no open shipyard) and not NPC-only");
                    break;
                case "knowledge":
                    // A knowledge site is "any", a site kind, or "dead:" followed by a key that
                    // DeadBefore finds; its range is 0 to 20 jumps.
                    if (e.Site is { } site && site != "any" && !EncounterVocabulary.SiteKinds.Contains(site)
                        && (!site.StartsWith("dead:", StringComparison.Ordinal) || So.Sim.History.DeadBefore.Find(site[5..]) is null))
                        err($"knowledge site '{site}'");
                    if (e.Range is < 0 or > 20) err("a knowledge lead points 0-20 jumps out");
                    break;
                case "recruit":
                    // Role and people are optional; when set, the role must be a crew role and the
                    // people a cast, "ai" or "organic"; level is 0 to 3.
                    if (e.Role is { Length: > 0 } recruitRole && !So.Sim.Crew.CrewRoles.Is(recruitRole)) err($"recruit role '{recruitRole}'");
                    if (e.Level is < 0 or > 3) err("a recruit starts at level 0 (drawn) to 3");
                    if (e.People is { Length: > 0 } people && !EncounterVocabulary.Casts.Contains(people)
                        && people is not ("ai" or "organic"))
                        err($"recruit people '{people}'");
                    break;
                case "crew":
                    // "release" is the only crew op accepted, and a missing op is reported too.
                    if (e.Op != "release") err($"crew op '{e.Op}' (release)");
                    break;
                case "sample":
                    // The subject must exist in the default science catalogue; a grade, when
                    // given, must parse as a SampleGrade.
                    if (e.Subject is not { Length: > 0 } subject || So.Sim.Science.ScienceCatalog.Default.Subject(subject) is null)
                        err($"sample subject '{e.Subject}'");
                    if (e.Grade is { } grade && !Enum.TryParse<So.Sim.Science.SampleGrade>(grade, out _))
                        err($"sample grade '{grade}' (C, B or A)");
                    break;
            }
        }
    }

    /// <summary>
    /// Heists: each heist's crew, target, law, mark, take, prep tasks and roles, and the words
    /// it needs in heist.notes; and the heist scenes and effects of the scenarios.
    /// </summary>
    private static void ValidateHeists(EncounterFile file, So.Sim.Skills.SkillCatalog skills,
        So.Sim.Economy.EconomyCatalog economy, List<string> errors)
    {
        // heist.notes holds the heists' words, is required only when heists exist, and must itself
        // be a heist-notes chain step.
        Scenario? notes = file.Scenarios.FirstOrDefault(x => x.Id == "heist.notes");
        if (file.Heists.Length != 0 && notes is null)
            errors.Add("heists: the words scenario heist.notes is missing");
        // Same lookup as the hunts' Has: a choice with exactly this id in step "notes", and false
        // when the scenario or step is missing.
        bool Has(string word) => notes?.Step("notes")?.Choices.Any(c => c.Id == word) == true;
        if (notes is not null && (notes.Heist != "notes" || notes.Chain is null))
            errors.Add("heist.notes: the heists' words are a never-opened scene (heist: notes, a chain step)");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var h in file.Heists)
        {
            void Err(string m) => errors.Add($"heist {(h.Id.Length > 0 ? h.Id : "?")}: {m}");
            // A heist id is 2 to 32 characters: a lower-case letter, then lower-case letters,
            // digits or underscores.
            if (!System.Text.RegularExpressions.Regex.IsMatch(h.Id, "^[a-z][a-z0-9_]{1,31}$")) Err("id (a lower-case key)");
            if (!ids.Add(h.Id)) Err("duplicate id");
            if (h.Title.Length == 0) Err("no title");
            Text(h.Title, Err);
            // Crew gives one or two numbers; the minimum must be at least 1, the maximum at least
            // the minimum and at most 4.
            if (h.Crew.Length is < 1 or > 2 || h.CrewMin is < 1 || h.CrewMax < h.CrewMin || h.CrewMax > 4)
                Err("crew: [min, max] within a party (1-4, missions §9.1)");
            if (!So.Sim.Heists.PlanningBoard.NeedsWords.Contains(h.Needs)) Err($"needs '{h.Needs}'");
            var t = h.Target;
            if (!So.Sim.Heists.PlanningBoard.TargetKinds.Contains(t.Kind)) Err($"target kind '{t.Kind}'");
            if (t.Kind == "celebrity" && t.Celebrity.Length == 0) Err("a celebrity target names its celebrity");
            // A route target needs 2 to 12 stops of 10 to 1440 minutes, regions, a ship name of 1
            // to 48 characters, an optional catalogue hull, and a faction Faction accepts or
            // "pirate".
            if (t.Kind == "route")
            {
                if (t.Stops < 2 || t.Stops > 12) Err("a route target has 2-12 stops (rule 11: a few places, never everywhere)");
                if (t.Minutes is < 10 or > 1440) Err("a route stop lasts 10 minutes to a day");
                if (t.Regions.Length == 0) Err("a route target names its regions");
                if (t.Hull.Length > 0 && So.Sim.Fitting.HullCatalog.ForModel(t.Hull) is null)
                    Err($"target hull '{t.Hull}' is not a catalogue ship");
                if (t.Name.Length is > 48 or 0) Err("a route target's ship is named (1-48 characters)");
                if (!Faction(t.Faction) && t.Faction != "pirate")
                    Err($"target faction '{t.Faction}'");
            }
            // The target's regions and the board's regions are checked together, and none may be
            // protected.
            foreach (var r in t.Regions.Concat(h.Board.Regions))
            {
                if (!EncounterVocabulary.Regions.Contains(r)) Err($"region '{r}'");
                if (r == "protected") Err("no heist in the protected core");
            }
            // The spotting range is 500 to 20,000 m inclusive and the watch time 5 to 300 s;
            // either out of range gives the one message.
            if (t.Spot is < 500 or > 20_000 || t.Seconds is < 5 or > 300) Err("scope: watch from 500-20,000 m for 5-300 s");
            // The board must give a distance near the target or list regions; a distance near the
            // target is only for celebrity targets.
            if (h.Board.Near <= 0 && h.Board.Regions.Length == 0) Err("the board names where it is offered (near the target, or regions)");
            if (h.Board.Near > 0 && t.Kind != "celebrity") Err("a board near the target follows a celebrity's stops (a route target's board names regions)");
            if (h.Law.Faction.Length > 0 && So.Sim.Social.Factions.Find(h.Law.Faction) is null)
                Err("law faction '" + h.Law.Faction + "' is not a power of the standing book");
            // Wanted minutes run 0 to 240 and the route value may not be negative; Standing must
            // be zero or below, since it is a loss.
            if (h.Law.Minutes is < 0 or > 240 || h.Law.Route < 0 || h.Law.Standing > 0) Err("law: 0-240 Wanted minutes, a getaway that shortens them, a standing loss");
            // The mark: the person the job is done to, when the data names one
            var m = h.Mark;
            // A mark is optional; when present, its NPC key follows the character key shape, its
            // name is 1 to 48 characters, and both dispositions lie in -3..3.
            if (m != null)
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(m.Npc, "^[a-z][a-z0-9_]{1,39}$")) Err("the mark's NPC key");
                if (m.Name.Length is > 48 or 0) Err("the mark's name");
                if (m.Clean is < -3 or > 3 || m.Blown is < -3 or > 3) Err("the mark's dispositions are -3 to +3");
            }
            // A "friend" heist may not name a mark in the data.
            if (h.Needs == "friend" && h.Mark is not null)
                Err("a job on a remembered contact takes its mark from the pilot's memory, not the data");
            // Take minutes must be above 0 and at most 600; a take good must be in the economy
            // catalogue, with positive tonnes.
            if (h.Take.Minutes is <= 0 or > 600) Err("take: 1-600 effort minutes");
            if (h.Take.Good.Length > 0 && (economy.Find(h.Take.Good) is null || h.Take.T <= 0)) Err($"take good '{h.Take.Good}' (a real good, with tonnes)");
            var taskIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in h.Prep)
            {
                void ErrT(string msg) => Err($"prep {p.Id}: {msg}");
                // Prep ids are 1 to 24 characters and unique within the heist; a repeat is
                // reported as an id error.
                if (!System.Text.RegularExpressions.Regex.IsMatch(p.Id, "^[a-z][a-z0-9_]{0,23}$") || !taskIds.Add(p.Id))
                    ErrT("id");
                if (!So.Sim.Heists.PlanningBoard.TaskKinds.Contains(p.Kind)) ErrT($"kind '{p.Kind}' (papers, contact, gear, route)");
                if (!So.Sim.Heists.PlanningBoard.TaskVerbs.Contains(p.Verb)) ErrT($"verb '{p.Verb}'");
                if (!So.Sim.Heists.PlanningBoard.Places.Contains(p.Place)) ErrT($"place '{p.Place}'");
                // A deliver task needs a catalogue good and positive tonnes; a silent task holds
                // 10 to 600 s; any task costs 0 to 120 NPH minutes.
                if (p.Verb == "deliver" && (economy.Find(p.Good) is null || p.T <= 0)) ErrT($"deliver names a real good and tonnes ('{p.Good}')");
                if (p.Verb == "silent" && p.Seconds is < 10 or > 600) ErrT("silent holds 10-600 s");
                if (p.Cost is < 0 or > 120) ErrT("cost: 0-120 NPH minutes");
                // A task flag follows the same key shape, and "schedule" is refused as a flag
                // name.
                if (!System.Text.RegularExpressions.Regex.IsMatch(p.Flag, "^[a-z][a-z0-9_]{0,23}$") || p.Flag == "schedule")
                    ErrT("flag (a lower-case key, not 'schedule')");
                // Each task needs its own words in heist.notes, keyed by heist id and task id.
                var taskWord = So.Sim.Heists.PlanningBoard.TaskWord(h.Id, p.Id);
                if (!Has(taskWord)) ErrT($"its words ({taskWord}) are not in heist.notes");
            }
            var roleIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in h.Roles)
            {
                void ErrR(string msg) => Err($"role {r.Id}: {msg}");
                // Each role id must be one of the board's role ids and appear once per heist.
                if (!So.Sim.Heists.PlanningBoard.RoleIds.Contains(r.Id) || !roleIds.Add(r.Id)) ErrR("id (pilot, breacher, decoy, fence, runner, lookout; once each)");
                if (!So.Sim.Heists.PlanningBoard.Acts.Contains(r.Act)) ErrR($"act '{r.Act}'");
                // Every entry in After must be another role of the same heist; naming the role
                // itself is refused.
                foreach (var a in r.After)
                    if (!h.Roles.Any(x => x.Id == a) || a == r.Id) ErrR($"after '{a}' (another role of this heist)");
                // Held acts (hold, loud or silent) last 5 to 600 s.
                if (r.Act is "hold" or "loud" or "silent" && r.Seconds is < 5 or > 600) ErrR("a held act lasts 5-600 s");
                if (r.Act == "deliver" && !So.Sim.Heists.PlanningBoard.Places.Contains(r.Place)) ErrR($"place '{r.Place}'");
                // A deliver role must come after at least one role whose act is "scene".
                if (r.Act == "deliver" && !r.After.Any(a => h.Role(a)?.Act == "scene"))
                    ErrR("the take is delivered after the scene");
                // The scene role's scenario must exist, name this heist, and be a chain step.
                // Every outcome in it that does not go to another step must carry a direct heist
                // effect, so each ending reports back to the board.
                if (r.Act == "scene")
                {
                    var s = file.Scenarios.FirstOrDefault(x => x.Id == r.Scene);
                    if (s is null) ErrR($"scene '{r.Scene}' is not in the library");
                    else
                    {
                        if (s.Heist != h.Id) ErrR($"scene '{r.Scene}' is not this heist's scene (heist: {h.Id})");
                        if (s.Chain is null) ErrR($"scene '{r.Scene}' is a chain step (the board opens it, never the director)");
                        // Every ending of the scene tells the board how the heist went
                        foreach (var ch in s.Steps.SelectMany(st => st.Choices))
                            foreach (var o in ch.AllOutcomes.Where(o => (o.Goto ?? "").Length == 0))
                                if (!o.Effects.Any(e => e.Kind == "heist"))
                                    ErrR($"scene choice '{ch.Id}' has an ending that does not tell the board (heist effect)");
                    }
                }
                // Every role needs its act words in heist.notes.
                var actWord = So.Sim.Heists.PlanningBoard.ActWord(h.Id, r.Id);
                if (!Has(actWord)) ErrR($"its words ({actWord}) are not in heist.notes");
            }
            // Exactly one role may be the scene: none or two are both reported.
            if (h.Roles.Count(r => r.Act == "scene") != 1) Err("a finale has exactly one scene");
            // Each pilot holds at most two roles, so a crew maximum of 3 allows up to 6 roles.
            if (h.Roles.Length != 0 && h.Roles.Length > h.CrewMax * 2) Err("no pilot holds more than two roles");
            // Blurb words, and one set of ending words for each of PlanningBoard.Ends, must all be
            // present in heist.notes.
            var blurbWord = So.Sim.Heists.PlanningBoard.BlurbWord(h.Id);
            if (!Has(blurbWord)) Err($"its words ({blurbWord}) are not in heist.notes");
            foreach (var e in So.Sim.Heists.PlanningBoard.Ends)
            {
                var endWord = So.Sim.Heists.PlanningBoard.EndWord(h.Id, e);
                if (!Has(endWord)) Err($"its ending's words ({endWord}) are not in heist.notes");
            }
        }
        // A heist's scene belongs to a heist in the library, and only it names heist ops
        foreach (var s in file.Scenarios)
        {
            // A scenario's Heist must name a heist in the library (or be "notes"), and any such
            // scenario must be a chain step.
            if (s.Heist.Length > 0 && s.Heist != "notes" && !file.Heists.Any(h => h.Id == s.Heist))
                errors.Add($"{s.Id}: heist '{s.Heist}' is not a heist in the library");
            if (s.Heist.Length > 0 && s.Chain is null)
                errors.Add($"{s.Id}: a heist's scene is a chain step the board opens (never the director)");
            // Heist effects belong only in a heist's own scene, and must name one of the board's
            // ops; both checks run for each such effect.
            foreach (var e in AllEffects(s).Where(e => e.Kind == "heist"))
            {
                if (s.Heist.Length == 0 || s.Heist == "notes")
                    errors.Add($"{s.Id}: a heist effect belongs in a heist's own scene");
                if (!So.Sim.Heists.PlanningBoard.Ops.Contains(e.Heist ?? ""))
                    errors.Add($"{s.Id}: heist op '{e.Heist}' (take, done, blown, walk)");
            }
        }
    }


    /// <summary>
    /// The accepted schedule values: an empty string means unscheduled, and "signal" is the only
    /// named schedule.
    /// </summary>
    public static readonly string[] Schedules = ["", "signal"];

    /// <summary>The rival ops a rival effect may name.</summary>
    public static readonly string[] RivalOps = ["race", "ran", "insult", "meet"];
}
