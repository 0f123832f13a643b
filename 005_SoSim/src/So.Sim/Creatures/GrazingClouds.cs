namespace So.Sim.Creatures;

// ---------------------------------------------------------------------------
// The grazer tuning surface -- the ONE record of the creature. Every
// number the behaviours read lives here: speeds that scale with a
// creature's MASS (size_slope, like hazard closing speed), behaviour radii,
// durations, the graze/skim/drift economy. A CreatureSpec spec names one
// GrazerRules; ONE grazer system reads it -- the Design book animal (mild,
// edible) and a comet swarm (alarmed, razor-edged) are two rule sets in one
// class, never a child type per animal.
// ---------------------------------------------------------------------------
public sealed record GrazerRules
{
    /// <summary>How fast the cloud moves while GRAZING (wu/s), before the
    /// size_slope mass scaling -- an alarmed swarm moves faster.</summary>
    public double GrazeSpeed { get; init; } = 6.0;

    /// <summary>The slow drift whenever the cloud is not grazing, fleeing,
    /// seeking calm, or defending (wu/s, mass-scaled).</summary>
    public double DriftSpeed { get; init; } = 16.0;

    /// <summary>Sprint speed while fleeing (wu/s, mass-scaled).</summary>
    public double FleeSpeed { get; init; } = 90.0;

    /// <summary>The defending push-off speed -- the cloud putting itself
    /// between the disturbance and the home star (wu/s, mass-scaled).</summary>
    public double DefendSpeed { get; init; } = 30.0;

    /// <summary>Steering authority: a per-step blend of velocity toward the
    /// wanted heading, in 1/s (a relative ceiling, like ship pursuit -- at
    /// 60 Hz a turn lands in ~0.3 s, still legibly a turn).</summary>
    public double Accel { get; init; } = 3.0;

    /// <summary>The RAISED steering authority while alarmed -- the boil: a
    /// mild design cloud overshoots and zig-zags where a comet cloud bends
    /// perceptibly sharper (1/s).</summary>
    public double AlarmAccel { get; init; } = 14.0;

    /// <summary>Faster than this, a boiling body inside sustained pulse
    /// contact takes the cloud's edge-damage (u/s); a quarry below it
    /// does not.</summary>
    public double CalmSpeed { get; init; } = 120.0;

    /// <summary>Ship proximity that boils the cloud -- a ship walking into
    /// the herd's own radius (wu).</summary>
    public double DisturbRadius { get; init; } = 700.0;

    /// <summary>The alarm reach: every grazer cloud within this of a
    /// disturbance is co-alarmed -- one member feeling the edge boils the
    /// herd (wu).</summary>
    public double AlarmRadius { get; init; } = 900.0;

    /// <summary>How long the cloud flees from its perceived source before
    /// the flee falls back to grazing (ticks).</summary>
    public int FleeTicks { get; init; } = 360;

    /// <summary>The defensive trigger: a ship (or boiling pursuer) this close
    /// draws the cloud into the PUSH-OFF (wu).</summary>
    public double DefendRadius { get; init; } = 1200.0;

    /// <summary>How long one push-off pulse lasts before the cloud relaxes
    /// back to grazing (ticks).</summary>
    public int DefendTicks { get; init; } = 600;

    /// <summary>A public pulse's lifetime, ticks -- the learning-air flare
    /// plus the quiet ring while it holds.</summary>
    public int PulseTicks { get; init; } = 120;

    /// <summary>A public pulse's reach from the cloud's centre (wu) -- the
    /// learning-air radius.</summary>
    public double PulseRadius { get; init; } = 800.0;

    /// <summary>Outward velocity a ship INSIDE a pulse takes, decaying to
    /// nothing at the edge (u/s at the centre) -- the air pushes, it never
    /// traps.</summary>
    public double PulsePush { get; init; } = 70.0;

