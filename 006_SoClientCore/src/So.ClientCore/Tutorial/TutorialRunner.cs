using So.Contracts;
using So.Sim;
using So.Sim.Colonies;
using So.Sim.Combat;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Loss;
using So.Sim.Mining;
using So.Sim.World;
using BodyKind = So.Sim.World.BodyKind;

namespace So.ClientCore.Tutorial;

/// <summary>How a line of the territory card is shown.</summary>
public enum CardTone { Plain, Dim, Good, Warning }

/// <summary>
/// Runs one lesson on a world of its own (as <see cref="OfflineRange"/> does): the sector tick,
/// the lesson's bodies, rocks and drones, and the player's ship. Each tick the player's input is
/// stepped, then the current step's condition is read off the world and the view; when it holds,
/// the next step starts, and after the last the lesson is <see cref="Completed"/>.
/// </summary>
public sealed partial class TutorialRunner
{
    /// <summary>How close "near" a place or ship is.</summary>
    public const double NearReach = 300;

    /// <summary>How far "far" from a place or ship is.</summary>
    public const double FarReach = 2000;

    /// <summary>Speed a "speed_above" step asks for when it names none.</summary>
    public const double DefaultSpeedAbove = 50;

    /// <summary>Speed a "speed_below" step asks for when it names none.</summary>
    public const double DefaultSpeedBelow = 5;

    /// <summary>How far a "turned" step asks the nose to swing, in degrees.</summary>
    public const double TurnDegrees = 45;

    private readonly Dictionary<string, ShipId> _drones = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, SpawnDef> _droneDefs = new();
    private readonly List<Ledger> _stepLedgers = new();
    private Galaxy? _galaxy;
    private StarSystem? _here;

    public TutorialRunner(Lesson lesson)
    {
        Lesson = lesson;
        FleetControl = new TutorialFleetControl(this);
        Restart();
    }

    public Lesson Lesson { get; }
    public OriginFraming? Framing { get; set; }
    public SectorWorld World { get; private set; } = new(0);
    public ShipId Player { get; private set; }
    public int StepIndex { get; private set; }
    /// <summary>
    /// Reading Step after the last step has passed stays on the last step.
    /// </summary>
    public Step Step => Lesson.Steps[Math.Min(StepIndex, Lesson.Steps.Length - 1)];
    public bool Completed { get; private set; }
    public bool Paused { get; set; }

    /// <summary>Ticks since the lesson (re)started, and since the current step began.</summary>
    public int Ticks { get; private set; }
    public int StepTicks { get; private set; }

    /// <summary>The lesson clock in milliseconds.</summary>
    public long NowMs => Ticks * 1000L / SimConstants.SimulationTickHz;

    /// <summary>The view the player last reported, and what they have targeted.</summary>
    public TutorialView View { get; private set; }
    public uint PlayerTarget { get; private set; }

    /// <summary>The fit every tutorial ship flies: the lesson's origin starter, or the sim's.</summary>
    public Fit StarterFit => Fit.Starter;

    public TutorialFleetControl FleetControl { get; }

    /// <summary>The step's line, in the origin's words when the lesson is framed.</summary>
    public string Say => Framing?.Say(Lesson, StepIndex, Step.Say) ?? ClientText.T(Step.Say);

    public Galaxy Galaxy => _galaxy ??= Galaxy.Launch;

    /// <summary>The system the ship is in: the lesson's own until a jump takes it elsewhere, or
    /// null for a lesson in open space.</summary>
    public StarSystem? System => _here;

    public IEnumerable<uint> Lanes(uint system) => Galaxy.Neighbours(system);

    /// <summary>Systems the lesson's galaxy map shows: where it is and the lanes out.</summary>
    public IReadOnlySet<uint> Known => System is { } here ? Lanes(here.Id).Append(here.Id).ToHashSet() : new HashSet<uint>();

    public bool HasAsteroids => World.Asteroids.Count > 0;
    public bool HasDrones => _drones.Count > 0;

    /// <summary>Where the current step points, or null.</summary>
    public Vec2? Marker => Completed || Step.Marker is not { } m ? null
        : m.Target is { } t ? PositionOf(t) : new Vec2(m.X, m.Y);

