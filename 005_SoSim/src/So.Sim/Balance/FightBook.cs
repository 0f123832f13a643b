namespace So.Sim.Balance;

using System.Collections.Concurrent;
using So.Sim.Combat;
using So.Sim.Economy;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Social;
using So.Sim.Survey;
using So.Sim.World;

/// <summary>
/// The duel, end to end: pick two peoples' ships of one class, fit them through
/// <see cref="ArchetypeFit"/>, point them at each other, and pit them until one flees or dies.
///
/// Deterministic: jitter comes from a fixed mix of the spec key, and nothing reads the wall clock.
/// </summary>
public static class FightBook
{
    /// <summary>
    /// These are people keys. Sol's hulls are the reference for ClassAbove and FleetCount.
    /// </summary>
    public const string Sol = "sol";
    public const string Calcine = "ai";
    public const string Ossari = "organic";

    /// <summary>A side left with less than this fraction of its pool is not counted as the winner.</summary>
    public const double DeadHeat = 0.03;

    /// <summary>Hard stops in ticks.</summary>
    private const int DuelCap = 9000;   // 5 minutes
    /// <summary>
    /// At 30 ticks a second, the rate Measure divides by, this is 3 minutes.
    /// </summary>
    private const int EscapeCap = 5400;
    /// <summary>
    /// This is 90 seconds at 30 ticks a second.
    /// </summary>
    private const int DenyCap = 2700;
    /// <summary>
    /// This is 5 minutes at 30 ticks a second.
    /// </summary>
    private const int FleetCap = 9000;

    /// <summary>
    /// This order fixes the order of the cross pairs and of the matrix rows built from them.
    /// </summary>
    public static readonly string[] Peoples = { Sol, Calcine, Ossari };

    /// <summary>
    /// ClassAbove scans in this order and returns the first class one tier up.
    /// </summary>
    public static readonly string[] Classes =
        { "light_fighter", "gunship", "frigate", "destroyer", "cruiser", "battleship", "dreadnought" };

    /// <summary>
    /// The key itself is used when Origins has no name for it.
    /// </summary>
    public static string Name(string people) => So.Sim.Social.Origins.PeopleName(people) ?? people;

    /// <summary>The class one above <paramref name="cls"/> - the heavier ship a chaser commits.</summary>
    public static string? ClassAbove(string cls)
    {
        // Tiers come from Sol's hulls only. The result is null when cls has no Sol hull or no
        // class sits one tier up.
        var hull = HullOf(Sol, cls);
        foreach (var d in Classes)
        {
            var h = HullOf(Sol, d);
            if (h != null && hull != null && h.Tier == hull.Tier + 1) return d;
        }
        return null;
    }

    /// <summary>The hull people <paramref name="people"/> commissions for a class, as resolved by
    /// <see cref="OriginParity"/>.</summary>
    public static HullDef? HullOf(string people, string cls) => OriginParity.HullOf(people, cls);

    /// <summary>
    /// GetOrAdd can run its factory more than once under contention, but only one Lazy is stored,
    /// so For runs once per key. Keys use the hull id, so peoples sharing a hull share a plan.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Hull, Archetype Archetype, SkillLevel Level), Lazy<FitPlan>> Plans = new();

    /// <summary>The fit <see cref="ArchetypeFit"/> puts on <paramref name="cls"/> for an archetype at a
    /// builder level. Cached per (hull, archetype, level).</summary>
    public static FitPlan Plan(string people, string cls, Archetype archetype, SkillLevel level)
    {
        // This throws when the people has no hull for the class.
        var hull = HullOf(people, cls) ?? throw new InvalidOperationException($"no {people} {cls}");
        return Plans.GetOrAdd((hull.Id, archetype, level), _ => new Lazy<FitPlan>(
            () => ArchetypeFit.For(hull, archetype, level))).Value;
    }

    /// <summary>
    /// After a clear, the next Plan call rebuilds each fit.
    /// </summary>
    public static void Reset() => Plans.Clear();

    // ------------------------------ run ----------------------------------

    /// <summary>FNV-1a over the spec key, finished with SplitMix, to seed the jitter.</summary>
    internal static ulong Mix(string key)
    {
        // These are the 64-bit FNV-1a offset basis and prime. Each UTF-16 char is XORed in whole,
        // not by bytes.
        ulong h = 14695981039346656037UL;
        foreach (var c in key) { h ^= c; h *= 1099511628211UL; }
        return SplitMix(h);
    }

