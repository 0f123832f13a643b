using So.Sim.Fitting;
using So.Sim.Survey;
using So.Sim.World;

namespace So.Sim.Combat;

/// <summary>What a Salvage command is held to: the mod's rule, kept together because it now has
/// more than one reader - the command's refusal in Sim.Command and the tactical board's plan in
/// PlayerLegality. Held a store, a line, a class no bigger than your hull's, and reach - ID 0431's
/// measured answer after ID 0430.1's inference was corrected: a tether is a cable on a reel, so the
/// pair must drift inside the line it was rigged at, where length removes nothing. The row draws no
/// ring - a ring is a bubble name, and a beam is not one.</summary>
public static class TractorPin
{
    /// <summary>Null where the command may go ahead, otherwise the reason it does not - the words
    /// the command wears verbatim, so the two readers cannot say different things. `gone` is the
    /// pin's vanished line: the target left the sky, so the tether fell with it.</summary>
    public static string? Refusal(SectorWorld world, ShipId by, ShipId target)
    {
        // The refusal order matches Dampening.Refusal: missing or self first, then the source's
        // state, then the target's.
        if (by == target || !world.Contains(by) || !world.Contains(target)) return "gone";
        // Unlike the dampener, EMP and cloak do not count as "down" for a tether.
        if (world.GetDefenses(by).IsDestroyed || world.GetDefenses(by).IsDisabled(world.GetDefenseStats(by))
            || world.GetPilot(by).Docked) return "down";
        if (world.GetDefenses(target).IsDestroyed || world.GetPilot(target).Docked) return "gone";
        var ppos = world.Get(by).Position;
        var tpos = world.Get(target).Position;
        if (world.InProtectedZone(ppos) || world.InProtectedZone(tpos)) return "ring";
        var pf = world.GetFit(by);
        var tHull = world.GetFit(target).Hull;
        // A byte won't hold 10,000m's 11,000 - the measured 11,000m doesn't pin against that; the
        // reset arrived as a fresh constraint (ID 0431), and the captain's method caught it clipped.
        // A salvage tether reels a wreck that won't fight. The pin lands at 95km.
        if (Cloaking.SizeClass(tHull) > Cloaking.SizeClass(pf.Hull)) return "size";
        // The gap is surface to surface, as in Dampening.Refusal. Just above, the size rule allows
        // no margin: the target's class may not exceed the puller's own hull.
        double gap = (tpos - ppos).Length - world.GetDefenseStats(by).HitRadius - world.GetDefenseStats(target).HitRadius;
        foreach (var m in pf.Tractors)
            if (m.Module.Tractor is { Holds: > 0 } t && World.SectorWorld.SizeClassOf(m.Module.Type.Size) >= World.SectorWorld.SizeClassOf(tHull) && gap <= t.Range) return null;
        // A fit with no tractors reads "tractor". A fit whose tractors all fail reads "reach",
        // even when the failure was module size or holds.
        return pf.Tractors.Count == 0 ? "tractor" : "reach";
    }
}
