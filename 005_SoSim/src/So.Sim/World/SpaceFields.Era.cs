/*
 * Builds the seeded field records for star-level rows, for phenomena the catalogue marks as later,
 * and for the whole-star depth phenomena. It also holds the placement helpers and the no-fly
 * steering. Each builder starts its own SplitMix stream from Salt, the system id, a per-group
 * constant and an FNV-1a hash of the id, so its draws do not depend on how many draws other
 * builders took. Positions still depend on the shared placed list, because Place and Clear keep a
 * new point away from fields already in it. NoFlyCircles turns fields and wells into padded
 * circles, and Skirt bends a velocity tangentially around them.
 */
using System.Collections.Generic;
using System.Linq;
using So.Sim.History;

namespace So.Sim.World;

public static partial class SpaceFields
{
    /// <summary>
    /// The black widow's point: a fixed direction off the star, just beyond its keep-out.
    /// </summary>
    internal static Vec2 WidowAt(StarSystem s)
    {
        // Uses the same constant and hash that Later uses for the black_widow id, so this stream
        // matches the one that builds the widow's belt.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, 0x4C415445UL ^ Stable("black_widow")));
        // Discards the first draw, which Later spends on the field seed, so the angle here is the
        // same second draw and both paths agree on the point.
        rng.Next();
        int a = rng.NextAngle();
        // The direction is a unit vector, so the distance from the star is keep-out plus 7000,
        // rounded; for example, a keep-out of 5000 puts the point 12000 out.
        return new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * System.Math.Round(s.StarKeepOut + 7000);
    }

