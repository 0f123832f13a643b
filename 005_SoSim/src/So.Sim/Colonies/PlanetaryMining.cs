using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.World;

namespace So.Sim.Colonies;

/// <summary>
/// Planetary mining: a persistent <em>mining presence</em> at a world that produces ore from the
/// world's deposits. Setup (<see cref="Start"/>) commits the control mast and the mining nanobots;
/// surface claims, drill rigs, damage, repair and wear follow, and each step lands the mined tonnes
/// in the rigs' stores, or in the colony's stock while no rig stands.
/// </summary>
public static class PlanetaryMining
{
    /// <summary><c>part.mining_nanobots</c> — the setup at one world.</summary>
    public const string MiningNanobots = "part.mining_nanobots";
    /// <summary><c>good.machine_parts</c> — the rigs' maintenance consumable.</summary>
    public const string Parts = "good.machine_parts";
    /// <summary><c>ore.titanium</c>, the default M1.</summary>
    public const string Titanium = "ore.titanium";
    /// <summary><c>ore.uranium</c>.</summary>
    public const string Uranium = "ore.uranium";
    /// <summary><c>ore.lithium_salt</c> — the evaporite's M1.</summary>
    public const string LithiumSalt = "ore.lithium_salt";
    /// <summary><c>ore.tungsten</c> — the volcanic M1.</summary>
    public const string Tungsten = "ore.tungsten";
    /// <summary><c>good.helium_3</c> — the regolith's M1.</summary>
    public const string Helium3 = "good.helium_3";

    // — The presence, as a whole world produces —

    /// <summary>
    /// One world's base output (tonnes/hour); a cluster's figure is this scaled by the curve
    /// (<see cref="ClusterTonnesPerHour"/>).
    /// </summary>
    public const double WorldTonnesPerHour = 25;

    /// <summary>
    /// The curve's exponent: a cluster's output grows sub-linearly with the number of worlds.
    /// </summary>
    public const double CurveExponent = 0.6;

    /// <summary>The default fraction of output that is M1 (see <see cref="PlanetSkills.M1ShareOf"/>).</summary>
    public const double M1Share = 0.15;

    /// <summary>
    /// Nanobots a setup takes by default; checked against <see cref="PlanetSkills.NanobotsNeeded"/>.
    /// </summary>
    public const int SetupNanobots = 20;

    /// <summary>
    /// The effort factor when mining and terraforming both run; also the cap on blight.
    /// </summary>
    public const double BothRunning = 0.9;

    /// <summary>
    /// Cap on a rig's combined family and size bonus: +20%.
    /// </summary>
    public const double BonusCap = 0.2;

    /// <summary>
    /// Uptime on a hostile world with no rank in the matching skill.
    /// </summary>
    public const double HostileUptime = 0.7;

    /// <summary>Machine parts a rig uses per day before skills.</summary>
    public const double RigPartsPerDay = 0.5;

    /// <summary>Days of wear per nanobot.</summary>
    public const double WearDaysPerNanobot = 7;

    // — Rigs —

    /// <summary><c>kit.drill_rig_1</c>/<c>_2</c>/<c>_3</c>, the kit for each tier.</summary>
    public static string RigKit(RigTier t) => t switch
    {
        RigTier.I => "kit.drill_rig_1",
        RigTier.II => "kit.drill_rig_2",
        _ => "kit.drill_rig_3",
    };

    /// <summary>
    /// Storage 100 for tier I, 400 above; storage bonuses (<see cref="PlanetSkills.SurfaceStorage"/>)
    /// multiply (<see cref="StoreOf"/>).
    /// </summary>
    public static double BaseStore(RigTier t) => t == RigTier.I ? 100 : 400;

    /// <summary>Hit points 2000 for tier I, 4000 above; hardening bonuses multiply.</summary>
    public static double BaseHitPoints(RigTier t) => t == RigTier.I ? 2000 : 4000;

    /// <summary>
    /// Claim relocation takes 24 h, or 6 h with surface claims rank 3.
    /// </summary>
    public static double ClaimMoveHours(PlanetSkills k) => k.SurfaceClaims >= 3 ? 6 : 24;

    /// <summary>
    /// Setup 24/48/72 h for small/standard/large worlds, ×0.8 with machine mining 2.
    /// </summary>
    public static double SetupHours(WorldSize size, PlanetSkills k)
    {
        var h = size switch
        {
            WorldSize.Small => 24.0,
            WorldSize.Large => 72.0,
            _ => 48.0,
        };
        // Example: a standard world at machine mining 2 takes 48 × 0.8 = 38.4 h.
        return h * (k.MachineMining >= 2 ? 0.8 : 1.0);
    }

    /// <summary>
    /// A deposit's size bonus: small −10%, rich +5%.
    /// </summary>
    public static double SizeBonus(DepositSize s) => s switch
    {
        DepositSize.Small => -0.10,
        DepositSize.Rich => 0.05,
        _ => 0.0,
    };

    /// <summary>
    /// The curve on the cluster's total: <see cref="WorldTonnesPerHour"/> × worlds^<see cref="CurveExponent"/>.
    /// </summary>
    public static double ClusterTonnesPerHour(int worlds) =>
        worlds <= 0 ? 0 : WorldTonnesPerHour * Math.Pow(worlds, CurveExponent);

