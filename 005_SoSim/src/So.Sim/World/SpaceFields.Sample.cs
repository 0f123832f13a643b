using System.Collections.Generic;
using System.Linq;
using So.Sim.History;
using So.Sim.Mining;

namespace So.Sim.World;

/// <summary>
/// The space-field generator and the no-fly skirt.
///
/// A pure function of the system: every field a system carries is derived from its id
/// and its phenomena, and Sample is the one read of what those fields do at a point.
/// </summary>
public static partial class SpaceFields
{
    /// <summary>
    /// Changing this salt reshuffles every field's seed and placement in every system.
    /// </summary>
    private const ulong Salt = 0x53504143_45464C44UL;

    // ================================================================ the grid ==

    /// <summary>
    /// The sum of every bounded field at a point.
    /// </summary>
    public static FieldEffect Sample(IReadOnlyList<SpaceField> fields, Vec2 p, long tick,
        IReadOnlyList<Body>? bodies = null)
    {
        var f = FieldEffect.Calm;
        // A null list reads as calm space.
        if (fields is null) return f;
        foreach (var h in fields)
        {
            // Ion storms and comet tails skip the reach test and always apply. So does any field
            // with infinite reach. Squared lengths avoid a square root.
            if (h.Kind != FieldKind.IonStorm && h.Kind != FieldKind.CometTail && !double.IsPositiveInfinity(h.Reach)
                && (p - h.CentreAt(bodies)).LengthSquared > h.Reach * h.Reach) continue;
            h.Apply(ref f, p, tick, bodies);
        }
        return f;
    }

    /// <summary>
    /// The acceleration the forces and the drag make on a body at (p, v). Hull drag is the
    /// caller's - this returns what the space does.
    /// </summary>
    public static Vec2 Acceleration(IReadOnlyList<SpaceField>? fields, Vec2 p, Vec2 v, long tick, HazardResist? resist = null)
    {
        // With no fields, space adds no force.
        if (fields is null || fields.Count == 0) return Vec2.Zero;
        // No bodies are passed here, so each field's CentreAt sees null.
        var f = Sample(fields, p, tick);
        // No resist parameter means no per-hull read.
        return resist is { } r ? f.AccelFor(r) - v * f.DragFor(r) : f.Accel - v * f.Drag;
    }