    internal static ulong SplitMix(ulong x)
    {
        // Overflow wraps here by design, so the mix gives the same bits on any build setting.
        unchecked
        {
            // These are the SplitMix64 increment and finaliser constants.
            x += 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }
    }

    /// <summary>
    /// The top 53 bits are scaled into [0, 1). This is exact in a double's mantissa and never
    /// reaches 1.
    /// </summary>
    private static double Unit(ref ulong state) { state = SplitMix(state); return (state >> 11) * (1.0 / (1UL << 53)); }

    private static int Heading(Vec2 from, Vec2 to) => FixedAngle.HeadingOf(to.X - from.X, to.Y - from.Y);

    /// <summary>Run one pairing to its end and measure it. The arena is discarded afterwards.
    /// <paramref name="observer"/> is called once per simulated tick after the ships have acted - it
    /// exists so a demo can record positions and events; the measurement runs identically with or
    /// without one.</summary>
    public static FightResult Run(FightSpec spec, Action<FightArena>? observer = null)
    {
        // The draws come in a fixed order: bearing0, then jitter, then bearing. Inserting a draw
        // shifts every later value and every stored hash.
        var rng = Mix(spec.Key);
        var arena = new FightArena();
        var bearing0 = Unit(ref rng) * Math.PI * 2;
        var along = new Vec2(Math.Cos(bearing0), Math.Sin(bearing0));
        // across is along turned a quarter turn, and ships are laid abreast on it.
        var across = new Vec2(-along.Y, along.X);
        // The jitter is uniform within ±20° of the facing.
        var jitter = (int)((Unit(ref rng) - 0.5) * FixedAngle.FromDegrees(40));
        var bearing = (int)(Unit(ref rng) * FixedAngle.FromDegrees(360));

        // A Run-mode Escape gets the full duel cap and a Run-mode Party the short deny cap. Other
        // kinds each get their own cap.
        var (cap, a) = spec.Kind switch
        {
            FightKind.Escape when spec.Mode == EscapeMode.Run => (DuelCap, Setup(arena, spec, along, across, jitter, bearing)),
            FightKind.Party when spec.Mode == EscapeMode.Run => (DenyCap, Setup(arena, spec, along, across, jitter, bearing)),
            FightKind.Escape => (EscapeCap, Setup(arena, spec, along, across, jitter, bearing)),
            FightKind.Party => (EscapeCap, Setup(arena, spec, along, across, jitter, bearing)),
            FightKind.Deny => (DenyCap, Setup(arena, spec, along, across, jitter, bearing)),
            FightKind.Fleet => (FleetCap, Setup(arena, spec, along, across, jitter, bearing)),
            _ => (DuelCap, Setup(arena, spec, along, across, jitter, bearing)),
        };
        // A chase ends when the hunted ship is out of the system: that is the measurement.
        var ends = spec.Kind == FightKind.Escape || spec.Kind == FightKind.Party;
        // In Run mode a jump or leaving does not end the fight early. It goes on until a side is
        // down or the cap is hit.
        var enforced = spec.Mode == EscapeMode.Run;
        while (arena.World.Tick < cap)
        {
            arena.Tick();
            // The observer runs before the end checks, so it also sees the final tick.
            observer?.Invoke(arena);
            if (ends && !enforced && (a.Jumped || arena.Out(a)))
                break;
            if (arena.SideDown(0) || arena.SideDown(1))
                break;
        }
        return Measure(arena, spec, a, cap);
    }

