/*
 * Turns crew codes that arrive as strings and small integers into translated player text through
 * ClientText. These codes cover roles, statuses, join sources, service-record lines, refusal
 * reasons, backstory keys and medical codes. The only shared state is Names, a thread-safe
 * id-to-name map that no method here writes; NameOf reads it, and Line uses NameOf for encounter
 * reports. Service splits a colon-separated record line and hands its parts to Source, Fate, Role
 * and EncounterTexts.Title, while Status builds its countdowns with Span. Codes no case matches
 * fall back to the raw code, an empty string or a fixed default, depending on the method.
 */
namespace So.ClientCore;

using So.Contracts;
using So.Sim;
using So.Sim.Social;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Player-facing wording for the crew. Every line is translated
/// with <c>ClientText.T</c> or <c>ClientText.F</c>.
/// </summary>
public static class CrewTexts
{
    /// Crew-member ids → names, read when an encounter line names one.
    public static readonly ConcurrentDictionary<string, string> Names = new(StringComparer.Ordinal);

    /// <summary>
    /// Ids missing from Names fall back to a translated generic phrase rather than the raw id.
    /// </summary>
    public static string NameOf(string key)
        => Names.TryGetValue(key, out string? n) ? n : ClientText.T("Your crew member");

    /// <summary>
    /// The eight role ids that Role has cases for; Role and the marine check in Bonuses compare
    /// them exactly and case-sensitively.
    /// </summary>
    public static readonly string[] Roles =
    [
        "gunner", "pilot", "engineer", "medic",
        "scientist", "marine", "salvager", "quartermaster",
    ];

    /// <summary>
    /// A role with no case comes back unchanged and untranslated; Bonuses lower-cases the result so
    /// it fits mid-sentence.
    /// </summary>
    public static string Role(string role) => role switch
    {
        "gunner" => ClientText.T("Gunner"),
        "pilot" => ClientText.T("Pilot"),
        "engineer" => ClientText.T("Engineer"),
        "medic" => ClientText.T("Medic"),
        "scientist" => ClientText.T("Scientist"),
        "marine" => ClientText.T("Marine"),
        "salvager" => ClientText.T("Salvager"),
        "quartermaster" => ClientText.T("Quartermaster"),
        _ => role,
    };

    /// <summary>
    /// Builds the full status sentence with its countdowns; now is compared directly with the
    /// Unix-second fields, so it must be on the same clock.
    /// </summary>
    public static string Status(CrewMemberInfo m, long now)
    {
        // A member counts as wounded only while the recovery time is still ahead of now, and only
        // the aboard and ashore rows look at this flag.
        bool wounded = m.WoundedUntilUnixSeconds > now;
        // Countdowns other than wounds come from UntilUnixSeconds; a taken member whose System is
        // 0 is shown without a system number.
        return m.Status switch
        {
            "aboard" => wounded
                ? ClientText.F("Aboard, wounded ({0})", Span(m.WoundedUntilUnixSeconds - now))
                : ClientText.T("Aboard"),
            "ashore" => wounded
                ? ClientText.F("In reserve, wounded ({0})", Span(m.WoundedUntilUnixSeconds - now))
                : ClientText.T("In reserve"),
            "waiting" => ClientText.T("Waiting at a port"),
            "pod" => ClientText.F("In an escape pod (wakes ashore in {0})", Span(m.UntilUnixSeconds - now)),
            "taken" => m.System != 0
                ? ClientText.F("Taken, held in system {0} (escapes in {1})", m.System, Span(m.UntilUnixSeconds - now))
                : ClientText.F("Taken (escapes in {0})", Span(m.UntilUnixSeconds - now)),
            "dead" => ClientText.T("Dead"),
            "cloning" => ClientText.F("Dead; the clone wakes in {0}", Span(m.UntilUnixSeconds - now)),
            "training" => ClientText.F("Training ashore ({0})", Span(m.UntilUnixSeconds - now)),
            _ => m.Status,
        };
    }

