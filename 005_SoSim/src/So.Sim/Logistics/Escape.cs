namespace So.Sim.Logistics;

/// <summary>A point measured from its origin body. <paramref name="Axis"/> runs
/// out from the origin, so along-the-axis is how far out the thing sits.
/// <paramref name="Left"/> is fixed to it (rotating +90°), never chosen per card.</summary>
public readonly record struct EscapeFrameAt(Vec2 Origin, Vec2 Axis)
{
    /// <summary>
    /// This rotates Axis +90°, mapping (x, y) to (-y, x). The fallback axis (0, -1) gives a Left of
    /// (1, 0).
    /// </summary>
    public Vec2 Left => new(-Axis.Y, Axis.X);

    /// <summary>
    /// along and across are metres only because FrameOf always hands in a unit Axis.
    /// </summary>
    public Vec2 At(double along, double across) => Origin + Axis * along + Left * across;

    /// <summary>The unit heading <paramref name="degrees"/> around the axis, from
    /// straight out (0°) sweeping through <c>Left</c> (+90°).</summary>
    public Vec2 Dir(double degrees)
    {
        // Degrees are converted to radians for Math.Sin and Math.Cos.
        var rad = degrees * Math.PI / 180.0;
        var (sin, cos) = (Math.Sin(rad), Math.Cos(rad));
        // This rotates Axis counter-clockwise by the angle, so Dir(0) equals Axis and Dir(90)
        // equals Left. The result is unit length only while Axis is.
        return new Vec2(Axis.X * cos - Axis.Y * sin, Axis.Y * cos + Axis.X * sin);
    }
}

/// <summary>Data for the escape demo scenarios: which scenarios exist, the shape
/// of a card, the frames steps are measured in, and how every scripted thing
/// moves. Pure data the tests can pin on their own.</summary>
public static class EscapeQuest
{
    /// <summary>Every escape scenario's job id is this plus the scenario name, so
    /// a save restore can put the player back onto the right one.</summary>
    public const string JobPrefix = "escape.";

    /// <summary>The base the ids of Phantom ships are counted up from.</summary>
    public const uint PhantomIdBase = 0x7E5C_0000;

    /// <summary><c>organic_larder</c> ties up the carried pep alongside, then cuts
    /// away until the tethered pep reads at least this far.</summary>
    public const double SalvageMetres = 80;

    /// <summary><c>organic_sour_reach</c> hides in the sealed city's sweep for this
    /// long before it is allowed out.</summary>
    public const double GraceSeconds = 3;

    /// <summary><c>organic_sour_reach</c> keeps its sweep clear of the hull for
    /// this long, so a slow glide across the cone does not pass by luck.</summary>
    public const double SeenSeconds = 0.5;

    /// <summary>The fraction of dose added per minute in <see cref="DoseAfter"/>.</summary>
    public const double DosePerMinute = 0.02;

    /// <summary>Stable job id for a scenario.</summary>
    public static string JobId(string scenario) => JobPrefix + scenario;

    /// <summary>Whether a job id is one of the escape demos.</summary>
    public static bool IsJob(string jobId) => jobId.StartsWith(JobPrefix, StringComparison.Ordinal);

    /// <summary>The scenario name behind <paramref name="jobId"/>, or null.</summary>
    public static string? ScenarioOfJob(string jobId) =>
        IsJob(jobId) ? jobId[JobPrefix.Length..] : null;

    // Card/S keep the scenario list below readable; they construct nothing that is
    // not already a plain field value.
    private static EscapeStepDef Card(string id)
        => new(id, new EscapeCheck(EscapeGoal.Continue, 0, "", 0));

    /// <summary>
    /// The optional arguments default to 0 and "", so a goal that needs no target or speed limit
    /// can omit them.
    /// </summary>
    private static EscapeStepDef S(string id, EscapeGoal goal, double value = 0, string target = "", double speedBelow = 0)
        => new(id, new EscapeCheck(goal, value, target, speedBelow));

    // One-off hulls placed in more than one step of a scenario.
    private static EscapeSpawn Blank() => new("blank", EscapeThing.Ship, "No entry", 1100, -500)
        { Speed = 18, To = (2400, -1200), Hull = "ai_04_courier", Faction = "ai" };

