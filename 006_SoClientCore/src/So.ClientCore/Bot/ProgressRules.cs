using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.Fleet;
using So.Contracts;

namespace So.ClientCore.Bot;

/// <summary>Progression rules: shipyard, outfitter, and skill-tree checks.
/// Every method is a pure function over wire snapshots; the server stays the referee and
/// the bot uses these to choose.</summary>
public static class ProgressRules
{
    /// <summary>Credits never spent by the ladder: this fraction of the balance is held back
    /// as a reserve.</summary>
    public const double ReserveShare = 0.3;

    /// <summary>Module switches per dock.</summary>
    public const int MaxModuleBuysPerStay = 4;

    /// <summary>The skill path a miner walks, in order: (skill id, wanted rank).</summary>
    public static readonly IReadOnlyList<(string Skill, int Rank)> MinerPath =
    [
        ("mining.small_laser_efficiency", 3),
        ("mining.auto_mine", 1),
        ("mining.mineral", 1),
        ("mining.refining", 1),
        ("flight.hull_qualification", 1),
        ("flight.light_hulls", 1),
        ("survey.analysis", 1),
        ("mining.medium_laser_efficiency", 1),
        ("mining.refining", 3),
        ("flight.medium_hulls", 1),
        ("mining.medium_laser_efficiency", 3),
        ("mining.mineral", 2),
        ("mining.heavy_extraction", 1),
    ];

    /// <summary>The hull classes the ladder climbs, lowest first.</summary>
    public static readonly IReadOnlyList<string> HullLadder = ["light_miner", "mining_cutter"];

    /// <summary>The safety reserve: a share of the balance plus the next repair and fuel costs.</summary>
    public static long Reserve(long credits, long repair, long fuel)
        => (long)Math.Ceiling(Math.Max(0, credits) * ReserveShare) + Math.Max(0, repair) + Math.Max(0, fuel);

    /// <summary>Spendable credits after the reserve.</summary>
    public static long Spendable(long credits, long repair, long fuel)
        => Math.Max(0, credits - Reserve(credits, repair, fuel));

    /// <summary>Items the ladder never buys: free or unpriced lines, store items and cosmetics.</summary>
    public static bool Forbidden(string id, long price = 1)
        => price <= 0
           || id.StartsWith("store:", StringComparison.OrdinalIgnoreCase)
           || id.Contains("skin", StringComparison.OrdinalIgnoreCase)
           || id.Contains("decal", StringComparison.OrdinalIgnoreCase)
           || id.Contains("paint", StringComparison.OrdinalIgnoreCase)
           || id.Contains("cosmetic", StringComparison.OrdinalIgnoreCase);

    /// <summary>The skills to select next: walk the miner path (after the optional goal), take
    /// at most one skill per tree from each cheapest path, stopping a path at the first skill
    /// that is not live or not unlocked. Skills already selected in their tree are left out.</summary>
    public static IReadOnlyList<SkillDef> NextSkills(
        SkillSet set,
        IReadOnlyDictionary<string, string> selected,
        (string id, int rank)? goal = null)
    {
        // Keyed by tree, so the first skill found for a tree wins and the goal, walked first,
        // takes precedence over the miner path.
        var picks = new Dictionary<string, SkillDef>(StringComparer.Ordinal);
        // The path names some skills twice at rising ranks, e.g. mining.refining at 1 and then at
        // 3; each entry is checked on its own.
        foreach (var (id, rank) in goal is { } g ? MinerPath.Prepend(g) : MinerPath)
        {
            // Unknown skills and skills already at the wanted rank are skipped. The wanted rank is
            // capped at the skill's MaxRank, so wanting 3 of a max-2 skill counts as done at 2.
            if (set.Catalog.Find(id) is null || set.Rank(id) >= Math.Min(rank, set.Catalog.Find(id)!.MaxRank))
                continue;
            SkillPath path;
            // An ArgumentException from Cheapest means no path to this rank; the entry is skipped
            // rather than ending the whole walk.
            try { path = SkillPaths.Cheapest(set, id, Math.Min(rank, set.Catalog.Find(id)!.MaxRank)); }
            catch (ArgumentException) { continue; }
            foreach (var step in path.Steps)
            {
                // Break, not continue: later steps of a path sit behind this one, so nothing past
                // a dead step is picked.
                if (!step.Skill.Live)
                    break;
                if (!set.Unlocked(step.Skill))
                    break;
                // A step that fails Meets is passed over but the path goes on; a tree already
                // picked keeps its earlier pick.
                if (!picks.ContainsKey(step.Skill.Tree) && set.Meets(step.Skill))
                    picks[step.Skill.Tree] = step.Skill;
            }
        }
        // selected maps tree to skill id; a pick equal to the current selection in its tree is
        // left out.
        return picks.Values.Where(p => selected.GetValueOrDefault(p.Tree) != p.Id).ToList();
    }

