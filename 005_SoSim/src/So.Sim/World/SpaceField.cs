
/*
 * Describes one region where space acts on ships, as an immutable record, and works out what a
 * ship feels there. DepthAt classifies a point at a given tick as None, Near, Inside or Core, with
 * a 0 to 1 depth, using geometry and timing specific to each kind. Apply calls DepthAt and folds
 * that kind's effects into a FieldEffect passed by ref, so one accumulator can collect many
 * fields. Timing helpers turn an integer tick into a position within a repeating period, and the
 * code treats 65536 angle units as one full turn. Seeded placement comes from SplitMix, so it
 * repeats exactly for the same seed and cycle.
 */
namespace So.Sim.World;

/// A place space itself does something. Fields overlap — you can be in a
/// nebula and deep inside an ion storm at once — so each contributes its own
/// effect and the ship sums what it is standing in.
public sealed record SpaceField(string Phenomenon, FieldKind Kind, Vec2 Centre, double Radius, uint Seed)
{
    /// <summary>
    /// Per-kind tuning read by Apply and DepthAt. Names ending in Dps or Drain are multiplied by
    /// depth or strength before being added. Push and Current constants scale a direction vector.
    /// </summary>
    public const double AftershockDrain = 8, TubeCurrent = 22, SpearPush = 14, EclipseClutter = 0.7,
        EclipseGlareDps = 2;

    /// <summary>
    /// ShellStart, StormWarning, SeamCore, FountainPush's reference distance and the other lengths
    /// here are in the same units as Radius. Ramp is the most distance over which depth climbs from
    /// 0 to 1 past a boundary; several shapes shorten it to 30% of their size.
    /// </summary>
    public const double ShellStart = 2000, Ramp = 1000, EddyCurrent = 16, EddyInward = 0.35,
        StormShieldDps = 3, StormWarning = 4000, ShellPush = 12, ShellShieldDps = 3, SeamMisjump = 0.5,
        SeamCore = 600,
        FlarePush = 9, GiantFlareDrain = 12, GiantFlareRad = 3, PinwheelPush = 6, BeamWarningSeconds = 8,
        QuarkDps = 8, QuarkRingShare = 1.5, QuarkHalfWidth = 500,
        FountainPush = 140, FountainLip = 1200, FountainReach = 6000, StringHalfLength = 2000, StringLens = 1500,
        StringCrossSeconds = 30, RibHalfLength = 700, RibHalfThickness = 150, RibCutReach = 500, RibShade = 0.5,
        ArcRadiusShare = 0.9, ArcHalfWidth = 900, ArcSpanTurns = 0.12, RingRadius = 1200, RingHalfWidth = 150,
        TearMisjump = 0.8, EchoLensing = 0.55;
    public const int TearReach = 2, EchoDelayMin = 60, EchoDelaySpan = 60, EchoShips = 20, EchoWindowSeconds = 600;

    /// <summary>
    /// LatticeRinging scales by LatticeRingingPerPass once per pass and never drops below
    /// LatticeFloor. Three passes give 0.85³ ≈ 0.614. Nine passes give about 0.232, which is
    /// floored to 0.25. Negative pass counts count as zero.
    /// </summary>
    public const double LatticeDps = 3, LatticeFloor = 0.25, LatticeRingingPerPass = 0.85;
    public const int LatticeSpires = 5;

    public const int NebulaBreathMinutes = 7;

    /// How far a sentient nebula notices ships.
    public const double NebulaRegardRange = 6000;
    /// <summary>
    /// PulseFactor does not read this constant. Its literal midpoint 0.775 and swing 0.225 give the
    /// same 0.55 to 1 range, so both have to change together.
    /// </summary>
    public const double PulseMin = 0.55;
    public const int PulseMinutesMin = 6, PulseMinutesSpan = 6;

    /// <summary>
    /// Width of the Near band outside a field's boundary. A point beyond boundary plus Edge reports
    /// None.
    /// </summary>
    public double Edge { get; init; } = 800;
    /// <summary>
    /// Meaning depends on Kind. It is the inner radius for Beam, Spear and Pinwheel, the shell or
    /// front half-thickness for Blastwall and IonStorm, and the seam half-length. It is also the
    /// starting wave radius for Flare, the gate wander distance, the default tube length along
    /// Axis, the fountain core radius and the magnetar falloff distance.
    /// </summary>
    public double Length { get; init; }
    public Vec2 Axis { get; init; } = new(1, 0);
    /// <summary>
    /// Length of one cycle in ticks. Zero or less turns off every time-based behaviour.
    /// </summary>
    public long Period { get; init; }
    /// <summary>
    /// Distance per second. Sweep code divides by SimulationTickHz to turn a tick count into
    /// seconds.
    /// </summary>
    public double Speed { get; init; }
    /// <summary>
    /// Time multiplier for TimePocket, swirl scale and sign for Eddy, and push multiplier for
    /// Flare.
    /// </summary>
    public double Rate { get; init; } = 1;
    /// <summary>
    /// Id of the body the field hangs off: the belt centre in CentreAt, and the tube's start in
    /// TubeEnds. CentreAt treats 0 as none.
    /// </summary>
    public uint Body { get; init; }
    /// <summary>
    /// Half-width used by beams, belts, tubes and the flare wavefront.
    /// </summary>
    public double HalfWidth { get; init; }
    /// <summary>
    /// Extra half-width per unit distance along a beam or spear, which makes them widen into cones.
    /// </summary>
    public double Spread { get; init; }
    public double Dps { get; init; }
    /// <summary>
    /// Ticks of warning before an active window. The active window itself lasts Active ticks at the
    /// end of each period.
    /// </summary>
    public long Warning { get; init; }
    public long Active { get; init; }
    /// <summary>
    /// An angle in 65536-per-turn units. It is the beam's bearing at tick 0, and the centre bearing
    /// for ribs and arcs.
    /// </summary>
    public int Phase { get; init; }
    public uint Body2 { get; init; }
    /// <summary>
    /// Half the angular span, in the same units, covered by ribs and by an arc.
    /// </summary>
    public int Span { get; init; }
    public int Count { get; init; }
    public double Dim { get; init; } = 1;
    public NebulaVariant Variant { get; init; }

    /// <summary>
    /// Fields without a Variant use their whole Radius as the core.
    /// </summary>
    public double CoreRadius => Variant?.Shape.CoreRadius ?? Radius;

    /// Generated nebulae whose effect forbids jumping do so only in their core.
    public bool NoJumpAt(Vec2 p)
    {
        // Depth is taken at tick 0. For a breathing variant the core boundary is therefore the one
        // at the start of the breath cycle, not the current one.
        if (Kind == FieldKind.Nebula && Variant is { Authored: false, Effect.CoreNoJump: true })
            return DepthAt(p, 0, out _).Zone == FieldZone.Core;
        return false;
    }

    /// Strength of a pulse field over its period, swinging between PulseMin and 1.
    public double PulseFactor(long tick) =>
        Kind != FieldKind.Pulse || Period <= 0
            ? 1.0
            : 0.775 + (1 - 0.775) * FixedAngle.Sin((int)((tick % Period + Period) % Period * 65536 / Period));

