namespace So.Sim.Territory;

/// <summary>
/// How defence groups answer threats against holdings: which threatened holding receives help
/// first, which groups stay behind as reserve, when a standing mission is kept, and how a group
/// is recalled.
/// </summary>
public static class RegionalResponse
{
    /// <summary>A standing mission is revised when its target's threat changes by this factor.</summary>
    public const double BigChange = 2.0;

    /// <summary>A mission younger than this is not reapportioned on ordinary threat changes.</summary>
    public const double ReassessSeconds = 60.0;

    /// <summary>With hold doctrine, a response below this share of the threat is not sent.</summary>
    public const double OutmatchedRatio = 0.5;

    /// <summary>A quarter of the groups, rounded up, but never less than one reserve.</summary>
    public static int AutoReserve(int groups) => groups <= 0 ? 0 : Math.Max(1, (groups + 3) / 4);

    /// <summary>Manual reserve share in [0, 1]; null is the automatic quarter rule.</summary>
    public static int Reserve(int groups, double? manualShare)
    {
        // Subtracting 1e-9 keeps a product that lands a hair above a whole number from rounding
        // up, so a share of 0.3 on 10 groups reserves 3. Unlike the automatic rule, a share of 0
        // reserves none.
        return manualShare is not { } share
            ? AutoReserve(groups)
            : (int)Math.Ceiling(Math.Clamp(share, 0.0, 1.0) * groups - 1e-9);
    }