    private static FightShip Setup(FightArena arena, FightSpec spec, Vec2 along, Vec2 across, int jitter, int bearing)
    {
        var centre = Vec2.Zero;
        switch (spec.Kind)
        {
            case FightKind.Fleet:
                return Fleet(arena, spec, along, across);

            case FightKind.Escape or FightKind.Deny or FightKind.Party:
                return Hunted(arena, spec, along, across, jitter, bearing);

            default:
            {
                // RangeKm is multiplied by 1000 to give world units.
                var range = spec.RangeKm * 1000;
                var pa = centre + along * range;
                // The two ships get opposite jitter offsets, so a mirrored spec is laid out
                // symmetrically. Only side 0 takes the spec's durability; side 1 always gets 1.
                var a = arena.Add(Plan(spec.PeopleA, spec.ClassA, spec.FitA, spec.LevelA), 0, centre,
                    Heading(centre, pa) + jitter, spec.PilotA, durability: spec.PlantA, green: spec.Green);
                arena.Add(Plan(spec.PeopleB, spec.ClassB, spec.FitB, spec.LevelB), 1, pa,
                    Heading(pa, centre) - jitter, spec.PilotB, durability: 1, green: spec.Green);
                // Both sides know the enemy from the start, so a duel never waits on detection.
                arena.KnowEnemyAtStart(0);
                arena.KnowEnemyAtStart(1);
                return a;
            }
        }
    }

    /// <summary>The hunted ship on side 0, its hunters abreast on side 1 at the gap the mode asks for.</summary>
    private static FightShip Hunted(FightArena arena, FightSpec spec, Vec2 along, Vec2 across, int jitter, int bearing)
    {
        var sol = Plan(spec.PeopleA, spec.ClassA, spec.FitA, spec.LevelA);
        // What the hunters are: one enemy class, or the party's own (a tackle ship, peers, or peers
        // and the class above).
        var codes = spec.Party switch
        {
            PartyKind.Tackle => new[] { TackleClass(spec.PeopleB), "gunship" },
            PartyKind.Peers => new[] { spec.ClassA, spec.ClassA, spec.ClassA },
            PartyKind.Pinner => new[] { spec.ClassA, spec.ClassA, ClassAbove(spec.ClassA) ?? spec.ClassA },
            _ => new[] { spec.ClassB },
        };
        var picks = codes.Select(c => Plan(spec.PeopleB, c, spec.FitB, spec.LevelB)).ToArray();
        // Reach is the longest of the hunters', detection the longest of either side's.
        var fit = sol.NewFit();
        // Reach is the longer of gun and EMP reach, maximised over the hunters.
        var reach = picks.Max(p => { var g = Gunnery.Of(p.NewFit()); return Math.Max(g.Reach, g.EmpReach); });
        var radar = Math.Max(Sensors.DetectionRange(fit), picks.Max(p => Sensors.DetectionRange(p.NewFit())));
        // Sight starts 3000 beyond the longest detection range, so the first contact has to be
        // found. Cold starts at 90% of reach, just inside it. Bail and Run use the spec's range.
        var (minGap, trigger, pilot, callLine) = spec.Mode switch
        {
            EscapeMode.Sight => (radar + 3000, RunTrigger.OnSight, PilotKind.Idle, true),
            EscapeMode.Cold => (reach * 0.9, RunTrigger.OnStart, PilotKind.Idle, false),
            EscapeMode.Bail => (spec.RangeKm * 1000, RunTrigger.ShieldsGone, PilotKind.Hold, false),
            _ => (spec.RangeKm * 1000, RunTrigger.OnStart, PilotKind.Flee, false),
        };

        var s = arena.Add(sol, 0, Vec2.Zero, Heading(Vec2.Zero, along) + jitter, pilot, trigger, bearing, spec.PlantA);
        for (int i = 0; i < picks.Length; i++)
        {
            // Hunters are spaced 250 apart around the axis, so three hunters sit at -250, 0 and
            // 250.
            var at = along * minGap + across * (i - (picks.Length - 1) / 2.0) * 250;
            var stats = picks[i].NewFit().Stats;
            arena.Add(picks[i], 1, at, Heading(at, Vec2.Zero), spec.PilotB, RunTrigger.OnStart,
                velocity: callLine ? along * -stats.MaxSpeed : Vec2.Zero, green: spec.Green);
        }
        arena.KnowEnemyAtStart(1);
        // In Sight mode side 0 starts blind and has to detect the hunters itself.
        if (spec.Mode != EscapeMode.Sight) arena.KnowEnemyAtStart(0);
        return s;
    }

    /// <summary>The tackle ship committed against far prey: the interceptor, else the light fighter.</summary>
    public static string TackleClass(string people)
        => HullOf(people, "interceptor") == null ? "light_fighter" : "interceptor";