    /// Lattice damping with n passes behind it: every pass knocks it down a
    /// little more, floored at LatticeFloor.
    public static double LatticeRinging(int passes) =>
        Math.Max(LatticeFloor, Math.Pow(LatticeRingingPerPass, Math.Max(0, passes)));

    /// Where spire i stands: a seeded bearing and a seeded share of the radius.
    public Vec2 SpireAt(int i)
    {
        // One hash per spire index. The low 16 bits become the bearing and the next 16 bits the
        // distance share, so positions are fixed for a given Seed.
        var hash = SplitMix.Mix(Seed, (ulong)i, 1397770578);
        var angle = (int)(hash & 0xFFFF);
        // The share runs from 0.15 to 0.75 of Radius. Mid-range bits such as 32767 place the spire
        // at about 0.45 × Radius. Coordinates are rounded to whole units.
        var distance = Radius * (0.15 + 0.6 * ((hash >> 16 & 0xFFFF) / 65535.0));
        return Centre + new Vec2(Math.Round(FixedAngle.Cos(angle) * distance), Math.Round(FixedAngle.Sin(angle) * distance));
    }

    /// The nearest ship inside a sentient nebula, and how close it is as a
    /// share of the regard range.
    public (Vec2 Ship, double Weight)? Regard(IEnumerable<Vec2> ships, long tick)
    {
        // Only the phenomenon named "sentient_nebula" regards ships. Every other field returns
        // null.
        if (Kind != FieldKind.Nebula || Phenomenon != "sentient_nebula")
            return null;
        (Vec2 Ship, double Weight)? best = null;
        var nearest = double.PositiveInfinity;
        foreach (var ship in ships)
        {
            var distance = (ship - Centre).Length;
            // A ship is skipped if it is at or past the range, or not strictly nearer than the
            // best so far. On equal distances the earlier ship wins.
            if (distance >= NebulaRegardRange || distance >= nearest) continue;
            // Relies on FieldZone ordering: only ships at least Inside the nebula at this tick
            // count, so Near and None are skipped.
            if (DepthAt(ship, tick, out _).Zone < FieldZone.Inside) continue;
            nearest = distance;
            // Weight falls linearly with distance. At 1500 units it is 1 − 1500/6000 = 0.75, and
            // at the range it would reach 0.
            best = (ship, 1 - distance / NebulaRegardRange);
        }
        return best;
    }

    /// <summary>
    /// An outer bound on how far the field reaches. It is infinite for kinds that move, sweep the
    /// whole plane or depend on bodies. Comet tails are bounded from the origin, since their head
    /// orbits it at Centre.Length.
    /// </summary>
    public double Reach => Kind switch
    {
        FieldKind.IonStorm => double.PositiveInfinity,
        FieldKind.Blastwall => Radius + Length + Edge,
        FieldKind.Seam => Length + Radius + Edge,
        FieldKind.CometTail => Centre.Length + Radius + 3000,
        FieldKind.Magnetar or FieldKind.Flare => double.PositiveInfinity,
        FieldKind.RadiationBelt => Radius + HalfWidth + Edge,
        FieldKind.Eclipse or FieldKind.Tube => double.PositiveInfinity,
        FieldKind.Spear => Radius + HalfWidth + Spread * Radius + Edge,
        FieldKind.Gate => Length + Radius + Edge,
        _ => Radius + Edge,
    };

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the Seam clause only flags seams whose phenomenon
    /// is neither "polarity_line" nor "cosmic_string".
    /// </summary>
    public bool NoFly =>
        Kind == FieldKind.NullZone
        || Kind == FieldKind.Seam && Phenomenon is not ("polarity_line" or "cosmic_string")
        || NebulaNoFly || Kind == FieldKind.Lattice || Kind == FieldKind.Fountain;

    /// <summary>
    /// A generated nebula variant decides with its own Avoided flag. Authored or variant-less
    /// nebulae fall back to a fixed list of phenomenon names.
    /// </summary>
    bool NebulaNoFly =>
        Kind == FieldKind.Nebula
        && ((Variant is { Authored: false } variant)
            ? variant.Avoided
            : (Phenomenon is "glowing_nebula" or "ash_bloom"));

    /// A comet's head circles the origin once per period.
    public Vec2 HeadAt(long tick)
    {
        // Rotates Centre about the origin by the share of the period elapsed. With Period 1000 and
        // tick 250 the angle is 16384, a quarter turn, so (x, y) becomes (−y, x).
        if (Kind != FieldKind.CometTail || Period <= 0)
            return Centre;
        var angle = (int)(tick % Period * 65536 / Period);
        double cos = FixedAngle.Cos(angle), sin = FixedAngle.Sin(angle);
        return new Vec2(Centre.X * cos - Centre.Y * sin, Centre.X * sin + Centre.Y * cos);
    }

    /// Which cycle the tick is in, how far into it, and how long the sweep lasts.
    public (long Cycle, long Offset, long Duration) CycleAt(long tick)
    {
        // Zero results mean no sweep. Callers comparing offset ≥ duration then see 0 ≥ 0 and treat
        // the sweep as inactive.
        if (Period <= 0 || Speed <= 0)
            return (0, 0, 0);
        // DivRem truncates toward zero, so a negative tick gives a negative remainder. The
        // correction below turns it into floor division. Tick −1 with Period 100 gives cycle −1
        // and offset 99.
        var cycle = Math.DivRem(tick, Period, out var offset);
        if (offset < 0)
        {
            offset += Period;
            cycle--;
        }
        // A storm front travels from −(Radius+Length) to +(Radius+Length), which is twice that
        // distance. A blast shell travels from ShellStart out to Radius.
        var distance = Kind == FieldKind.IonStorm ? 2 * (Radius + Length) : Radius - ShellStart;
        // Sweep time in ticks, rounded up and never longer than one period. For example, 8000
        // units at Speed 400 takes 20 seconds' worth of ticks.
        var duration = Math.Min(Period, (long)Math.Ceiling(distance / Speed * SimConstants.SimulationTickHz));
        return (cycle, offset, duration);
    }

    public Vec2 StormDirection(long cycle)
    {
        // Each cycle draws a new bearing from Seed and the cycle number, so every sweep crosses
        // from a different, reproducible direction.
        var angle = (int)(SplitMix.Mix(Seed, (ulong)cycle, 21332) & 0xFFFF);
        return new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
    }

    public (Vec2 Direction, double Offset)? StormFront(long tick)
    {
        if (Kind != FieldKind.IonStorm)
            return null;
        var (cycle, offset, duration) = CycleAt(tick);
        if (offset >= duration)
            return null;
        // The front's signed distance along the direction. It starts at −Radius−Length and
        // advances at Speed until the sweep time is used up.
        return (StormDirection(cycle), -Radius - Length + Speed * offset / SimConstants.SimulationTickHz);
    }

