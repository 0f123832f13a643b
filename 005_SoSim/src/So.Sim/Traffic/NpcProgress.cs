using System.Globalization;
using System.Text;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;
using So.Sim.Social;

namespace So.Sim.Traffic;

/// <summary>The pilot a captain is: a sheet of skill ranks, his hull training, kills, deliveries, hours, credits and
/// combat points graded like the player's.</summary>
public sealed class NpcProgress
{
    public const double Pace = 0.25;
    public const double MaxHoursPerLeg = 4.0;
    public const double GreenHours = 20.0;
    public const double KillHours = 0.5;
    public const double DeliveryHours = 0.1;
    public const double WageShare = 0.10;
    public const double LootShare = 0.25;
    public const double PatrolPayPerHour = 150.0;
    public const double CraftCutPerRank = 0.04, CraftCutMax = 0.40;
    public const double CraftFee = 0.10;

    internal Fit FitCache;

    public long Credits { get; set; }
    public long Earned { get; set; }
    public int Crew { get; set; }

    public SkillSet Skills { get; } = new(null);
    public HullTraining Training { get; } = new();

    /// <summary>The live ranks held in the manufacturing tree.</summary>
    public int CraftRanks => Skills.Stored.Where(s => s.Id.StartsWith("manufacturing.", StringComparison.Ordinal)).Sum(s => Skills.LiveRank(s.Id));

    public long Kills { get; set; }
    public long Deliveries { get; set; }
    public double Hours { get; set; }
    public bool Green { get; set; }
    public long LastTick { get; set; }
    public string Hull { get; set; }

    /// <summary>The fit in saved form, <c>&lt;socket&gt;=&lt;module&gt;;</c>, null while none is written.</summary>
    public string Layout { get; set; }

    /// <summary>The hull Layout was written against.</summary>
    public string LayoutHull { get; set; }

    public int RefitRanks { get; set; } = -1;

    /// <summary>Combat points, graded by the same table as the player's.</summary>
    public double Points { get; set; }
    public int Grade => Social.CombatGrades.GradeOf(Points);

    /// <summary>Ranks gained through <see cref="Award"/>.</summary>
    public int RanksGained { get; set; }

    public int Fighter => Skills.LiveRank("flight.fighter_handling");
    public int Line => Skills.LiveRank("flight.line_handling");
    public int Gunnery => Skills.LiveRank("weapons.operation");
    public bool StillGreen => Green && Hours < GreenHours && Fighter + Line == 0 && Gunnery < 2;

    /// <summary>A pilot seeded from the threat roll: flight, line and gunnery ranks restored and the starter licence
    /// granted.</summary>
    public static NpcProgress Seeded(Threat.NpcPilot roll, long tick)
    {
        // Seeded ranks are restored with zero XP, and a roll of zero leaves that skill untouched.
        var p = new NpcProgress { Green = roll.Green, LastTick = tick };
        Licensing.GrantStarter(p.Skills, p.Training, out _);
        if (roll.Fighter > 0) p.Skills.Restore("flight.fighter_handling", roll.Fighter, 0);
        if (roll.Line > 0) p.Skills.Restore("flight.line_handling", roll.Line, 0);
        if (roll.Gunnery > 0) p.Skills.Restore("weapons.operation", roll.Gunnery, 0);
        return p;
    }

    /// <summary>The tree whose XP a captain's work pays for his role: pirates and patrols fight, miners and workers mine,
    /// salvagers salvage, the rest trade.</summary>
    public static string TreeOf(NpcRole role) => role switch
    {
        NpcRole.Patrol or NpcRole.Pirate => "weapons",
        NpcRole.Miner or NpcRole.Worker => "mining",
        NpcRole.Salvager => "salvage",
        _ => "commerce",
    };

    /// <summary>XP earned for his role: the full amount to his working tree, the supporting share to flight, to
    /// leadership for a leader and to manufacturing for a crafter, and the same share to his hull training. Returns
    /// the ranks gained.</summary>
    public int Award(NpcRole role, double xp, int tier, HullDef next, bool leader, string guns = null, bool crafting = false)
    {
        // Written as a negated comparison so NaN is refused along with zero and negative XP.
        if (!(xp > 0)) return 0;
        // Selection runs before any XP is paid, so each tree's pick is in place when the awards
        // below land.
        Plan(role, next, tier, guns);
        var tree = TreeOf(role);
        double share = Skills.Catalog.Curve.SupportingShare;
        // Only results with a new rank above zero count towards the ranks gained.
        int gained = Skills.Award(tree, xp, tier).Count(g => g.NewRank > 0);
        gained += Skills.Award("flight", xp * share, tier).Count(g => g.NewRank > 0);
        if (leader)
            gained += Skills.Award("leadership", xp * share, tier).Count(g => g.NewRank > 0);
        if (crafting)
            gained += Skills.Award("manufacturing", xp * share, tier).Count(g => g.NewRank > 0);
        Training.Award(Licensing.FamilyOfTree(tree), xp * share);
        RanksGained += gained;
        return gained;
    }

