/*
 * Renders the encounter channel for the client. Scenario ids, step numbers and choice indices from
 * the server are looked up in the default EncounterCatalog. The English found there is filled
 * through Fill with the encounter's variables and reward lines. Variables arrive as "key=value"
 * strings that Vars turns into a dictionary, and a lookup that misses yields an empty string or a
 * generic word rather than an error. Around that core sit plain lookups for odds, results,
 * dispositions, job kinds, site kinds and cosmetic ids, plus Line for announced changes, Progress
 * for the object being approached and JobLine for the jobs list.
 */
using System.Globalization;
using So.Contracts;
using So.Sim.Encounters;
using So.Sim.Fitting;
using So.Sim.Secrets;
using So.Sim.Skills;
using So.Sim.Social;

namespace So.ClientCore;

/// <summary>
/// The encounter channel's words. The server sends ids and variables; the
/// catalogue's English is filled in through the client's name layer. Ids
/// the client does not hold come out as a plain fallback or as nothing.
/// </summary>
public static class EncounterTexts
{
    /// <summary>
    /// Every catalogue lookup below goes through this one property, so a scenario the client's
    /// catalogue lacks gives the empty or fallback text in each method.
    /// </summary>
    public static EncounterCatalog Catalog => EncounterCatalog.Default;

    public static Dictionary<string, string> Vars(string[] vars)
    {
        // Keys compare ordinally, so "Kind" and "kind" are distinct keys.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in vars)
        {
            // Each entry is split at its first '=' only, so "note=a=b" gives key "note" and value
            // "a=b". An entry with no '=' (eq of -1) or starting with '=' (eq of 0) is dropped,
            // and a repeated key keeps its last value.
            var eq = kv.IndexOf('=');
            if (eq > 0) d[kv[..eq]] = kv[(eq + 1)..];
        }
        return d;
    }

    /// <summary>
    /// Casts each contract line kind through byte into the simulation's EncounterLineKind, so the
    /// two enums must keep matching numeric values.
    /// </summary>
    private static List<EncounterLine> Lines(EncounterLineInfo[] lines)
        => lines.Select(l => new EncounterLine((EncounterLineKind)(byte)l.Kind, l.Item, l.Amount)).ToList();

    /// <summary>
    /// An empty template returns "" before any naming or variable parsing. Otherwise the English
    /// first passes through ClientText.Name, then is filled with the parsed variables, the optional
    /// lines and the item and name resolvers. A null lines argument stays null rather than becoming
    /// an empty list.
    /// </summary>
    private static string Fill(string english, string[] vars, EncounterLineInfo[]? lines = null)
        => english.Length == 0 ? ""
            : EncounterText.Fill(ClientText.Name(english), Vars(vars),
                lines == null ? null : Lines(lines), GameClient.ItemName, ClientText.Name);

    /// <summary>
    /// An unknown scenario id gets the generic "Encounter" title; JobLine and CodexTexts.Title rely
    /// on this.
    /// </summary>
    public static string Title(string scenario)
        => Catalog.Find(scenario) is { } s ? ClientText.Name(s.Title) : ClientText.T("Encounter");

    public static string Speaker(EncounterView v)
        => Catalog.Find(v.Scenario) is { } s ? Fill(s.Hook.Speaker, v.Vars) : "";

    public static string Hook(EncounterView v)
        => Catalog.Find(v.Scenario) is { } s ? Fill(s.Hook.Text, v.Vars) : "";

    /// <summary>The scenario's character, or "" where it has none.</summary>
    public static string Character(EncounterView v) => Catalog.Find(v.Scenario)?.Hook.Character ?? "";

    /// <summary>The scenario's id as the voice of its hail, or null where
    /// the hail has nothing to say.</summary>
    public static string? VoiceLine(EncounterView v)
        => Catalog.Find(v.Scenario) is { Hook.Say.Length: > 0 } s ? s.Id : null;

    /// <summary>
    /// Both the scenario and its step must resolve; an unknown scenario or a step it does not
    /// define gives "".
    /// </summary>
    public static string StepText(EncounterView v)
        => Catalog.Find(v.Scenario)?.Step(v.Step) is { } st ? Fill(st.Text, v.Vars) : "";