    /// <summary>The cluster's output per world (tonnes/hour).</summary>
    public static double PerWorldTonnesPerHour(int worlds) => worlds <= 0 ? 0 : ClusterTonnesPerHour(worlds) / worlds;

    /// <summary>
    /// Whether a world's class can be mined; giants, ocean and garden worlds cannot.
    /// </summary>
    public static bool Mineable(PlanetClass c) => c is PlanetClass.Lava or PlanetClass.Rock
        or PlanetClass.Iron or PlanetClass.ToxicGreenhouse or PlanetClass.Carbon
        or PlanetClass.Desert or PlanetClass.Eyeball or PlanetClass.Ice or PlanetClass.Shattered;

    // — The class-of-deposit table: the deposit families each world class holds, in order. —

    private static DepositKind[] FamiliesOf(PlanetClass c, bool moon) => c switch
    {
        PlanetClass.Rock => moon
            ? [DepositKind.Regolith, DepositKind.CrustMetal, DepositKind.Carbon]
            : [DepositKind.CrustMetal, DepositKind.Carbon, DepositKind.Uranium, DepositKind.Evaporite],
        PlanetClass.Iron => [DepositKind.CrustMetal, DepositKind.Uranium, DepositKind.CrustMetal],
        PlanetClass.Shattered => [DepositKind.CrustMetal, DepositKind.Uranium, DepositKind.Regolith],
        PlanetClass.Desert => [DepositKind.Evaporite, DepositKind.CrustMetal, DepositKind.Uranium],
        PlanetClass.Carbon => [DepositKind.Carbon, DepositKind.CrustMetal, DepositKind.Carbon],
        PlanetClass.Ice => moon
            ? [DepositKind.Ice, DepositKind.Regolith, DepositKind.Carbon]
            : [DepositKind.Ice, DepositKind.Carbon, DepositKind.Ice],
        PlanetClass.Lava => [DepositKind.Volcanic, DepositKind.CrustMetal, DepositKind.Volcanic],
        PlanetClass.ToxicGreenhouse => [DepositKind.Volcanic, DepositKind.Evaporite, DepositKind.CrustMetal],
        PlanetClass.Eyeball => [DepositKind.Ice, DepositKind.Evaporite, DepositKind.CrustMetal],
        _ => [],
    };

    /// <summary>
    /// The hazard every deposit on a world carries: heat on lava, corrosion on a toxic greenhouse,
    /// cold on ice, storms under a flare star, otherwise none.
    /// </summary>
    public static DepositHazard WorldHazard(PlanetClass c, bool flareStar) => c switch
    {
        PlanetClass.Lava => DepositHazard.Heat,
        PlanetClass.ToxicGreenhouse => DepositHazard.Corrosion,
        PlanetClass.Ice => DepositHazard.Cold,
        _ => flareStar ? DepositHazard.Storm : DepositHazard.None,
    };

    /// <summary>
    /// A pure function of the world — compute, never store. Two, three or four deposits by size;
    /// the world's family table first, then seeded draws from it. Each deposit's size roll: below
    /// 30% small, 30–80% medium, above 80% rich; 30% of deposits are deep.
    /// </summary>
    public static IReadOnlyList<Deposit> DepositsOf(uint system, uint body, PlanetClass c, WorldSize size, bool moon, bool flareStar)
    {
        // Classes without a family table, such as giants, ocean and garden worlds, get no
        // deposits.
        var families = FamiliesOf(c, moon);
        if (families.Length == 0) return [];

        // The generator is seeded only from the system and body, so every call for the same world
        // yields the same deposits. The order of the draws below is part of that result: adding,
        // removing or reordering a Next or NextDouble call changes the deposits of every world.
        var r = new SplitMix(SplitMix.Mix(system, body, 0x5019));
        var n = size switch
        {
            WorldSize.Small => 2,
            WorldSize.Large => 4,
            _ => 3,
        };
        var hazard = WorldHazard(c, flareStar);
        var list = new List<Deposit>(n);
        for (int i = 0; i < n; i++)
        {
            // The first deposits copy the family table in order, and a random family is drawn only
            // past its end. A large rock planet (four families, four deposits) draws nothing here,
            // while a large iron world draws once for its fourth deposit. Because the draw is
            // conditional, it shifts the size and depth rolls that follow.
            var kind = i < families.Length ? families[i] : families[r.Next() % (ulong)families.Length];
            var roll = r.NextDouble();
            // Example: rolls of 0.29, 0.5 and 0.85 give small, medium and rich.
            var depositSize = roll < 0.30 ? DepositSize.Small : roll < 0.80 ? DepositSize.Medium : DepositSize.Rich;
            // The depth roll is drawn after the size roll; swapping them changes every deposit.
            list.Add(new Deposit(i, kind, depositSize, r.NextDouble() < 0.30, hazard));
        }
        return list;
    }

    /// <summary>The colony world's deposits.</summary>
    public static IReadOnlyList<Deposit> DepositsOf(ColonyState s) => DepositsOf(s.System, s.Body, s.Class, s.Size, s.Moon, s.FlareStar);