    private static FightShip Fleet(FightArena arena, FightSpec spec, Vec2 along, Vec2 across)
    {
        FightShip? first = null;
        var radius = Plan(spec.PeopleA, spec.ClassA, spec.FitA, spec.LevelA).Hull.Defenses.HitRadius;
        // The pitch uses side A's hull radius for both lines. A radius of 20 gives 120.
        var pitch = 60 + 3 * radius;
        for (int i = 0; i < spec.SizeA; i++)
        {
            var slot = across * ((i - (spec.SizeA - 1) / 2.0) * pitch);
            var s = arena.Add(Plan(spec.PeopleA, spec.ClassA, spec.FitA, spec.LevelA), 0, slot,
                Heading(slot, slot + along), spec.PilotA, durability: spec.PlantA);
            first ??= s;
        }

        for (int i = 0; i < spec.SizeB; i++)
        {
            var at = along * (spec.RangeKm * 1000) + across * ((i - (spec.SizeB - 1) / 2.0) * pitch);
            arena.Add(Plan(spec.PeopleB, spec.ClassB, spec.FitB, spec.LevelB), 1, at,
                Heading(at, at - along), spec.PilotB);
        }

        arena.KnowEnemyAtStart(0);
        arena.KnowEnemyAtStart(1);
        // This relies on SizeA being at least 1, which FleetCount guarantees for the matrix rows.
        return first!;
    }

    /// <summary>How many of <paramref name="people"/>'s ships match the appraisal of
    /// <paramref name="solCount"/> solar ships of the same class and fit - at least one.</summary>
    public static int FleetCount(string people, string cls, Archetype fit, SkillLevel level, int solCount)
    {
        var mySol = (double)solCount * Plan(Sol, cls, fit, level).Appraisal;
        // Worked example: 5 Sol ships at 1000 against a 1200 appraisal gives 5000 / 1200 ≈ 4.17,
        // rounded to 4. A value of 4.5 rounds to 5. Never fewer than 1.
        return Math.Max(1, (int)Math.Round(mySol / Plan(people, cls, fit, level).Appraisal, MidpointRounding.AwayFromZero));
    }

    // ----------------------------- measure --------------------------------