    /// <summary>
    /// Gives the tick window and direction of the current sweep. If the current sweep has finished,
    /// it gives the next one. With Period ≤ 0 the window is (0, 0).
    /// </summary>
    public (long Start, long End, Vec2 Direction) Forecast(long tick)
    {
        var (cycle, offset, duration) = CycleAt(tick);
        if (offset >= duration)
            cycle++;
        var start = cycle * Period;
        return (start, start + duration, StormDirection(cycle));
    }

    /// <summary>
    /// Radius of the expanding shell. It grows from ShellStart toward Radius during the sweep and
    /// is null between sweeps and for other kinds.
    /// </summary>
    public double? ShellRadius(long tick)
    {
        if (Kind != FieldKind.Blastwall)
            return null;
        var (_, offset, duration) = CycleAt(tick);
        if (offset < duration)
            return ShellStart + Speed * offset / SimConstants.SimulationTickHz;
        return null;
    }

    /// <summary>
    /// Adds the elapsed share of the period to Phase, so the beam turns once per period in the
    /// increasing-angle direction. Negative ticks are wrapped first.
    /// </summary>
    public int BeamAngle(long tick) =>
        Period > 0
            ? FixedAngle.Normalize(Phase + (int)((tick % Period + Period) % Period * 65536 / Period))
            : Phase;

    /// How far across the beam the point sits, 0 on its axis and 1 at its edge;
    /// null outside it.
    public double? BeamOffset(Vec2 p, long tick)
    {
        if (Kind != FieldKind.Beam)
            return null;
        var angle = BeamAngle(tick);
        var direction = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
        var d = p - Centre;
        // The absolute value makes the beam two-sided: it points both ways from Centre.
        var along = Math.Abs(d.X * direction.X + d.Y * direction.Y);
        // The beam only exists in the ring between Length and Radius from Centre.
        if (along < Length || along > Radius)
            return null;
        var across = Math.Abs(d.X * direction.Y - d.Y * direction.X);
        // The half-width widens with distance. With HalfWidth 200, Spread 0.1 and along 3000 it is
        // 500, so across 250 gives offset 0.5.
        var width = HalfWidth + Spread * along;
        // Written as a negated comparison so that a NaN width or distance also counts as outside.
        if (!(across < width))
            return null;
        return across / width;
    }

    /// Seconds until the sweeping beam reaches the point.
    public double BeamEta(Vec2 p, long tick)
    {
        if (Kind != FieldKind.Beam || Period <= 0)
            return double.PositiveInfinity;
        var d = p - Centre;
        var distance = d.Length;
        if (distance > Radius || distance < Length)
            return double.PositiveInfinity;
        // A point already inside the beam needs no wait.
        if (BeamOffset(p, tick).HasValue)
            return 0;
        var bearing = GravityWell.BearingOf(d);
        // Converts the beam's half-width at this distance into an angle in 65536-per-turn units,
        // using width/distance as radians.
        var halfAngle = (int)((HalfWidth + Spread * distance) / distance * 65536 / (2 * Math.PI));
        // The remainder by a half turn works because the beam's far side arrives half a turn
        // sooner. Whichever side is closer behind the point sets the wait.
        var behind = FixedAngle.Normalize(bearing - BeamAngle(tick)) % 32768;
        // Angle units still to turn, minus the half-width, become ticks via Period/65536 and then
        // seconds. For example, 8000 units with Period 65536 is 8000 ticks.
        return (double)Math.Max(0, behind - halfAngle) * Period / 65536 / SimConstants.SimulationTickHz;
    }

    /// <summary>
    /// Floor division of tick by Period. Negative ticks land in negative cycles, and Period ≤ 0
    /// gives cycle 0.
    /// </summary>
    public long CycleOf(long tick)
    {
        if (Period <= 0)
            return 0;
        var cycle = Math.DivRem(tick, Period, out var rest);
        return rest >= 0 ? cycle : cycle - 1;
    }

    /// <summary>
    /// A flare event lasts as long as the wave takes to travel from Length to Radius. Max(1, Speed)
    /// avoids dividing by zero. Other kinds use Active ticks.
    /// </summary>
    public long EventTicks =>
        Kind != FieldKind.Flare
            ? Active
            : (long)Math.Ceiling((Radius - Length) / Math.Max(1, Speed) * SimConstants.SimulationTickHz);

    /// <summary>
    /// Each cycle's event occupies the final EventTicks of its period.
    /// </summary>
    long EventStart(long cycle) => cycle * Period + Period - EventTicks;

    /// <summary>
    /// Period ≤ 0 yields MaxValue for all three, meaning the event never comes.
    /// </summary>
    public (long Warn, long Start, long End) EventForecast(long tick)
    {
        if (Period <= 0)
            return (long.MaxValue, long.MaxValue, long.MaxValue);
        var start = EventStart(CycleOf(tick));
        // Once this cycle's event has ended, the forecast moves on to the next cycle's event.
        if (tick >= start + EventTicks)
            start = EventStart(CycleOf(tick) + 1);
        return (start - Warning, start, start + EventTicks);
    }

    public double? WaveRadius(long tick)
    {
        if (Kind != FieldKind.Flare)
            return null;
        var (_, start, end) = EventForecast(tick);
        if (tick < start || tick >= end)
            return null;
        // The wave radius grows from Length at Speed units per second since the event started.
        return Length + Speed * (tick - start) / SimConstants.SimulationTickHz;
    }

    public bool GiantFlaring(long tick)
    {
        if (Kind != FieldKind.Magnetar)
            return false;
        var (_, start, end) = EventForecast(tick);
        return tick >= start && tick < end;
    }

    public bool Warned(long tick)
    {
        if (Kind is not (FieldKind.Magnetar or FieldKind.Flare))
            return false;
        var (warn, start, _) = EventForecast(tick);
        // True only in the Warning ticks just before an event starts, and only for magnetars and
        // flares.
        return tick >= warn && tick < start;
    }

    /// Position along the ribs: R times the unit vector at Phase ± Span,
    /// every 2·Span/(Count−1) turns.
    public Vec2 RibAt(int i)
    {
        // Using at least one step avoids dividing by zero. With a single rib, it sits at Phase −
        // Span.
        var steps = Math.Max(1, Count - 1);
        // Spaces Count ribs evenly from Phase − Span to Phase + Span. With Count 5, Span 4096 and
        // Phase 0 the angles are −4096, −2048, 0, 2048 and 4096. The index is clamped into range.
        var angle = Phase - Span + (int)((long)(2 * Span) * Math.Clamp(i, 0, Math.Max(0, Count - 1)) / steps);
        // Rib positions are measured from the origin, not from Centre.
        return new Vec2(Math.Round(FixedAngle.Cos(angle) * Radius), Math.Round(FixedAngle.Sin(angle) * Radius));
    }

    /// How close the nearest rib is to this point, and which one.
    public (double Distance, int Rib) NearestRib(Vec2 p)
    {
        // With Count 0 the result stays at infinity and −1, which DepthAt reads as out of reach.
        var best = (Distance: double.PositiveInfinity, Rib: -1);
        for (var i = 0; i < Count; i++)
        {
            var d = (p - RibAt(i)).Length;
            if (d < best.Distance) best = (d, i);
        }
        return best;
    }

