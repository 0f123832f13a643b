using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Encounters;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Sim.Competitions;

/// <summary>
/// Racing: deterministic courses, two-team lap estimates with a small house edge, and the parimutuel line.
/// Courses are resolved, not simulated.
/// </summary>
public static class Racing
{
    /// <summary>Gate radius in metres.</summary>
    public const double GateMetres = 250.0;
    public const int Grade = 3;
    public const int RigGrade = 4;
    public const int RegulationGates = 6;
    public const int StopCountGates = 5;
    public const int StopCountSeconds = 8 * 60;
    public const int MawSurviveSeconds = 30;
    public const int NightOpensHour = 19;
    public const int NightClosesHour = 23;
    public const int RegulationVenues = 3;
    public const int StopCountVenues = 4;
    public const int MawVenues = 4;
    public const int GauntletLegs = 8;
    public const int MarshalMinSystems = 2;
    public const int MarshalMaxSystems = 6;
    public const int MarshalMaxHop = 3;
    public const long MarshalLifeSeconds = 604800;
    public const int BoardRowsPerCourse = 10;
    public const int BoardRows = 6 * BoardRowsPerCourse;
    public const string SolLoopId = "sol_loop";
    public const string SolLoopName = "The Sol Loop Open";
    public const long HeatSeconds = 3 * 3600;
    public const double TeamSpread = 0.05;
    public const double RigPenalty = 0.12;
    public const double Edge = 0.10;
    public const long MinStake = 50;
    /// <summary>
    /// Lower is faster; team 0's pace range [0.76, 0.84] sits below team 1's [0.7885, 0.8715].
    /// </summary>
    public static readonly double[] TeamPace = { 0.80, 0.83 }; // lap-time multiplier per team

    /// <summary>
    /// Filled on first read; the grid takes no input, so every computation gives the same value.
    /// </summary>
    static double? _firstWins;
    /// <summary>P(team 0 faster), measured: a fixed grid over the spread, no sampling anywhere.</summary>
    public static double FirstWins
    {
        get
        {
            if (_firstWins is { } measured) return measured;
            double computed = ComputeFirstWins();
            _firstWins = computed;
            return computed;
        }
    }

    static double ComputeFirstWins()
    {
        long n = 0;
        const int steps = 400;
        for (int i = 0; i < steps; i++)
            for (int j = 0; j < steps; j++)
            {
                // Midpoint of each of 400 equal cells across ±TeamSpread; i = 0 gives 0.80 ×
                // 0.950125 ≈ 0.7601.
                double a = TeamPace[0] * (1.0 + TeamSpread * (2.0 * (i + 0.5) / steps - 1.0));
                double b = TeamPace[1] * (1.0 + TeamSpread * (2.0 * (j + 0.5) / steps - 1.0));
                // Ties count for team 0, matching Winner.
                if (a <= b) n++;
            }
        // Share of the 160,000 grid pairs.
        return n / (double)(steps * steps);
    }
    /// <summary>
    /// Indexed by capital tier; CapFor clamps out-of-range tiers to the ends.
    /// </summary>
    public static readonly long[] DailyCap = { 300, 1_000, 3_000, 8_000, 20_000, 50_000, 120_000 }; // cr
    public const double InspectorsCatch = 0.30;
    public const int BanRegistrationDays = 2; // the declare-by window, in days
    public const int BanTeamLaps = 2;
    /// <summary>The Sol Loop: a gate at each loop system after the start, ending at the start body.</summary>
    public static Course SolLoop(IReadOnlyList<uint> loop, int start, uint startBody)
    {
        var checkpoints = new List<Checkpoint>();
        // Starting at 1 leaves the start system out of the gates; the modulo wraps past the end of
        // the loop.
        for (int i = 1; i < loop.Count; i++)
            checkpoints.Add(new Checkpoint(CheckpointKind.Gate, loop[(start + i) % loop.Count], 0, 0, 0, 0));
        checkpoints.Add(new Checkpoint(CheckpointKind.StandingArea, loop[start], startBody, 0, 0, 0));
        return new Course(SolLoopId, CompetitionKind.SolLoopOpen, SolLoopName, loop[start], startBody, checkpoints, 0, (int)HeatSeconds);
    }