    /// <summary>The current step's choice at 1.., or null outside the step.</summary>
    public static ChoiceDef? Choice(EncounterView v, int index)
    {
        var st = Catalog.Find(v.Scenario)?.Step(v.Step);
        // index is 1-based: index 2 on a step with three choices returns Choices[1], while 0 or 4
        // return null.
        return st != null && index >= 1 && index <= st.Choices.Length ? st.Choices[index - 1] : null;
    }

    public static string ChoiceLabel(EncounterView v, int index)
        => Choice(v, index) is { } c ? Fill(c.Label, v.Vars) : "";

    /// <summary>
    /// A choice without a Consequence yields "", the same as a missing choice.
    /// </summary>
    public static string Consequence(EncounterView v, int index)
        => Choice(v, index)?.Consequence is { } c ? Fill(c, v.Vars) : "";

    public static string Outcome(string scenario, string outcome, string[] vars, EncounterLineInfo[] lines)
    {
        // An unknown scenario or an empty outcome id gives "" before any parsing.
        if (Catalog.Find(scenario) is not { } s || outcome.Length == 0) return "";
        if (outcome.StartsWith("later:", StringComparison.Ordinal))
        {
            // The six-character "later:" prefix is cut off, so "later:x" looks up "x" with
            // OutcomeRef.FindLater; a match whose Text is null still yields "".
            return OutcomeRef.FindLater(s, outcome[6..]) is { Text: { } t } ? Fill(t, vars, lines) : "";
        }
        // Any other id goes through OutcomeRef.Find; CodexTexts reaches this path with the
        // "hunt.notes" scenario.
        return OutcomeRef.Find(s, outcome) is { } o ? Fill(o.Text, vars, lines) : "";
    }

    /// <summary>
    /// Unknown odds codes give "", which Chip checks so the odds part is left out.
    /// </summary>
    public static string Odds(EncounterOddsCode odds) => odds switch
    {
        EncounterOddsCode.LongShot => ClientText.T("long shot"),
        EncounterOddsCode.Risky => ClientText.T("risky"),
        EncounterOddsCode.Fair => ClientText.T("fair"),
        EncounterOddsCode.Likely => ClientText.T("likely"),
        _ => "",
    };

    /// <summary>A choice's skill, item and odds for the window, in words.
    /// The rank is shown only for a listed skill.</summary>
    public static string Chip(EncounterChoiceInfo c)
    {
        var parts = new List<string>();
        if (c.Skill.Length > 0)
        {
            // An unknown skill id falls back to the raw id as its name. The rank is printed only
            // when SkillShown holds; otherwise the text says the skill is not trainable yet.
            var name = ClientText.Name(SkillCatalog.Default.Find(c.Skill)?.Name ?? c.Skill);
            parts.Add(SkillShown(c)
                ? $"{name} {c.Rank}"
                : ClientText.F("{0}: not trainable yet", name));
        }
        if (c.Item.Length > 0)
        {
            var colon = c.Item.IndexOf(':');
            // An item like "faction:thing" whose prefix is a known faction shows the faction's
            // name and the translated rest. "*" reads as cargo aboard, and anything else,
            // including a colon id whose prefix is no faction, is named as an item. Requiring
            // colon > 0 keeps a leading colon from looking up an empty faction id.
            parts.Add(colon > 0 && Factions.Find(c.Item[..colon]) is { } f
                ? ClientText.Name(f.Name) + ": " + ClientText.T(c.Item[(colon + 1)..])
                : c.Item == "*" ? ClientText.T("cargo aboard") : GameClient.ItemName(c.Item));
        }
        if (Odds(c.Odds) is { Length: > 0 } o) parts.Add(o);
        // Parts join with a spaced middle dot, so a skill at rank 3 with fair odds reads "<skill>
        // 3  ·  fair"; with no parts the result is "".
        return string.Join("  ·  ", parts);
    }

    /// <summary>True when the choice's skill is a listed one.</summary>
    public static bool SkillShown(EncounterChoiceInfo c)
        => SkillCatalog.Default.Find(c.Skill) is { Listed: true };