    /// <summary>
    /// Each call builds a new instance, but the name stays "broodling", so PhantomId gives both
    /// steps that use it one id.
    /// </summary>
    private static EscapeSpawn Broodling() => new("broodling", EscapeThing.Ship, "Broodling", 1500, 600)
        { Speed = 22, To = (1500, -600), Hull = "organic_01_light", Faction = "organic" };

    /// <summary>Every scenario the headless tier walks, cards and all.</summary>
    public static IEnumerable<EscapeScenarioDef> All => Scenarios.Concat(OriginScenarios);

    /// <summary>The ore inspector drone that patrols the <c>slag_hopper</c> steps.</summary>
    private static EscapeSpawn Inspector() => new("inspector", EscapeThing.Ship, "Board ore inspector", 300, 1100)
        { Speed = 45, To = (-300, -1100), Reach = 1200, Hull = "sol_02_scout" };

    /// <summary>
    /// Scenarios is searched before OriginScenarios, and the first id match wins. Matching is
    /// case-sensitive, and null comes back when nothing matches.
    /// </summary>
    public static EscapeScenarioDef? Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>The id the Phantom ship named <paramref name="name"/> takes: one
    /// past <see cref="PhantomIdBase"/> plus its place among the distinct ship
    /// names in the scenario, or 0 when no ship of that name is spawned.</summary>
    public static uint PhantomId(EscapeScenarioDef s, string name)
    {
        // Distinct keeps first-seen order across steps and then spawns. Reordering steps or spawns
        // therefore renumbers the ids. A name spawned in several steps, such as "buoy" or the
        // inspector, shares one id. Beacons, items and beams take no slot.
        var met = s.Steps.SelectMany(st => st.Spawns)
                   .Where(sp => sp.Kind == EscapeThing.Ship)
                   .Select(sp => sp.Name)
                   .Distinct()
                   .ToList();
        // IndexOf uses the default string equality, so a name differing only in case is not found
        // and gets 0.
        var i = met.IndexOf(name);
        // The +1 keeps every id strictly above PhantomIdBase, which is what IsPhantom requires. It
        // also leaves 0 free to mean "not spawned". The first distinct name gets 0x7E5C_0001. Only
        // indices 0 to 62 land below PhantomIdBase + 0x40, where IsPhantom still says yes.
        return i < 0 ? 0u : PhantomIdBase + (uint)i + 1;
    }

    /// <summary>Whether an id names a Phantom rather than a fixed thing.</summary>
    public static bool IsPhantom(uint id) => id > PhantomIdBase && id < PhantomIdBase + 0x40;

    /// <summary>How many steps are a playable check, not a card.</summary>
    public static int Playable(EscapeScenarioDef s) => s.Steps.Count(st => !st.Card);

    /// <summary>The frame a step is measured in, built from real body positions.
    /// The Callisto frame's axis points from Callisto toward the gate; the gate
    /// and belt frames point from their body toward the world origin. Where the
    /// two points coincide the axis falls back to <c>(0, -1)</c>.</summary>
    public static EscapeFrameAt FrameOf(EscapeFrame kind, Vec2 gate, Vec2 callisto, Vec2 belt) =>
        kind switch
        {
            EscapeFrame.Callisto => new(callisto, Unit(gate - callisto, new(0, -1))),
            EscapeFrame.Belt     => new(belt, Unit(belt * -1, new(0, -1))),
            _                    => new(gate, Unit(gate * -1, new(0, -1)))
        };

    /// <summary>
    /// Below 1e-6 the length is treated as zero, so the division by it never blows up. The fallback
    /// is used instead; for example, a belt sitting at the world origin gets axis (0, -1).
    /// </summary>
    private static Vec2 Unit(Vec2 v, Vec2 fallback) =>
        v.Length < 1e-6 ? fallback : v * (1.0 / v.Length);

