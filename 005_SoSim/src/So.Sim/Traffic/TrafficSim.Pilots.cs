using So.Sim.Fitting;
using So.Sim.Social;

namespace So.Sim.Traffic;

/// <summary>What a captain earns and spends: kills and deliveries credited, wages paid, and at home the
/// better hull, the refit his skills allow, crew and a hired escort bought from his own credits.</summary>
public sealed partial class TrafficSim
{
    /// <summary>Credits a newly hired escort costs, per tier of its hull.</summary>
    public const long EscortHirePerTier = 4000;

    /// <summary>Crew wanted per tier of the hull flown.</summary>
    public const int CrewPerTier = 2;

    /// <summary>Credits a hand costs to sign on.</summary>
    public const long CrewSignOn = 250;

    /// <summary>A delivery to the captain's record.</summary>
    private void Credit(Npc n)
    {
        if (ProgressOf(n, n.Start) is { } p) p.Deliveries++;
    }

    /// <summary>A kill to the killer's record: one more kill and the victim's worth in combat points.</summary>
    private void Credit(Npc killer, bool kill, Npc victim, long tick)
    {
        if (ProgressOf(killer, tick) is not { } p) return;
        if (kill) p.Kills++;
        if (HullCatalog.ForModel(victim.Hull) is { } hull) p.Points += CombatGrades.Worth(hull);
        var loot = (long)(victim.CargoPaid * NpcProgress.LootShare);
        if (loot > 0) Pay(p, loot);
    }

    /// <summary>The captain's share of a job, as income.</summary>
    private void Wage(Npc n, double credits)
    {
        if (credits <= 0 || ProgressOf(n, n.Start) is not { } p) return;
        Pay(p, (long)Math.Round(credits, MidpointRounding.AwayFromZero));
    }

    /// <summary>Spends from the captain's credits; false, and nothing spent, when he cannot afford it.</summary>
    private bool PayCredits(Npc n, long credits)
    {
        if (n.Progress is not { } p || credits < 0 || p.Credits < credits) return false;
        p.Credits -= credits;
        return true;
    }

    /// <summary>The next hull up his role's ladder from the one he flies, within his tier cap; null at the top.</summary>
    private HullDef? NextHull(Npc n, HullDef? hull)
    {
        int tier = hull?.Tier ?? 0;
        int cap = TierCap?.Invoke(n) ?? Muster.FullLadder;
        if (tier >= cap) return null;
        var people = Muster.PeopleOf(n.Hull);
        foreach (var e in Muster.Query(people, n.Role, tier + 1))
            if (e.Tier == tier + 1 && HullCatalog.ForModel(e.Model) is { } next) return next;
        return null;
    }

    /// <summary>At home: the next hull once he is trained for it and can pay the difference.</summary>
    private void Upgrade(Npc n, NpcProgress p, long tick)
    {
        var hull = HullCatalog.ForModel(n.Hull);
        if (NextHull(n, hull) is not { } next) return;
        if (Licences.Licensing.NextSkillToFly(next, p.Skills, p.Training, null) is not null) return;
        long price = Math.Max(0, next.Price - (hull?.Price ?? 0));
        if (p.Credits < price || HullCatalog.ModelOf(next.Id) is not { Length: > 0 } model) return;
        p.Credits -= price;
        p.Hull = model;
        p.Layout = null;
        p.LayoutHull = null;
        n.Hull = model;
        NpcUpgrades++;
        NpcUpgradeCredits += price;
        p.LastTick = tick;
    }

    /// <summary>At home: the modules his ranks now allow, written once per rank gained.</summary>
    private void Refit(Npc n, NpcProgress p, long tick)
    {
        if (p.RefitRanks == p.RanksGained && p.LayoutHull == n.Hull) return;
        p.RefitRanks = p.RanksGained;
        if (HullCatalog.ForModel(n.Hull) is not { } hull) return;
        var entries = NpcOutfit.For(hull, n.Role, p.Skills);
        p.Layout = entries is null ? null : NpcOutfit.Write(entries);
        p.LayoutHull = entries is null ? null : n.Hull;
        p.FitCache = null;
        p.LastTick = tick;
    }