    /// <summary>
    /// The fields of the star-level rows. Each row is seeded by its id and pin.
    /// </summary>
    private static SpaceField? Star(StarSystem s, StarLevelRow row, List<SpaceField> placed)
    {
        string id = row.Id;
        // Folding the pin into the mix gives two rows with the same id but different pins separate
        // streams and separate placements.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, 0x53544C56UL ^ Stable(id) ^ (ulong)row.Pin));
        // The low 32 bits of the first draw become the field's own seed; every later draw in a
        // case comes after it, so reordering draws inside a case moves that field.
        uint seed = (uint)(rng.Next() & 0xFFFF_FFFF);
        double sector = s.SectorRadius;
        switch (id)
        {
            case "spatial_seam":
            {
                int a = rng.NextAngle();
                // The angle is drawn before Place consumes its tries, so Place's draws come after
                // it.
                return new SpaceField(id, FieldKind.Seam, Place(s, placed, 4000, ref rng), 2000, seed)
                    { Length = 3000, Axis = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)), Edge = 1000 };
            }
            case "quark_star":
                // Centred on the star at 1.5 times the keep-out, so it is never passed through
                // Place.
                return new SpaceField(id, FieldKind.RadiationBelt, Vec2.Zero, System.Math.Round(s.StarKeepOut * 1.5), seed)
                    { HalfWidth = 500, Dps = 8, Edge = 800 };
            case "white_hole":
                return new SpaceField(id, FieldKind.WhiteHole, Place(s, placed, 6000, ref rng), 6000, seed)
                    { Length = 1200, Edge = 800 };
            case "cosmic_string":
            {
                int a = rng.NextAngle();
                return new SpaceField(id, FieldKind.Seam, Place(s, placed, 2500, ref rng), 1500, seed)
                    { Length = 2000, Axis = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)), Edge = 800 };
            }
            case "dyson_fragment":
            {
                // The Max keeps the upper bound at or above the lower one, since Math.Clamp
                // rejects an inverted range. With sector 40000 and keep-out 4000, the result is
                // 18000 inside [9000, 34000]. With sector 10000, both bounds are 9000, so the
                // result is 9000.
                double r = System.Math.Round(System.Math.Clamp(sector * 0.45, s.StarKeepOut + 5000,
                    System.Math.Max(s.StarKeepOut + 5000, sector - 6000)));
                return new SpaceField(id, FieldKind.Ribs, Vec2.Zero, r, seed)
                    { HalfWidth = 150, Length = 700, Count = 8 + (int)(rng.NextDouble() * 5d), Phase = rng.NextAngle(), Span = 9830, Dim = 0.5, Edge = 1200 };
            }
            case "ringworld_arc":
                return new SpaceField(id, FieldKind.Arc, Vec2.Zero, System.Math.Round(sector * 0.9), seed)
                    { HalfWidth = 900, Phase = rng.NextAngle(), Span = 7864, Edge = 1500 };
            case "ancient_gate_network":
                // The gate network's point comes from the historic-site helper with the row's hint
                // and pin, not from Place, so Clear is not applied here.
                return new SpaceField(id, FieldKind.GateNetwork, HistoricSites.OpenPoint(s, row.Hint, row.Pin), 1200, seed)
                    { HalfWidth = 150, Edge = 800 };
            default:
                // An unrecognised row id yields null, and the caller adds nothing for it.
                return null;
        }
    }

    private static SpaceField? Later(StarSystem s, string id, List<SpaceField> placed)
    {
        // Returns null both when the catalogue has no entry and when the entry is not flagged
        // Later.
        if (Phenomena.Find(id) is not { Later: true }) return null;
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, 0x4C415445UL ^ Stable(id)));
        uint seed = (uint)(rng.Next() & 0xFFFF_FFFF);
        double sector = s.SectorRadius;
        // Counts multiply this unit to form periods. For eclipsing_binary, the draw adds 0 to 19,
        // so Period runs from 30*1800 = 54000 to 49*1800 = 88200.
        long min = 1800L;
        // Host candidates sorted by radius descending, id ascending.
        var planets = s.Bodies.Where(b => b.Kind == BodyKind.Planet).OrderByDescending(b => b.Radius).ThenBy(b => b.Id).ToList();
        switch (id)
        {
            case "black_widow":
            {
                Vec2 at = WidowAt(s);
                return new SpaceField(id, FieldKind.RadiationBelt, at, 2200, seed)
                    { HalfWidth = 700, Dps = 6, Edge = 800 };
            }
            case "eclipsing_binary":
                return new SpaceField(id, FieldKind.Eclipse, Vec2.Zero, s.StarKeepOut + 6000,
                    seed)
                    { Period = (30L + (long)(rng.NextDouble() * 20d)) * min,
                      Warning = 2700, Active = 8100, Edge = 0 };
            case "static_chorus":
            {
                // A ringed planet is preferred, taking the largest ringed one; otherwise the
                // largest planet is used. With no planets, no field is made.
                var host = planets.FirstOrDefault(p => p.Rings) ?? planets.FirstOrDefault();
                if (host is null) return null;
                return new SpaceField(id, FieldKind.RadiationBelt, host.Position,
                    host.Radius * 2.3, seed)
                    { Body = host.Id, HalfWidth = System.Math.Max(500, host.Radius * 0.6), Edge = 600 };
            }
            case "flux_tube":
            {
                // Takes the largest planet that has at least one moon parented to it.
                var host = planets.FirstOrDefault(p => s.Bodies.Any(m => m.Kind == BodyKind.Moon && m.Parent == p.Id));
                if (host is null) return null;
                // When the host has several moons, the lowest moon id is used, so First cannot
                // fail after the host check.
                var moon = s.Bodies.Where(m => m.Kind == BodyKind.Moon && m.Parent == host.Id).OrderBy(m => m.Id).First();
                // The axis is the unit vector from host to moon, and Length is their distance. A
                // zero gap falls back to the x axis, which avoids dividing by zero.
                Vec2 d = moon.Position - host.Position; double len = d.Length;
                return new SpaceField(id, FieldKind.Tube, host.Position, 0, seed)
                    { Body = host.Id, Body2 = moon.Id, Axis = len > 1e-6 ? d * (1 / len) : new Vec2(1, 0), Length = len, HalfWidth = 260, Dps = 12, Edge = 500 };
            }
            case "polarity_line":
            {
                int a = rng.NextAngle();
                return new SpaceField(id, FieldKind.Seam, Place(s, placed, 1500, ref rng), 450, seed)
                    { Length = System.Math.Round(sector * 0.5), Axis = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)), Edge = 600 };
            }
            case "herbig_spears":
            {
                // This needs a dust_lanes field already in the list. Of builds the nebulae in its
                // first pass, before it calls Later, so a system with dust lanes always supplies
                // the host.
                var host = placed.FirstOrDefault(f => f.Phenomenon == "dust_lanes"); if (host is null) return null;
                int a = rng.NextAngle();
                return new SpaceField(id, FieldKind.Spear, host.Centre, System.Math.Round(host.Radius * 1.6), seed)
                    { Axis = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)), Length = 600, HalfWidth = 120, Spread = 0.04, Dps = 6, Edge = 600, Period = (6L + (long)(rng.NextDouble() * 4d)) * min, Warning = 900, Active = 1800 };
            }
            case "recurrent_nova":
                // The period is 6 to 9 times 60 units of min, and the warning window is 30 units
                // of min.
                return new SpaceField(id, FieldKind.Flare, Vec2.Zero, sector, seed)
                    { Length = StarBody.BaseRadius(s.Star), Speed = 450, HalfWidth = 2500, Dps = 7, Rate = 2.2, Edge = 0,
                      Period = (6L + (long)(rng.NextDouble() * 4d)) * 60L * min, Warning = 30L * min };
            case "wrong_dark":
                return new SpaceField(id, FieldKind.NullZone, Place(s, placed, 3500, ref rng), 3500, seed) { Edge = 700 };
            case "ash_bloom":
            {
                var variant = NebulaVariants.Of(s, id, null, true);
                // The nebula's shape bound serves both as the clearance passed to Place and as the
                // field radius.
                double b = variant.Shape.Bound;
                return new SpaceField(id, FieldKind.Nebula, Place(s, placed, b, ref rng), b, seed)
                    { Period = 6L * min, Dps = 1.2, Edge = 1000, Variant = variant };
            }
            case "slow_hour":
                return new SpaceField(id, FieldKind.TimePocket, Place(s, placed, 2200, ref rng), 2200, seed)
                    { Rate = 0.25, Edge = 500 };
            case "shifting_gate":
                // The clearance of 4900 is the 900 radius plus the 4000 Length, so the whole gate
                // span stays clear rather than just its core.
                return new SpaceField(id, FieldKind.Gate, Place(s, placed, 4900, ref rng), 900, seed)
                    {
                        Length = 4000,
                        Period = 180L * min,
                        Active = 40L * min, Warning = 5L * min, Edge = 600,
                    };
            case "dimensional_tear":
            {
                int a = rng.NextAngle();
                return new SpaceField(id, FieldKind.Seam, Place(s, placed, 5400, ref rng), 1800, seed)
                    { Length = 3600, Axis = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)), Edge = 1200 };
            }
            case "pulsating_variable":
                return new SpaceField(id, FieldKind.Pulse, Vec2.Zero, System.Math.Round(s.StarKeepOut), seed)
                    { Period = (6L + (long)(rng.NextDouble() * 6d)) * min, Edge = 0 };
            case "echo_field":
                return new SpaceField(id, FieldKind.Replay, Place(s, placed, 3200, ref rng), 3200, seed)
                    { Period = (60L + (long)(rng.NextDouble() * 60d)) * SimConstants.SimulationTickHz, Edge = 600 };
            case "singing_glass":
                return new SpaceField(id, FieldKind.Echo, Place(s, placed, 3000, ref rng), 3000, seed) { Edge = 700, Dps = 3d, Count = 5 };
            case "sentient_nebula":
            {
                var variant = NebulaVariants.Of(s, id, null, true);
                double b = variant.Shape.Bound;
                return new SpaceField(id, FieldKind.Nebula, Place(s, placed, b, ref rng), b, seed)
                    { Period = 7L * min, Edge = 1200, Variant = variant };
            }
            default:
                return null;
        }
    }

    // ---------------------------------------------------------- DEPTH --------

    private static SpaceField? Depth(StarSystem s, string id, List<SpaceField> placed)
    {
        // A different constant from Later and Star separates this group's streams, even for the
        // same id.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, 0x44455054UL ^ Stable(id)));
        uint seed = (uint)(rng.Next() & 0xFFFF_FFFF);
        double sector = s.SectorRadius;
        switch (id)
        {
            case "pulsar":
                // The draw adds 0 to 59 to 60, so Period is 60 to 119 times SimulationTickHz.
                // Phase is drawn after Period.
                return new SpaceField(id, FieldKind.Beam, Vec2.Zero, sector * 0.85, seed)
                    { Length = 300, HalfWidth = 40, Spread = 0.012,
                      Dps = 45, Edge = 0,
                      Period = (60L + (long)(rng.NextDouble() * 60d)) * SimConstants.SimulationTickHz, Phase = rng.NextAngle() };
            case "microquasar":
                return new SpaceField(id, FieldKind.Beam, Vec2.Zero, sector * 0.9, seed)
                    { Length = 1500, HalfWidth = 150, Spread = 0.03,
                      Dps = 70, Edge = 0,
                      Period = (15L + (long)(rng.NextDouble() * 10d)) * 60L * SimConstants.SimulationTickHz, Phase = rng.NextAngle() };
            case "magnetar":
                // Length spans the whole sector, while Radius is keep-out plus 2500.
                return new SpaceField(id, FieldKind.Magnetar, Vec2.Zero, s.StarKeepOut + 2500, seed)
                    { Length = sector, Dps = 6, Edge = 1500,
                      Period = (120L + (long)(rng.NextDouble() * 120d)) * 60L * SimConstants.SimulationTickHz, Warning = 18000, Active = 1200 };
            case "flare_star":
                // The burst rides a window; between bursts the field is quiet.
                return new SpaceField(id, FieldKind.Flare, Vec2.Zero, sector, seed)
                    { Length = StarBody.BaseRadius(s.Star), Speed = 350, HalfWidth = 1200, Dps = 2.5, Edge = 0,
                      Period = (25L + (long)(rng.NextDouble() * 20d)) * 60L * SimConstants.SimulationTickHz, Warning = 2700 };
            case "radiation_belt":
            {
                // The largest planet hosts the belt.
                var host = s.Bodies.Where(b => b.Kind == BodyKind.Planet).OrderByDescending(b => b.Radius).ThenBy(b => b.Id).FirstOrDefault();
                // A system with no planets gets no belt.
                if (host is null) return null;
                return new SpaceField(id, FieldKind.RadiationBelt, host.Position,
                    host.Radius * 2.1, seed)
                    { Body = host.Id, HalfWidth = System.Math.Max(400, host.Radius * 0.5), Dps = 2, Edge = 600 };
            }
            case "lens_ghost":
                return new SpaceField(id, FieldKind.Lens, Place(s, placed, 3500, ref rng), 3500, seed) { Edge = 500 };
            case "wolf_rayet":
                // Both the outer radius and Length are offsets from the star keep-out, so they
                // scale with the star.
                return new SpaceField(id, FieldKind.Pinwheel, Vec2.Zero, s.StarKeepOut + 9000, seed)
                    { Length = s.StarKeepOut + 1500, Dps = 1.5, Edge = 1200 };
            default:
                return null;
        }
    }

    // A stable FNV-1a hash of the id, so the same id mixes the same seed on every run
    // and in every system.
    private static ulong Stable(string id)
    {
        // These are the 64-bit FNV offset basis and prime. Each UTF-16 char is xored in whole, not
        // as bytes.
        ulong h = 0xCBF29CE484222325UL;
        foreach (char c in id) h = (h ^ c) * 0x100000001B3UL;
        return h;
    }

    /// <summary>
    /// A point in the plane with `radius` keeping clear of the star core, every body and
    /// every belt, and not on top of one already placed.
    ///
    /// 48 tries and then the last candidate stands: losing a field to a pathological seed
    /// would delete a phenomenon the system carries.
    /// </summary>
    internal static Vec2 Place(StarSystem s, List<SpaceField> placed, double radius, ref SplitMix rng)
    {
        // The inner bound clears the keep-out, the field's own radius and a 3000 margin. For
        // example, a keep-out of 4000 with radius 3000 gives 10000.
        double lo = s.StarKeepOut + radius + 3000;
        // The Max keeps the ring at least 500 wide when the sector is too small, so the radius
        // draw never inverts.
        double hi = System.Math.Max(lo + 500, s.SectorRadius - radius - 1000);
        Vec2 last = Vec2.Zero;
        for (int tries = 0; tries < 48; tries++)
        {
            int a = rng.NextAngle();
            double r = lo + (hi - lo) * rng.NextDouble();
            // Coordinates are rounded to whole units, which keeps placed centres repeatable.
            last = new Vec2(System.Math.Round(FixedAngle.Cos(a) * r), System.Math.Round(FixedAngle.Sin(a) * r));
            if (Clear(s, placed, last, radius)) return last;
        }
        // If all 48 tries fail, the last candidate is returned even though it overlaps something.
        return last;
    }

    // Open space for a point, placed against the system's existing fields with its own seed.
    public static Vec2 ClearPoint(StarSystem s, double radius, ulong seed)
    {
        // The caller's seed, mixed with Salt and the system id, gives a stream separate from the
        // generator's own.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, seed));
        // Placement is tested against a copy of the system's current fields, so Place never sees
        // later changes to them.
        return Place(s, s.Fields.ToList(), radius, ref rng);
    }

    internal static bool Clear(StarSystem s, List<SpaceField> placed, Vec2 p, double radius)
    {
        foreach (var b in s.Bodies)
            if ((b.Position - p).Length < b.Radius + radius + 1500) return false;
        foreach (var f in s.Belts)
            if ((f.Centre - p).Length < System.Math.Max(f.RadiusAlong, f.RadiusAcross) + radius + 1000) return false;
        foreach (var w in s.Wells)
            if ((w.Centre - p).Length < w.ProximityRadius + radius + 2000) return false;
        // With a far site, a star standing beyond the keep-out keeps its glare clear too.
        if (StrangeKinds.HasFarSite(StrangeKinds.Of(s)))
            foreach (var st in s.Stars)
                if (st.Centre.Length > s.StarKeepOut
                    && (st.Centre - p).Length < st.GlareRadius + radius + 500) return false;
        // Only fields already in placed are checked, so a field added later can still land near
        // this point unless its own placement checks this one.
        foreach (var f in placed)
        {
            // A full shroud's circles are its own gate; a point inside one may carry another field.
            if (f.Variant is { Shroud: ShroudForm.Full }) continue;
            // A beam, a tail or a storm is a thing a ship crosses, not a place to keep clear of.
            if (f.Kind is FieldKind.Beam or FieldKind.CometTail or FieldKind.IonStorm
                or FieldKind.Blastwall or FieldKind.Magnetar or FieldKind.Flare or FieldKind.RadiationBelt
                or FieldKind.Lens or FieldKind.Pinwheel or FieldKind.Eclipse or FieldKind.Tube or FieldKind.Spear
                or FieldKind.Gate or FieldKind.Ribs or FieldKind.Arc) continue;
            // Compares centre distance against both radii plus 1000, treating each remaining field
            // as a plain circle.
            if ((f.Centre - p).Length < f.Radius + radius + 1000) return false;
        }
        return true;
    }

    /// <summary>No-fly circles: (centre, radius) in the system's plane.</summary>
    public static IEnumerable<(Vec2 at, double r)> NoFlyCircles(IReadOnlyList<SpaceField> fields, IReadOnlyList<GravityWell> wells)
    {
        foreach (var f in fields)
            if (f.NoFly)
            {
                // A no-fly nebula with a variant contributes one circle per shape circle, each
                // offset to the field centre and padded by 300.
                if (f.Kind == FieldKind.Nebula && f.Variant is { } nv)
                {
                    // A shaped nebula's coverage is its own circles.
                    foreach (var (c, r) in nv.Shape.Circles)
                        yield return (f.Centre + c, r + 300);
                    continue;
                }
                else
                    yield return (f.Centre,
                        (f.Kind == FieldKind.Seam ? f.Length + f.Radius : f.Radius) + 300);
            }
        foreach (var w in wells)
            yield return (w.Centre, System.Math.Max(w.ProximityRadius, w.TidalRadius * 2) + 300);
    }

    /// <summary>
    /// Bends a wanted velocity so the path slides round a no-fly circle. Only the side
    /// the ship is already on is ever taken - the bias is tangent, never added, so a
    /// destination on the far side still wins.
    /// </summary>
    public static Vec2 Skirt(IReadOnlyList<SpaceField> fields, IReadOnlyList<GravityWell> wells, Vec2 p, Vec2 wanted)
    {
        // With nothing to avoid, the circle enumeration is skipped entirely.
        if (fields.Count == 0 && wells.Count == 0) return wanted;
        foreach (var (at, r) in NoFlyCircles(fields, wells))
        {
            Vec2 d = p - at; double dist = d.Length;
            // Circles whose edge is more than 4000 away do not affect the course.
            if (dist - r > 4000) continue;
            // Inside a circle the course points straight out, at no less than the speed floor.
            double wl = wanted.Length;
            // At the exact centre there is no outward direction, so it points along +y. The 80
            // floor keeps a stalled ship moving out.
            if (dist < r) return (dist < 1e-6 ? new Vec2(0, 1) : d * (1 / dist)) * System.Math.Max(wl, 80);
            if (wl < 1e-6) continue;
            // Here t is how far along wanted the closest approach to the centre lies, and c is the
            // offset from the centre at that point. For example, with d = (-5000, 0) and wanted =
            // (100, 0), t is 50 and c is (0, 0), so the path would hit the centre.
            double t = -(d.X * wanted.X + d.Y * wanted.Y) / (wl * wl);
            // A t of zero or less means the ship is moving away from the circle.
            if (t <= 0) continue;
            Vec2 c = d + wanted * t;
            if (c.Length >= r) continue;
            // The cross-product sign picks the tangent on the ship's current side. In the example
            // above the sign is 0, so the result is (0, -1) at speed 100.
            double side = d.X * wanted.Y - d.Y * wanted.X;
            // Only the direction changes, and the bent vector is what the remaining circles test,
            // so one circle's bend can be bent again by a later one.
            wanted = (side >= 0 ? new Vec2(-d.Y / dist, d.X / dist) : new Vec2(d.Y / dist, -d.X / dist)) * wl;
        }
        return wanted;
    }
}