    private static FightResult Measure(FightArena arena, FightSpec spec, FightShip a, int cap)
    {
        // Ticks become seconds at 30 a second. A negative tick means it never happened and maps to
        // -1.
        double S(long tick) => tick < 0 ? -1 : tick / 30.0;
        var world = arena.World;
        var sideA = arena.Ships.Where(s => s.Side == 0).ToList();
        var sideB = arena.Ships.Where(s => s.Side == 1).ToList();

        // A ship is down when it was disabled and did not jump out. A side is down only when all
        // its ships are.
        static bool hip(FightShip s) => !s.Jumped && s.Disabled >= 0;
        var aDown = sideA.All(hip);
        var bDown = sideB.All(hip);

        double Left(List<FightShip> side)
        {
            double hp = 0, max = 0;
            foreach (var s in side)
            {
                // Ships that jumped leave both the remaining and the maximum pool.
                if (s.Jumped) continue;
                var d = world.GetDefenses(s.Id);
                var m = world.GetDefenseStats(s.Id);
                hp += d.Shield + d.Armour + d.Hull;
                max += m.ShieldMax + m.ArmourMax + m.HullMax;
            }
            // An empty or fully jumped side counts as 0 left.
            return max <= 0 ? 0 : hp / max;
        }

        var aLeft = Left(sideA);
        var bLeft = Left(sideB);
        // Only one side down decides it, and only if the side still up kept enough of its pool.
        var winner = aDown != bDown && !((bDown ? aLeft : bLeft) < DeadHeat) ? (bDown ? 0 : 1) : -1;
        // A draw needs both sides up and the side-0 ship still present.
        var draw = !aDown && !bDown && !a.Jumped;

        // Fighting time counted from the first hit either ship took.
        var firstHit = arena.Ships.Where(s => s.FirstHitTaken >= 0).Select(s => s.FirstHitTaken).DefaultIfEmpty(-1).Min();
        var end = world.Tick;
        var fought = firstHit < 0 ? 0 : S(end - firstHit);

        var appA = sideA.Sum(s => s.Plan.Appraisal);
        var appB = sideB.Sum(s => s.Plan.Appraisal);
        var hipA = sideA.Where(hip).ToList();
        var hipB = sideB.Where(hip).ToList();

        // Once side 0 has jumped or left the world, the share recorded at leaving is used.
        // Otherwise it is hull plus armour, without shields, over a divisor of at least 1.
        var hullShare = a.Jumped || !world.Contains(a.Id)
            ? a.HullShareAtLeave
            : (world.GetDefenses(a.Id).Hull + world.GetDefenses(a.Id).Armour)
              / Math.Max(1.0, world.GetDefenseStats(a.Id).HullMax + world.GetDefenseStats(a.Id).ArmourMax);

        // Geometry of the parting, against the longest-reaching hunter and the fastest hunter's speed:
        // the hunted ship's sensor range, and the separation with which it left.
        var runner = sideB.OrderBy(s => s.Plan.Guns.Reach).Last();
        var runnerSpeed = Math.Max(1.0, sideB.Max(s => s.Plan.NewFit().Stats.MaxSpeed));
        // Example: sighted at 12000 with a reach of 8000 and a speed of 400 gives 10. The value is
        // floored at 0, and -1 means never sighted.
        var suppressionMargin = a.RangeAtSight < 0 ? -1
            : Math.Max(0, a.RangeAtSight - Math.Max(runner.Guns.Reach, runner.Guns.EmpReach)) / runnerSpeed;
        var jumpMargin = a.Jumped && a.GapAtLeave >= 0
            ? Math.Max(0, a.GapAtLeave - Math.Max(runner.Guns.Reach, runner.Guns.EmpReach)) / runnerSpeed
            : -1;

        // The arguments are positional and must follow FightResult's order. sideB[0] stands for
        // the hunters' shield and sight times.
        return new FightResult(
            spec, winner, S(end), fought,
            S(a.Disabled), S(sideB.Select(s => s.Disabled).Where(d => d >= 0).DefaultIfEmpty(-1).Min()),
            S(a.ShieldGone), S(sideB[0].ShieldGone),
            S(a.InReachTicks), S(sideB.Max(s => s.InReachTicks)),
            a.Dry, sideB.Any(s => s.Dry), draw,
            a.Jumped, a.EmpTaken, a.PinTaken, a.WasDamped, a.FieldHeld,
            hullShare, suppressionMargin, jumpMargin,
            S(a.Jumped && a.ChargeStartTick >= 0 ? end - a.ChargeStartTick : -1),
            S(firstHit), S(a.FirstSight), S(sideB[0].FirstSight),
            aLeft, bLeft, appA, appB, hipA.Sum(s => s.Plan.Appraisal), hipB.Sum(s => s.Plan.Appraisal),
            hipA.Count, hipB.Count, arena.ShipTicks, world.Hash());
    }

    // ------------------------------ matrices ------------------------------

