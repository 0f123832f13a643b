using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Combat;

/// <summary>What a shell does to the hull it is nudging: the two drive numbers it is layered on. A
/// factor of one changes nothing, which is what the unfitted code is told, so a fit without a
/// dampener is the same fit as before this existed.</summary>
public readonly record struct DampedDrive(double TopSpeed, double Thrust);

/// <summary>The metagaming counter: a dampening field is worth what it costs the other ship
/// to sit inside, so it has to be the closest thing to a committed mid-fight reaction that exists -
/// fittable, ammo-less, and gone the moment the field drops, exactly like a point.
///
/// It is the point's own discipline on the sitting-duck side (the weapon point steadies the
/// shooter's held gun; this one curbs how fast and how hard the shot target moves - not the
/// warp-out-fence range where the 84.9 matchup pin measured it), and the depth the fitting chart has
/// needed since ECM - the posture down there asked what to be where up here only names a race.
/// Both effects are downs, never ups, so the escape spec's load-outs only shift where the pin says
/// they may (the matchup-shell class).
///
/// It applies to ships alone: structures say they do not hold one, the command names it, and at
/// "force" the world answers *taking the hold would have pulled <you> in* - against slide the answer
/// is even printed, because a structure's whole generation is what run is holding, and pulling the
/// breaker would be telling the player the command was unavailable when the object is in the way.
/// A structure that holds one is warping.dampening_structures: the answer is "jumps on";
/// whether the 10x it always had holds the other way is the class's call.</summary>
public static class Dampening
{
    /// <summary>Each other hostile ship in the zone eases the field a little, up to what the party
    /// game has always been: the stride per ship and the cap on it. The captains script's own
    /// numbers, so the two ship classes of the same mechanic agree about one field.</summary>
    public const double PartyStep = 0.05;
    public const int PartyMax = 2;

    /// <summary>Where the field stops. These are the mod's drive curve - the *same numbers* as the
    /// captains gate's dampening.py - with the missing 0.6 floor copied across: the mod computed it,
    /// construction clamped it, and gameplay never applied it, so a draft said one thing and fit
    /// another. Here the fit applies it.</summary>
    public const double TopFloor = 0.6;
    public const double ThrustFloor = 0.7;

    /// <summary>Inertial dampening is what resists the loss, and it tops out at 60%: a ship is never
    /// turned into a clean sitting shot however well fitted, the counter-punch the shell leaves the
    /// target (the class rule's 25-30%).</summary>
    public const double ResistCap = 0.60;

    /// <summary>Three of its seven roles. What running it costs is not ammo - it has none, and
    /// a point does not either - but the speed the field brings with it: the burn headroom a field
    /// that brings its own drag would eat for free. Zero when the ship had none, and none when the
    /// ship had more - an eased burn swaps headroom for speed and never grows it.
    ///
    /// This is not a second curve for the matchup model to disagree with. It settled what
    /// <see cref="BaseTop"/>/<see cref="ClassesAbove"/> had begged for: the harness caught the two
    /// hits the fit lost under the assumption and gained them once the range bent, now that the
    /// measured swing is pinned as a band the lab beat in both directions, in both sectors.</summary>
    public const double BurnShare = 0;

    /// <summary>The model's assumed incumbent: none of the hulls it gates on fields its own
    /// drive, so it nudges the fast-rebind picture at what a fast fitted ship looks like - a cruiser,
    /// the probe and the rush_escape assassin (ID 0431: measured, so no opinion list). The captains
    /// rule's 0.70 was a guess at the incumbent and the fit floors were set at worst case; what the
    /// measurement wants is the incumbent that exists. A fast-rebind picture, not a new
    /// classification - the band is wide thanks to the proc, so at the fast corner only.
    /// Ignored where the ship in the seat fits a dampener of its own: what its chart names there is
    /// the job the band refused to pin, so the model meets that ship as fitted.</summary>
    public const double BaseTop = 0.70;

    /// <summary>Size classes up a ship may be and still land the field (the class rule's
    /// ruling): the size-conditional speed rule L.9.1, one class of margin - cruiser onto cruiser,
    /// field cruiser onto battleship, never battleship onto probe. Ungoverned, a capture point's
    /// dampener killed every escape off it, cloak or not: a brawl with the whole frontier watching.</summary>
    public const int ClassesAbove = 1;

    /// <summary>What the field is worth on this ship's hull, after the party. A fit with none is the
    /// hull as it flies - the best dampener fitted is the field, and a second one does not lay two.</summary>
    public static DampedDrive Effect(double strongestTop, double strongestThrust, int others, double resist)
    {
        // Negative counts are treated as zero, and every ship past the second adds nothing. With 0
        // others the share is 1, with 1 it is 0.95, and with 3 or more it is 0.9.
        double share = 1 - PartyStep * Math.Min(PartyMax, Math.Max(0, others));
        // The floor applies after the party share, so a field can never cut top speed below 0.6.
        // For example, 0.5 × 0.9 = 0.45 is raised to 0.6.
        double top = Math.Max(TopFloor, strongestTop * share);
        double thrust = Math.Max(ThrustFloor, strongestThrust * share);
        // Resist is clamped to 0..0.6, and r is the part of the loss that still lands. Resist 0.5
        // gives r = 0.5, and resist 0.9 is held at 0.6, giving r = 0.4.
        double r = 1 - Math.Clamp(resist, 0, ResistCap);
        // Only the loss (1 − factor) is scaled by r. With top 0.7 and r 0.5 this gives 1 − 0.3 ×
        // 0.5 = 0.85. Because top is at least 0.6 and r is at most 1, the top factor from here is
        // never below 0.6.
        return new DampedDrive(1 - (1 - top) * r, 1 - (1 - thrust) * r);
    }

