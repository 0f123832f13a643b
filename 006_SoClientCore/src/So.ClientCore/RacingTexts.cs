using So.Contracts;

namespace So.ClientCore;

/// <summary>What every client says about a course's numbers, so the hangar and the map
/// read alike, in one place rather than per window.</summary>
public static class RacingTexts
{
    /// <summary>m:ss.mmm.</summary>
    public static string Time(long ms) => So.Sim.Competitions.Racing.Time(ms);

    /// <summary>What a course is called, by its key.</summary>
    public static string KindName(string course) => course switch
    {
        "sol_loop" => ClientText.T("The Sol Loop Open"),
        _ when course.StartsWith("regulation.", StringComparison.Ordinal) => ClientText.T("Regulation Night"),
        _ when course.StartsWith("stops.", StringComparison.Ordinal) => ClientText.T("Stop-Count Circuit"),
        _ when course.StartsWith("maw.", StringComparison.Ordinal) => ClientText.T("The Maw Run"),
        _ when course.StartsWith("gauntlet.", StringComparison.Ordinal) => ClientText.T("The Dead Man's Gauntlet"),
        _ when course.StartsWith("marshal.", StringComparison.Ordinal) => ClientText.T("A marshalled course"),
        _ => ClientText.T("A race"),
    };

    /// <summary>Time left as m:ss, or h:mm:ss from an hour up.</summary>
    public static string Left(long until, long now)
    {
        // Input is seconds, and a past deadline shows 0:00. 125 gives "2:05"; 3725 gives
        // "1:02:05".
        var left = Math.Max(0L, until - now);
        return left < 3600
            ? $"{left / 60}:{left % 60:00}"
            : $"{left / 3600}:{(left % 3600) / 60:00}:{left % 60:00}";
    }