    public static IReadOnlyList<DefenseCommitment> Plan(
        IReadOnlyList<DefenseGroup> groups, IReadOnlyList<DefenseAttack> attacks,
        IReadOnlyList<DefenseCommitment> current, Func<uint, uint, int> jumps,
        ResponseSkills skills, double now)
    {
        // Sorted keys keep every pass in the same order. Zero, negative and non-finite threats are
        // dropped, and several attacks on one holding add up.
        var threat = new SortedDictionary<HoldingRef, double>();
        foreach (var a in attacks)
            if (a.Threat > 0 && double.IsFinite(a.Threat))
                threat[a.Holding] = threat.GetValueOrDefault(a.Holding) + a.Threat;
        // Group ids must be unique, or building this map throws.
        var byId = groups.ToDictionary(g => g.Id);
        var result = new List<DefenseCommitment>();
        var busy = new HashSet<uint>();

        // A mission stays while its target is still threatened, its own home is safe and the
        // threat has not changed by a big factor since it was committed.
        foreach (var c in current.OrderBy(c => c.Group))
        {
            if (!byId.TryGetValue(c.Group, out var group) || !group.MayHelp)
                continue;
            if (!threat.TryGetValue(c.Target, out var now_threat))
                continue;
            if (threat.ContainsKey(group.Home))
                continue;
            // A mission is kept only while the threat stays strictly within a factor of BigChange
            // either way: committed at 10, a threat of 5 or 20 ends it.
            if (now_threat >= c.ThreatAtCommit * RegionalResponse.BigChange)
                continue;
            if (now_threat <= c.ThreatAtCommit / RegionalResponse.BigChange)
                continue;
            // With reassessment, an old mission is dropped and apportioned afresh below.
            if (skills.Reassess && now - c.Since >= RegionalResponse.ReassessSeconds)
                continue;
            result.Add(c);
            busy.Add(c.Group);
        }
        if (skills.Reach <= 0 || threat.Count == 0)
            return result;

        var reserved = new HashSet<uint>();
        foreach (var home in groups.GroupBy(g => g.Home))
        {
            var ordered = home.OrderByDescending(g => g.Strength).ThenBy(g => g.Id).ToArray();
            // A threatened home holds back all its groups. Otherwise the strongest are reserved
            // first, with ties broken by id.
            var count = threat.ContainsKey(home.Key)
                ? ordered.Length : RegionalResponse.Reserve(ordered.Length, skills.ManualReserve?.Invoke(home.Key));
            foreach (var g in ordered.Take(count))
                reserved.Add(g.Id);
        }

        // The largest threat picks helpers first, so a smaller one may find none left.
        foreach (var (target, threat_value) in threat.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
        {
            // This is re-evaluated on each call because result and busy grow below. Home groups
            // count even if they are reserved or may not help.
            double helping() => groups
                .Where(g => g.Home == target && !busy.Contains(g.Id)).Sum(g => g.Strength)
                + result.Where(c => c.Target == target).Sum(c => byId[c.Group].Strength);
            if (helping() >= threat_value)
                continue;
            // A negative jump count, or one beyond Reach, excludes the group. Same-system groups
            // skip the lookup.
            var candidates = groups
                .Where(g => g.MayHelp && !reserved.Contains(g.Id) && !busy.Contains(g.Id)
                    && g.Home != target && !threat.ContainsKey(g.Home))
                .Select(g => (Group: g, Jumps: g.Home.System == target.System ? 0 : jumps(g.Home.System, target.System)))
                .Where(x => x.Jumps >= 0 && x.Jumps <= skills.Reach)
                .OrderBy(x => x.Jumps).ThenBy(x => x.Group.Id).ToArray();
            var additions = new List<DefenseGroup>();
            foreach (var c in candidates)
            {
                // Groups are added nearest first until the threat is met, and the last one may
                // overshoot it.
                if (helping() + additions.Sum(g => g.Strength) >= threat_value)
                    break;
                additions.Add(c.Group);
            }

            // Groups dropped here or by the hold check stay free for later targets. Against a
            // threat of 10, hold doctrine sends nothing under 5.
            if (additions.Count == 0)
                continue;
            // Under hold doctrine, a clearly outmatched response is not sent.
            if (skills.HoldIfOutmatched && helping() + additions.Sum(g => g.Strength)
                < threat_value * RegionalResponse.OutmatchedRatio)
                continue;
            foreach (var group in additions)
            {
                result.Add(new DefenseCommitment(group.Id, target, threat_value, now));
                busy.Add(group.Id);
            }
        }
        return result.OrderBy(c => c.Group).ToList();
    }

    /// <summary>Master command and urgent recall share the same primitive.</summary>
    public static IReadOnlyList<DefenseCommitment> Recall(IReadOnlyList<DefenseCommitment> current, uint group)
        => current.Where(c => c.Group != group).ToList();
}

/// <summary>
/// How far a defence group may chase a contact: only while the time to close is short, for at most
/// 17.5 seconds (a quarter longer with patrol command), and within a share of the sector's width.
/// </summary>
public static class Pursuit
{
    /// <summary>A chase is worth making when the gap closes within this many seconds.</summary>
    public const double CatchSeconds = 7.5;

    /// <summary>
    /// A gap of 30 closing at 5 takes 6 seconds and is chased. A zero or opening rate is never
    /// chased unless the gap is already closed.
    /// </summary>
    public static bool ShouldChase(double gap, double closing)
        => gap <= 0.0 || (closing > 0.0 && gap / closing <= CatchSeconds);

    /// <summary>A worthwhile intercept may be extended by 25%, not made open-ended.</summary>
    public const double ChaseSeconds = 17.5;
    public const double SectorShare = 0.1;

    /// <summary>
    /// Patrol command 2 or more raises the limit to 21.875 seconds.
    /// </summary>
    public static double Limit(int patrolCommand)
        => ChaseSeconds * (patrolCommand >= 2 ? 1.25 : 1.0);

    /// <summary>
    /// Both bounds are strict, so in a sector 1000 wide the chase stops at 100 travelled.
    /// </summary>
    public static bool Continue(double elapsed, double travelled, double sectorWidth, int patrolCommand)
        => elapsed < Limit(patrolCommand) && travelled < SectorShare * sectorWidth;

    public static bool Inside(Vec2 point, Vec2 body, double boundary) => (point - body).Length <= boundary;
}