    /// <summary>A circuit gate's position, from the job boards' challenge gates.</summary>
    public static (double X, double Y) CircuitGate(StarSystem system, string course, int gate) =>
        JobBoards.ChallengeGate(system, course, gate);

    /// <summary>The Regulation course of a circuit system: six gates on that circuit, one standing area.</summary>
    public static Course Regulation(StarSystem system, uint body)
    {
        string id = $"regulation.{system.Id}";
        // The course id is passed as the gate key.
        var checkpoints = Enumerable.Range(0, RegulationGates)
            .Select(g => CircuitGate(system, id, g)).Select(p => new Checkpoint(CheckpointKind.Waypoint, system.Id, 0, p.X, p.Y, 0)).ToList();
        checkpoints.Add(new Checkpoint(CheckpointKind.StandingArea, system.Id, body, 0, 0, 0));
        return new Course(id, CompetitionKind.RegulationNight, $"Regulation Night at {system.Name}", system.Id, body, checkpoints, 0, 3600, Weeknight: true);
    }

    /// <summary>The Stop-Count of a circuit system: five gates on that circuit under the eight-minute cap.</summary>
    public static Course StopCount(StarSystem system, uint body)
    {
        string id = $"stops.{system.Id}";
        var checkpoints = Enumerable.Range(0, StopCountGates)
            .Select(g => CircuitGate(system, id, g)).Select(p => new Checkpoint(CheckpointKind.Waypoint, system.Id, 0, p.X, p.Y, 0)).ToList();
        // No standing area here; the last two arguments are 480 s and 480 + 1800 = 2280 s.
        return new Course(id, CompetitionKind.StopCount, $"Stop-Count Circuit at {system.Name}", system.Id, body, checkpoints, StopCountSeconds, StopCountSeconds + 3 * 600);
    }

    /// <summary>A Maw Run: reach the hazard, survive its zone, return to the start body.</summary>
    public static Course MawRun(uint hazard, string hazardName, (double X, double Y) zone, uint startSystem, uint startBody)
    {
        var checkpoints = new List<Checkpoint>
        {
            new(CheckpointKind.Gate, hazard, 0, 0, 0, 0),
            new(CheckpointKind.Zone, hazard, 0, zone.X, zone.Y, MawSurviveSeconds),
            new(CheckpointKind.StandingArea, startSystem, startBody, 0, 0, 0),
        };
        return new Course($"maw.{hazard}", CompetitionKind.TheMawRun, $"The Maw Run at {hazardName}", startSystem, startBody, checkpoints, 0, (int)HeatSeconds);
    }

    /// <summary>The Dead Man's Gauntlet: a gate at each leg, ending at the last leg's body.</summary>
    public static Course Gauntlet(int chapter, uint startSystem, uint startBody, IReadOnlyList<uint> legs, uint endBody)
    {
        // Every leg but the last becomes a gate, and the last leg holds the standing area, so legs
        // needs at least one system.
        var checkpoints = legs.Take(legs.Count - 1).Select(s => new Checkpoint(CheckpointKind.Gate, s, 0, 0, 0, 0)).ToList();
        checkpoints.Add(new Checkpoint(CheckpointKind.StandingArea, legs[^1], endBody, 0, 0, 0));
        return new Course($"gauntlet.{chapter}", CompetitionKind.GauntletRead, $"The Dead Man's Gauntlet, chapter {chapter}", startSystem, startBody, checkpoints, 0, 12 * 3600, Spectables: true);
    }

