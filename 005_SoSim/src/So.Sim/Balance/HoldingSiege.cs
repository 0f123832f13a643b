using So.Catalog;
using So.Sim.Fitting;
using So.Sim.Territory;
using So.Sim.World;

namespace So.Sim.Balance;

/// <summary>
/// S5, attacking a holding: a Line fleet of equal credits against every site class, under today's siege rules
/// via <see cref="SiegeStep"/> and <see cref="Conquest"/>. The report answers how long until the defences
/// come down and what that costs; every other people is a band against Sol at the same site, attackers and skill.
///
/// The protected core is report-only: on a protected system the attackers cannot reduce the defence, so a fleet
/// there only takes platform fire until it is gone or the cap runs out.
/// </summary>
public static class HoldingSiege {
    /// <summary>Ten minutes of siege, the structure's notion; a fleet past this is inconclusive and says so.</summary>
    public const int CapSeconds = 600;

    /// <summary>
    /// A fixed owner id, so the player-held site is the same holder in every run.
    /// </summary>
    private static readonly Guid PlayerOwner = new Guid("0000000b-0000-0000-0000-000000000005");

    /// <summary>Each site class begins as the siege page found it.</summary>
    public static Holding Start(SiegeSite site) =>
        site switch
        {
            SiegeSite.Pickets => Conquest.Start(1, 1, isProtected: false, claimable: true,
                Holder.Npc("sol"), [TerritoryRules.Picket, TerritoryRules.Picket]),
            SiegeSite.RichFrontier => Conquest.Start(1, 1, isProtected: false, claimable: true,
                Holder.Npc("sol"),
                [TerritoryRules.Heavy, TerritoryRules.Heavy, TerritoryRules.Heavy, TerritoryRules.Heavy,
                 TerritoryRules.Picket, TerritoryRules.Picket, TerritoryRules.Picket, TerritoryRules.Picket]),
            SiegeSite.PlatformsT4 => Conquest.Start(1, 1, isProtected: false, claimable: true,
                Holder.Player(PlayerOwner),
                Enumerable.Repeat(PlatformRules.Make(4, 0), 4).ToArray()) with { Phase = HoldingPhase.Held },
            _ => Conquest.Start(1, 1, isProtected: true, claimable: true,
                Holder.Npc("sol"),
                TerritoryRules.LaunchDefences(
                    Galaxy.Launch.Find(0) with { CoreDepth = 3 },
                    new SystemBody(1, "", BodyKind.Planet, PlanetClass.Barren, Vec2.Zero, 700, true),
                    Holder.Npc("sol"), protectedSpace: true)),
        };

    /// <summary>One siege of one band's fleet against one site; the fleet and behaviour from <see cref="FightBook"/>.</summary>
    public static SiegeResult Run(SiegeSpec spec)
    {
        var arena = new FightArena();
        FitPlan plan = FightBook.Plan(spec.People, spec.Class, Archetype.Line, spec.Level);
        int count = FightBook.FleetCount(spec.People, spec.Class, Archetype.Line, spec.Level, spec.SolAttackers);
        for (int i = 0; i < count; i++)
        {
            // The ships are spread evenly on a circle of radius 3000 around the origin. For
            // example, four ships stand at 0°, 90°, 180° and 270°.
            double angle = 2 * Math.PI * i / count;
            arena.Add(plan, 0, new Vec2(Math.Cos(angle), Math.Sin(angle)) * 3000, 0, PilotKind.Player);
        }

        Holding holding = Start(spec.Site);
        var sim = arena.World;
        // Every ship shares one plan, so the first ship's fit times the count is the fleet's fire.
        double firePerSecond = TerritoryRules.Dps(sim.GetFit(arena.Ships[0].Id)) * count;
        double downAt = -1, goneAt = -1;

        // The cap is counted in ticks (600 s times the tick rate), and it is widened to long
        // before the multiply.
        while (sim.Tick < (long)CapSeconds * SimConstants.SimulationTickHz)
        {
            arena.Tick();
            // The siege is judged only every 30th tick; the times below count 30 ticks as one
            // second.
            if (sim.Tick % 30 != 0)
                continue;
            var alive = arena.Ships.Where(s => !sim.GetDefenses(s.Id).IsDestroyed).ToList();
            double t = sim.Tick / 30.0;
            if (alive.Count == 0)
            {
                goneAt = t;
                break;
            }

            if (holding.Protected)
            {
                // No attacker on a protected system can reduce the defence.
                double fire = SiegeStep.PlatformDps(holding);
                // No guards are passed and the predicate is always false, so the platforms choose
                // only among live attackers, by position from the origin. A result of 0 means no
                // target.
                uint p = SiegeStep.PlatformTarget(sim, [], _ => { return false; }, Vec2.Zero,
                    alive.Select(s => (s.Id, sim.Get(s.Id).Position)));
                if (fire > 0 && p != 0)
                    sim.ApplyDamage(new ShipId(p), fire);
                // A protected holding never loses defence, so this loop runs until the cap or the
                // last attacker falls, and downAt stays -1.
                continue;
            }

            if (!SiegeStep.Fires(holding, alive.Count))
                continue;
            var step = SiegeStep.Step(
                sim, holding, alive.Select(s => s.Id).ToList(), [],
                guardDps: 0, platformTracking: 0, holdFire: false);
            // Holding is replaced by Next rather than changed in place, and a step with no damage
            // is not applied.
            if (step.Damage > 0)
                holding = Conquest.Apply(holding, new DefenceFire(step.Damage), ConquestRules.Design).Next;
            if (holding.DefencesDown)
            {
                downAt = t;
                break;
            }
        }

        int lost = arena.Ships.Count(s => sim.GetDefenses(s.Id).IsDestroyed);
        // A holding with no defence hit points reports 0 left, rather than dividing by zero.
        double max = holding.Defences.Sum(d => d.MaxHp);
        return new SiegeResult(
            spec,
            count,
            firePerSecond,
            downAt,
            goneAt,
            max <= 0 ? 0 : holding.DefenceHp / max,
            lost,
            lost * plan.Appraisal,
            sim.Tick / 30.0,
            sim.Hash());
    }