    /// <summary>
    /// What a survey shows: nothing without both ranks; mapping rank 1 shows every deposit as
    /// medium, shallow and without hazard, rank 2 hides only the hazard, higher ranks show all.
    /// </summary>
    public static IReadOnlyList<Deposit> Visible(IReadOnlyList<Deposit> deposits, int prospectingRank, int mappingRank)
    {
        // Without a rank in either skill, the survey shows nothing.
        if (mappingRank <= 0 || prospectingRank <= 0) return [];
        return deposits.Select(d => mappingRank switch
        {
            1 => d with { Size = DepositSize.Medium, Deep = false, Hazard = DepositHazard.None },
            2 => d with { Hazard = DepositHazard.None },
            _ => d,
        }).ToArray();
    }

    /// <summary>
    /// A family's M0 resources and their shares of the non-M1 output; a family without a table of
    /// its own mines the world's (<see cref="WorldM0"/>).
    /// </summary>
    public static IReadOnlyList<(string Resource, double Share)> M0Of(DepositKind k, PlanetClass world) => k switch
    {
        DepositKind.CrustMetal => [("ore.iron", 0.5), ("ore.nickel_iron", 0.5)],
        DepositKind.Evaporite => [("ore.silica_sand", 0.5), ("ore.bauxite", 0.5)],
        DepositKind.Ice => [("ice.water", 0.6), ("ice.nitrogen", 0.4)],
        DepositKind.Carbon => [("ore.carbon_rock", 0.5), ("ore.phosphate", 0.5)],
        DepositKind.Volcanic => [("ore.sulphur", 1.0)],
        _ => WorldM0(world),
    };

    /// <summary>
    /// The family's M1; empty for a family that has none.
    /// </summary>
    public static string M1Of(DepositKind k) => k switch
    {
        DepositKind.CrustMetal => Titanium,
        DepositKind.Uranium => Uranium,
        DepositKind.Evaporite => LithiumSalt,
        DepositKind.Volcanic => Tungsten,
        DepositKind.Regolith => Helium3,
        _ => "",
    };

    /// <summary>
    /// The world's own M0 resources and their shares, mined while no rig stands.
    /// </summary>
    public static IReadOnlyList<(string Resource, double Share)> WorldM0(PlanetClass c) => c switch
    {
        PlanetClass.ToxicGreenhouse or PlanetClass.Desert => [("ore.silica_sand", 0.4), ("ore.copper", 0.3), ("ore.iron", 0.3)],
        PlanetClass.Carbon => [("ore.carbon_rock", 0.6), ("ore.iron", 0.4)],
        PlanetClass.Eyeball or PlanetClass.Ice => [("ice.water", 0.7), ("ice.nitrogen", 0.3)],
        PlanetClass.Lava => [("ore.sulphur", 0.5), ("ore.iron", 0.5)],
        PlanetClass.Iron or PlanetClass.Shattered => [("ore.nickel_iron", 0.6), ("ore.iron", 0.4)],
        _ => [("ore.iron", 0.5), ("ore.nickel_iron", 0.5)],
    };

    /// <summary>
    /// The world's own M1: lithium salt on greenhouse and desert worlds, tungsten on lava,
    /// helium-3 on eyeball and ice worlds, titanium elsewhere.
    /// </summary>
    public static string WorldM1(PlanetClass c) => c switch
    {
        PlanetClass.ToxicGreenhouse or PlanetClass.Desert => LithiumSalt,
        PlanetClass.Lava => Tungsten,
        PlanetClass.Eyeball or PlanetClass.Ice => Helium3,
        _ => Titanium,
    };

    /// <summary>
    /// The share of hours a presence mines: each hostile trait of the world (lava, toxic greenhouse,
    /// cryogenic, flare star) multiplies it by 0.7, 0.8, 0.9 or 1 by the rank of its skill. A storm
    /// shield together with storm hardening 2 removes the flare star's factor.
    /// </summary>
    public static double Uptime(ColonyState s, PlanetSkills k)
    {
        // Rank 2 maps to BothRunning, so changing that constant also changes uptime. Example: a
        // lava world at lava operations 1 under a flare star with no storm hardening gives 0.8 ×
        // 0.7 = 0.56.
        static double Lift(int rank) => rank switch
        {
            <= 0 => HostileUptime,
            1 => 0.8,
            2 => BothRunning,
            _ => 1,
        };
        var u = 1.0;
        if (s.Class == PlanetClass.Lava) u *= Lift(k.LavaOps);
        if (s.Class == PlanetClass.ToxicGreenhouse) u *= Lift(k.ToxicOps);
        if (s.Class is PlanetClass.Eyeball or PlanetClass.Ice) u *= Lift(k.CryoOps);
        // The flare star's factor is skipped only when the world has a storm shield and storm
        // hardening is at least 2. Without the shield, rank 2 still costs 0.9.
        if (s.FlareStar && (!s.StormShield || k.StormHardening < 2)) u *= Lift(k.StormHardening);
        return u;
    }