    /// <summary>The module class for upgrade grades: mining gear compares to mining gear, cargo
    /// to cargo, shields to shields, armour to armour. Fuel, power, pods, berths and empty cargo
    /// modules are <see cref="UpgradeKind.Other"/> and never upgraded.</summary>
    public static UpgradeKind KindOf(ModuleDef m) =>
        m.Type.Kind == ModuleKind.Mining && m.Mining is not null ? UpgradeKind.Mining
        : m.FuelUnits > 0 || m.GridPu > 0 || m.ColonistPods > 0 || m.Berths > 0 ? UpgradeKind.Other
        : m.Type.Kind == ModuleKind.Cargo && m.CargoTonnes <= 0 ? UpgradeKind.Other
        : m.Type.Kind == ModuleKind.Cargo || m.CargoTonnes > 0 ? UpgradeKind.Cargo
        : m.ShieldBoost > 0 || m.ShieldRegenBoost > 0 || m.Id.Contains("shield", StringComparison.Ordinal) ? UpgradeKind.Shield
        : m.ArmourBoost > 0 || m.HullBoost > 0 || m.Id.Contains("armour", StringComparison.Ordinal) ? UpgradeKind.Armour
        : UpgradeKind.Other;

    /// <summary>Comparable power of a module within its class: the mining rate times its grade
    /// premium, cargo tonnes — and failing those, the shipyard's module value.</summary>
    public static double Score(ModuleDef m) => KindOf(m) switch
    {
        UpgradeKind.Mining when m.Mining is { } mi => mi.TonnesPerMinute * (1 + 0.25 * mi.Grade),
        UpgradeKind.Cargo => m.CargoTonnes,
        _ => Shipyards.ModuleValue(m),
    };

    /// <summary>This pilot can install <paramref name="m"/>: its skill gates clear.</summary>
    public static bool CanUse(ModuleDef m, SkillSet skills)
        => ModuleGates.Unmet(m, skills) is null;

    /// <summary>The fitting plan from modules on hand: for every socket, the best usable module
    /// in stock that fits it and, where the socket already holds a module, out-scores it within
    /// the same class. Pure — no buying or selling here; each planned module is taken out of the
    /// stock so it is planned once.</summary>
    public static IReadOnlyList<ProgressStep> PlanFits(HullDef hull, IReadOnlyList<LayoutEntry> fit,
        IReadOnlyDictionary<string, int> atHand, SkillSet skills, ISet<string>? refused = null,
        string? goalModule = null)
    {
        // A private copy with only positive counts, so the decrements below never touch the
        // caller's dictionary.
        var stock = atHand.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        var plan = new List<ProgressStep>();
        for (var i = 0; i < hull.Sockets.Count; i++)
        {
            var socket = hull.Sockets[i];
            // Only outfit sockets have room; turret sockets hold one module and use the
            // held-module check instead.
            var room = socket.IsOutfit ? OutfitRoomLeft(hull, fit, i) : 0d;
            ModuleDef? held = null;
            // A missing or empty entry leaves held null, meaning the turret socket is empty and
            // any fitting candidate may go in.
            if (!socket.IsOutfit && fit.FirstOrDefault(e => e.Socket == socket.Name).Module is { Length: > 0 } heldId)
                held = Modules.Find(heldId);
            ModuleDef? best = null;
            foreach (var (id, _) in stock)
            {
                var m = Modules.Find(id);
                // Bound (Unique) modules are never planned.
                if (m is null || !socket.Takes(m) || !CanUse(m, skills) || m.Unique is not null)
                    continue;
                // Outfit sockets take only upgrade classes, and only when the size fits the room
                // left; 1e-9 absorbs floating-point error.
                if (socket.IsOutfit && (KindOf(m) == UpgradeKind.Other ||
                    OutfitSeu.Of(m.Type.Size) > room + 1e-9))
                    continue;
                // Checked against refusals with a step built the same way, so a refused fit is not
                // offered again.
                if (refused?.Contains(new ProgressStep(ProgressStepKind.Fit, m.Id, socket.Name, 0, 0, "", 1).Key) == true)
                    continue;
                if (held is not null)
                {
                    var kind = KindOf(held);
                    // A held module of class Other is never replaced. Otherwise the candidate must
                    // be the same class and score strictly higher, so ties never swap.
                    if (kind == UpgradeKind.Other || KindOf(m) != kind || Score(m) <= Score(held))
                        continue;
                }
                if (best is null || Better(m, best, goalModule))
                    best = m;
            }
            if (best is null)
                continue;
            plan.Add(new ProgressStep(ProgressStepKind.Fit, best.Id, socket.Name, 0, 0,
                held is null ? $"fitted {best.Name} into an empty {socket.Name}"
                             : $"fitted {best.Name} over {held.Name}", 1));
            // Each planned copy leaves the stock, so one module on hand is never planned into two
            // sockets.
            if (--stock[best.Id] == 0)
                stock.Remove(best.Id);
        }
        return plan;
    }