    /// Whether the point lies in the span of turns this arc occupies, seen from its centre.
    public bool InArc(Vec2 p)
    {
        var d = p - Centre;
        // A point at the centre has no bearing, so it is treated as outside the arc.
        if (d.LengthSquared < 1e-6) return false;
        var off = FixedAngle.Normalize(GravityWell.BearingOf(d) - Phase);
        // Folds the offset into −32768..32768 so it can be compared with Span either side. With
        // Phase 0, a bearing of 64000 becomes −1536.
        if (off > 32768) off -= 65536;
        return Math.Abs(off) <= Span;
    }

    /// The field's centre, following the body it hangs off when there is one.
    public Vec2 CentreAt(IReadOnlyList<Body> bodies)
    {
        // A Body of 0 or a missing list keeps the field at its fixed Centre. An unmatched id also
        // falls back to Centre.
        if (Body == 0 || bodies == null)
            return Centre;
        foreach (var body in bodies)
        {
            if (body.Id == Body)
                return body.Position;
        }
        return Centre;
    }

    public double FieldStrength(Vec2 p)
    {
        if (Kind != FieldKind.Magnetar)
            return 0;
        var distance = (p - Centre).Length;
        if (distance >= Radius)
            return 0;
        // Strength grows linearly inward and reaches 1 at 34% of Radius from the centre. With
        // Radius 3000, a point 2000 out gives 1000/1980 ≈ 0.505.
        return Math.Min(1, (Radius - distance) / (Radius * 0.66));
    }

    /// <summary>
    /// Tick counts. Aftershocks last 162000 ticks after a giant flare, split into 18 slots of 9000.
    /// Each slot ends in a 240-tick pulse, warned 600 ticks earlier.
    /// </summary>
    public static readonly long AftershockTicks = 162_000,
        AftershockEveryTicks = 9_000,
        AftershockPulseTicks = 240,
        AftershockWarnTicks = 600;

    /// After a giant flare the magnetar keeps shaking for a while, weaker
    /// with every pulse.
    public (bool Pulse, bool Warning, double Strength) AftershockAt(long tick)
    {
        if (Kind != FieldKind.Magnetar || Period <= 0)
            return (false, false, 0);
        var cycle = CycleOf(tick);
        // This is the end of this cycle's flare. If that end is still ahead, the last flare to
        // have finished is the previous cycle's.
        var lastEnd = EventStart(cycle) + EventTicks;
        if (tick < lastEnd)
            lastEnd = EventStart(cycle - 1) + EventTicks;
        var since = tick - lastEnd;
        // No aftershock before any flare has ended, after the window, or while the next flare is
        // warned or running.
        if (since < 0 || since >= AftershockTicks || Warned(tick) || GiantFlaring(tick))
            return (false, false, 0);
        var into = since % AftershockEveryTicks;
        var pulseAt = AftershockEveryTicks - AftershockPulseTicks;
        // Strength falls linearly and is sampled at the pulse start of the current slot. At since
        // 20000 the slot starts at 18000, the pulse at 26760, and strength is 1 − 26760/162000 ≈
        // 0.835.
        var strength = 1 - (double)(since - into + pulseAt) / AftershockTicks;
        if (strength <= 0)
            return (false, false, 0);
        if (into >= pulseAt)
            return (true, false, strength);
        // Outside the pulse, this reports a warning only in the 600 ticks before it.
        return (false, into >= pulseAt - AftershockWarnTicks, strength);
    }

    /// 0 clear, 1 warning, 2 totality, 3 shadow.
    public int EclipsePhase(long tick)
    {
        if (Kind != FieldKind.Eclipse || Period <= 0)
            return 0;
        // Wraps negative ticks into 0..Period−1.
        var t = (tick % Period + Period) % Period;
        var start = Period - Active;
        // Totality is the first two thirds of the active window and shadow the last third. With
        // Period 10000, Active 3000 and Warning 1000, ticks 6000–6999 warn, 7000–8999 are totality
        // and 9000–9999 are shadow.
        if (t >= start)
            return t - start >= Active * 2 / 3 ? 3 : 2;
        return t >= start - Warning ? 1 : 0;
    }

    /// 0 quiet, 1 warning, 2 active; offset per field by its seed.
    public int ScheduleAt(long tick)
    {
        if (Period <= 0)
            return 0;
        // Shifting by Seed % Period puts fields with different seeds on different schedules while
        // keeping the same period.
        var t = ((tick + Seed % Period) % Period + Period) % Period;
        var start = Period - Active;
        if (t >= start)
            return 2;
        return t >= start - Warning ? 1 : 0;
    }

    public long ScheduleCycle(long tick)
    {
        if (Period <= 0)
            return 0;
        // Uses the same seed shift as ScheduleAt, so the cycle number changes only where the
        // schedule wraps. A gate keeps one position through its whole active window.
        var cycle = Math.DivRem(tick + Seed % Period, Period, out var rest);
        return cycle - (rest < 0 ? 1 : 0);
    }

    public Vec2 GateAt(long cycle)
    {
        if (Kind != FieldKind.Gate)
            return Centre;
        // A reproducible spot per cycle, at a seeded bearing and a distance of up to Length from
        // Centre, rounded to whole units.
        var hash = SplitMix.Mix(Seed, (ulong)cycle, 27262);
        var angle = (int)(hash & 0xFFFF);
        var distance = Length * ((hash >> 16 & 0xFFFF) / 65535.0);
        return Centre + new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * Math.Round(distance);
    }

    public double BreathingRadius(long tick)
    {
        if (Kind != FieldKind.Nebula || Period <= 0)
            return Radius;
        var angle = (int)((tick % Period + Period) % Period * 65536 / Period);
        // The radius swings between 0.7 and 1.0 of Radius over one period.
        return Radius * (0.85 + 0.15 * FixedAngle.Sin(angle));
    }

    public (Vec2 From, Vec2 To) TubeEnds(IReadOnlyList<Body> bodies)
    {
        // By default the tube runs from Centre along Axis for Length. Matching bodies replace
        // either end with their current position.
        var from = Centre;
        var to = Centre + Axis * Length;
        if (bodies == null)
            return (from, to);
        foreach (var body in bodies)
        {
            if (body.Id == Body)
                from = body.Position;
            else if (body.Id == Body2)
                to = body.Position;
        }
        return (from, to);
    }

