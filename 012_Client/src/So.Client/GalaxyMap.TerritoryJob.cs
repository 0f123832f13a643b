namespace So.Client;

public sealed partial class GalaxyMap
{
    /// <summary>Whether a picture's box (left, top, right, bottom) takes in the whole view.</summary>
    static bool Covers((double Left, double Top, double Right, double Bottom) box,
                       double vx0, double vy0, double vx1, double vy1) =>
        box.Left <= vx0 && box.Right >= vx1 && box.Bottom <= vy0 && box.Top >= vy1;

    sealed partial class TerritoryJob
    {
        /// <summary>Where a system sits among the picture's points; -1 for one outside them.</summary>
        public int PointOf(int system) => At.TryGetValue(system, out int k) ? k : -1;

        /// <summary>Paints the picture off the frame: every texel within <see cref="Radius"/> of an
        /// owned system, or of a lane inside one owner's territory, takes the colour of the nearest
        /// one's owner, fading toward the edge of its reach.</summary>
        public TerritoryPicture Paint()
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            var rgba = new byte[W * H * 4];
            var nearest = new float[W * H];
            // Every texel starts at the largest distance, so the first stamp that reaches a texel
            // always claims it.
            System.Array.Fill(nearest, float.MaxValue);
            // Systems are stamped before lanes. A lane takes a texel only if it is strictly
            // nearer, so on a tie the system's owner keeps it.
            for (int s = 0; s < Idx.Length; s++)
                if (Owners[s] >= 0) Stamp(rgba, nearest, Xs[s], Ys[s], Xs[s], Ys[s], Owners[s]);
            for (int l = 0; l < LaneA.Length; l++)
                if (LaneA[l] >= 0 && LaneB[l] >= 0)
                    Stamp(rgba, nearest, Xs[LaneA[l]], Ys[LaneA[l]], Xs[LaneB[l]], Ys[LaneB[l]], Owners[LaneA[l]]);
            double ms = System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            return new TerritoryPicture(rgba, W, H, Box, Level, Version, Idx, Rgb, ms);
        }

        // Marks the texels within reach of the segment a-b (world units) where it is the nearest yet.
        void Stamp(byte[] rgba, float[] nearest, float ax, float ay, float bx, float by, int owner)
        {
            // In texels: x grows from Left, y grows down from Top.
            float x0 = (float)((ax - Left) / Texel), y0 = (float)((Top - ay) / Texel);
            float x1 = (float)((bx - Left) / Texel), y1 = (float)((Top - by) / Texel);
            float reach = (float)(Radius / Texel);
            // The box is the segment's extent padded by reach and clamped to the texture. For
            // example, x0=10, x1=20, reach=5 gives i0=5, i1=25.
            int i0 = System.Math.Max(0, (int)System.MathF.Floor(System.MathF.Min(x0, x1) - reach));
            int i1 = System.Math.Min(W - 1, (int)System.MathF.Ceiling(System.MathF.Max(x0, x1) + reach));
            int j0 = System.Math.Max(0, (int)System.MathF.Floor(System.MathF.Min(y0, y1) - reach));
            int j1 = System.Math.Min(H - 1, (int)System.MathF.Ceiling(System.MathF.Max(y0, y1) + reach));
            float dx = x1 - x0, dy = y1 - y0, len2 = dx * dx + dy * dy;
            uint colour = Colours[owner];
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    // Distances are measured from the texel's centre.
                    float px = i + 0.5f - x0, py = j + 0.5f - y0;
                    // This projects the texel onto the segment and clamps it to the ends. A system
                    // stamp has a == b, so len2 is 0; t stays 0, which measures to the point and
                    // avoids dividing by zero.
                    float t = len2 > 0 ? System.Math.Clamp((px * dx + py * dy) / len2, 0f, 1f) : 0f;
                    float ex = px - t * dx, ey = py - t * dy;
                    float d = System.MathF.Sqrt(ex * ex + ey * ey);
                    int k = j * W + i;
                    if (d >= reach || d >= nearest[k]) continue;
                    nearest[k] = d;
                    rgba[4 * k] = (byte)colour;
                    rgba[4 * k + 1] = (byte)(colour >> 8);
                    rgba[4 * k + 2] = (byte)(colour >> 16);
                    // The alpha fades from 100 at the segment to 40 at the edge of reach. For
                    // example, d = reach/2 gives 70.
                    rgba[4 * k + 3] = (byte)(40 + 60 * (1 - d / reach));
                }
        }
    }
}
