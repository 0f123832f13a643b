/*
 * Supplies integer-only helpers for the galaxy plan: a sine table, integer square root, hash
 * mixing, value noise and a segment-crossing test. The sine table is built once when the type is
 * initialised, and Sin and Cos only index it. Noise1 and Noise2 hash lattice cells through Mix and
 * blend neighbouring cells with a 16.16 fixed-point smoothstep weight.
 */
using System;

namespace So.Sim.World;

/// <summary>Integer-only maths for the plan: the same answers on every machine.</summary>
internal static class PlanMath
{
    /// <summary>A quarter turn, and the fixed-point one of the sine table.</summary>
    public const int One = 1 << 30;

    static readonly int[] SinTable = BuildSin();

    /// <summary>Sine of a full turn in 65536 steps, built by rotating a Q62 unit vector one step at a time.</summary>
    static int[] BuildSin()
    {
        Int128 step = 442139859501777L;
        // sinStep and cosStep are truncated Taylor series for the sine and cosine of the per-step
        // angle, all in Q62 and built from its square step2.
        Int128 step2 = step * step >> 62;
        Int128 sinStep = step - (step2 * step >> 62) / 6;
        Int128 cosStep = ((Int128)1 << 62) - step2 / 2 + (step2 * step2 >> 62) / 24;
        var table = new int[65536];
        Int128 s = 0, c = (Int128)1 << 62;
        for (int i = 0; i < 65536; i++)
        {
            // Adds half of 2^32 before the shift, so the Q62 value is rounded to Q30 and 1.0
            // becomes One.
            table[i] = (int)((s + ((Int128)1 << 31)) >> 32);
            // Rotates (s, c) by one step using the angle-addition formulas.
            Int128 ns = (s * cosStep >> 62) + (c * sinStep >> 62);
            Int128 nc = (c * cosStep >> 62) - (s * sinStep >> 62);
            s = ns;
            c = nc;
        }
        return table;
    }

    /// <summary>
    /// A turn spans the whole uint range, so the top 16 bits give table index 0 to 65535.
    /// </summary>
    public static int Sin(uint turn) => SinTable[turn >> 16];

    /// <summary>
    /// Adding One shifts the angle by a quarter of 2^32 and wraps on overflow, giving cosine from
    /// the sine table.
    /// </summary>
    public static int Cos(uint turn) => SinTable[(turn + (uint)One) >> 16];

    public static long Isqrt(long v)
    {
        if (v <= 0) return 0;
        long root = 0, bit = 1L << 62;
        while (bit > v) bit >>= 2;
        // Builds the root bit by bit and returns the floor. For v = 10, bit shrinks to 4, then
        // root goes 4 → 3, so the result is 3.
        while (bit != 0)
        {
            if (v >= root + bit)
            {
                v -= root + bit;
                root = (root >> 1) + bit;
            }
            else root >>= 1;
            bit >>= 2;
        }
        return root;
    }

    public static ulong Mix(ulong a, ulong b)
    {
        ulong x = a ^ (b * 0x9E3779B97F4A7C15UL);
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    public static ulong Mix(ulong a, ulong b, ulong c) => Mix(Mix(a, b), c);

    public static ulong Mix(ulong a, ulong b, ulong c, ulong d) => Mix(Mix(Mix(a, b), c), d);

    /// <summary>
    /// Both lo and hi can be returned. For lo = 2 and hi = 5, the hash is taken modulo 4.
    /// </summary>
    public static int Range(ulong h, int lo, int hi) => lo + (int)((h >> 16) % (ulong)(long)(hi - lo + 1));

    /// <summary>
    /// Gives 3t² − 2t³ in 16.16 fixed point, for t from 0 to 65536.
    /// </summary>
    static int Smooth(int t) => (int)(((long)t * t >> 16) * ((3L << 16) - 2L * t) >> 16);

    public static int Noise1(ulong seed, long at, int period)
    {
        // Floors toward negative infinity. For at = −1 and period = 10, cell is −1 and t is 58982.
        long cell = at >= 0 ? at / period : (at - period + 1) / period;
        int t = (int)((at - cell * period) * 65536 / period);
        int a = (int)(Mix(seed, (ulong)cell) >> 48);
        int b = (int)(Mix(seed, (ulong)(cell + 1)) >> 48);
        return a + (int)((long)(b - a) * Smooth(t) >> 16);
    }

    public static int Noise2(ulong seed, long x, long y, int period)
    {
        int Corner(long cx, long cy) => (int)(Mix(seed, (ulong)cx, (ulong)cy) >> 48);

        long gx = x >= 0 ? x / period : (x - period + 1) / period;
        long gy = y >= 0 ? y / period : (y - period + 1) / period;
        int tx = Smooth((int)((x - gx * period) * 65536 / period));
        int ty = Smooth((int)((y - gy * period) * 65536 / period));
        int bottom = Corner(gx, gy) + (int)((long)(Corner(gx + 1, gy) - Corner(gx, gy)) * tx >> 16);
        int top = Corner(gx, gy + 1) + (int)((long)(Corner(gx + 1, gy + 1) - Corner(gx, gy + 1)) * tx >> 16);
        return bottom + (int)((long)(top - bottom) * ty >> 16);
    }

    /// <summary>Do segments AB and CD properly cross — touching ends and collinear runs do not count.</summary>
    public static bool Crosses(long ax, long ay, long bx, long by, long cx, long cy, long dx, long dy)
    {
        static long Cross(long ox, long oy, long px, long py, long qx, long qy) =>
            (px - ox) * (qy - oy) - (py - oy) * (qx - ox);

        long d1 = Cross(cx, cy, dx, dy, ax, ay), d2 = Cross(cx, cy, dx, dy, bx, by);
        long d3 = Cross(ax, ay, bx, by, cx, cy), d4 = Cross(ax, ay, bx, by, dx, dy);
        // Requires strictly opposite signs, so an endpoint lying on the other line gives zero and
        // does not count as a crossing.
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }
}