    /// <summary>The outfit room a socket has left given the modules the fit already places in it.</summary>
    public static double OutfitRoomLeft(HullDef hull, IReadOnlyList<LayoutEntry> fit, int socketIndex)
    {
        double needed = 0;
        foreach (var e in fit)
        {
            // Entries are matched to this socket by their resolved index, not by name.
            if (Fit.ResolveEntry(hull, e.Socket).Item1 != socketIndex)
                continue;
            var m = Modules.Find(e.Module);
            // An unknown module id adds no size.
            if (m is not null)
                needed += OutfitSeu.Of(m.Type.Size);
        }
        // Negative when the fit already overfills the socket, which also rejects every candidate.
        return hull.Sockets[socketIndex].OutfitRoom - needed;
    }

    /// <summary>Ranking between two candidates: the goal module first, then the lower upgrade
    /// class, then the higher score within a class.</summary>
    private static bool Better(ModuleDef m, ModuleDef than, string? goal)
    {
        // The goal decides only when exactly one of the two is the goal module.
        if (goal is not null && (m.Id == goal) != (than.Id == goal))
            return m.Id == goal;
        var kind = KindOf(m);
        var thanKind = KindOf(than);
        // Across classes the lower UpgradeKind value wins and scores are not compared, so the
        // enum's declaration order sets class priority.
        return kind == thanKind ? Score(m) > Score(than) : kind < thanKind;
    }

    /// <summary>What happens to a replaced module: sold only when selling is allowed, it is not
    /// bound, the new module is a strict same-class upgrade, and no other hull could use it;
    /// otherwise it is stored.</summary>
    public static ModuleFate Fate(ModuleDef replaced, ModuleDef fitted, IEnumerable<HullDef> otherHulls, bool canSellModules)
        => !canSellModules || replaced.Unique is not null || KindOf(fitted) != KindOf(replaced)
           || Score(fitted) <= Score(replaced)
           || otherHulls.Any(h => h.Sockets.Any(s => s.Takes(replaced)))
            ? ModuleFate.Store
            : ModuleFate.Sell;

    /// <summary>Commercial feasibility of a buy: the line is not locked, the module not bound
    /// and not forbidden; a stocked line must fit the spendable credits, an order line (when
    /// allowed) must fit them with its order charge included.</summary>
    public static bool Buyable(MakerLine line, ModuleDef m, long spendable, bool orderAllowed)
    {
        // Any lock text blocks the buy, and Forbidden also rejects a price of zero or less.
        if (line.Locked.Length > 0 || m.Unique is not null || Forbidden(line.Module, line.Price))
            return false;
        // Stock above zero is a stocked line and below zero an order line; zero stock is never
        // buyable. An order at price 900 with gate cost 200 needs 1,100 spendable.
        return line.Stock > 0 ? line.Price <= spendable : line.Stock < 0 && orderAllowed
            && line.Price + line.GateCost <= spendable;
    }

