using System;
using System.Collections.Generic;
using So.Sim.World;

namespace So.Sim.Mining;

public sealed record AsteroidFieldSpec(
    ulong Seed,
    Vec2 Centre,
    double RadiusAlong,
    double RadiusAcross,
    int AngleDegrees,
    int Count,
    double MinTonnes,
    double MaxTonnes,
    double[] Mix,
    int RespawnSeconds = 300,
    BeltArc? Arc = null,
    bool Tailings = false)
{
    public const double TailingsRate = 1.25;

    public bool Hot { get; init; }
    public bool Lode { get; init; }
    public bool WorkedOut { get; init; }
    public bool Trojan { get; init; }

    /// <summary>The rock field at the edge of the home system.</summary>
    public static AsteroidFieldSpec EarthEdge { get; } = new(
        Seed: 0x504C42454C54ul,
        Centre: new Vec2(-1700, 5100),
        RadiusAlong: 800,
        RadiusAcross: 420,
        AngleDegrees: 35,
        Count: 80,
        MinTonnes: 20,
        MaxTonnes: 300,
        Mix: new double[] { 0.40, 0.45, 0.15 });

    /// <summary>A small all-ice field beside the rock field.</summary>
    public static AsteroidFieldSpec EarthEdgeIce { get; } = new(
        Seed: 0x494345445246ul,
        Centre: new Vec2(-2950, 4330),
        RadiusAlong: 360,
        RadiusAcross: 190,
        AngleDegrees: 35,
        Count: 18,
        MinTonnes: 10,
        MaxTonnes: 150,
        Mix: new double[] { 0, 0, 0, 1 });

    /// <summary>A belt arc near the home system with the same ore mix as the rock field.</summary>
    public static AsteroidFieldSpec EarthStream { get; } = new(
        Seed: 0x534F4C415243ul,
        Centre: new Vec2(-1700, 5100),
        RadiusAlong: 800,
        RadiusAcross: 420,
        AngleDegrees: 35,
        Count: 220,
        MinTonnes: 20,
        MaxTonnes: 300,
        Mix: new double[] { 0.40, 0.45, 0.15 },
        Arc: new BeltArc(new Vec2(-320, 3135), 2400, FixedAngle.FromDegrees(108), FixedAngle.FromDegrees(80), 420, ClearOfStar: 3900));

    /// <summary>The wide main belt around the star.</summary>
    public static AsteroidFieldSpec SolMainBelt { get; } = new(
        Seed: 0x534F4C4D4254ul,
        Centre: new Vec2(7000, 12120),
        RadiusAlong: 1200,
        RadiusAcross: 900,
        AngleDegrees: 150,
        Count: 700,
        MinTonnes: 20,
        MaxTonnes: 300,
        Mix: new double[] { 0.35, 0.40, 0.12, 0, 0, 0, 0, 0.13 },
        Arc: new BeltArc(Vec2.Zero, 14000, FixedAngle.FromDegrees(5), FixedAngle.FromDegrees(110), 900, ClearOfStar: 12000));

    public static IReadOnlyList<AsteroidFieldSpec> DevSector { get; } = new[]
    {
        AsteroidFieldSpec.EarthEdge, AsteroidFieldSpec.EarthStream, AsteroidFieldSpec.SolMainBelt,
        AsteroidFieldSpec.EarthEdgeIce,
    };

    /// <summary>A system's fields: for the home system the rock field, its belts and the ice field;
    /// elsewhere the fields of its belts.</summary>
    public static IReadOnlyList<AsteroidFieldSpec> SectorFields(StarSystem system) =>
        system.Id == 0 ? [EarthEdge, .. system.Belts, EarthEdgeIce]
                       : BeltOres.Fields(system);

    /// <summary>
    /// At 30 ticks a second, the default 300 s is 9000 ticks.
    /// </summary>
    public long RespawnTicks => RespawnSeconds * 30L;
}

/// <summary>An annulus arc: <paramref name="Centre"/> at its middle, the arc at <paramref name="Radius"/>,
/// starting at angle <paramref name="From"/> and running for <paramref name="Span"/>, <paramref name="HalfWidth"/>
/// to either side; <paramref name="ClearOfStar"/> keeps rock that far from the origin.</summary>
public sealed record BeltArc(Vec2 Centre, double Radius, int From, int Span,
    double HalfWidth, double ClearOfStar = 0)
{
    public Vec2 At(double u, double offset = 0)
    {
        int a = From + (int)Math.Round(Span * u);
        return Centre + new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * (Radius + offset);
    }
}

public static class AsteroidField
{
    public const double Gap = 8;   // the clearance between two rocks
    public const int PlacementTries = 40;

