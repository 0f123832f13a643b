using System; using System.Collections.Generic; using System.Linq; using So.Sim; using So.Sim.World;
namespace So.Client;
// The RUINS ELDER recipes: the ring and ribs, the arm of every arc, the field gate ring, and the
// lamp/slabs/spar guaranteed in every seeded site. The same seed gives the same bones. A shell
// (ARC) grows through the origin, where the hero stands.
internal static class SiteRecipes
{
    // Everything in a recipe is a model in the catalog: the lamp, the two slabs and the spar, then the
    // per-family scatter.
    const string Lamp = "ruin_elder_shared_dead_lamp", SlabA = "ruin_elder_shared_slab_a",
                 SlabB = "ruin_elder_shared_slab_b", Spar = "ruin_elder_shared_spar";
    // The camp a megasite sets beside its hero.
    const string HeadCamp = "prop_elder_head_camp";
    public const string LatchDoor = "ruin_elder_latch_door";
    // A model's metres grow 1.5x in a field.
    private static float Drawn(float modelMetres) => modelMetres * 1.5f;

    /// <summary>Where a site's ruin pieces go, from its seed: the family's hero recipe plus the shared
    /// dressing. Null for a hero that has no recipe.</summary>
    public static List<Piece> Of(string hero, uint seed, bool megasite = false)
    {
        // XORing the seed with a per-recipe constant keeps this stream apart from GateRing's, even
        // when the two are given the same seed.
        var rng = new Rng(seed ^ 0xA3E1_D3E5u);
        var pieces = new List<Piece> { new(hero, Vec2.Zero, Dir(rng.Angle())) };
        // Each case draws from rng in a fixed order, and later placements depend on it. Reordering
        // or adding a draw moves every piece after it for all existing seeds.
        switch (hero)
        {
            case "ruin_elder_gate_yard_gantry":
                // rings is drawn once, giving 3-5 rings at 900, 1420, 1940 and so on, each with
                // 15-40% of places missing.
                for (int ring = 0, rings = 3 + rng.Int(3); ring < rings; ring++)
                    Ring(pieces, ref rng, 900 + 520 * ring, 0.15 + 0.25 * rng.Unit());
                pieces.Add(new("ruin_elder_gate_mast", Dir(rng.Angle()) * 2460, Dir(rng.Angle())));
                break;
            case "ruin_elder_shell_arc_seg_a":
                Arc(pieces, ref rng, 7000, 3, "ruin_elder_shell_arc_seg_a", "ruin_elder_shell_arc_seg_b");
                Scatter(pieces, ref rng, "ruin_elder_shell_arc_slab", 2 + rng.Int(3), 600, 2400);
                Scatter(pieces, ref rng, "ruin_elder_shell_panel", 10 + rng.Int(7), 500, 2800);
                Radial(pieces, ref rng, "ruin_elder_shell_rib_cut", 4 + rng.Int(3), 1800, 2600);
                Radial(pieces, ref rng, "scenery_shell_rib_plate", 2 + rng.Int(3), 1800, 2600);
                break;
            case "ruin_elder_breaker_bastion":
                Around(pieces, ref rng, "ruin_elder_breaker_shell_curve", 2 + rng.Int(5), 2600, true);
                Scatter(pieces, ref rng, "ruin_elder_breaker_dish", 1 + rng.Int(2), 1600, 2200);
                Radial(pieces, ref rng, "ruin_elder_breaker_spine", 4 + rng.Int(7), 1200, 3400);
                Scatter(pieces, ref rng, "ruin_elder_breaker_tomb_slab", 2 + rng.Int(3), 1400, 3000);
                break;
            case "ruin_elder_bell_tower":
                // The bell tower: 1-3 bell housings close in, 4-8 field rings hung along a wider
                // circle, and beacons strewn further out.
                Around(pieces, ref rng, "ruin_elder_bell_housing", 1 + rng.Int(3), 800, false);
                Around(pieces, ref rng, "ruin_elder_bell_field_ring", 4 + rng.Int(5), 1500, true);
                Scatter(pieces, ref rng, "ruin_elder_beacon", 3 + rng.Int(4), 1900, 2500);
                break;
            case "ruin_elder_setter_tooth_ring":
                // The setter: the tooth ring round the origin, the orrery arm at its centre, the hands
                // just past it, and the escapement further out.
                Teeth(pieces, ref rng, 12 + rng.Int(5));
                pieces.Add(new("ruin_elder_setter_orrery_arm", Vec2.Zero, Dir(rng.Angle())));
                Hands(pieces, ref rng, 1 + rng.Int(3));
                Scatter(pieces, ref rng, "ruin_elder_setter_escapement", 1 + rng.Int(2), 900, 1500);
                break;
            case "ruin_elder_sower_husk":
                // The sower: the canopy ribs hung round the husk, the roots out along the radius.
                Around(pieces, ref rng, "ruin_elder_sower_canopy_rib", 6 + rng.Int(5), 1300, true);
                Radial(pieces, ref rng, "ruin_elder_sower_root", 2 + rng.Int(3), 900, 1700);
                // 10-20 cases strewn between the near and far reach.
                Cases(pieces, ref rng, 10 + rng.Int(11), 400, 2200);
                break;
            case "ruin_elder_latch_cube":
                // The latch: the ring flush round the origin, the arms and keepers further out, and the
                // door one step off.
                Circle(pieces, ref rng, "ruin_elder_latch_ring", 8 + rng.Int(5), 300);
                Radial(pieces, ref rng, "ruin_elder_latch_arm", 4 + rng.Int(5), 420, 480);
                Around(pieces, ref rng, "ruin_elder_latch_keeper", 4 + rng.Int(5), 1300, false, true);
                pieces.Add(new(LatchDoor, Dir(rng.Angle()) * 520, Dir(rng.Angle())));
                break;
            case "ruin_elder_setter_orrery_arm":
                Teeth(pieces, ref rng, 12);
                Hands(pieces, ref rng, 1);
                Scatter(pieces, ref rng, "ruin_elder_setter_escapement", 1, 900, 1300);
                break;
            case LatchDoor:
            case "ruin_elder_latch_door_breached":
            case "ruin_elder_latch_door_warning":
                Circle(pieces, ref rng, "ruin_elder_latch_ring", 6 + rng.Int(5), 300);
                Radial(pieces, ref rng, "ruin_elder_latch_arm", 4, 420, 480);
                Around(pieces, ref rng, "ruin_elder_latch_keeper", 4 + rng.Int(3), 1100, false, true);
                break;
            case "ruin_elder_shell_arc_seg_b":
                // This gives 1 or 3; Arc forces odd in any case.
                Arc(pieces, ref rng, 5000, 1 + 2 * rng.Int(2), "ruin_elder_shell_arc_seg_b", "ruin_elder_shell_arc_seg_a");
                Scatter(pieces, ref rng, "ruin_elder_shell_arc_slab", 1 + rng.Int(2), 500, 1800);
                break;
            case "ruin_elder_shell_panel":
                Scatter(pieces, ref rng, "ruin_elder_shell_panel", 6 + rng.Int(7), 200, 1800);
                Radial(pieces, ref rng, "ruin_elder_shell_rib_cut", 2 + rng.Int(3), 900, 1800);
                break;
            case "ruin_elder_breaker_scar_rock":
                Scatter(pieces, ref rng, "ruin_elder_breaker_tomb_slab", 2 + rng.Int(2), 1300, 2200);
                break;
            case "ruin_elder_breaker_shell_curve":
                Around(pieces, ref rng, "ruin_elder_breaker_shell_curve", 1 + rng.Int(3), 1700, true);
                Scatter(pieces, ref rng, "ruin_elder_breaker_scar_rock", 3 + rng.Int(4), 1900, 3200);
                break;
            case "ruin_elder_sower_case_a":
                // A case and its root/rib: more cases close by, the roots along the radius, the ribs
                // strewn round.
                Cases(pieces, ref rng, 6 + rng.Int(7), 150, 900);
                Radial(pieces, ref rng, "ruin_elder_sower_root", 1 + rng.Int(2), 700, 1100);
                Scatter(pieces, ref rng, "ruin_elder_sower_canopy_rib", 1 + rng.Int(2), 900, 1300);
                break;
            // The grave ladder: the car set off the centre, the urn ring at the centre, and the cable
            // halfway out along the car's line - three pieces, without the shared dressing.
            case "site_grave_ladder_car":
                var carDir = Dir(rng.Angle());
                float carSize = Drawn(500f);
                // Replaces the hero at index 0 rather than adding one. The car ends 0.25-0.65 of
                // its 750 drawn metres off centre, i.e. 187.5 to 487.5.
                pieces[0] = new(hero, carDir * (carSize * (0.25f + 0.4f * (float)rng.Unit())), carDir);
                pieces.Add(new("site_grave_ladder_urn_ring", Vec2.Zero, Dir(rng.Angle())));
                pieces.Add(new("site_grave_ladder_cable", carDir * (carSize * 0.5f), carDir));
                // Returns before Shared and the megasite camp, so this recipe is always just three
                // pieces and ignores megasite.
                return pieces;
            default:
                return null;
        }
        Shared(pieces, ref rng);
        // The camp is drawn after Shared, so a megasite's dressing matches a plain site's with the
        // same seed.
        if (megasite)
            // A megasite's camp stands near its hero.
            pieces.Add(new(HeadCamp, Dir(rng.Angle()) * (450 + 250 * rng.Unit()), Dir(rng.Angle())));
        return pieces;
    }