    /// <summary>A Marshal Course over the filed systems, returning to the start body.</summary>
    public static Course Marshal(MarshalledCourse m, string marshal, Func<uint, string> systemName)
    {
        var checkpoints = m.Systems.Select(s => new Checkpoint(CheckpointKind.Gate, s, 0, 0, 0, 0)).ToList();
        checkpoints.Add(new Checkpoint(CheckpointKind.StandingArea, m.StartSystem, m.StartBody, 0, 0, 0));
        string blurb = $"{marshal}'s course: " + string.Join(" - ", new[] { m.StartSystem }.Concat(m.Systems).Select(systemName));
        return new Course(m.Id, CompetitionKind.MarshalCourse, blurb.Length <= 90 ? blurb : blurb[..90], m.StartSystem, m.StartBody, checkpoints, 0, (int)HeatSeconds);
    }

    /// <summary>The valid form: 2-6 systems, consecutive hops 1-3, no step that stays in place.</summary>
    public static bool MarshalValid(uint start, IReadOnlyList<uint> systems, Func<uint, uint, int> jumps)
    {
        if (systems.Count < MarshalMinSystems || systems.Count > MarshalMaxSystems) return false;
        uint at = start;
        foreach (var s in systems)
        {
            // Only the previous system is compared, so returning to an earlier system is allowed.
            if (s == at) return false;
            int hop = jumps(at, s);
            if (hop < 1 || hop > MarshalMaxHop) return false;
            at = s;
        }
        return true;
    }

    /// <summary>Whether <paramref name="unix"/> falls in the night window [19:00, 23:00) of its day.</summary>
    public static bool NightOpen(long unix)
    {
        // The double modulo keeps negative times in [0, 86400); -3600 gives 82800, which is hour
        // 23.
        long sec = ((unix % 86400) + 86400) % 86400;
        int hour = (int)(sec / 3600);
        return hour >= NightOpensHour && hour < NightClosesHour;
    }

    /// <summary>The night window for <paramref name="unix"/>: the day's 19:00-23:00 window, or the next day's once
    /// it has closed; an open window is the same window.</summary>
    public static (long Open, long Close) NightWindow(long unix)
    {
        long dayStart = unix - (((unix % 86400) + 86400) % 86400);
        long open = dayStart + 19 * 3600;
        long close = dayStart + 23 * 3600;
        // Close is exclusive, so at exactly 23:00 the next day's window is returned.
        if (unix >= close) { open += 86400; close += 86400; }
        return (open, close);
    }

    /// <summary>Venue spread: one per region first, in seeded order, then filled up to the count.</summary>
    public static IReadOnlyList<uint> Venues(IEnumerable<uint> candidates, Func<uint, int> region,
        Func<uint, int> hopsFromSol, int count, int minFromSol, ulong seed)
    {
        // Candidates are filtered before de-duplication; the seeded hash fixes the order for a
        // given seed.
        var ordered = candidates.Where(c => hopsFromSol(c) >= minFromSol).Distinct()
            .OrderBy(c => SplitMix.Mix(seed, c, 1447382613UL)).ToList();
        var venues = new List<uint>();
        var regions = new HashSet<int>();
        foreach (var c in ordered)
        {
            // The first pass takes one venue per region. The second pass fills up in the same
            // order. With too few candidates, fewer than count come back.
            if (venues.Count >= count) break;
            if (regions.Add(region(c))) venues.Add(c);
        }
        foreach (var c in ordered)
        {
            if (venues.Count >= count) break;
            if (!venues.Contains(c)) venues.Add(c);
        }
        return venues;
    }

    /// <summary>
    /// Heats are fixed three-hour blocks counted from unix 0.
    /// </summary>
    public static long HeatOf(long unix) => unix / HeatSeconds;
    /// <summary>[Open, Lock).</summary>
    public static (long Open, long Lock) HeatSpan(long heat) => (heat * HeatSeconds, (heat + 1) * HeatSeconds);

    /// <summary>The lap estimate: four minutes plus three per jump, for each leg.</summary>
    public static double LapEstimateMinutes(IReadOnlyList<int> legJumps)
        => legJumps.Sum(j => 4 + 3 * j);

