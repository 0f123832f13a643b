namespace So.Sim.Fitting;

using System;
using System.Collections.Generic;
using So.Sim.World;

/// <summary>
/// The frame's free special: what the registry wrote into the hull's <c>special</c> note.
/// Each special is a real behaviour, costing no slot and no cell.
///
/// A special is observable in play without a text and without a social act:
/// MirrorSails is a thrust number, SonarHull a reach circle, BalloonTank sealed containers.
///
/// <para>
/// Every rule lives here, next to the name it keeps, so a flag's meaning is not spread
/// over many callers.</para>
/// </summary>
public static class FrameSpecials
{
    /// <summary>Light sails paid bright and taxed dark.</summary>
    public const double SailBright = 1.50;
    public const double SailDark = 0.70;
    /// <summary>Sonar reach, named so the circle on screen is the circle that counts.</summary>
    public const double SonarReach = 3000d;
    /// <summary>
    /// Sibling choir: +5% per extra hull carrying the family's frame within reach, capped
    /// at +25%.
    /// </summary>
    public const double SiblingReach = 500d;
    /// <summary>
    /// For example, three extra hulls within reach give +15%.
    /// </summary>
    public const double SiblingStep = 0.05;
    /// <summary>
    /// Five extra hulls reach the cap (5 × 0.05 = 0.25), so a sixth adds nothing.
    /// </summary>
    public const double SiblingMax = 0.25;
    /// <summary>
    /// Balloon frame: two sealed containers.
    /// </summary>
    public const int SealedContainers = 2;
    /// <summary>
    /// The life of a sealed container: 54,000 ticks.
    /// </summary>
    public const long ContainerLifeTicks = 54000L;

    /// <summary>The specials, keyed by hull def id. A hull not listed here is <c>None</c>.</summary>
    static readonly Dictionary<string, FrameSpecial> ByHull = new(StringComparer.Ordinal)
    {
        ["core:hull/frm_sail_tender_kite"] = FrameSpecial.MirrorSails,
        ["core:hull/frm_sail_tender_bellows"] = FrameSpecial.SealedBarges,
        ["core:hull/frm_balloon_tanker"] = FrameSpecial.SealedBarges,
        ["core:hull/frm_tug_barge"] = FrameSpecial.SonarCloakSense,
        ["core:hull/frm_pressure_hull"] = FrameSpecial.SiblingShields,
        ["core:hull/frm_swarm_boat"] = FrameSpecial.RibSkimming,
        ["core:hull/frm_ring_hull"] = FrameSpecial.NoBlindArc,
        ["core:hull/ai_sw_fusee"] = FrameSpecial.NoBlindArc,
    };

    /// <summary>The special an installed hull pays. A variant not listed itself inherits its
    /// base's special.</summary>
    public static FrameSpecial Of(string hullId, string variantOf = "")
    {
        // A hull listed itself wins over its base, so a variant can override. An empty variantOf
        // skips the fallback and yields None. Ids match by ordinal comparison, so case matters.
        return ByHull.TryGetValue(hullId, out FrameSpecial f)
            ? f
            : variantOf.Length > 0 && ByHull.TryGetValue(variantOf, out FrameSpecial inherited)
                ? inherited
                : FrameSpecial.None;
    }

    /// <summary>
    /// Thrust multiplier for a hull's sails: mirror sails pay <see cref="SailDark"/> when ink
    /// is present, <see cref="SailBright"/> under a bright primary, and 1 otherwise. Hulls
    /// without mirror sails always get 1.
    /// </summary>
    public static double SailThrust(HullDef hull, bool brightPrimary, double ink)
    {
        // Ink is tested before brightness, so any ink above zero taxes the sails even under a
        // bright primary. Zero or negative ink falls through to the brightness test. The mask test
        // lets a hull carry other special bits alongside MirrorSails.
        return (hull.Special & FrameSpecial.MirrorSails) != 0
            ? (ink > 0d ? SailDark : brightPrimary ? SailBright : 1d)
            : 1d;
    }

    /// <summary>Bright enough to pay: the star classes up to and including F.</summary>
    public static bool Bright(StarClass star) => star <= StarClass.F;

    /// <summary>
    /// Rib-skim factory rate, u/tick: 12 at tier 0, +28% a tier.
    /// </summary>
    public static double RibSkimRate(int tier) => 12d * Math.Pow(1.28, tier);
}