    /// Adds what a ship standing at p feels to e. The deepest zone entered
    /// decides which field e names.
    public void Apply(ref FieldEffect e, Vec2 p, long tick, IReadOnlyList<Body> bodies = null)
    {
        // Zone and depth come entirely from DepthAt. Apply only turns them into effects.
        var (zone, depth) = DepthAt(p, tick, out var outward, bodies);
        if (zone == FieldZone.None)
            return;
        // Only a strictly deeper zone takes over e.Field. On equal zones the field applied first
        // keeps it, so call order decides ties.
        if (zone > e.Zone)
        {
            e.Zone = zone;
            e.Field = this;
        }
        // Near and other zero-depth results mark the zone but add no effect.
        if (depth <= 0)
            return;

        // Rates and forces add up, clutter, lensing, misjump and ink keep the largest, lasers keep
        // the smallest, and regen and time rate multiply. Except for naming the field, the result
        // does not depend on field order.
        switch (Kind)
        {
            case FieldKind.Nebula:
            {
                if (Variant is { Authored: false } variant)
                {
                    ApplyNebula(ref e, variant.Effect, p, depth, zone);
                    return;
                }
                switch (Phenomenon)
                {
                    case "dark_nebula":
                        e.Drag += 0.3 * depth;
                        Nebula(ref e, 0.9 * depth);
                        e.Ink = Math.Max(e.Ink, depth);
                        return;
                    case "glowing_nebula":
                        e.Drag += 0.12 * depth;
                        e.ShieldDps += 2.5 * depth;
                        e.GlowDps += 2.5 * depth;
                        Nebula(ref e, 0.5 * depth);
                        return;
                    case "ash_bloom":
                        e.RadDps += Dps * depth;
                        e.GasRadDps += Dps * depth;
                        Nebula(ref e, 0.6 * depth);
                        return;
                    case "sentient_nebula":
                        e.Drag += 0.1 * depth;
                        Nebula(ref e, 0.5 * depth);
                        return;
                    default:
                    {
                        // Rings of drag with a 1600-unit wavelength from the centre. Lane is 1 at
                        // 0 and 1600 units and 0 at 800, and it is squared below.
                        var lane = 0.5 + 0.5 * FixedAngle.Cos((int)((p - Centre).Length / 1600 * 65536));
                        e.Drag += 0.5 * depth * lane * lane;
                        e.LaneDrag += 0.5 * depth * lane * lane;
                        Nebula(ref e, 0.3 * depth);
                        return;
                    }
                }
            }
            case FieldKind.CometTail:
                e.Drag += 0.35 * depth;
                e.CometDrag += 0.35 * depth;
                Other(ref e, 0.6 * depth);
                return;
            case FieldKind.IonStorm:
                e.ShieldDps += StormShieldDps * depth;
                e.DrainDps += StormShieldDps * depth;
                // Regen is zeroed at any depth above 0.
                e.Regen = 0;
                Other(ref e, 0.8 * depth);
                e.Storm = Math.Max(e.Storm, depth);
                return;
            case FieldKind.Blastwall:
            {
                // The shell weakens as it expands: fade is 1 − 0.5·shell/Radius, so a shell at
                // half Radius gives 0.75.
                var fade = 1 - 0.5 * ((ShellRadius(tick) ?? Radius) / Radius);
                e.Accel += outward * (ShellPush * depth * fade);
                e.Push += outward * (ShellPush * depth * fade);
                e.ShieldDps += ShellShieldDps * depth * fade;
                Other(ref e, 0.5 * depth);
                return;
            }
            case FieldKind.NullZone:
                if (Phenomenon == "wrong_dark")
                {
                    e.NoJump = true;
                    Other(ref e, depth);
                    return;
                }
                e.Regen = 0;
                e.Lasers = Math.Min(e.Lasers, 0.5);
                e.NoJump = true;
                Other(ref e, 0.3 * depth);
                return;
            case FieldKind.TimePocket:
                // Interpolates the multiplier from 1 toward Rate by depth. Rate 0.5 at depth 0.6
                // gives 0.7, and overlapping pockets compound.
                e.TimeRate *= 1 + (Rate - 1) * depth;
                return;
            case FieldKind.Eddy:
            {
                var d = p - Centre;
                var distance = d.Length;
                // The exact centre has no direction, so no current is applied there.
                if (distance < 1e-6)
                    return;
                var share = distance / Radius;
                // 4s(1−s) is 0 at the centre and edge and peaks at 1 halfway out. At a share of
                // 0.25 it is 0.75.
                var swirl = 4 * share * (1 - share);
                var radial = d * (1 / distance);
                // The tangential part is scaled by Rate, whose sign sets the spin. A fixed 0.35
                // share of the current pulls inward regardless of Rate.
                var current = new Vec2(-radial.Y, radial.X) * Rate * (EddyCurrent * swirl)
                    - radial * (EddyCurrent * EddyInward * swirl);
                e.Accel += current;
                e.Current += current;
                return;
            }
            case FieldKind.Seam:
                if (Phenomenon == "polarity_line")
                {
                    e.Lensing = Math.Max(e.Lensing, depth);
                    Other(ref e, 0.8 * depth);
                    // The core of a polarity line caps lasers at 0.3.
                    if (zone == FieldZone.Core)
                        e.Lasers = Math.Min(e.Lasers, 0.3);
                }
                else if (Phenomenon == "cosmic_string")
                {
                    e.Lensing = Math.Max(e.Lensing, depth);
                    Other(ref e, 0.2 * depth);
                }
                else if (Phenomenon == "dimensional_tear")
                {
                    e.Misjump = Math.Max(e.Misjump, TearMisjump * depth);
                    e.Lensing = Math.Max(e.Lensing, depth);
                    Other(ref e, 0.5 * depth);
                    if (zone == FieldZone.Core)
                    {
                        e.Regen *= 0.5;
                        // The core of a tear adds clutter of at least 0.7, regardless of depth.
                        Other(ref e, 0.7);
                    }
                }
                else
                {
                    e.Misjump = Math.Max(e.Misjump, SeamMisjump * depth);
                    if (zone == FieldZone.Core)
                    {
                        e.Regen *= 0.5;
                        Other(ref e, 0.5);
                    }
                }
                return;
            case FieldKind.Beam:
                e.RadDps += Dps * depth;
                // Inside is the outer half of the beam width, so edge radiation is counted
                // separately there.
                if (zone == FieldZone.Inside)
                    e.BeamEdgeRad += Dps * depth;
                Other(ref e, 0.6 * depth);
                return;
            case FieldKind.Magnetar:
            {
                var shock = AftershockAt(tick);
                if (shock.Pulse)
                {
                    // Falls from 1 at the centre to 0.5 at Length and beyond. Length 4000 with
                    // distance 2000 gives 0.75. Max(1, Length) avoids dividing by zero.
                    var near = 1 - 0.5 * Math.Min(1, (p - Centre).Length / Math.Max(1, Length));
                    e.ShieldDps += AftershockDrain * shock.Strength * near;
                    e.DrainDps += AftershockDrain * shock.Strength * near;
                    e.Regen = 0;
                    Other(ref e, 0.5 * shock.Strength * near);
                }
                // The giant flare, the aftershock and the standing field each add on their own, so
                // they can stack in the same tick.
                if (GiantFlaring(tick))
                {
                    var near = 1 - 0.5 * Math.Min(1, (p - Centre).Length / Math.Max(1, Length));
                    e.ShieldDps += GiantFlareDrain * near;
                    e.DrainDps += GiantFlareDrain * near;
                    e.RadDps += GiantFlareRad * near;
                    e.Regen = 0;
                    Other(ref e, 0.7 * near);
                }
                var strength = FieldStrength(p);
                if (strength > 0)
                {
                    e.ShieldDps += Dps * strength;
                    e.DrainDps += Dps * strength;
                    if (strength > 0.5)
                        e.Regen = 0;
                    // Full field strength leaves lasers at 0.25.
                    e.Lasers = Math.Min(e.Lasers, 1 - 0.75 * strength);
                    Other(ref e, 0.9 * strength);
                }
                return;
            }
            case FieldKind.Flare:
                // Pushes away from the flare's centre, along the outward vector DepthAt gives.
                e.Accel += outward * (FlarePush * Rate * depth);
                e.Push += outward * (FlarePush * Rate * depth);
                e.RadDps += Dps * depth;
                Other(ref e, 0.4 * depth);
                return;
            case FieldKind.RadiationBelt:
                if (Phenomenon == "static_chorus")
                {
                    // Regen is cut only past depth 0.3, while lasers are capped at any depth.
                    if (depth > 0.3)
                        e.Regen = 0;
                    e.Lasers = Math.Min(e.Lasers, 0.8);
                    Other(ref e, 0.4 * depth);
                    return;
                }
                if (Phenomenon is "black_widow" or "quark_star")
                {
                    e.RadDps += Dps * depth;
                    e.Regen *= 0.5;
                    Other(ref e, 0.4 * depth);
                    return;
                }
                e.RadDps += Dps * depth;
                Other(ref e, 0.3 * depth);
                return;
            case FieldKind.Fountain:
            {
                // Flooring the distance at a quarter of Length caps the push at 16 × FountainPush
                // × depth.
                var distance = Math.Max((p - Centre).Length, Length * 0.25);
                // Inverse square falloff with share 1 at Length. At twice Length the push is a
                // quarter.
                var share = Length / distance;
                var push = outward * (FountainPush * share * share * depth);
                e.Accel += push;
                e.Push += push;
                return;
            }
            case FieldKind.Ribs:
                Other(ref e, 0.15 * depth);
                return;
            case FieldKind.Arc:
            case FieldKind.Ring:
                Other(ref e, 0.1 * depth);
                return;
            case FieldKind.Echo:
                e.Lensing = Math.Max(e.Lensing, EchoLensing * depth);
                Other(ref e, 0.2 * depth);
                return;
            case FieldKind.Lattice:
                // At depth 1, regen drops to a tenth and lasers are capped at 0.4.
                e.Regen *= 1 - 0.9 * depth;
                e.Lasers = Math.Min(e.Lasers, 1 - 0.6 * depth);
                Other(ref e, 0.3 * depth);
                return;
            case FieldKind.Eclipse:
                // Core happens only in totality, which DepthAt reports everywhere, so the clutter
                // here does not depend on position.
                if (zone == FieldZone.Core)
                {
                    Other(ref e, EclipseClutter);
                    return;
                }
                // During the shadow phase, points inside Radius also suffer glare.
                if ((p - Centre).Length < Radius)
                {
                    e.ShieldDps += EclipseGlareDps * depth;
                    Other(ref e, 0.2);
                }
                return;
            case FieldKind.Tube:
            {
                var (from, to) = TubeEnds(bodies);
                // From − to points toward the from end, so the current carries ships toward from
                // at TubeCurrent × depth.
                var run = from - to;
                var length = run.Length;
                e.RadDps += Dps * depth;
                if (length > 1e-6)
                {
                    var current = run * (TubeCurrent * depth / length);
                    e.Accel += current;
                    e.Current += current;
                }
                Other(ref e, 0.3 * depth);
                return;
            }
            case FieldKind.Spear:
            {
                // DepthAt sets the push to ±Axis, away from the centre on whichever side the point
                // lies.
                var push = outward * (SpearPush * depth);
                e.Accel += push;
                e.Push += push;
                e.RadDps += Dps * depth;
                e.Drag += 0.15 * depth;
                Other(ref e, 0.5 * depth);
                return;
            }
            case FieldKind.Gate:
                Other(ref e, 0.5 * depth);
                return;
            case FieldKind.Lens:
                e.Lensing = Math.Max(e.Lensing, depth);
                return;
            case FieldKind.Pinwheel:
                e.Accel += outward * (PinwheelPush * depth);
                e.Push += outward * (PinwheelPush * depth);
                e.ShieldDps += Dps * depth;
                e.DustDps += Dps * depth;
                Other(ref e, 0.5 * depth);
                return;
            default:
                return;
        }
    }

