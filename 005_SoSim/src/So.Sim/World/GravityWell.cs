namespace So.Sim.World;

/// <summary>
/// A gravity well — an anomaly that bends space around it.
///
/// It is deterministic arithmetic and it is a square law: the pull at r is
/// GM/max(r,Rh)^2, and a body that gets inside the horizon does not come back.
/// </summary>
/// <remarks>
/// The sizes are game sizes, not Schwarzschild radii; a game has to be flyable.
/// What is held from the theory is the *shape* of the relation — pull proportional
/// to mass over distance squared, a point you cannot cross.
/// </remarks>
public sealed record GravityWell(Vec2 Centre, double HorizonRadius, double Strength,
                                 double InfluenceRadius, double ProximityRadius, double TidalRadius,
                                 double TidalDamagePerSecond)
{
    /// <summary>The jet starts this far out from the centre.</summary>
    public const double JetStart = 300d;

    /// <summary>How fast a drifting well moves, in units a second.</summary>
    public const double DriftSpeed = 8d;

    public const double ShearLengthMin = 0.5;
    public const double ShearLengthMax = 12d;

    /// <summary>The standard black hole: a disk, frame drag and a turning jet.</summary>
    public static GravityWell Teaching(Vec2 centre) => new(
        Centre: centre,
        HorizonRadius: 250d,
        Strength: 4.2e7,
        InfluenceRadius: 15000d,
        ProximityRadius: 5000d,
        TidalRadius: 1500d,
        TidalDamagePerSecond: 60d
    )
    {
        // The disk and the jet.
        CurrentAccel = 14d,
        DiskInner = 1200d,
        DiskOuter = 6000d,
        DiskShieldDps = 3d,
        FrameDragRadius = 2500d,
        FrameDragAccel = 35d,
        JetLength = 12000d,
        JetDps = 60d,
        JetPeriod = 27000L,
        JetPhase = (int)(uint)Math.Abs(centre.X * 7 + centre.Y * 13) & 65535
    };

    /// <summary>
    /// A dormant black hole: the size and pull of the standard one, but with its disk and jet
    /// asleep.
    /// </summary>
    public static GravityWell Dormant(Vec2 centre) => new(
        Centre: centre,
        HorizonRadius: 250d,
        Strength: 4.2e7,
        InfluenceRadius: 15000d,
        ProximityRadius: 5000d,
        TidalRadius: 1500d,
        TidalDamagePerSecond: 60d
    )
    {
        // Frame drag stays: it makes a dormant hole honest about being one,
        // and a crossing ship notices.
        FrameDragRadius = 2500d,
        FrameDragAccel = 35d
    };

    public double CurrentAccel { get; init; }
    public double DiskInner { get; init; }
    public double DiskOuter { get; init; }
    public double DiskShieldDps { get; init; }
    public double FrameDragRadius { get; init; }
    public double FrameDragAccel { get; init; }
    public double JetLength { get; init; }
    public double JetDps { get; init; }
    public long JetPeriod { get; init; }
    public int JetPhase { get; init; }

    /// <summary>The jet's half-width at a distance along it.</summary>
    public static double JetHalfWidth(double along) => 150d + 0.02 * along;

    /// <summary>
    /// Angles are in 65536ths of a turn. The double modulo keeps negative ticks inside one period,
    /// so the sweep repeats for ticks before zero too. With JetPeriod 27000, tick 13500 adds 32768,
    /// half a turn, to the phase. With no period the jet holds at JetPhase.
    /// </summary>
    public int JetAngle(long tick) => JetPeriod > 0
        ? So.Sim.FixedAngle.Normalize(JetPhase
            + (int)((tick % JetPeriod + JetPeriod) % JetPeriod * 65536L / JetPeriod))
        : JetPhase;

    public double JetDpsAt(Vec2 p, long tick)
    {
        if (JetLength <= 0) return 0d;
        int angle = JetAngle(tick);
        var dir = new Vec2(So.Sim.FixedAngle.Cos(angle), So.Sim.FixedAngle.Sin(angle));
        Vec2 off = p - Centre;
        // The absolute value makes the beam two-ended: a point behind the centre on the same axis
        // is hit as well.
        double along = Math.Abs(off.X * dir.X + off.Y * dir.Y);
        if (along < JetStart || along > JetLength) return 0d;
        double perp = Math.Abs(off.X * dir.Y - off.Y * dir.X);
        double half = JetHalfWidth(along);
        if (perp >= half) return 0d;
        double w = perp / half;
        // Full JetDps on the axis, falling off with the square of the offset to 0 at the edge. At
        // along 1000 the half-width is 150 + 20 = 170.
        return JetDps * (1d - w * w);
    }

    /// <summary>
    /// Seconds until the jet next reaches <paramref name="p"/>. 0 if the beam is on it now;
    /// <see cref="double.PositiveInfinity"/> outside the jet's reach or with no jet (a dormant hole).
    /// </summary>
    public double JetEta(Vec2 p, long tick)
    {
        if (JetLength <= 0 || JetPeriod <= 0) return double.PositiveInfinity;
        Vec2 off = p - Centre;
        double along = off.Length;
        if (along > JetLength || along < JetStart) return double.PositiveInfinity; // inside its start / past its reach
        if (JetDpsAt(p, tick) > 0d) return 0d;                        // on the beam now
        // bearing of p from the apex
        int bearing = BearingOf(off);
        // Converts half/along radians into turn units. At along 1000 that is 0.17 rad, about 1773.
        int halfWidth = (int)(JetHalfWidth(along) / along * 65536d / (2d * Math.PI)); // the beam's angular half-width here
        int current = JetAngle(tick);
        // The beam has two ends, so half a turn always brings one of them round. Only the forward
        // swing counts, because JetAngle grows with tick.
        int inbound = So.Sim.FixedAngle.Normalize(bearing - current) % 32768;
        int slack = Math.Max(0, inbound - halfWidth);                 // how far the beam still has to swing onto it
        // Turn units times ticks per unit gives ticks, then seconds. A slack of 1000 with
        // JetPeriod 27000 is about 412 ticks, roughly 13.7 s.
        return (double)slack * JetPeriod / 65536d / SimConstants.SimulationTickHz;             // 30 ticks a second
    }

    /// <summary>
    /// This is compared against JetAngle, whose direction is (Cos, Sin), so the heading is shifted
    /// a quarter turn into that frame.
    /// </summary>
    public static int BearingOf(Vec2 d) => So.Sim.FixedAngle.Normalize(
        So.Sim.FixedAngle.HeadingOf(d.X, d.Y) + 16384);

    /// <summary>The disk's profile at r: 0 at its edges, 1 halfway across, 0 with no current.</summary>
    public double PlasmaAt(double r)
    {
        if (CurrentAccel <= 0d) return 0d;
        if (r <= DiskInner || r >= DiskOuter) return 0d;
        double t = (r - DiskInner) / (DiskOuter - DiskInner);
        // 4t(1 − t) peaks at 1 when t = 0.5. For Teaching that is r 3600.
        return 4d * t * (1d - t);
    }

    public double DiskShieldDpsAt(double r) => DiskShieldDps * PlasmaAt(r);

    public bool InFrameDrag(Vec2 p) => FrameDragRadius > 0d && (p - Centre).Length < FrameDragRadius;

    /// <summary>
    /// The disk and the frame drag together: a tangential acceleration.
    /// </summary>
    public Vec2 Swirl(Vec2 p)
    {
        if (CurrentAccel <= 0d && FrameDragAccel <= 0d) return Vec2.Zero;
        Vec2 off = p - Centre;
        double r = off.Length;
        if (r < 1e-6) return Vec2.Zero;

        double magnitude = CurrentAccel * PlasmaAt(r);
        if (r < FrameDragRadius)
        {
            // up to FrameDragAccel just outside the horizon, 0 at the edge of the
            // ring — continuous, like everything else this class does
            double t = Math.Min(1d, (FrameDragRadius - r) / (FrameDragRadius - HorizonRadius));
            magnitude += FrameDragAccel * t;
        }
        if (magnitude <= 0d) return Vec2.Zero;
        // (-y, x) turns the same way for every well.
        return new Vec2(-off.Y / r, off.X / r) * magnitude;  // rotate off 90°
    }

    /// <summary>A micro black hole: small, with no disk and no jet.</summary>
    public static GravityWell Pinhole(Vec2 centre) => new(
        Centre: centre,
        HorizonRadius: 60d,
        Strength: 6e6,
        InfluenceRadius: 6000d,
        ProximityRadius: 2000d,
        TidalRadius: 600d,
        TidalDamagePerSecond: 40d
    );

    /// <summary>
    /// How much harder the tidal shear bites on <paramref name="ship"/> than on the starter hull:
    /// total hull points over the reference's, times the size ratio.
    /// </summary>
    public static double ShearScale(So.Sim.Combat.DefenseStats ship)
    {
        // the reference hull
        var reference = So.Sim.Combat.DefenseStats.Starter;
        // The size ratio is held between 0.5 and ShearLengthMax. A hull twice the starter's
        // radius, with three times its points, bites 6 times as hard.
        double size = Math.Clamp(ship.HitRadius / reference.HitRadius, 0.5, ShearLengthMax);
        return (ship.ShieldMax + ship.ArmourMax + ship.HullMax)
            / (reference.ShieldMax + reference.ArmourMax + reference.HullMax)
            * size;
    }

    public double TidalDps(double r)
    {
        if (r >= TidalRadius) return 0d;
        // For Teaching at r 875, t = 0.5, giving 60 · 0.25 = 15 per second.
        double t = Math.Min(1d, (TidalRadius - r) / (TidalRadius - HorizonRadius));
        return TidalDamagePerSecond * t * t;
    }

    /// <summary>The tidal damage when it reaches only <paramref name="reach"/> of its span out from the horizon (1 = the whole span).</summary>
    public double TidalDps(double r, double reach)
    {
        // An exact 1 takes the one-argument path, so the full span gives the same result as that
        // overload.
        if (reach == 1d) return TidalDps(r);
        // For Teaching at reach 0.5, the edge is 250 + 1250 · 0.5 = 875.
        double edge = HorizonRadius + (TidalRadius - HorizonRadius) * reach;
        if (r >= edge) return 0d;
        double t = Math.Min(1d, (edge - r) / (edge - HorizonRadius));
        return TidalDamagePerSecond * t * t;
    }

    /// <summary>The outer edge of the reached span.</summary>
    public double TidalEdge(double reach)
    {
        if (reach == 1d) return TidalRadius;
        return HorizonRadius + (TidalRadius - HorizonRadius) * reach;
    }

    /// <summary>How long until a ship is cooked, at <paramref name="r"/> — a countdown, not a verdict.</summary>
    public double ShearSecondsLeft(double r, So.Sim.Combat.DefenseStats ship, double left, double tidal = 1d, double reach = 1d)
    {
        double dps = TidalDps(r, reach) * ShearScale(ship) * tidal;
        // No damage means the countdown never ends, rather than a division by zero.
        return dps > 0d ? left / dps : double.PositiveInfinity;
    }

    /// <summary>The Undertow: a huge well with a wide, gentle disk and no jet.</summary>
    public static GravityWell Undertow(Vec2 centre) => new(
        Centre: centre,
        HorizonRadius: 1200d, Strength: 1.5e8, InfluenceRadius: 45000d, ProximityRadius: 18000d,
        TidalRadius: 2500d, TidalDamagePerSecond: 10d
    )
    {
        CurrentAccel = 7d,
        DiskInner = 5000d, DiskOuter = 28000d,
        DiskShieldDps = 1d,
        FrameDragRadius = 8000d, FrameDragAccel = 20d
    };

    public long DriftPeriod { get; init; }
    public Vec2 Anchor { get; init; }
    public double DriftReach { get; init; }
    public ulong DriftSeed { get; init; }

    public bool Drifts => DriftPeriod > 0L;

    /// <summary>
    /// Where a drifting well is at <paramref name="tick"/>: each period it crosses a line
    /// through its anchor, from one end of its reach to the other, on a new bearing.
    /// </summary>
    public Vec2 CentreAt(long tick)
    {
        if (DriftPeriod <= 0L) return Centre;
        // The seed offsets the clock, so wells with equal periods do not turn round together.
        long t = tick + (long)(DriftSeed % (ulong)DriftPeriod);
        // C# division truncates toward zero; this floors instead. For t = -1 and period 10, the
        // cycle is -1, not 0.
        long cycle = t >= 0L ? t / DriftPeriod : (t - DriftPeriod + 1L) / DriftPeriod;   // floor
        double phase = (double)(t - cycle * DriftPeriod) / DriftPeriod;
        // Each cycle hashes to a fresh bearing, deterministic from seed and cycle.
        int angle = (int)(SplitMix.Mix(DriftSeed, (ulong)cycle, 22598598706285637UL) % 65536UL);
        var dir = new Vec2(So.Sim.FixedAngle.Cos(angle), So.Sim.FixedAngle.Sin(angle));
        // 2·phase − 1 runs from -1 to 1, so the well crosses from Anchor − reach to Anchor +
        // reach, then jumps to a new line.
        return Anchor + dir * (DriftReach * (2d * phase - 1d));
    }

    public GravityWell At(long tick) => DriftPeriod > 0L ? this with { Centre = CentreAt(tick) } : this;

    public static IReadOnlyList<GravityWell> At(IReadOnlyList<GravityWell> wells, long tick)
    {
        bool anyDrift = false;
        foreach (GravityWell well in wells)
            anyDrift |= well.Drifts;
        // With nothing drifting the caller gets its own list back, with no copy.
        if (!anyDrift) return wells;
        var moved = new GravityWell[wells.Count];
        for (int i = 0; i < moved.Length; i++)
            moved[i] = wells[i].At(tick);
        return moved;
    }

    public static GravityWell For(PhenomenonSite site, StarSystem system) =>
        For(site, system.Id, system.SectorRadius);

    public static GravityWell For(PhenomenonSite site, uint systemId, double sectorRadius)
    {
        GravityWell well = For(site);
        if (site.Phenomenon != "micro_black_hole") return well;
        // a micro hole drifts across the whole sector
        double reach = sectorRadius + well.InfluenceRadius + site.Position.Length;
        // One period covers the full 2·reach at DriftSpeed. A reach of 20000 gives 5000 s, or
        // 150000 ticks. The period is never under 30 ticks.
        long period = Math.Max(30L, (long)Math.Round(2d * reach / DriftSpeed * SimConstants.SimulationTickHz));   // 30 ticks a second
        return well with
        {
            Anchor = site.Position,
            DriftReach = reach,
            DriftPeriod = period,
            DriftSeed = SplitMix.Mix(systemId, 293438309972UL,
                (ulong)(long)Math.Round(site.Position.X * 7d + site.Position.Y * 13d))
        };
    }

    public static Vec2 CentreOf(PhenomenonSite site, StarSystem system, long tick) =>
        CentreOf(site, system.Id, system.SectorRadius, tick);

    public static Vec2 CentreOf(PhenomenonSite site, uint systemId, double sectorRadius, long tick)
    {
        // Only micro holes drift, so every other site's centre is its position at any tick.
        if (site.Phenomenon != "micro_black_hole") return site.Position;
        return For(site, systemId, sectorRadius).CentreAt(tick);
    }

    public static GravityWell For(PhenomenonSite site) => site.Phenomenon switch
    {
        "micro_black_hole" => Pinhole(site.Position),
        "dormant_black_hole" => Dormant(site.Position),
        "the_undertow" => Undertow(site.Position),
        _ => Teaching(site.Position)
    };

    public double PullAt(double r)
    {
        if (r >= InfluenceRadius) return 0d;
        // Clamping at the horizon caps the pull at Strength/Rh². For Teaching that is 4.2e7 /
        // 62500 = 672, so the pull never becomes infinite near the centre.
        double d = Math.Max(r, HorizonRadius);
        double pull = Strength / (d * d);
        double fadeStart = InfluenceRadius * 0.7;   // fades to 0 over the last 30% of the reach
        if (r > fadeStart)
            pull *= (InfluenceRadius - r) / (InfluenceRadius - fadeStart);
        return pull;
    }

    public Vec2 Acceleration(Vec2 p)
    {
        Vec2 toCentre = Centre - p;
        double r = toCentre.Length;
        // Too close to the centre there is no direction to divide by.
        if (r >= InfluenceRadius || r < 1e-6) return Vec2.Zero;
        return toCentre * (PullAt(r) / r) + Swirl(p);
    }

    /// <summary>The radius inside which a ship with <paramref name="ownAcceleration"/> can no longer out-thrust the pull.</summary>
    public double NoReturnRadius(double ownAcceleration)
    {
        if (ownAcceleration <= 0d) return InfluenceRadius;
        // Solves Strength/r² = ownAcceleration, floored at the horizon. Teaching at 100 gives
        // sqrt(420000) ≈ 648. The fade is not included, so ZoneAt also checks PullAt.
        return Math.Max(HorizonRadius, Math.Sqrt(Strength / ownAcceleration));
    }

    public WellZone ZoneAt(Vec2 p, double ownAcceleration)
    {
        double r = (p - Centre).Length;
        // Checked from most to least dangerous. Worst ranks zones by the enum's numeric order, so
        // that order has to rise with danger.
        if (r <= HorizonRadius) return WellZone.Horizon;
        if (r <= NoReturnRadius(ownAcceleration) && PullAt(r) >= ownAcceleration) return WellZone.NoReturn;
        if (r < TidalRadius) return WellZone.Tidal;
        if (r < ProximityRadius) return WellZone.Proximity;
        if (r < InfluenceRadius) return WellZone.Well;
        return WellZone.None;
    }

    /// <summary>The disk's current alone, without the frame drag.</summary>
    public Vec2 DiskCurrent(Vec2 p)
    {
        if (CurrentAccel <= 0d) return Vec2.Zero;
        Vec2 off = p - Centre;
        double r = off.Length;
        if (r < 1e-6) return Vec2.Zero;
        double magnitude = CurrentAccel * PlasmaAt(r);
        if (magnitude <= 0d) return Vec2.Zero;
        return new Vec2(-off.Y / r, off.X / r) * magnitude;
    }

    /// <summary>
    /// Disk current only: no frame drag and no pull.
    /// </summary>
    public static Vec2 CurrentOf(IReadOnlyList<GravityWell> wells, Vec2 p)
    {
        Vec2 sum = Vec2.Zero;
        foreach (GravityWell well in wells)
            sum += well.DiskCurrent(p);
        return sum;
    }

    public static Vec2 PullOf(IReadOnlyList<GravityWell> wells, Vec2 p)
    {
        if (wells == null || wells.Count == 0) return Vec2.Zero;
        Vec2 sum = Vec2.Zero;
        foreach (GravityWell well in wells)
            sum += well.Acceleration(p);
        return sum;
    }

    /// <summary>The most dangerous zone <paramref name="p"/> is in, the well it belongs to, and the distance to it; ties go to the nearer well.</summary>
    public static (WellZone Zone, GravityWell? Well, double Distance) Worst(IReadOnlyList<GravityWell> wells, Vec2 p, double ownAcceleration)
    {
        (WellZone Zone, GravityWell? Well, double Distance) worst = (default(WellZone), null, double.PositiveInfinity);
        if (wells == null) return worst;
        foreach (GravityWell well in wells)
        {
            WellZone zone = well.ZoneAt(p, ownAcceleration);
            double distance = (p - well.Centre).Length;
            // Starting from infinite distance, the first well always fills the result. Well stays
            // null only with no wells.
            if (zone > worst.Zone || (zone == worst.Zone && distance < worst.Distance))
                worst = (zone, well, distance);
        }
        return worst;
    }
}