    /// <summary>The gate ring round a field: a 16-place ring at the field's radius, the gate mast just
    /// outside it, and the shared dressing.</summary>
    public static List<Piece> GateRing(SpaceField f)
    {
        var rng = new Rng(f.Seed ^ 0x61E0_2A3Fu);
        var pieces = new List<Piece>();
        Ring(pieces, ref rng, f.Radius, 0.15 + 0.25 * rng.Unit(), places: 16);
        pieces.Add(new("ruin_elder_gate_mast", Dir(rng.Angle()) * (f.Radius + 120), Dir(rng.Angle())));
        Shared(pieces, ref rng);
        return pieces;
    }

    /// <summary>The ruin kit on the field's own ribs, dressed as cut ribs and unbroken plates in turn;
    /// each piece is stretched to the field's rib length.</summary>
    public static List<Piece> Ribs(SpaceField f)
    {
        var list = new List<Piece>();
        for (int r = 0; r < f.Count; r++)
        {
            var c = f.RibAt(r);
            // The rib's tangent round the centre (the model hangs along it).
            var radial = c.Length < 1 ? new Vec2(1, 0) : new Vec2(-c.Y, c.X) * (1 / c.Length);
            bool cut = r % 2 == 0;
            list.Add(new(cut ? "ruin_elder_shell_rib_cut" : "scenery_shell_rib_plate", c, radial,
                (float)(2 * f.Length / Drawn(933f))));
        }
        return list;
    }