    /// <summary>
    /// The world's fields. Ordering is RNG consumption order; append new cases at the END.
    /// ion_storm is built unconditionally.
    /// </summary>
    public static IReadOnlyList<SpaceField> Of(StarSystem s)
    {
        var placed = new List<SpaceField>();
        // Seeded by the system id; draws are consumed in phenomenon order.
        var rng = new SplitMix(SplitMix.Mix(Salt, s.Id, 0));
        double sector = s.SectorRadius;
        foreach (string ph in s.Phenomena)
        {
            // A seed is drawn for every phenomenon, even one that matches no case, so the draws of
            // later phenomena do not shift.
            uint seed = (uint)(rng.Next() & 0xFFFF_FFFF);
            switch (ph)
            {
                case "dark_nebula":
                case "glowing_nebula":
                case "dust_lanes":
                {
                    // A stored variant wins; otherwise the shape is derived.
                    var nv = s.NebulaOf(ph) ?? NebulaVariants.Of(s, ph, null, false);
                    // The placement search and the field both use the variant's own bound, so a
                    // stored variant keeps its size.
                    double bound = nv.Shape.Bound;
                    Vec2 c = Place(s, placed, bound, ref rng);
                    placed.Add(new SpaceField(ph, FieldKind.Nebula, c, bound, seed) { Edge = 1200, Variant = nv });
                    break;
                }
                case "comet_tail":
                {
                    // The Max keeps the upper limit at or above the lower one, which Math.Clamp
                    // requires. For example, sector 20 000 and keep-out 3000 give 0.55 × 20 000 =
                    // 11 000 within [9000, 11 000].
                    double along = System.Math.Clamp(sector * 0.55, s.StarKeepOut + 6000,
                        System.Math.Max(s.StarKeepOut + 6000, sector - 9000));
                    int a = rng.NextAngle();
                    // The cast truncates the hours before multiplying, so the period is a whole 6,
                    // 7, 8 or 9 hours.
                    long period = (long)(6d + rng.NextDouble() * 4d) * 3600L * SimConstants.SimulationTickHz;
                    placed.Add(new SpaceField(ph, FieldKind.CometTail, new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * along, 7000, seed)
                    {
                        Period = period, Edge = 900,
                    });
                    break;
                }
                // Centred at the origin with reach equal to the sector. The period is 45–74
                // minutes.
                case "ion_storm":
                    // SECTOR-WIDE.
                    placed.Add(new SpaceField(ph, FieldKind.IonStorm, Vec2.Zero, sector, seed)
                    {
                        Length = 2000, Speed = 40,
                        Period = (45L + (long)(rng.NextDouble() * 30d)) * 60L * SimConstants.SimulationTickHz,
                        Edge = 4000,
                    });
                    break;
                case "supernova_shock":
                {
                    // The expanding ring, pushing outward from its centre.
                    Vec2 c = Place(s, placed, 1000, ref rng);
                    // Reach is at least 8000. Speed makes the ring cover reach − 2000 in 1500
                    // ticks: reach 14 000 gives 8 per tick.
                    double reach = System.Math.Max(8000, sector * 0.7);
                    placed.Add(new SpaceField(ph, FieldKind.Blastwall, c, reach, seed)
                    {
                        Length = 900, Speed = (reach - 2000) / 1500,
                        Period = 72000, Edge = 2500,
                    });
                    break;
                }
                case "null_zone":
                    // Not the null nebula - that one is a cloud. This is a hole in open space.
                    placed.Add(new SpaceField(ph, FieldKind.NullZone, Place(s, placed, 3000, ref rng), 3000, seed) { Edge = 600 });
                    break;
                case "time_pocket":
                    // A bubble of slow time.
                    placed.Add(new SpaceField(ph, FieldKind.TimePocket, Place(s, placed, 2500, ref rng), 2500, seed) { Rate = 0.5, Edge = 500 });
                    break;
                case "gravity_eddy":
                    // The sign of the eddy comes from the seed.
                    placed.Add(new SpaceField(ph, FieldKind.Eddy, Place(s, placed, 4500, ref rng), 4500, seed) { Rate = (seed & 1) == 0 ? 1 : -1, Edge = 600 });
                    break;
                case "spatial_seam":
                {
                    int a = rng.NextAngle();
                    // The placement clearance is 4000 while the field's reach is 2000. The axis
                    // draw comes before Place.
                    placed.Add(new SpaceField(ph, FieldKind.Seam, Place(s, placed, 4000, ref rng), 2000, seed)
                    {
                        Length = 3000, Axis = new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)), Edge = 1000,
                    });
                    break;
                }
            }
        }
        // DEPTH markers - the star as a whole object.
        foreach (string ph in s.Phenomena)
        {
            // These passes draw nothing from rng. Each one sees every field the earlier passes
            // added.
            SpaceField? depth = Depth(s, ph, placed);
            if (depth is not null) placed.Add(depth);
        }
        // LATER markers - phenomena the catalogue flags as later.
        foreach (string ph in s.Phenomena)
        {
            SpaceField? later = Later(s, ph, placed);
            if (later is not null) placed.Add(later);
        }
        // The star-level rows, each with its own seed.
        foreach (StarLevelRow stRow in s.StarLevel)
        {
            SpaceField? starField = Star(s, stRow, placed);
            if (starField is not null) placed.Add(starField);
        }
        // A quiet choir scales every null zone by the share its hint carries.
        foreach (var row in s.StarLevel.Where(r => r.Id == "choir_quiet"))
            for (int i = 0; i < placed.Count; i++)
                if (placed[i].Phenomenon == "null_zone")
                    placed[i] = placed[i] with { Radius = placed[i].Radius * StarOverlay.QuietShare(row.Hint) };
        // Shrouds read the phenomena already placed above.
        Shrouds.Build(s, placed);
        // This runs last and sees every field above, including the shrouds.
        StrangeFields.Build(s, placed);
        return placed;
    }
}