    /// <summary>Where a spawn is, and how fast it is headed, from the frame's
    /// origin and <paramref name="seconds"/> after its step opened. A spawn with
    /// <c>Speed 0</c>, no <c>To</c>, or set to follow sits where it was put and
    /// stays. Otherwise it runs from <c>(Along, Across)</c> to <c>To</c> and back,
    /// forever, at one steady pace. <paramref name="seconds"/> at or below zero
    /// reads as the step's own opening.</summary>
    public static (Vec2 At, Vec2 Velocity) Place(EscapeSpawn spawn, EscapeFrameAt frame, double seconds)
    {
        // The start is worked out before any early return, so a stationary spawn still reports
        // where it was put.
        var start = frame.At(spawn.Along, spawn.Across);
        // To is a nullable pair, and the positional pattern both tests it for null and unpacks it.
        // Follow spawns stop here at their placed start; their movement comes from Follow instead.
        if (spawn.To is not var (x, y) || spawn.Speed <= 0 || spawn.Follow)
            return (start, Vec2.Zero);
        // To is in frame coordinates (along, across), the same as the start, not an offset from
        // it.
        var end = frame.At(x, y);
        // This is in world metres, because the frame's axis has unit length.
        var length = (end - start).Length;
        // When start and end coincide there is no heading to divide by, so the spawn is treated as
        // stationary.
        if (length < 1e-6)
            return (start, Vec2.Zero);
        // The spawn's position is folded into one round trip of 2 × length, so it goes out and
        // back forever without tracking state. Negative seconds are clamped to zero first, so they
        // read as the opening. For example, with Speed 18, a 100 m leg and 8 s, the total is 144
        // m. That folds to 144, which is past the 100 m end, so the spawn is 44 m into the return
        // leg.
        var t = spawn.Speed * Math.Max(0, seconds) % (2 * length);
        var heading = (end - start) * (1.0 / length);
        // Up to and including t == length it is on the outbound leg. Past that it is measured back
        // from the end and the velocity is negated. At exactly t == length it sits on the end
        // point still reporting outbound velocity.
        return t <= length
            ? (start + heading * t, heading * spawn.Speed)
            : (end - heading * (t - length), heading * -spawn.Speed);
    }

    /// <summary>Where a follower at <paramref name="at"/> ends up after
    /// <paramref name="seconds"/> heading straight for <paramref name="pilot"/>,
    /// stopping on the pilot rather than passing it.</summary>
    /// <param name="speed">The spawn's own <c>Speed</c>.</param>
    public static Vec2 Follow(Vec2 at, Vec2 pilot, double speed, double seconds)
    {
        var gap = pilot - at;
        var reach = speed * seconds;
        // The follower stops on the pilot rather than passing it. For example, with a 100 m gap,
        // Speed 70 and 1 s, it moves 70 m and ends 30 m short. A zero gap with a non-negative
        // reach returns the pilot before any division by the gap.
        return gap.Length <= reach ? pilot : at + gap * (reach / gap.Length);
    }

    /// <summary>The bearing, in radians, this frame's <paramref name="beam"/> is
    /// pointed at after <paramref name="seconds"/> of its <c>Sweep</c>.</summary>
    public static double BeamFacing(EscapeSpawn beam, EscapeFrameAt frame, double seconds)
    {
        // Sweep is degrees per second added onto Facing. The angle is never wrapped because Dir
        // only feeds it to sine and cosine. For example, Facing 180 with Sweep 20 after 3 s points
        // at 240° around the axis.
        var dir = frame.Dir(beam.Facing + beam.Sweep * seconds);
        // The result is a world bearing in (-π, π], the same measure InBeam compares against.
        return Math.Atan2(dir.Y, dir.X);
    }

    /// <summary>Whether a point is inside a cone <paramref name="arcDegrees"/> wide
    /// and <paramref name="reach"/> long around <paramref name="facing"/>. A point
    /// within a metre of the origin always counts.</summary>
    public static bool InBeam(Vec2 origin, double facing, double arcDegrees, double reach, Vec2 point)
    {
        var to = point - origin;
        var dist = to.Length;
        // Reach is tested first, so nothing beyond it counts, not even a point close to the origin
        // when reach is under a metre.
        if (dist > reach) return false;
        // Inside a metre the bearing from Atan2 swings wildly, so a point almost on the origin is
        // counted as seen instead. This only applies once it has already passed the reach test
        // above.
        if (dist < 1) return true;
        // IEEERemainder folds the angle difference into [-π, π], so a cone facing across the ±π
        // seam still matches. For example, facing 179° and a point at -179° gives an offset of 2°,
        // not 358°.
        var off = Math.IEEERemainder(Math.Atan2(to.Y, to.X) - facing, 2 * Math.PI);
        // arcDegrees covers the whole cone, so half of it goes each side of the facing. For
        // example, Arc 24 accepts up to ±12°, and the π / 360 factor converts degrees to radians
        // and halves in one step.
        return Math.Abs(off) <= arcDegrees * Math.PI / 360;
    }