    /// <summary>The matrix: every site, every people, one, five and twenty of Sol's worth, both skill endpoints.</summary>
    public static List<SiegeSpec> Matrix() =>
        (from site in Enum.GetValues<SiegeSite>()
         from people in FightBook.Peoples
         from n in new[] { 1, 5, 20 }
         from level in new[] { SkillLevel.Low, SkillLevel.Max }
         select new SiegeSpec(site, people, n, level, "cruiser")).ToList();

    /// <summary>Every scenario in parallel, each thread on the current catalogues.</summary>
    public static SiegeResult[] RunAll(IReadOnlyList<SiegeSpec> specs, int threads = 0)
    {
        foreach (SiegeSpec spec in specs)
            FightBook.Plan(spec.People, spec.Class, Archetype.Line, spec.Level); // warm, so no race

        var results = new SiegeResult[specs.Count];
        // The catalogue set is read once on the calling thread and installed in each worker's
        // scope, so every run uses the caller's catalogues.
        CatalogSet catalogs = CatalogSet.Current;
        // A threads value of zero or less means one thread per processor.
        Parallel.For(0, specs.Count, new ParallelOptions { MaxDegreeOfParallelism = threads > 0 ? threads : Environment.ProcessorCount },
            i =>
            {
                using CatalogSet.Scope scope = CatalogSet.Use(catalogs);
                // Each index writes only its own slot, so the results array needs no lock.
                results[i] = Run(specs[i]);
            });
        return results;
    }

    /// <summary>
    /// The relative bands against Sol at the same site, attackers and skill: breaching the defences and the
    /// credits that costs. The protected core stays out.
    /// </summary>
    public static List<BandRow> Bands(IReadOnlyList<SiegeResult> results)
    {
        var rows = new List<BandRow>();
        // Sol is the reference and the protected core is report-only, so neither gets a band row.
        IEnumerable<SiegeResult> decided = results.Where(r =>
            r.Spec.People != "sol"
            && r.Spec.Site != SiegeSite.ProtectedCore);
        foreach (SiegeResult r in decided)
        {
            // Copying Sol's spec with this side's people and comparing records matches site,
            // attackers, level and class. Matrix always holds a Sol spec for every such
            // combination.
            SiegeResult solR = results.First(s => s.Spec with { People = r.Spec.People } == r.Spec && s.Spec.People == "sol");
            var key = $"{FightBook.Name(r.Spec.People)} {r.Spec.Site} {r.Spec.SolAttackers} {r.Spec.Level}";
            // A value of -1 means never happened, and Add skips negative values and non-positive
            // references. A siege where either side never brought the defences down gives no row.
            Add($"Holding attack: time to bring the defences down", r.DefencesDown, solR.DefencesDown);
            Add($"Holding attack: credits lost", r.CreditsLost, solR.CreditsLost);

            void Add(string band, double value, double reference)
            {
                if (reference <= 0 || value < 0)
                    return;
                // For example, 130 s against Sol's 100 s is a ratio of 1.3 and a gap of 0.3, which
                // warns; 145 s breaches.
                double gap = Math.Abs(value / reference - 1);
                rows.Add(new BandRow(band, key, value / reference, gap > 0.4 ? BandState.Breach
                    : gap > 0.25 ? BandState.Warn : BandState.Ok, "against Sol: warn outside ±25%, breach outside ±40%", 1));
            }
        }

        return rows;
    }

    public static string Tables(IReadOnlyList<SiegeResult> results, IReadOnlyList<BandRow> bands)
    {
        // A time of -1 means never, and is printed as "-".
        string S(double s) => s < 0 ? "-" : $"{s:F0}";
        var sb = new System.Text.StringBuilder(
            "S5 attack on a holding: equal credits of Line cruisers, today's siege rules; down = seconds to bring the defences down, gone = seconds until every attacker is destroyed, left = defence hit points left\n");
        foreach (SiegeResult r in results)
            sb.AppendLine($"  {r.Spec.Site,-13} {r.Spec.Level,-4} {r.Spec.SolAttackers,2} Sol's worth  " +
                      $"{FightBook.Name(r.Spec.People),-8} {r.Attackers,2} ships  fire {r.FirePerSecond,6:F0}/s  " +
                      $"down {S(r.DefencesDown),4}  gone {S(r.AttackersGone),4}  left {r.ShareLeft,4:P0}  " +
                      $"lost {r.Lost,2} ({r.CreditsLost / 1e6:F1}M)");
        foreach (var group in bands.GroupBy(b => b.Band))
            sb.AppendLine($"  {group.Key,-48} ok {group.Count(b => b.State == BandState.Ok),3}  warn {group.Count(b => b.State == BandState.Warn),3}  breach {group.Count(b => b.State == BandState.Breach),3} (report only)");
        return sb.ToString();
    }
}