    void ApplyNebula(ref FieldEffect e, in NebulaEffect f, Vec2 p, double t, FieldZone zone)
    {
        // f.Drag already includes the lane share. Only the rest applies evenly, and the lane share
        // is modulated by the rings. Drag 0.5 with LaneDrag 0.3 at lane 0 gives 0.2.
        var drag = f.Drag - f.LaneDrag;
        if (f.LaneDrag > 0)
        {
            var lane = 0.5 + 0.5 * FixedAngle.Cos((int)((p - Centre).Length / 1600 * 65536));
            drag += f.LaneDrag * lane * lane;
            e.LaneDrag += f.LaneDrag * lane * lane * t;
        }
        e.Drag += drag * t;
        e.ShieldDps += f.ShieldDps * t;
        e.GlowDps += f.GlowDps * t;
        e.DrainDps += f.DrainDps * t;
        e.RadDps += f.RadDps * t;
        e.GasRadDps += f.RadDps * t;
        e.CorrodeDps += f.CorrodeDps * t;
        e.HeatDps += f.HeatDps * t;
        // Values below 1 reduce time rate, regen or lasers in proportion to depth. Values of 1 or
        // more are ignored.
        if (f.Cycle < 1)
            e.TimeRate *= 1 - (1 - f.Cycle) * t;
        if (f.Regen < 1)
            e.Regen *= 1 - (1 - f.Regen) * t;
        if (f.Lasers < 1)
            e.Lasers = Math.Min(e.Lasers, 1 - (1 - f.Lasers) * t);
        if (f.Misjump > 0)
            e.Misjump = Math.Max(e.Misjump, f.Misjump * t);
        if (f.Lensing > 0)
            e.Lensing = Math.Max(e.Lensing, f.Lensing * t);
        if (f.Ink)
            e.Ink = Math.Max(e.Ink, t);
        if (f.CoreNoJump && zone == FieldZone.Core)
            e.NoJump = true;
        Nebula(ref e, f.Clutter * t);
    }

    static void Nebula(ref FieldEffect e, double clutter)
    {
        // Overall clutter and the nebula-only clutter each keep their largest value, not a sum.
        e.Clutter = Math.Max(e.Clutter, clutter);
        e.NebulaClutter = Math.Max(e.NebulaClutter, clutter);
    }

    static void Other(ref FieldEffect e, double clutter)
    {
        e.Clutter = Math.Max(e.Clutter, clutter);
        e.OtherClutter = Math.Max(e.OtherClutter, clutter);
    }