    /// <summary>
    /// A rig's storage, multiplied by the storage bonuses
    /// (<see cref="PlanetSkills.SurfaceStorage"/>, +50%/+100%/+150%).
    /// </summary>
    public static double StoreOf(RigTier t, PlanetSkills k)
    {
        var mod = k.SurfaceStorage switch
        {
            <= 0 => 0.0,
            1 => 0.5,
            2 => 1.0,
            _ => 1.5,
        };
        // Example: tier II at surface storage 2 holds 400 × 2 = 800.
        return BaseStore(t) * (1 + mod);
    }

    /// <summary>
    /// A rig's hit points, multiplied by the hardening bonuses
    /// (<see cref="PlanetSkills.RigHardening"/>, +30%/+50%/+80%) and by 1.25 with rig fabrication 3.
    /// </summary>
    public static double HitPointsOf(RigTier t, PlanetSkills k)
    {
        var mod = k.RigHardening switch
        {
            <= 0 => 0.0,
            1 => 0.3,
            2 => 0.5,
            _ => 0.8,
        };
        // Example: tier II at rig hardening 3 with rig fabrication 3 has 4000 × 1.8 × 1.25 = 9000
        // HP.
        return BaseHitPoints(t) * (1 + mod) * (k.RigFabrication >= 3 ? 1.25 : 1.0);
    }

    /// <summary>
    /// Machine parts a rig uses per day: 0.5, less 20%/35% with rig maintenance; ×1.5 on a toxic
    /// greenhouse (×1.25 at toxic operations 2, none from 3); ×0.75 on lava with lava operations 3;
    /// ×0.7 at colony mining 1 on a larger settlement. A regolith deposit with regolith rank 3 uses none.
    /// </summary>
    public static double RigPartsPerDayOf(ColonyState s, Deposit d, PlanetSkills k)
    {
        // This returns before any multiplier, and a zero cost skips the parts draw in Step.
        if (d.Kind == DepositKind.Regolith && k.Regolith >= 3) return 0;
        var bond = k.RigMaintenance switch
        {
            <= 0 => 0.0,
            1 => -0.20,
            _ => -0.35,
        };
        var rate = 0.5 * (1 + bond);
        if (s.Class == PlanetClass.ToxicGreenhouse)
        {
            bond = rate;
            // The rate is ×1.5 at toxic operations 0 or 1 (and at any rank below 0), ×1.25 at rank
            // 2 and unchanged from rank 3. Example: rig maintenance 1 and toxic operations 0 give
            // 0.5 × 0.8 × 1.5 = 0.6 parts a day, or 0.42 with colony mining 1 on an outpost or
            // larger.
            rate = bond * (k.ToxicOps switch { < 3 => k.ToxicOps == 2 ? 1.25 : 1.5, _ => 1.0 });
        }
        if (s.Class == PlanetClass.Lava && k.LavaOps >= 3) rate *= 0.75;
        // This relies on ColonyTier ordering, so that Outpost and every higher tier qualify.
        if (k.ColonyMining >= 1 && s.Tier >= ColonyTier.Outpost) rate *= 0.7;
        return rate;
    }

    /// <summary>
    /// Rigs a world may hold: the skill's per-world count, one more at colony mining 3 on a colony
    /// that has any.
    /// </summary>
    public static int RigLimit(ColonyState s, PlanetSkills k) =>
        k.RigsPerWorld + (k.ColonyMining >= 3 && s.Tier == ColonyTier.Colony && k.RigsPerWorld > 0 ? 1 : 0);

    /// <summary>
    /// Whether the skills answer the deposit's hazard — rank 1 in the matching operations skill.
    /// </summary>
    public static bool HazardCleared(Deposit d, PlanetSkills k) => d.Hazard switch
    {
        DepositHazard.Heat => k.LavaOps >= 1,
        DepositHazard.Corrosion => k.ToxicOps >= 1,
        DepositHazard.Cold => k.CryoOps >= 1,
        DepositHazard.Storm => k.StormHardening >= 1,
        _ => true,
    };

    /// <summary>
    /// The rig tier a deposit needs: a hazardous one tier III, an M1-only one tier II, else tier I.
    /// </summary>
    public static RigTier TierNeeded(Deposit d) => d.Hazardous ? RigTier.III : d.M1Only ? RigTier.II : RigTier.I;