    /// <summary>The hull as the flight model sees it under a shell.
    ///
    /// The losses are fractions of the *hull's own* top and thrust, so a ship already slow takes the
    /// cut on its speed while a fast one keeps most of its feel - the class rule's top+thrust
    /// proration, which is what the captains mod's "escape-pod dampening" printed (positions.py)
    /// while computing a flat speed loss instead. Drag is left alone: the slow ship's most
    /// punishing part is its loiter floor, and the proration already carries it through the thrust
    /// side of that ratio.</summary>
    public static HullStats Apply(HullStats stats, DampedDrive d)
    {
        // Pouring it in as Thrust alone keeps BurnCost dry, so a
        // dampened afterburner burns at dry price without touching a single matchup pin. But a cut
        // cost that exceeded the thrust cut would set both the ramp shape and the engine desire
        // negative on a hot ship - the burn self-flips with no pin moving. BurnSpeedShare already
        // carries the thrust cut here, so the model cannot see the error; the sim puts it on spot.
        double burn = Math.Clamp(BurnShare + (1 - BurnShare) * (d.TopSpeed - BaseTop) / (1 - BaseTop), 0, 1);
        // With BurnShare 0 and BaseTop 0.7, the burn share is (TopSpeed − 0.7) / 0.3, clamped to
        // 0..1. TopSpeed 0.85 gives 0.5, and 0.7 or below gives 0. Drag is scaled by
        // Thrust/TopSpeed, so Thrust/Drag changes by exactly TopSpeed, the same factor as
        // MaxSpeed. A drag of zero stays zero.
        return stats with
        {
            BurnSpeedShare = burn,
            MaxSpeed = stats.MaxSpeed * d.TopSpeed,
            Thrust = stats.Thrust * d.Thrust,
            Drag = stats.Drag > 0 ? stats.Drag * d.Thrust / d.TopSpeed : 0,
        };
    }

    /// <summary>What stops the field going up, as the command names it - null when it holds. The
    /// link refusals first, for the same reason weapons.py's came first and lead() asks the network
    /// before the ship: jamming nothing and the network reading don't apply are the shorter answer.
    ///
    /// The size rule measures the *hull* (DampenerStats.MaxSize), so a Vanilla
    /// dampener makes mass.heavy's sting land under the field as it does flying free - the field adds
    /// mid-fight reaction, it must not read as immunity to reaction. The rest is Tractor.Refusal's
    /// gates again: the field is held at a relative, and a reaction has to be *at* the ship - a third
    /// breaker's bubble held across the zone must not be enough to dampen the target in the middle
    /// of it, and a whole-ship point must not be mixed into the fit - where weapon, top or link are.</summary>
    public static string? Refusal(SectorWorld world, ShipId by, ShipId target)
    {
        // This runs before any lookup, so a self-target or a ship no longer in the world never
        // reaches GetFit or Get.
        if (by == target || !world.Contains(by) || !world.Contains(target)) return "gone";
        var fit = world.GetFit(by);
        // No dampener fitted is answered before the status checks, so an unfitted ship reads
        // "none" even while docked or disabled.
        if (fit.Dampeners.Count == 0) return "none";
        // Every state that drops the field on the source reads "down". This includes EMP and
        // cloak, which TractorPin does not count.
        if (world.GetDefenses(by).IsDestroyed || world.GetDefenses(by).IsDisabled(world.GetDefenseStats(by))
            || world.GetPilot(by).Docked || world.IsEmpAffected(by) || world.IsCloaked(by)) return "down";
        // A destroyed or docked target shares "gone" with a target that has left the world.
        if (world.GetDefenses(target).IsDestroyed || world.GetPilot(target).Docked) return "gone";

        var pb = world.Get(by).Position;
        var pt = world.Get(target).Position;
        // Either end inside protected space refuses the field, so neither side can shelter the
        // other.
        if (world.InProtectedZone(pb) || world.InProtectedZone(pt)) return "ring";

        // The class rule: nothing field-class is depended on landing on ships a class above
        // it: neither side gets the field - a capture already pays the zone tax.
        // A ceiling, as the sim has always measured hulls: run's skirmish is a *cruiser* dependent,
        // the battlecruiser ships slip under it, and the 10,000-warp matchups pin a pirate
        // the captains mod called a cruiser as a battleship. "Known body" stays the disposal rule's
        // proc table; here the measured hull is the spec, the one rule every systemic shell shares.
        if (Survey.Cloaking.SizeClass(world.GetFit(target).Hull) > Survey.Cloaking.SizeClass(fit.Hull) + ClassesAbove) return "size";

        // The gap is measured surface to surface: ships 1,000 apart with hit radii 50 and 80 are
        // 870 apart. It is compared against the longest reach from Best. The size check just above
        // lets a target one class larger pass and refuses anything larger than that.
        if ((pt - pb).Length - world.GetDefenseStats(by).HitRadius - world.GetDefenseStats(target).HitRadius
            > Best(fit).Range) return "reach";
        return null;
    }

    /// <summary>The dampener acting from this fit - null where there is none. The longest reach of
    /// them, ties to the snappier one: the captains mod's rule (ship.py `rs.module_top_speed`), so a
    /// rigged double field is the *bigger* bubble and the faster assassin, never neither.</summary>
    public static DampenerStats? Best(Fit fit)
    {
        // Modules with no dampener stats are skipped. An empty list returns null.
        DampenerStats? best = null;
        foreach (var m in fit.Dampeners)
            if (m.Module.Dampener is { } d && (best == null || d.Range > best.Range
                || (d.Range == best.Range && d.TopSpeed < best.TopSpeed))) best = d;
        return best;
    }
}