    /// How deep the point is in this field and how strongly it is felt there.
    /// Depth is a property of position and time alone; pushing fields also
    /// report the direction they push.
    public (FieldZone Zone, double Depth) DepthAt(Vec2 p, long tick, out Vec2 outward, IReadOnlyList<Body> bodies = null)
    {
        // Outward stays zero except for kinds that push.
        outward = Vec2.Zero;
        switch (Kind)
        {
            case FieldKind.Pulse:
                // Pulse fields never place a ship inside. Their effect comes only through
                // PulseFactor.
                return (FieldZone.None, 0);
            case FieldKind.Beam:
            {
                if (BeamOffset(p, tick) is { } offset)
                    return (offset < 0.5 ? FieldZone.Core : FieldZone.Inside, 1 - offset * offset);
                // Near means the sweeping beam will arrive within BeamWarningSeconds.
                return (BeamEta(p, tick) <= BeamWarningSeconds ? FieldZone.Near : FieldZone.None, 0);
            }
            case FieldKind.Magnetar:
            {
                var strength = FieldStrength(p);
                // A flare running counts as Core everywhere. Depth is always 1 here because Apply
                // works out its own strengths.
                if (GiantFlaring(tick))
                    return (FieldZone.Core, 1);
                if (strength > 0)
                    return (strength > 0.5 ? FieldZone.Core : FieldZone.Inside, 1);
                var shock = AftershockAt(tick);
                if (shock.Pulse)
                    return (FieldZone.Inside, 1);
                // A warning puts every point Near. Without one, Near only covers points within
                // Radius + Edge.
                if (Warned(tick) || shock.Warning || (p - Centre).Length < Radius + Edge)
                    return (FieldZone.Near, 1);
                return (FieldZone.None, 0);
            }
            case FieldKind.Flare:
            {
                var d = p - Centre;
                var distance = d.Length;
                // The exact centre gets (0, 1) as its direction to avoid dividing by zero.
                outward = distance > 1e-6 ? d * (1 / distance) : new Vec2(0, 1);
                if (WaveRadius(tick) is { } wave)
                {
                    var off = Math.Abs(distance - wave);
                    if (off < HalfWidth)
                    {
                        var k = 1 - off / HalfWidth;
                        // Depth saturates in the inner half of the band. With HalfWidth 400, off
                        // 100 gives k 0.75, so Core at depth 1. Off 300 gives k 0.25, so Inside at
                        // depth 0.5.
                        return (k > 0.5 ? FieldZone.Core : FieldZone.Inside, Math.Min(1, k * 2));
                    }
                    // Near covers only the ground the wave has yet to cross inside Radius.
                    return (distance > wave && distance < Radius ? FieldZone.Near : FieldZone.None, 0);
                }
                return (Warned(tick) && distance < Radius ? FieldZone.Near : FieldZone.None, 0);
            }
            case FieldKind.Pinwheel:
            {
                var d = p - Centre;
                var distance = d.Length;
                outward = distance > 1e-6 ? d * (1 / distance) : new Vec2(0, 1);
                if (distance >= Radius + Edge || distance <= Length - Edge)
                    return (FieldZone.None, 0);
                if (distance >= Radius || distance <= Length)
                    return (FieldZone.Near, 0);
                // Depth ramps up from both the inner and outer rims and becomes Core only once
                // Ramp clear of both.
                var k = Math.Min(1, Math.Min(distance - Length, Radius - distance) / Ramp);
                return (k >= 1 ? FieldZone.Core : FieldZone.Inside, k);
            }
            case FieldKind.RadiationBelt:
            {
                // The belt is a ring of HalfWidth around Radius, centred on the followed body if
                // there is one.
                var off = Math.Abs((p - CentreAt(bodies)).Length - Radius);
                if (off >= HalfWidth + Edge)
                    return (FieldZone.None, 0);
                if (off >= HalfWidth)
                    return (FieldZone.Near, 0);
                var k = 1 - off / HalfWidth;
                return (k > 0.66 ? FieldZone.Core : FieldZone.Inside, k);
            }
            case FieldKind.IonStorm:
            {
                if (StormFront(tick) is not { } front)
                    return (FieldZone.None, 0);
                var d = p - Centre;
                // Signed distance past the front along its direction. The front is a straight band
                // crossing the whole plane, not a disc.
                var ahead = d.X * front.Direction.X + d.Y * front.Direction.Y - front.Offset;
                if (Math.Abs(ahead) < Length)
                {
                    var k = 1 - Math.Abs(ahead) / Length;
                    return (k > 0.5 ? FieldZone.Core : FieldZone.Inside, Math.Min(1, k * 2));
                }
                // Near only on the side the front is moving toward, up to StormWarning beyond the
                // band.
                return (ahead > 0 && ahead < Length + StormWarning ? FieldZone.Near : FieldZone.None, 0);
            }
            case FieldKind.Blastwall:
            {
                if (ShellRadius(tick) is not { } shell)
                    return (FieldZone.None, 0);
                var d = p - Centre;
                var distance = d.Length;
                outward = distance > 1e-6 ? d * (1 / distance) : new Vec2(0, 1);
                var off = distance - shell;
                if (Math.Abs(off) < Length)
                {
                    var k = 1 - Math.Abs(off) / Length;
                    return (k > 0.5 ? FieldZone.Core : FieldZone.Inside, Math.Min(1, k * 2));
                }
                // Near covers only just outside the shell, and only while the shell is still
                // smaller than Radius.
                return (off > 0 && off < Length + Edge && shell < Radius ? FieldZone.Near : FieldZone.None, 0);
            }
            case FieldKind.CometTail:
            {
                var head = HeadAt(tick);
                var headDistance = head.Length;
                // The tail points away from the origin, along the head's direction from it.
                var direction = headDistance > 1e-6 ? head * (1 / headDistance) : new Vec2(1, 0);
                var d = p - head;
                var along = d.X * direction.X + d.Y * direction.Y;
                if (along < -400 || along > Radius + Edge)
                    return (FieldZone.None, 0);
                var across = Math.Abs(d.X * direction.Y - d.Y * direction.X);
                // The tail widens from 250 at the head to 1150 at Radius.
                var width = 250 + 900 * Math.Clamp(along, 0.0, Radius) / Radius;
                if (across >= width + Edge * 0.5)
                    return (FieldZone.None, 0);
                if (across >= width || along > Radius || along < 0)
                    return (FieldZone.Near, 0);
                // Depth fades by up to 60% toward the tail's end. Halfway along on the axis, width
                // is 700 and k is 1 × 0.7 = 0.7, which is Inside.
                var k = Math.Min(1, (width - across) / (0.4 * width)) * (1 - 0.6 * along / Radius);
                return (along < Radius * 0.35 ? FieldZone.Core : FieldZone.Inside, k);
            }
            case FieldKind.Seam:
            {
                var d = p - Centre;
                // Clamping measures distance to a segment of half-length Length, so the seam is a
                // rounded strip.
                var along = Math.Clamp(d.X * Axis.X + d.Y * Axis.Y, -Length, Length);
                var off = (d - Axis * along).Length;
                if (off >= Radius + Edge)
                    return (FieldZone.None, 0);
                if (off >= Radius)
                    return (FieldZone.Near, 0);
                return (off < SeamCore ? FieldZone.Core : FieldZone.Inside, 1 - off / Radius);
            }
            case FieldKind.Eclipse:
            {
                var phase = EclipsePhase(tick);
                if (phase == 1)
                    return (FieldZone.Near, 0);
                if (phase == 2)
                    return (FieldZone.Core, 1);
                if (phase != 3)
                    return (FieldZone.None, 0);
                var distance = (p - Centre).Length;
                if (!(distance < Radius))
                    return (FieldZone.Near, 0);
                return (FieldZone.Inside, 1 - distance / Radius);
            }
            case FieldKind.Tube:
            {
                var (from, to) = TubeEnds(bodies);
                var run = from - to;
                var lengthSquared = run.LengthSquared;
                double along;
                // A zero-length tube has every point measured from its to end.
                if (!(lengthSquared < 1e-9))
                {
                    var rel = p - to;
                    // The share of the way from to toward from of the closest point on the tube,
                    // kept within 0..1.
                    along = Math.Clamp((rel.X * run.X + rel.Y * run.Y) / lengthSquared, 0.0, 1.0);
                }
                else
                {
                    along = 0;
                }
                var off = (p - (to + run * along)).Length;
                if (off >= HalfWidth + Edge)
                    return (FieldZone.None, 0);
                if (off >= HalfWidth)
                    return (FieldZone.Near, 0);
                var k = 1 - off / HalfWidth;
                // Depth reaches 1 two thirds of the way from edge to axis.
                return (k > 0.6 ? FieldZone.Core : FieldZone.Inside, Math.Min(1, k * 1.5));
            }
            case FieldKind.Spear:
            {
                var d = p - Centre;
                var along = d.X * Axis.X + d.Y * Axis.Y;
                var reach = Math.Abs(along);
                // Like a beam, the spear extends both ways along Axis, but only between Length and
                // Radius.
                if (reach > Radius || reach < Length)
                    return (FieldZone.None, 0);
                var across = Math.Abs(d.X * Axis.Y - d.Y * Axis.X);
                var width = HalfWidth + Spread * reach;
                var schedule = ScheduleAt(tick);
                if (across >= width + Edge || schedule == 0)
                    return (FieldZone.None, 0);
                outward = Axis * (along >= 0 ? 1.0 : -1.0);
                // During the warning phase the whole cone reports Near.
                if (across >= width || schedule == 1)
                    return (FieldZone.Near, 0);
                var k = across / width;
                return (k < 0.5 ? FieldZone.Core : FieldZone.Inside, 1 - k * k);
            }
            case FieldKind.Gate:
            {
                // A gate exists only in the active phase, at the spot drawn for that schedule
                // cycle.
                if (ScheduleAt(tick) != 2)
                    return (FieldZone.None, 0);
                var distance = (p - GateAt(ScheduleCycle(tick))).Length;
                if (distance >= Radius + Edge)
                    return (FieldZone.None, 0);
                if (distance >= Radius)
                    return (FieldZone.Near, 0);
                return (distance < Radius * 0.35 ? FieldZone.Core : FieldZone.Inside, 1 - distance / Radius);
            }
            case FieldKind.Fountain:
            {
                var d = p - Centre;
                var distance = d.Length;
                outward = distance > 1e-6 ? d * (1 / distance) : new Vec2(0, 1);
                if (distance >= Radius + Edge)
                    return (FieldZone.None, 0);
                if (distance >= Radius)
                    return (FieldZone.Near, 0);
                // Core is within Length of the centre. Depth ramps over Ramp from the rim.
                return (distance < Length ? FieldZone.Core : FieldZone.Inside, Math.Min(1, (Radius - distance) / Ramp));
            }
            case FieldKind.Ribs:
            {
                var distance = NearestRib(p).Distance;
                if (distance >= RibHalfLength + Edge)
                    return (FieldZone.None, 0);
                if (distance >= RibHalfLength)
                    return (FieldZone.Near, 0);
                // Ribs, like arcs, never report Core.
                return (FieldZone.Inside, 1 - distance / RibHalfLength);
            }
            case FieldKind.Arc:
            {
                if (!InArc(p))
                    return (FieldZone.None, 0);
                var off = Math.Abs((p - Centre).Length - Radius);
                if (off >= ArcHalfWidth + Edge)
                    return (FieldZone.None, 0);
                if (off >= ArcHalfWidth)
                    return (FieldZone.Near, 0);
                return (FieldZone.Inside, 1 - off / ArcHalfWidth);
            }
            case FieldKind.Nebula:
            {
                if (Variant is { } variant)
                {
                    // Breath scales the variant's shape by the current breathing radius relative
                    // to Radius.
                    var breath = Period > 0 ? BreathingRadius(tick) / Radius : 1;
                    var d = p - Centre;
                    // A cheap bounding check with squared distances before asking the shape for
                    // its depth.
                    if (d.LengthSquared > (Radius * breath + Edge) * (Radius * breath + Edge))
                        return (FieldZone.None, 0);
                    // Shape depth is positive inside and negative outside, and also returns the
                    // core size.
                    var depth = variant.Shape.Depth(d, breath, out var core);
                    if (depth <= -Edge)
                        return (FieldZone.None, 0);
                    if (depth <= 0)
                        return (FieldZone.Near, 0);
                    // The ramp length is the smaller of Ramp and 30% of the scaled core. Core
                    // starts at 65% of it.
                    var k = Math.Min(1, depth / Math.Min(Ramp, core * breath * 0.3));
                    return (depth >= core * breath * 0.65 ? FieldZone.Core : FieldZone.Inside, k);
                }
                if (Period > 0)
                {
                    var distance = (p - Centre).Length;
                    var breathing = BreathingRadius(tick);
                    if (distance >= breathing + Edge)
                        return (FieldZone.None, 0);
                    if (distance >= breathing)
                        return (FieldZone.Near, 0);
                    var k = Math.Min(1, (breathing - distance) / Math.Min(Ramp, breathing * 0.3));
                    return (distance < breathing * 0.35 ? FieldZone.Core : FieldZone.Inside, k);
                }
                // A nebula with neither Variant nor Period falls through to the plain disc below.
                break;
            }
        }

        // The plain disc used by kinds without their own case, such as NullZone, TimePocket, Eddy,
        // Lattice, Ring, Echo and Lens.
        var fromCentre = (p - Centre).Length;
        if (fromCentre >= Radius + Edge)
            return (FieldZone.None, 0);
        if (fromCentre >= Radius)
            return (FieldZone.Near, 0);
        // The ramp is the smaller of Ramp and 30% of Radius. With Radius 2000 the ramp is 600, so
        // a point 1700 out has depth 0.5, and one 500 out is Core at depth 1.
        var fall = Math.Min(1, (Radius - fromCentre) / Math.Min(Ramp, Radius * 0.3));
        return (fromCentre < Radius * 0.35 ? FieldZone.Core : FieldZone.Inside, fall);
    }
}
