using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Sim.Traffic;

/// <summary>How dangerous an NPC is: the pilot it rolled (or earned), the skills that puts on its fit, how far its
/// guns scatter, and when it loses its nerve. Pure functions of the captain, so a fight replays the same.</summary>
public static class Threat
{
    /// <summary>A rolled captain: flight, line and gunnery ranks, and whether he is still green.</summary>
    public readonly record struct NpcPilot(int Fighter, int Line, int Gunnery, bool Green);

    /// <summary>The share of unowned captains who start green; patrols never do.</summary>
    public const double GreenShare = 0.3;

    /// <summary>The highest rolled rank: patrols are trained a rank further.</summary>
    public const int MaxRolledRank = 3, PatrolBonus = 1;

    /// <summary>A green pilot's guns scatter this much wider; each gunnery rank tightens them by
    /// <see cref="SpreadPerRank"/>.</summary>
    public const double GreenSpread = 1.25, SpreadPerRank = 0.05, MinSpread = 0.6;

    /// <summary>The hull share at which a pirate breaks, at no skill; each flight rank holds him
    /// <see cref="FleePerRank"/> longer.</summary>
    public const double BaseFleePoint = 0.5, FleePerRank = 0.05, MinFleePoint = 0.15;

    /// <summary>The odds against him a pirate stands before he breaks off; veterans stand longer.</summary>
    public const double BaseNerve = 1.5, NervePerRank = 0.25;

    /// <summary>The captain a fresh NPC is, drawn from his id and generation alone.</summary>
    public static NpcPilot RolledPilot(Npc n, bool patrol)
    {
        var rng = new SplitMix(SplitMix.Mix(n.Id, (ulong)n.Generation, patrol ? 0x50415452UL : 0x4E504331UL));
        bool green = !patrol && rng.NextDouble() < GreenShare;
        int top = green ? 1 : MaxRolledRank + (patrol ? PatrolBonus : 0);
        int Rank() => (int)(rng.Next() % (ulong)(top + 1));
        return new NpcPilot(Rank(), Rank(), Rank(), green);
    }

    /// <summary>The captain as he flies now: his earned ranks when he has progress, else his roll.</summary>
    public static NpcPilot PilotOf(Npc n, bool patrol) => n.Progress is { } p
        ? new NpcPilot(p.Fighter, p.Line, p.Gunnery, p.StillGreen)
        : RolledPilot(n, patrol);

    /// <summary>The scatter of his guns against the stock spread of 1.</summary>
    public static double SpreadMultiplier(NpcPilot pilot) =>
        Math.Max(MinSpread, (pilot.Green ? GreenSpread : 1.0) - SpreadPerRank * pilot.Gunnery);

    /// <summary>The hull share below which a nervous pirate runs.</summary>
    public static double FleePoint(Npc n, bool patrol)
    {
        var p = PilotOf(n, patrol);
        return Math.Max(MinFleePoint, BaseFleePoint - FleePerRank * (p.Fighter + p.Line));
    }

    /// <summary>The odds against him (their strength over his) past which he breaks off.</summary>
    public static double Nerve(Npc n, bool patrol)
    {
        var p = PilotOf(n, patrol);
        return p.Green ? 1.0 : BaseNerve + NervePerRank * (p.Fighter + p.Line + p.Gunnery) / 3.0;
    }

    /// <summary>The fit with his skills applied.</summary>
    public static Fit Skilled(Fit fit, Npc n, bool patrol) => fit.WithSkills(SkillsOf(n, patrol).Effects());

    /// <summary>A green pilot manages his shields worse: they regrow at this share.</summary>
    public const double GreenRegen = 0.75;

    /// <summary>The defense maxima he flies with: his fit's, the shield regrowing slower under a green pilot.</summary>
    public static DefenseStats Defences(Fit fit, Npc n) => PilotOf(n, false).Green
        ? fit.Defenses with { ShieldRegenPerSecond = fit.Defenses.ShieldRegenPerSecond * GreenRegen }
        : fit.Defenses;

    /// <summary>What a side can still do: its firepower times the defense it has left, the shield it regrows over
    /// a half-minute exchange counted in.</summary>
    public static double Strength(Fit fit, Defenses now, DefenseStats stats) =>
        Fleet.EncounterModel.Firepower(fit)
        * Math.Max(0, now.Shield + now.Armour + now.Hull + stats.ShieldRegenPerSecond * 30);

    /// <summary>The gun family a fit mostly carries, by damage; null for an unarmed fit.</summary>
    public static string GunFamily(Fit fit) => fit.Modules
        .Select(m => (Family: NpcOutfit.FamilyOf(m.Module), Dps: Balance.ArchetypeFit.Dps(m.Module)))
        .Where(g => g.Family != null)
        .GroupBy(g => g.Family)
        .OrderByDescending(g => g.Sum(x => x.Dps)).ThenBy(g => g.Key, StringComparer.Ordinal)
        .Select(g => g.Key).FirstOrDefault();

    /// <summary>A hull's threat score: its authored score against its class's tier reference, 1 for a hull
    /// without a spec.</summary>
    public static double HullScore(HullDef hull) => HullCatalog.Spec(hull.Id) is { } s ? HullCatalog.Score(s) : 1.0;

    private static SkillSet SkillsOf(Npc n, bool patrol) =>
        (n.Progress ?? NpcProgress.Seeded(RolledPilot(n, patrol), 0)).Skills;
}