    /// <summary>The status chip's word, without the countdown the
    /// row already shows beside it.</summary>
    public static string StatusWord(string status, bool wounded) => status switch
    {
        "aboard" => wounded ? ClientText.T("Wounded") : ClientText.T("Aboard"),
        "ashore" => wounded ? ClientText.T("Wounded") : ClientText.T("Reserve"),
        "waiting" => ClientText.T("Waiting"),
        "pod" => ClientText.T("In a pod"),
        "taken" => ClientText.T("Taken"),
        "dead" => ClientText.T("Dead"),
        "cloning" => ClientText.T("Cloning"),
        "training" => ClientText.T("Training"),
        _ => status,
    };

    /// <summary>
    /// 0 good, 1 wait, 2 wounded, 3 lost: the chip's colour.
    /// </summary>
    public static int StatusTone(string status, bool wounded) => status switch
    {
        "aboard" when wounded => 2,
        "aboard" => 0,
        "ashore" when wounded => 2,
        "ashore" => 1,
        "waiting" => 1,
        "training" => 1,
        "dead" => 3,
        _ => 2,
    };

    /// The bonus lines a crew member gives in a crisis.
    public static IReadOnlyList<string> Bonuses(string role, string second, int level, bool implant, bool wounded, string status)
    {
        // Dead and cloning members get one fixed line and skip all the bonus maths below.
        if (status is "dead" or "cloning") return [ClientText.T("No bonus: dead.")];
        List<string> lines = [];
        // The implant raises the effective level by one, capped at 5: level 3 with an implant
        // gives 4, and level 5 with an implant stays 5.
        int best = Math.Min(5, level + (implant ? 1 : 0));
        double share = wounded ? .5 : 1;
        // Each level is worth 4 percent, halved while wounded: best 4 while wounded gives 4*4*0.5
        // = 8, so the line reads +8%.
        int Points(int l) => (int)Math.Round(4 * l * share, MidpointRounding.AwayFromZero);
        lines.Add(ClientText.F("+{0}% in {1} crises", Points(best), Role(role).ToLowerInvariant()));
        // Cross-training counts two levels lower with a floor of 1 and ignores the implant: level
        // 3 gives 1, which is 4%, or 2% while wounded.
        if (second.Length > 0) lines.Add(ClientText.F("+{0}% in {1} crises (cross-trained)", Points(Math.Max(1, level - 2)), Role(second).ToLowerInvariant()));
        // Boarding strength is best scaled by share and rounded away from zero: best 5 while
        // wounded is 2.5, which shows as 3.
        if (role == "marine") lines.Add(ClientText.F("+{0} boarding strength", (int)Math.Round(best * share, MidpointRounding.AwayFromZero)));
        if (implant) lines.Add(ClientText.T("Implant: one level higher in their role"));
        if (wounded) lines.Add(ClientText.T("Halved while wounded"));
        // Members who are not aboard still see their bonus lines, with this note added.
        if (status != "aboard") lines.Add(ClientText.T("Counts only while aboard"));
        return lines;
    }

    /// <summary>Risk grade as words.</summary>
    public static string Band(string band) => band switch
    {
        "hurt" => ClientText.T("may be hurt"),
        "deadly" => ClientText.T("may not come back"),
        "grave" => ClientText.T("you may lose them"),
        _ => ClientText.T("safe"),
    };

    /// A faction id as its crew word.
    public static string People(string people)
    {
        // Lookup order is Origins.PeopleName, then a faction whose Id matches exactly, then the id
        // itself with its first letter upper-cased and left untranslated. An empty id gives an
        // empty string.
        string? t = Origins.PeopleName(people);
        return t != null
            ? ClientText.T(t)
            : Factions.All.FirstOrDefault(f => f.Id == people)?.ShortName is { } n
                ? ClientText.T(n)
                : people.Length > 0 ? char.ToUpperInvariant(people[0]) + people[1..] : "";
    }

    /// <summary>
    /// Any code outside 1 to 5 gives an empty string.
    /// </summary>
    public static string Medical(int code) => code switch
    {
        1 => ClientText.T("Medical bay"),
        2 => ClientText.T("Growing vat"),
        3 => ClientText.T("Archive-lab (pattern copies)"),
        4 => ClientText.T("A player's medical bay"),
        5 => ClientText.T("A player's clone bank"),
        _ => "",
    };