    /// <summary>
    /// Set up mining: refused on a world that cannot be mined, without machine mining, with a
    /// presence already up, without a mast up or in stock, or with too few
    /// <c>part.mining_nanobots</c>. Commits the mast and the nanobots; the presence is ready after
    /// <see cref="SetupHours"/>.
    /// </summary>
    public static (ColonyState State, Refusal Refused) Start(ColonyState s, PlanetSkills k, ColonyRules rules)
    {
        if (!Mineable(s.Class))
            return (s, Refusal.NotMineable);
        if (k.MachineMining < 1)
            return (s, Refusal.NoSkill);
        if (s.Mining != null)
            return (s, Refusal.AlreadySetUp);
        // The mast is needed only when none is up, and then one must be in stock. The 1e-9
        // tolerance on stock comparisons absorbs floating-point drift.
        if (!s.MastUp && s.Stock.GetValueOrDefault(ColonyRules.ControlMast) < 1 - 1e-9)
            return (s, Refusal.MissingMast);
        if (s.Stock.GetValueOrDefault(MiningNanobots) < k.NanobotsNeeded - 1e-9)
            return (s, Refusal.MissingNanobots);

        // Refusals return the input unchanged; only a successful start works on a clone.
        var n = s.Clone();
        if (!n.MastUp)
        {
            // The mast is consumed only when none is up yet.
            Colony.TakeStock(n, ColonyRules.ControlMast, 1);
            n.MastUp = true;
        }
        // The count taken comes from the skills, not from SetupNanobots.
        Colony.TakeStock(n, MiningNanobots, k.NanobotsNeeded);
        var setup = SetupHours(s.Size, k);
        // The setup time is rounded up to whole steps. The −1e-9 keeps an exact multiple from
        // gaining a step through floating-point noise. Example: 48 h at machine mining 2 is 38.4
        // h, which is 1.6 days and so 2 one-day steps; with 7-day steps it is 1 step.
        n.Mining = new MiningState
        {
            Nanobots = k.NanobotsNeeded,
            ReadyStep = s.Step + (long)Math.Ceiling(setup / 24 / rules.StepDays - 1e-9),
        };
        Colony.Note(n, new ColonyNote(ColonyReportKind.NanobotsInstalled, s.Step, "", setup), rules);
        return (n, Refusal.None);
    }

    /// <summary>
    /// Set the mining priority, clamped to [0,1]; a non-finite value or no presence changes nothing.
    /// </summary>
    public static ColonyState SetPriority(ColonyState s, double p)
    {
        // NaN and infinities are ignored rather than clamped.
        if (s.Mining == null || !double.IsFinite(p)) return s;
        var n = s.Clone();
        n.Mining.Priority = Math.Clamp(p, 0, 1);
        return n;
    }

    // — Surface claims —

    /// <summary>
    /// Stake a claim on a deposit of the world (<see cref="DepositsOf"/>), up to
    /// <see cref="PlanetSkills.ClaimsPerWorld"/> at once and one claim per deposit.
    /// </summary>
    public static (ColonyState State, Refusal Refused) Claim(ColonyState s, int deposit, PlanetSkills k)
    {
        if (s.Mining is not { } m)
            return (s, Refusal.NotSetUp);
        // Deposit indices refer to DepositsOf, which is recomputed on every call and stays stable
        // because it is deterministic.
        if (deposit < 0 || deposit >= DepositsOf(s).Count)
            return (s, Refusal.NoDeposit);
        // A skill giving zero claims per world refuses every claim.
        if (m.Claims.Count >= k.ClaimsPerWorld)
            return (s, Refusal.ClaimLimit);
        if (m.Claims.Any(c => c.Deposit == deposit))
            return (s, Refusal.AlreadyClaimed);

        var n = s.Clone();
        // A new claim is ready at once; only a moved claim waits.
        n.Mining.Claims.Add(new SurfaceClaim { Deposit = deposit, ReadyStep = s.Step });
        return (n, Refusal.None);
    }

    /// <summary>
    /// Move a claim to another deposit: it is ready again after <see cref="ClaimMoveHours"/>, and a
    /// rig on it below the new deposit's tier (<see cref="TierNeeded"/>) stops.
    /// </summary>
    public static (ColonyState State, Refusal Refused) MoveClaim(ColonyState s, int claim, int deposit, PlanetSkills k, ColonyRules rules)
    {
        if (s.Mining is not { } m)
            return (s, Refusal.NotSetUp);
        if (claim < 0 || claim >= m.Claims.Count)
            return (s, Refusal.Invalid);
        if (deposit < 0 || deposit >= DepositsOf(s).Count)
            return (s, Refusal.NoDeposit);
        // The check includes the claim being moved, so moving a claim to the deposit it already
        // holds is refused as AlreadyClaimed.
        if (m.Claims.Any(c => c.Deposit == deposit))
            return (s, Refusal.AlreadyClaimed);

        var n = s.Clone();
        var cl = n.Mining.Claims[claim];
        cl.Deposit = deposit;
        // With one-day steps, 24 h is one step, and 6 h also rounds up to one step.
        cl.ReadyStep = s.Step + (long)Math.Ceiling(ClaimMoveHours(k) / 24 / rules.StepDays - 1e-9);
        foreach (var rig in n.Mining.Rigs.Where(r => r.Claim == claim))
            if (rig.Tier < TierNeeded(DepositsOf(n)[deposit]))
                rig.Stopped = "rig_tier";
        return (n, Refusal.None);
    }