    /// <summary>A change the server announced, in words.</summary>
    public static string Line(EncounterLineInfo l)
    {
        // The item is tried as a faction id so Standing and Wanted lines can name the faction; a
        // non-faction item is shown as the raw id.
        var soc = Factions.Find(l.Item);
        var social = soc != null ? ClientText.Name(soc.Name) : l.Item;
        // Amounts that can go either way print their absolute value after a sign chosen from the
        // amount, so Credits of -1500 prints − then 1500 under N0. Damage is a fraction times 100,
        // so 0.25 reads "Armour −25%". For Later, a positive amount means later and anything else
        // the next dock. For Tell, the sign picks kindly, plain or neutral remembering. A Cosmetic
        // amount of 1 or less marks a unique award, and unknown codes give "".
        return l.Kind switch
        {
            EncounterLineCode.Credits => ClientText.F(l.Amount >= 0 ? "+{0:N0} cr" : "−{0:N0} cr", Math.Abs(l.Amount)),
            EncounterLineCode.Cargo => ClientText.F(l.Amount >= 0 ? "+{0:0.#} t {1}" : "−{0:0.#} t {1}", Math.Abs(l.Amount), GameClient.ItemName(l.Item)),
            EncounterLineCode.NoRoom => ClientText.F("No room in the hold for {0:0.#} t of {1}", l.Amount, GameClient.ItemName(l.Item)),
            EncounterLineCode.Fuel => ClientText.F(l.Amount >= 0 ? "+{0:0.#} jumps of fuel" : "−{0:0.#} jumps of fuel", Math.Abs(l.Amount)),
            EncounterLineCode.Standing => ClientText.F(l.Amount >= 0 ? "+{0:0} standing with {1}" : "−{0:0} standing with {1}", Math.Abs(l.Amount), social),
            EncounterLineCode.Damage => ClientText.F("Armour −{0:0}%", l.Amount * 100),
            EncounterLineCode.Wanted => ClientText.F("Wanted with {0} for {1:0} minutes", social, l.Amount),
            EncounterLineCode.Later => l.Amount > 0 ? ClientText.T("Something will come of this later.") : ClientText.T("Something will come of this at your next dock."),
            EncounterLineCode.Job => l.Item == "rider"
                ? ClientText.F("Fare: {0:N0} cr, paid as you come in to their port", l.Amount)
                : ClientText.F("New job: {0}, {1:N0} cr (in your Jobs list)", JobKindName(l.Item), l.Amount),
            EncounterLineCode.NoJob => l.Item == "hunt"
                ? ClientText.T("Nothing new for your Rumour Log")
                : ClientText.F("No room for the {0} job (hold, cabins or the job limit)", JobKindName(l.Item)),
            EncounterLineCode.Hostiles => l.Item.StartsWith("fauna.", StringComparison.Ordinal) ? ClientText.T("Something out there has noticed you.")
                : l.Item == "object" ? ClientText.T("They are turning on you.")
                : l.Item == "accomplice" ? ClientText.T("A small ship is running with your pod.")
                : ClientText.F("{0:0} hostile ships closing", l.Amount),
            EncounterLineCode.Rider => ClientText.F("A rider aboard: {0:0.#} t of hold, until their port", l.Amount),
            EncounterLineCode.Tell => l.Amount > 0 ? ClientText.F("{0} will remember this kindly", l.Item)
                : l.Amount < 0 ? ClientText.F("{0} will remember this", l.Item)
                : ClientText.F("{0} will remember you", l.Item),
            EncounterLineCode.Cosmetic => l.Amount <= 1
                ? ClientText.F("Earned: {0}, the only one there is", CosmeticName(l.Item))
                : ClientText.F("Earned: {0}", CosmeticName(l.Item)),
            EncounterLineCode.Language => ClientText.F("+{0:0} language points from the exchange", l.Amount),
            EncounterLineCode.Hull => ClientText.F("A rare hull is yours: {0}, docked at the port. It cannot be insured",
                ClientText.Name(Hulls.Find(l.Item)?.Name ?? l.Item)),
            EncounterLineCode.Signal => l.Item == "hunt"
                ? ClientText.T("A new lead in your Rumour Log (You, Codex)")
                : ClientText.F("A lead in your knowledge record: {0}", SiteKindName(l.Item)),
            EncounterLineCode.Recruit => CrewTexts.Line(l),
            EncounterLineCode.CabinOffer => ClientText.F("{0} asks to sign on (level {1:0}; Crew panel)", l.Item, l.Amount),
            _ => "",
        };
    }