    /// <summary>Selects what he trains next, one skill per tree: first the skill the next hull asks for, then his
    /// role's wish list in order.</summary>
    public void Plan(NpcRole role, HullDef next, int tier, string guns = null)
    {
        // One pick per tree: the first skill to claim a tree wins, so the next hull's requirement
        // outranks the wish list.
        var trees = new HashSet<string>(StringComparer.Ordinal);
        if (next != null && Licensing.NextSkillToFly(next, Skills, Training, null) is { } step)
            Pick(step.Item1);
        foreach (var skill in WishList(role, tier, guns))
            Pick(skill);

        void Pick(string skill)
        {
            var def = Skills.Catalog.Find(skill);
            // A tree is claimed only when Select returns default; otherwise a later skill in that
            // tree may still be tried.
            if (def != null && !trees.Contains(def.Tree) && Skills.Select(skill) == default)
                trees.Add(def.Tree);
        }
    }

    /// <summary>The skills a captain of this role and tier wants, most wanted first.</summary>
    public static IReadOnlyList<string> WishList(NpcRole role, int tier, string guns = null)
    {
        // Tiers up to 2 fly fighters; higher tiers train line handling instead.
        var flight = tier <= 2 ? "flight.fighter_handling" : "flight.line_handling";
        if (role is not (NpcRole.Pirate or NpcRole.Patrol))
            return [flight];
        if (guns == null)
            return ["weapons.operation", flight, "weapons.shield_management"];
        // Precondition: guns starts with "weapons." (Substring throws if it is shorter).
        var kind = guns.Substring("weapons.".Length);
        // For example, guns "weapons.lasers" at tier 3 adds "weapons.medium_lasers"; tiers 1–2 are
        // small, 3–4 medium, and 5 and up large.
        var size = tier <= 2 ? "small" : tier <= 4 ? "medium" : "large";
        return ["weapons.operation", guns, "weapons." + size + "_" + kind, flight, "weapons.shield_management"];
    }

    /// <summary>The record saved for this pilot: skill rows in id order, then the training rows.</summary>
    public NpcPilotRecord ToRecord(Npc n)
    {
        var rows = new StringBuilder();
        // Invariant culture keeps the numbers parseable by FromRecord under any locale.
        void Row(string id, int rank, long xp) =>
            rows.Append(id).Append('|').Append(rank.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(xp.ToString(CultureInfo.InvariantCulture)).Append(';');
        // Ordinal id order makes the row string identical for identical sheets.
        foreach (var (id, rank, xp) in Skills.Stored.OrderBy(s => s.Id, StringComparer.Ordinal))
            Row(id, rank, xp);
        foreach (var (id, rank, xp) in Training.Rows())
            Row(id, rank, xp);
        // LastTick, RefitRanks and FitCache are not saved.
        return new NpcPilotRecord
        {
            Id = n.Id, Role = (byte)n.Role, Faction = n.Faction, Home = n.Home, Rows = rows.ToString(),
            Kills = Kills, Deliveries = Deliveries, Hours = Hours, Green = Green, Hull = Hull,
            RanksGained = RanksGained, Points = Points, Layout = Layout, LayoutHull = LayoutHull,
            Credits = Credits, Earned = Earned, Crew = Crew,
        };
    }

    /// <summary>A pilot read back from his record; malformed rows are skipped and the starter licence is granted.</summary>
    public static NpcProgress FromRecord(NpcPilotRecord r, long tick)
    {
        // LastTick restarts at the load tick rather than coming from the record.
        var p = new NpcProgress
        {
            Kills = r.Kills, Deliveries = r.Deliveries, Hours = r.Hours, Green = r.Green, Hull = r.Hull,
            LastTick = tick, RanksGained = r.RanksGained, Points = r.Points, Layout = r.Layout,
            LayoutHull = r.LayoutHull, Credits = r.Credits, Earned = r.Earned, Crew = r.Crew,
        };
        // A null Rows reads as an empty sheet; empty entries between ';' are dropped.
        foreach (var row in (r.Rows ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = row.Split('|');
            // A row without exactly three fields, or with a rank or XP that does not parse, is
            // dropped silently.
            if (f.Length != 3
                || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank)
                || !long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var xp))
                continue;
            // Ids with these prefixes go to hull training, and everything else goes to the skill
            // sheet.
            if (f[0].StartsWith("training:", StringComparison.Ordinal) || f[0].StartsWith("papers:", StringComparison.Ordinal)
                || f[0].StartsWith("flown:", StringComparison.Ordinal) || f[0].StartsWith("papersfee:", StringComparison.Ordinal))
                p.Training.Restore(f[0], rank, xp);
            else
                p.Skills.Restore(f[0], rank, xp);
        }
        // Granted after the rows are restored, so every pilot read back holds the starter licence.
        Licensing.GrantStarter(p.Skills, p.Training, out _);
        return p;
    }
}