    /// <summary>The spec's asteroids, placed with the seeded rule: <paramref name="firstId"/> onward,
    /// clear of the asteroids in <paramref name="existing"/>.</summary>
    public static Asteroid[] Generate(AsteroidFieldSpec spec, uint firstId = 0x01000000,
        IReadOnlyList<Asteroid>? existing = null)
    {
        var rng = new SplitMix(spec.Seed);
        var all = new List<Asteroid>(existing ?? Array.Empty<Asteroid>());
        int start = all.Count;
        for (int i = 0; i < spec.Count; i++)
            if (TryPlace(spec, ref rng, firstId + (uint)(all.Count - start), all, null) is { } a)
                all.Add(a);
        return all.GetRange(start, all.Count - start).ToArray();
    }

    public static Asteroid[] GenerateAll(IEnumerable<AsteroidFieldSpec> specs, uint firstId = 0x01000000)
    {
        var all = new List<Asteroid>();
        foreach (var spec in specs)
            all.AddRange(Generate(spec, firstId + (uint)all.Count, all));
        return all.ToArray();
    }

    /// <summary>One asteroid if a clear spot turns up in the tries, else null.</summary>
    public static Asteroid? TryPlace(AsteroidFieldSpec spec, ref SplitMix rng,
        uint id, IReadOnlyList<Asteroid> others, Func<Asteroid, bool>? clear)
    {
        int ang = FixedAngle.FromDegrees(spec.AngleDegrees);
        double cos = FixedAngle.Cos(ang), sin = FixedAngle.Sin(ang);

        // a fixed draw order: mass, then ore, then the position tries.
        double u = rng.NextDouble();   // mass: squared, so most are small
        // Squaring the draw skews mass toward MinTonnes: with 20..300 and u = 0.5 the mass is 20 +
        // 280 × 0.25 = 90 t, rounded to 0.1 t.
        double mass = Math.Round(spec.MinTonnes + (spec.MaxTonnes - spec.MinTonnes) * u * u, 1);
        double radius = Asteroid.RadiusFor(mass);
        double total = 0;
        foreach (double m in spec.Mix) total += m;
        double bucket = rng.NextDouble() * total;
        // default to the last ore with weight
        int last = spec.Mix.Length - 1;
        while (last > 0 && spec.Mix[last] <= 0) last--;
        var ore = (OreType)(byte)last;
        for (int i = 0; i < spec.Mix.Length; i++)
        {
            // With Mix {0.40, 0.45, 0.15} and bucket 0.5: 0.5 is not below 0.40, so 0.10 is left,
            // which is below 0.45, giving ore 1.
            if (bucket < spec.Mix[i]) { ore = (OreType)(byte)i; break; }
            bucket -= spec.Mix[i];
        }

        for (int tries = 0; tries < PlacementTries; tries++)
        {
            Vec2 p;
            if (spec.Arc is { } arc)
            {
                // along the arc, thinned and narrowed toward its ends
                double t = rng.NextDouble();
                double keep = rng.NextDouble();
                // The sum of three draws, rescaled, lies in -1..1 and is peaked at 0, so rock
                // gathers at the arc's middle line.
                double u3 = ((rng.NextDouble() + rng.NextDouble() + rng.NextDouble()) - 1.5) / 1.5;
                double profile = FixedAngle.Sin((int)Math.Round(t * 32768d));
                // The chance of keeping a spot is 0.2 + 0.8 × profile, so where profile is 0 only
                // one draw in five survives. A rejected spot uses up a try.
                if (keep > 0.2 + 0.8 * profile) continue;
                // Width scales from 0.55 to 1.0 of HalfWidth with the profile.
                p = arc.At(t, u3 * arc.HalfWidth * (0.55 + 0.45 * profile));
                // The clearance is measured from the origin, not from the arc's Centre.
                if (p.LengthSquared < arc.ClearOfStar * arc.ClearOfStar) continue;
            }
            else
            {
                // uniform over a rotated ellipse
                double r = Math.Sqrt(rng.NextDouble());
                int a = (int)(rng.Next() & 0xFFFF);
                var q = new Vec2(FixedAngle.Cos(a) * r * spec.RadiusAlong,
                    FixedAngle.Sin(a) * r * spec.RadiusAcross);
                p = spec.Centre + new Vec2(q.X * cos - q.Y * sin, q.X * sin + q.Y * cos);
            }
            // Snapping comes before the spacing check, so the stored position is the one that was
            // checked.
            p = new Vec2(Asteroid.Snap(p.X), Asteroid.Snap(p.Y));
            // spacing is checked on the snapped positions
            bool spaced = true;
            for (int i = 0; i < others.Count && spaced; i++)
            {
                double gap = others[i].Radius + radius + Gap;
                if ((others[i].Position - p).LengthSquared < gap * gap) spaced = false;
            }
            if (!spaced) continue;

            var a2 = new Asteroid(id, p, radius, ore, mass, mass);
            if (clear is null || clear(a2)) return a2;
        }
        return null;
    }
}