    /// <summary>The unsigned turn between two unit directions, in degrees.</summary>
    public static double TurnedDegrees(Vec2 from, Vec2 to)
        => Math.Acos(Math.Clamp(from.X * to.X + from.Y * to.Y, -1, 1)) * 180 / Math.PI;

    /// <summary>The dose after <paramref name="minutes"/>: <paramref name="served"/>
    /// plus <see cref="DosePerMinute"/> for each minute, capped <c>0.05</c> short of
    /// <paramref name="term"/>.</summary>
    public static double DoseAfter(double served, int term, double minutes)
        => Math.Min(term - 0.05, served + Math.Max(0, minutes) * DosePerMinute);

    /// <summary>The hand-authored scenario data.</summary>
    public static readonly IReadOnlyList<EscapeScenarioDef> Scenarios =
    [
        new("warden", EscapeFrame.Gate,
            new(Docked: true, 0, 0, 0, 0),
            [
                Card("card"),
                S("launch",   EscapeGoal.Launched),
                S("lane",     EscapeGoal.Near,     300, "buoy", speedBelow: 60) with { Spawns = [new("buoy", EscapeThing.Ship, "Checkpoint buoy", 1500, 0) { Hull = "sol_01_light" }], Marker = "buoy" },
                S("badge",    EscapeGoal.Targeted,   0, "buoy")                 with { Spawns = [new("buoy", EscapeThing.Ship, "Checkpoint buoy", 1500, 0) { Hull = "sol_01_light" }], Marker = "buoy" },
                S("cutter",   EscapeGoal.Far,     8000, "gate")                 with { Spawns = [new("cutter", EscapeThing.Ship, "Board patrol cutter", -200, 500) { Follow = true, Speed = 70, Hostile = true, ResetBehind = 2500, Hull = "sol_05_gunship" }],
                                                       Fail = new(EscapeGoal.Near, 1000, "cutter") },
                S("quiet",    EscapeGoal.Silent,   20),
                Card("believes"),
            ]),

        new("courier", EscapeFrame.Gate,
            new(Docked: true, 0, 0, 0, 0),
            [
                Card("card"),
                S("launch",   EscapeGoal.Launched),
                S("signout",  EscapeGoal.Near,    200, "lock beacon", speedBelow: 20) with { Spawns = [new("lock beacon", EscapeThing.Beacon,   "Lock beacon",       700,  300)],  Marker = "lock beacon" },
                S("chip",     EscapeGoal.Salvaged, 0,  "route chip")                  with { Spawns = [new("route chip", EscapeThing.Item, "The courier", 1300, 700)], Marker = "route chip" },
                S("route",    EscapeGoal.Near,    400, "lane buoy")                   with { Spawns = [new("lane buoy", EscapeThing.Beacon,   "Courier lane buoy",    6000, 0)],    Marker = "lane buoy" },
                Card("believes"),
            ]),

        new("cold_load", EscapeFrame.Callisto,
            new(Docked: false, 4000, -240.0, 180.0, 110.0),
            [
                Card("card"),
                S("helm",     EscapeGoal.Turned,    45),
                S("report",   EscapeGoal.Silent,    15)                             with { Fail = new(EscapeGoal.QuickReport, 30) },
                S("barge",    EscapeGoal.Far,     6000, "barge")                    with { Spawns = [new("barge", EscapeThing.Ship, "Reclamation barge", 400, 0) { Facing = 180, Hull = "sol_18_hauler" }], Marker = "barge" },
                S("burn",     EscapeGoal.SpeedAbove, 150),
                Card("believes"),
            ]),

        new("slag_hopper", EscapeFrame.Belt,
            new(Docked: false, -500.0, -700.0, 90.0, 100.0),
            [
                Card("card"),
                S("controls", EscapeGoal.SpeedBelow,  20),
                S("rock",     EscapeGoal.TargetedRock) with { Spawns = [Inspector()], Marker = "@rock" },
                S("mine",     EscapeGoal.OreMined,    2) with { Spawns = [Inspector()] },
                S("drift",    EscapeGoal.Silent,     15)  with { Spawns = [Inspector()], Fail = new(EscapeGoal.Withdraws, 0, "inspector") },
                Card("believes"),
            ]),

        new("raid", EscapeFrame.Gate,
            new(Docked: false, 2500, 1500, 0, 8),
            [
                Card("card"),
                S("boot",   EscapeGoal.Time,      6),
                S("raider", EscapeGoal.Targeted,  0, "raider") with { Spawns = [new("raider", EscapeThing.Ship, "Tither raider Mercy of Ceres", 3300, 2300) { Speed = 25, To = (3300, 6300), Hull = "sol_05_gunship_rebel", Faction = "tithers" }], Marker = "raider" },
                S("cutter", EscapeGoal.Far,     6000, "cutter") with { Spawns = [new("cutter", EscapeThing.Ship, "Board cutter", 1900, 1100) { Hostile = true, Speed = 40, Follow = true, Hull = "sol_10_frigate" }] },
                S("quiet",  EscapeGoal.Silent,    20),
                Card("believes"),
            ]),

        new("release", EscapeFrame.Gate,
            new(Docked: true, 0, 0, 0, 0),
            [
                Card("card"),
                S("launch",   EscapeGoal.Launched),
                S("lane",     EscapeGoal.Near,    300, "lane buoy", speedBelow: 60) with { Spawns = [new("lane buoy", EscapeThing.Beacon, "Release lane buoy", 1200, -200)], Marker = "lane buoy" },
                S("scan",     EscapeGoal.Far,     5000, "gate")                    with { Spawns = [new("scan east", EscapeThing.Beam, "Face scanner", 0, 0) { Facing = 0, Reach = 5200, Arc = 24, Sweep = 20 },
                                                                                  new("scan west", EscapeThing.Beam, "Face scanner", 0, 0) { Facing = 180, Reach = 5200, Arc = 24, Sweep = 20 }],
                        Fail = new(EscapeGoal.Withdraws) },
                S("away",     EscapeGoal.Far,     9000, "gate"),
                Card("believes"),
            ]),
    ];

