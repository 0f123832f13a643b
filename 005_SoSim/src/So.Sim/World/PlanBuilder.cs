/*
 * Builds the geometry of a planned galaxy map on a square raster of cells J units wide, then
 * scatters star systems over it. Shape paints groups (nucleus and bar, four spiral arms, their
 * fringes, spurs, clusters and hollow pockets) into the shared per-cell arrays _groupAt, _zone and
 * _space. Set lets the first painter keep a cell, so the order of painting decides ownership.
 * Spurs, clusters and pockets are placed by reading what was painted before them. Placement then
 * turns each group's cells into nodes held in parallel per-node lists, and Run calls the later
 * stages in a fixed order. Every random choice is derived from one seed mixed with the attempt
 * number, so a given seed and attempt always give the same plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace So.Sim.World;

/// <summary>
/// Geometry for the planned map: where the disc is, where the stars are.
/// </summary>
internal sealed partial class PlanBuilder {
    /// <summary>
    /// Width of one raster cell in coordinate units; ToCell divides a coordinate by J to find its
    /// cell, and J / 2 offsets give a cell's centre.
    /// </summary>
    private const int J = 5000;
    /// <summary>
    /// Nominal system counts per group kind for a 100k-system galaxy; N scales each one to the
    /// requested count.
    /// </summary>
    private const int NucleusN = 400, BarN = 7_600, ArmN = 15_500, SpursN = 12_000, HollowsN = 8_000,
        FringeN = 6_000, ClustersN = 4_000;
    private const int ArmLength = 900;     // units along each arm
    /// <summary>
    /// Arm width in baseline cells; ArmSpine grows it linearly from the inner to the outer value
    /// over the arm length.
    /// </summary>
    private const int ArmWidthInner = 14, ArmWidthOuter = 23;
    /// <summary>
    /// Half-sizes in baseline cells; each is passed through L before use, so they scale with the
    /// square root of the system count.
    /// </summary>
    private const int BarHalfLength = 66, BarHalfWidth = 18, BulgeRadius = 36, NucleusRadius = 8;
    private const int FringeLength = 170;
    /// <summary>
    /// Margin in cells that Crowded adds around a spur's head when it looks for other groups.
    /// </summary>
    private const int MinVoidGap = 10;
    /// <summary>
    /// RingB is the upper clamp for arm spacing in Lumps, and RingC is the largest cluster weight
    /// drawn in Clusters.
    /// </summary>
    private const int RingB = 200, RingC = 250;

    private const int UndertowTarget = 640;

    private const int CandidatesPerArm = 80;

    private const int TriesPerTurn = 400;

    private const int PlainShare = 24, MiddleAim = 120;

    /// <summary>
    /// Attempt-specific seed that H mixes with a purpose number, so each kind of random choice gets
    /// its own stream; _galaxySeed keeps the raw seed.
    /// </summary>
    private readonly ulong _seed;
    private readonly ulong _galaxySeed;
    private readonly int _asked;
    private readonly int _attempt;
    private readonly CoreStamp _sol;
    private readonly Action<string> _log;

    // Scale from the 100k baseline to this run's set: √(N/1e5), in Q16.
    private readonly long _scaleQ16;

    // Grid rows and columns covering the disc.
    private int _half, _w;

    /// <summary>
    /// Per-cell zone byte and owning group id, both indexed by CellOf; a group id of 0 marks a cell
    /// that nothing has painted.
    /// </summary>
    private byte[] _zone = [];
    private ushort[] _groupAt = Array.Empty<ushort>();

    /// <summary>
    /// Per-cell spacing value: filled with 32 in Shape, lowered along arm crests by ArmDisc, then
    /// rescaled for arm, bar and nucleus cells by Lumps.
    /// </summary>
    private byte[] _space = Array.Empty<byte>();
    /// <summary>
    /// Per-node lists indexed by the node id that AddNode returns; AddNode appends to each of them
    /// together, so they stay the same length.
    /// </summary>
    private readonly List<int> _x = [], _y = [], _group = [], _spine = [];
    private readonly List<PlanZone> _nodeZone = [];
    private readonly List<sbyte> _arm = [];
    private readonly List<List<int>> _adj = [];
    private readonly List<bool> _dead = [];
    /// <summary>
    /// _head gets one entry per cell and is reset to -1 when Placement starts.
    /// </summary>
    private int[] _head = Array.Empty<int>(), _next = Array.Empty<int>();
    /// <summary>
    /// Index 0 holds an empty Group, so a group id of 0 can stand for no group; this is why Run
    /// logs Count - 1.
    /// </summary>
    private readonly List<Group> _groups = [new Group()];
    /// <summary>
    /// One spine per arm, with one sample every J units along the arm and the fringe past its end.
    /// </summary>
    private readonly (int X, int Y, int Width, uint Theta)[][] _spines = new (int, int, int, uint)[4][];
    private readonly int[] _armGroup = new int[4], _fringeGroup = new int[4];

    private int _barGroup;
    private uint _barAngle;
    /// <summary>
    /// Sine and cosine pair picked once in Shape; each spine step uses them to split its advance
    /// between radius and angle.
    /// </summary>
    private int _pitchSin, _pitchCos;

    private int[] _coreFirst = Array.Empty<int>();

    private readonly string[] _originNames = ["sol", "ai", "organic"];

    private readonly List<PlanRegion> _regions = [];
    private int[] _regionOf = Array.Empty<int>();
    private readonly List<PlanBridge> _bridges = [];
    private readonly List<(int X, int Y, int Half)> _origins = [];

    public PlanBuilder(ulong seed, int systems, int attempt, CoreStamp sol, Action<string> log) {
        _galaxySeed = seed;
        // The attempt number is mixed in, so a retried attempt draws a different layout from the
        // same galaxy seed.
        _seed = PlanMath.Mix(seed, 0x50_4C_41_4E, (ulong)attempt);
        _asked = systems; _attempt = attempt; _sol = sol; _log = log;
        // Shifting by 32 before the integer square root gives sqrt(systems / 1e5) in Q16. For
        // example, 25,000 systems gives 2^30, whose root is 32768, or 0.5. L then maps 420
        // baseline cells to (420 * 32768 + 32768) >> 16 = 210.
        _scaleQ16 = PlanMath.Isqrt(((long)systems << 32) / 100_000);
    }

    /// <summary>A 100k-baseline distance in cells, scaled to this run's system count.</summary>
    private int L(int jumps) => Math.Max(1, (int)((jumps * _scaleQ16 + 32768) >> 16));

    /// <summary>A nominal 100k count, scaled to this run's system count.</summary>
    private int N(int per100k) => Math.Max(1, (int)((long)per100k * _asked / 100_000));

    /// <summary>Per-purpose seed derivation.</summary>
    private ulong H(ulong purpose, ulong a = 0, ulong b = 0) => PlanMath.Mix(_seed, purpose, a, b);

    /// <summary>
    /// Generate the plan. Null means this attempt could not place its origins.
    /// </summary>
    public GalaxyPlan? Run() {
        var clock = Stopwatch.StartNew();
        // Each progress line carries the milliseconds since Run began; a null log makes Step do
        // nothing.
        void Step(string s) => _log?.Invoke($"  [{clock.ElapsedMilliseconds,6} ms] {s}");
        // The stages must run in this order, because each one reads the raster, groups or nodes
        // built by the ones before it.
        Shape();

        Step($"shape: {_groups.Count - 1} groups");
        Placement();
        Step($"placement: {_x.Count} systems");
        Lanes();

        Step($"lanes: {_adj.Sum(a => a.Count) / 2}");
        JoinZones();
        Step($"zones joined");
        RegionsAndThemes();

        Step($"regions: {_regions.Count}");
        // When origins cannot be placed, the attempt ends here with null and none of the later
        // stages run.
        if (!PlaceOrigins()) return null;

        Step($"origins placed");
        Bridges();

        Step($"bridges: {_bridges.Count}");
        StampCores();

        Step($"cores stamped");
        NearParity();
        Step($"near parity");
        var plan = Finish();
        Step($"finished: {plan.Count} systems, {plan.LaneCount} lanes");
        return plan;
    }

    /// <summary>
    /// Row-major index with the origin moved by _half, so cell (-_half, -_half) maps to 0 and the
    /// last index is _w * _w - 1.
    /// </summary>
    private int CellOf(int cx, int cy) => (cy + _half) * _w + (cx + _half);

    /// <summary>
    /// Half-open on both axes: valid cells run from -_half to _half - 1.
    /// </summary>
    private bool InRaster(int cx, int cy) => cx >= -_half && cx < _half && cy >= -_half && cy < _half;

    /// <summary>
    /// Cell index of a coordinate, rounding toward negative infinity.
    /// </summary>
    private static int ToCell(long v) => (int)(v >= 0 ? v / J : -((-v + J - 1) / J));

    /// <summary>
    /// Returns the new group's index, which is also the id that Set writes into _groupAt.
    /// </summary>
    private int NewGroup(PlanZone zone, sbyte arm, int parent, int target, int meanQ10, int joins = 1) {
        _groups.Add(new Group { Zone = zone, Arm = arm, Parent = parent, Target = target, MeanQ10 = meanQ10, Joins = joins });
        return _groups.Count - 1;
    }

    /// <summary>
    /// Cells off the raster are ignored, and a cell that is already owned is never repainted, so
    /// each cell enters exactly one group's Cells list.
    /// </summary>
    private void Set(int cx, int cy, PlanZone zone, int group) {
        if (!InRaster(cx, cy)) return;
        int c = CellOf(cx, cy);
        if (_groupAt[c] != 0) return;
        _groupAt[c] = (ushort)group; _zone[c] = (byte)zone;
        _groups[group].Cells.Add(c);
    }

    /// <summary>
    /// Paints every cell whose centre lies within radius of (x, y), scanning a square of radius / J
    /// + 1 cells around the centre cell.
    /// </summary>
    private void Disc(long x, long y, long radius, PlanZone zone, int group) {
        int cx = ToCell(x), cy = ToCell(y);
        int r = (int)(radius / J) + 1;
        long r2 = radius * radius;
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++) {
                // Offset from the disc centre to the cell centre, the cell corner plus J / 2.
                long ex = (cx + dx) * (long)J + J / 2 - x, ey = (cy + dy) * (long)J + J / 2 - y;
                if (ex * ex + ey * ey <= r2) Set(cx + dx, cy + dy, zone, group);
            }
    }

    private void Shape() {
        // Eight spare cells beyond the scaled disc size; at 100k systems this gives _half 428 and
        // an 856 by 856 raster.
        _half = L(420) + 8;
        _w = 2 * _half;
        _zone = new byte[_w * _w];
        _groupAt = new ushort[_w * _w];
        _space = new byte[_w * _w];
        // Default spacing for every cell; only arm, bar and nucleus cells are changed later.
        Array.Fill(_space, (byte)32);

        (int Sin, int Cos)[] pitches = [(13626, 64104), (14742, 63856), (15855, 63589), (16962, 63303), (18064, 62997)];
        // One of the five sine and cosine pairs is chosen by the seed and fixes how tightly all
        // four arms wind.
        var pitch = pitches[PlanMath.Range(H(1), 0, 4)];
        _pitchSin = pitch.Sin; _pitchCos = pitch.Cos;
        _barAngle = (uint)(H(2) >> 32);
        // The nucleus is painted into the bar group, so this target covers both counts.
        _barGroup = NewGroup(PlanZone.Bar, -1, 0, N(BarN) + N(NucleusN), 45);

        long nucleus = L(NucleusRadius) * (long)J, bulge = L(BulgeRadius) * (long)J;
        // Painting the nucleus first means the bar and bulge leave its cells alone, so they keep
        // the Nucleus zone that PlaceGroup later reads per cell.
        Disc(0, 0, nucleus, PlanZone.Nucleus, _barGroup);

        // The bar is a superellipse along the bar angle.
        long barLength = L(BarHalfLength) * (long)J, barWidth = L(BarHalfWidth) * (long)J;
        int cos = PlanMath.Cos(_barAngle), sin = PlanMath.Sin(_barAngle);
        int reach = (int)(barLength / J) + 2;
        for (int cy = -reach; cy <= reach; cy++)
            for (int cx = -reach; cx <= reach; cx++) {
                long px = cx * (long)J + J / 2, py = cy * (long)J + J / 2;
                // Rotates the cell centre into the bar's frame; the shift by 30 undoes the
                // fixed-point scale of PlanMath.Cos and Sin.
                long along = (px * cos + py * sin) >> 30, across = (-px * sin + py * cos) >> 30;
                // Distances along and across the bar, as Q16 fractions of its half length and half
                // width.
                long u = (Math.Abs(along) << 16) / barLength, v = (Math.Abs(across) << 16) / barWidth;
                long u2 = (u * u) >> 16, v2 = (v * v) >> 16;
                // Keeps cells where u^4 + v^4 <= 1 in Q16, a box with rounded corners. A point on
                // the long axis at exactly the half length gives u = 65536 and lies on the edge.
                if (((u2 * u2) >> 16) + ((v2 * v2) >> 16) <= 65536) Set(cx, cy, PlanZone.Bar, _barGroup);
            }
        // The bulge only fills cells around the centre that the nucleus and bar left empty.
        Disc(0, 0, bulge, PlanZone.Bar, _barGroup);

        // Arms leave the bar ends; the odd ones are wound back in to start at the bulge.
        var starts = new (int Group, long R0, uint Theta0)[4];
        for (int k = 0; k < 4; k++) {
            // Adding k quarters of the 32-bit angle range spaces the four arm starts evenly around
            // the bar angle.
            uint theta = _barAngle + (uint)k * 0x4000_0000u;
            // Arms start two scaled cells inside the bar end, so the first spine discs overlap the
            // bar.
            long r = (L(BarHalfLength) - L(2)) * (long)J;
            // Odd arms run the ArmSpine step backwards, shrinking r and angle together, until r
            // reaches just inside the bulge, so they start at the bulge on the same spiral.
            if (k % 2 == 1) {
                long stop = (L(BulgeRadius) - L(2)) * (long)J;
                while (r > stop) {
                    theta -= (uint)(((J * (long)_pitchCos) >> 16) * 683565276L / r);
                    r -= (J * (long)_pitchSin) >> 16;
                }
            }
            // Each arm is a child of the bar group, with the full ArmN target and a Joins count of
            // 6.
            _armGroup[k] = NewGroup(PlanZone.Arm, (sbyte)k, _barGroup, N(ArmN), 33, 6);
            starts[k] = (_armGroup[k], r, theta);
        }

        int fringe = L(FringeLength);
        for (int k = 0; k < 4; k++)
            _spines[k] = ArmSpine(k, starts[k].R0, starts[k].Theta0, L(ArmLength) + fringe);
        for (int k = 0; k < 4; k++)
            for (int i = 0, n = L(ArmLength); i < n; i++) {
                var s = _spines[k][i];
                ArmDisc(k, s.X, s.Y, s.Width / 2);
            }
        // Lumps runs before the fringe, spurs, clusters and pockets exist, so their cells keep the
        // default spacing of 32.
        Lumps();

        // Past the arm ends the spine widens and breaks up into a noisy fringe.
        for (int k = 0; k < 4; k++) {
            // The FringeN budget is split evenly over the four arms.
            _fringeGroup[k] = NewGroup(PlanZone.Fringe, (sbyte)k, _armGroup[k], N(FringeN) / 4, PlainShare);
            int start = L(ArmLength);
            var spine = _spines[k];
            for (int i = start; i < spine.Length; i++) {
                var s = spine[i];
                // Progress through the fringe in Q16, from 0 at the arm end towards 65536 at the
                // spine's tip.
                int t = (i - start) * 65536 / Math.Max(1, spine.Length - start);
                // The disc radius grows from half the spine width to nearly its full width at the
                // tip.
                long radius = ((s.Width / 2) * (65536L + t)) >> 16;
                int cx = ToCell(s.X), cy = ToCell(s.Y);
                int r = (int)(radius / J) + 1;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++) {
                        long ex = (cx + dx) * (long)J + J / 2 - s.X, ey = (cy + dy) * (long)J + J / 2 - s.Y;
                        if (ex * ex + ey * ey > radius * radius) continue;
                        long px = (cx + dx) * (long)J, py = (cy + dy) * (long)J;
                        int broad = PlanMath.Noise2(H(30, (ulong)k), px, py, 45000);
                        int fine = PlanMath.Noise2(H(31, (ulong)k), px, py, 20000);
                        // The noise threshold rises with t, so fewer cells pass and the fringe
                        // breaks up more the further out it goes.
                        if ((broad + fine) / 2 > 26000 + t / 6) Set(cx + dx, cy + dy, PlanZone.Fringe, _fringeGroup[k]);
                    }
            }
        }

        // Spurs test for crowding against the arms; Clusters and Pockets build their distance
        // fields from everything painted so far, including the spurs.
        Spurs();
        Clusters();
        Pockets();
    }

    /// <summary>
    /// Paints one arm disc with a noise-shaped edge. The scan square is widened by a quarter of the
    /// radius to leave room for that noisy edge.
    /// </summary>
    private void ArmDisc(int arm, long x, long y, long radius) {
        int cx = ToCell(x), cy = ToCell(y);
        int r = (int)(radius * 5 / 4 / J) + 1;
        int group = _armGroup[arm];
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++) {
                if (!InRaster(cx + dx, cy + dy)) continue;
                long px = (cx + dx) * (long)J + J / 2, py = (cy + dy) * (long)J + J / 2;
                long ex = px - x, ey = py - y;
                long dist = PlanMath.Isqrt(ex * ex + ey * ey);
                long edge = (radius * (50000 + ((PlanMath.Noise2(H(13), px, py, 35000) * 5) >> 3))) >> 16;
                if (dist > edge) continue;
                Set(cx + dx, cy + dy, PlanZone.Arm, group);
                int c = CellOf(cx + dx, cy + dy);
                // The cell already belongs to another group, such as the bar, so its spacing is
                // not touched.
                if (_groupAt[c] != group) continue;
                // Tighter spacing on the arm's crest, looser at its edge.
                long f = (dist << 8) / Math.Max(1L, edge);
                // f is the distance over the edge in Q8, from 0 to 256. Spacing runs from 20 on
                // the crest to 20 + 34 = 54 at the edge.
                byte space = (byte)(20 + ((f * f * 34) >> 16));
                // Neighbouring spine discs overlap, so each cell keeps the tightest spacing any of
                // them gave it.
                if (space < _space[c]) _space[c] = space;
            }
    }

    /// <summary>
    /// Rescales the spacing of every arm, bar and nucleus cell; other zones are skipped.
    /// </summary>
    private void Lumps() {
        ulong seed = H(14);
        for (int cy = -_half; cy < _half; cy++)
            for (int cx = -_half; cx < _half; cx++) {
                int c = CellOf(cx, cy);
                if (_groupAt[c] == 0) continue;
                long px = cx * (long)J, py = cy * (long)J;
                PlanZone zone = _groups[_groupAt[c]].Zone;
                if (zone == PlanZone.Arm) {
                    int lump = 42000 + ((PlanMath.Noise2(seed, px, py, 110000) * 3) >> 2) + (PlanMath.Noise2(seed ^ 77, px, py, 45000) >> 3);
                    // Two noise octaves form a Q16 factor near 42000 / 65536 that scales the arm
                    // spacing, clamped to the range 8 to RingB.
                    _space[c] = (byte)Math.Clamp((_space[c] * lump) >> 16, 8, RingB);
                } else if (zone is PlanZone.Nucleus or PlanZone.Bar) {
                    long fromCentre = PlanMath.Isqrt(px * px + py * py) / J;
                    // Bar and nucleus spacing grows linearly with distance from the centre: 18 at
                    // the middle and 52 at one scaled bar half length, clamped to the range 16 to
                    // 60.
                    _space[c] = (byte)Math.Clamp(18 + fromCentre * 34 / Math.Max(1, L(BarHalfLength)), 16L, 60L);
                }
            }
    }

    /// <summary>
    /// Walks a spiral outward from (r0, theta0). Each step adds a fixed amount to r and an angle
    /// step divided by r, so outer steps turn less. Noise wobbles the radius, and the width grows
    /// and varies along the arm.
    /// </summary>
    private (int X, int Y, int Width, uint Theta)[] ArmSpine(int arm, long r0, uint theta0, int length) {
        var spine = new (int X, int Y, int Width, uint Theta)[length];
        long r = r0;
        uint theta = theta0;
        int wander = L(9) * J;
        int full = L(ArmLength);
        for (int i = 0; i < length; i++) {
            long along = i * (long)J;
            // Slow noise, centred on 32768, shifts the radius by up to about wander either way;
            // ripple adds a faster wobble a third as large.
            long drift = ((long)(PlanMath.Noise1(H(10, (ulong)arm), along, L(70) * J) - 32768) * wander) >> 15;
            long ripple = ((long)(PlanMath.Noise1(H(11, (ulong)arm), along, L(ArmWidthOuter) * J) - 32768) * (wander / 3)) >> 15;
            long rr = r + drift + ripple;
            int x = (int)((rr * PlanMath.Cos(theta)) >> 30);
            int y = (int)((rr * PlanMath.Sin(theta)) >> 30);
            // Capped at the arm length, so fringe samples keep the outer width.
            long grown = Math.Min(i, full) * 65536L / full;
            long width = ((L(ArmWidthInner) + (((L(ArmWidthOuter) - L(ArmWidthInner)) * grown) >> 16)) * J
                * (52000 + (PlanMath.Noise1(H(12, (ulong)arm), along, L(45) * J) >> 2))) >> 16;
            // Width is stored in coordinate units; callers halve it to get a radius.
            spine[i] = (x, y, (int)width, theta);
            r += (J * (long)_pitchSin) >> 16;
            theta += (uint)(((J * (long)_pitchCos) >> 16) * 683565276L / r);
        }
        return spine;
    }

    /// <summary>
    /// Grows thin side branches off the arms and then splits the spur budget among the branches
    /// that were made.
    /// </summary>
    private void Spurs() {
        int wanted = Math.Max(4, N(40));
        int budget = N(SpursN);
        var made = new List<(int Group, int Cells)>();
        int margin = L(MinVoidGap);
        // Gives up after twelve tries per wanted spur, so fewer spurs than wanted may be made.
        for (int t = 0; t < wanted * 12 && made.Count < wanted; t++) {
            int arm = PlanMath.Range(H(40, (ulong)t), 0, 3);
            int full = L(ArmLength);
            // Roots are kept away from both arm ends: past the first twelfth and before the last
            // twentieth.
            var root = _spines[arm][PlanMath.Range(H(41, (ulong)t), full / 12, full - full / 20)];
            int side = ((H(42, (ulong)t) >> 8) & 1) == 0 ? 1 : -1;
            // Starts a little short of a quarter turn from the arm's direction, then turns by a
            // random amount towards the chosen side.
            uint heading = root.Theta + 0x4000_0000u - 0x0800_0000u;
            uint turn = (uint)PlanMath.Range(H(43, (ulong)t), 0x0E00_0000, 0x2600_0000);
            heading = side > 0 ? heading - turn : heading + turn;
            int curl = PlanMath.Range(H(44, (ulong)t), -0xA0_0000, 0xA0_0000);
            int length = PlanMath.Range(H(45, (ulong)t), L(24), L(92));
            int width = PlanMath.Range(H(46, (ulong)t), L(6), L(13)) * J;
            long x = root.X, y = root.Y;
            var trail = new List<(long X, long Y, int Width)>();
            bool left = false;
            int outside = 0;
            // While the walk is still inside its own arm, points are added without checks. Once it
            // leaves, it stops at the wanted length or when crowded, and CandidatesPerArm extra
            // steps cap the time spent inside the arm.
            for (int step = 0; step < length + CandidatesPerArm; step++) {
                x += (J * (long)PlanMath.Cos(heading)) >> 30;
                y += (J * (long)PlanMath.Sin(heading)) >> 30;
                heading += (uint)curl;
                // Width tapers linearly to half as the trail reaches its length.
                long w = (width * (65536L - trail.Count * 32768L / length)) >> 16;
                if (!left) {
                    if (!InRaster(ToCell(x), ToCell(y))) break;
                    left = _groupAt[RasterCell((int)x, (int)y)] != _armGroup[arm];
                    if (!left) {
                        trail.Add((x, y, (int)w));
                        continue;
                    }
                }
                outside++;
                // The parent arm only counts as crowding after more than w / 2 / J + 5 steps
                // outside, so a spur can leave its arm without stopping at once.
                if (trail.Count >= length || Crowded(x, y, w / 2, margin, _armGroup[arm], outside > w / 2 / J + 5)) break;
                trail.Add((x, y, (int)w));
            }
            // Spurs that never left the arm, or that ended shorter than L(20) points, are dropped.
            // Disc leaves arm cells as they are, so only the part outside the arm is painted.
            if (left && trail.Count >= L(20)) {
                int group = NewGroup(PlanZone.Spur, (sbyte)arm, _armGroup[arm], 0, 33, PlanMath.Range(H(47, (ulong)t), 1, 4));
                foreach (var p in trail) Disc(p.X, p.Y, p.Width / 2, PlanZone.Spur, group);
                made.Add((group, _groups[group].Cells.Count));
            }
        }
        // The spur budget is shared by area.
        long total = Math.Max(1L, made.Sum(m => (long)m.Cells));
        foreach (var (group, cells) in made)
            _groups[group].Target = Math.Max(4, (int)((long)budget * cells / total));
    }

    /// <summary>
    /// Samples every second cell in a square around the point. Leaving the raster counts as
    /// crowded, and any foreign group counts too, unless it is a sibling with the same parent lying
    /// farther than cells + 5. The parent itself counts within cells + 3 only when the flag is set.
    /// </summary>
    private bool Crowded(long x, long y, long radius, int margin, int parent, bool nearParentCounts) {
        int cx = ToCell(x), cy = ToCell(y);
        long cells = radius / J;
        int reach = (int)cells + margin;
        for (int dy = -reach; dy <= reach; dy += 2)
            for (int dx = -reach; dx <= reach; dx += 2) {
                if (!InRaster(cx + dx, cy + dy)) return true;
                int g = _groupAt[CellOf(cx + dx, cy + dy)];
                long d2 = dx * dx + dy * dy;
                if (g != 0 && g != parent && (_groups[g].Parent != parent || d2 <= (cells + 5) * (cells + 5))) return true;
                if (g == parent && nearParentCounts && d2 <= (cells + 3) * (cells + 3)) return true;
            }
        return false;
    }

    /// <summary>Chamfer distance from every cell to the nearest shaped cell, ten per cell step.</summary>
    private int[] DistanceField() {
        // Shaped cells start at 0 and others at 1 << 28, which leaves room to add step costs
        // without overflow.
        var dist = new int[_zone.Length];
        for (int c = 0; c < dist.Length; c++) dist[c] = _groupAt[c] != 0 ? 0 : 1 << 28;
        // The forward pass takes the left and upper neighbours and the backward pass the right and
        // lower ones. A cell three steps right and one up from the shape ends at 10 + 10 + 14 =
        // 34.
        for (int row = 0; row < _w; row++)
            for (int col = 0; col < _w; col++) {
                int c = row * _w + col;
                if (col > 0) dist[c] = Math.Min(dist[c], dist[c - 1] + 10);
                if (row > 0) dist[c] = Math.Min(dist[c], dist[c - _w] + 10);
                if (col > 0 && row > 0) dist[c] = Math.Min(dist[c], dist[c - _w - 1] + 14);
                if (col < _w - 1 && row > 0) dist[c] = Math.Min(dist[c], dist[c - _w + 1] + 14);
            }
        for (int row = _w - 1; row >= 0; row--)
            for (int col = _w - 1; col >= 0; col--) {
                int c = row * _w + col;
                if (col < _w - 1) dist[c] = Math.Min(dist[c], dist[c + 1] + 10);
                if (row < _w - 1) dist[c] = Math.Min(dist[c], dist[c + _w] + 10);
                if (col < _w - 1 && row < _w - 1) dist[c] = Math.Min(dist[c], dist[c + _w + 1] + 14);
                if (col > 0 && row < _w - 1) dist[c] = Math.Min(dist[c], dist[c + _w - 1] + 14);
            }
        return dist;
    }

    /// <summary>
    /// Searches square rings outward and returns the first painted group of any zone, or 0 if none
    /// lies within reach. Within a ring, cells are visited row by row from the top.
    /// </summary>
    private int NearestArmOf(int cx, int cy, int reach) {
        for (int ring = 1; ring <= reach; ring++)
            for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++) {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring || !InRaster(cx + dx, cy + dy)) continue;
                    int g = _groupAt[CellOf(cx + dx, cy + dy)];
                    if (g != 0) return g;
                }
        return 0;
    }

    private void Clusters() {
        // Between 20 and 28 clusters per 100k systems, with at least 3.
        int wanted = Math.Max(3, PlanMath.Range(H(50), 20, 28) * _asked / 100_000);
        int budget = N(ClustersN);
        int[] dist = DistanceField();
        var made = new List<(int Group, int Weight)>();
        long total = 0;
        for (int t = 0; t < wanted * 300 && made.Count < wanted; t++) {
            int weight = PlanMath.Range(H(51, (ulong)t), 100, RingC);
            // Radius from weight by integer steps: weight 200 gives 20000 / 314 = 63, then 441 /
            // 10 = 44 / 2 = 22, and Isqrt gives 4.
            int r = Math.Max(2, (int)PlanMath.Isqrt(weight * 100 / 314 * 7 / 10 / 2));
            int cx = PlanMath.Range(H(52, (ulong)t), -_half + 2, _half - 3);
            int cy = PlanMath.Range(H(53, (ulong)t), -_half + 2, _half - 3);
            int d = dist[CellOf(cx, cy)];
            // The centre must sit between r + 2 and r + 6 cells from the nearest painted cell, so
            // the disc lies just off the shape without touching it.
            if (d < (r + 2) * 10 || d > (r + 6) * 10) continue;
            int near = NearestArmOf(cx, cy, r + 8);
            if (near == 0 || _groups[near].Zone is PlanZone.Bar or PlanZone.Hollow or PlanZone.Cluster) continue;
            bool taken = false;
            // Rejected when any cluster cell lies in the square r + 3 around the centre.
            for (int dy = -r - 3; dy <= r + 3 && !taken; dy++)
                for (int dx = -r - 3; dx <= r + 3 && !taken; dx++) {
                    if (!InRaster(cx + dx, cy + dy)) continue;
                    int g = _groupAt[CellOf(cx + dx, cy + dy)];
                    if (g != 0 && _groups[g].Zone == PlanZone.Cluster) taken = true;
                }
            if (taken) continue;
            // The cluster takes the arm of its nearest group and uses that group as its parent,
            // with its weight as a first target.
            int group = NewGroup(PlanZone.Cluster, _groups[near].Arm, near, weight, 45, PlanMath.Range(H(54, (ulong)t), 1, 3));
            Disc(cx * (long)J + J / 2, cy * (long)J + J / 2, r * (long)J, PlanZone.Cluster, group);
            made.Add((group, weight));
            total += weight;
        }
        foreach (var (group, weight) in made)
            _groups[group].Target = Math.Max(20, (int)((long)budget * weight / Math.Max(1L, total)));
    }

    private void Pockets() {
        // Loops until the summed pocket sizes reach the budget or 200,000 tries run out.
        int budget = N(HollowsN) - N(300);
        int[] dist = DistanceField();
        int placed = 0, pockets = 0;
        for (int t = 0; t < 200_000 && placed < budget; t++) {
            // The product of two draws divided by 52 makes small sizes more common than large
            // ones, from 8 up to 60.
            int size = 8 + PlanMath.Range(H(60, (ulong)t), 0, 52) * PlanMath.Range(H(61, (ulong)t), 0, 52) / 52;
            // Example: size 60 gives 6000 / 31 = 193, then 193 / 8 = 24, and Isqrt gives 4.
            int r = Math.Max(2, (int)PlanMath.Isqrt(size * 100 / 31 / 8));
            int cx = PlanMath.Range(H(62, (ulong)t), -_half + 1, _half - 2);
            int cy = PlanMath.Range(H(63, (ulong)t), -_half + 1, _half - 2);
            int d = dist[CellOf(cx, cy)];
            // The window reaches L(9) cells farther than the cluster window, so pockets can sit
            // farther out from the shape.
            if (d < (r + 2) * 10 || d > (r + L(9) + 3) * 10) continue;
            int near = NearestArmOf(cx, cy, r + L(9) + 4);
            if (near == 0 || _groups[near].Zone is PlanZone.Bar or PlanZone.Hollow or PlanZone.Cluster) continue;
            int group = NewGroup(PlanZone.Hollow, _groups[near].Arm, near, size, PlainShare, PlanMath.Range(H(64, (ulong)t), 1, 2));
            // Three offset discs of three quarters of the radius give the pocket an uneven
            // outline.
            for (int k = 0; k < 3; k++) {
                int ox = PlanMath.Range(H(65, (ulong)t, (ulong)k), -r / 2, r / 2);
                int oy = PlanMath.Range(H(66, (ulong)t, (ulong)k), -r / 2, r / 2);
                Disc((cx + ox) * (long)J, (cy + oy) * (long)J, r * (long)J * 3 / 4, PlanZone.Hollow, group);
            }
            placed += size;
            pockets++;
            // Keep later pockets from landing on or beside this one.
            foreach (int c in _groups[group].Cells) dist[c] = 0;
            for (int dy = -r - 2; dy <= r + 2; dy++)
                for (int dx = -r - 2; dx <= r + 2; dx++)
                    if (InRaster(cx + dx, cy + dy)) dist[CellOf(cx + dx, cy + dy)] = 0;
        }
        _log?.Invoke($"  pockets: {pockets}, {placed} systems");
    }

    private void Placement() {
        _head = new int[_zone.Length];
        Array.Fill(_head, -1);
        // Groups are placed in id order, so node ids run group by group in the order the groups
        // were made.
        for (int g = 1; g < _groups.Count; g++) PlaceGroup(g);
    }

    /// <summary>
    /// Scatters points over a group's cells until there are at least Target of them, then trims any
    /// extra down to Target and adds each one as a node.
    /// </summary>
    private void PlaceGroup(int id) {
        Group group = _groups[id];
        if (group.Cells.Count == 0 || group.Target <= 0) return;
        long cells = group.Cells.Count;
        // Squared spacing equal to 0.7 of the area per point. For example, 1000 cells and a target
        // of 500 give 1.4 J².
        long r2 = 7L * cells * J * J / (10 * group.Target);
        var points = new List<(int X, int Y)>();
        // Darts gets two tries per cell for each point that cell needs, plus one, clamped to the
        // range 1 to 6.
        int perCell = (int)Math.Clamp(2 * group.Target / cells + 1, 1L, 6L);
        for (int round = 0; round < 6; round++) {
            points = Darts(id, r2, perCell);
            if (points.Count >= group.Target || round == 5) break;
            // When short, the spacing shrinks by the ratio found to wanted and then another 5%,
            // for at most six rounds.
            r2 = r2 * points.Count / group.Target * 95 / 100;
        }
        group.R2 = r2;
        if (points.Count > group.Target) {
            // Extra points are dropped by a seeded shuffle keyed on group id and index, so the
            // same inputs keep the same subset.
            points = points
                .Select((p, i) => (Key: PlanMath.Mix(_seed, 0x5452_494D, (ulong)id, (ulong)i), Point: p))
                .OrderBy(x => x.Key)
                .Take(group.Target)
                .Select(x => x.Point)
                .ToList();
            // Sorting by X and then Y makes node order follow position rather than the shuffle.
            points.Sort();
        }
        foreach (var (x, y) in points)
            AddNode(x, y, group.Zone == PlanZone.Bar ? (PlanZone)_zone[RasterCell(x, y)] : group.Zone, id, group.Arm);
    }

    private int RasterCell(int x, int y) => CellOf(ToCell(x), ToCell(y));

    private int AddNode(int x, int y, PlanZone zone, int group, sbyte arm) {
        int node = _x.Count;
        _x.Add(x);
        _y.Add(y);
        _nodeZone.Add(zone);
        _group.Add(group);
        _arm.Add(arm);
        _adj.Add(new List<int>(4));
        _dead.Add(false);
        _spine.Add(-1);
        // Nodes with group 0 get list entries but are not added to any group.
        if (group > 0) _groups[group].Nodes.Add(node);
        return node;
    }
}