    /// <summary>One team's race time for the heat: the estimate x its pace x a seeded spread, +12% when rigged.
    /// Deterministic.</summary>
    public static long TeamLapMs(int team, long heat, double estimateMinutes, ulong seed, bool rigged = false)
    {
        // The top 53 bits scaled into [0, 1), so the spread factor lies in [0.95, 1.05).
        double roll = (SplitMix.Mix(seed, (ulong)heat, 1279348736UL + (ulong)team) >> 11) * (1.0 / (1UL << 53));
        // Legs {1, 2} give 7 + 10 = 17 minutes. For team 0 at roll 0.5 that is 816,000 ms, or
        // 913,920 ms when rigged.
        return (long)Math.Round(estimateMinutes * TeamPace[team] * (1.0 + TeamSpread * (2.0 * roll - 1.0)) * (rigged ? 1 + RigPenalty : 1) * 60000);
    }

    /// <summary>The faster team wins; a tie goes to team 0.</summary>
    public static int Winner(long a, long b) => b < a ? 1 : 0;

    /// <summary>The daily handle cap for a capital tier.</summary>
    public static long CapFor(int tier) => DailyCap[Math.Clamp(tier, 0, DailyCap.Length - 1)];

    /// <summary>The posted line: 90% return over the team's win share; 1 milli-x = 0.001 return.</summary>
    public static long OddsMilli(int team)
    {
        double ownShare = team == 0 ? FirstWins : 1 - FirstWins;
        // The 1e-6 floor avoids division by zero; a share of 0.5 gives 0.9 / 0.5 × 1000 = 1800.
        return (long)Math.Floor(0.9 / Math.Max(1e-6, ownShare) * 1000);
    }

    /// <summary>Weeks count from the epoch date; bans are open for the first two days of each week.</summary>
    public static (int Week, bool Open, long DeclareBy, long RaceCloses) BanPhase(long unix)
    {
        // MarshalLifeSeconds (604,800 s) serves as the week length. Times before the epoch fall in
        // week 1.
        int week = (int)(Math.Max(0, unix - Chapters.EpochUnix) / MarshalLifeSeconds) + 1;
        long start = Chapters.EpochUnix + (week - 1) * 7 * 86400L;
        long declareBy = start + BanRegistrationDays * 86400L;
        // Registration is open only for the first 172,800 s of the week.
        return (week, unix < declareBy, declareBy, start + MarshalLifeSeconds);
    }

    /// <summary>The least-banned course, ties broken by a seeded order. Pure and total.</summary>
    public static int BanCourse(int poolSize, IEnumerable<int> bans, int week, ulong seed)
    {
        // An empty pool gives -1.
        if (poolSize <= 0) return -1;
        var counts = new int[poolSize];
        // Bans outside the pool are ignored.
        foreach (int b in bans) if (b >= 0 && b < poolSize) counts[b]++;
        // The tie order is hashed with the week, so it changes from week to week.
        return Enumerable.Range(0, poolSize).OrderBy(i => counts[i]).ThenBy(i => SplitMix.Mix(seed, (ulong)week, (ulong)i)).First();
    }

    /// <summary>The team time: the sum of the two lowest positive laps, or none with fewer than two.</summary>
    public static long? TeamTime(IEnumerable<long> memberLaps)
    { var two = memberLaps.Where(l => l > 0).OrderBy(l => l).Take(2).ToArray(); return two.Length == 2 ? two.Sum() : null; }
    /// <summary>m:ss.t, or h:mm:ss.t from an hour up.</summary>
    public static string Time(long ms)
    {
        // Negative times display as zero.
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // Tenths are truncated: 61,999 ms gives "1:01.9" and 3,725,400 ms gives "1:02:05.4".
        int tenths = t.Milliseconds / 100;
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm':'ss}.{tenths}" : $"{t:m':'ss}.{tenths}";
    }
}