    /// <summary>The field's arc: shell segments along the field's span at its radius, with an end cap at
    /// each end. Each is stretched to its own share of the span.</summary>
    public static List<Piece> ArcSegments(SpaceField f)
    {
        var list = new List<Piece>();
        // Angles are in 65536 units per turn. With Span 4096 this is 8192 / 65536 of a turn, π/4
        // rad, centred on Phase by the half / 2 in start.
        double half = 2 * f.Span / 65536.0 * 2 * Math.PI;
        double rim = half * f.Radius;
        // The segment count rides the span: `count + 2` pieces including the two end caps.
        int count = Math.Clamp((int)Math.Round(rim / Drawn(2000f)), 8, 27);
        float size = (float)(rim / (count + 2) / Drawn(2000f));
        double start = f.Phase / 65536.0 * 2 * Math.PI - half / 2;
        for (int i = 0; i < count + 2; i++)
        {
            // The + 0.5 puts each piece in the middle of its own slot, so the caps sit half a slot
            // inside the ends.
            double angle = start + (i + 0.5) / (count + 2) * half;
            var at = Dir(angle) * f.Radius;
            var model = i == 0 || i == count + 1 ? "ruin_elder_shell_arc_end"
                : i % 2 == 0 ? "ruin_elder_shell_arc_seg_a" : "ruin_elder_shell_arc_seg_b";
            list.Add(new(model, at, new(-Math.Sin(angle), Math.Cos(angle)), size));
        }
        return list;
    }

    public static IEnumerable<string> ModelsOf(List<Piece> recipe) => recipe.Select(x => x.Model).Distinct(StringComparer.Ordinal);

    // The lamp + two slabs + spar every site keeps.
    private static void Shared(List<Piece> p, ref Rng rng)
    {
        p.Add(new(Lamp, Dir(rng.Angle()) * (300 + 300 * rng.Unit()), Dir(rng.Angle())));
        Scatter(p, ref rng, SlabA, 2 + rng.Int(4), 400, 3000);
        Scatter(p, ref rng, SlabB, 2 + rng.Int(4), 400, 3000);
        Scatter(p, ref rng, Spar, 2 + rng.Int(5), 500, 3000);
    }

