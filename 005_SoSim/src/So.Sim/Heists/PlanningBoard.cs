using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Encounters;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Heists
{
    /// A party's collaboration on a heist that is happening: the crew, the roles they hold, the
    /// phase, the finale leg, the prep and roles done and what each member contributed.
    public sealed class HeistRun
    {
        public Guid Key { get; init; }
        public string Heist { get; init; } = "";
        public List<Guid> Crew { get; } = new();

        public Dictionary<string, Guid> Roles { get; } = new(StringComparer.Ordinal);
        public Guid Leader { get; set; }
        public HeistPhase Phase { get; set; }

        public HeistStop Finale { get; set; }
        public HashSet<string> Done { get; } = new(StringComparer.Ordinal); // finished prep tasks and roles, as "prep:" and "role:" keys
        public Dictionary<string, double> Held { get; } = new(StringComparer.Ordinal);

        public uint BoardSystem { get; init; }
        public uint BoardBody { get; init; }
        public Guid Carrier { get; set; }
        public bool SceneOpened { get; set; }
        public Dictionary<Guid, double> Contribution { get; } = new();
        public HashSet<Guid> Present { get; } = new(); // co-presence, separate from contribution

        public string NpcKey { get; set; } = "";
        public string NpcName { get; set; } = "";
        public long Opened { get; init; }
        public string Result { get; set; } = "";
        public int Version { get; set; }

        public Dictionary<Guid, long> Paid { get; } = new();

        /// True once the run has ended: done, blown, walked or failed.
        public bool Over => Phase is HeistPhase.Done or HeistPhase.Blown or HeistPhase.Walked or HeistPhase.Failed;
        /// <summary>
        /// A member with no entry starts from zero.
        /// </summary>
        public void Credit(Guid member, double amount) =>
            Contribution[member] = Contribution.GetValueOrDefault(member) + amount;
    }

    /// One leg of a route: the system it stops at, the leg's number and when it starts and ends.
    public readonly record struct HeistStop(uint System, long Number, long Starts, long Ends);

    /// The planning phase's shared facts.
    public static class PlanningBoard
    {
        public static readonly string[] TargetKinds = { "celebrity", "route" };
        public static readonly string[] TaskKinds = { "papers", "contact", "gear", "route" };
        public static readonly string[] TaskVerbs = { "dock", "visit", "deliver", "silent" };
        public static readonly string[] Acts = { "hold", "loud", "silent", "scene", "deliver" };
        public static readonly string[] RoleIds = { "pilot", "breacher", "decoy", "fence", "runner", "lookout" };
        public static readonly string[] Places = { "stop", "stop_port", "next_stop", "near_stop", "fence", "board" };
        public static readonly string[] Ops = { "take", "done", "blown", "walk" };
        public static readonly string[] NeedsWords = { "", "friend" };
        public static readonly HeistPhase[] Ends =
            { HeistPhase.Done, HeistPhase.Blown, HeistPhase.Walked, HeistPhase.Failed };
        // Named flags live under this prefix and a heist's own name.
        public const string Notes = "heist.notes";
        public const string FlagPrefix = "enc.heist.";
        public const double PreparedDays = 3d;
        public const double LoudThreshold = 0.6;
        public const double LapseHours = 48d;
        public const int ScheduleShown = 6;
        public const double TaskUnits = 20d;
        public const double RoleUnits = 40d;
        public const double SecondUnits = 0.5;
        /// <summary>
        /// For a heist named "vault", the flag "schedule" becomes "enc.heist.vault.schedule".
        /// </summary>
        public static string Flag(string heist, string flag) => FlagPrefix + heist + "." + flag;
        public static string ScheduleFlag(string heist) => Flag(heist, "schedule");
        public static string Note(string word) => "notes/" + word + "/o/0";
        public static string BlurbWord(string heist) => "blurb_" + heist;
        public static string TaskWord(string heist, string task) => "task_" + heist + "_" + task;
        public static string ActWord(string heist, string role) => "act_" + heist + "_" + role;
        public static string EndWord(string heist, HeistPhase end) =>
            "end_" + heist + "_" + end.ToString().ToLowerInvariant();

        /// ``count`` distinct stops drawn from the candidates, in the order a seed gives; stops that
        /// ``accept`` turns down are skipped.
        public static uint[] RouteStops(IReadOnlyList<uint> candidates, int count, ulong seed, Func<uint, bool>? accept = null)
        {
            // Candidates are deduplicated and sorted first, so the same seed gives the same stops
            // whatever order or repeats the caller passes in.
            var pool = candidates.Distinct().OrderBy(c => c).ToList();
            var stops = new List<uint>();
            // The pool size is mixed into the seed, so a different candidate set gives a different
            // draw even under the same seed.
            var draw = new SplitMix(SplitMix.Mix(seed, 319831, (ulong)pool.Count));
            while (stops.Count < count && pool.Count > 0)
            {
                int i = (int)(draw.Next() % (ulong)pool.Count);
                uint pick = pool[i];
                // A turned-down pick leaves the pool as well, so the loop always ends; the result
                // is shorter than ``count`` when too few candidates pass.
                pool.RemoveAt(i);
                if (accept == null || accept(pick))
                {
                    stops.Add(pick);
                }
            }
            return stops.ToArray();
        }

        /// The systems a route's roll may pick from: every open system whose placement region is
        /// one of the target's regions.
        public static List<uint> RouteCandidates(HeistDef def, Galaxy galaxy)
        {
            var candidates = new List<uint>();
            foreach (uint id in galaxy.OpenSpace)
            {
                if (def.Target.Regions.Contains(EncounterVocabulary.Name(EncounterRegions.Placement(galaxy, id))))
                    candidates.Add(id);
            }
            return candidates;
        }

        /// The leg of a stop route in force at ``unix`` seconds, or ``ahead`` legs later. The route
        /// moves on every ``minutes`` minutes, at most once a minute, and each leg starts on a whole
        /// multiple of that step.
        public static HeistStop RouteStopAt(IReadOnlyList<uint> stops, double minutes, long unix, int ahead = 0)
        {
            if (stops.Count == 0)
            {
                return default;
            }
            // The step is at least 60 seconds. With 15 minutes the step is 900; at unix 2000 the
            // leg is 2, running 1800 to 2700, and with 3 stops it is the third stop.
            long step = Math.Max(60, (long)Math.Round(minutes * 60d));
            // Legs count from the unix epoch, so anyone with the same stops and minutes gets the
            // same leg. Times before zero count as leg 0.
            long leg = Math.Max(0, unix) / step + ahead;
            return new HeistStop(stops[(int)(leg % stops.Count)], leg, leg * step, (leg + 1) * step);
        }

        /// The nearest leg of a stop route whose stop is ``system``, at or after leg ``from``. The
        /// default stop when the route has no stops or never calls there.
        public static HeistStop NextRouteVisit(IReadOnlyList<uint> stops, double minutes, uint system, long from)
        {
            if (stops.Count == 0)
            {
                return default;
            }
            long step = Math.Max(60, (long)Math.Round(minutes * 60d));
            // Scanning ``stops.Count + 1`` legs covers a whole cycle of the route from ``from``.
            for (long leg = Math.Max(0, from); leg < from + stops.Count + 1; leg++)
            {
                if (stops[(int)(leg % stops.Count)] == system)
                {
                    return new HeistStop(system, leg, leg * step, (leg + 1) * step);
                }
            }
            return default;
        }

        /// The next ``count`` legs of a celebrity's route from the current tick, each leg's start and
        /// end converted to unix seconds at ``secondsPerTick``.
        public static List<HeistStop> CelebritySchedule(
            IReadOnlyList<int> route, int stopTicks, long tick, double secondsPerTick, long now, int count)
        {
            var schedule = new List<HeistStop>();
            if (route.Count == 0 || stopTicks <= 0)
            {
                return schedule;
            }
            // The first entry is the leg in progress, so its start can be before ``now``. With
            // stopTicks 10, tick 25, 2 seconds a tick and now 1000, leg 2 runs from 990 to 1010.
            long start = tick / stopTicks;
            for (int ahead = 0; ahead < count; ahead++)
            {
                long leg = start + ahead;
                long starts = now + (long)Math.Round((leg * stopTicks - tick) * secondsPerTick);
                long ends = now + (long)Math.Round(((leg + 1) * stopTicks - tick) * secondsPerTick);
                schedule.Add(new HeistStop((uint)route[(int)(leg % route.Count)], leg, starts, ends));
            }
            return schedule;
        }

        /// The first leg after the current one whose stop is ``system``; -1 when the celebrity runs
        /// no route or never calls there.
        public static long NextCelebrityLeg(IReadOnlyList<int> route, int stopTicks, long tick, uint system)
        {
            if (route.Count == 0 || stopTicks <= 0)
            {
                return -1;
            }
            long start = tick / stopTicks;
            // This starts one leg after the current one, so a celebrity already at ``system``
            // gives its next call there. A full cycle is checked.
            for (long leg = start + 1; leg <= start + route.Count; leg++)
            {
                if (route[(int)(leg % route.Count)] == system)
                    return leg;
            }
            return -1;
        }

        /// Whether the crew may launch: the run is in prep, the crew's size is within the heist's
        /// bounds and every role is held by a crew member. ``why`` names the refusal.
        public static bool CanLaunch(HeistDef def, HeistRun run, out string why)
        {
            why = "";
            // A run still at the enum's default phase reports "scope" and not "phase".
            if (run.Phase != HeistPhase.Prep) { why = run.Phase == default ? "scope" : "phase"; return false; }
            if (run.Crew.Count < def.CrewMin || run.Crew.Count > def.CrewMax) { why = "crew"; return false; }

            foreach (var r in def.Roles)
            {
                // A role whose holder has since left the crew counts as unfilled.
                if (!run.Roles.TryGetValue(r.Id, out var h) || !run.Crew.Contains(h)) { why = "roles"; return false; }
            }
            return true;
        }

        /// A role-holder may act when the scene reaches it and every listed role has acted before it.
        public static bool MayAct(HeistDef def, HeistRun run, HeistRoleDef role)
        {
            // Only "deliver" acts happen in the getaway; every other act happens only in the
            // finale.
            bool phase = (run.Phase == HeistPhase.Getaway && role.Act == "deliver")
                      || (run.Phase == HeistPhase.Finale && role.Act != "deliver");
            return phase
                && !run.Done.Contains("role:" + role.Id)
                && role.After.All(a => run.Done.Contains("role:" + a));
        }

        /// The heist's wanted time in minutes: ``Law.Minutes``, cut to ``Law.Route`` when that is
        /// shorter once a route prep task is done.
        public static double WantedMinutes(HeistDef def, HeistRun run)
        {
            bool found = def.Prep.Any(t => t.Kind == "route" && run.Done.Contains("prep:" + t.Id));
            // ``Math.Min`` means the route prep can only shorten the wanted time and never
            // lengthen it.
            return found ? Math.Min(def.Law.Route, def.Law.Minutes) : def.Law.Minutes;
        }

        /// The heist's take: its ``Take.Minutes`` paid at ``nphHour`` an hour, pooled for the crew
        /// by ``PartyRules.Pool``.
        public static long Pool(HeistDef def, int crew, double nphHour)
        {
            double hours = def.Take.Minutes / 60.0;
            // With ``Take.Minutes`` 90 and 1000 an hour, one share is 1500 before pooling.
            long one = (long)Math.Round(hours * nphHour);
            // An empty crew is pooled as one member.
            return PartyRules.Pool(one, Math.Max(1, crew));
        }

        /// Split the pool among the crew by ``PartyRules.Split``, from who was present and what each
        /// contributed.
        public static IReadOnlyDictionary<Guid, long> Split(HeistRun run, long pool)
            => PartyRules.Split(pool, run.Crew.Select(m => new PartyRules.Share(
                m, run.Present.Contains(m), run.Contribution.GetValueOrDefault(m))).ToList());

        /// The roles one person is holding, in board order.
        public static IEnumerable<HeistRoleDef> RolesOf(HeistDef def, HeistRun run, Guid member)
        {
            // Walking ``def.Roles`` keeps board order. One member may hold several roles.
            foreach (var role in def.Roles)
            {
                if (run.Roles.TryGetValue(role.Id, out var holder) && holder == member)
                {
                    yield return role;
                }
            }
        }

        /// Whether ``system`` may hold the board: the heist names board regions, the system lies
        /// outside the protected core and its region is one of them.
        public static bool BoardRegion(HeistDef def, Galaxy galaxy, uint system) =>
            def.Board.Regions.Length > 0
            && !galaxy.IsProtectedCore(system)
            && def.Board.Regions.Contains(EncounterVocabulary.Name(EncounterRegions.Of(galaxy, system)));
    }
}
