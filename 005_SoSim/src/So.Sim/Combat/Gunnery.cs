using So.Sim.Balance;
using So.Sim.Fitting;

namespace So.Sim.Combat;

/// <summary>What the hull can put on a target: the ship's own name for a gun, so the 'Your
/// ships can hit the hostile from here' overview cell reads "7.5km", "90deg arc 25km" or
/// "12km burst 14km" rather than a true/false nobody can act on.
/// Per weapon we know its range and its full-damage DPS, which is enough for the two
/// questions that matter: which guns can reach at all, and which can be told.
///
/// The share is 80%. It was 90%, which read as something to maximise - "your main
/// guns decide" - but the choice was never surfaced and the mix is not tacticalable. We
/// stop saying things should be maximised, and pick a number that says it for us. The
/// rest the hull keeps, because a range-aware AI already works the inner guns when the
/// target is close and shared damage understates the laggards either way.
///
/// One place places the cut, so the hover, the tactical board and the chooser agree or
/// the new bar is wrong somewhere.</summary>
public readonly record struct Gunnery(
    double Reach,                                   // 0 = no guns
    double Shortest,                                // the least-ranged gun, for burst cycles
    double Main,                                    // the reach of the guns that carry 80%
    double BeamReach,                               // beams only: the "Beams N" figure
    double EmpReach,                                // the "EMP N" figure
    double AimCone,                                 // a fixed directional mount's half-arc, or 0
    bool HasFixed,                                  // the hint says 'to face the target'
    IReadOnlyList<(double Range, double Dps)> Table)    // per gun, for what a range can say
{
    /// <summary>What a matchup shell assumes lands; exposed for the tool's readout.</summary>
    public const double MainShare = 0.8;

    /// <summary>What you could hit the target for at this range: only the guns whose
    /// own range reaches it, counting every active gun in full. This is what lets the number
    /// fall as the target closes past the far rack and fall further past the near ones - the
    /// 80% cut below never looks past Main, so its DPS is flat all the way in.</summary>
    public double DpsAt(double range)
    {
        // A gun whose range equals the distance exactly still counts. A distance past every gun
        // gives 0.
        double d = 0;
        foreach ((double r, double dps) in Table)
            if (r >= range) d += dps;
        return d;
    }

    /// <summary>What the fit can put on a target: every mount's range and DPS. A fit that
    /// carries no guns at all gets zeroes, which is what "drops a point to maneuvering"
    /// should mean.</summary>
    public static Gunnery Of(Fit fit)
    {
        // MaxValue marks "no gun seen yet", and the return maps it back to 0 for a fit with no
        // guns.
        double reach = 0, shortest = double.MaxValue, beam = 0, emp = 0, aim = 0;
        bool fixedGun = false;
        var gunRanges = new List<(double, double)>();
        foreach (var m in fit.Lasers)
            if (m.Module.Beam is { } b)
            {
                reach = Math.Max(reach, b.Range);
                shortest = Math.Min(shortest, b.Range);
                beam = Math.Max(beam, b.Range);
                gunRanges.Add((b.Range, b.Dps));
            }
        foreach (var m in fit.Drivers)
            if (m.Module.Driver is { Kind: not ShotKind.Mine } d)
            {
                reach = Math.Max(reach, d.Range);
                shortest = Math.Min(shortest, d.Range);
                // Beams report their own Dps, while drivers take theirs from ArchetypeFit. Mines
                // are excluded by the pattern above, so they add no range and no damage.
                gunRanges.Add((d.Range, ArchetypeFit.Dps(m.Module)));
                // A turreted gun tracks for itself, so only a fixed one asks the pilot to turn
                // the ship; the widest such cone is the aim worth reporting.
                if (!d.Guided)
                {
                    fixedGun = true;
                    aim = Math.Max(aim, d.AimHalfArc);
                }
            }
        // EMP range is reported on its own and adds nothing to Table, Reach or Main.
        foreach (var m in fit.EmpProjectors)
            emp = Math.Max(emp, m.Module.Emp.Range);

        double total = gunRanges.Sum(g => g.Item2);
        // Guns are walked longest first until their damage reaches 80% of the total. With guns
        // (20km, 50), (10km, 30) and (5km, 20), the total is 100: 50 is short, and 80 reaches it,
        // so Main is 10km. The 1e-9 stops rounding from skipping past the gun that hits the share
        // exactly. With no guns the loop never runs and Main stays at Reach, 0.
        double longest = reach, cum = 0;
        foreach ((double r, double dps) in gunRanges.OrderByDescending(g => g.Item1))
        {
            cum += dps;
            longest = r;
            if (cum >= MainShare * total - 1e-9) break;
        }

        return new Gunnery(reach, shortest == double.MaxValue ? 0 : shortest, longest, beam, emp, aim, fixedGun, gunRanges);
    }
}