    public static List<FightSpec> Matrix(MatrixSet set)
    {
        var rows = new List<FightSpec>();
        // Adopt runs one seed over two classes. Seed s fights at vantage[s % 3], that is 3, 6 or
        // 15 km.
        int seeds = set == MatrixSet.Adopt ? 1 : 3;
        var levels = new[] { SkillLevel.Low, SkillLevel.Max };
        var fightClasses = set == MatrixSet.Adopt ? new[] { "gunship", "cruiser" } : Classes;
        // Each seed sets the pairing at its own range.
        var vantage = new[] { 3.0, 6, 15 };

        (string A, string B)[] ups = { (Sol, Calcine), (Sol, Ossari), (Calcine, Ossari) };
        // cross holds all nine ordered pairs, mirrors included. unequal drops the mirrors and
        // leaves six pairs. ups is the three unordered pairs.
        var cross = Peoples.SelectMany(a => Peoples.Select(b => (A: a, B: b))).ToArray();
        var unequal = cross.Where(p => p.A != p.B).ToArray();
        (Archetype A, Archetype B)[] styles =
        {
            (Archetype.Brawler, Archetype.Brawler), (Archetype.Line, Archetype.Line),
            (Archetype.Hunter, Archetype.Line), (Archetype.Line, Archetype.Hunter),
            (Archetype.Anchor, Archetype.Line), (Archetype.Line, Archetype.Anchor),
            (Archetype.Drone, Archetype.Line), (Archetype.Line, Archetype.Drone),
            (Archetype.Hunter, Archetype.Anchor), (Archetype.Anchor, Archetype.Hunter),
            (Archetype.Swarm, Archetype.Line), (Archetype.Line, Archetype.Swarm),
            (Archetype.Swarm, Archetype.Hunter), (Archetype.Hunter, Archetype.Swarm),
        };

        foreach (var cls in fightClasses)
        {
            foreach (var level in levels)
            {
                // Straight duels between the peoples, every style pairing.
                foreach (var u in ups)
                    foreach (var st in styles)
                        for (int s = 0; s < seeds; s++)
                            rows.Add(new FightSpec(FightKind.Duel, cls, cls, u.A, u.B, st.A, st.B, level, level,
                                PilotOf(st.A), PilotOf(st.B), s, vantage[s % 3]));

                // Each people against itself, the same fit on both sides.
                foreach (var p in Peoples)
                    foreach (var st in new[] { Archetype.Factory, Archetype.Line })
                        for (int s = 0; s < seeds; s++)
                            rows.Add(new FightSpec(FightKind.Mirror, cls, cls, p, p, st, st, level, level,
                                PilotKind.Hold, PilotKind.Hold, s, vantage[s % 3]));
            }

            // Builder level alone: the top level against the bottom, same hull and fit.
            foreach (var p in Peoples)
                for (int s = 0; s < seeds; s++)
                    rows.Add(new FightSpec(FightKind.Skill, cls, cls, p, p, Archetype.Line, Archetype.Line,
                        SkillLevel.Max, SkillLevel.Low, PilotKind.Hold, PilotKind.Hold, s, vantage[s % 3]));

            // Escape: every pairing over the mode grid - Sight, Cold and Bail - one seed for Sight.
            foreach (var level in levels)
                foreach (var p in cross)
                    foreach (var st in new[] { Archetype.Hunter, Archetype.Chaser, Archetype.Line })
                        foreach (var mode in new[] { EscapeMode.Sight, EscapeMode.Cold, EscapeMode.Bail })
                            for (int s = 0; s < (mode == EscapeMode.Sight ? 1 : seeds); s++)
                                rows.Add(new FightSpec(FightKind.Escape, cls, cls, p.A, p.B,
                                    Archetype.Line, st, level, level,
                                    PilotKind.Idle, PilotKind.Chase, s, 3, mode));

            // The same chase with the class above as the chaser.
            if (ClassAbove(cls) is { } heavier)
                foreach (var level in levels)
                    foreach (var p in unequal)
                        foreach (var st in new[] { Archetype.Hunter, Archetype.Chaser })
                            foreach (var mode in new[] { EscapeMode.Cold, EscapeMode.Bail })
                                for (int s = 0; s < Math.Min(seeds, 2); s++)
                                    rows.Add(new FightSpec(FightKind.Escape, cls, heavier,
                                        p.A, p.B, Archetype.Line, st, level, level,
                                        PilotKind.Idle, PilotKind.Chase, s, 3, mode));

            // Denial: an anchored ship against each chaser fit.
            foreach (var level in levels)
                foreach (var p in cross)
                    foreach (var st in new[] { Archetype.Hunter, Archetype.Chaser, Archetype.Line })
                        for (int s = 0; s < Math.Min(seeds, 2); s++)
                            rows.Add(new FightSpec(FightKind.Deny, cls, cls, p.A, p.B, Archetype.Anchor, st,
                                level, level, PilotKind.Flee, PilotKind.Chase, s, 2, EscapeMode.Deny));

            // Chases: a hunting ship against a holding line and against chasing fits.
            foreach (var level in levels)
                foreach (var p in cross)
                    foreach (var st in new[] { Archetype.Line, Archetype.Standoff })
                        foreach (var (foe, foePilot) in new[]
                        {
                            (Archetype.Line, PilotKind.Hold), (Archetype.Drone, PilotKind.Chase),
                            (Archetype.Standoff, PilotKind.Chase), (Archetype.Chaser, PilotKind.Chase),
                        })
                            for (int s = 0; s < Math.Min(seeds, 2); s++)
                                rows.Add(new FightSpec(FightKind.Chase, cls, cls, p.A, p.B, st, foe,
                                    level, level, PilotKind.Hunt, foePilot, s, vantage[s % 3]));

            // These are Brawler duels where side 0 hunts and side 1 holds, between different
            // peoples only.
            foreach (var level in levels)
                foreach (var p in unequal)
                    for (int s = 0; s < Math.Min(seeds, 2); s++)
                        rows.Add(new FightSpec(FightKind.Chase, cls, cls, p.A, p.B, Archetype.Brawler, Archetype.Brawler,
                            level, level, PilotKind.Hunt, PilotKind.Hold, s, vantage[s % 3]));

            // Parties: tackle, peers or pinners against the hunted ship, one seed when it runs.
            foreach (var level in levels)
                foreach (var p in unequal)
                    foreach (var party in new[] { PartyKind.Tackle, PartyKind.Peers, PartyKind.Pinner })
                        foreach (var mode in new[] { EscapeMode.Cold, EscapeMode.Bail, EscapeMode.Run })
                            foreach (var st in new[] { Archetype.Hunter, Archetype.Chaser })
                                for (int s = 0; s < (mode == EscapeMode.Run ? 1 : Math.Min(seeds, 2)); s++)
                                    rows.Add(new FightSpec(FightKind.Party, cls, cls, p.A, p.B,
                                        mode == EscapeMode.Run ? Archetype.Standoff : Archetype.Line, st,
                                        level, level, PilotKind.Idle, PilotKind.Chase, s, 3, mode, party));
        }

        // Each people's class against its own class above.
        foreach (var cls in fightClasses)
        {
            // The top class has no class above and is skipped.
            var above = ClassAbove(cls);
            if (above == null) continue;
            foreach (var p in Peoples)
                foreach (var level in levels)
                    foreach (var fit in new[] { Archetype.Factory, Archetype.Line })
                        for (int s = 0; s < seeds; s++)
                            rows.Add(new FightSpec(FightKind.Tier, cls, above, p, p, fit, fit, level, level,
                                PilotKind.Hold, PilotKind.Hold, s, vantage[s % 3]));
        }

        // Fleets of equal appraisal, see FleetCount.
        foreach (var cls in set == MatrixSet.Adopt ? new[] { "cruiser" } : new[] { "gunship", "cruiser", "battleship" })
            foreach (var (a, b) in ups)
                foreach (var size in set == MatrixSet.Adopt ? new[] { 5 } : new[] { 5, 20 })
                    foreach (var level in levels)
                        foreach (var fit in new[] { Archetype.Factory, Archetype.Line })
                            for (int s = 0; s < seeds; s++)
                                rows.Add(new FightSpec(FightKind.Fleet, cls, cls, a, b, fit, fit, level, level,
                                    PilotKind.Hold, PilotKind.Hold, s, 6,
                                    SizeA: FleetCount(a, cls, fit, level, size),
                                    SizeB: FleetCount(b, cls, fit, level, size)));
        return rows;
    }