    /// <summary>Job kinds, in words.</summary>
    public static string JobKindName(string kind) => kind switch
    {
        "delivery" => ClientText.T("Delivery"),
        "rescue" => ClientText.T("Rescue"),
        "salvage" => ClientText.T("Salvage"),
        "passenger" => ClientText.T("Passenger"),
        "escort" => ClientText.T("Escort"),
        "bounty" => ClientText.T("Bounty"),
        "rider" => ClientText.T("rider"),
        "tow" => ClientText.T("Tow"),
        "story" => ClientText.T("Story"),
        _ => kind,
    };

    /// <summary>The kinds of the old peoples' sites, in words.</summary>
    public static string SiteKindName(string kind) => kind switch
    {
        "dead_homeworld" => ClientText.T("a dead homeworld"),
        "abandoned_colony" => ClientText.T("an abandoned colony"),
        "battle_wrecks" => ClientText.T("a field of battle wrecks"),
        "lone_derelict" => ClientText.T("a lone derelict"),
        "archive_vault" => ClientText.T("an archive vault"),
        "monument" => ClientText.T("a monument"),
        "probe" => ClientText.T("a lost probe"),
        "debris_ring" => ClientText.T("an orbital debris ring"),
        "buried_city" => ClientText.T("a buried city"),
        _ => ClientText.T("a site of the old peoples"),
    };

    /// <summary>Cosmetic ids, in words, so a line about an award hasn't to
    /// quote the id.</summary>
    public static string CosmeticName(string item) => item switch
    {
        "enc.first_lamp" => ClientText.T("The First Lamp"),
        "enc.first_lamp_lit" => ClientText.T("Lit From the First Lamp"),
        "enc.second_arrival_first" => ClientText.T("The Second Arrival, First Echo"),
        "enc.second_arrival" => ClientText.T("The Second Arrival"),
        "enc.mirror_broker" => ClientText.T("The Mirror, with the Broker's Call Sign"),
        "enc.mirror" => ClientText.T("The Mirror"),
        "enc.watchers_eye_first" => ClientText.T("The Watcher's Eye, Opened"),
        "enc.watchers_eye" => ClientText.T("The Watcher's Eye"),
        "enc.knocker" => ClientText.T("The Knocker"),
        "enc.knocker_kin" => ClientText.T("A Knocker of the Guild"),
        "enc.forged_manifest_first" => ClientText.T("The Lure-Maker's Script"),
        "enc.forged_manifest" => ClientText.T("Forged-Manifest Script"),
        "enc.dinner_bell_first" => ClientText.T("Dinner Bell, the Station's Own"),
        "enc.dinner_bell" => ClientText.T("Dinner Bell"),
        "enc.heron_trim_named" => ClientText.T("Heron Trim, Named in the News"),
        "enc.heron_trim" => ClientText.T("Heron Trim"),
        "enc.overlay.weathered" => ClientText.T("Weathered"),
        "enc.beam.slag" => ClientText.T("Slag Light"),
        "enc.trail.ash" => ClientText.T("Ash Wake"),
        "enc.overlay.bloodspatter" => ClientText.T("What Came Back"),
        "enc.overlay.bloom_growth" => ClientText.T("The Second Bloom"),
        "enc.overlay.depreciated_stencil" => ClientText.T("Written Off"),
        "enc.overlay.frost_rime" => ClientText.T("Rime"),
        "enc.trail.pale_frost" => ClientText.T("Pale Frost"),
        "enc.overlay.acid_etch" => ClientText.T("Acid Etch"),
        "enc.overlay.lodger_sigil" => ClientText.T("Lodger Sigil"),
        "enc.overlay.moss_lattice" => ClientText.T("Grey Lattice"),
        "enc.trail.green_spore" => ClientText.T("Green Spore"),
        "enc.backdrop.lodger_berth" => ClientText.T("The Next Room"),
        "enc.overlay.warscar" => ClientText.T("War Scar"),
        "enc.emblem.sundered_standard" => ClientText.T("Sundered Standard"),
        "enc.beam.zero_white" => ClientText.T("Zero White"),
        "enc.trail.bell_bronze" or "enc.beam.bell_bronze" => ClientText.T("Bell Bronze"),
        "enc.beam.challenge_gold" => ClientText.T("Challenge Gold"),
        "enc.beam.hunter_green" => ClientText.T("Hunter Green"),
        "enc.overlay.hunter_tally" => ClientText.T("Hunter's Tally"),
        "enc.emblem.trophy_hook" => ClientText.T("Trophy Hook"),
        "enc.overlay.conquerors_scorch" => ClientText.T("Conqueror's Scorch"),
        "enc.emblem.crown_ring" => ClientText.T("Crown Ring"),
        "enc.beam.choir_violet" => ClientText.T("Choir Violet"),
        "enc.comm.choir_hail" => ClientText.T("The Choir"),
        "enc.beam.bile_green" => ClientText.T("Bile Light"),
        "enc.drone.unsated_pup" => ClientText.T("Unsated Pup"),
        "enc.frame.tasted" => ClientText.T("Tasted"),
        _ => item,
    };