    /// <summary>The marked places drawn as beacons: the current step's marker.</summary>
    public IReadOnlyList<(string Name, Vec2 At, double Radius)> Beacons =>
        Marker is { } at ? [(Step.Id, at, NearReach)] : [];

    /// <summary>A lesson ship by its name, 0 when there is none.</summary>
    public uint DroneId(string name) => _drones.TryGetValue(name, out var id) && World.Contains(id) ? id.Value : 0;

    public string? DroneLabel(uint id) => _droneDefs.TryGetValue(id, out var d) ? ClientText.T(d.Label ?? d.Name) : null;

    public string? FleetLabel(uint id) => null;

    public bool IsHostile(uint id) => _droneDefs.TryGetValue(id, out var d) && d.Hostile;

    /// <summary>Where a named thing is: a body, a lesson ship, or the start.</summary>
    public Vec2? PositionOf(string? name)
    {
        if (name is null) return null;
        foreach (var b in World.Bodies)
            if (b.Name == name) return b.Position;
        if (DroneId(name) is var id and not 0) return World.Get(new ShipId(id)).Position;
        if (name == "start" && Lesson.Start is { } s) return new Vec2(s.X, s.Y);
        return null;
    }

    /// <summary>The rock nearest the ship, of the given ore if named.</summary>
    public Asteroid? NearestRock(OreType? ore)
    {
        var at = World.Get(Player).Position;
        Asteroid? best = null;
        foreach (var a in World.Asteroids)
            if (!a.Depleted && (ore is null || a.Ore == ore)
                && (best is not { } b || (a.Position - at).Length < (b.Position - at).Length))
                best = a;
        return best;
    }

    /// <summary>The next thing to target after the current one: lesson ships, then rocks, nearest first.</summary>
    public uint NextTarget(uint current)
    {
        var at = World.Get(Player).Position;
        // Ships and rocks are sorted together by distance; ships come before rocks only at equal
        // distance, since OrderBy is stable.
        var ids = _drones.Values.Where(World.Contains).Select(s => (Value: s.Value, World.Get(s).Position))
            .Concat(World.Asteroids.Where(a => !a.Depleted).Select(a => (Value: a.Id, a.Position)))
            .OrderBy(t => (t.Position - at).Length).Select(t => t.Value).ToList();
        if (ids.Count == 0) return 0;
        var i = ids.IndexOf(current);
        // IndexOf gives -1 when current is 0 or no longer listed, so the nearest comes first;
        // after the last it wraps to the first.
        return ids[(i + 1) % ids.Count];
    }

    /// <summary>Start the lesson over: a fresh world, the first step.</summary>
    public void Restart()
    {
        _stepLedgers.Clear();
        _here = Lesson.System is { } name ? OriginLessons.SystemNamed(Galaxy, name) : null;
        Build(0, null);
    }

    /// <summary>Go back to the start of a step: the world is built again with the ships of the
    /// steps up to it, and the player's ship stands where it stood when that step began, with
    /// what it held, owned and had under way then.</summary>
    public void RewindToStep(int index)
    {
        // Only steps already reached can be rewound to, since each reached step has a ledger.
        index = Math.Clamp(index, 0, Math.Min(_stepLedgers.Count, Lesson.Steps.Length) - 1);
        var ledger = _stepLedgers[index];
        // Ledgers for this step and every later one are dropped, so Build sees Count == index and
        // marks the step again.
        _stepLedgers.RemoveRange(index, _stepLedgers.Count - index);
        _here = ledger.Here;
        Build(index, ledger);
        World.Reset(Player, ledger.At);
        World.SetOre(Player, ledger.Ore);
        World.SetCargo(Player, ledger.At.CargoMass);
        // Defences stay as the rebuilt fit gives them; only the pilot state comes from the ledger.
        World.Restore(Player, World.GetDefenses(Player), ledger.Pilot);
        // Build has just marked a fresh ledger for this step from the rebuilt world; putting the
        // saved one back keeps the step's baseline (position, heading, ore) as it was when the
        // step first began, which "turned", "far" and "ore_mined" measure against.
        _stepLedgers[index] = ledger;
    }

