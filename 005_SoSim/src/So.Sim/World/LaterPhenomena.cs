using System.Text.Json;
using System.Text.Json.Serialization;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Sim.World;

/// <summary>The larger things in the sky, agreed by the simulation for everyone in a system.
///
/// <para>None of this simulates geometry. Each phenomenon is a centre, a radius and a heading,
/// derived from the event's key and the wall clock, so every ship in a sector agrees where it is
/// without anyone signalling it. <see cref="EffectAt"/> says what each does to a ship at a given
/// point.</para></summary>
public static class LaterPhenomena
{
  // -- tuning, in one place --------------------------------------------------------------------

  public const int ChorusWarn = 2, ChorusArcAt = 4, ChorusFull = 6;
  public const double ChorusArcRange = 450, ChorusArcDamage = 30;

  public const int SlowHourMinutes = 11, SlowHourMinSeconds = 10;

  // -- tuning, pinned --------------------------------------------------------------------------

  public const double GateMouth = 150;

  /// <summary>Where a transit lands, in jumps from the door that sent it: a band rather than a
  /// number.</summary>
  public const int GateMinJumps = 3, GateMaxJumps = 8;

  // -- tuning, per phenomenon ------------------------------------------------------------------

  /// <summary>A supernova: the flash, then the shell running out from the sun, then the glow.</summary>
  public const double SupernovaFlashSeconds = 60, SupernovaFlashDrain = 2;
  public const double SupernovaShellSpeed = 60, SupernovaShellThickness = 1800;
  public const double SupernovaBurn = 2.5, SupernovaDrain = 9;
  public const double SupernovaGlowRadius = 8000, SupernovaGlowBurn = 0.5;

  /// <summary>A kilonova: a shell of matter that closes to nothing over the event.</summary>
  public const int KilonovaPoolDays = 90;
  public const double KilonovaRadius = 9000, KilonovaBurn = 3, KilonovaEdge = 1500;

  /// <summary>A comet shower: one comet per period, a head and a widening tail behind it.</summary>
  public const double CometSpeed = 320, CometHead = 700, CometTail = 6000, CometTailWidth = 900;
  public const double CometHeadDrain = 6, CometTailDrain = 2;
  public const int CometEverySeconds = 900, CometWarnSeconds = 60;

  /// <summary>A runaway star: a bow shock around a star crossing the sector.</summary>
  public const double BowRadius = 5000, BowThickness = 1500, BowDrain = 4, BowBurn = 1;
  public const double BowCrossHours = 12;

  /// <summary>A cold wanderer: a body crossing the sector once.</summary>
  public const double ColdRadius = 8000, ColdDrain = 1;

  // -- the roll --------------------------------------------------------------------------------

  /// <summary>Where a transit sends you: one of the open-space systems at least
  /// <see cref="GateMinJumps"/> and at most <see cref="GateMaxJumps"/> hops from <paramref
  /// name="system"/>, chosen from the galaxy seed and the number of the <i>departure's</i> cycle.
  /// Every door in a system gets the same answer. <c>null</c> when no open-space system lies in
  /// the band.</summary>
  public static uint? GateDestination(Galaxy galaxy, uint system, long cycle)
  {
    // hops is indexed by system number. Only systems inside the jump band that are also open space
    // are candidates.
    int[] hops = galaxy.JumpHops(system);
    var apart = new List<uint>();
    for (uint s = 0; s < hops.Length; s++)
      if (hops[s] >= GateMinJumps && hops[s] <= GateMaxJumps && galaxy.IsOpenSpace(s))
        apart.Add(s);
    if (apart.Count == 0) return null;
    // The result depends only on the galaxy seed, the system and the cycle, so every door in the
    // system and every caller gets the same pick for a cycle. The unchecked cast lets negative
    // cycles hash too.
    ulong h = SplitMix.Mix(galaxy.Seed ^ 6001127069881680212UL, system, unchecked((ulong)cycle));
    return apart[(int)(h % (ulong)apart.Count)];
  }

  // -- a supernova -----------------------------------------------------------------------------

