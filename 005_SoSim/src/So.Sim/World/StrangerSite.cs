namespace So.Sim.World;

/// <summary>
/// One visitor, concretely: five-minute band, deterministic shape (R09).
/// Lives in the model with its Conflux fiction so the interface fetches
/// the same words for what it draws (R02) -- it never re-rolls the body.
/// </summary>
/// <param name="CoreUnits">Squadron carried (0 = none); 20-60 units when
/// the visitor carries a core.</param>
public sealed record Stranger(
    int Line,
    long Cycle,
    uint System,
    long WarnAt,
    long Arrives,
    long Leaves,
    Vec2 Entry,
    Vec2 Exit,
    double CoreUnits,
    uint Seed)
{
    /// <summary>
    /// Both "none" and any negative value read as no core.
    /// </summary>
    public bool HasCore => CoreUnits > 0;

    /// <summary>In presence: the warning stands off; the body is drawn on
    /// the way and the glare keep-out opens only here.</summary>
    public bool PresentAt(long orbitTick) => orbitTick >= Arrives && orbitTick < Leaves;

    /// <summary>Mid-chord while present -- the same N(t) that keeps the
    /// stranger glaring keeps it drawing.</summary>
    public Vec2 PositionAt(long orbitTick)
    {
        // The Max guards against zero length when Leaves equals Arrives. Before arrival t is 0,
        // giving Entry; at or after departure t is 1, giving Exit.
        double t = global::System.Math.Clamp((double)(orbitTick - Arrives)
            / global::System.Math.Max(1, Leaves - Arrives), 0, 1);
        // For example, Arrives 100, Leaves 300 and tick 200 give t = 0.5, the chord's midpoint.
        return Entry + (Exit - Entry) * t;
    }

    /// <summary>Chord speed in disk units per second (30 t/s) -- the
    /// chord length over the seconds of presence.</summary>
    public double Speed => (Exit - Entry).Length
        / global::System.Math.Max(1, (Leaves - Arrives) / 30.0);

    /// <summary>Bare-body length in metres (180-420): its own ship sprite or none (R09).</summary>
    public double LengthMetres => 180 + Seed % 241;

    /// <summary>Off-axis 3-9 minutes at 30 ticks/s; gone from the presence display before it reappears (R14).</summary>
    public long TumbleTicks => (3 + (Seed / 7) % 7) * 60L * SimConstants.SimulationTickHz;

    /// <summary>The 5-digit designation, the daemon's sibling (R08b).</summary>
    public int Number => (int)(((long)Line * 100003 + Cycle) % 30000);

    /// <summary>The visitor pool band: a permanent fact, so a ship seen
    /// once is the SAME ship in the draft window hours later (R14).</summary>
    public int PoolIndex => 200 + Number;
}