    /// <summary>
    /// Thresholds run from the top: 2.5 and up is loyal and 1.0 up to 2.5 is friendly. Strictly
    /// between -1.0 and 1.0 is neutral, from -1.0 down to just above -2.5 is hostile, and -2.5 or
    /// below is sworn enemy. So exactly -1.0 is hostile and exactly 1.0 is friendly, and NaN
    /// matches no threshold and lands on sworn enemy.
    /// </summary>
    public static string Disposition(double d) => d switch
    {
        >= 2.5 => ClientText.T("loyal"),
        >= 1.0 => ClientText.T("friendly"),
        > -1.0 => ClientText.T("neutral"),
        > -2.5 => ClientText.T("hostile"),
        _ => ClientText.T("sworn enemy"),
    };

    /// <summary>
    /// Unknown statuses give ""; "debtor" reads as "owes you".
    /// </summary>
    public static string Status(string status) => status switch
    {
        "friend" => ClientText.T("friend"),
        "thief" => ClientText.T("thief"),
        "enemy" => ClientText.T("enemy"),
        "rival" => ClientText.T("rival"),
        "partner" => ClientText.T("partner"),
        "dead" => ClientText.T("dead"),
        "debtor" => ClientText.T("owes you"),
        _ => "",
    };

    /// <summary>The thing to go to: its own name, or else its kind.</summary>
    public static string ObjectName(EncounterView v)
        => Vars(v.Vars).TryGetValue("object", out var own) && own.Length > 0
            ? ClientText.Name(own)
            : v.ObjectKind == EncounterObjectCode.Ship ? ClientText.T("the ship")
            : v.ObjectKind == EncounterObjectCode.Pod ? ClientText.T("the pod")
            : ClientText.T("the derelict");

    /// <summary>How the find stands right now, in words — where the thing
    /// is, or what reaching it needs. Empty when there is nothing to go to.</summary>
    public static string Progress(EncounterView v)
    {
        // A closed encounter or one with no object has no progress text.
        if (v.Closed || v.ObjectKind == EncounterObjectCode.None) return "";
        var name = ObjectName(v);
        if (v.ObjectGone) return ClientText.F("Nothing left to go alongside: {0} is gone.", name);
        // With no pending choice number, an unknown choice or a choice with no action, only the
        // object's position is shown, divided by 1000 for km with one decimal: (12500, -3000)
        // becomes "(12.5, -3.0) km".
        if (v.AwaitChoice <= 0 || Choice(v, v.AwaitChoice) is not { } c || c.Action is null)
            return ClientText.F("Out there: {0} at ({1:0.0}, {2:0.0}) km.", name, v.ObjectX / 1000, v.ObjectY / 1000);

        // reach is the presence distance for this action; the drift text divides it by 1000 for
        // km, while the general text at the end shows it undivided in metres.
        var reach = EncounterVocabulary.PresenceReach(c.Action);
        // A timed window (Within > 0) takes precedence over tow and drift: Held counts seconds
        // since setting out, and the object must be reached between After and Within.
        if (c.Within > 0)
            return ClientText.F("{0:0} s since you set out. Reach {1} between {2:0} and {3:0} s, at docking speed.",
                v.Held, name, c.After, c.Within);
        if (c.Action == "tow")
            return ClientText.F("Towing {0}: {1:0} / {2:0} s. Keep it in your tow (a tractor and the towing skill).", name, v.Held, v.Needed);
        if (c.Action == "drift")
            return ClientText.F("Drifting near {0}: {1:0} / {2:0} s. Engines cut, within {3:0} km; a hit or a burn starts it again.", name, v.Held, v.Needed, reach / 1000);
        // Every other action shares one text with Held out of Needed seconds; an unrecognised
        // action is described as being alongside.
        var doing = c.Action switch
        {
            "board" => ClientText.F("Boarding {0}", name),
            "search" => ClientText.F("Searching {0}", name),
            "transfer_cargo" => ClientText.F("Transferring cargo with {0}", name),
            "pump_fuel" => ClientText.F("Pumping fuel to {0}", name),
            _ => ClientText.F("Alongside {0}", name),
        };
        return ClientText.F("{0}: {1:0} / {2:0} s. Stay within {3:0} m at docking speed; a hit starts it again.",
            doing, v.Held, v.Needed, reach);
    }