    /// Backstory lines by their stable key.
    public static string Quirk(string key) => key switch
    {
        "q01" => ClientText.T("Hums old shanties on long burns."),
        "q02" => ClientText.T("Ex-convoy hand; lost a ship to the Tithers."),
        "q03" => ClientText.T("Counts the rivets out loud when nervous."),
        "q04" => ClientText.T("Deserted a patrol cutter and never says why."),
        "q05" => ClientText.T("Keeps a dead friend's tags on a cord."),
        "q06" => ClientText.T("Was a salvage diver until the Graveyard took a hand."),
        "q07" => ClientText.T("Prays over every wreck, quietly."),
        "q08" => ClientText.T("Owes money in three systems."),
        "q09" => ClientText.T("Sleeps with the lights on."),
        "q10" => ClientText.T("Survived a hull breach with nine minutes of air."),
        "q11" => ClientText.T("Grew up on a mining skiff; reads rock like weather."),
        "q12" => ClientText.T("Will not talk about the year they spent adrift."),
        "q13" => ClientText.T("Collects the last words of ships' logs."),
        "q14" => ClientText.T("Laughs at the worst moments."),
        "q15" => ClientText.T("Ran contraband for the Glints once."),
        "q16" => ClientText.T("Signed on to get away from someone."),
        "fp01" => ClientText.T("Nine years on file as standby stock. Kept her own count on the bunk frame."),
        "fp02" => ClientText.T("Kept the firm's beacon running. It went on calling crews in."),
        "fp03" => ClientText.T("Treated the stock on file for nothing. The firm billed it anyway."),
        "fp04" => ClientText.T("Painted TURN BACK on four wrecks before the firm caught up with him."),
        "fp05" => ClientText.T("Flew the last drop out of the cluster with nobody else aboard alive."),
        "fp06" => ClientText.T("Kept the firm's ledger for six years. Found his own name in it."),
        "fp07" => ClientText.T("Measured how long a person lasts on standby. Wrote it all down."),
        "fp08" => ClientText.T("Went on standby so his crew could go home. They never left the cluster."),
        "fp09" => ClientText.T("Smiles at everyone. Has done since her second year on file."),
        "fp10" => ClientText.T("Can strip a wreck in an hour. Will not set foot on one now."),
        "fp11" => ClientText.T("Signed the same contract you did. Read clause 14 afterwards."),
        "fp12" => ClientText.T("Counted heads on file every dawn. The count only went one way."),
        _ => ""
    };

    /// <summary>
    /// Names how a member joined and is used by Service for join lines; a source with no case is
    /// returned as it came.
    /// </summary>
    public static string Source(string source) => source switch
    {
        "board" => ClientText.T("hiring board"),
        "encounter" => ClientText.T("met out there"),
        "rescue" => ClientText.T("rescued"),
        "survivor" => ClientText.T("pulled from a wreck"),
        "pod" => ClientText.T("picked up from a pod"),
        "passenger" => ClientText.T("a passenger"),
        "standby" => ClientText.T("signed off the standby stock"),
        "bar" => ClientText.T("found at the bar"),
        _ => source,
    };

