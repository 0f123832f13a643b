using So.Sim.Fitting;
using So.Sim.Survey;
using So.Sim.World;

namespace So.Sim.Combat;

/// <summary>The systemic generation's shared rule (the class rule): a ship-targeted field
/// holds what it holds - **cruiser class and below** - landed from a zone anchor, handed out by a
/// **hostile or pinned** body, never **held above it**.
///
/// One place places the line, the tactical board's shell predicates that play uses, the "a bubble
/// holds it" sentence, and the anchor rules - so the
/// dampener cannot land a battleship while up beside it and the computer cannot be right about one
/// of the two. The class depended on the model (captures held a field and class-down them, the frame
/// landed on the flagship's own boundary), which is an assumption recorded rather than calibrated:
/// the model measured equal pair rates with and without both. ID 0431: once the model stopped being
/// the measurement, what it endorsed was dropped - the captains sat out a whole re-run about
/// a class two calls back because the lab wanted it, while three things the runtime did were a
/// blind spot the measurement had never seen, each taken together as the model's say-so.
/// `Survey.Cloaking.SizeClass` is the hull banding both already wore.</summary>
public static class FieldRule
{
    /// <summary>How long a grudge outlasts the hit it came from: enough ticks to chase after,
    /// almost nowhere near forever - long enough to chase, short enough that a systemic field sits
    /// on a cruiser only while one is genuinely handing its hull guns out over the line.</summary>
    public const int AttackerTicks = 15 * 40;

    /// <summary>What a field's hint holds: the hint's own size class, capped by the rank, and no
    /// limit at all for a field-sized module at rank 5 and above.</summary>
    public static int StopsUpTo(So.Sim.Fitting.ModuleDef field, int rank)
    {
        // With no interdiction stats or no rank, the result is 0.
        if (field.Interdiction is not { } i || rank <= 0) return 0;
        // Below rank 5, or on a module smaller than L, the cap is min(MaxSizeClass, rank). For
        // example, MaxSizeClass 3 at rank 2 holds up to class 2. Only rank 5 or more on an
        // L-or-larger module removes the limit.
        return rank < 5 || field.Type.Size < ModuleSize.L ? Math.Min(i.MaxSizeClass, rank) : int.MaxValue;
    }

    /// <summary>The sentence DoCapture opens on - shared so the lab's 'the shell holds the ship'
    /// is the same 'reaches' the guard speaks (the tool names the function it runs), and so the
    /// label and the bite never disagree about the class underneath. The runtime imports
    /// this line rather than restating it.</summary>
    public static bool Reaches(SectorWorld world, Vec2 from, ModuleDef field, int rank, ShipId ship)
    {
        // Missing, destroyed and docked ships are never reached.
        if (!world.Contains(ship) || world.GetDefenses(ship).IsDestroyed || world.GetPilot(ship).Docked) return false;
        var ppos = world.Get(ship).Position;
        // Either end in protected space blocks the field, both the ship's position and the point
        // the field is held from.
        if (world.InProtectedZone(ppos) || world.InProtectedZone(from)) return false;
        // Range here is centre to centre, with no hit radii taken off, unlike Dampening.Refusal
        // and TractorPin.
        return Cloaking.SizeClass(world.GetFit(ship).Hull) <= StopsUpTo(field, rank)
            && (from - ppos).Length <= field.Interdiction!.Range;
    }

    /// <summary>Reach from a *ring* posture that is itself the whole frame: the distance gate, but no
    /// class rule - a ring has no hull of its own to hand out, and no port of the renderer's to
    /// borrow one from, which is how the
    /// lab's trade fence diverged from the mining and capture ones it was written to match.</summary>
    public static bool ReachesFromRing(SectorWorld world, Vec2 from, ModuleDef field, int rank, ShipId ship)
    {
        if (!world.Contains(ship) || world.GetDefenses(ship).IsDestroyed || world.GetPilot(ship).Docked) return false;
        var ppos = world.Get(ship).Position;
        // Only the ship's own position is tested for protected space here; the ring's point is
        // not.
        return !world.InProtectedZone(ppos) && Cloaking.SizeClass(world.GetFit(ship).Hull) <= StopsUpTo(field, rank)
            && (from - ppos).Length <= field.Interdiction!.Range;
    }

    /// <summary>The measured trigger's other half:
    /// it
    /// fails, and a reached non-hostile ship finds somewhere else to find the lane. The renderer keeps
    /// the same two-part rule so the model is not smarter about a fence than the player is.
    /// `by`'s locks are the shooter's targeting on `ship` - never the reverse, because a lock the
    /// breaker holds on *it* is one of these rules' own works and the field must not be the reason
    /// for another field.</summary>
    public static bool Hostile(SectorWorld world, ShipId by, ShipId ship)
    {
        // Any one of three signals counts as hostile: the current target, any lock, or a recent
        // hit. The first match returns.
        if (world.GetTarget(by) == ship.Value) return true;
        foreach (var l in world.LocksOf(by))
            if (l.Target == ship.Value) return true;
        // A hit from the ship counts for 600 ticks (15 × 40) inclusive. A hit at tick 1000 still
        // counts at tick 1600 and stops counting at 1601.
        if (world.LastHit(by) is { } hit && hit.Item1 == ship.Value) return world.Tick - hit.Item2 <= AttackerTicks;
        return false;
    }

    /// <summary>The fit's strongest field: the widest class it holds, then the longest range; null with none.</summary>
    public static ModuleDef? Best(Fit fit) => fit.Modules.Select(m => m.Module).Where(m => m.Interdiction is not null)
        .OrderByDescending(m => m.Interdiction!.MaxSizeClass).ThenByDescending(m => m.Interdiction!.Range)
        .ThenBy(m => m.Id, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>Why a ship may not raise its field now, null when it may: no field fitted, no training in it,
    /// docked, or in protected space.</summary>
    public static string? Refusal(SectorWorld world, ShipId ship)
    {
        var fit = world.GetFit(ship);
        // The checks run in a fixed order, so the first failing reason is the only one reported.
        if (Best(fit) is null) return "no field fitted";
        if (fit.Skills.Combat.InterdictionRank <= 0) return "not trained in interdiction";
        if (world.GetPilot(ship).Docked) return "docked";
        if (world.InProtectedZone(world.Get(ship).Position)) return "in protected space";
        return null;
    }

    /// <summary><see cref="Reaches(SectorWorld, Vec2, ModuleDef, int, ShipId)"/> for a ship's own best field at its
    /// pilot's rank, from where it stands.</summary>
    public static bool Reaches(SectorWorld world, ShipId by, ShipId ship)
    {
        // A fit with no field never reaches anything.
        var fit = world.GetFit(by);
        return Best(fit) is { } field
            && Reaches(world, world.Get(by).Position, field, fit.Skills.Combat.InterdictionRank, ship);
    }
}