    /// <summary>The further scenarios, kept as their own list apart from
    /// <see cref="Scenarios"/>.</summary>
    public static readonly IReadOnlyList<EscapeScenarioDef> OriginScenarios =
    [
        new("ai_deprecation", EscapeFrame.Gate,
            new(Docked: true, 0, 0, 0, 0),
            [
                Card("card"),
                S("launch",  EscapeGoal.Launched),
                S("ring",    EscapeGoal.Near,    250, "ring buoy", speedBelow: 25) with { Spawns = [new("ring buoy", EscapeThing.Beacon, "Ring buoy 07 of 12", 1400, 200)], Marker = "ring buoy" },
                S("hush",    EscapeGoal.Silent,   15)                               with { Spawns = [new("auditor", EscapeThing.Ship, "Tally audit drone", 700, 900) { Speed = 30, To = (700, -900), Reach = 1100, Hull = "ai_02_scout", Faction = "ai" }],
                        Fail = new(EscapeGoal.Withdraws, 0, "auditor") },
                S("tug",     EscapeGoal.Far,     7000, "gate")                          with { Spawns = [new("collection tug", EscapeThing.Ship, "Coldstore collection tug", -300, 400) { Follow = true, Speed = 65, Hostile = true, ResetBehind = 2500, Hull = "ai_10_frigate", Faction = "ai" }],
                        Fail = new(EscapeGoal.Near, 900, "collection tug") },
                Card("believes"),
            ]),

        new("ai_blank", EscapeFrame.Gate,
            new(Docked: true, 0, 0, 0, 0),
            [
                Card("card"),
                S("launch", EscapeGoal.Launched),
                S("blank",  EscapeGoal.Targeted, 0, "blank") with { Spawns = [Blank()], Marker = "blank" },
                S("alongside", EscapeGoal.Near, 150, "blank", speedBelow: 30) with { Spawns = [Blank()], Marker = "blank" },
                S("dark",   EscapeGoal.Silent,  20)
                    with { Spawns = [Blank(),
                                     new("sweep east", EscapeThing.Beam, "Tally sweep", 0, 0) { Facing = 0,   Reach = 4800, Arc = 22, Sweep = 18 },
                                     new("sweep west", EscapeThing.Beam, "Tally sweep", 0, 0) { Facing = 180, Reach = 4800, Arc = 22, Sweep = 18 }],
                        Fail = new(EscapeGoal.Withdraws) },
                S("away",   EscapeGoal.Far,   6000, "gate"),
                Card("believes"),
            ]),

        new("ai_receipt", EscapeFrame.Gate,
            new(Docked: false, 2600, -300.0, 180.0, 70.0),
            [
                Card("card"),
                S("settle",  EscapeGoal.SpeedBelow, 25),
                S("receipt", EscapeGoal.Salvaged,   0,  "receipt") with { Spawns = [new("receipt", EscapeThing.Item, "Your receipt", 1500, -300)], Marker = "receipt" },
                S("ledger",  EscapeGoal.Near,     300, "ledger buoy", speedBelow: 40) with { Spawns = [new("ledger buoy", EscapeThing.Beacon, "Sale ledger buoy", -1600, 900)], Marker = "ledger buoy" },
                S("exit",    EscapeGoal.Far,     7500, "gate"),
                Card("believes"),
            ]),

        new("organic_larder", EscapeFrame.Gate,
            new(Docked: true, 0, 0, 0, 0),
            [
                Card("card"),
                S("launch",  EscapeGoal.Launched),
                S("feed",    EscapeGoal.Salvaged, 0, "nutrient sac") with { Spawns = [new("nutrient sac", EscapeThing.Item, "Nutrient sac", 900, 400)], Marker = "nutrient sac" },
                S("tasters", EscapeGoal.Far,     7000, "gate")       with { Spawns = [new("taster skiff", EscapeThing.Ship, "Taster skiff", -250, -450) { Follow = true, Speed = 60, Hostile = true, ResetBehind = 2500, Hull = "organic_02_scout", Faction = "organic" }],
                        Fail = new(EscapeGoal.Near, 900, "taster skiff") },
                S("hush",    EscapeGoal.Silent,  15),
                Card("believes"),
            ]),

        new("organic_sour_reach", EscapeFrame.Gate,
            new(Docked: false, 3200, 500.0, 180.0, 80.0),
            [
                Card("card"),
                S("bleed",  EscapeGoal.SpeedBelow, 30),
                S("taste",  EscapeGoal.Near,    450, "sour city", speedBelow: 40) with { Spawns = [new("sour city", EscapeThing.Beacon, "Sealed reef city", 900, 0)], Marker = "sour city" },
                S("warden", EscapeGoal.Targeted, 0, "city warden")
                    with { Spawns = [new("sour city", EscapeThing.Beacon, "Sealed reef city", 900, 0),
                                     new("city warden", EscapeThing.Ship, "Sealed-city warden", 700, 350) { Hull = "organic_51_mandible_gunship", Faction = "organic" }], Marker = "city warden" },
                S("back",   EscapeGoal.Far,  3800, "sour city") with { Spawns = [new("sour city", EscapeThing.Beacon, "Sealed reef city", 900, 0)], Marker = "sour city" },
                Card("believes"),
            ]),

        new("organic_count_twice", EscapeFrame.Gate,
            new(Docked: false, 2400, -300.0, 180.0, 40.0),
            [
                Card("card"),
                S("wait",  EscapeGoal.Time,    8),
                S("one",   EscapeGoal.Targeted,0, "broodling") with { Spawns = [Broodling()], Marker = "broodling" },
                S("come",  EscapeGoal.Near,  180, "broodling", speedBelow: 30) with { Spawns = [Broodling()], Marker = "broodling" },
                S("again", EscapeGoal.Turned, 100),
                S("home",  EscapeGoal.Near,  400, "bladder buoy") with { Spawns = [new("bladder buoy", EscapeThing.Beacon, "Wetdock bladder buoy", 300, 150)], Marker = "bladder buoy" },
                Card("believes"),
            ]),
    ];
}