    /// <summary>
    /// Reads one service-record entry shaped kind:part:part. For example, "level:4" gives "Reached
    /// level 4", and "crisis:x:wounded" gives the crisis title for x followed by "wounded".
    /// </summary>
    public static string Service(string line)
    {
        // Split yields at least one element, so p[0] exists even for an empty line, which then
        // falls to the default and comes back unchanged. ElementAtOrDefault gives null for absent
        // parts, and each use turns that into "" first.
        var p = line.Split(':');
        // A join line takes its source from the third field; the second field is not read.
        return p[0] switch
        {
            "join" => ClientText.F("Joined ({0})", Source(p.ElementAtOrDefault(2) ?? "")),
            "crisis" => ClientText.F("A crisis: {0} ({1})", EncounterTexts.Title(p.ElementAtOrDefault(1) ?? ""), Fate(p.ElementAtOrDefault(2) ?? "")),
            "boarding" => (p.ElementAtOrDefault(1)) switch
            {
                "dead" => ClientText.T("Died in a boarding"),
                "saved" => ClientText.T("Went down in a boarding; your medicine brought them back"),
                _ => ClientText.T("A boarding, survived"),
            },
            "level" => ClientText.F("Reached level {0}", p.ElementAtOrDefault(1) ?? ""),
            "wounded" => ClientText.T("Wounded"),
            "died" => ClientText.T("Died"),
            "taken" => ClientText.T("Taken"),
            "freed" => ClientText.T("Brought home"),
            "escaped" => ClientText.T("Escaped their captors"),
            "pod" => ClientText.T("Reached an escape pod"),
            "pod_home" => ClientText.T("Came home from a pod"),
            "clone" => ClientText.T("Clone record updated"),
            "woke" => ClientText.T("Woke from a clone"),
            "second" => ClientText.F("Cross-trained: {0}", Role(p.ElementAtOrDefault(1) ?? "")),
            "medkit" => ClientText.T("Treated with a med kit"),
            "choir" => p.ElementAtOrDefault(1) == "named" ? ClientText.T("Their name was said in the dead air. They heard it") : ClientText.T("Heard the names in the dead air. Does not talk about it"),
            "sickbay" => ClientText.T("Treated in the sickbay"),
            "implant" => ClientText.T("Took an implant"),
            "implant_out" => ClientText.T("Had an implant taken out"),
            _ => line,
        };
    }

    /// <summary>
    /// Outcome words for crisis lines in Service; a fate with no case passes through unchanged.
    /// </summary>
    public static string Fate(string fate) => fate switch
    {
        "fine" => ClientText.T("came back fine"),
        "wounded" => ClientText.T("wounded"),
        "dead" => ClientText.T("died"),
        "taken" => ClientText.T("taken"),
        _ => fate,
    };

    /// <summary>One line of the encounter report, with the crew
    /// member's name.</summary>
    public static string Line(EncounterLineInfo l) => (int)l.Amount switch
    {
        0 => ClientText.F("{0} came back fine", NameOf(l.Item)),
        1 => ClientText.F("{0} came back wounded", NameOf(l.Item)),
        2 => ClientText.F("{0} is dead. Their clone will wake in a day", NameOf(l.Item)),
        3 => ClientText.F("{0} is dead", NameOf(l.Item)),
        4 => ClientText.F("{0} was taken", NameOf(l.Item)),
        5 => ClientText.F("{0} is free and coming home", NameOf(l.Item)),
        6 => ClientText.F("{0} is better at this now", NameOf(l.Item)),
        _ => "",
    };

    /// <summary>
    /// Any reason with no case maps to the generic "Not now." text.
    /// </summary>
    public static string Refusal(string why) => why switch
    {
        "docked" => ClientText.T("Dock first."),
        "who" => ClientText.T("They are not available for that."),
        "seat" => ClientText.T("No free seat or reserve place."),
        "credits" => ClientText.T("Not enough credits."),
        "medical" => ClientText.T("This port cannot do that for them."),
        "skill" => ClientText.T("You need the skill for that."),
        "week" => ClientText.T("Once a week."),
        "role" => ClientText.T("Not that role."),
        _ => ClientText.T("Not now."),
    };

    /// <summary>
    /// A compact countdown that shows only the two largest units, truncated by integer division.
    /// </summary>
    private static string Span(long seconds)
    {
        // Zero and past deadlines read as "soon" rather than as a negative time.
        if (seconds <= 0) return ClientText.T("soon");
        // For example, 90000 s is 1 day with 3600 s left over, so it shows as 1d 1h; leftover
        // minutes are dropped.
        if (seconds >= 86400) return ClientText.F("{0:0}d {1:0}h", seconds / 86400, seconds % 86400 / 3600);
        // For example, 5400 s shows as 1h 30m.
        if (seconds >= 3600) return ClientText.F("{0:0}h {1:0}m", seconds / 3600, seconds % 3600 / 60);
        // Anything under a minute rounds up to 1m: 59 / 60 is 0, which is lifted to 1.
        return ClientText.F("{0:0}m", Math.Max(1, seconds / 60));
    }
}