  /// <summary>Where a supernova is in its stages: 0 outside the event, 1 for the flash over the
  /// first <see cref="SupernovaFlashSeconds"/>, 2 while the shell runs from the sun past the rim of
  /// the sector, and 3 for the rest of the event. The progress is how far along the stage is; in
  /// stage 3 it is how far along the whole event is.</summary>
  public static (int Stage, double Progress) SupernovaStage(
    long start, long end, double unix, double sectorRadius
  )
  {
    // An empty or inverted event reads as outside, which also keeps stage 3 from dividing by zero.
    if (unix < start || unix >= end || end <= start) return (0, 0);
    double age = unix - start;
    if (age < SupernovaFlashSeconds)
      return (1, age / SupernovaFlashSeconds);
    // Stage 2 lasts until the shell's inner edge has passed the rim. With a sector radius of
    // 30000, that is (30000 + 1800) / 60 = 530 seconds.
    double shell = (sectorRadius + SupernovaShellThickness) / SupernovaShellSpeed;
    if (age - SupernovaFlashSeconds < shell)
      return (2, (age - SupernovaFlashSeconds) / shell);
    // Stage 3 progress is measured over the whole event, not over stage 3 alone.
    return (3, (unix - start) / (end - start));
  }

  // -- a kilonova: a blob that moves and then winks -------------------------------------------

  /// <summary>Where the kilonova's heart is, agreed for every ship by this function: derived from
  /// <paramref name="key"/>, it lands on a point in a wide ring out from the sun, no further out
  /// than 0.7 of the sector's radius.</summary>
  public static Vec2 KilonovaHeart(string key, double sectorRadius)
  {
    ulong h = StoryVerbs.Seed(key);
    // The angle is uniform. The distance is 12000 to 20000, capped at 0.7 of the radius, so a
    // 20000 sector caps it at 14000.
    return Dir(Unit(SplitMix.Mix(h, 19201, 0)) * (2 * Math.PI)) * Math.Min(sectorRadius * 0.7, 12000 + 8000 * Unit(SplitMix.Mix(h, 19202, 0)));
  }

  /// <summary>A hash as a number in [0, 1).</summary>
  private static double Unit(ulong h) => (h >> 11) * (1.0 / (1UL << 53));

  /// <summary>The unit vector at <paramref name="angle"/>.</summary>
  private static Vec2 Dir(double angle) => new Vec2(Math.Cos(angle), Math.Sin(angle));

  // -- a sky of big phenomena ------------------------------------------------------------------

  /// <summary>A kilonova's glowing shell: a sphere around <see cref="KilonovaHeart"/> that starts
  /// at <see cref="KilonovaRadius"/> and closes to nothing by the time it fades. Every ship agrees
  /// where it is because it is <i>derived</i>, from the key and the wall clock, rather than from
  /// anything anyone signalled.</summary>
  public static BigShape? Kilonova(
    string key, long start, long end, double unix, double sectorRadius
  )
  {
    if (unix < start || unix >= end || end <= start) return null;
    // Progress runs 0 to 1, so the shell's radius goes 9000, then 4500 halfway through, then
    // toward 0.
    double progress = (unix - start) / (end - start);
    Vec2 c = KilonovaHeart(key, sectorRadius);
    return new BigShape("kilonova", c, KilonovaRadius * (1 - progress), Vec2.Zero);
  }

  /// <summary>A comet shower: a sequence of comets crossing the sector on shared lines, each
  /// leaving its tail behind it. Returns the comet currently crossing (if any) and how much of the
  /// current window is left.</summary>
  public static (BigShape? Shape, double SecondsLeft) Comet(
    string key, long start, long end, double unix, double sectorRadius
  )
  {
    // There is no end <= start check here because nothing below divides by the event's length.
    if (unix < start || unix >= end) return (null, double.PositiveInfinity);
    ulong h = StoryVerbs.Seed(key);
    double age = unix - start;
    // Windows are CometTailWidth seconds long. n numbers the window, and within is the number of
    // seconds into it.
    long n = (long)(age / CometTailWidth);
    double within = age - n * CometTailWidth;
    // Time for one comet to cover two sector radii. At a radius of 30000 it is 187.5 seconds,
    // after which the window stays empty.
    double crossing = sectorRadius * 2 / CometSpeed;
    // Each window's comet gets its own line from the key and n, so consecutive comets cross
    // differently.
    ulong derived = SplitMix.Mix(h, (ulong)n, 49383);
    double a = Unit(derived) * (2 * Math.PI);
    Vec2 heading = Dir(a);
    // Off to one side of the sun by 4000 to 10000, and one sector radius back along the heading.
    Vec2 entry = new Vec2(-heading.Y, heading.X)
      * ((Unit(SplitMix.Mix(derived, 1, 0)) < 0.5 ? -1 : 1) * (4000 + CometTail * Unit(SplitMix.Mix(derived, 2, 0))))
      - heading * sectorRadius;
    // This counts down to the window's end whether or not a comet is showing.
    double left = CometTailWidth - within;
    if (within >= crossing) return (null, left);
    return (new BigShape("comet", entry + heading * (CometSpeed * within), CometHead, heading), left);
  }

