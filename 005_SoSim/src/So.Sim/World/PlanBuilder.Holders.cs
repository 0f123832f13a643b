/*
 * Gives every system of the node graph a holder index and a kind of power, and builds the matching
 * name table and parent table; it also names the four arms by the direction of their outer systems
 * and lists the region themes. The holder pass runs in a fixed order. Ring A goes to the major of
 * its web, and rings B and C are split by noise between aligned colonies and independents. Aligned
 * space is then topped up, pirates seat at their pinned lairs, independents form around bridge
 * ends and then by band quotas, gangs are seeded from the wave rows, and last, independents fill
 * ring C and bands 1 to 60. The local helpers share the holder and power arrays, so each step sees
 * what earlier steps took, and Grow never takes a system that is already held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Social;
using So.Sim.Territory;

namespace So.Sim.World;

/// <summary>
/// Builds a plan: regions of zones over the node graph, then the holders that overlay it (the three
/// major powers on ring A, their aligned colonies, the pirate powers and their gangs, and the
/// independents), the names of the arms and the table of region themes.
/// </summary>
internal sealed partial class PlanBuilder
{
    /// <summary>
    /// Each per-web loop starts at originFirst[w] and stops at the first system of another web, so
    /// it sees web w only if that web's systems lie in one run from there. A holder index indexes
    /// both names and the returned parent table. Every new gang name is appended together with its
    /// parent, so the two tables stay the same length.
    /// </summary>
    private (ushort[] Holders, PlanPower[] Power, string[] Polities, ushort[] HolderWave) Holders(
        int n, int[] x, int[] y, ushort[] band, byte[] web, PlanRing[] ring, PlanZone[] zone,
        int[] start, List<int> to, int[] originFirst, PlanPin[] pins, PlanBridge[] bridges)
    {
        var names = new List<string> { "Unclaimed", "Sol", "Calcine", "Ossari", "Colony League",
            "Calcine Aligned", "Ossari Aligned" };
        names.AddRange(PiratePowers.All.Select(p => p.Holder));
        names.Add("Independent");

        // Fixed parents: indices 4 to 6 answer to 1 to 3, the next three answer to 1 to 3 again,
        // and the rest to 0.
        var parent = new List<ushort> { 0, 0, 0, 0, 1, 2, 3, 1, 2, 3, 0 };
        var holder = new ushort[n];
        var power = new PlanPower[n];
        for (var i = 0; i < n; i++)
        {
            // A web-0 system on ring A gets holder 1, a web-2 system gets holder 3.
            if (ring[i] == PlanRing.A) { holder[i] = (ushort)(1 + web[i]); power[i] = PlanPower.Major; }
        }
        var seed = H(80, 0, 0);
        var lairs = PiratePowers.All.Select(Lair).ToArray();

        var waveRows = new List<(int Power, int W, string Name, List<int> Members)>();
        for (var w = 0; w < 3; w++)
        {
            var facing = new List<(int Key, int N)>();
            var facingC = new List<(int Key, int N)>();
            for (var i = originFirst[w];
                 i < n && web[i] == w;
                 i++)
            {
                // Sorting on a noise key gives a repeatable shuffle; equal keys fall back to the
                // system index.
                var key = PlanMath.Noise2(seed, x[i], y[i], 35000);
                if (ring[i] == PlanRing.B) facing.Add((key, i));
                else if (ring[i] == PlanRing.C) facingC.Add((key, i));
            }
            facing.Sort();
            facingC.Sort();
            for (var i = 0; i < facing.Count; i++)  // 60% aligned
            {
                // With 10 ring B systems, i * 100 < 600 holds for i = 0 to 5, so 6 are aligned.
                if (i * 100 < facing.Count * 60) Claim(facing[i].N, 4 + w, PlanPower.Aligned);
            }
            for (var i = 0; i < facingC.Count; i++)  // 35% aligned
            {
                if (i * 100 < facingC.Count * 35) Claim(facingC[i].N, 4 + w, PlanPower.Aligned);
            }
            // Whatever ring B system the aligned share left unheld goes to the independents.
            foreach (var (_, m) in facing)
            {
                if (holder[m] == 0) Claim(m, 10, PlanPower.Independent);
            }
            // With 20 ring C systems, 0 to 6 went aligned above, and positions 7 to 13 go
            // independent here; the last 30% stay open.
            for (var i = facingC.Count * 35 / 100; i < facingC.Count * 70 / 100; i++)  // 35% independent
            {
                if (holder[facingC[i].N] == 0) Claim(facingC[i].N, 10, PlanPower.Independent);
            }

            // With _asked at 100000, aim is 500, so the top-up below runs only while fewer than
            // 350 are aligned.
            var aim = (int)(500L * _asked / 100_000);
            var aligned = 0;
            for (var i = originFirst[w];
                 i < n && web[i] == w;
                 i++) if (power[i] == PlanPower.Aligned) aligned++;
            // Grows aligned space by the shortfall to 70% of aim, from a wall system chosen in
            // this web.
            var opener = FindWall(16689,
                k => web[k] == w && ring[k] == PlanRing.B && holder[k] == 0, w);
            if (opener >= 0 && aligned < aim * 7 / 10)
            {
                Grow(opener, aim * 7 / 10 - aligned, 4 + w, PlanPower.Aligned,
                    k => holder[k] == 0 && ring[k] == PlanRing.B,
                    null);
            }
            // Three more aligned patches of a tenth of aim each, every one started from a
            // differently salted wall.
            for (var j = 0; j < 3; j++)
            {
                var fresh = FindWall(PlanMath.Mix(16690, (ulong)j),
                    k => ring[k] == PlanRing.B && holder[k] == 0, w);
                if (fresh >= 0) Grow(fresh, aim * 10 / 100, 4 + w, PlanPower.Aligned,
                    k => holder[k] == 0 && ring[k] == PlanRing.B,
                    null);
            }
            // Danger is the whole map's share of this major and its aligned colonies, not just
            // this web.
            var danger = new List<int>();
            for (var i = 0; i < n; i++) if (holder[i] == 1 + w || holder[i] == 4 + w) danger.Add(i);
            waveRows.Add((w, 1 + w, _originNames[w], danger));
            // When GrowsPower rejects the danger count, this web gets no pirate power, though its
            // wave row is already recorded.
            if (!PirateEmergence.GrowsPower(danger.Count)) continue;
            var lair = (int)lairs[w];
            // With _asked at 100000, want is 583: the lair grows by 262, three patches by 87 each
            // and the ring B bite by 58.
            var want = (int)(583L * _asked / 100_000);
            // Claim overwrites any holder the lair had, and growth then spreads out from it.
            Claim(lair, 7 + w, PlanPower.Pirate);
            Grow(lair, want * 45 / 100, 7 + w, PlanPower.Pirate, k => ring[k] == PlanRing.A, null);
            for (var j = 0; j < 3; j++)
            {
                var fresh = FindWall(PlanMath.Mix(20529, (ulong)j),
                    k => ring[k] == PlanRing.A && holder[k] == 0, w);
                if (fresh >= 0) Grow(fresh, want * 15 / 100, 7 + w, PlanPower.Pirate, k => ring[k] == PlanRing.A, null);
            }
            var bite = FindWall(20530, k => ring[k] == PlanRing.B && holder[k] == 0, w);
            if (bite >= 0) Grow(bite, want * 10 / 100, 7 + w, PlanPower.Pirate, k => ring[k] == PlanRing.B && holder[k] == 0, null);
        }

        // Frac is the number of independents per 100000 asked; Lo and Hi bound each independent's
        // size, so the last row makes single systems.
        var pops = new (int Frac, int Lo, int Hi, int Aim, int Min)[]
        {
            (24, 60, 220, 15, 30), (70, 3, 21, 10, 30), (110, 1, 1, 8, 22)
        };
        var perHand = 0;
        int[] backbone;
        {
            // Each qualifying bridge end gets its own breadth-first search, limited to reach hops.
            var reach = BridgeGates.DonationReach(_asked);
            backbone = new int[n];
            foreach (var bridgeEnd in bridges.SelectMany(b => new int[] { (int)b.TipA, (int)b.TipB })
                .Where(v => pins[v] != PlanPin.None && pins[v] != PlanPin.FrontierBeacon)
                .Distinct())
            {
                // Reset for every end, because the distances of the previous search would block
                // this one.
                Array.Fill(backbone, -1);
                var visited = new List<int>();
                var queue = new Queue<int>();
                backbone[bridgeEnd] = 0;
                queue.Enqueue(bridgeEnd);
                while (queue.Count > 0)
                {
                    var v = queue.Dequeue();
                    visited.Add(v);
                    // A system at exactly reach hops is visited but not expanded, so it marks the
                    // edge of the area.
                    if (backbone[v] >= reach) continue;
                    for (var e = start[v]; e < start[v + 1]; e++)
                    {
                        if (backbone[to[e]] < 0) { backbone[to[e]] = backbone[v] + 1; queue.Enqueue(to[e]); }
                    }
                }
                // An area touching any held system is left out entirely.
                if (visited.Any(v => holder[v] != 0)) continue;  // already held
                // Nearest unheld system to the end, with a seeded hash breaking ties between equal
                // distances.
                var wall = visited.Where(v => holder[v] == 0)
                    .OrderBy(v => backbone[v]).ThenBy(v => PlanMath.Mix(_seed, (ulong)v))
                    .DefaultIfEmpty(-1).First();
                if (wall < 0) continue;
                var near = visited.ToHashSet();
                var placed = new List<int>();
                // Growth is kept inside the searched area, sized like the second pops row.
                Grow(wall, PlanMath.Range(H(84, (ulong)bridgeEnd, 0), pops[1].Lo, pops[1].Hi),
                    10, PlanPower.Independent, k => near.Contains(k), placed);
                if (PirateEmergence.Gangs(placed.Count) > 0) waveRows.Add((web[wall], 10, null, placed));
                perHand++;
            }
            // With _asked at 100000 and five bridge clusters, Frac drops from 70 to 65, so the
            // total of that kind stays near 70.
            pops[1].Frac = Math.Max(0, pops[1].Frac - (int)(perHand * 100_000L / Math.Max(1, _asked)));

            var seq = 0;
            foreach (var pop in pops)
            {
                // At least one independent per row, even when _asked is small.
                var count = Math.Max(1, (int)((long)pop.Frac * _asked / 100_000));
                for (var i = 0; i < count; i++, seq++)
                {
                    var early = Fraction(1, 60);
                    var shell = Fraction(61, 250);
                    // gap and bar are per-mille shortfalls from targets of 450 and 120. With early
                    // 300 and shell 60, gap is 333 and bar is 500, so bands 61 to 250 are chosen.
                    // Equal shortfalls pick bands 1 to 60. Once both targets are met, bands from
                    // 251 up are used.
                    var gap = (450 - early) * 1000L / 450;
                    var bar = (120 - shell) * 1000L / 120;
                    int bandLow, bandHigh;
                    if (gap > 0 || bar > 0)
                    {
                        (bandLow, bandHigh) = gap < bar ? (61, 250) : (1, 60);
                    }
                    else
                    {
                        (bandLow, bandHigh) = (251, 65535);
                    }
                    // The web is chosen by hashing seq to a system index and taking that system's
                    // web.
                    var wall = FindWall(PlanMath.Mix(19790, (ulong)seq),
                        k => band[k] >= bandLow && band[k] <= bandHigh && holder[k] == 0,
                        HomeAt((int)((PlanMath.Mix(_seed, 19799, (ulong)seq) >> 8) % (ulong)n)));
                    if (wall < 0) continue;
                    var placed = new List<int>();
                    Grow(wall, PlanMath.Range(H(82, (ulong)seq, 0), pop.Lo, pop.Hi),
                        10, PlanPower.Independent, k => holder[k] == 0, placed);
                    if (PirateEmergence.Gangs(placed.Count) > 0) waveRows.Add((web[wall], 10, null, placed));
                }
            }
            // Every name so far is handed to GangName through seen.
            var seen = new HashSet<string>(names, StringComparer.Ordinal);
            var caught = new int[n];
            var serial = 0;
            foreach (var (w, join, named, members) in waveRows)
            {
                // Multi-source search from all members: caught holds hop counts inside web w,
                // skipping ring A.
                Array.Fill(caught, -1);
                var crawl = new Queue<int>();
                foreach (var m in members)
                {
                    caught[m] = 0;
                    crawl.Enqueue(m);
                }
                while (crawl.Count > 0)
                {
                    var v = crawl.Dequeue();
                    for (var e = start[v]; e < start[v + 1]; e++)
                    {
                        var u = to[e];
                        if (caught[u] < 0 && web[u] == w && ring[u] != PlanRing.A)
                        {
                            caught[u] = caught[v] + 1;
                            crawl.Enqueue(u);
                        }
                    }
                }
                // serial advances on every attempt, including skipped ones, so each gang's draws
                // depend only on its position.
                for (var j = 0; j < PirateEmergence.Gangs(members.Count); j++, serial++)
                {
                    var size = PlanMath.Range(H(81, (ulong)serial, 0), 5, 25);
                    var (agedLo, agedHi) = PirateEmergence.GangBand(
                        (int)((PlanMath.Mix(_seed, 18241, (ulong)serial) >> 8) % 100));
                    // Tuple comparison is lexicographic, so A decides first, then B, then the
                    // hash.
                    var winner = (score: (A: int.MaxValue, B: int.MaxValue, W: ulong.MaxValue), which: -1);
                    for (var i = originFirst[w];
                         i < n && web[i] == w;
                         i++)
                    {
                        // caught below 2 excludes unreached systems (-1), the members and their
                        // direct neighbours.
                        if (holder[i] != 0 || caught[i] < 2) continue;
                        var inAge = band[i] >= agedLo && band[i] <= agedHi;
                        var near = caught[i] <= 10;
                        if (!inAge && !near) continue;
                        // A is 0 for in band and within 10 hops, 1 for in band only, 2 for near
                        // only. B favours the closest of the in-band but far systems.
                        var rank = (A: inAge && near ? 0 : inAge ? 1 : 2,
                            B: inAge && !near ? caught[i] : 0,
                            W: PlanMath.Mix(_seed, PlanMath.Mix(18242, (ulong)serial), (ulong)i));
                        if (rank.CompareTo(winner.score) < 0) winner = (rank, i);
                    }
                    if (winner.which < 0) continue;
                    int lo, hi;
                    // A winner outside the band came in by nearness alone, so its gang grows
                    // without a band limit.
                    if (band[winner.which] < agedLo || band[winner.which] > agedHi)
                    {
                        lo = 0;
                        hi = ushort.MaxValue;
                    }
                    else
                    {
                        lo = agedLo;
                        hi = agedHi;
                    }
                    // The new gang's holder index is names.Count - 1, and its parent is the join
                    // of its wave row.
                    names.Add(PirateEmergence.GangName(named, PlanMath.Mix(_seed, 1196310861, (ulong)serial), seen));
                    parent.Add((ushort)join);
                    Grow(winner.which, size, names.Count - 1, PlanPower.Gang,
                        k => holder[k] == 0 && band[k] >= lo && band[k] <= hi, null);
                }
            }
            for (var w = 0; w < 3; w++)  // independents take ring C until nine tenths of it is held
            {
                var relief = new List<int>();
                for (var i = originFirst[w]; i < n && web[i] == w; i++) if (ring[i] == PlanRing.C) relief.Add(i);
                var cut = relief.Count(i => holder[i] != 0);
                foreach (var i in relief.Where(k => holder[k] == 0).OrderBy(k => band[k]).ThenBy(k => k))
                {
                    // With 40 ring C systems and 30 held, claims go on until 36 are held, since
                    // 360 >= 360 ends it.
                    if (cut * 10 >= relief.Count * 9) break;
                    Claim(i, 10, PlanPower.Independent);
                    cut++;
                }
            }
            // Cycles through the three webs, at most 400 tries, stopping once 550 per mille of
            // bands 1 to 60 are held.
            for (var j = 0; j < 400 && Fraction(1, 60) < 550; j++)
            {
                var seedHex = FindWall(PlanMath.Mix(20052, (ulong)j),
                    k => band[k] >= 1 && band[k] <= 60 && holder[k] == 0, j % 3);
                if (seedHex >= 0) Grow(seedHex, PlanMath.Range(H(83, (ulong)j, 0), 3, 21), 10, PlanPower.Independent, k => holder[k] == 0, null);
            }
            return (holder, power, names.ToArray(), parent.ToArray());
        }

        // A system joins a holder.
        void Claim(int k, int h, PlanPower p)
        {
            // Overwrites without checking, unlike Grow.
            holder[k] = (ushort)h;
            power[k] = p;
        }

        // Spreads a holder from a system along the lanes, nearest first, over unheld
        // systems it may enter, until it holds count more; what it takes goes to placed.
        void Grow(int from, int count, int h, PlanPower p, Func<int, bool> may, List<int>? placed)
        {
            // A negative start, as FindWall returns for none, does nothing.
            if (from < 0) return;
            var seen = new HashSet<int> { from };
            var queue = new Queue<int>();
            queue.Enqueue(from);
            var taken = 0;
            // The start is claimed before count is checked, so a count of zero still takes an
            // unheld start. A held start is still searched from.
            if (holder[from] == 0 && may(from)) { Claim(from, h, p); placed?.Add(from); taken++; }
            while (queue.Count > 0 && taken < count)
            {
                var v = queue.Dequeue();
                for (var e = start[v]; e < start[v + 1] && taken < count; e++)
                {
                    var u = to[e];
                    // Adding to seen also marks rejected systems, so none is tested twice. Only
                    // claimed systems are enqueued, so the holder spreads through its own new
                    // systems.
                    if (!seen.Add(u) || holder[u] != 0 || !may(u)) continue;
                    Claim(u, h, p);
                    placed?.Add(u);
                    taken++;
                    queue.Enqueue(u);
                }
            }
        }

        // A web's system the test takes, on the wall of held space where there is one
        // (an unheld system beside a held one), picked by its salted key; -1 for none.
        int FindWall(ulong salt, Func<int, bool> test, int w)
        {
            int wall = -1, any = -1;
            ulong wallKey = ulong.MaxValue, anyKey = ulong.MaxValue;
            // A web index past originFirst starts the scan at n, giving -1.
            for (var i = w < originFirst.Length ? originFirst[w] : n; i < n && web[i] == w; i++)
            {
                if (!test(i)) continue;
                var key = PlanMath.Mix(_seed, salt, (ulong)i);
                // Strict comparison keeps the lower index on equal keys.
                if (key < anyKey) { anyKey = key; any = i; }
                var onWall = false;
                for (var e = start[i]; e < start[i + 1] && !onWall; e++) onWall = holder[to[e]] != 0;
                if (onWall && key < wallKey) { wallKey = key; wall = i; }
            }
            return wall >= 0 ? wall : any;
        }

        // Of the systems in bands lo..hi, how many in a thousand are held.
        int Fraction(int lo, int hi)
        {
            int all = 0, held = 0;
            for (var i = 0; i < n; i++)
            {
                if (band[i] < lo || band[i] > hi) continue;
                all++;
                if (holder[i] != 0) held++;
            }
            // An empty band counts as fully held, so the quota loops above treat it as met.
            return all == 0 ? 1000 : (int)(held * 1000L / all);
        }

        // The web a system belongs to.
        int HomeAt(int k) => web[k];

        // The system a pirate power seats in: its pinned landmark.
        uint Lair(PiratePower p) => pins.First(q => q.Name == p.Seat).System;
    }

    /// <summary>
    /// Sums weighted coordinates of each arm's outer systems and names the arm after the table
    /// entry for the resulting direction. arm values must be below 4, because the sums have four
    /// slots.
    /// </summary>
    private static string[] ArmNames(int[] x, int[] y, sbyte[] arm, int centreX, int centreY)
    {
        var named = new (int Deg, string Name)[]
        {
            (0, "Sagittarius"), (18, "Scutum"), (35, "Aquila"), (60, "Cygnus"),
            (95, "Cepheus"), (120, "Cassiopeia"), (145, "Perseus"), (170, "Auriga"),
            (195, "Orion"), (225, "Puppis"), (255, "Vela"), (285, "Carina"),
            (310, "Centaurus"), (335, "Norma"), (350, "Scorpius"),
        };
        var used = new HashSet<int>();
        var names = new string[4];
        var px = new long[4];
        var py = new long[4];
        for (var i = 0; i < x.Length; i++)
        {
            if (arm[i] < 0) continue;
            var r2 = (long)x[i] * x[i] + (long)y[i] * y[i];
            // Systems within radius 250000 of the origin are ignored.
            if (r2 < 62_500_000_000L) continue;
            // The weight falls as r2 grows, so the nearer outer systems count most; the sums may
            // wrap inside unchecked.
            var w = (1L << 56) / (r2 / J + 1);
            unchecked
            {
                px[arm[i]] += ((long)x[i] / J * w) >> 20;
                py[arm[i]] += ((long)y[i] / J * w) >> 20;
            }
        }
        for (var arm0 = 0; arm0 < 4; arm0++)
        {
            var deg = LongitudeDegrees(px[arm0], py[arm0], centreX, centreY);
            var pick = 0;
            // Takes the last entry at or below deg: 100 gives Cepheus.
            for (var i = 0; i < named.Length; i++) if (deg >= named[i].Deg) pick = i;
            while (!used.Add(pick)) pick = (pick + 1) % named.Length;
            names[arm0] = named[pick].Name + " Arm";
        }
        return names;
    }

    /// <summary>
    /// Finds, in one-degree steps from 0 to 359, the rotation of the centre direction that best
    /// matches v, scored by dot product. Both vectors are scaled to a length near 65536 first.
    /// </summary>
    private static int LongitudeDegrees(long vx, long vy, long cx, long cy)
    {
        // Dividing the squares by 4 and doubling the root keeps them from overflowing.
        var a = PlanMath.Isqrt(cx * cx / 4 + cy * cy / 4) * 2 + 1;
        var b = PlanMath.Isqrt((vx >> 8) * (vx >> 8) + (vy >> 8) * (vy >> 8)) + 1;
        var px = (cx << 16) / a;
        var py = (cy << 16) / a;
        var bx = (vx >> 8 << 16) / b;
        var by = (vy >> 8 << 16) / b;
        var best = 0;
        long score = long.MinValue;
        for (var d = 0; d < 360; d++)
        {
            var ang = (uint)(d * 11930465L);
            var c = PlanMath.Sin(ang);
            var q = PlanMath.Cos(ang);
            var ux = px * q - py * c >> 30;  // rotate by d degrees
            var uy = px * c + py * q >> 30;
            var sc = ux * bx + uy * by;
            // Strict comparison keeps the first of equal scores.
            if (sc > score) { score = sc; best = d; }
        }
        return best;
    }

    /// <summary>
    /// Each row pairs a theme with a weight and the zones listed for it; League and Empty list no
    /// zones.
    /// </summary>
    private static readonly (PlanTheme Theme, int Weight, PlanZone[] Zones)[] ThemeTable =
    {
        (PlanTheme.Filament, 10, new[] { PlanZone.Arm, PlanZone.Spur }),
        (PlanTheme.OldCore, 7, new[] { PlanZone.Hollow, PlanZone.Fringe }),
        (PlanTheme.Echo, 6, new[] { PlanZone.Arm }),
        (PlanTheme.Gap, 5, new[] { PlanZone.Arm, PlanZone.Spur }),
        (PlanTheme.Cold, 5, new[] { PlanZone.Fringe, PlanZone.Spur }),
        (PlanTheme.League, 5, System.Array.Empty<PlanZone>()),
        (PlanTheme.Sun, 4, new[] { PlanZone.Arm }),
        (PlanTheme.Belt, 4, new[] { PlanZone.Arm }),
        (PlanTheme.Throat, 4, new[] { PlanZone.Bar, PlanZone.Fringe }),
        (PlanTheme.Drift, 3, new[] { PlanZone.Spur, PlanZone.Arm }),
        (PlanTheme.Convergence, 3, new[] { PlanZone.Cluster, PlanZone.Bar }),
        (PlanTheme.Open, 3, new[] { PlanZone.Bar, PlanZone.Cluster }),
        (PlanTheme.Empty, 2, System.Array.Empty<PlanZone>()),
        (PlanTheme.HomeReaches, 5, new[] { PlanZone.Arm, PlanZone.Spur }),
        (PlanTheme.ColdLattice, 4, new[] { PlanZone.Arm, PlanZone.Spur }),
    };

    private static readonly PlanTheme[] OriginThemes = { PlanTheme.HomeReaches, PlanTheme.ColdLattice, PlanTheme.OldReef };

    /// <summary>Adds a plain region of the given zone and returns its index.</summary>
    private int NewRegion(PlanZone zone)
    {
        // A new region starts Plain with both numbers zero; its index is its position in _regions.
        _regions.Add(new PlanRegion(zone, PlanTheme.Plain, 0, 0));
        return _regions.Count - 1;
    }

    /// <summary>Restricts a candidate list to nodes that are still alive.</summary>
    private List<int> LiveNodes(IEnumerable<int> nodes) => nodes.Where(n => _dead[n]==false).ToList();
    /// <summary>Predicate adapter for the registered-nucleus zone.</summary>
    private bool InNucleus(int n) => _nodeZone[n] == PlanZone.Nucleus;
    /// <summary>Predicate: true for nodes that belong to any zone other than the nucleus.</summary>
    private bool InBar(int n) => _nodeZone[n]!=PlanZone.Nucleus;
    /// <summary>Returns the undirected adjacency list of node n.</summary>
    private IEnumerable<int> Neighbours(int n) => _adj[n];
    /// <summary>Returns the index of the region assigned to node m.</summary>
    private int RegionOf(int m) => _regionOf[m];
    /// <summary>Returns a list of member-node lists indexed by region; dead nodes and those without a region assignment are excluded.</summary>
    private List<int>[] RegionMembers()
    {
        var m = new List<int>[_regions.Count];
        for (var r = 0; r < m.Length; r++) m[r] = new List<int>();
        // Members come out in ascending node order; a region index of -1 means no region.
        for (var n = 0; n < _x.Count; n++) if (_dead[n]==false && _regionOf[n] >= 0) m[_regionOf[n]].Add(n);
        return m;
    }
    /// <summary>An undirected edge key: the smaller of the two endpoints first.</summary>
    internal static (int A, int B) Pair(int a, int b) => (Math.Min(a, b), Math.Max(a, b));

    private readonly partial struct BridgeTry : IEquatable<BridgeTry>
    {
        private readonly int _from;
        private readonly int _to;
        private readonly int _hops;
        private readonly int _span;
        private readonly int _score;
        private readonly ulong _tie;
    }

    /// <summary>
    /// Arm starts at -1 and Joins at 1. Cells and Nodes are created with the group and, being
    /// readonly, never replaced.
    /// </summary>
    private sealed class Group
    {
        public PlanZone Zone;
        public int Parent, Target, MeanQ10;
        public long R2;
        public sbyte Arm = -1;
        public int Joins = 1;
        public readonly List<int> Cells = new();
        public readonly List<int> Nodes = new();
    }
}