    /// <summary>
    /// Archetypes not listed here are flown with Hold.
    /// </summary>
    public static PilotKind PilotOf(Archetype a) => a switch
    {
        Archetype.Brawler => PilotKind.Close,
        Archetype.Standoff => PilotKind.Kite,
        Archetype.Hunter => PilotKind.Hunt,
        _ => PilotKind.Hold,
    };

    public static FightResult[] RunAll(IReadOnlyList<FightSpec> specs, int threads = 0)
    {
        // Every plan is resolved before the threads start; after this the runs only read cached plans.
        foreach (var s in specs) { Plan(s.PeopleA, s.ClassA, s.FitA, s.LevelA); Plan(s.PeopleB, s.ClassB, s.FitB, s.LevelB); }

        var results = new FightResult[specs.Count];
        // This is read on the calling thread before the workers start.
        var catalogs = So.Catalog.CatalogSet.Current;
        System.Threading.Tasks.Parallel.For(0, specs.Count,
            new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = threads > 0 ? threads : Environment.ProcessorCount,
            },
            i =>
            {
                // The scope carries the caller's catalogue set onto the worker thread.
                using var _ = So.Catalog.CatalogSet.Use(catalogs);
                // Each run writes only its own index, so results match the order of specs however
                // the threads are scheduled.
                results[i] = Run(specs[i]);
            });
        return results;
    }

    public static ulong HashOf(IEnumerable<FightResult> results)
    {
        unchecked
        {
            ulong h = 14695981039346656037UL;
            // This is an order-sensitive fold: the same results in another order give a different
            // hash.
            foreach (var r in results) { h ^= r.Hash; h = SplitMix(h); }
            return h;
        }
    }
}