  /// <summary>A runaway star: one pass across the sector on a line derived from the key, with a
  /// bow shock of <see cref="BowRadius"/> around it, crossing in the twelve hours around the middle
  /// of the event.</summary>
  public static BigShape? Runaway(
    string key, long start, long end, double unix, double sectorRadius
  )
  {
    if (unix < start || unix >= end) return null;
    ulong h = StoryVerbs.Seed(key);
    double mid = (start + end) / 2.0;
    // Six hours either side of the middle. If the event is shorter than that, only the part inside
    // start..end shows.
    double window = 3600 * 6;
    if (unix < mid - window || unix >= mid + window) return null;
    Vec2 heading = Dir(Unit(SplitMix.Mix(h, 11009, 0)) * (2 * Math.PI));
    // The line is shifted sideways by up to 0.3 of the sector radius either way.
    Vec2 offset = new Vec2(-heading.Y, heading.X) * ((Unit(SplitMix.Mix(h, 11010, 0)) - 0.5) * sectorRadius * 0.6);
    // The star starts and ends BowRadius + 1500 beyond the rim, so the whole bow shock enters and
    // leaves out of the sector.
    double span = sectorRadius + BowRadius + 1500;
    // This runs linearly from -span to +span along the heading over the twelve-hour window.
    Vec2 at = offset + heading * (-span + 2 * span * (unix - (mid - window)) / (2 * window));
    return new BigShape("runaway", at, BowRadius, heading);
  }

  /// <summary>A cold wanderer: a body of radius 8000 crossing the sector once, from one side to
  /// the other over the whole of the event.</summary>
  public static BigShape? Wanderer(
    string key, long start, long end, double unix, double sectorRadius
  )
  {
    if (unix < start || unix >= end || end <= start) return null;
    ulong h = StoryVerbs.Seed(key);
    Vec2 heading = Dir(Unit(SplitMix.Mix(h, 49181, 0)) * (2 * Math.PI));
    Vec2 offset = new Vec2(-heading.Y, heading.X)
      * ((Unit(SplitMix.Mix(h, 49182, 0)) - 0.5) * sectorRadius * 0.5);
    // Starting and ending one body radius beyond the rim means the body is wholly outside at both
    // ends.
    double span = sectorRadius + 8000;
    double frac = (unix - start) / (end - start);
    Vec2 at = offset + heading * (-span + 2 * span * frac);
    return new BigShape("wanderer", at, 8000, heading);
  }

  /// <summary>What is painted for a supernova: the flash in its first stage, the shell in its
  /// second, and nothing otherwise. Derived from the same clock the phenomena use, so every ship's
  /// sky agrees.</summary>
  public static BigShape? SupernovaShape(
    long start, long end, double unix, double sectorRadius
  )
  {
    (int stage, double progress) = SupernovaStage(start, end, unix, sectorRadius);
    switch (stage)
    {
      case 1:
        // The flash, shrinking from 18000 to 4000 over its minute.
        return new BigShape(
          "flash", Vec2.Zero, 4000 + 14000 * (1 - progress), Vec2.Zero);
      case 2:
        // The shell, running out from the sun.
        return new BigShape(
          "supernova", Vec2.Zero, SupernovaShellSpeed * ((unix - start) - SupernovaFlashSeconds), Vec2.Zero);
      default:
        return null;
    }
  }

  /// <summary>The shapes a phenomenon of this kind shows at this moment: none or one. Derived from
  /// the key and the wall clock, so every ship agrees.</summary>
  public static IReadOnlyList<BigShape> Shapes(
    string kind, string key, long start, long end, double unix, double sectorRadius
  )
  {
    BigShape? one = kind switch
    {
      "kilonova" => Kilonova(key, start, end, unix, sectorRadius),
      "comet_shower" => Comet(key, start, end, unix, sectorRadius).Shape,
      "runaway_star" => Runaway(key, start, end, unix, sectorRadius),
      "cold_wanderer" => Wanderer(key, start, end, unix, sectorRadius),
      "supernova" => SupernovaShape(start, end, unix, sectorRadius),
      _ => null
    };
    // A kind that is not listed gives no shapes, as does a phenomenon that is not showing.
    return one == null ? Array.Empty<BigShape>() : new[] { one.Value };
  }

  /// <summary>The event kinds that show large phenomena.</summary>
  public static readonly IReadOnlySet<string> BigEvents = new HashSet<string>(StringComparer.Ordinal)
  {
    "kilonova", "comet_shower", "runaway_star", "cold_wanderer", "supernova"
  };

  /// <summary>One body's place in the sky: where it is, how large, and which way it reads.</summary>
  public readonly record struct BigShape(string Kind, Vec2 At, double Radius, Vec2 Heading);