    /// <summary>The socket a module goes into: the first outfit socket with room, the first
    /// empty turret socket, or else the turret socket whose weakest same-class module it beats.
    /// Null when no socket takes it.</summary>
    public static string? UpgradeSocket(HullDef hull, IReadOnlyList<LayoutEntry> fit, ModuleDef m)
    {
        string? best = null;
        // Starts at MaxValue so the first beatable socket is taken, then replaced by any socket
        // holding a weaker module.
        var bestHeldScore = double.MaxValue;
        for (var i = 0; i < hull.Sockets.Count; i++)
        {
            var socket = hull.Sockets[i];
            if (!socket.Takes(m))
                continue;
            if (socket.IsOutfit)
            {
                // Returns at once, so an outfit socket with room or an empty turret is chosen by
                // socket order, ahead of any replacement.
                if (OutfitSeu.Of(m.Type.Size) <= OutfitRoomLeft(hull, fit, i) + 1e-9)
                    return socket.Name;
                continue;
            }
            var heldId = fit.FirstOrDefault(e => e.Socket == socket.Name).Module;
            var held = heldId is { Length: > 0 } ? Modules.Find(heldId) : null;
            if (held is null)
                return socket.Name;
            // Only strict same-class upgrades replace a held module.
            if (KindOf(held) == KindOf(m) && Score(m) > Score(held) && Score(held) < bestHeldScore)
            {
                bestHeldScore = Score(held);
                best = socket.Name;
            }
        }
        return best;
    }

    /// <summary>The module to buy next: power first when the fit is underpowered, then the
    /// lowest upgrade class, the best score within it, and the cheapest line on a tie.</summary>
    public static ProgressStep? PickModule(IReadOnlyList<MakerLine> lines, HullDef hull,
        IReadOnlyList<LayoutEntry> fit, SkillSet skills, long spendable, ISet<string>? refused = null)
    {
        // Any reactor pick takes precedence over every upgrade while the fit is underpowered.
        if (PickReactor(lines, hull, fit, skills, spendable, refused) is { } r)
            return r;
        ProgressStep? best = null;
        ModuleDef? bestModule = null;
        foreach (var line in lines)
        {
            var m = Modules.Find(line.Module);
            // Class Other (reactors included) is never bought here, fit-gated lines are skipped,
            // and order lines are not allowed.
            if (m is null || KindOf(m) == UpgradeKind.Other || line.FitGate.Length > 0 ||
                !CanUse(m, skills) || !Buyable(line, m, spendable, orderAllowed: false))
                continue;
            var socket = UpgradeSocket(hull, fit, m);
            if (socket is null)
                continue;
            var step = new ProgressStep(ProgressStepKind.BuyModule, m.Id, socket, 0, line.Price, line.Maker);
            if (refused?.Contains(step.Key) == true)
                continue;
            // best and bestModule are always set together, so best is non-null whenever bestModule
            // is.
            if (bestModule is null || KindOf(m) < KindOf(bestModule) ||
                (KindOf(m) == KindOf(bestModule) && (Score(m) > Score(bestModule) ||
                    (Score(m) == Score(bestModule) && line.Price < best!.Cost))))
            {
                best = step;
                bestModule = m;
            }
        }
        return best;
    }