    /// <summary>
    /// Any result code other than Good, Mixed or Bad reads "passed".
    /// </summary>
    public static string Result(EncounterResultCode r) => r switch
    {
        EncounterResultCode.Good => ClientText.T("went well"),
        EncounterResultCode.Mixed => ClientText.T("mixed"),
        EncounterResultCode.Bad => ClientText.T("went badly"),
        _ => ClientText.T("passed"),
    };

    /// <summary>Minutes and seconds left until a race's end, never below
    /// zero.</summary>
    public static string RaceLeft(long until, long now)
    {
        // Both values are in seconds; a past deadline clamps to 0, and 125 seconds left prints
        // "2:05" with seconds padded to two digits.
        var secs = Math.Max(0, until - now);
        return $"{secs / 60}:{secs % 60:00}";
    }

    /// <summary>A job's line, by what its item names — a racing job, a
    /// race, riders or an encounter; only the open encounter's job is told
    /// in full.</summary>
    public static string JobLine(JobInfo j, EncounterView? open)
    {
        // Checks run in order by item prefix. "comp:" and "rig:" go to RacingTexts, and "race:"
        // shows the text after its five characters with the time left until UntilUnixSeconds on
        // the current UTC clock. An item ending ":rider" is worded by Quantity.
        if (j.Item.StartsWith("comp:", StringComparison.Ordinal)
            || j.Item.StartsWith("rig:", StringComparison.Ordinal)) return RacingTexts.JobLine(j);
        if (j.Item.StartsWith("race:", StringComparison.Ordinal))
            return ClientText.F("Race {0} to {1}: dock before she does ({2} left)",
                j.Item[5..], j.TargetName, RaceLeft(j.UntilUnixSeconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        if (j.Item.EndsWith(":rider", StringComparison.Ordinal))
            return ClientText.F(j.Quantity > 1
                ? "Riders: {0:0} aboard, handed in as you come in to their port"
                : "A rider aboard, handed in as you come in to their port", j.Quantity);
        // Anything else is treated as an encounter job, told in full only when an unclosed open
        // encounter exists and the item starts with "enc:<instance>:", the instance written in
        // invariant culture. Otherwise the job's site position is shown, or a hail-box hint when
        // the site is at (0, 0).
        if (open is null || open.Closed
            || !j.Item.StartsWith("enc:" + open.Instance.ToString(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal))
            return j.SiteX == 0 && j.SiteY == 0
                ? ClientText.T("Encounter (answer in the hail box)")
                : ClientText.F("Encounter: something out there at ({0:0.0}, {1:0.0}) km (the hail box has it)",
                    j.SiteX / 1000, j.SiteY / 1000);
        // Even for the open encounter, a missing or gone object drops the position. The position
        // shown comes from the job's site, not from the encounter's object coordinates.
        return open.ObjectKind == EncounterObjectCode.None || open.ObjectGone
            ? ClientText.F("Encounter: {0} (answer in the hail box)", Title(open.Scenario))
            : ClientText.F("Encounter: {0}: {1} at ({2:0.0}, {3:0.0}) km",
                Title(open.Scenario), ObjectName(open), j.SiteX / 1000, j.SiteY / 1000);
    }
}