  /// <summary>The effect of being near a showing event, as burn per second and drain per second,
  /// with whether the ship is near enough to be warned of it.</summary>
  public readonly record struct BigEffect(double Burn, double Drain, bool Near)
  {
    public bool Any => Burn > 0 || Drain > 0;
  }

  /// <summary>Per second: burn and drain for a ship at <paramref name="p"/> while this event is
  /// showing, and whether it is near.</summary>
  public static BigEffect EffectAt(
    string kind, string key, long start, long end, double unix, double sectorRadius, Vec2 p
  )
  {
    switch (kind)
    {
      case "kilonova":
        var k = Kilonova(key, start, end, unix, sectorRadius);
        if (k == null) return default;
        var (_, ka, kh, _) = k.Value;
        Vec2 kd = p - ka;
        double kfar = kd.Length;
        double severity = kh / KilonovaRadius; // the state as lit, 1 fresh → 0 last minute
        // kh shrinks toward zero late in the event. Math.Max(1, kh) keeps the falloff division
        // finite. With s = 1 the burn is 3 at the heart and 1.5 at the rim; with s = 0 it is 0.9
        // at the heart.
        if (kfar < kh)
          // 3·(0.3+0.7·s) at the heart, halving towards the rim
          return new BigEffect(
            3.0 * (0.3 + 0.7 * severity) * (1 - 0.5 * kfar / Math.Max(1, kh)),
            0, true);
        // Outside the shell, a ship is near for KilonovaEdge beyond the rim.
        return new BigEffect(0, 0, kfar < kh + KilonovaEdge);
      case "comet_shower":
        var (cw, cleft) = Comet(key, start, end, unix, sectorRadius);
        // Between comets: near only in the last seconds before the next one.
        if (cw == null) return new BigEffect(0, 0, cleft <= CometWarnSeconds);
        var c = cw.Value;
        Vec2 d = p - c.At;
        if (d.Length < c.Radius) return new BigEffect(0, 6, true);
        double along = -(d.X * c.Heading.X + d.Y * c.Heading.Y); // how far back into the tail, +ve
        double cross = Math.Abs(d.X * c.Heading.Y - d.Y * c.Heading.X);
        // The tail widens from 0.4 to the full CometTailWidth along its length. At 3000 back the
        // half-open width is 900 × 0.7 = 630.
        if (along > 0 && along < CometTail && cross < CometTailWidth * (0.4 + 0.6 * along / CometTail))
          return new BigEffect(0, 2, true);
        return new BigEffect(0, 0, d.Length < c.Radius + 3000);
      case "runaway_star":
        var rs = Runaway(key, start, end, unix, sectorRadius);
        if (rs == null) return default;
        var (_, ra, rh, _) = rs.Value;
        Vec2 rd = p - ra;
        // The bow shock is a ring. This is the distance from the ring, so a ship at the star's
        // centre is 5000 off and is not hit.
        double off = Math.Abs(rd.Length - rh);
        if (off < BowThickness / 2) return new BigEffect(1, 4, true);
        return new BigEffect(0, 0, off < BowThickness / 2 + 2000);
      case "cold_wanderer":
        var cw2 = Wanderer(key, start, end, unix, sectorRadius);
        if (cw2 == null) return default;
        var (_, wa, wr, _) = cw2.Value;
        Vec2 wd = p - wa;
        double wfar = wd.Length;
        if (wfar < wr)
          return new BigEffect(0, ColdDrain, true);
        return new BigEffect(0, 0, wfar < wr + 2000);
      case "supernova":
        var (stage, progress) = SupernovaStage(start, end, unix, sectorRadius);
        // The supernova is centred on the origin, so p.Length is the distance from the sun.
        double far = p.Length;
        // The flash drains every ship in the sector regardless of where it is.
        if (stage == 1) return new BigEffect(0, SupernovaFlashDrain, true);
        if (stage == 2)
        {
          // How far the ship is from the middle of the shell.
          double shellOff = Math.Abs(far - SupernovaShellSpeed * ((unix - start) - SupernovaFlashSeconds));
          if (shellOff < SupernovaShellThickness / 2) return new BigEffect(SupernovaBurn, SupernovaDrain, true);
          return new BigEffect(0, 0, shellOff < SupernovaShellThickness / 2 + 3000);
        }
        if (stage == 3)
        {
          // The glow's burn fades with the whole event's progress, to half at the midpoint.
          if (far < SupernovaGlowRadius) return new BigEffect(SupernovaGlowBurn * (1 - progress), 0, true);
          return new BigEffect(0, 0, far < SupernovaGlowRadius + 1500);
        }
        return default;
      default: return default;
    }
  }
}