    /// <summary>When the fit is underpowered, the reactor to buy: one whose grid covers the
    /// shortfall beats one that does not; among covering reactors the cheapest wins, otherwise
    /// the largest grid. Null once the grid carries its own draw.</summary>
    public static ProgressStep? PickReactor(IReadOnlyList<MakerLine> lines, HullDef hull,
        IReadOnlyList<LayoutEntry> fit, SkillSet skills, long spendable, ISet<string>? refused = null)
    {
        // No reactor is picked when the fit does not build or the grid already covers the draw.
        if (Fit.TryCreate(hull, fit, out var cur, out _) != FitError.None || cur.PowerFactor >= 1)
            return null;
        // The shortfall, e.g. draw 12 PU against grid 9 gives need 3.
        var need = cur.DrawPu - cur.GridPu;
        ProgressStep? best = null;
        var bestGrid = 0d;
        foreach (var line in lines)
        {
            if (Modules.Find(line.Module) is not { GridPu: > 0 } r || line.FitGate.Length > 0
                || !CanUse(r, skills) || !Buyable(line, r, spendable, false))
                continue;
            string? socket = null;
            // Unlike UpgradeSocket, a reactor goes only into outfit room or a turret socket with
            // no entry at all, never over a held module.
            for (var i = 0; i < hull.Sockets.Count && socket is null; i++)
                if (hull.Sockets[i].Takes(r) && (hull.Sockets[i].IsOutfit
                        ? OutfitSeu.Of(r.Type.Size) <= OutfitRoomLeft(hull, fit, i) + 1e-9
                        : !fit.Any(e => e.Socket == hull.Sockets[i].Name)))
                    socket = hull.Sockets[i].Name;
            if (socket is null)
                continue;
            var step = new ProgressStep(ProgressStepKind.BuyModule, r.Id, socket, 0, line.Price, line.Maker);
            if (refused?.Contains(step.Key) == true)
                continue;
            var fits = r.GridPu >= need - 1e-9;
            // With need 3: grid 2 at 100 cr is taken first, grid 4 at 500 replaces it, grid 5 at
            // 400 replaces that, and grid 6 at 450 does not.
            if (best is null || (fits && (bestGrid < need - 1e-9 || line.Price < best.Cost)) ||
                (!fits && bestGrid < need - 1e-9 && r.GridPu > bestGrid))
            {
                best = step;
                bestGrid = r.GridPu;
            }
        }
        return best;
    }

    /// <summary>Buy one named goal module when this yard sells it and the wallet pays (orders
    /// allowed); it is planned into a socket only when stocked, ungated and usable now, else
    /// bought without a socket. A refused socketed step falls back to the socketless one.</summary>
    public static ProgressStep? PickGoalModule(IReadOnlyList<MakerLine> lines, string module,
        HullDef hull, IReadOnlyList<LayoutEntry> fit, SkillSet skills, long spendable, ISet<string>? refused = null)
    {
        var line = lines.FirstOrDefault(l => l.Module == module);
        if (line is null || Modules.Find(module) is not { } g || !Buyable(line, g, spendable, true))
            return null;
        // An empty socket string means a socketless buy.
        var socket = line.Stock > 0 && line.FitGate.Length == 0 && CanUse(g, skills) ? UpgradeSocket(hull, fit, g) ?? "" : "";
        var step = new ProgressStep(ProgressStepKind.BuyModule, g.Id, socket, 0,
            line.Price + (line.Stock < 0 ? line.GateCost : 0), line.Maker);
        // A refused socketed step is retried once without a socket; a refused socketless step ends
        // the pick.
        if (refused?.Contains(step.Key) == true)
        {
            if (socket.Length == 0)
                return null;
            step = step with { Socket = "" };
            if (refused.Contains(step.Key))
                return null;
        }
        return step;
    }

    /// <summary>An idle, empty, non-starter hull at this body that sits below the flown hull on
    /// the ladder (or by tier when off the ladder), while another ship remains in the fleet —
    /// lowest tier first.</summary>
    public static FleetShipInfo? HullToSell(IReadOnlyList<FleetShipInfo> fleet, HullDef flying, uint body,
        ISet<string>? refused = null)
    {
        // -1 when the flown hull is off the ladder.
        var rung = HullLadder.IndexOf(flying.ClassName);
        bool Below(HullDef h)
        {
            var at = HullLadder.IndexOf(h.ClassName);
            // If either hull is off the ladder, tier decides; if both are on it, ladder position
            // does.
            return at < 0 || rung < 0 ? h.Tier < flying.Tier : at < rung;
        }
        // A ship is sold only if another fleet entry exists, so the only ship is never sold. The
        // 1e-6 tolerance treats residual cargo as empty. Find! is reached only for hulls the
        // earlier filter found.
        return fleet
            .Where(s => s.BodyId == body && s.Status == FleetStatusCode.Holding && s.Hull != HullDef.Starter.Id && s.CargoTonnes <= 1e-6)
            .Where(s => Hulls.Find(s.Hull) is { } h && Below(h))
            .Where(s => fleet.Any(o => o.FleetId != s.FleetId))
            .Where(s => refused?.Contains(new ProgressStep(ProgressStepKind.SellHull, s.Hull, "", s.FleetId, 0, "").Key) != true)
            .OrderBy(s => Hulls.Find(s.Hull)!.Tier)
            .ThenBy(s => s.FleetId)
            .FirstOrDefault();
    }