    // The gate's ring: sectors round a radius, some left missing, an end cap where a run meets a gap,
    // and a node every fourth place.
    private static void Ring(List<Piece> p, ref Rng rng, double radius, double missing, int places = 0)
    {
        // By default, one place per 526.5 drawn metres of circumference, never fewer than 8.
        // Radius 900 gives 5655 / 526.5, rounded to 11.
        int n = places > 0 ? places : Math.Max(8, (int)Math.Round(2 * Math.PI * radius / Drawn(351f)));
        double step = 2 * Math.PI * radius / n;
        double start = rng.Angle();
        var bridge = new bool[n];
        // A true entry means that place is left empty.
        for (int i = 0; i < n; i++) bridge[i] = rng.Unit() < missing;
        // With only place 0 restored, both its neighbours are gaps, so it is drawn as a single end
        // cap.
        if (bridge.All(g => g)) bridge[0] = false;   // a ring never goes fully void
        for (int i = 0; i < n; i++)
        {
            double angle = start + (i + 0.5) / n * 2 * Math.PI;
            var dir = new Vec2(-Math.Sin(angle), Math.Cos(angle));
            if (bridge[i]) continue;
            // The modulo wraps the neighbours, so place 0 and place n - 1 see each other.
            bool gapBefore = bridge[(i + n - 1) % n], gapAfter = bridge[(i + 1) % n];
            bool end = gapBefore || gapAfter;   // a stub running into a hole end-caps its own run
            var model = end ? "ruin_elder_gate_ring_end"
                : i % 2 == 0 ? "ruin_elder_gate_ring_seg_a" : "ruin_elder_gate_ring_seg_b";
            var facing = gapAfter && !gapBefore ? dir * -1d : dir;   // an end turns to face INTO its run
            // Segments are scaled by step / 526.5 and end caps by step / 427.5, so each fills its
            // whole place.
            p.Add(new(model, Dir(angle) * radius, facing, (float)(step / Drawn(end ? 285 : 351))));
            // The node sits on the boundary before place i, not at the place's middle, so it is
            // placed only when the place before is also present.
            if (i % 4 == 0 && !gapBefore)
                p.Add(new("ruin_elder_gate_ring_node", Dir(start + (double)i / n * 2 * Math.PI) * radius, dir));
        }
    }

    // An arc through the origin: count + 2 shell pieces with a round end cap at each end, the middle
    // place left to the hero, which turns along the arc.
    private static void Arc(List<Piece> p, ref Rng rng, double radius, int count, string even, string odd)
    {
        // Forcing count odd makes across = count + 2 odd too, so there is an exact middle place to
        // leave to the hero.
        count |= 1;
        var facing = Dir(rng.Angle());
        // The arc's centre sits radius behind the origin along facing, so the middle place (spar +
        // facing * radius) lands exactly on the origin.
        var spar = facing * -radius;
        // Each place covers one drawn segment length of arc: at radius 7000 that is 3000 / 7000,
        // about 0.43 rad.
        double sector = Drawn(2000f) / radius;
        int across = count + 2;
        for (int i = 0; i < across; i++)   // no station at its own middle
        {
            double angle = Math.Atan2(facing.Y, facing.X) + (i - (across - 1) / 2.0) * sector;
            var model = i == 0 || i == across - 1 ? "ruin_elder_shell_arc_end" : i % 2 == 0 ? even : odd;
            if (i != (across - 1) / 2)
                p.Add(new(model, spar + Dir(angle) * radius, new(-Math.Sin(angle), Math.Cos(angle))));
        }
        // Turns the hero at index 0 along the arc's tangent at the origin, replacing the random
        // facing it was built with.
        p[0] = p[0] with { Facing = new(-facing.Y, facing.X) };
    }

    // Teeth set tangent round a circle their lengths span.
    private static void Teeth(List<Piece> p, ref Rng rng, int count)
    {
        // The circle is 3% shorter than the teeth laid end to end, so neighbours overlap slightly.
        // 12 teeth give a radius of about 2223.
        double radius = count * Drawn(800f) * 0.97 / (2 * Math.PI);
        double start = rng.Angle();
        for (int i = 0; i < count; i++)
        {
            double angle = start + (i + 0.5) / count * 2 * Math.PI;
            p.Add(new("ruin_elder_setter_tooth_ring", Dir(angle) * radius, new(-Math.Sin(angle), Math.Cos(angle))));
        }
    }