    /// <summary>One accepted race job's line: a live race names its course, its
    /// checkpoints and where the next one is; the rig job names its ship and its heat.</summary>
    public static string JobLine(JobInfo j)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (j.Item.StartsWith("rig:", StringComparison.Ordinal))
        {
            var team = j.Item.Split(':');
            // Only a team index of 0 or 1 names a ship; anything else or a missing part shows "?".
            string ship = team.Length > 1 && int.TryParse(team[1], out var t) && t is >= 0 and < 2
                ? RaceTeams.All[t].Ship : "?";
            return ClientText.F("The syndicate's job: dock in {0} and see to {1}'s injectors before the heat ({2} left)",
                j.TargetName, ship, Left(j.UntilUnixSeconds, now));
        }
        // Item must carry a five-character prefix before the course key; a shorter Item throws.
        var course = j.Item[5..];
        var kind = KindName(course);
        // With no checkpoint count, the line counts gates passed instead of reading "n of m".
        // Sites are metres, shown as km: 12500 reads 12.5.
        if (j.Quantity <= 0)
            return ClientText.F("{0}: {1:0} gates, {2} left. Next gate at ({3:0.0}, {4:0.0}) km",
                kind, j.Progress, Left(j.UntilUnixSeconds, now), j.SiteX / 1000, j.SiteY / 1000);
        // A Maw's final gate is not a fly-through: the line reads its own state.
        if (course.StartsWith("maw.", StringComparison.Ordinal) && Math.Abs(j.Progress - 1) < 1e-9)
            return ClientText.F("{0}: hold inside the hazard near ({1:0.0}, {2:0.0}) km in {3}: {4:0} / {5:0} s",
                kind, j.SiteX / 1000, j.SiteY / 1000, j.TargetName, j.Reading, So.Sim.Competitions.Racing.MawSurviveSeconds);
        // A site at exactly (0, 0) counts as no position, and the target's name is given instead.
        // Progress counts checkpoints passed, so 2 of 5 reads "checkpoint 3 of 5".
        return j.SiteX != 0 || j.SiteY != 0
            ? ClientText.F("{0}: checkpoint {1:0} of {2:0}, the gate at ({3:0.0}, {4:0.0}) km", kind, j.Progress + 1, j.Quantity, j.SiteX / 1000, j.SiteY / 1000)
            : ClientText.F("{0}: checkpoint {1:0} of {2:0}, next {3}", kind, j.Progress + 1, j.Quantity, j.TargetName);
    }

    /// <summary>One record book row: gates for a stop-count book, a time for the rest.</summary>
    public static string BoardLine(RecordEntryInfo e)
        => e.Kind == RecordKindCode.Stops
            ? ClientText.F("{0}: {1} gates", e.Pilot, e.Score)
            : ClientText.F("{0}: {1}", e.Pilot, Time(e.Score));

    /// <summary>The same row's detail column: the racing team marker, your place, how
    /// often it was flown and when.</summary>
    public static string BoardDetail(RecordEntryInfo e)
    {
        var parts = new List<string>();
        if (RaceTeams.All.Any(t => t.Ship == e.Pilot)) parts.Add(ClientText.T("racing team, best lap of the chapter"));
        if (e.YourNumber > 0) parts.Add(ClientText.F("you: place {0}", e.YourNumber));
        if (e.Count > 0) parts.Add(ClientText.F("{0} flown", e.Count));
        if (e.AtUnixSeconds > 0)
            parts.Add(DateTimeOffset.FromUnixTimeSeconds(e.AtUnixSeconds).UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        return string.Join("  ·  ", parts);
    }

    /// <summary>One competition's status line for the map's list: where it starts,
    /// whether and how long it is open, the bests, the wrecks and the team time.</summary>
    public static string Status(CompetitionInfo c, long now)
    {
        var parts = new List<string>();
        if (c.StartName.Length > 0) parts.Add(ClientText.F("from {0}", c.StartName));
        // Only the first matching state is shown. Broker has its own wording, then entered beats
        // the gauntlet prerequisite, which beats the opening countdown.
        if (c.Kind == CompetitionKindCode.Broker)
            parts.Add(c.Open ? ClientText.F("bans close in {0}", Left(c.ClosesUnixSeconds, now))
                : c.BanCourse.Length > 0 ? ClientText.F("this week: {0}", c.BanCourse) : ClientText.T("closed"));
        else if (!c.Open && c.Entered) parts.Add(ClientText.T("flown this chapter"));
        else if (!c.Open && c.Kind == CompetitionKindCode.Gauntlet) parts.Add(ClientText.T("finish a race first"));
        else if (!c.Open && c.OpensUnixSeconds > now) parts.Add(ClientText.F("opens in {0}", Left(c.OpensUnixSeconds, now)));
        else if (c.ClosesUnixSeconds > now && c.Kind == CompetitionKindCode.Racing) parts.Add(ClientText.F("open {0} more", Left(c.ClosesUnixSeconds, now)));
        // Regulation competitions score in gates; every other kind scores a time in milliseconds.
        var stops = c.Kind == CompetitionKindCode.Regulation;
        if (c.YourBest > 0) parts.Add(stops ? ClientText.F("your best {0} gates", c.YourBest) : ClientText.F("your best {0}", Time(c.YourBest)));
        if (c.Best > 0) parts.Add(stops ? ClientText.F("record {0} gates ({1})", c.Best, c.BestPilot) : ClientText.F("record {0} ({1})", Time(c.Best), c.BestPilot));
        if (c.Fallen > 0) parts.Add(ClientText.F("{0} wrecks on the course", c.Fallen));
        if (c.Kind == CompetitionKindCode.Broker && c.TeamTime > 0) parts.Add(ClientText.F("your team {0}", Time(c.TeamTime)));
        return string.Join("  ·  ", parts);
    }

    /// <summary>One standing bet's row, whatever its state.</summary>
    public static string BetLine(BetInfo b)
    {
        // Void is checked before settled. The team index is clamped into 0..1 so it never reads
        // past the two teams.
        if (b.Void) return ClientText.F("Heat {0}: {1:N0} on {2}, void", b.Heat, b.Stake, RaceTeams.All[Math.Clamp(b.Team, 0, 1)].Ship);
        if (b.Settled) return b.Paid <= 0
            ? ClientText.F("Heat {0}: {1:N0} on {2}, lost", b.Heat, b.Stake, RaceTeams.All[Math.Clamp(b.Team, 0, 1)].Ship)
            : ClientText.F("Heat {0}: {1:N0} on {2}, paid {3:N0}", b.Heat, b.Stake, RaceTeams.All[Math.Clamp(b.Team, 0, 1)].Ship, b.Paid);
        // Odds are held in thousandths: 2500 reads "2.50".
        return ClientText.F("Heat {0}: {1:N0} on {2} at {3:0.00}", b.Heat, b.Stake, RaceTeams.All[Math.Clamp(b.Team, 0, 1)].Ship, b.OddsMilli / 1000.0);
    }
}