    private void Build(int step, Ledger? from)
    {
        // Every build starts from an empty world, so nothing from the previous run carries over.
        World = new SectorWorld(0);
        _drones.Clear();
        _droneDefs.Clear();
        var bodies = Lesson.Bodies?.Select(b => new Body(b.Id, b.Name, new Vec2(b.X, b.Y), b.Radius,
                Enum.TryParse<BodyKind>(b.Kind, true, out var kind) ? kind : BodyKind.Planet, 0, true))
            ?? System?.SimBodies() ?? Enumerable.Empty<Body>();
        foreach (var b in bodies) World.AddBody(b);
        if (Lesson.Rocks is { Length: > 0 } rocks)
            World.AddAsteroids(rocks.Select((r, i) => new Asteroid(Asteroid.FirstId + (uint)i, new Vec2(r.X, r.Y),
                Asteroid.RadiusFor(r.Tonnes), r.OreType, r.Tonnes, r.Tonnes)));
        var start = Lesson.Start ?? new StartDef(0, 0);
        // Starting ore is summed from the lesson's cargo; its total is the spawn's cargo mass,
        // then the hold itself is set.
        var ore = Lesson.Cargo?.Aggregate(default(OreHold), (h, c) => h.Add(c.OreType, c.Tonnes)) ?? default;
        var fit = from?.Fit ?? StarterFit;
        Player = World.Spawn(new ShipState(new Vec2(start.X, start.Y), default,
            FixedAngle.FromDegrees(start.Heading), ore.Total), fit.Defenses, fit);
        World.SetOre(Player, ore);
        // A lesson that starts at a port starts with the ship set down there.
        if (start.Docked is { } port && World.Bodies.FirstOrDefault(b => b.Name == port) is { Id: not 0 } berth)
        {
            World.Reset(Player, World.Get(Player) with { Position = berth.Position });
            World.Restore(Player, World.GetDefenses(Player),
                new PilotState(berth.Id, false, new Vec2(start.X, start.Y) - berth.Position));
        }
        // Spawns of every step up to and including this one are brought in, so a rewound world
        // holds the ships earlier steps added.
        for (var s = 0; s <= step && s < Lesson.Steps.Length; s++) Bring(Lesson.Steps[s]);
        StepIndex = step;
        StepTicks = 0;
        Ticks = 0;
        Completed = Lesson.Steps.Length == 0;
        PlayerTarget = 0;
        View = default;
        if (from is null) Open();
        else Resume(from);
        // A ledger is taken only when this step has none yet: on Restart the list is empty and
        // step is 0, and after a rewind it was cut back to step.
        if (_stepLedgers.Count == step) Mark();
    }

    /// <summary>Bring in the ships a step spawns.</summary>
    private void Bring(Step step)
    {
        foreach (var d in step.Spawn ?? [])
        {
            var id = World.Spawn(new ShipState(new Vec2(d.X, d.Y), default, 0, d.Cargo),
                new DefenseStats(d.Shield, 0, d.Armour, Math.Max(d.Hull, 1), d.Radius > 0 ? d.Radius : 7));
            _drones[d.Name] = id;
            _droneDefs[id.Value] = d;
        }
    }

    private void Mark() => _stepLedgers.Add(Keep());

    /// <summary>One fixed tick: the player's input stepped, then the step's condition read.</summary>
    public void Tick(TutorialInput input)
    {
        if (Paused || Completed) return;
        View = input.View;
        PlayerTarget = input.Target;
        World.SetTarget(Player, input.Target);
        if (input.Trade is { } trade) LastRefusal = Trade(trade);
        if (input.Fit is { } refit) Refit(refit);
        if (input.Craft is { } craft) LastCraftRefusal = Craft(craft);
        if (input.Fleet is { } order) FleetReceipt = Command(order);
        if (input.Board is { } board) Board(board);
        if (input.Colony is { } colony) _colonyRefusal = Command(colony);
        if (input.Ask is { } ask) Ask(ask);
        if (input.Jump) PressJump();
        foreach (var (_, d) in _drones)
            if (World.Contains(d) && _droneDefs[d.Value].FireEvery > 0)
                World.SetTarget(d, Player.Value);
        // A drone fires on ticks where Ticks % FireEvery == 0, read before the increment:
        // FireEvery 30 fires on ticks 0, 30, 60.
        World.Step(id => id == Player ? input.Ship
            : _droneDefs.TryGetValue(id.Value, out var d) && d.FireEvery > 0 && Ticks % d.FireEvery == 0
                ? ShipInput.None with { Fire = true } : ShipInput.None);
        Ticks++;
        StepTicks++;
        Advance();
        // The condition is read after the world has stepped and the clocks have moved, so it sees
        // this tick's result.
        if (!Holds(Step.Wait)) return;
        if (StepIndex + 1 >= Lesson.Steps.Length)
        {
            Completed = true;
            return;
        }
        StepIndex++;
        StepTicks = 0;
        // The new step's ships arrive and its ledger is taken at the moment it begins, which is
        // its baseline.
        Bring(Step);
        Mark();
    }