    /// <summary>
    /// Place a rig from stock on a claim: one rig per claim, up to <see cref="RigLimit"/>, a tier
    /// no higher than the best the skills allow and no lower than the deposit needs, with the
    /// family's skill and the hazard cleared. A placed rig clears the claim's lost rigs.
    /// </summary>
    public static (ColonyState State, Refusal Refused) PlaceRig(ColonyState s, int claim, RigTier tier, PlanetSkills k)
    {
        if (s.Mining is not { } m)
            return (s, Refusal.NotSetUp);
        // RigTier.None is never placeable.
        if (claim < 0 || claim >= m.Claims.Count || tier == RigTier.None)
            return (s, Refusal.Invalid);
        if (m.Rigs.Any(r => r.Claim == claim))
            return (s, Refusal.ClaimTaken);
        if (m.Rigs.Count >= RigLimit(s, k))
            return (s, Refusal.RigLimit);
        // The claim's deposit index is an index into the recomputed deposit list.
        var d = DepositsOf(s)[m.Claims[claim].Deposit];
        // This relies on the tier enum being ordered I < II < III. A tier above the skills' best
        // also reports RigTierTooLow.
        if (tier > k.BestRig || tier < TierNeeded(d))
            return (s, Refusal.RigTierTooLow);
        if (k.FamilyRank(d.Kind) < 1 || !HazardCleared(d, k))
            return (s, Refusal.NoSkill);
        if (s.Stock.GetValueOrDefault(RigKit(tier)) < 1 - 1e-9)
            return (s, Refusal.MissingKit);

        var n = s.Clone();
        Colony.TakeStock(n, RigKit(tier), 1);
        n.Mining.Rigs.Add(new DrillRig { Claim = claim, Tier = tier });
        // The lost list is set back to null once it empties, never left empty; the damage path
        // recreates it with ??=.
        if (n.Mining.Lost is { } lost && lost.RemoveAll(l => l.Claim == claim) > 0 && lost.Count == 0)
            n.Mining.Lost = null;
        return (n, Refusal.None);
    }

    /// <summary>
    /// Replace a lost rig at its own claim — needs rig automation 3; placed like <see cref="PlaceRig"/>.
    /// </summary>
    public static (ColonyState State, Refusal Refused) RebuildRig(ColonyState s, int lost, PlanetSkills k)
    {
        if (s.Mining is not { } m)
            return (s, Refusal.NotSetUp);
        if (k.RigAutomation < 3)
            return (s, Refusal.NoSkill);
        if (m.Lost is not { } ls || lost < 0 || lost >= ls.Count)
            return (s, Refusal.NoSuchRig);
        // Every placement rule still applies, including a kit in stock and the rig limit.
        return PlaceRig(s, ls[lost].Claim, ls[lost].Tier, k);
    }

    // — Rigs —

    /// <summary>
    /// Unload: the rigs' stores land in the colony's stock, and rigs stopped for a full store run again.
    /// </summary>
    public static ColonyState Unload(ColonyState s)
    {
        if (s.Mining == null) return s;

        var n = s.Clone();
        foreach (var rig in n.Mining.Rigs)
        {
            foreach (var (resource, units) in rig.Store)
                Colony.AddStock(n, resource, units, units);
            rig.Store.Clear();
            // Only the full-store stop is cleared; other reasons remain.
            if (rig.Stopped == "store_full") rig.Stopped = "";
        }
        return n;
    }

    /// <summary>
    /// A hit drains <paramref name="hitPoints"/> / <see cref="HitPointsOf"/> of a rig's structure.
    /// Below half it stops as damaged (not with rig hardening 3); at zero the rig is lost, its claim
    /// and tier kept for <see cref="RebuildRig"/>, and half its store (a quarter with rig hardening 2)
    /// is returned as salvage.
    /// </summary>
    public static (ColonyState State, IReadOnlyList<(string Resource, double Units)> Salvaged) DamageRig(ColonyState s, int rig, double hitPoints, PlanetSkills k)
    {
        // The negated comparison also rejects NaN hit points.
        if (s.Mining is not { } m || rig < 0 || rig >= m.Rigs.Count || !(hitPoints > 0))
            return (s, []);

        var n = s.Clone();
        var r = n.Mining.Rigs[rig];
        r.Structure = Math.Max(0, r.Structure - hitPoints / HitPointsOf(r.Tier, k));
        if (r.Structure > 0)
        {
            // At rig hardening 3, a rig with any structure left is never stopped as damaged.
            if (r.Structure < 0.5 && k.RigHardening < 3) r.Stopped = "damaged";
            return (n, []);
        }

        // Salvage is taken from the store before the rig is removed. It is returned to the caller,
        // not added to stock here.
        var share = k.RigHardening >= 2 ? 0.25 : 0.50;
        var salvage = r.Store.Select(kv => (kv.Key, kv.Value * share)).ToArray();
        // Removing the rig shifts the indices of the rigs after it down by one.
        n.Mining.Rigs.RemoveAt(rig);
        (n.Mining.Lost ??= []).Add(new LostRig(r.Claim, r.Tier));
        Colony.Note(n, new ColonyNote(ColonyReportKind.RigLost, s.Step, r.Tier.ToString(), salvage.Sum(x => x.Item2)), ColonyRules.Design);
        return (n, salvage);
    }

    /// <summary>
    /// Repair: ten machine parts per whole structure bring a rig back to full.
    /// </summary>
    public static ColonyState RepairRig(ColonyState s, int rig)
    {
        if (s.Mining is not { } m || rig < 0 || rig >= m.Rigs.Count) return s;
        // Repair is all or nothing. Example: a rig at structure 0.35 costs 6.5 parts, and with
        // less in stock nothing changes.
        var cost = (1 - m.Rigs[rig].Structure) * 10;
        if (s.Stock.GetValueOrDefault(Parts) < cost - 1e-9) return s;

        var n = s.Clone();
        Colony.TakeStock(n, Parts, cost);
        var r = n.Mining.Rigs[rig];
        r.Structure = 1;
        if (r.Stopped == "damaged") r.Stopped = "";
        return n;
    }