    /// <summary>The hull to buy: the goal hull, or the next ladder class above the flown tier —
    /// ready, allowed and affordable, cheapest first.</summary>
    public static ShipyardOffer? PickHull(IReadOnlyList<ShipyardOffer> offers, HullDef flying, long spendable,
        string? goalHull = null)
    {
        var rung = HullLadder.IndexOf(flying.ClassName);
        // Off the ladder (rung -1) the first rung is next; on the top rung there is none.
        var next = rung + 1 < HullLadder.Count ? HullLadder[rung + 1] : null;
        return offers
            .Where(o => goalHull is not null ? o.HullId == goalHull : next is not null && o.ClassName == next && o.Tier > flying.Tier)
            .Where(o => o.Ready && o.StandingOk && !Forbidden(o.HullId, o.Price) && o.Price <= spendable)
            .OrderBy(o => o.Price)
            .ThenBy(o => o.HullId, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>Why no hull was bought at this yard, in plain language; null when there is no
    /// next hull to climb to.</summary>
    public static string? WhyNoHull(IReadOnlyList<ShipyardOffer> offers, HullDef flying, long spendable,
        string? goalHull = null)
    {
        var rung = HullLadder.IndexOf(flying.ClassName);
        // With a goal, the hull id stands in for the class name in the messages.
        var next = goalHull ?? (rung + 1 < HullLadder.Count ? HullLadder[rung + 1] : null);
        if (next is null)
            return null;
        var matching = offers
            .Where(o => goalHull is not null ? o.HullId == goalHull : o.ClassName == next)
            .OrderBy(o => o.Price)
            .ToList();
        if (matching.Count == 0)
            return "no hull bought: this yard sells no " + next;
        // Matching is sorted by price, so the cheapest ready offer is the one reported.
        var ready = matching.FirstOrDefault(o => o.Ready && o.StandingOk && !Forbidden(o.HullId, o.Price));
        if (ready is null)
            return "no hull bought: not licensed (or not sold to us) for the " + matching[0].Name + " yet";
        return $"saving for the {ready.Name}: {ready.Price:N0} cr, {spendable:N0} cr spendable after the reserve";
    }

    /// <summary>
    /// An ordinal == search, since IReadOnlyList has no IndexOf of its own.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i] == value)
                return i;
        return -1;
    }

    /// <summary>The old fit's sockets whose upgrade modules move to the new hull: each goes into
    /// the first free turret socket that takes it, where the factory module is absent or weaker
    /// in the same class.</summary>
    public static IReadOnlyList<string> PlanTransfer(IReadOnlyList<LayoutEntry> oldFit, HullDef newHull)
    {
        // For each new socket, its factory module, or null when empty or unknown.
        var open = newHull.Sockets.ToDictionary(s => s.Name,
            s => newHull.Factory.FirstOrDefault(e => e.Socket == s.Name).Module is { Length: > 0 } id ? Modules.Find(id) : null,
            StringComparer.Ordinal);
        var moves = new List<string>();
        foreach (var entry in oldFit)
        {
            var m = Modules.Find(entry.Module);
            if (m is null || KindOf(m) == UpgradeKind.Other)
                continue;
            foreach (var socket in newHull.Sockets)
            {
                // Claimed sockets leave open, so each new socket receives at most one move; outfit
                // sockets never do.
                if (!open.ContainsKey(socket.Name) || socket.IsOutfit || !socket.Takes(m))
                    continue;
                var factory = open[socket.Name];
                // An empty factory socket takes any upgrade; a filled one needs a strictly
                // stronger same-class module.
                if (factory is null || (KindOf(factory) == KindOf(m) && Score(m) > Score(factory)))
                {
                    open.Remove(socket.Name);
                    // The old socket name is recorded, not the destination.
                    moves.Add(entry.Socket);
                    break;
                }
            }
        }
        return moves;
    }
}
