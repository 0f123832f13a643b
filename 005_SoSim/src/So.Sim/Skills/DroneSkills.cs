namespace So.Sim.Skills;

/// <summary>
/// A craft's skill loadout — the mining and salvage ranks (0–5) it launches with. The dependency
/// graph is fixed data (SkillDefs); a craft comes configured and spends no attribute points (§3.1).
/// </summary>
public sealed record DroneSkills(
    int LightMining, int MediumMining, int HeavyMining, int Salvage,
    SkillEffects Effects,
    double UnloadTime = 1.0, double HomeSpeed = 1.0, bool RockProof = false)
{
    /// <summary>The craft-recovery heading — "craft" means drones and interceptors alike.</summary>
    public const string CraftRecoveryId = "salvage.craft_recovery";

    /// <summary>
    /// The craft's own combat complement (combat drones and interceptors are separate
    /// allowances). Ore drones stay within the frame and carry none of the strike systems;
    /// past the allowance another of its kind can't be kept. Derived from the effective
    /// ranks, so mining/salvage skills, modules, state and charges all move it (§3.1, §7).
    /// </summary>
    public int CombatDrones { get; init; } = int.MaxValue;
    /// <summary>
    /// int.MaxValue is the unlimited sentinel that CombatLimit checks, so a default craft has no
    /// cap on either kind.
    /// </summary>
    public int Interceptors { get; init; } = int.MaxValue;
    /// <summary>
    /// Zero squadrons means an empty shared pool, and each kind is held to its own allowance.
    /// </summary>
    public int Squadrons { get; init; }
    /// <summary>
    /// The squadron size is used only when multiplied by Squadrons, so it has no effect while
    /// Squadrons is 0.
    /// </summary>
    public int SquadronSize { get; init; } = 8;

    /// <summary>
    /// Smart Interceptors (Pedagogy): an interceptor's engagement endurance in ticks —
    /// unconstrained 0 (a real drone is unconstrained by design, pr19.md:62). And its
    /// leash: the farthest it will pursue from its assigned point before turning back
    /// (pr19.md:131, §3.8). Unskilled crafts are unconstrained by endurance; the leash
    /// defaults to the pilot's own reach.
    /// </summary>
    public int InterceptorEnduranceTicks { get; init; }
    public double InterceptorLeash { get; init; }

    /// <summary>Endurance and relaunch skills (pr19.md:75,78): how long an idling drone
    /// waits for its owner before abandoning (the ordered Hangar base, ×1.2 at Relaunch
    /// rank 1), the flat ticks a residence's surveillance window extends it, and the
    /// wall-clock cadence of landing launches while the window is open (each Relaunch
    /// rank shaves a second off the base 5 s).</summary>
    public double EnduranceFactor { get; init; } = 1.0;
    public double RelaunchFactor { get; init; } = 1.0;
    public int OwnerWindowExtraTicks { get; init; }
    /// <summary>The leash and endurance of a launched ore or salvage drone — the pilot's
    /// remote-operations Reach and Endurance, not the interceptors'. On the order
    /// overhaul's grounds: an ore drone never used the interceptor leash, so conducting,
    /// capacitor efficiency and field augmentation extend exactly what they were
    /// designed to.</summary>
    public double DroneLeash { get; init; }
    /// <summary>How long a launched ore or salvage drone works before it returns for
    /// maintenance — the pilot's drone Endurance skill (pr21.md:27), no matter whose
    /// endurance the drone would otherwise depend on: a drone launched from a hangar has
    /// none (it is only ever called back). 0 = none — work until ordered in or recalled.</summary>
    public double DroneEndurance { get; init; } = 1.0;

    /// <summary>The hangar launch interval in ticks for plain and for grown hulls.</summary>
    public int LaunchIntervalTicks { get; init; } = 10;
    /// <summary>
    /// Both intervals default to 10, so hull type changes nothing until one of them is set.
    /// LaunchTicksFor returns this one only for Organic-standard hulls.
    /// </summary>
    public int GrownLaunchIntervalTicks { get; init; } = 10;

    /// <summary>
    /// The launch interval this craft's hangar launches at: grown organic asteroids (hulls
    /// that auto-switch, orders.md) rebuild faster than plain belt rock — their hulls carry
    /// their own kit (orders.md: "faster/grosser"). Delivery reads this for the release
    /// gate and the readiness countdowns.
    /// </summary>
    public int LaunchTicksFor(Fitting.HullDef hull)
        => hull.Standard == Fitting.SocketStandard.Organic
            ? GrownLaunchIntervalTicks : LaunchIntervalTicks;

    /// <summary>Remote Hangar Construction (fleet. terms.md:36): a residence's hangar
    /// permits this many drones/minute beyond its base for one consecutive hour after each
    /// owner cycle, +10/minute per rank — 0 when the skill is at 0. The hangar's base and
    /// the one-hour window live in DroneHangar.</summary>
    public int Coordination { get; init; }
    /// <summary>Rock Classification (Metallurgy): order drones deepest body first, breaking
    /// ties by larger mass (fleet. terms.md:42) — off unless the skill is trained. The grade
    /// of a body is read from its materials in OrePrimacy (verbatim grades.md).</summary>
    public bool GradeOrder { get; init; }
    /// <summary>Pluck (Salvage): harvest modules requiring Medium/Large scoops fit even
    /// when the frame lacks that socket — the one scoop substitution operations.md offers
    /// so a frigate can commit (fleet. terms.md:43).</summary>
    public int MediumSalvage { get; init; }
    /// <summary>
    /// HeavySalvage defaults to 0 like MediumSalvage, so an unskilled craft gets no scoop
    /// substitution.
    /// </summary>
    public int HeavySalvage { get; init; }
    /// <summary>Zero-g Block Handling (Scoop Control): how fast this craft closes on a
    /// cyclable whose Scoopfigure class it handles but the others do not — 1 ± (rank ×
    /// 0.01) (fleet. terms.md:45). It compresses the approach and recovery thirds of the
    /// move, not the mining dwell. Neutral at 0.</summary>
    public double LandingSpeedFactor { get; init; } = 1.0;
    /// <summary>Combat drones work until ordered in (CCP: the endurance attribute plays no
    /// part) unless the target's own operator keeps one up — pr21.md:31. Plain by default:
    /// a skilled craft profile must not quietly discard the drones it was fitted with.</summary>
    public int CombatDroneEnduranceTicks { get; init; }
    /// <summary>Combat drones' leash: the DroneLeash base until a target whose operator
    /// flies them holds them half way out (Remote Operations, within 40 km, or the
    /// operator reaches out a hilltop — pr21.md:31,36).</summary>
    public double CombatDroneLeash { get; init; }
    /// <summary>Drone control range (drone_hud.svg): whether a pilot may fly drones that
    /// are not his own once they are out.</summary>
    public bool ClaimOthers { get; init; } = true;
    /// <summary>Salvage Handling (Salvage): the cargo-holds commitment a salvage operation
    /// may make per unit of effective skill, before the class's holds are taken up. 0 =
    /// none — the one-drone "any empty droneSpace" unskilled baseline (pr23.md:1.3).</summary>
    public int SalvageHandling { get; init; }
    /// <summary>Pickup beacon reach: the op's beacon may sit at most the pilot's reach from
    /// the target (§3.4, §3.8) — the EFFECTIVE reach: Remote Sensing's skill bonus on top
    /// of the pilot's Reach, in the crews.md totals order.</summary>
    public double PickupReach { get; init; } = 150.0;

    /// <summary>
    /// How many crafts of the given kind may be out: the kind's own allowance plus the
    /// squadron pool, less what the other kind already draws from the pool beyond its
    /// own allowance. Unlimited when the kind's allowance is unlimited.
    /// </summary>
    public int CombatLimit(Fleet.CraftKind kind, int otherOut)
    {
        // Every kind other than Interceptor is counted against the CombatDrones allowance.
        int own = kind == Fleet.CraftKind.Interceptor ? Interceptors : CombatDrones;
        int other = kind == Fleet.CraftKind.Interceptor ? CombatDrones : Interceptors;
        // int.MaxValue means unlimited. Returning here keeps it out of the addition below, so the
        // sentinel is never exceeded.
        if (own == int.MaxValue) return int.MaxValue;
        // Squadrons defaults to 0, so there is no shared pool unless squadrons are granted.
        int pool = Squadrons * SquadronSize;
        // An unlimited other kind never draws on the pool, and a kind still within its own
        // allowance draws nothing from it.
        int otherDraw = other == int.MaxValue ? 0 : Math.Max(0, otherOut - other);
        // The pool cannot go negative, so the result is never below the kind's own allowance.
        // Example: Interceptors 2, CombatDrones 3, one squadron of 8, and 5 interceptors out: they
        // overdraw by 3, so combat drones get 3 + (8 − 3) = 8.
        return own + Math.Max(0, pool - otherDraw);
    }

    /// <summary>An untrained craft.</summary>
    public static DroneSkills None { get; } = new(0, 0, 0, 0, SkillEffects.None);

    /// <summary>A fully trained craft.</summary>
    public static DroneSkills All { get; } = new(6, 4, 3, 6,
        SkillEffects.None with { RecoveryTools = 2, MediumScoops = 1, LargeScoops = 1 })
    {
        // These are init members, set after the positional constructor. All still leaves
        // CombatDrones and Interceptors at their unlimited defaults.
        MediumSalvage = 4,
        HeavySalvage = 2,
    };
}