    /// <summary>
    /// Self-repair: mends each damaged rig the stock of machine parts covers.
    /// </summary>
    internal static void SelfRepair(ColonyState s)
    {
        // Callers must ensure Mining is not null; Step checks this first. Rigs are mended in list
        // order, so earlier rigs get the parts first when stock is short.
        foreach (var rig in s.Mining.Rigs)
        {
            if (rig.Stopped != "damaged") continue;
            var cost = (1 - rig.Structure) * 10;
            if (s.Stock.GetValueOrDefault(Parts) < cost - 1e-9) continue;
            Colony.TakeStock(s, Parts, cost);
            rig.Structure = 1;
            rig.Stopped = "";
        }
    }

    /// <summary>
    /// Running: set up, the setup over, the mast up and the nanobots the owner's skills need installed.
    /// </summary>
    public static bool Running(ColonyState s)
    {
        // A colony without owner skills is judged with PlanetSkills.None.
        var k = s.OwnerSkills ?? PlanetSkills.None;
        return s.Mining is { } m && s.Step >= m.ReadyStep && s.MastUp && m.Nanobots >= k.NanobotsNeeded - 1e-9;
    }

    /// <summary>
    /// The effort mining gets: while terraforming runs, the complement of the priority times
    /// <see cref="BothRunning"/> — 0.95 with machine mining 3, 1 when both run free.
    /// </summary>
    public static double Effort(ColonyState s, bool terraforming, PlanetSkills k) =>
        terraforming && s.Mining is { } m ? (1 - m.Priority) * (k.BothFree ? 1 : k.MachineMining >= 3 ? BothRunning + (1 - BothRunning) / 2 : BothRunning) : 1;

    /// <summary>
    /// One step: wear on the nanobots, then the world's output after effort, uptime and blight,
    /// split over its rigs — each mines its own deposit into its own store (<see cref="StoreOf"/>),
    /// paying machine parts. With no rig, the world's own M0/M1 lands in stock. Returns the tonnes mined.
    /// </summary>
    internal static double Step(ColonyState s, ColonyRules rules, PlanetSkills k, int worlds, bool terraforming)
    {
        var m = s.Mining;
        // Step mutates the state in place, unlike the public actions, which clone. During setup it
        // returns before wear, so nanobots do not wear before the presence is ready.
        if (m == null || s.Step < m.ReadyStep || !s.MastUp) return 0;
        var days = rules.StepDays;
        // Self-repair runs before production, so a rig mended here can mine in the same step.
        if (k.RigAutomation >= 2) SelfRepair(s);
        // Wear: every seven days (fourteen with rig maintenance 3) one nanobot wears out, replaced
        // from stock while it holds any.
        m.WearDays += days;
        var wear = 7.0 * (k.RigMaintenance >= 3 ? 2 : 1);
        // A loop, so that a step longer than the interval wears several nanobots. With 30-day
        // steps and a 7-day interval, four wear out and 2 days carry over.
        while (m.WearDays >= wear - 1e-9)
        {
            m.WearDays -= wear;
            m.NanobotsWorn++;
            // A replacement from stock keeps the installed count unchanged; only when stock is
            // empty does the count drop.
            if (s.Stock.GetValueOrDefault(MiningNanobots) >= 1 - 1e-9) Colony.TakeStock(s, MiningNanobots, 1);
            else m.Nanobots = Math.Max(0, m.Nanobots - 1);
        }
        var needed = k.NanobotsNeeded;
        if (m.Nanobots < needed)
        {
            var have = s.Stock.GetValueOrDefault(MiningNanobots);
            if (have > 0)
            {
                // The top-up may be partial or fractional when stock is short.
                var add = Math.Min(have, needed - m.Nanobots);
                Colony.TakeStock(s, MiningNanobots, add);
                m.Nanobots += add;
            }
        }
        // Below the need, rigs that are running are marked as stopped for nanobots, while rigs
        // already stopped keep their own reason. Nothing is mined and no parts are paid.
        if (m.Nanobots < needed - 1e-9)
        {
            foreach (var rig in m.Rigs)
                if (rig.Stopped.Length == 0) rig.Stopped = "nanobots";
            return 0;
        }
        // Only the nanobot stop is cleared here; other reasons remain.
        foreach (var rig in m.Rigs)
            if (rig.Stopped == "nanobots") rig.Stopped = "";

        // Worked example for four worlds: the cluster makes 25 × 4^0.6 ≈ 57.43 t/h, or 14.36 t/h
        // per world. A one-day step at full effort and uptime gives about 344.6 t.
        var raw = PerWorldTonnesPerHour(worlds) * 24 * days * Effort(s, terraforming, k) * Uptime(s, k);
        // Blight is clamped to [0, 0.9], so at least 10% of the output always survives and a
        // negative value counts as none.
        var tonnes = raw * (1 - Math.Clamp(s.Blight, 0, BothRunning));
        // This also covers zero effort (priority 1 while terraforming), which returns before any
        // parts are paid.
        if (tonnes <= 0) return 0;

        var deposits = DepositsOf(s);
        // With no rigs, no parts are paid, and output goes straight to stock without a store
        // limit.
        if (m.Rigs.Count == 0)
        {
            // No rigs: the world's own M0/M1 in one draw, straight into stock.
            Produce(s, rig: null, WorldM0(s.Class), WorldM1(s.Class), tonnes, k.M1ShareOf);
            m.Produced += tonnes;
            return tonnes;
        }

        // The output is split evenly over all rigs, stopped ones included. A stopped rig's share
        // is dropped for this step, not passed to the others.
        var share = tonnes / m.Rigs.Count;
        var landed = 0.0;
        foreach (var rig in m.Rigs)
        {
            var claim = m.Claims[rig.Claim];
            var d = deposits[claim.Deposit];
            double partsCost;
            // A moving claim overrides every stop reason except damage and a full store, which
            // need their own remedies.
            if (s.Step < claim.ReadyStep)                               // the claim is still being staked
                rig.Stopped = rig.Stopped is "damaged" or "store_full" ? rig.Stopped : "claim_moving";
            else if (rig.Stopped is "claim_moving" or "rig_tier" && rig.Tier >= TierNeeded(d))
                rig.Stopped = "";
            // A rig stopped for parts is retried every step and runs again once stock covers the
            // cost.
            if (rig.Stopped.Length > 0 && rig.Stopped != "parts") continue;
            partsCost = RigPartsPerDayOf(s, d, k) * days;
            if (partsCost > 0)
            {
                if (s.Stock.GetValueOrDefault(Parts) < partsCost - 1e-9)   // not enough parts: the rig sits out
                {
                    rig.Stopped = "parts";
                    continue;
                }
                Colony.TakeStock(s, Parts, partsCost);
                m.PartsUsed += partsCost;
            }
            rig.Stopped = "";
            // Example: a family bonus of 0.15 plus a rich deposit's 0.05 reaches the 0.20 cap, and
            // a small deposit with no family bonus gives −0.10. The floor is −0.2.
            var bonus = Math.Clamp(k.FamilyBonus(d.Kind) + SizeBonus(d.Size), -0.2, BonusCap);
            var units = share * (1 + bonus);
            // Parts are paid before the room check, so a rig that finds its store full still pays
            // this step's parts. Output beyond the remaining room is dropped.
            var room = StoreOf(rig.Tier, k) - rig.Stored;
            if (room <= 1e-9) { rig.Stopped = "store_full"; continue; }
            units = Math.Min(units, room);
            // From tier II a rig mines its deposit family's own M1; otherwise the world's.
            string m1;
            // Ice and carbon deposits have no M1 of their own, so even a tier II or III rig on
            // them yields the world's M1.
            if (rig.Tier >= RigTier.II
                && M1Of(d.Kind) is { Length: > 0 } name) m1 = name;
            else m1 = WorldM1(s.Class);
            Produce(s, rig, M0Of(d.Kind, s.Class), m1, units, k.M1ShareOf);
            landed += units;
            // The rig is marked full as soon as its store fills, so next step it is skipped before
            // any parts are paid.
            if (StoreOf(rig.Tier, k) - rig.Stored <= 1e-9) rig.Stopped = "store_full";
        }
        m.Produced += landed;
        return landed;
    }