    /// <summary>Shield drained per TICK while a boiling body is inside a
    /// pulse -- the boil costing what it touches.</summary>
    public double PulseShieldDrain { get; init; } = 0.35;

    /// <summary>The mandatory standoff: the cloud's AIM point holds this far
    /// clear of a disturbance, and a body passing a member buzzes at this
    /// range (wu).</summary>
    public double StandOff { get; init; } = 420.0;

    /// <summary>How long one buzz keeps the streak skittish (ticks).</summary>
    public int SkittishTicks { get; init; } = 18000;

    /// <summary>The comet razor-fire cone: a ship inside standoff+range whose
    /// AHEAD axis is within this cosine of off-approach is CLIPPED at the
    /// hull's silhouette.</summary>
    public double FireCone { get; init; } = 0.97;

    /// <summary>The razor reach past the standoff (wu).</summary>
    public double FireRange { get; init; } = 1500.0;

    /// <summary>The streak's top speed under a speed gate (wu/s).</summary>
    public double SkimSpeed { get; init; } = 60.0;

    /// <summary>A rock cell's relief-contract clear distance around a skimmed
    /// body (wu, 2-D) -- the wake.</summary>
    public double WakeRadius { get; init; } = 120.0;

    /// <summary>The c -> player.dust reservoir conversion (0.02 c of stream
    /// per tick).</summary>
    public double SkimRate { get; init; } = 0.02;

    /// <summary>The mass-budget fraction of one grazed resource ONE creature
    /// eats in one graze cycle -- the prey/predator cap: a creature is
    /// VALUABLE in proportion to its mass, never a bottomless farm.</summary>
    public double FullnessPerTonne { get; init; } = 0.5;

    /// <summary>One full graze cycle's fill rate unit, building the cloud's
    /// own fullness.</summary>
    public double GrazeFill { get; init; } = 0.01;

    /// <summary>One DRIFT-cycle's burn unit.</summary>
    public double DriftBurn { get; init; } = 0.002;

    /// <summary>The (min, max) count of members one placed cloud descends
    /// into -- a cloud, never a mob.</summary>
    public (int Min, int Max) Members { get; init; } = (7, 13);

    /// <summary>The smallest member radius (wu) of a design-book cloud.</summary>
    public double SizeMin { get; init; } = 22.0;

    /// <summary>The size range width one member adds past SizeMin.</summary>
    public double SizeRange { get; init; } = 38.0;

    /// <summary>The Design book's grazer rules -- the defaults above,
    /// unchanged.</summary>
    public static GrazerRules Design { get; } = new GrazerRules();

    /// <summary>The GARDEN's bloom cloud -- unhurried and indifferent:
    /// slower grazing and drift, a lower calm gate, a wider disturbance
    /// reach and larger members.</summary>
    public static GrazerRules Garden { get; } = new()
    {
        GrazeSpeed = 4.0, DriftSpeed = 10.0, CalmSpeed = 60.0,
        DisturbRadius = 1500.0, Members = (11, 13), SizeMin = 45.0, SizeRange = 70.0,
    };

    /// <summary>A comet cloud that ALERTS -- the streak IS the paid skim
    /// surface, so its boil is visible from far off (wide disturbance and
    /// alarm reaches) and its standoff/razor bite the close first look.</summary>
    public static GrazerRules CometSwarm { get; } = new()
    {
        GrazeSpeed = 10.0, DriftSpeed = 24.0, FleeSpeed = 130.0,
        DefendSpeed = 45.0, Accel = 6.0, AlarmAccel = 24.0, CalmSpeed = 80.0,
        DisturbRadius = 900.0, AlarmRadius = 1200.0,
        PulseRadius = 500.0, PulsePush = 40.0, PulseShieldDrain = 0.15,
        StandOff = 300.0, WakeRadius = 60.0, SkimRate = 0.008,
        Members = (18, 30), SizeMin = 4.0, SizeRange = 9.0,
    };
}