    /// <summary>Whether a condition holds on the world and the view as they are now.</summary>
    public bool Holds(Condition c)
    {
        var me = World.Get(Player);
        var pilot = World.GetPilot(Player);
        // A SpeedBelow of zero or less puts no speed limit on "near" and "over_body".
        bool slow = c.SpeedBelow <= 0 || me.Speed < c.SpeedBelow;
        // Target doubles as a number for some kinds, parsed in the invariant culture; anything
        // unparsable gives the fallback.
        double Number(double fallback) =>
            double.TryParse(c.Target, global::System.Globalization.NumberStyles.Float,
                global::System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        // Only a named lesson ship counts as the condition's target; otherwise tracked falls back
        // to the player's target while it is still in the world.
        var target = c.Target is null ? null : DroneId(c.Target) is var t and not 0 ? new ShipId(t) : (ShipId?)null;
        var tracked = target ?? (PlayerTarget != 0 && World.Contains(new ShipId(PlayerTarget)) ? new ShipId(PlayerTarget) : null);
        var rock = World.FindAsteroid(PlayerTarget);
        return c.Kind switch
        {
            "speed_above" => me.Speed > Number(DefaultSpeedAbove),
            "speed_below" => me.Speed < (c.SpeedBelow > 0 ? c.SpeedBelow : DefaultSpeedBelow),
            "turned" => Math.Abs(FixedAngle.Delta(_stepLedgers[StepIndex].At.Heading, me.Heading))
                >= FixedAngle.FromDegrees(TurnDegrees),
            "near" => (c.Target is null ? Marker : PositionOf(c.Target)) is { } near
                && (near - me.Position).Length <= NearReach && slow,
            "far" => (PositionOf(c.Target) ?? _stepLedgers[StepIndex].At.Position) is { } far
                && (far - me.Position).Length >= FarReach,
            "over_body" => World.Bodies.Any(b => (c.Target is null || b.Name == c.Target)
                && (b.Position - me.Position).Length <= b.Radius) && slow,
            "targeted" => PlayerTarget != 0 && (target is null || PlayerTarget == target.Value.Value),
            "targeted_rock" => rock is { } r && (c.Target is null || r.Ore == new RockDef(0, 0, 0, c.Target).OreType),
            "map_open" => View.MapOpen,
            "map_closed" => !View.MapOpen,
            "map_selected" => View.MapOpen && View.MapSelection != 0
                && World.Bodies.Any(b => b.Id == View.MapSelection && (c.Target is null || b.Name == c.Target)),
            "docked" => pilot.Docked && (c.Target is null || World.Bodies.Any(b => b.Id == pilot.DockedBody && b.Name == c.Target)),
            "launched" => !pilot.Docked,
            "in_mining_range" => rock is { } m && MiningLaser.SurfaceDistance(
                World.GetFit(Player).MiningLasers[0].Mount.At(me), m) <= MiningLaser.Range,
            "ore_mined" => World.GetOre(Player).Total - _stepLedgers[StepIndex].Ore.Total >= Number(1),
            "rock_blasted" => PlayerTarget != 0 && World.FindAsteroid(PlayerTarget) is not { Depleted: false },
            "target_shield_below" => tracked is { } s1 && World.GetDefenses(s1).Shield
                <= World.GetDefenseStats(s1).ShieldMax * Number(50) / 100,
            "target_disabled" => tracked is { } s2 && World.GetDefenses(s2).IsDisabled(World.GetDefenseStats(s2)),
            "own_shield_below" => World.GetDefenses(Player).Shield <= World.GetDefenseStats(Player).ShieldMax * Number(50) / 100,
            _ => HoldsAtPort(c) || HoldsOutThere(c),
        };
    }
}