    // Hands pointing outwards from the centre, each a little smaller than the last.
    private static void Hands(List<Piece> p, ref Rng rng, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var d = Dir(rng.Angle());
            // Each hand is set out half its 1950 drawn metres, so its inner end is at the centre.
            // Callers pass at most 3, so sizes are 1, 0.8, 0.6.
            p.Add(new("ruin_elder_setter_hand", d * (Drawn(1300f) * 0.5), d, 1f - 0.2f * i));
        }
    }

    // Cases of two kinds strewn between a near and a far reach.
    private static void Cases(List<Piece> p, ref Rng rng, int count, double near, double far)
    {
        for (int i = 0; i < count; i++)
            p.Add(new(rng.Unit() < 0.6 ? "ruin_elder_sower_case_a" : "ruin_elder_sower_case_b",
                Dir(rng.Angle()) * (near + (far - near) * rng.Unit()), Dir(rng.Angle())));
    }

    // Pieces set flush together round a full circle: `modelLong` is the model's length in metres, so
    // the circle's radius lets `count` of them close it.
    private static void Circle(List<Piece> p, ref Rng rng, string model, int count, float modelLong)
    {
        // Circumference equals count drawn lengths: 8 pieces of 300 give radius 3600 / 2π, about
        // 573.
        double radius = count * Drawn(modelLong) / (2 * Math.PI);
        double start = rng.Angle();
        for (int i = 0; i < count; i++)
        {
            double angle = start + (i + 0.5) / count * 2 * Math.PI;
            p.Add(new(model, Dir(angle) * radius, new(-Math.Sin(angle), Math.Cos(angle))));
        }
    }

    // Pieces strewn round a circle: `tangent` hangs them along it; otherwise they face out, or in.
    private static void Around(List<Piece> p, ref Rng rng, string model, int count, double radius, bool tangent, bool inward = false)
    {
        double start = rng.Angle();
        for (int i = 0; i < count; i++)
        {
            // The jitter is at most 0.3 of a slot, so pieces keep their order and never cross into
            // the next slot.
            double angle = start + (i + 0.3 * rng.Unit()) / count * 2 * Math.PI;
            // Distance varies ±8% around the radius.
            double at = radius * (0.92 + 0.16 * rng.Unit());
            var facing = tangent ? new Vec2(-Math.Sin(angle), Math.Cos(angle))
                : inward ? Dir(angle) * -1d : Dir(angle);
            p.Add(new(model, Dir(angle) * at, facing));
        }
    }

    // Pieces strewn between a near and a far reach, each facing along its own radius.
    private static void Radial(List<Piece> p, ref Rng rng, string model, int count, double near, double far)
    {
        for (int i = 0; i < count; i++)
        {
            var d = Dir(rng.Angle());
            p.Add(new(model, d * (near + (far - near) * rng.Unit()), d));
        }
    }

    // Pieces scattered between a near and a far reach, each facing a random way.
    private static void Scatter(List<Piece> p, ref Rng rng, string model, int count, double near, double far)
    {
        for (int i = 0; i < count; i++)
            p.Add(new(model, Dir(rng.Angle()) * (near + (far - near) * rng.Unit()), Dir(rng.Angle())));
    }

    /// <summary>
    /// Angle 0 points along +X and angles grow counter-clockwise.
    /// </summary>
    private static Vec2 Dir(double a) => new(Math.Cos(a), Math.Sin(a));

    /// <summary>
    /// Size 1 means the model's own drawn length. Being a record struct lets Arc rewrite Facing
    /// with `with`.
    /// </summary>
    public readonly record struct Piece(string Model, Vec2 At, Vec2 Facing, float Size = 1f);

    // The recipe's own generator.
    private struct Rng
    {
        /// <summary>
        /// Rng is a struct, so every helper takes it by ref; passed by value, the helper would
        /// advance only a copy and the caller would draw the same numbers again.
        /// </summary>
        private ulong _s;
        public Rng(ulong state) => _s = state;
        /// <summary>
        /// A SplitMix64 step. The same state always yields the same sequence.
        /// </summary>
        public ulong Next() { ulong z = _s += 0x9E3779B97F4A7C15UL; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
        /// <summary>
        /// Uses the top 53 bits for a double in [0, 1).
        /// </summary>
        public double Unit() => (Next() >> 11) * (1.0 / (1UL << 53));
        /// <summary>
        /// n must be positive. The modulo leaves a tiny bias towards low values.
        /// </summary>
        public int Int(int n) => (int)(Next() % (ulong)n);
        public double Angle() => Unit() * 2 * Math.PI;
    }
}