    /// <summary>At home: hands signed on until his hull's berths are crewed, while he can pay.</summary>
    private void MaybeCrew(Npc n, long tick)
    {
        if (n.Progress is not { } p || HullCatalog.ForModel(n.Hull) is not { } hull) return;
        int want = CrewPerTier * Math.Max(1, hull.Tier);
        while (p.Crew < want && PayCredits(n, CrewSignOn)) p.Crew++;
    }

    /// <summary>At home: a rich enough trader takes on an escort of his own people's patrol hull for a day.</summary>
    private void MaybeHire(Npc n, long tick)
    {
        if (n.Role is not (NpcRole.Trader or NpcRole.Hauler) || n.Progress is not { } p) return;
        var here = NpcsIn(n.System);
        if (here.Any(e => e.Patron == n.Id && e.HireUntil > tick)) return;
        var guard = here.FirstOrDefault(e => e.Role == NpcRole.Patrol && e.Patron == 0 && e.Work == null
            && e.System == n.System && e.Activity == NpcActivity.Docked && e.Celebrity == 0 && e.PatrolGroup == 0);
        if (guard is null) return;
        long price = EscortHirePerTier * Math.Max(1, HullCatalog.ForModel(guard.Hull)?.Tier ?? 1);
        if (!PayCredits(n, price)) return;
        if (guard.Progress is { } gp) Pay(gp, price);
        guard.Patron = n.Id;
        guard.Escorting = n.Id;
        guard.HireUntil = tick + HireTicks;
    }

    /// <summary>A hired escort's leg: keeps station on his patron until the hire runs out, then goes home.</summary>
    private bool HiredLeg(Npc n, long tick, Vec2 at)
    {
        var patron = NpcById(n.Patron);
        if (patron is null || patron.Activity == NpcActivity.Dead || tick >= n.HireUntil)
        {
            n.Patron = 0;
            n.Escorting = 0;
            n.HireUntil = 0;
            return false;
        }
        if (patron.System != n.System)
        {
            if (n.DestSystem != patron.System || n.Route.Count == 0)
                SetDestination(n, patron.System, MainBody(patron.System));
            return FollowRoute(n, tick, at);
        }
        if (patron.Activity == NpcActivity.Charge && patron.NextSystem != 0) { JumpTo(n, tick, at, patron.NextSystem); return true; }
        var rng = Rng(n, tick, 16);
        Vec2 spot = patron.Activity == NpcActivity.Docked ? Around(patron.System, patron.Body, 500, ref rng)
            : (patron.Activity == NpcActivity.Cruise ? patron.To : patron.PositionAt(tick)) + Offset(400, ref rng);
        Cruise(n, tick, at, CruiseGoal.Waypoint, spot);
        return true;
    }

    /// <summary>The fit his saved layout gives, skilled; null while he has none for the hull he flies.</summary>
    private Fitting.Fit? EarnedFit(Npc n)
    {
        if (n.Progress is not { Layout: { } layout } p || p.LayoutHull != n.Hull) return null;
        if (p.FitCache is { } cached) return cached;
        if (HullCatalog.ForModel(n.Hull) is not { } hull) return null;
        if (Fitting.Fit.TryCreate(hull, NpcOutfit.Read(layout), out var fit, out _) != FitError.None || fit is null) return null;
        return p.FitCache = fit.WithSkills(p.Skills.Effects());
    }

    /// <summary>A reborn captain who has earned a hull flies it again.</summary>
    private void ReplaceEarnedHull(Npc n)
    {
        if (n.Progress is { Hull: { Length: > 0 } earned } && HullCatalog.ForModel(earned) is not null)
            n.Hull = earned;
    }

    /// <summary>The flight model a worker's legs are timed with: its fit's, else its hull's NPC fit.</summary>
    private Flight.HullStats PaceOf(Npc n) =>
        n.Work?.Fit.Stats ?? EarnedFit(n)?.Stats ?? HullCatalog.NpcFit(n.Hull).Stats;
}