    /// <summary>Splits mined tonnes into M0 and M1: into the rig's own store, or the colony's stock without a rig.</summary>
    private static void Produce(ColonyState s, DrillRig? rig, IReadOnlyList<(string Resource, double Share)> m0, string m1, double tonnes, double m1Share)
    {
        foreach (var (resource, share) in m0)
        {
            // Each M0 table's shares sum to 1, so M0 plus M1 equals the tonnes mined. Example: 100
            // t from crust metal at an M1 share of 0.15 gives 42.5 t iron, 42.5 t nickel iron and
            // 15 t titanium.
            var units = tonnes * (1 - m1Share) * share;
            if (rig == null) Colony.AddStock(s, resource, units, units);
            else rig.Store[resource] = rig.Store.GetValueOrDefault(resource) + units;
        }
        var volatiles = tonnes * m1Share;
        if (rig == null) Colony.AddStock(s, m1, volatiles, volatiles);
        else rig.Store[m1] = rig.Store.GetValueOrDefault(m1) + volatiles;
    }

    /// <summary>The value per tonne of each M1.</summary>
    public static IReadOnlyDictionary<string, double> M1Prices { get; } = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        [Titanium] = 180,
        [Uranium] = 260,
        [LithiumSalt] = 140,
        [Tungsten] = 240,
        [Helium3] = 220,
    };

    /// <summary>Why a mining action was refused; 15 is an invalid reference.</summary>
    public enum Refusal : byte
    {
        None = 0, NotMineable = 1, NoSkill = 2, AlreadySetUp = 3, NotSetUp = 4,
        MissingMast = 5, MissingNanobots = 6, NoDeposit = 7, ClaimLimit = 8, AlreadyClaimed = 9,
        RigLimit = 10, RigTierTooLow = 11, MissingKit = 12, ClaimTaken = 13, NoSuchRig = 14, Invalid = 15,
    }
}
